using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace BelneLin.Tests
{
    // Der Generator-Assistent als Fenster (unter Xvfb), wie Program.Main ihn startet.
    public class GeneratorFormTests : IDisposable
    {
        private static readonly string ProfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signatur-Generator", "profil.json");
        private GeneratorForm form;

        public GeneratorFormTests()
        {
            File.Delete(ProfilePath);
        }

        public void Dispose()
        {
            if (form != null) form.Dispose();
        }

        private GeneratorForm Open()
        {
            if (form != null) form.Dispose();
            form = new GeneratorForm();
            form.Show();
            TestEnvironment.Pump();
            return form;
        }

        private T Control<T>(string name) { return TestEnvironment.Field<T>(form, name); }

        private SigState State { get { return Control<SigState>("state"); } }

        [Fact]
        public void OpensOnStepOne()
        {
            Open();
            Assert.Equal("Schritt 1 von 6 · Wie heißen Sie?", Control<Label>("stepLabel").Text);
            Assert.True(Control<Panel[]>("steps")[0].Visible);
            Assert.Equal("Weiter zum Arbeitsplatz", Control<Button>("next").Text);
        }

        [Fact]
        public void SavedStateComesBackWholeInTheNextWindow()
        {
            SigState saved = new SigState
            {
                PrefixChosen = true, Prefix = "i. V.", Name = "Erika Beispiel", Role = "Pflegedienstleitung",
                Mail = "erika.beispiel@sozialwerk-nord.example", Company = "__custom", CustomCompany = "Birkenhof gGmbH",
                Org = "Birkenhof", Street = "Dorfstraße 3", Zip = "12351", City = "Loxstedt", Phone = "04744 123",
                Fax = "04744 124", Mobile = "0170 1", Group = false, Register = true, Verein = false, AwogGmbh = false,
                Pflegedienste = false, Sozialdienste = true, SozialeArbeit = false, Service = false,
                Date = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), RepAnrede = "Herrn", RepName = "Max Muster",
                RepPhone = "04744 125", RepMail = "max.muster@sozialwerk-nord.example", OrgPhone = "04744 100", OrgMail = "birkenhof@sozialwerk-nord.example"
            };
            Open();
            TestEnvironment.Call(form, "DevJumpTo", 1);
            TestEnvironment.Call(form, "DevApplyState", saved);
            Assert.False(TestEnvironment.Field<ListBox>(form, "orgSug").Visible);
            form.Dispose();
            form = null;

            Open();
            var json = new JavaScriptSerializer();
            Assert.Equal(json.Serialize(saved), json.Serialize(State));
            TestEnvironment.Call(form, "SaveState");
            Assert.Equal(json.Serialize(saved), File.ReadAllText(ProfilePath));
        }

        [Fact]
        public void CompanyTickedAfterUntickingAllRegisterEntriesAppearsInTheSignature()
        {
            Open();
            TestEnvironment.Call(form, "DevJumpTo", 2);
            CheckBox all = Control<CheckBox>("allRegisterCheck");
            Assert.True(all.Checked);
            all.Checked = false;
            Control<CheckBox>("pflegeCheck").Checked = true;

            Assert.True(State.Register);
            string html = SignatureBuilder.Build(State);
            Assert.Contains("<div>Eingetragen beim Amtsgericht Bremen unter HRB 3613 BHV</div>", html);
            Assert.DoesNotContain("HRB 3615 BHV", html);
        }

        [Fact]
        public void AllRegisterEntriesTickedAfterTheGroupOptionAppearInTheSignature()
        {
            Open();
            TestEnvironment.Call(form, "DevJumpTo", 2);
            CheckBox all = Control<CheckBox>("allRegisterCheck");
            all.Checked = false;
            Control<CheckBox>("pflegeCheck").Checked = true;
            Control<CheckBox>("legalGroup").Checked = true;
            all.Checked = true;

            Assert.False(Control<CheckBox>("legalGroup").Checked);
            Assert.False(State.Group);
            Assert.Contains("<div>Eingetragen beim Amtsgericht Bremen unter HRB 3615 BHV</div>", SignatureBuilder.Build(State));
        }

        [Fact]
        public void StatusLineAfterCopyingShowsTheWholeResult()
        {
            Open();
            TestEnvironment.Call(form, "DevJumpTo", 5);
            Control<Button>("copyBtn").PerformClick();
            TestEnvironment.Pump();
            Label status = Control<Label>("installStatus");
            Assert.Equal("Signatur kopiert – in Outlook einfügen.", status.Text);
            Assert.True(status.Width >= Math.Min(status.GetPreferredSize(new System.Drawing.Size(470, 0)).Width, 470));
        }

        private string Validate(int step) { return (string)TestEnvironment.Call(form, "Validate", step); }

        [Fact]
        public void EachStepStopsAtItsFirstMissingEntry()
        {
            Open();
            Control<RadioButton>("abbrIA").Checked = false;
            Assert.Equal("Bitte tragen Sie Ihren Vor- und Nachnamen ein.", Validate(0));
            Control<TextBox>("nameBox").Text = "Erika Beispiel";
            Control<TextBox>("mailBox").Text = "erika.beispiel@";
            Assert.Equal("Bitte prüfen Sie Ihre E-Mail-Adresse, zum Beispiel vorname.nachname@landaren-galneren.example.", Validate(0));
            Control<TextBox>("mailBox").Text = "erika.beispiel@sozialwerk-nord.example";
            Assert.Equal("Bitte tragen Sie Ihre Funktion oder Abteilung ein.", Validate(0));
            Control<TextBox>("roleBox").Text = "Pflegedienstleitung";
            Assert.Equal("Bitte wählen Sie, mit welcher Abkürzung Sie unterzeichnen.", Validate(0));
            Control<RadioButton>("abbrNone").Checked = true;
            Assert.Equal("", Validate(0));

            Control<ComboBox>("companyBox").SelectedIndex = 6;
            Assert.Equal("Bitte tragen Sie den Namen Ihres Unternehmens ein.", Validate(1));
            Control<TextBox>("customCompanyBox").Text = "Birkenhof gGmbH";
            Assert.Equal("Bitte tragen Sie Ihre Einrichtung oder Ihren Standort ein.", Validate(1));
            Control<TextBox>("orgBox").Text = "Kita Pfiffikus";
            Assert.Equal("Bitte tragen Sie Ihre Straße und Hausnummer ein.", Validate(1));
            Control<TextBox>("orgBox").Text = "Birkenhof";
            Assert.Equal("", Validate(1));

            Assert.Equal("Bitte bestätigen Sie unter der Vorschau, dass Ihre Angaben stimmen.", Validate(4));
            Control<CheckBox>("reviewed").Checked = true;
            Assert.Equal("", Validate(4));
        }

        [Fact]
        public void AbsenceNeedsAFutureDateAndTheRepresentativesFormOfAddress()
        {
            Open();
            Assert.Equal("", Validate(3));
            Control<TextBox>("repNameBox").Text = "Max Muster";
            Assert.Equal("Bitte wählen Sie das Datum, bis zu dem Sie nicht erreichbar sind.", Validate(3));
            DateTimePicker date = Control<DateTimePicker>("datePicker");
            date.Checked = true;
            date.Value = DateTime.Today.AddDays(-1);
            Assert.Equal("Das Datum liegt in der Vergangenheit.", Validate(3));
            date.Value = DateTime.Today;
            Assert.Equal("Bitte wählen Sie die Anrede Ihrer Vertretung.", Validate(3));
            Control<ComboBox>("repAnredeBox").SelectedIndex = 1;
            Assert.Equal("", Validate(3));
        }
    }
}
