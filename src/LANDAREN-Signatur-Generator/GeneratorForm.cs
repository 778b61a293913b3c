/*
 * Runs a six-step Windows Forms wizard that gathers a person's signature details into one shared
 * SigState, previews the generated HTML in an embedded browser and offers copying, file export and
 * direct installation. Edits call Read to copy the controls into that state and start two timers
 * that later re-render the preview and save the state as JSON under local application data. At
 * startup the saved JSON is loaded and pushed back into the controls by WriteBack while the
 * programmatic flag keeps Read and the checkbox coupling quiet. Installation and support reports
 * run on background threads behind a busy overlay and report back through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;

namespace BelneLin {
  /// <summary>
  /// All wizard controls are fields so that Read, WriteBack, Validate and the event handlers can
  /// reach them. Every handler runs on the UI thread except the two worker-thread bodies, which
  /// touch controls only through Invoke or BeginInvoke.
  /// </summary>
  public sealed class GeneratorForm : Form {
    /// <summary>
    /// Indexed by the current step, 0 to 5. ShowStep reads Titles[step] and NextLabels[step], so
    /// both arrays must keep the same length as steps and wraps.
    /// </summary>
    private static readonly string[] Titles = {
      "Wie heißen Sie?",
      "Wo arbeiten Sie?",
      "Datenschutz & Rechtliches",
      "Abwesenheit (überspringbar)",
      "Stimmen Ihre Angaben?",
      "Einrichten"
    };
    /// <summary>
    /// One label per step, in the same order as Titles, assigned to the next button by ShowStep.
    /// </summary>
    private static readonly string[] NextLabels = {
      "Weiter zum Arbeitsplatz",
      "Weiter zu Datenschutz & Rechtliches",
      "Weiter zur Abwesenheit",
      "Weiter zur Vorschau",
      "Weiter zur Einrichtung",
      "Einrichtung abschließen"
    };
    /// <summary>
    /// The single state object for the whole form; it is never reassigned. Loading and the
    /// developer reset copy values into it field by field instead of replacing it.
    /// </summary>
    private readonly SigState state = new SigState();
    /// <summary>
    /// One serializer is reused for profil.json, the .awosignatur export and the developer JSON
    /// view, so all three use the same JSON layout.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Suppressing script errors keeps faulty HTML in the preview from raising error dialogs while
    /// the user is typing.
    /// </summary>
    private readonly WebBrowser preview = new WebBrowser { AllowNavigation = true, ScriptErrorsSuppressed = true };
    private readonly Button back = new Button();
    private readonly Button next = new Button();
    private readonly Label stepLabel = new Label();
    private readonly Label errorLabel = new Label();
    private readonly Panel content = new Panel { AutoScroll = true, Dock = DockStyle.Fill };
    /// <summary>
    /// Each step panel is docked to fill the content area, and only the panel for the current step
    /// is visible.
    /// </summary>
    private readonly Panel[] steps = new Panel[6];
    /// <summary>
    /// wraps[i] is the single child of steps[i] and holds all of that step's controls. LayoutWrap
    /// sizes it to its content so the shared error label and navigation buttons can sit directly
    /// below the last field.
    /// </summary>
    private readonly Panel[] wraps = new Panel[6];
    /// <summary>
    /// Current step index, from 0 to 5. It is changed by OnNext, the back button, the validation
    /// jumps in SaveAwosignatur and InstallDirect, and DevJumpTo.
    /// </summary>
    private int step;
    /// <summary>
    /// Every edit starts this timer, and its Tick handler stops it before rendering. A burst of
    /// edits within 250 ms therefore produces one preview render instead of one per keystroke.
    /// </summary>
    private readonly Timer renderTimer = new Timer { Interval = 250 };
    /// <summary>
    /// Same pattern as renderTimer but with a longer interval, so profil.json is written after a
    /// short pause instead of on every character.
    /// </summary>
    private readonly Timer saveTimer = new Timer { Interval = 800 };
    /// <summary>
    /// Set while an install, a support upload or the overlay test is running. Each of these returns
    /// at once when it is already true, so a second start cannot overlap the first.
    /// </summary>
    private bool busy;
    /// <summary>
    /// The last value AutoMail or AutoName wrote into a box. A box is overwritten again only while
    /// it is empty or still holds exactly that value, so anything the user typed is kept.
    /// </summary>
    private string autoMailMain = "";
    private string autoMailRep = "";
    private string autoNameMain = "";
    private string autoNameRep = "";
    /// <summary>
    /// Text boxes for all steps. They are created in BuildSteps and placed at absolute coordinates
    /// before WrapSteps moves them into the wrap panels.
    /// </summary>
    private TextBox nameBox, roleBox, mailBox, customCompanyBox, orgBox, streetBox, zipBox, cityBox, phoneBox, faxBox, mobileBox, repNameBox, repPhoneBox, repMailBox, orgPhoneBox, orgMailBox;
    private ComboBox companyBox, repAnredeBox;
    /// <summary>
    /// groupCheck and registerCheck are created here and never placed on a panel. They only carry
    /// the Group and Register flags through the CheckedChanged wiring, WriteBack and
    /// SyncAllRegister.
    /// </summary>
    private CheckBox allRegisterCheck, groupCheck = new CheckBox(), registerCheck = new CheckBox(), reviewed, vereinCheck, awogCheck, pflegeCheck, sozialCheck, arbeitCheck, serviceCheck;
    private DateTimePicker datePicker;
    private Button copyBtn, shortBtn, absenceBtn, saveBtn, installBtn;
    private Label installStatus;
    private Button sendSupportBtn;
    /// <summary>
    /// Suggestion list for the facility box. It stays hidden until RefreshOrgSuggestions finds
    /// matches for the typed text.
    /// </summary>
    private readonly ListBox orgSug = new ListBox { Visible = false, IntegralHeight = true };
    /// <summary>
    /// Hides the suggestion list shortly after the facility box loses focus. The delay leaves time
    /// for a click in the list to reach its MouseUp handler, which stops this timer.
    /// </summary>
    private readonly Timer hideTimer = new Timer { Interval = 180 };
    /// <summary>
    /// True only while a picked suggestion is written into the facility box. The TextChanged
    /// refresh that this write triggers then hides the list instead of reopening it.
    /// </summary>
    private bool suppressSuggest;
    /// <summary>
    /// While true, Read returns without doing anything and the checkbox coupling handlers skip.
    /// This way, intermediate control states during WriteBack or bulk checkbox updates cannot
    /// overwrite state.
    /// </summary>
    private bool programmatic;
    /// <summary>
    /// Fills the whole form when shown. Because it is added after the main layout, callers also
    /// call BringToFront so that it covers the wizard.
    /// </summary>
    private readonly Panel busyOverlay = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(246, 247, 250), Visible = false };
    private readonly Label busyHead = new Label();
    private readonly Label busyStatus = new Label();
    private readonly ProgressBar busyBar = new ProgressBar();
    private RadioButton abbrNone, abbrIA, abbrIV, abbrPPA;
    private CheckBox legalGroup;
    private readonly TableLayoutPanel layoutPanel;
    private readonly FlowLayoutPanel nav;

    // ── Dev-Werkzeuge ───────────────────────────────────────────────
    // Öffnung per „dev“-Eingabe (Filter: OnDevKeyPress/OnDevKeyDown) oder
    // Strg+Shift+D. Kein Menüeintrag, keine Änderung am Hauptfluss.
    private Form devForm;
    /// <summary>
    /// Created on the first overlay test and then reused, so its Tick handler is attached only
    /// once.
    /// </summary>
    private Timer devOverlayTimer;
    private int devOverlayStep;
    /// <summary>
    /// Holds at most the last six lowercase characters typed outside input fields. OnDevKeyPress
    /// clears it after a pause of more than 1.5 seconds.
    /// </summary>
    private string devBuffer = "";
    private DateTime devBufferAt = DateTime.MinValue;
    /// <summary>
    /// Stays null until the developer window is built. UpdateDevInfo checks it before writing
    /// window metrics into it.
    /// </summary>
    private Label devInfoLabel;
    /// <summary>
    /// The live log window is created again only after it has been disposed. Otherwise the existing
    /// window is shown and activated.
    /// </summary>
    private LogViewerForm devLogViewer;

    /// <summary>
    /// The order of setup matters. Controls must exist before WireChanges attaches handlers to
    /// them, and LoadState must run after wiring and before ShowStep so that the first visible step
    /// already shows the restored values.
    /// </summary>
    public GeneratorForm() {
      Text = "LANDAREN · Signatur-Generator";
      // If the executable's icon cannot be read, the form keeps its default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
      StartPosition = FormStartPosition.CenterScreen;
      ClientSize = new Size(1080, 680);
      MinimumSize = new Size(980, 580);
      Font = new Font("Segoe UI", 10f);
      AutoScaleMode = AutoScaleMode.Dpi;
      BackColor = Color.FromArgb(248, 249, 251);
      // Runs before the preview has been given any document.
      TryEnableIe11();

      // KeyPreview lets the form see keystrokes before the focused control does, which the
      // developer shortcuts rely on.
      KeyPreview = true;
      KeyPress += OnDevKeyPress;
      KeyDown += OnDevKeyDown;
      Resize += delegate { UpdateDevInfo(); };

      // The panel is not docked because LayoutMain sets its bounds by hand to cap its width and
      // center it.
      layoutPanel = new TableLayoutPanel {
        Dock = DockStyle.None,
        ColumnCount = 2,
        RowCount = 1
      };
      // The wizard column keeps a fixed 600 px, and the preview column takes all remaining width.
      layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 600f));
      layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

      Panel left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 16, 12, 16) };
      Panel right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
      Label head = new Label { Text = "Vorschau", Dock = DockStyle.Top, Height = 28, ForeColor = Color.FromArgb(87, 95, 106), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
      preview.Dock = DockStyle.Fill;
      // Only about:blank may load. Any other target, such as a link clicked inside the rendered
      // signature, is cancelled. Setting DocumentText loads through about:blank, so RenderPreview
      // still works under this filter.
      preview.Navigating += delegate(object sender, WebBrowserNavigatingEventArgs e) { if (e.Url != null && e.Url.ToString() != "about:blank") e.Cancel = true; };
      right.Controls.Add(preview);
      // The header is added after the fill-docked preview so that it takes the top strip first. If
      // the order were reversed, the preview would cover the header.
      right.Controls.Add(head);
      layoutPanel.Controls.Add(left, 0, 0);
      layoutPanel.Controls.Add(right, 1, 0);
      Controls.Add(layoutPanel);
      // Recenters the capped layout on every resize; the call below places it once for the initial
      // size.
      Resize += delegate { LayoutMain(); };
      LayoutMain();

      // Built after the main layout so that the overlay sits above it once BringToFront is called.
      BuildBusyOverlay();

      Label title = new Label { Text = "LANDAREN Signatur-Generator", Dock = DockStyle.Top, Height = 46, Font = new Font("Segoe UI", 17f, FontStyle.Bold) };
      stepLabel.Dock = DockStyle.Top;
      stepLabel.Height = 30;
      stepLabel.ForeColor = Color.FromArgb(87, 95, 106);
      // The error label is not docked. ShowStep moves it into the current wrap panel, and
      // LayoutWrap places it under the step's fields only while it is visible.
      errorLabel.Height = 44;
      errorLabel.Width = 430;
      errorLabel.ForeColor = Color.FromArgb(184, 0, 25);
      errorLabel.TextAlign = ContentAlignment.MiddleLeft;
      errorLabel.Visible = false;

      // With right-to-left flow, the next button, added first, sits at the right edge and the back
      // button sits to its left.
      nav = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
      next.Text = NextLabels[0];
      next.AutoSize = true;
      next.MinimumSize = new Size(260, 44);
      next.BackColor = Color.FromArgb(184, 0, 25);
      next.ForeColor = Color.White;
      next.FlatStyle = FlatStyle.Flat;
      back.Text = "Zurück";
      back.AutoSize = true;
      back.MinimumSize = new Size(110, 44);
      back.Visible = false;
      next.Click += delegate { OnNext(); };
      // Going back skips validation and only lowers the step, which can never go below 0.
      back.Click += delegate { if (step > 0) { step--; ShowStep(); } };
      nav.Controls.Add(next);
      nav.Controls.Add(back);

      // Docking goes from the last control added to the first: the title takes the top, then the
      // step label takes the strip under it, and the content fills the rest.
      left.Controls.AddRange(new Control[] { content, stepLabel, title });
      // Each timer stops itself before doing its work, so one Start leads to exactly one render,
      // save or hide.
      renderTimer.Tick += delegate { renderTimer.Stop(); RenderPreview(); };
      saveTimer.Tick += delegate { saveTimer.Stop(); SaveState(); };
      hideTimer.Tick += delegate { hideTimer.Stop(); orgSug.Visible = false; };

      // The controls are built first, because WireChanges needs them to attach handlers.
      BuildSteps();
      WireChanges();
      // LoadState fills state from disk and calls WriteBack, which fires the handlers wired just
      // above with programmatic set.
      LoadState();
      ShowStep();
    }

    /// <summary>
    /// Builds the content of the busy overlay. The three Top-docked children are added bar, status,
    /// head, so they appear with the head at the top, then the status text, then the bar.
    /// </summary>
    private void BuildBusyOverlay() {
      busyHead.Text = "Ihre Signatur wird eingerichtet …";
      busyHead.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
      busyHead.Dock = DockStyle.Top;
      busyHead.Height = 44;
      busyHead.TextAlign = ContentAlignment.MiddleCenter;

      busyStatus.Dock = DockStyle.Top;
      busyStatus.Height = 34;
      busyStatus.ForeColor = Color.FromArgb(87, 95, 106);
      busyStatus.TextAlign = ContentAlignment.MiddleCenter;
      busyStatus.Text = "Bitte warten – das Fenster bleibt geöffnet.";

      busyBar.Dock = DockStyle.Top;
      busyBar.Height = 22;
      busyBar.Style = ProgressBarStyle.Marquee;
      busyBar.MarqueeAnimationSpeed = 40;
      busyOverlay.Controls.Add(busyBar);
      busyOverlay.Controls.Add(busyStatus);
      busyOverlay.Controls.Add(busyHead);
      Controls.Add(busyOverlay);
    }

    /// <summary>
    /// Passed to the installer and the support sender as a progress callback. BeginInvoke queues
    /// the label update on the UI thread without making the worker wait. A failure, for example
    /// when the form's handle no longer exists, is ignored.
    /// </summary>
    private void BusyProgress(string text) {
      try { BeginInvoke(new Action(delegate { busyStatus.Text = text; })); } catch {}
    }

    /// <summary>
    /// Locks the wizard buttons, shows the overlay and sends the report on a worker thread. The
    /// matching unlock happens inside the Invoke block once the send has finished.
    /// </summary>
    private void SendSupportReport() {
      if (busy) return;
      busy = true;
      sendSupportBtn.Enabled = false;
      next.Enabled = false;
      back.Enabled = false;
      installBtn.Enabled = false;
      busyHead.Text = "Protokoll wird gesendet …";
      busyStatus.Text = "Bitte warten – das Fenster bleibt geöffnet.";
      busyBar.Style = ProgressBarStyle.Marquee;
      busyBar.MarqueeAnimationSpeed = 40;
      busyOverlay.Visible = true;
      busyOverlay.BringToFront();
      // The send runs off the UI thread so the overlay keeps animating. Invoke then waits until
      // the UI thread has applied the result.
      Thread t = new Thread(delegate() {
        SupportResult result = SupportSender.Send("generator", BusyProgress);
        Invoke(new Action(delegate() {
          busy = false;
          sendSupportBtn.Enabled = true;
          next.Enabled = true;
          back.Enabled = true;
          installBtn.Enabled = true;
          busyOverlay.Visible = false;
          // An empty ticket gives the short success text; otherwise the ticket value returned by
          // the send is shown after it.
          if (result.Ok) installStatus.Text = result.Ticket == "" ? "Protokoll gesendet." : "Protokoll gesendet · Ticket " + result.Ticket;
          else installStatus.Text = "Senden fehlgeschlagen: " + result.Error;
        }));
      });
      // A background thread does not keep the process alive if the form is closed while the send
      // is running.
      t.IsBackground = true;
      t.Start();
    }

    /// <summary>
    /// Writes a per-user DWORD named after the executable's file name under the browser emulation
    /// key. A failure is only logged, and the wizard continues either way.
    /// </summary>
    private static void TryEnableIe11() {
      try {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION")) {
          key.SetValue(Path.GetFileName(Application.ExecutablePath), 11001, RegistryValueKind.DWord);
        }
      } catch (Exception e) {
        Log.Error("IE11-Emulation konnte nicht gesetzt werden", e);
      }
    }

    /// <summary>
    /// Creates a grey caption that sizes itself; the caller sets its position.
    /// </summary>
    private static Label Cap(string text) {
      return new Label { Text = text, AutoSize = true, ForeColor = Color.FromArgb(87, 95, 106) };
    }

    /// <summary>
    /// Places a caption at y and its field 20 px below it, at a width of 430. Example: Pair(s0,
    /// "Name *", nameBox, 0) puts the label at top 0 and the box at top 20. Callers space pairs 56
    /// to 60 px apart so they don't overlap.
    /// </summary>
    private static void Pair(Control parent, string caption, Control field, int y) {
      Label l = new Label { Text = caption, AutoSize = true, ForeColor = Color.FromArgb(87, 95, 106), Left = 0, Top = y };
      field.Left = 0;
      field.Top = y + 20;
      field.Width = 430;
      parent.Controls.Add(l);
      parent.Controls.Add(field);
    }

    /// <summary>
    /// Creates the six step panels and lays out every field at fixed coordinates. WrapSteps then
    /// moves each step's controls into its wrap panel for measuring.
    /// </summary>
    private void BuildSteps() {
      for (int i = 0; i < steps.Length; i++) {
        // Only step 0 starts visible; ShowStep switches visibility from then on.
        steps[i] = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = i == 0 };
        content.Controls.Add(steps[i]);
      }

      Panel s0 = steps[0];
      nameBox = new TextBox();
      Pair(s0, "Name *", nameBox, 0);
      // Pair sets the width to 430 first; the name box is then narrowed to 380 here.
      nameBox.Width = 380;
      roleBox = new TextBox();
      Pair(s0, "Funktion *", roleBox, 60);
      mailBox = new TextBox();
      Pair(s0, "E-Mail *", mailBox, 120);

      Label pl = Cap("Mit welcher Abkürzung unterzeichnen Sie? *");
      pl.Top = 180;
      pl.MaximumSize = new Size(470, 0);
      s0.Controls.Add(pl);
      FlowLayoutPanel pFlow = new FlowLayoutPanel { Left = 0, Top = 202, Width = 460, Height = 130, FlowDirection = FlowDirection.TopDown, WrapContents = false };
      abbrIA = new RadioButton { Text = "i. A. – im Auftrag" };
      abbrIV = new RadioButton { Text = "i. V. – in Vollmacht" };
      abbrPPA = new RadioButton { Text = "ppa. – Prokura" };
      abbrNone = new RadioButton { Text = "keine – nur die Geschäftsführung signiert ohne Kürzel" };
      foreach (RadioButton b in new[] { abbrIA, abbrIV, abbrPPA, abbrNone }) {
        b.AutoSize = true;
        pFlow.Controls.Add(b);
      }
      s0.Controls.Add(pFlow);
      Label pHint = Cap("i. A.: Mitarbeitende ohne Prokura oder Handlungsvollmacht · i. V.: Fach- und Einrichtungsleitungen · ppa.: Prokura · keine: nur Geschäftsführung (Kap. 6.1).");
      pHint.Top = 340;
      pHint.MaximumSize = new Size(470, 0);
      s0.Controls.Add(pHint);

      Panel s1 = steps[1];
      // DropDownList allows only the listed entries. Index 6, the last one, is the custom choice:
      // Read stores it as "__custom", and it shows the extra text box.
      companyBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
      companyBox.Items.AddRange(new object[] {
        "LANDAREN Pflegedienste GmbH","LANDAREN Sozialdienste GmbH","LANDAREN Soziale Arbeit GmbH",
        "LANDAREN Service GmbH","LANDAREN Cydevex gem. GmbH","LANDAREN Kreisverband Galneren e. V.","Eigenes Unternehmen …" });
      Pair(s1, "Unternehmen", companyBox, 0);
      customCompanyBox = new TextBox();
      Pair(s1, "Eigenes Unternehmen", customCompanyBox, 56);
      // Stays hidden until index 6 is chosen, either by the company handler or by WriteBack.
      customCompanyBox.Visible = false;
      orgBox = new TextBox();
      Pair(s1, "Einrichtung / Standort *", orgBox, 112);
      // The starting position here is overridden by RefreshOrgSuggestions, which moves the list
      // just below the facility box and brings it to the front over the fields beneath.
      orgSug.Left = 0; orgSug.Top = 152;
      orgSug.Width = 430; orgSug.Height = 150;
      // Turning IntegralHeight off keeps the fixed 150 px height instead of snapping it to whole
      // rows.
      orgSug.IntegralHeight = false;
      s1.Controls.Add(orgSug);
      Label orgHint = Cap("Tippen Sie, um eine Einrichtung aus der Liste zu wählen – die Adresse wird automatisch übernommen.");
      orgHint.Top = 168;
      orgHint.MaximumSize = new Size(470, 0);
      s1.Controls.Add(orgHint);
      streetBox = new TextBox();
      Pair(s1, "Straße und Hausnummer *", streetBox, 188);
      Label zipLabel = Cap("PLZ *");
      zipLabel.Top = 244;
      s1.Controls.Add(zipLabel);
      zipBox = new TextBox();
      zipBox.Left = 0; zipBox.Top = 264; zipBox.Width = 120;
      zipBox.MaxLength = 5;
      // Blocks printable non-digit keys. Control characters such as backspace still pass, and
      // MaxLength above caps the input at 5 characters.
      zipBox.KeyPress += delegate(object sender, KeyPressEventArgs e) { if (!Char.IsControl(e.KeyChar) && !Char.IsDigit(e.KeyChar)) e.Handled = true; };
      s1.Controls.Add(zipBox);
      Label cityLabel = Cap("Ort *");
      cityLabel.Left = 160; cityLabel.Top = 244;
      s1.Controls.Add(cityLabel);
      cityBox = new TextBox();
      cityBox.Left = 160; cityBox.Top = 264; cityBox.Width = 270;
      s1.Controls.Add(cityBox);
      phoneBox = new TextBox();
      Pair(s1, "Telefon (optional, mit Durchwahl)", phoneBox, 300);
      Label faxLabel = Cap("Fax (optional)");
      faxLabel.Top = 356;
      s1.Controls.Add(faxLabel);
      faxBox = new TextBox();
      faxBox.Left = 0; faxBox.Top = 376; faxBox.Width = 200;
      s1.Controls.Add(faxBox);
      Label mobileLabel = Cap("Mobil (optional)");
      mobileLabel.Left = 240; mobileLabel.Top = 356;
      s1.Controls.Add(mobileLabel);
      mobileBox = new TextBox();
      mobileBox.Left = 240; mobileBox.Top = 376; mobileBox.Width = 190;
      s1.Controls.Add(mobileBox);

      Panel s2 = steps[2];
      allRegisterCheck = new CheckBox { Text = "Alle Register-Einträge anzeigen", AutoSize = true, Top = 0 };
      // Added here and then moved into regFlow below. Adding a control to a second parent removes
      // it from the first, so it ends up only in the flow.
      s2.Controls.Add(allRegisterCheck);
      Label stableHint = Cap("Die DSGVO-Hinweise, die Grußformel und der grüne Umwelt-Hinweis sind fester Bestandteil jeder Signatur. Mit der Karte setzen Sie alle Register-Einträge auf einmal.");
      stableHint.MaximumSize = new Size(456, 0);
      Label scopeHint = Cap("Welche Gesellschaften erscheinen in Ihrer Signatur? (Mehrfachauswahl möglich)");
      scopeHint.MaximumSize = new Size(456, 0);
      vereinCheck = new CheckBox { Text = "LANDAREN Kreisverband Galneren e. V." };
      awogCheck = new CheckBox { Text = "LANDAREN Cydevex gem. GmbH" };
      pflegeCheck = new CheckBox { Text = "LANDAREN Pflegedienste GmbH" };
      sozialCheck = new CheckBox { Text = "LANDAREN Sozialdienste GmbH" };
      arbeitCheck = new CheckBox { Text = "LANDAREN Soziale Arbeit GmbH" };
      serviceCheck = new CheckBox { Text = "LANDAREN Service GmbH" };
      legalGroup = new CheckBox { Text = "Unternehmensgruppe (gekürzt – nur bei bekanntem Empfänger, Kap. 7.8)" };
      FlowLayoutPanel scopeFlow = new FlowLayoutPanel { Width = 456, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
      foreach (Control c in new Control[] { vereinCheck, awogCheck, pflegeCheck, sozialCheck, arbeitCheck, serviceCheck, legalGroup }) {
        c.AutoSize = true;
        c.Margin = new Padding(0, 2, 0, 2);
        scopeFlow.Controls.Add(c);
      }
      // The flow stacks the card, both hints and the scope list from top to bottom. Because of
      // AutoSize, the wrap panel can measure the real height of the flow.
      FlowLayoutPanel regFlow = new FlowLayoutPanel { Left = 0, Top = 0, Width = 480, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
      foreach (Control c in new Control[] { allRegisterCheck, stableHint, scopeHint, scopeFlow }) {
        c.Margin = new Padding(0, 4, 0, 4);
        regFlow.Controls.Add(c);
      }
      s2.Controls.Add(regFlow);

      Panel s3 = steps[3];
      // The checkbox on the picker decides whether an absence is set at all. When it is unchecked,
      // Read stores an empty date and Validate skips the date rules.
      datePicker = new DateTimePicker { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Left = 0, Top = 0 };
      s3.Controls.Add(datePicker);
      Label dateHint = Cap("Nicht erreichbar bis (leer lassen, um die Abwesenheit zu überspringen)");
      dateHint.Top = 28;
      dateHint.MaximumSize = new Size(470, 0);
      s3.Controls.Add(dateHint);
      repNameBox = new TextBox();
      Pair(s3, "Vertretung – Name", repNameBox, 56);
      Label repAnredeLabel = Cap("Vertretung – Anrede");
      repAnredeLabel.Top = 112;
      s3.Controls.Add(repAnredeLabel);
      repAnredeBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
      // The order matters: WriteBack maps "Frau" to index 0 and "Herrn" to index 1, and any other
      // value to no selection.
      repAnredeBox.Items.AddRange(new object[] { "Frau", "Herrn" });
      repAnredeBox.Left = 0; repAnredeBox.Top = 132; repAnredeBox.Width = 160;
      s3.Controls.Add(repAnredeBox);
      repPhoneBox = new TextBox();
      Pair(s3, "Vertretung – Telefon (optional)", repPhoneBox, 168);
      repMailBox = new TextBox();
      Pair(s3, "Vertretung – E-Mail (optional)", repMailBox, 224);
      orgPhoneBox = new TextBox();
      Pair(s3, "Einrichtung – Telefon (optional)", orgPhoneBox, 280);
      orgMailBox = new TextBox();
      Pair(s3, "Einrichtung – E-Mail (optional)", orgMailBox, 336);
      Label absHint = Cap("Die Abwesenheitsnotiz schließen Sie in Outlook unter Datei → Automatische Antworten an (Kap. 5/7.1); hier kopieren Sie sie vorbereitet.");
      absHint.Top = 392;
      absHint.MaximumSize = new Size(470, 0);
      s3.Controls.Add(absHint);

      Panel s4 = steps[4];
      Label h4 = new Label { Text = Titles[4], AutoSize = true, Font = new Font("Segoe UI", 13f, FontStyle.Bold), Top = 0 };
      s4.Controls.Add(h4);
      Label previewHint = Cap("Prüfen Sie die Vorschau rechts. Änderungen über „Zurück“ in jedem Schritt möglich.");
      previewHint.Top = 36;
      previewHint.MaximumSize = new Size(470, 0);
      s4.Controls.Add(previewHint);
      reviewed = new CheckBox { Text = "Mein Name, meine E-Mail-Adresse und die übrigen Angaben stimmen.", AutoSize = true, Top = 74 };
      s4.Controls.Add(reviewed);

      Panel s5 = steps[5];
      Label h5 = new Label { Text = "Ihre Signatur einrichten", AutoSize = true, Font = new Font("Segoe UI", 13f, FontStyle.Bold), Top = 0 };
      s5.Controls.Add(h5);
      copyBtn = new Button { Text = "Signatur kopieren (Rich-Text für Outlook)", AutoSize = true, MinimumSize = new Size(340, 42), Left = 0, Top = 42 };
      s5.Controls.Add(copyBtn);
      shortBtn = new Button { Text = "Kurzsignatur kopieren (Kap. 6.4)", AutoSize = true, MinimumSize = new Size(340, 42), Left = 0, Top = 92 };
      s5.Controls.Add(shortBtn);
      absenceBtn = new Button { Text = "Abwesenheitsnotiz kopieren", AutoSize = true, MinimumSize = new Size(340, 42), Left = 0, Top = 142 };
      s5.Controls.Add(absenceBtn);
      saveBtn = new Button { Text = "Signaturdatei speichern (.awosignatur)", AutoSize = true, MinimumSize = new Size(340, 42), Left = 0, Top = 192 };
      s5.Controls.Add(saveBtn);
      installBtn = new Button { Text = "Direkt als Standardsignatur einrichten", AutoSize = true, MinimumSize = new Size(340, 46), Left = 0, Top = 242, BackColor = Color.FromArgb(184, 0, 25), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
      s5.Controls.Add(installBtn);
      installStatus = new Label { Text = "Empfohlen: Outlook vorher schließen. Die Einrichtung speichert Signatur und Bilder über Word/Outlook.", Left = 0, Top = 300, AutoSize = true, MaximumSize = new Size(470, 0) };
      s5.Controls.Add(installStatus);
      // Hidden until an install fails; the failure branch of InstallDirect makes it visible.
      sendSupportBtn = new Button { Text = "An Support senden", AutoSize = true, MinimumSize = new Size(340, 42), Left = 0, Top = 352, Visible = false };
      sendSupportBtn.Click += delegate { SendSupportReport(); };
      s5.Controls.Add(sendSupportBtn);

      // Must run after every step's controls exist, because it moves them and then measures them.
      WrapSteps();
    }

    /// <summary>
    /// Puts each step's controls into a new wrap panel at 0,0 and lays it out again whenever the
    /// step panel is resized.
    /// </summary>
    private void WrapSteps() {
      for (int i = 0; i < steps.Length; i++) {
        Panel s = steps[i];
        Panel w = new Panel { Left = 0, Top = 0 };
        wraps[i] = w;
        // The children are copied to a list first, because removing controls from s.Controls while
        // looping over it would change the collection during the loop.
        List<Control> moved = new List<Control>();
        foreach (Control c in s.Controls) moved.Add(c);
        s.SuspendLayout();
        foreach (Control c in moved) {
          s.Controls.Remove(c);
          w.Controls.Add(c);
        }
        s.Controls.Add(w);
        s.ResumeLayout();
        // The handler captures the step panel itself and not the loop counter, which has become 6
        // by the time any resize fires.
        Panel capturedStep = s;
        s.Resize += delegate { LayoutWrap(capturedStep); };
        LayoutWrap(s);
      }
    }

    // Die Signatur-Vorschau soll ab 1400 px Fensterbreite nicht mehr wachsen;
    // der Inhaltsbereich bleibt zentriert mit Seitenrändern.
    private void LayoutMain() {
      const int panelWidth = 1400;
      // Example: a 1600 px wide client gives an inner width of 1400 and a left offset of (1600 −
      // 1400) / 2 = 100. At 1080 px the panel fills the width with offset 0.
      int innerWidth = Math.Min(ClientSize.Width, panelWidth);
      layoutPanel.SetBounds((ClientSize.Width - innerWidth) / 2, 0, innerWidth, ClientSize.Height);
    }

    /// <summary>
    /// Sizes the current step's wrap panel to its fields and stacks the optional error label and
    /// the navigation buttons beneath them.
    /// </summary>
    private void LayoutWrap(Control step) {
      Panel w = wraps[IndexOfStep(step)];
      // Only the wrap that currently hosts the navigation buttons is laid out. Resize events for
      // hidden steps end here.
      if (w == null || nav.Parent != w) return;
      w.SuspendLayout();
      // Forces pending layout first, so auto-sized children such as the flow panels report their
      // final bounds before they are measured.
      w.PerformLayout();
      int maxRight = 0;
      int maxBottom = 0;
      foreach (Control c in w.Controls) {
        // The label and buttons that this method places itself are left out, so their old position
        // does not widen or lengthen the measured area.
        if (c == nav || c == errorLabel) continue;
        if (c.Right > maxRight) maxRight = c.Right;
        if (c.Bottom > maxBottom) maxBottom = c.Bottom;
      }
      // Example: fields reaching right 430 and bottom 396 give a width of 434 and y = 410. If the
      // error label is visible, it goes to top 410 and the buttons to 410 + 44 + 4 = 458.
      if (maxRight > 0) w.Width = maxRight + 4;
      int y = maxBottom + 14;
      if (errorLabel.Visible) {
        errorLabel.Left = 0;
        errorLabel.Top = y;
        errorLabel.Width = Math.Max(maxRight, 320);
        y += errorLabel.Height + 4;
      }
      // Right-aligns the buttons under the widest field. When the buttons are wider than the
      // fields, Math.Max pins them to the left edge.
      nav.Left = Math.Max(0, maxRight - nav.Width);
      nav.Top = y;
      w.Width = Math.Max(w.Width, nav.Right + 4);
      w.Height = nav.Bottom + 4;
      w.ResumeLayout();
      w.Left = 0;
      w.Top = 0;
    }

    /// <summary>
    /// Compares by reference and returns -1 for a control that is not a step panel.
    /// </summary>
    private int IndexOfStep(Control step) {
      for (int i = 0; i < steps.Length; i++) if (ReferenceEquals(steps[i], step)) return i;
      return -1;
    }

    /// <summary>
    /// Attaches all handlers. Handlers on the same event run in the order they are added, so the
    /// coupling handlers added first run before the generic Read handlers added further down.
    /// </summary>
    private void WireChanges() {
      // Checking the group entry clears all six company boxes and their state flags directly,
      // because Read is skipped while programmatic is set. Unchecking it changes nothing else.
      legalGroup.CheckedChanged += delegate {
        if (programmatic || !legalGroup.Checked) return;
        programmatic = true;
        try {
          vereinCheck.Checked = awogCheck.Checked = pflegeCheck.Checked = sozialCheck.Checked = arbeitCheck.Checked = serviceCheck.Checked = false;
          state.Verein = state.AwogGmbh = state.Pflegedienste = state.Sozialdienste = state.SozialeArbeit = state.Service = false;
        }
        finally { programmatic = false; }
      };
      // Checking any one company clears the group entry and sets the hidden register flag.
      // Unchecking a company leaves both as they are.
      foreach (CheckBox cb in new CheckBox[] { vereinCheck, awogCheck, pflegeCheck, sozialCheck, arbeitCheck, serviceCheck }) {
        CheckBox reg = cb;
        reg.CheckedChanged += delegate {
          if (programmatic || !reg.Checked) return;
          programmatic = true;
          try { legalGroup.Checked = false; registerCheck.Checked = true; }
          finally { programmatic = false; }
        };
      }

      // The facility box additionally triggers the address autofill and the suggestion list, but
      // only for user edits. Writes from WriteBack, made while programmatic is set, just call
      // Read, which then returns.
      foreach (TextBox box in new[] { nameBox, roleBox, mailBox, customCompanyBox, orgBox, streetBox, zipBox, cityBox, phoneBox, faxBox, mobileBox, repNameBox, repPhoneBox, repMailBox, orgPhoneBox, orgMailBox }) {
        TextBox b = box;
        b.TextChanged += delegate {
          if (b == orgBox && !programmatic) { Read(); Autofill(); RefreshOrgSuggestions(); }
          else { Read(); }
          renderTimer.Start();
          saveTimer.Start();
        };
      }
      // When a company box is checked, its coupling handler runs first and the changes it causes
      // hit this handler with Read muted. Only the box's own run of this handler, after
      // programmatic has been reset, updates state.
      foreach (CheckBox c in new[] { groupCheck, registerCheck, vereinCheck, awogCheck, pflegeCheck, sozialCheck, arbeitCheck, serviceCheck, legalGroup }) {
        CheckBox k = c;
        k.CheckedChanged += delegate { SyncAllRegister(); Read(); renderTimer.Start(); saveTimer.Start(); };
      }
      foreach (RadioButton r in new[] { abbrNone, abbrIA, abbrIV, abbrPPA }) {
        RadioButton k = r;
        k.CheckedChanged += delegate { Read(); renderTimer.Start(); saveTimer.Start(); };
      }
      // Attached as a named method so that SyncAllRegister can detach it while updating the card.
      allRegisterCheck.CheckedChanged += AllRegisterChanged;

      // The derivation runs in both directions, for the person and for the representative, each
      // pair with its own remembered value. A write into one box fires the partner's handler,
      // which leaves the box alone unless the box is empty or still holds its last suggestion.
      nameBox.TextChanged += delegate { AutoMail(nameBox, mailBox, ref autoMailMain); };
      mailBox.TextChanged += delegate { AutoName(mailBox, nameBox, ref autoNameMain); };
      repNameBox.TextChanged += delegate { AutoMail(repNameBox, repMailBox, ref autoMailRep); };
      repMailBox.TextChanged += delegate { AutoName(repMailBox, repNameBox, ref autoNameRep); };
      // The mail address is corrected only when focus leaves the box, so the user can finish
      // typing first.
      mailBox.Leave += delegate { CorrectBox(mailBox); };
      repMailBox.Leave += delegate { CorrectBox(repMailBox); };

      // Focusing the box reopens the list for the text already typed.
      orgBox.GotFocus += delegate { RefreshOrgSuggestions(); };
      // The list is hidden with a delay, not at once, so that a click on a suggestion can still be
      // handled.
      orgBox.Leave += delegate { hideTimer.Start(); };
      // A click without a selected row is ignored. With one, the pending hide is cancelled before
      // the value is applied.
      orgSug.MouseUp += delegate {
        if (orgSug.SelectedIndex < 0) return;
        hideTimer.Stop();
        string v = (string)orgSug.SelectedItem;
        // Set before writing the text, so that the TextChanged refresh hides the list. The finally
        // block hides the list, returns focus to the box and clears the flag even if the autofill
        // throws.
        suppressSuggest = true;
        try { orgBox.Text = v; Autofill(); }
        finally { orgSug.Visible = false; orgBox.Focus(); suppressSuggest = false; }
      };

      // Index 6 is the custom entry: the free-text box is shown only then.
      companyBox.SelectedIndexChanged += delegate { Read(); customCompanyBox.Visible = (companyBox.SelectedIndex == 6); renderTimer.Start(); saveTimer.Start(); };
      datePicker.ValueChanged += delegate { Read(); renderTimer.Start(); saveTimer.Start(); };
      repAnredeBox.SelectedIndexChanged += delegate { Read(); renderTimer.Start(); saveTimer.Start(); };

      copyBtn.Click += delegate { CopySignature(delegate { return SignatureBuilder.CurrentHtml(state, false); }, "Signatur kopiert – in Outlook einfügen."); };
      absenceBtn.Click += delegate { CopyAbsence(); };
      shortBtn.Click += delegate { CopySignature(delegate { return SignatureBuilder.ShortHtml(state); }, "Kurzsignatur kopiert – für wiederholten E-Mail-Verkehr (Kap. 6.4)."); };
      saveBtn.Click += delegate { SaveAwosignatur(); };
      installBtn.Click += delegate { InstallDirect(); };
    }

    /// <summary>
    /// Case-insensitive matching: entries that start with the typed text come first, then entries
    /// that contain it anywhere, and at most 8 are listed. Example: typing "ber" lists names
    /// beginning with "ber" before those that merely include it.
    /// </summary>
    private void RefreshOrgSuggestions() {
      if (suppressSuggest) { orgSug.Visible = false; return; }
      string text = orgBox.Text.Trim();
      List<string> starts = new List<string>();
      List<string> contains = new List<string>();
      foreach (string org in SignatureBuilder.OrgFacilities) {
        string l = org.ToLowerInvariant();
        string q = text.ToLowerInvariant();
        if (l.StartsWith(q)) starts.Add(org);
        else if (l.IndexOf(q, StringComparison.Ordinal) != -1) contains.Add(org);
      }
      List<string> hits = new List<string>();
      hits.AddRange(starts);
      hits.AddRange(contains);
      // Empty input or no hits hide the list without touching its items.
      if (text == "" || hits.Count == 0) { orgSug.Visible = false; return; }
      orgSug.BeginUpdate();
      orgSug.Items.Clear();
      foreach (string m in hits.Take(8)) orgSug.Items.Add(m);
      orgSug.EndUpdate();
      orgSug.Left = 0; orgSug.Top = orgBox.Top + orgBox.Height + 2;
      orgSug.Visible = true;
      orgSug.BringToFront();
    }

    /// <summary>
    /// Copies the address of a known facility into the address boxes. Of the returned array,
    /// elements 1 to 3 go to street, ZIP and city. A null result leaves all three boxes as they
    /// are.
    /// </summary>
    private void Autofill() {
      string[] a = SignatureBuilder.FindOrgAddress(orgBox.Text);
      if (a == null) return;
      streetBox.Text = a[1];
      // The street is always replaced, but ZIP and city only when the lookup has a non-empty
      // value, so values the user typed survive a partial record.
      if (a[2] != "") zipBox.Text = a[2];
      if (a[3] != "") cityBox.Text = a[3];
    }

    /// <summary>
    /// Example: while a name is typed letter by letter, each new suggestion replaces the previous
    /// one, because the box still equals lastAuto. After the user edits the mail box, the two
    /// values differ and the box is no longer touched. An empty suggestion changes nothing.
    /// </summary>
    private void AutoMail(TextBox nameBox, TextBox mailBox, ref string lastAuto) {
      string derived = SignatureBuilder.DeriveMail(nameBox.Text);
      if (derived == "") return;
      if (mailBox.Text == "" || mailBox.Text == lastAuto) {
        if (mailBox.Text != derived) mailBox.Text = derived;
        lastAuto = derived;
      }
    }

    /// <summary>
    /// Mirror of AutoMail: a name is suggested from the mail address under the same rule about
    /// empty boxes and the last suggestion.
    /// </summary>
    private void AutoName(TextBox mailBox, TextBox nameBox, ref string lastAuto) {
      string derived = SignatureBuilder.DeriveName(mailBox.Text);
      if (derived == "") return;
      if (nameBox.Text == "" || nameBox.Text == lastAuto) {
        if (nameBox.Text != derived) nameBox.Text = derived;
        lastAuto = derived;
      }
    }

    /// <summary>
    /// The corrected address is written back only when it differs and is not empty, so a failed
    /// correction never blanks the box.
    /// </summary>
    private void CorrectBox(TextBox mailBox) {
      string corrected = SignatureBuilder.CorrectMail(mailBox.Text);
      if (corrected != mailBox.Text && corrected != "") mailBox.Text = corrected;
    }

    /// <summary>
    /// The card shows as checked only when the register flag and all six company boxes are checked.
    /// </summary>
    private void SyncAllRegister() {
      bool all = registerCheck.Checked && vereinCheck.Checked && awogCheck.Checked && pflegeCheck.Checked && sozialCheck.Checked && arbeitCheck.Checked && serviceCheck.Checked;
      // The handler is detached while the card is set, so that this sync cannot trigger
      // AllRegisterChanged and start a bulk update of every box.
      allRegisterCheck.CheckedChanged -= AllRegisterChanged;
      allRegisterCheck.Checked = all;
      allRegisterCheck.CheckedChanged += AllRegisterChanged;
    }

    /// <summary>
    /// A user toggle of the card sets all six company boxes and the register flag to the card's
    /// value, and checking it also clears the group entry. Read, render and save then run at once
    /// instead of waiting for the timers.
    /// </summary>
    private void AllRegisterChanged(object sender, EventArgs e) {
      bool c = allRegisterCheck.Checked;
      programmatic = true;
      try {
        // Each assignment fires the coupling and Read handlers. Because programmatic is set, they
        // skip, so state is updated only once by the Read call below.
        vereinCheck.Checked = awogCheck.Checked = pflegeCheck.Checked = sozialCheck.Checked = arbeitCheck.Checked = serviceCheck.Checked = c;
        registerCheck.Checked = c;
        if (c) legalGroup.Checked = false;
      }
      finally { programmatic = false; }
      // If the card is checked and no group name is known yet, a default name is stored so that
      // later group output has a value.
      if (c && CurrentGroupName() == "") state.GroupName = "Unternehmensgruppe LANDAREN Galneren";
      Read();
      RenderPreview();
      SaveState();
    }

    /// <summary>
    /// Copies every control into state. It does nothing while programmatic is set, so writes from
    /// WriteBack and bulk checkbox changes are not read back halfway through.
    /// </summary>
    private void Read() {
      if (programmatic) return;
      state.Name = nameBox.Text.Trim();
      state.Role = roleBox.Text.Trim();
      state.Mail = mailBox.Text.Trim();
      // Without a selection the stored company stays as it was, and the custom entry is stored as
      // the marker "__custom" instead of its display text.
      if (companyBox.SelectedIndex == 6) state.Company = "__custom";
      else if (companyBox.SelectedIndex >= 0) state.Company = (string)companyBox.SelectedItem;
      state.CustomCompany = customCompanyBox.Text.Trim();
      state.Org = orgBox.Text.Trim();
      state.Street = streetBox.Text.Trim();
      state.Zip = zipBox.Text.Trim();
      state.City = cityBox.Text.Trim();
      state.Phone = phoneBox.Text.Trim();
      state.Fax = faxBox.Text.Trim();
      state.Mobile = mobileBox.Text.Trim();
      // These four flags are set to true on every Read, whatever value a loaded profile held.
      state.Greeting = true;
      state.Dsgvo = true;
      state.Meetings = true;
      state.Group = groupCheck.Checked;
      state.Register = registerCheck.Checked;
      state.Green = true;
      // If no abbreviation radio is checked, Prefix keeps its previous value. PrefixChosen can
      // only become true in this method, never false.
      if (abbrIA.Checked) state.Prefix = "i. A.";
      else if (abbrIV.Checked) state.Prefix = "i. V.";
      else if (abbrPPA.Checked) state.Prefix = "ppa.";
      else if (abbrNone.Checked) state.Prefix = "";
      if (abbrIA.Checked || abbrIV.Checked || abbrPPA.Checked || abbrNone.Checked) state.PrefixChosen = true;
      // The group entry decides the final Group value and overrides the hidden checkbox read
      // above. While it is checked, the six company flags are not read and keep the values that
      // the group handler cleared.
      if (legalGroup.Checked) {
        state.Group = true;
        if (state.GroupName == "") state.GroupName = "Unternehmensgruppe LANDAREN Galneren";
      } else {
        state.Group = false;
        state.Verein = vereinCheck.Checked;
        state.AwogGmbh = awogCheck.Checked;
        state.Pflegedienste = pflegeCheck.Checked;
        state.Sozialdienste = sozialCheck.Checked;
        state.SozialeArbeit = arbeitCheck.Checked;
        state.Service = serviceCheck.Checked;
      }
      // Dates are stored as yyyy-MM-dd, the same format that WriteBack parses. An unchecked picker
      // stores an empty string.
      if (datePicker.Checked) state.Date = datePicker.Value.ToString("yyyy-MM-dd");
      else state.Date = "";
      state.RepAnrede = repAnredeBox.SelectedIndex >= 0 ? (string)repAnredeBox.SelectedItem : "";
      state.RepName = repNameBox.Text.Trim();
      state.RepPhone = repPhoneBox.Text.Trim();
      state.RepMail = repMailBox.Text.Trim();
      state.OrgPhone = orgPhoneBox.Text.Trim();
      state.OrgMail = orgMailBox.Text.Trim();
    }

    /// <summary>
    /// Fills in the default group name only when both group checkboxes are checked and no name is
    /// stored.
    /// </summary>
    private string CurrentGroupName() {
      if (groupCheck.Checked && legalGroup.Checked && state.GroupName == "") state.GroupName = "Unternehmensgruppe LANDAREN Galneren";
      return state.GroupName;
    }

    /// <summary>
    /// Pushes state into the controls. The company list mirrors the combo order, with "__custom" in
    /// slot 6.
    /// </summary>
    private void WriteBack() {
      // Without this flag, writing legalGroup below would fire its handler and clear the company
      // flags that were just restored. The timers and the auto mail/name handlers don't check the
      // flag, so loading still schedules a render and a save.
      programmatic = true;
      try {
        nameBox.Text = state.Name;
        roleBox.Text = state.Role;
        mailBox.Text = state.Mail;
        // A company that is unknown or null gives IndexOf −1, which Math.Max turns into 0, so the
        // first entry is selected.
        companyBox.SelectedIndex = Math.Max(0, Array.IndexOf(new[] {
          "LANDAREN Pflegedienste GmbH","LANDAREN Sozialdienste GmbH","LANDAREN Soziale Arbeit GmbH",
          "LANDAREN Service GmbH","LANDAREN Cydevex gem. GmbH","LANDAREN Kreisverband Galneren e. V.","__custom" }, state.Company));
        customCompanyBox.Text = state.CustomCompany;
        customCompanyBox.Visible = (state.Company == "__custom");
        orgBox.Text = state.Org;
        streetBox.Text = state.Street;
        zipBox.Text = state.Zip;
        cityBox.Text = state.City;
        phoneBox.Text = state.Phone;
        faxBox.Text = state.Fax;
        mobileBox.Text = state.Mobile;
        groupCheck.Checked = state.Group;
        registerCheck.Checked = state.Register;
        vereinCheck.Checked = state.Verein;
        awogCheck.Checked = state.AwogGmbh;
        pflegeCheck.Checked = state.Pflegedienste;
        sozialCheck.Checked = state.Sozialdienste;
        arbeitCheck.Checked = state.SozialeArbeit;
        serviceCheck.Checked = state.Service;
        abbrIA.Checked = (state.Prefix == "i. A.");
        abbrIV.Checked = (state.Prefix == "i. V.");
        abbrPPA.Checked = (state.Prefix == "ppa.");
        abbrNone.Checked = (state.Prefix == "" && state.PrefixChosen);
        // The group entry is restored only when a group name exists as well.
        legalGroup.Checked = state.Group && state.GroupName != "";
        if (state.Date != "") {
          DateTime d;
          // An unparsable date unchecks the picker, which means no absence, instead of throwing.
          if (DateTime.TryParseExact(state.Date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out d)) {
            datePicker.Checked = true;
            datePicker.Value = d;
          } else { datePicker.Checked = false; }
        } else { datePicker.Checked = false; }
        // Any other stored salutation clears the selection (index −1), so step 4 will ask for one
        // if a representative name is set.
        repAnredeBox.SelectedIndex = state.RepAnrede == "Frau" ? 0 : (state.RepAnrede == "Herrn" ? 1 : -1);
        repNameBox.Text = state.RepName;
        repPhoneBox.Text = state.RepPhone;
        repMailBox.Text = state.RepMail;
        orgPhoneBox.Text = state.OrgPhone;
        orgMailBox.Text = state.OrgMail;
        // Derives the card state from the restored boxes. SyncAllRegister detaches the card's
        // handler, so this cannot trigger the bulk update.
        SyncAllRegister();
      }
      finally { programmatic = false; }
    }

    /// <summary>
    /// Shows only the current step and updates the labels. It also runs step-specific preparation:
    /// on step 1 it reads the state, on step 2 it suggests legal entities, and on step 4 it renders
    /// the preview.
    /// </summary>
    private void ShowStep() {
      errorLabel.Visible = false;
      errorLabel.Text = "";
      // The next button is hidden on the last step, where the action buttons take over.
      for (int i = 0; i < steps.Length; i++) steps[i].Visible = (i == step);
      stepLabel.Text = "Schritt " + (step + 1) + " von " + steps.Length + " · " + Titles[step];
      back.Visible = step > 0;
      next.Visible = step < 5;
      next.Text = NextLabels[step];
      if (step == 1) {
        Read();
        if (state.Company == "__custom") customCompanyBox.Visible = true;
      }
      // Runs each time step 2 is shown, but changes only boxes that are all still unchecked.
      if (step == 2) SuggestLegal();
      if (step == 4) RenderPreview();
      // Adding the shared label and buttons to this wrap removes them from the previous one, so
      // only one step hosts them at a time.
      wraps[step].Controls.Add(errorLabel);
      wraps[step].Controls.Add(nav);
      LayoutWrap(steps[step]);
      // A second layout pass is queued until after pending messages have been handled. Sizes that
      // are only settled after the panel becomes visible are then taken into account.
      try { BeginInvoke(new Action(delegate { LayoutWrap(steps[step]); })); } catch {}
      content.Invalidate();
    }

    /// <summary>
    /// Pre-selects one entity from the chosen company, or the group entry when no listed entity
    /// matches.
    /// </summary>
    private void SuggestLegal() {
      string company = state.Company == "__custom" ? state.CustomCompany : state.Company;
      if (company == "") return;
      // Any existing selection is left alone, so returning to step 2 never overrides the user's
      // choice.
      if (vereinCheck.Checked || awogCheck.Checked || pflegeCheck.Checked || sozialCheck.Checked || arbeitCheck.Checked || serviceCheck.Checked || legalGroup.Checked) return;
      // Case, spaces and dots are ignored, so a custom entry that differs from a listed name only
      // in those characters still checks that name's box.
      string norm = Norm(company);
      if (Norm("LANDAREN Kreisverband Galneren e. V.") == norm) vereinCheck.Checked = true;
      else if (Norm("LANDAREN Cydevex gem. GmbH") == norm) awogCheck.Checked = true;
      else if (Norm("LANDAREN Pflegedienste GmbH") == norm) pflegeCheck.Checked = true;
      else if (Norm("LANDAREN Sozialdienste GmbH") == norm) sozialCheck.Checked = true;
      else if (Norm("LANDAREN Soziale Arbeit GmbH") == norm) arbeitCheck.Checked = true;
      else if (Norm("LANDAREN Service GmbH") == norm) serviceCheck.Checked = true;
      else { legalGroup.Checked = true; if (state.GroupName == "") state.GroupName = "Unternehmensgruppe LANDAREN Galneren"; }
    }

    /// <summary>
    /// Reads the controls, then validates only the current step. On an error it shows the message
    /// below the fields and stays on the step.
    /// </summary>
    private void OnNext() {
      Read();
      string error = Validate(step);
      if (error != "") { errorLabel.Text = error; errorLabel.Visible = true; LayoutWrap(steps[step]); return; }
      errorLabel.Visible = false;
      LayoutWrap(steps[step]);
      // The last step has no further step, so the method stops after clearing the error.
      if (step == 5) return;
      step++;
      ShowStep();
    }

    /// <summary>
    /// Returns the first failing rule's message for a step, or "" when the step passes. Steps 2 and
    /// 5 have no rules, so they always return "".
    /// </summary>
    private string Validate(int which) {
      if (which == 0) {
        if (nameBox.Text.Trim() == "") return "Bitte tragen Sie Ihren Vor- und Nachnamen ein.";
        string mail = mailBox.Text.Trim();
        if (!System.Text.RegularExpressions.Regex.IsMatch(mail, @"^[^\s@]+@[^\s@]+\.[^\s@]+$")) return "Bitte prüfen Sie Ihre E-Mail-Adresse, zum Beispiel vorname.nachname@landaren-galneren.example.";
        if (roleBox.Text.Trim() == "") return "Bitte tragen Sie Ihre Funktion oder Abteilung ein.";
        if (!abbrIA.Checked && !abbrIV.Checked && !abbrPPA.Checked && !abbrNone.Checked) return "Bitte wählen Sie, mit welcher Abkürzung Sie unterzeichnen.";
      }
      if (which == 1 && companyBox.SelectedIndex == 6 && customCompanyBox.Text.Trim() == "") return "Bitte tragen Sie den Namen Ihres Unternehmens ein.";
      if (which == 1 && orgBox.Text.Trim() == "") return "Bitte tragen Sie Ihre Einrichtung oder Ihren Standort ein.";
      if (which == 1 && streetBox.Text.Trim() == "") return "Bitte tragen Sie Ihre Straße und Hausnummer ein.";
      if (which == 1 && zipBox.Text.Trim() == "") return "Bitte tragen Sie Ihre Postleitzahl ein.";
      if (which == 1 && cityBox.Text.Trim() == "") return "Bitte tragen Sie Ihren Ort ein.";
      // The absence rules apply only if some absence field is filled or the date is checked, which
      // keeps the step skippable when everything is empty.
      if (which == 3) {
        bool any = repNameBox.Text.Trim() != "" || repPhoneBox.Text.Trim() != "" || repMailBox.Text.Trim() != "" || orgPhoneBox.Text.Trim() != "" || orgMailBox.Text.Trim() != "" || datePicker.Checked;
        if (any) {
          if (!datePicker.Checked) return "Bitte wählen Sie das Datum, bis zu dem Sie nicht erreichbar sind.";
          if (datePicker.Value.Date < DateTime.Today) return "Das Datum liegt in der Vergangenheit.";
          if (repNameBox.Text.Trim() != "" && repAnredeBox.SelectedIndex < 0) return "Bitte wählen Sie die Anrede Ihrer Vertretung.";
        }
      }
      // The confirmation checkbox must be ticked before setup can continue.
      if (which == 4 && !reviewed.Checked) return "Bitte bestätigen Sie unter der Vorschau, dass Ihre Angaben stimmen.";
      return "";
    }

    /// <summary>
    /// Reads first, so a render started by a timer also reflects the latest control values.
    /// </summary>
    private void RenderPreview() {
      Read();
      try {
        // The absence variant is included whenever state shows an absence. A failure is only
        // logged, and the previous preview stays visible.
        string html = SignatureBuilder.CurrentHtml(state, SignatureBuilder.HasAbsenceIntent(state));
        preview.DocumentText = "<!DOCTYPE html><html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=11\" charset=\"UTF-8\"><style>body{margin:10px;background:#fff;}</style></head><body>" + html + "</body></html>";
      } catch (Exception e) { Log.Error("Vorschau fehlgeschlagen", e); }
    }

    /// <summary>
    /// The folder is created if needed before profil.json is written.
    /// </summary>
    private void SaveState() {
      try {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signatur-Generator");
        Directory.CreateDirectory(d);
        // UTF-8 without a byte order mark; LoadState reads the file back as UTF-8.
        File.WriteAllText(Path.Combine(d, "profil.json"), json.Serialize(state), new UTF8Encoding(false));
      } catch (Exception e) { Log.Error("Zustand konnte nicht gespeichert werden", e); }
    }

    /// <summary>
    /// Copies each stored field into the existing state, including fields that no control edits, so
    /// they are kept across runs. If the file is missing or unreadable, the defaults stay in place.
    /// </summary>
    private void LoadState() {
      try {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signatur-Generator", "profil.json");
        if (File.Exists(file)) {
          // A null result (nothing deserialized) leaves state unchanged.
          SigState e = json.Deserialize<SigState>(File.ReadAllText(file, Encoding.UTF8));
          if (e != null) {
            state.Prefix = e.Prefix; state.Name = e.Name; state.Role = e.Role;
            state.PrefixChosen = e.PrefixChosen;
            state.Company = e.Company; state.CustomCompany = e.CustomCompany; state.Org = e.Org;
            state.Street = e.Street; state.Zip = e.Zip; state.City = e.City;
            state.Phone = e.Phone; state.Fax = e.Fax; state.Mobile = e.Mobile; state.Mail = e.Mail;
            state.Greeting = e.Greeting; state.Dsgvo = e.Dsgvo; state.Meetings = e.Meetings;
            state.Group = e.Group; state.Register = e.Register; state.Green = e.Green;
            state.DsgvoUrl1 = e.DsgvoUrl1; state.DsgvoUrl2 = e.DsgvoUrl2;
            state.GroupName = e.GroupName; state.Ceo = e.Ceo; state.Chair = e.Chair;
            state.LogoUrl = e.LogoUrl; state.GreenLine1 = e.GreenLine1; state.GreenLine2 = e.GreenLine2;
            state.Verein = e.Verein; state.AwogGmbh = e.AwogGmbh; state.Pflegedienste = e.Pflegedienste;
            state.Sozialdienste = e.Sozialdienste; state.SozialeArbeit = e.SozialeArbeit; state.Service = e.Service;
            state.Date = e.Date; state.RepAnrede = e.RepAnrede; state.RepName = e.RepName;
            state.RepPhone = e.RepPhone; state.RepMail = e.RepMail; state.OrgPhone = e.OrgPhone; state.OrgMail = e.OrgMail;
          }
        }
      } catch (Exception e) { Log.Error("Zustand konnte nicht geladen werden", e); }
      // Runs whether or not loading succeeded, so the controls always match state.
      WriteBack();
      // With no saved choice, i. A. is preselected. Its CheckedChanged handler runs Read, which
      // then marks the prefix as chosen.
      if (!state.PrefixChosen) abbrIA.Checked = true;
    }

    /// <summary>
    /// Example: "Ab. C" becomes "abc". A null input becomes "".
    /// </summary>
    private static string Norm(string s) { return (s ?? "").ToLowerInvariant().Replace(" ", "").Replace(".", ""); }

    /// <summary>
    /// Puts a signature on the clipboard in two formats: wrapped HTML for rich-text targets and
    /// plain text as a fallback. Both come from the same builder result.
    /// </summary>
    private void CopySignature(Func<string> build, string success) {
      Read();
      try {
        string html = build();
        // Only the HTML format uses the prepared fragment; the plain text is derived from the
        // unprepared HTML.
        string safe = SignatureBuilder.PrepareFragmentForClipboard(html);
        DataObject d = new DataObject();
        d.SetData(DataFormats.Html, SignatureBuilder.ToClipboardHtml(safe));
        d.SetData(DataFormats.UnicodeText, SignatureBuilder.ToPlainText(html));
        // With true, the clipboard data stays available after the application exits.
        Clipboard.SetDataObject(d, true);
        installStatus.Text = success;
      } catch (Exception e) {
        Log.Error("Kopieren fehlgeschlagen", e);
        MessageBox.Show(this, "Kopieren nicht möglich – bitte Signaturdatei speichern. (" + e.Message + ")", "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Refuses with a hint unless state shows an absence, and only then copies the signature
    /// including the absence text.
    /// </summary>
    private void CopyAbsence() {
      Read();
      if (!SignatureBuilder.HasAbsenceIntent(state)) { MessageBox.Show(this, "Bitte zuerst Datum oder Vertretung angeben (Schritt 4).", "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
      CopySignature(delegate { return SignatureBuilder.CurrentHtml(state, true); }, "Abwesenheitsnotiz inkl. Signatur kopiert.");
    }

    /// <summary>
    /// Validates steps 0 to 4 in order and jumps to the first one that fails, showing its message
    /// there. The file is written only after the dialog is confirmed.
    /// </summary>
    private void SaveAwosignatur() {
      Read();
      string last = "";
      // Assigning step and calling ShowStep first moves the shared error label into that step
      // before the text is set.
      for (int i = 0; i <= 4; i++) { last = Validate(i); if (last != "") { step = i; ShowStep(); errorLabel.Text = last; errorLabel.Visible = true; LayoutWrap(steps[step]); return; } }
      try {
        Profile p = SignatureBuilder.ToProfile(state, SignatureBuilder.HasAbsenceIntent(state));
        using (SaveFileDialog d = new SaveFileDialog { Filter = "LANDAREN-Signatur (*.awosignatur)|*.awosignatur", FileName = "LANDAREN-Signatur_" + (state.Name != "" ? state.Name : "Vorlage") }) {
          // Cancelling the dialog ends the method silently, without a status message.
          if (d.ShowDialog(this) != DialogResult.OK) return;
          File.WriteAllText(d.FileName, json.Serialize(p), new UTF8Encoding(false));
        }
        installStatus.Text = "Signaturdatei gespeichert. Doppelklick öffnet den LANDAREN-Signaturassistenten zur Einrichtung.";
      } catch (Exception e) { Log.Error("Export fehlgeschlagen", e); MessageBox.Show(this, e.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Runs the same validation as the export, then builds the profile on the UI thread before
    /// starting the worker. An error while building stops the install before any button is locked.
    /// </summary>
    private void InstallDirect() {
      if (busy) return;
      Read();
      for (int i = 0; i <= 4; i++) { string v = Validate(i); if (v != "") { step = i; ShowStep(); errorLabel.Text = v; errorLabel.Visible = true; LayoutWrap(steps[step]); return; } }
      Profile p;
      try { p = SignatureBuilder.ToProfile(state, SignatureBuilder.HasAbsenceIntent(state)); }
      catch (Exception e) { MessageBox.Show(this, e.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }

      // Buttons and overlay are locked here and unlocked in the Invoke block below on every path,
      // whether the install succeeded or failed.
      busy = true;
      installBtn.Enabled = false;
      next.Enabled = false;
      back.Enabled = false;
      installStatus.Text = "Einrichtung läuft …";
      busyStatus.Text = "Outlook wird geprüft …";
      busyOverlay.Visible = true;
      busyOverlay.BringToFront();
      // The install runs off the UI thread and reports progress through BusyProgress. The result
      // and any failure are kept in locals for the Invoke block.
      Thread t = new Thread(delegate() {
        string resultName = null;
        string failure = null;
        Exception failureError = null;
        // The result's Name is the signature name shown to the user afterwards.
        try { resultName = OfficeInstaller.Install(p, BusyProgress).Name; }
        catch (Exception e) { Log.Error("Einrichtung fehlgeschlagen", e); failureError = e; failure = Log.Describe(e); }
        Invoke(new Action(delegate {
          busy = false;
          installBtn.Enabled = true;
          next.Enabled = true;
          back.Enabled = true;
          busyOverlay.Visible = false;
          // On failure the support button becomes visible and the error dialog is shown; the
          // success messages are skipped.
          if (failure != null) {
            installStatus.Text = "Einrichtung fehlgeschlagen. Details stehen im Protokoll — oder senden Sie es direkt an den Support.";
            sendSupportBtn.Visible = true;
            using (InstallerErrorDialog dlg = new InstallerErrorDialog(failureError)) dlg.ShowDialog(this);
            return;
          }
          installStatus.Text = "Gespeichert als \"" + resultName + "\". Öffnen Sie Outlook und prüfen Sie eine neue E-Mail und eine Antwort.";
          MessageBox.Show(this,
            "Ihre neue Signatur heißt: " + resultName + "\r\n\r\n" +
            "Öffnen Sie Outlook wieder. Prüfen Sie eine neue E-Mail und eine Antwort: Sind Ihre Signatur und alle Bilder sichtbar?\r\n\r\n" +
            "Falls die automatische Auswahl fehlt: Datei → Optionen → E-Mail → Signaturen.",
            "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }));
      });
      t.IsBackground = true;
      // The apartment state can only be set before Start, so this call has to come before it.
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
    }

    // ── Dev-Werkzeuge ───────────────────────────────────────────────
    private void OnDevKeyPress(object sender, KeyPressEventArgs e) {
      // Control characters are ignored and do not reset the buffer.
      char c = e.KeyChar;
      if (Char.IsControl(c)) return;
      // Tipp in einem Eingabefeld soll nicht den Entwicklermodus triggern.
      if (ActiveControl is TextBoxBase || ActiveControl is ComboBox) {
        // Typing in an input field clears the buffer, so letters typed there cannot complete the
        // sequence later.
        devBuffer = "";
        return;
      }
      // Example: typing d, e, v with gaps under 1.5 s gives "dev" and opens the window. A longer
      // pause before v starts the buffer again from "v".
      if ((DateTime.Now - devBufferAt).TotalMilliseconds > 1500) devBuffer = "";
      devBuffer += Char.ToLowerInvariant(c);
      devBufferAt = DateTime.Now;
      // Only the last six characters are kept. Checking with EndsWith still finds "dev" after
      // other keys, as in "xxdev".
      if (devBuffer.Length > 6) devBuffer = devBuffer.Substring(devBuffer.Length - 6);
      if (devBuffer.EndsWith("dev")) {
        devBuffer = "";
        ToggleDev();
      }
    }

    /// <summary>
    /// Ctrl+Shift+D opens or closes the developer window from anywhere in the form.
    /// </summary>
    private void OnDevKeyDown(object sender, KeyEventArgs e) {
      if (e.Control && e.Shift && e.KeyCode == Keys.D) {
        // Keeps the keystroke from reaching the focused control.
        e.SuppressKeyPress = true;
        ToggleDev();
      }
    }

    /// <summary>
    /// Closes the window if it is open. Otherwise a new window is built each time, so its info and
    /// log labels start fresh.
    /// </summary>
    private void ToggleDev() {
      if (devForm != null && !devForm.IsDisposed && devForm.Visible) {
        devForm.Close();
        devForm = null;
        return;
      }
      devForm = CreateDevForm();
      devForm.Show(this);
      Log.Info("Dev-Modus aktiviert");
    }

    /// <summary>
    /// A developer-window button with a fixed minimum size and its click handler attached.
    /// </summary>
    private static Button DevButton(string text, EventHandler onClick) {
      Button b = new Button { Text = text, MinimumSize = new Size(240, 34), AutoSize = true };
      b.Click += onClick;
      return b;
    }

    /// <summary>
    /// Builds the developer window: grids of shortcut buttons for navigation, data, errors, layout
    /// and diagnostics, in a scrolling top-down flow.
    /// </summary>
    private Form CreateDevForm() {
      Form form = new Form {
        Text = "Dev-Modus · LANDAREN Signatur-Generator",
        ClientSize = new Size(680, 900),
        AutoScroll = true,
        StartPosition = FormStartPosition.CenterParent,
        MaximizeBox = false,
        Font = new Font("Segoe UI", 9.5f),
        BackColor = Color.White
      };
      // With KeyPreview set, Esc closes the window even while one of its buttons has focus.
      form.KeyPreview = true;
      form.KeyDown += delegate(object sender, KeyEventArgs e) {
        if (e.KeyCode == Keys.Escape) form.Close();
      };

      Label title = new Label { Text = "Dev-Werkzeuge", AutoSize = true, Font = new Font("Segoe UI", 14f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 2) };
      Label hint = new Label { Text = "Öffnen: „dev“ tippen (außerhalb von Eingabefeldern) oder Strg+Shift+D · Esc schließt dieses Fenster.", AutoSize = true, ForeColor = Color.FromArgb(87, 95, 106), Margin = new Padding(0, 0, 0, 6) };
      CheckBox topMost = new CheckBox { Text = "Immer im Vordergrund", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
      topMost.CheckedChanged += delegate { form.TopMost = topMost.Checked; };
      devInfoLabel = new Label { Text = "", AutoSize = true, ForeColor = Color.FromArgb(87, 95, 106), Margin = new Padding(0, 0, 0, 8) };

      FlowLayoutPanel root = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18, 14, 18, 14) };
      root.Controls.Add(title);
      root.Controls.Add(hint);
      root.Controls.Add(topMost);
      root.Controls.Add(devInfoLabel);

      root.Controls.Add(DevSection("Navigation"));
      // This local grid only hides the form's nav field inside this method; the wizard's own
      // buttons are not affected.
      TableLayoutPanel nav = DevGrid();
      for (int i = 0; i < steps.Length; i++) {
        int index = i;
        // Two columns per row: step i goes to column i % 2, row i / 2. Example: step 4, the fifth
        // button, lands in column 0 of row 2.
        nav.Controls.Add(DevButton("Zu Schritt " + (i + 1) + " · " + Titles[i], delegate { DevJumpTo(index); }), i % 2, i / 2);
      }
      root.Controls.Add(nav);

      root.Controls.Add(DevSection("Daten & Ausgabe"));
      TableLayoutPanel data = DevGrid();
      // The row counter is increased only after the second column of a row has been filled.
      int row = 0;
      data.Controls.Add(DevButton("Beispielwerte einfügen", delegate { DevApplyState(SignatureBuilder.ExampleState()); Log.Info("Dev: Beispielwerte eingefügt"); }), 0, row);
      data.Controls.Add(DevButton("Felder leeren", delegate { DevApplyState(new SigState()); Log.Info("Dev: Felder geleert"); }), 1, row++);
      data.Controls.Add(DevButton("Zustand (JSON) anzeigen", delegate { ShowDevText("Zustand (JSON)", DevPrettyJson(json.Serialize(state))); }), 0, row);
      data.Controls.Add(DevButton("Signatur-HTML anzeigen", delegate { DevShowSignatureHtml(); }), 1, row++);
      data.Controls.Add(DevButton("Selfcheck ausführen", delegate { DevRunSelfcheck(); }), 0, row);
      data.Controls.Add(DevButton(".awosignatur ins Temp", delegate { DevExportTemp(); }), 1, row++);
      root.Controls.Add(data);

      root.Controls.Add(DevSection("Fehler & Layout"));
      TableLayoutPanel err = DevGrid();
      row = 0;
      err.Controls.Add(DevButton("Fehlerdialog testen", delegate { DevTestErrorDialog(); }), 0, row);
      err.Controls.Add(DevButton("COM-Fehler simulieren", delegate { DevTestComErrors(); }), 1, row++);
      err.Controls.Add(DevButton("Support-Fehlertexte", delegate { DevShowSupportErrorTexts(); }), 0, row);
      err.Controls.Add(DevButton("Validierungsmatrix", delegate { DevValidationMatrix(); }), 1, row++);
      err.Controls.Add(DevButton("Validierungsfehler zeigen", delegate { DevShowValidationError(); }), 0, row);
      err.Controls.Add(DevButton("Ladebildschirm testen (3 s)", delegate { DevTestOverlay(); }), 1, row++);
      // Throws on the UI thread on purpose to exercise the application-wide error handler.
      err.Controls.Add(DevButton("Unbehandelte Ausnahme", delegate { throw new InvalidOperationException("Dev-Test: unbehandelte Ausnahme im UI-Thread (globaler Fehler-Handler)."); }), 0, row);
      root.Controls.Add(err);

      FlowLayoutPanel sizes = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
      sizes.Controls.Add(DevSmallButton("980×580 (Minimum)", delegate { DevWindowSize(980, 580); }));
      sizes.Controls.Add(DevSmallButton("1080×680", delegate { DevWindowSize(1080, 680); }));
      sizes.Controls.Add(DevSmallButton("1400×900", delegate { DevWindowSize(1400, 900); }));
      sizes.Controls.Add(DevSmallButton("Maximiert", delegate { WindowState = FormWindowState.Maximized; }));
      root.Controls.Add(sizes);

      root.Controls.Add(DevSection("Diagnose"));
      TableLayoutPanel diag = DevGrid();
      row = 0;
      // The button is created with an empty handler, because the real handler needs a reference to
      // the button to update its caption.
      Button logToggle = DevButton(Log.Enabled ? "Protokoll deaktivieren" : "Protokoll aktivieren", delegate { });
      logToggle.Click += delegate { DevToggleLogging(logToggle); };
      diag.Controls.Add(logToggle, 0, row);
      diag.Controls.Add(DevButton("Protokoll (Live-Fenster)", delegate { DevOpenLogViewer(); }), 1, row++);
      diag.Controls.Add(DevButton("Protokoll im Editor öffnen", delegate { DevOpenLog(); }), 0, row);
      diag.Controls.Add(DevButton("Protokoll-Ordner öffnen", delegate { DevOpenLogFolder(); }), 1, row++);
      diag.Controls.Add(DevButton("Dev-Marker ins Protokoll", delegate { Log.Info("──── Dev-Marker: Testsitzung ────"); }), 0, row);
      diag.Controls.Add(DevButton("App-Info", delegate { DevShowAppInfo(); }), 1, row++);
      diag.Controls.Add(DevButton("Outlook-Signatur-Ordner", delegate { DevOpenSignaturesFolder(); }), 0, row);
      diag.Controls.Add(DevButton("Profil zurücksetzen + Neustart", delegate { DevResetProfileAndRestart(); }), 1, row++);
      diag.Controls.Add(DevButton("App neu starten", delegate { Application.Restart(); }), 0, row);
      root.Controls.Add(diag);

      form.Controls.Add(root);
      UpdateDevInfo();
      return form;
    }

    private static Label DevSection(string text) {
      return new Label { Text = text, AutoSize = true, UseMnemonic = false, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = Color.FromArgb(184, 0, 25), Margin = new Padding(0, 10, 0, 2) };
    }

    /// <summary>
    /// Two fixed 262 px columns fit the 240 px minimum button width plus margins.
    /// </summary>
    private static TableLayoutPanel DevGrid() {
      TableLayoutPanel g = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 0, 0, 6) };
      g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 262f));
      g.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 262f));
      return g;
    }

    private static Button DevSmallButton(string text, EventHandler onClick) {
      Button b = new Button { Text = text, MinimumSize = new Size(126, 34), AutoSize = true };
      b.Click += onClick;
      return b;
    }

    /// <summary>
    /// Shows window size, client size and DPI scale in the developer window. Does nothing while
    /// that window or its label does not exist.
    /// </summary>
    private void UpdateDevInfo() {
      if (devInfoLabel == null || devForm == null || devForm.IsDisposed) return;
      double dpi = 96;
      try { using (Graphics g = this.CreateGraphics()) dpi = g.DpiX; }
      catch {}
      // The scale is DPI / 96. Example: 144 DPI shows as 150 %.
      devInfoLabel.Text = "Fenster " + this.Width + "×" + this.Height
        + " · Client " + ClientSize.Width + "×" + ClientSize.Height
        + " · DPI " + dpi.ToString("0") + " (" + (dpi / 96.0 * 100).ToString("0") + " %)"
        + (WindowState == FormWindowState.Maximized ? " · maximiert" : "");
    }

    /// <summary>
    /// Modal read-only text viewer with a copy button. A failed copy is only logged.
    /// </summary>
    private void ShowDevText(string title, string text) {
      using (Form dlg = new Form { Text = "Dev · " + title, ClientSize = new Size(760, 560), StartPosition = FormStartPosition.CenterParent, Font = new Font("Segoe UI", 9.5f), BackColor = Color.White, MinimizeBox = false }) {
        TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font("Consolas", 8.5f), BackColor = Color.White };
        FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
        // As both DialogResult.Cancel and the CancelButton, this button also closes the dialog on
        // Esc.
        Button close = new Button { Text = "Schließen", DialogResult = DialogResult.Cancel, MinimumSize = new Size(110, 36) };
        Button copy = new Button { Text = "Alles kopieren", MinimumSize = new Size(140, 36) };
        copy.Click += delegate { try { Clipboard.SetText(text); } catch (Exception e) { Log.Error("Dev: Kopieren fehlgeschlagen", e); } };
        buttons.Controls.Add(close);
        buttons.Controls.Add(copy);
        dlg.Controls.Add(box);
        dlg.Controls.Add(buttons);
        dlg.CancelButton = close;
        box.Text = text;
        dlg.ShowDialog(this);
      }
    }

    /// <summary>
    /// Shows the full signature, the absence text and the short signature one after another, all
    /// built from the current state.
    /// </summary>
    private void DevShowSignatureHtml() {
      string html = SignatureBuilder.CurrentHtml(state, SignatureBuilder.HasAbsenceIntent(state));
      string text = "── Vollständige Signatur ──\r\n" + html
        + "\r\n\r\n── Abwesenheitsnotiz ──\r\n" + SignatureBuilder.BuildAbsence(state)
        + "\r\n\r\n── Kurzsignatur ──\r\n" + SignatureBuilder.ShortHtml(state);
      ShowDevText("Signatur-HTML", text);
    }

    /// <summary>
    /// Runs the build chain on the example state, not the user's input: HTML, profile and plan. It
    /// reports the picture count and the HTML length, or the exception text on failure.
    /// </summary>
    private void DevRunSelfcheck() {
      try {
        SigState example = SignatureBuilder.ExampleState();
        string html = SignatureBuilder.CurrentHtml(example, false);
        Profile profile = SignatureBuilder.ToProfile(example, false);
        Plan plan = Plan.Build(profile);
        // plan.Pictures.Count is the number shown after "images=".
        ShowDevText("Selfcheck", "SELF-OK images=" + plan.Pictures.Count + "\r\nHTML-Länge: " + html.Length + " Zeichen\r\n\r\n(Paritätstest gegen SignatureBuilder.ExampleState — identisch zur --selfcheck-Prüfung)");
      }
      catch (Exception e) { ShowDevText("Selfcheck FEHLGESCHLAGEN", Log.Describe(e)); }
    }

    /// <summary>
    /// Exports the current state to a timestamped file in the temp folder, skipping validation and
    /// the save dialog.
    /// </summary>
    private void DevExportTemp() {
      Read();
      try {
        Profile profile = SignatureBuilder.ToProfile(state, SignatureBuilder.HasAbsenceIntent(state));
        // The yyyyMMdd-HHmmss stamp gives a new file name for each second, so earlier exports are
        // not overwritten.
        string file = Path.Combine(Path.GetTempPath(), "dev-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".awosignatur");
        File.WriteAllText(file, json.Serialize(profile), new UTF8Encoding(false));
        ShowDevText(".awosignatur exportiert", "Datei:\r\n" + file + "\r\n\r\nBilder: " + profile.images.Length + "\r\n\r\nDoppelklick öffnet den LANDAREN-Signaturassistenten.");
      }
      catch (Exception e) { ShowDevText("Export fehlgeschlagen", Log.Describe(e)); }
    }

    /// <summary>
    /// Offers one button per COM error code. Each button opens the installer error dialog with a
    /// COMException built from that code and message.
    /// </summary>
    private void DevTestComErrors() {
      using (Form dlg = new Form { Text = "Dev · COM-Fehler simulieren", ClientSize = new Size(440, 260), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 9.5f), BackColor = Color.White }) {
        TableLayoutPanel g = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, Padding = new Padding(16) };
        // Each tuple holds the HRESULT, the button label and the exception message.
        var cases = new (int code, string label, string text)[] {
          (unchecked((int)0x80010114), "0x80010114 — Office beschäftigt (MessageFilter)", "The message filter indicated that the application is busy."),
          (unchecked((int)0x80010001), "0x80010001 — Aufruf abgelehnt (Call was rejected)", "Call was rejected by callee."),
          (unchecked((int)0x80010105), "0x80010105 — Server nicht verfügbar (RPC_E_SERVERCALL)", "The callee (server [not server application]) is not available and disappeared."),
          (unchecked((int)0x800401E3), "0x800401E3 — Automatisierung nicht verfügbar (MK_E_UNAVAILABLE)", "Operation unavailable")
        };
        foreach (var current in cases) {
          // The foreach variable is a new variable on each iteration, so each button's handler
          // keeps its own case.
          g.Controls.Add(DevButton(current.label, delegate { using (InstallerErrorDialog d = new InstallerErrorDialog(new COMException(current.text, current.code))) d.ShowDialog(dlg); }));
        }
        dlg.Controls.Add(g);
        dlg.ShowDialog(this);
      }
    }

    /// <summary>
    /// Lists the friendly text for sample HTTP codes, passed with a successful network status, and
    /// then for network failures, passed with code 0.
    /// </summary>
    private void DevShowSupportErrorTexts() {
      StringBuilder sb = new StringBuilder();
      sb.AppendLine("HTTP-Statuscodes:");
      foreach (int code in new int[] { 400, 401, 403, 404, 409, 429, 500, 503 }) {
        sb.AppendLine("  HTTP " + code + ": " + SupportSender.FriendlySendError(code, WebExceptionStatus.Success));
      }
      sb.AppendLine();
      sb.AppendLine("Netzwerk-Status (WebExceptionStatus):");
      foreach (WebExceptionStatus st in new WebExceptionStatus[] {
        WebExceptionStatus.NameResolutionFailure,
        WebExceptionStatus.ConnectFailure,
        WebExceptionStatus.SecureChannelFailure,
        WebExceptionStatus.Timeout,
        WebExceptionStatus.ProtocolError,
        WebExceptionStatus.SendFailure }) {
        sb.AppendLine("  " + st + ": " + SupportSender.FriendlySendError(0, st));
      }
      ShowDevText("Support-Fehlertexte (FriendlySendError)", sb.ToString());
    }

    /// <summary>
    /// Runs Validate for steps 1 to 5 on the current input. Step 6 is left out because it has no
    /// rules.
    /// </summary>
    private void DevValidationMatrix() {
      Read();
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i <= 4; i++) {
        string v = Validate(i);
        sb.AppendLine("Schritt " + (i + 1) + ": " + (v == "" ? "OK" : v));
      }
      ShowDevText("Validierungsmatrix (aktueller Zustand)", sb.ToString());
    }

    /// <summary>
    /// The window is restored first, so that the new size takes effect on screen and not only as
    /// the restore size of a maximized window.
    /// </summary>
    private void DevWindowSize(int width, int height) {
      WindowState = FormWindowState.Normal;
      Size = new Size(width, height);
    }

    /// <summary>
    /// Writes one log line before disabling and one after enabling, so both changes appear in the
    /// log. The button caption always shows the next action.
    /// </summary>
    private void DevToggleLogging(Button button) {
      if (Log.Enabled) { Log.Info("Dev: Protokoll wird deaktiviert."); Log.Enabled = false; }
      else { Log.Enabled = true; Log.Info("Dev: Protokoll wurde aktiviert."); }
      button.Text = Log.Enabled ? "Protokoll deaktivieren" : "Protokoll aktivieren";
    }

    /// <summary>
    /// Reuses the existing log window as long as it has not been disposed.
    /// </summary>
    private void DevOpenLogViewer() {
      if (devLogViewer == null || devLogViewer.IsDisposed) devLogViewer = new LogViewerForm();
      devLogViewer.Show(this);
      devLogViewer.Activate();
    }

    // Zeilenweise hübsche JSON-Ausgabe ohne Zusatz-DLL (bewusst einfach: die
    // Serialisierung bleibt die von JavaScriptSerializer, jede Ebene beginnt
    // eingerückt; innerhalb von Strings wird nichts verändert).
    internal static string DevPrettyJson(string json) {
      // Indents by two spaces per nesting level and breaks lines after { and [, after commas, and
      // before } and ]. Characters inside strings are copied unchanged, and an escaped quote does
      // not end the string. Example: {"a":[1,2]} becomes {, then   "a":[, then     1, and     2,
      // then   ] and }. An empty {} becomes {, a line of two spaces, and }.
      if (json == null) return "";
      StringBuilder sb = new StringBuilder();
      int depth = 0;
      bool inString = false; bool escape = false;
      foreach (char c in json) {
        if (escape) { sb.Append(c); escape = false; continue; }
        if (c == '\\' && inString) { sb.Append(c); escape = true; continue; }
        if (c == '"') { inString = !inString; sb.Append(c); continue; }
        if (!inString) {
          if (c == '{' || c == '[') { sb.Append(c); sb.Append("\r\n"); depth++; sb.Append(' ', depth * 2); continue; }
          if (c == '}' || c == ']') { sb.Append("\r\n"); depth--; sb.Append(' ', depth * 2); sb.Append(c); continue; }
          if (c == ',') { sb.Append(c); sb.Append("\r\n"); sb.Append(' ', depth * 2); continue; }
        }
        sb.Append(c);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Collects the executable path, runtime, OS, process bitness, DPI and log file path into one
    /// text view.
    /// </summary>
    private void DevShowAppInfo() {
      double dpi = 96;
      try { using (Graphics g = this.CreateGraphics()) dpi = g.DpiX; }
      catch {}
      string info = "EXE: " + Application.ExecutablePath
        + "\r\n.NET: " + Environment.Version
        + "\r\nOS: " + Environment.OSVersion.VersionString + (Environment.Is64BitProcess ? "\r\nProzess: 64-Bit" : "\r\nProzess: 32-Bit")
        + "\r\nDPI: " + dpi.ToString("0") + " (" + (dpi / 96.0 * 100).ToString("0") + " %)"
        + "\r\nProtokoll: " + Log.FilePath;
      ShowDevText("App-Info", info);
    }

    /// <summary>
    /// Opens the per-user Signatures folder under roaming application data and creates it first if
    /// it does not exist yet.
    /// </summary>
    private void DevOpenSignaturesFolder() {
      try {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures");
        if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
        // The path is quoted so that folders containing spaces open correctly.
        Process.Start("explorer.exe", "\"" + folder + "\"");
      } catch (Exception e) { Log.Error("Dev: Outlook-Signatur-Ordner konnte nicht geöffnet werden", e); }
    }

    /// <summary>
    /// After confirmation, deletes profil.json and restarts the application, so the next start runs
    /// with no saved state.
    /// </summary>
    private void DevResetProfileAndRestart() {
      if (MessageBox.Show(this, "profil.json löschen und die App neu starten? Damit wird der Erstnutzer-Zustand getestet.", "Dev", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
      // Both timers are stopped first, so a pending save cannot write the file again between the
      // delete and the restart.
      saveTimer.Stop();
      renderTimer.Stop();
      try {
        string profilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signatur-Generator", "profil.json");
        // A delete error is ignored, and the restart happens either way.
        File.Delete(profilePath);
      } catch {}
      Application.Restart();
    }

    /// <summary>
    /// Jumps to any step without running validation; indexes outside 0 to 5 are ignored.
    /// </summary>
    private void DevJumpTo(int index) {
      if (index < 0 || index >= steps.Length) return;
      step = index;
      ShowStep();
      Log.Info("Dev: Sprung zu Schritt " + (index + 1));
    }

    /// <summary>
    /// Copies a source state into the live state, then updates the controls, the preview and the
    /// saved file at once. DsgvoUrl1 and DsgvoUrl2 are not among the copied fields, so they keep
    /// their current values.
    /// </summary>
    private void DevApplyState(SigState source) {
      state.Prefix = source.Prefix;
      state.PrefixChosen = source.PrefixChosen;
      state.Name = source.Name;
      state.Role = source.Role;
      state.Mail = source.Mail;
      state.Company = source.Company;
      state.CustomCompany = source.CustomCompany;
      state.Org = source.Org;
      state.Street = source.Street;
      state.Zip = source.Zip;
      state.City = source.City;
      state.Phone = source.Phone;
      state.Fax = source.Fax;
      state.Mobile = source.Mobile;
      // As in Read, these four flags are set to true and not taken from the source.
      state.Greeting = true; state.Dsgvo = true; state.Meetings = true; state.Green = true;
      state.Group = source.Group;
      state.Register = source.Register;
      state.GroupName = source.GroupName;
      state.Ceo = source.Ceo;
      state.Chair = source.Chair;
      state.Verein = source.Verein;
      state.AwogGmbh = source.AwogGmbh;
      state.Pflegedienste = source.Pflegedienste;
      state.Sozialdienste = source.Sozialdienste;
      state.SozialeArbeit = source.SozialeArbeit;
      state.Service = source.Service;
      state.Date = source.Date;
      state.RepAnrede = source.RepAnrede;
      state.RepName = source.RepName;
      state.RepPhone = source.RepPhone;
      state.RepMail = source.RepMail;
      state.OrgPhone = source.OrgPhone;
      state.OrgMail = source.OrgMail;
      state.LogoUrl = source.LogoUrl;
      state.GreenLine1 = source.GreenLine1;
      state.GreenLine2 = source.GreenLine2;
      // WriteBack runs under the programmatic flag, so the coupling handlers cannot change the
      // values that were just applied.
      WriteBack();
      RenderPreview();
      SaveState();
    }

    /// <summary>
    /// Opens the installer error dialog with a fixed sample message, without running an install.
    /// </summary>
    private void DevTestErrorDialog() {
      Exception sample = new Exception("Bitte schließen Sie Outlook und versuchen Sie es erneut. Speichern Sie offene Entwürfe vorher.");
      using (InstallerErrorDialog dlg = new InstallerErrorDialog(sample)) dlg.ShowDialog(this);
    }

    /// <summary>
    /// Shows a sample error on the current step through the same layout path as real validation
    /// errors.
    /// </summary>
    private void DevShowValidationError() {
      errorLabel.Text = "Dev-Test: Validierungsfehler-Anzeige („Bitte tragen Sie Ihre Postleitzahl ein.“)";
      errorLabel.Visible = true;
      LayoutWrap(steps[step]);
    }

    /// <summary>
    /// The overlay test shows these texts in turn, one per timer tick.
    /// </summary>
    private static readonly string[] DevOverlayMessages = {
      "Protokoll wird gelesen …",
      "Protokoll wird aufbereitet … (128 Einträge)",
      "Verbindung zum Support-Server wird aufgebaut …",
      "Protokoll wird übertragen … (128 Einträge, Versuch 1 von 3)",
      "Bestätigung wird abgewartet …"
    };

    /// <summary>
    /// Locks the buttons like a real install and steps through the five texts at 600 ms each. The
    /// fifth tick moves past the last text and unlocks everything, for 5 × 600 = 3000 ms in total.
    /// </summary>
    private void DevTestOverlay() {
      if (busy) return;
      busy = true;
      next.Enabled = false;
      back.Enabled = false;
      installBtn.Enabled = false;
      busyHead.Text = "Test des Ladebildschirms …";
      busyBar.Style = ProgressBarStyle.Marquee;
      busyBar.MarqueeAnimationSpeed = 40;
      busyOverlay.Visible = true;
      busyOverlay.BringToFront();
      devOverlayStep = 0;
      busyStatus.Text = DevOverlayMessages[0];
      // The timer and its handler are created only once, so repeated tests do not stack handlers.
      if (devOverlayTimer == null) {
        devOverlayTimer = new Timer { Interval = 600 };
        devOverlayTimer.Tick += delegate {
          devOverlayStep++;
          // Steps 1 to 4 show the next text; step 5 is past the end and ends the test.
          if (devOverlayStep < DevOverlayMessages.Length) {
            busyStatus.Text = DevOverlayMessages[devOverlayStep];
          } else {
            devOverlayTimer.Stop();
            busy = false;
            next.Enabled = true;
            back.Enabled = true;
            installBtn.Enabled = true;
            busyOverlay.Visible = false;
          }
        };
      }
      devOverlayTimer.Start();
    }

    private void DevOpenLog() {
      // Opens the log file with the program the shell associates with it.
      try { Process.Start(new ProcessStartInfo { FileName = Log.FilePath, UseShellExecute = true }); }
      catch (Exception e) { Log.Error("Dev: Protokoll konnte nicht geöffnet werden", e); }
    }

    private void DevOpenLogFolder() {
      // With /select, Explorer opens the folder with the log file already selected.
      try { Process.Start("explorer.exe", "/select,\"" + Log.FilePath + "\""); }
      catch (Exception e) { Log.Error("Dev: Protokoll-Ordner konnte nicht geöffnet werden", e); }
    }

    /// <summary>
    /// Renders the preview once the form is shown, so the browser already has a window when the
    /// first document is set.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); RenderPreview(); }
  }
}
