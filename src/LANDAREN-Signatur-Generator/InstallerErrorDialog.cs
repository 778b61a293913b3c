/*
 * Shows a fixed-size modal dialog with a bold headline, the error as Log.Describe renders it, the
 * path of the log file in a read-only scrolling text box, and one button that closes the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelneLin {
  // Modaler Fehlerdialog nach einer fehlgeschlagenen Einrichtung: zeigt den
  // Fehler so, wie Log.Describe ihn beschreibt, und wo das Protokoll liegt.
  public sealed class InstallerErrorDialog : Form {
    public InstallerErrorDialog(Exception error) {
      Text = "LANDAREN · Einrichtung fehlgeschlagen";
      ClientSize = new Size(560, 320);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterParent;
      MaximizeBox = false;
      MinimizeBox = false;
      Font = new Font("Segoe UI", 10f);
      BackColor = Color.White;

      Label head = new Label { Text = "Die Einrichtung ist fehlgeschlagen.", Dock = DockStyle.Top, Height = 40, Padding = new Padding(12, 10, 12, 0), Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
      TextBox details = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Color.White };
      // A multiline TextBox breaks lines only on \r\n, so the doubled pair leaves one blank line
      // between the error text and the log path.
      details.Text = Log.Describe(error) + "\r\n\r\nProtokolldatei: " + Log.FilePath;
      FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10) };
      // On a dialog shown modally, clicking a button whose DialogResult is set closes the form
      // with that result.
      Button close = new Button { Text = "Schließen", DialogResult = DialogResult.OK, MinimumSize = new Size(110, 36) };
      buttons.Controls.Add(close);
      // The last control added is docked first, so head and buttons take their edges before the
      // Fill text box gets the remaining space; adding details last would let it cover them.
      Controls.Add(details);
      Controls.Add(buttons);
      Controls.Add(head);
      // Enter and Esc both act as a click on the close button.
      AcceptButton = close;
      CancelButton = close;
    }
  }
}
