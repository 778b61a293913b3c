using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BelneLin.Tests
{
    // Die Starts der beiden Programme als eigene Prozesse: --selfcheck, --validate, --register.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = TestEnvironment.NewFolder("start");

        [Fact]
        public void GeneratorSelfcheckWritesItsResultLine()
        {
            string result = Path.Combine(folder, "selfcheck.txt");
            // The path is quoted so a temp folder with spaces stays one argument. The result file
            // holds exactly this line, with no newline.
            Assert.Equal(0, TestEnvironment.Run("LANDAREN-Signatur-Generator.exe", "--selfcheck \"" + result + "\""));
            Assert.Equal("SELF-OK images=3", File.ReadAllText(result));
        }

        [Fact]
        public void AssistantValidatesAFileSavedByTheGenerator()
        {
            string file = Path.Combine(folder, "gut.awosignatur");
            // Serialized the same way as in PlanTests: JavaScriptSerializer, UTF-8 without BOM.
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(SignatureBuilder.ToProfile(SignatureBuilder.ExampleState(), false)), new UTF8Encoding(false));
            string result = Path.Combine(folder, "gut.txt");

            Assert.Equal(0, TestEnvironment.Run("LANDAREN-Signaturassistent.exe", "--validate \"" + file + "\" \"" + result + "\""));
            Assert.Equal("VALID; embedded images=3", File.ReadAllText(result));
        }

        [Fact]
        public void AssistantRefusesAFileWhosePictureIsNoPng()
        {
            Profile profile = SignatureBuilder.ToProfile(SignatureBuilder.ExampleState(), false);
            // Sixty-four zero bytes are valid Base64 but lack the PNG signature, so only the
            // picture check can refuse them. Exit code 1 marks an invalid file.
            profile.images[1].base64 = System.Convert.ToBase64String(new byte[64]);
            string file = Path.Combine(folder, "kaputt.awosignatur");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(profile), new UTF8Encoding(false));
            string result = Path.Combine(folder, "kaputt.txt");

            Assert.Equal(1, TestEnvironment.Run("LANDAREN-Signaturassistent.exe", "--validate \"" + file + "\" \"" + result + "\""));
            Assert.Equal("INVALID: Ein Bild in der Datei ist beschädigt.", File.ReadAllText(result));
        }

        [Fact]
        public void AssistantRegistersTheFileTypeForTheCurrentUser()
        {
            string home = TestEnvironment.NewFolder("home");
            // home is passed as HOME, so the registration lands in this folder's Mono registry and
            // not the real user's.
            Assert.Equal(0, TestEnvironment.Run("LANDAREN-Signaturassistent.exe", "--register", home));

            // Path segments are lower case as Mono writes them to disk, while the stored value
            // keeps its case.
            string classes = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "classes");
            Assert.Equal("LANDAREN.SignatureProfile", DefaultValue(Path.Combine(classes, ".awosignatur")));
            // Both the program path and %1 are quoted so paths with spaces arrive as one argument
            // each.
            Assert.Equal("\"" + TestEnvironment.Exe("LANDAREN-Signaturassistent.exe") + "\" \"%1\"",
                DefaultValue(Path.Combine(classes, "landaren.signatureprofile", "shell", "open", "command")));
        }

        // Monos Registry legt jeden Schlüssel als Ordner mit values.xml ab.
        private static string DefaultValue(string key)
        {
            // Takes the first value element as the key's default value.
            return System.Xml.Linq.XDocument.Load(Path.Combine(key, "values.xml")).Root.Element("value").Value;
        }
    }
}
