/*
 * Serves as the entry point, with three modes chosen by exact argument patterns. With --validate
 * it reads a file and writes VALID or INVALID plus details to a result file, returning 0 or 1 and
 * showing no UI. With --register it writes a per-user file-type association. Any other arguments
 * start the assistant window, with a single argument taken as the file to open. Every failure is
 * logged, then written to the result file in validate mode or shown in a message box otherwise.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelneLin
{
    public static class Program
    {
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

        [STAThread]
        public static int Main(string[] args)
        {
            Log.Info("Start LANDAREN-Signaturassistent (Argumente: "
                + (args.Length == 0 ? "keine" : string.Join(" ", args))
                + "; .NET " + Environment.Version + "; " + Environment.OSVersion.VersionString + ")");
            try
            {
                // The exact count matters: a validate call with two arguments falls through to the
                // window, with no file preloaded.
                if (args.Length == 3 && args[0] == "--validate")
                {
                    Profile p = Plan.Read(args[1]);
                    Log.Info("Validierung erfolgreich: " + args[1] + " (Bilder: " + p.images.Length + ")");
                    // UTF-8 without a byte-order mark, so the result file begins directly with the
                    // text.
                    File.WriteAllText(args[2], "VALID; embedded images=" + p.images.Length, new UTF8Encoding(false));
                    return 0;
                }
                if (args.Length == 1 && args[0] == "--register")
                {
                    RegisterFileType();
                    Log.Info("Dateiendung registriert");
                    return 0;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e)
                {
                    Log.Error("Fehler in der Oberfläche", e.Exception);
                    MessageBox.Show(e.Exception.Message, "LANDAREN Signatur",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                };
                // Only a single argument counts as a path, which matches the registered open
                // command with its quoted file name; zero or several arguments open an empty
                // assistant.
                Application.Run(new AssistantForm(args.Length == 1 ? args[0] : null));
                return 0;
            }
            catch (Exception ex)
            {
                Log.Error("Programm-Fehler", ex);
                // In validate mode the failure goes to the result file instead of a dialog, so the
                // calling process gets text plus exit code 1.
                if (args.Length == 3 && args[0] == "--validate")
                    File.WriteAllText(args[2], "INVALID: " + ex.Message, new UTF8Encoding(false));
                else
                    MessageBox.Show(ex.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Throws if the extension's default value is a non-empty string naming another class. An
        /// absent key, an empty value or this program's own class name lets it proceed, so
        /// registration can be repeated. The class key, its icon (index 0 of the executable) and
        /// its open command are written first, and the extension is mapped to that class last.
        /// </summary>
        private static void RegisterFileType()
        {
            using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.awosignatur"))
            {
                object value = existing == null ? null : existing.GetValue("");
                if (value is string && (string)value != "" && (string)value != "LANDAREN.SignatureProfile")
                    throw new Exception("Die Dateiendung ist bereits einem anderen Programm zugeordnet. Bitte die IT hinzuziehen.");
            }
            // CurrentUser bildet für dieselbe Windows-Anmeldung die Klassenwurzel ab,
            // ohne dass IT-Administratorrechte nötig sind.
            string command = "\"" + Application.ExecutablePath + "\" \"%1\"";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\LANDAREN.SignatureProfile"))
                key.SetValue("", "LANDAREN-Signatur");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\LANDAREN.SignatureProfile\DefaultIcon"))
                key.SetValue("", "\"" + Application.ExecutablePath + "\",0");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\LANDAREN.SignatureProfile\shell\open\command"))
                key.SetValue("", command);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\.awosignatur"))
                key.SetValue("", "LANDAREN.SignatureProfile");
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
