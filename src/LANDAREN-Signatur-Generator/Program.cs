using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace BelneLin {
  public static class Program {
    [STAThread]
    public static int Main(string[] args) {
      Log.Info("Start LANDAREN-Signatur-Generator (Argumente: "
        + (args.Length == 0 ? "keine" : string.Join(" ", args))
        + "; .NET " + Environment.Version + "; " + Environment.OSVersion.VersionString + ")");
      // Exactly two arguments are required; "--selfcheck" alone or with extra arguments starts the
      // normal window.
      bool selfcheck = args.Length == 2 && args[0] == "--selfcheck";
      try {
        if (selfcheck) {
          // Gleiche Prüfung wie der Dev-Knopf „Selfcheck ausführen“.
          Plan plan = Plan.Build(SignatureBuilder.ToProfile(SignatureBuilder.ExampleState(), false));
          Log.Info("Selfcheck erfolgreich (Bilder: " + plan.Pictures.Count + ")");
          // The result file is UTF-8 without a byte order mark, for example "SELF-OK images=3"
          // when the plan holds three pictures.
          File.WriteAllText(args[1], "SELF-OK images=" + plan.Pictures.Count, new UTF8Encoding(false));
          return 0;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Exceptions thrown in UI event handlers land here: they are logged and shown, and the
        // window stays open instead of the program ending.
        Application.ThreadException += delegate(object sender, System.Threading.ThreadExceptionEventArgs e) {
          Log.Error("Fehler in der Oberfläche", e.Exception);
          MessageBox.Show(e.Exception.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        Application.Run(new GeneratorForm());
        return 0;
      } catch (Exception ex) {
        Log.Error("Programm-Fehler", ex);
        if (selfcheck) File.WriteAllText(args[1], "SELF-FAIL: " + ex.Message, new UTF8Encoding(false));
        else MessageBox.Show(ex.Message, "LANDAREN Signatur", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return 1;
      }
    }
  }
}
