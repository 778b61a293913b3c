extern alias assistant;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;
using AssistantForm = assistant::BelneLin.AssistantForm;

namespace BelneLin.Tests
{
    // Das Fenster des Signaturassistenten (unter Xvfb), geöffnet mit einer Datei wie per Doppelklick.
    public class AssistantFormTests
    {
        private readonly string folder = TestEnvironment.NewFolder("assistent");

        private AssistantForm Open(Profile profile)
        {
            string file = Path.Combine(folder, "signatur.awosignatur");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(profile), new UTF8Encoding(false));
            var form = new AssistantForm(file);
            form.Show();
            TestEnvironment.Pump();
            return form;
        }

        [Fact]
        public void AGoodFileShowsWhoItIsForAndEnablesTheInstallation()
        {
            using (AssistantForm form = Open(SignatureBuilder.ToProfile(SignatureBuilder.ExampleState(), false)))
            {
                string message = TestEnvironment.Field<TextBox>(form, "message").Text;
                Assert.StartsWith("Für: Max Mustermann\r\nE-Mail: max.mustermann@sozialwerk-nord.example\r\n", message);
                Assert.Contains("mit 3 Bildern", message);
                Assert.True(TestEnvironment.Field<Button>(form, "install").Enabled);
            }
        }

        [Fact]
        public void ABadFileShowsTheReasonAndKeepsTheInstallationDisabled()
        {
            Profile profile = SignatureBuilder.ToProfile(SignatureBuilder.ExampleState(), false);
            profile.html += "<iframe src=\"x\"></iframe>";
            using (AssistantForm form = Open(profile))
            {
                Assert.Equal("Die Datei konnte nicht geöffnet werden.\r\n\r\nDie Datei enthält nicht unterstützte Inhalte.", TestEnvironment.Field<TextBox>(form, "message").Text);
                Assert.False(TestEnvironment.Field<Button>(form, "install").Enabled);
            }
        }
    }
}
