/*
 * Hosts the guided window that loads one signature file and installs it. A file can arrive from
 * the command-line path (loaded once the window is shown), from the open dialog or from a
 * drag-drop, and every route ends in LoadProfile, which parses the file and enables the install
 * button. BeginInstall and SendSupportReport each run their work on a background thread and use
 * Invoke to apply the results on the UI thread. The shared busy flag blocks closing, dropping and
 * a second start while a worker runs. The completed flag turns the install button into a close
 * button once an install succeeds.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace BelneLin
{
    // Der einzige geführte Eingabepunkt: die vom LANDAREN-Generator erzeugte
    // Datei per Doppelklick öffnen, einmal bestätigen. Kein Menü, kein
    // Kommandozeilen-Wissen, keine Zwischenstufe.
    public sealed class AssistantForm : Form
    {
        private readonly Label title = new Label();
        private readonly Label stage = new Label();
        private readonly TextBox message = new TextBox();
        private readonly Button choose = new Button();
        private readonly Button install = new Button();
        private readonly Button close = new Button();
        private readonly Button copyDetails = new Button();
        private readonly Button sendSupport = new Button();
        private readonly LinkLabel logLink = new LinkLabel();
        /// <summary>
        /// Filled in the worker's catch block after a failed install, and read by the copy button
        /// and by the failure text.
        /// </summary>
        private string failureDetails = "";
        /// <summary>
        /// Holds the last file that was read without error. It is set back to null when a read
        /// fails, which leaves install disabled and makes BeginInstall return at once.
        /// </summary>
        private Profile profile;
        /// <summary>
        /// True while an install or support worker runs. It cancels window closing, refuses drops
        /// and stops a second start of either worker.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set only after a successful install and never cleared, so from then on the install
        /// button closes the window and drops are ignored.
        /// </summary>
        private bool completed;

        public AssistantForm(string path)
        {
            Text = "LANDAREN · Signatur einrichten";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(660, 470);
            MinimumSize = new Size(610, 440);
            Font = new Font("Segoe UI", 11F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(248, 249, 251);
            // The rows are stage, title, message, choose button and actions; only the message row
            // is sized by percent, so it takes all the height the other rows leave.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill,
                ColumnCount = 1, RowCount = 5, Padding = new Padding(26) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stage.Text = "1  Datei öffnen     ›     2  Einrichten     ›     3  Prüfen";
            stage.AutoSize = true;
            stage.ForeColor = Color.FromArgb(87, 95, 106);
            stage.Margin = new Padding(0, 0, 0, 14);
            title.Text = "Ihre Outlook-Signatur";
            title.AutoSize = true;
            title.Font = new Font(Font.FontFamily, 20F, FontStyle.Bold);
            title.Margin = new Padding(0, 0, 0, 18);
            message.Multiline = true;
            message.ReadOnly = true;
            message.BorderStyle = BorderStyle.None;
            // With the form's background colour and no border, the read-only box looks like a
            // label but can still scroll and let text be selected.
            message.BackColor = BackColor;
            message.Dock = DockStyle.Fill;
            message.ScrollBars = ScrollBars.Vertical;
            message.Text = "Öffnen Sie Ihre persönliche Signaturdatei aus dem Generator. "
                + "Sie erkennen die Datei an der Endung .awosignatur.\r\n\r\n"
                + "Sie müssen nichts entpacken. Ihre bisherigen Outlook-Signaturen bleiben erhalten.";
            choose.Text = "Signaturdatei öffnen …";
            choose.AutoSize = true;
            choose.MinimumSize = new Size(220, 44);
            choose.Anchor = AnchorStyles.Left;
            // The dialog is disposed after use; if the user cancels, the current profile and texts
            // stay as they are.
            choose.Click += delegate
            {
                using (var dialog = new OpenFileDialog())
                {
                    dialog.Filter = "LANDAREN-Signatur (*.awosignatur)|*.awosignatur";
                    dialog.Title = "Ihre persönliche Signatur auswählen";
                    dialog.CheckFileExists = true;
                    if (dialog.ShowDialog(this) == DialogResult.OK) LoadProfile(dialog.FileName);
                }
            };
            // With right-to-left flow the first control added sits at the right edge, so the order
            // of the Add calls below sets the visual order, with install rightmost.
            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft, WrapContents = true,
                Margin = new Padding(0, 18, 0, 0) };
            install.Text = "Als Standardsignatur verwenden";
            install.AutoSize = true;
            install.MinimumSize = new Size(280, 46);
            install.Enabled = false;
            install.BackColor = Color.FromArgb(184, 0, 25);
            install.ForeColor = Color.White;
            install.FlatStyle = FlatStyle.Flat;
            close.Text = "Schließen";
            close.AutoSize = true;
            close.MinimumSize = new Size(100, 46);
            close.Click += delegate { Close(); };
            // After success the same button is relabelled and closes the window instead of
            // installing a second time.
            install.Click += delegate { if (completed) Close(); else BeginInstall(); };
            copyDetails.Text = "Details kopieren";
            copyDetails.AutoSize = true;
            copyDetails.MinimumSize = new Size(170, 44);
            // The copy, send and log controls stay hidden until an install fails.
            copyDetails.Visible = false;
            copyDetails.Click += delegate
            {
                // Any clipboard exception is logged here rather than being passed on to the
                // application-wide error handler.
                try { Clipboard.SetText(failureDetails); }
                catch (Exception ex) { Log.Error("Details konnten nicht kopiert werden", ex); }
            };
            sendSupport.Text = "An Support senden";
            sendSupport.AutoSize = true;
            sendSupport.MinimumSize = new Size(190, 44);
            sendSupport.Visible = false;
            sendSupport.Click += delegate { SendSupportReport(); };
            logLink.AutoSize = true;
            logLink.Visible = false;
            logLink.LinkBehavior = LinkBehavior.HoverUnderline;
            logLink.Click += delegate { OpenLog(); };
            actions.Controls.Add(install);
            actions.Controls.Add(close);
            actions.Controls.Add(logLink);
            actions.Controls.Add(copyDetails);
            actions.Controls.Add(sendSupport);
            layout.Controls.Add(stage, 0, 0);
            layout.Controls.Add(title, 0, 1);
            layout.Controls.Add(message, 0, 2);
            layout.Controls.Add(choose, 0, 3);
            layout.Controls.Add(actions, 0, 4);
            Controls.Add(layout);
            // Enter goes through the install handler, so it installs before completion and closes
            // afterwards; Escape maps to the close button.
            AcceptButton = install;
            CancelButton = close;
            // Refusing to close while busy keeps the window alive, so the worker's Invoke still
            // has a target when it finishes.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (busy) e.Cancel = true;
            };

            AllowDrop = true;
            // The effect is set only when a drop is allowed; otherwise it stays None and the
            // cursor shows the drop as refused.
            DragEnter += delegate(object sender, DragEventArgs e)
            {
                if (!busy && !completed && e.Data.GetDataPresent(DataFormats.FileDrop))
                    e.Effect = DragDropEffects.Copy;
            };
            DragDrop += delegate(object sender, DragEventArgs e)
            {
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                // State is checked again because it may change between enter and drop; a drop of
                // several files is ignored without a message.
                if (!busy && !completed && paths != null && paths.Length == 1) LoadProfile(paths[0]);
            };
            // Loading is deferred until the window is shown, so a bad file's error appears in the
            // visible message area.
            if (!string.IsNullOrWhiteSpace(path))
                Shown += delegate { LoadProfile(path); };
        }

        /// <summary>
        /// On success this replaces the profile, shows the recipient and the image count, and
        /// enables install. On any exception it clears the profile, disables install and shows the
        /// exception text.
        /// </summary>
        private void LoadProfile(string path)
        {
            try
            {
                profile = Plan.Read(path);
                Log.Info("Signaturdatei geladen: " + path + " (Bilder: " + profile.images.Length + ")");
                title.Text = "Bereit für die Einrichtung";
                // The display name falls back to the plain name, and a missing email is replaced
                // by a hint.
                message.Text = "Für: " + (profile.displayName ?? profile.name) + "\r\n"
                    + "E-Mail: " + (profile.email ?? "siehe Vorschau im Generator") + "\r\n\r\n"
                    + "Bitte schließen Sie Outlook.\r\n\r\n"
                    + "Mit einem Klick wird Ihre Signatur mit " + profile.images.Length
                    + " Bildern gespeichert und für neue E-Mails und Antworten ausgewählt.\r\n\r\n"
                    + "Ihre bisherigen Signaturen bleiben erhalten.";
                choose.Text = "Andere Datei auswählen …";
                install.Enabled = true;
                stage.Text = "Datei geöffnet     ›     2  Einrichten     ›     3  Prüfen";
            }
            catch (Exception ex)
            {
                Log.Error("Signaturdatei konnte nicht geöffnet werden: " + path, ex);
                profile = null;
                install.Enabled = false;
                message.Text = "Die Datei konnte nicht geöffnet werden.\r\n\r\n" + ex.Message;
            }
        }

        private void OpenLog()
        {
            try
            {
                // Shell execution opens the log file with whatever program is associated with its
                // type.
                Process.Start(new ProcessStartInfo { FileName = Log.FilePath, UseShellExecute = true });
            }
            catch (Exception ex) { Log.Error("Protokoll konnte nicht geöffnet werden", ex); }
        }

        /// <summary>
        /// The guard makes repeated clicks harmless. All three buttons are disabled before the
        /// worker starts, and FinishBusy enables them again on either outcome.
        /// </summary>
        private void BeginInstall()
        {
            if (profile == null || busy) return;
            busy = true;
            install.Enabled = false;
            choose.Enabled = false;
            close.Enabled = false;
            UseWaitCursor = true;
            title.Text = "Ihre Signatur wird eingerichtet";
            message.Text = "Bitte warten Sie einen Moment. Das Fenster bleibt geöffnet.";
            // Captured in a local so the worker never reads the field from another thread.
            Profile selected = profile;
            var worker = new Thread(delegate()
            {
                try
                {
                    InstallResult result = OfficeInstaller.Install(selected, null);
                    // Controls may only be touched on the UI thread; Invoke also blocks the worker
                    // until the update is done.
                    Invoke(new Action(delegate()
                    {
                        completed = true;
                        title.Text = "Gespeichert – bitte in Outlook prüfen";
                        stage.Text = "Datei geöffnet     ›     Eingerichtet     ›     3  Prüfen";
                        message.Text = "Ihre neue Signatur heißt: " + result.Name + "\r\n\r\n"
                            + "Öffnen Sie Outlook wieder. Prüfen Sie eine neue E-Mail und eine Antwort: "
                            + "Sind Ihre Signatur und alle Bilder sichtbar?\r\n\r\n"
                            + "Falls die automatische Auswahl fehlt: Datei → Optionen → E-Mail → Signaturen. "
                            + "Wählen Sie die neue LANDAREN-Signatur für Ihr E-Mail-Konto bei neuen Nachrichten und Antworten.\r\n\r\n"
                            + "Es wurde keine E-Mail verschickt.";
                        // Hiding the choose button stops a second file from being picked after
                        // success, while FinishBusy enables the relabelled button again so it can
                        // close the window.
                        choose.Visible = false;
                        install.Text = "Fertig";
                        FinishBusy();
                    }));
                }
                catch (Exception ex)
                {
                    // Built on the worker thread before marshalling; it ends with the log file
                    // path, so copied details point the reader to the full log.
                    failureDetails = Log.Describe(ex) + "\r\n\r\nProtokolldatei: " + Log.FilePath;
                    Action show = delegate()
                    {
                        title.Text = "Die Einrichtung braucht Ihre Hilfe";
                        message.Text = failureDetails
                            + "\r\n\r\nWenn die Meldung bestehen bleibt, wenden Sie sich bitte mit diesem Wortlaut an Ihre IT.";
                        logLink.Text = "Protokoll öffnen";
                        logLink.Visible = true;
                        copyDetails.Visible = true;
                        sendSupport.Visible = true;
                        // Re-enabling install allows a retry with the same profile.
                        FinishBusy();
                    };
                    Invoke(show);
                }
            });
            // A background thread does not keep the process alive after the window closes. The
            // apartment state must be set before Start, or the call throws.
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Restores only the controls that BeginInstall disabled; visibility and the send button
        /// are left unchanged.
        /// </summary>
        private void FinishBusy()
        {
            busy = false;
            install.Enabled = true;
            choose.Enabled = true;
            close.Enabled = true;
            UseWaitCursor = false;
        }

        /// <summary>
        /// Shares the busy flag with installing, so closing and installing are blocked while a
        /// report is sent, and a second click is ignored.
        /// </summary>
        private void SendSupportReport()
        {
            if (busy) return;
            busy = true;
            sendSupport.Enabled = false;
            UseWaitCursor = true;
            var worker = new Thread(delegate()
            {
                SupportResult result = SupportSender.Send("assistant");
                Invoke(new Action(delegate()
                {
                    busy = false;
                    UseWaitCursor = false;
                    sendSupport.Enabled = true;
                    // The ticket text is appended only when the result carries one; on failure the
                    // local log path is shown instead.
                    if (result.Ok)
                        MessageBox.Show(this, result.Ticket == ""
                            ? "Protokoll gesendet."
                            : "Protokoll gesendet · Ticket " + result.Ticket,
                            "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show(this, "Senden fehlgeschlagen: " + result.Error
                            + "\r\n\r\nDas Protokoll bleibt lokal unter:\r\n" + Log.FilePath,
                            "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));
            }) { IsBackground = true };
            worker.Start();
        }
    }
}
