using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace BelneLin.Tests
{
    /// <summary>
    /// Checks the HTML built from the example state: clipboard format, legal block, absence note,
    /// and the mail, name and address helpers.
    /// </summary>
    public class SignatureBuilderTests
    {
        [Fact]
        public void ClipboardFragmentLinksThePicturesAsPngFiles()
        {
            string safe = SignatureBuilder.PrepareFragmentForClipboard(SignatureBuilder.Build(SignatureBuilder.ExampleState()));

            // Only double-quoted src attributes are matched. The example state has three pictures.
            string[] sources = Regex.Matches(safe, "<img src=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(3, sources.Length);
            foreach (string source in sources)
            {
                Assert.StartsWith("file://", source);
                byte[] png = File.ReadAllBytes(new Uri(source).LocalPath);
                // The eight-byte PNG file signature.
                Assert.Equal("89-50-4E-47-0D-0A-1A-0A", BitConverter.ToString(png, 0, 8));
            }

            // The clipboard header offsets count bytes, not characters, so they are checked
            // against the UTF-8 bytes. Umlauts would otherwise shift them.
            byte[] clip = Encoding.UTF8.GetBytes(SignatureBuilder.ToClipboardHtml(safe));
            string text = Encoding.UTF8.GetString(clip);
            // Reads the decimal number after a header name such as "StartFragment:".
            Func<string, int> offset = name => int.Parse(Regex.Match(text, name + ":(\\d+)").Groups[1].Value);
            Assert.Equal(safe, Encoding.UTF8.GetString(clip, offset("StartFragment"), offset("EndFragment") - offset("StartFragment")));
            Assert.StartsWith("<html>", Encoding.UTF8.GetString(clip, offset("StartHTML"), offset("EndHTML") - offset("StartHTML")));
            // EndHTML must equal the total byte length, so nothing may follow the document.
            Assert.Equal(clip.Length, offset("EndHTML"));
        }

        /// <summary>
        /// Returns everything from the legal block's attribute to the end. If no legal block was
        /// built, IndexOf gives -1 and Substring throws.
        /// </summary>
        private static string Legal(SigState state)
        {
            string html = SignatureBuilder.Build(state);
            return html.Substring(html.IndexOf("data-block=\"legal", StringComparison.Ordinal));
        }

        [Fact]
        public void LegalBlockPutsTheGroupOnTopWithOnlyTheRegisterLines()
        {
            SigState state = SignatureBuilder.ExampleState();
            // Four companies are switched off, so exactly two remain under the group.
            state.Verein = state.AwogGmbh = state.SozialeArbeit = state.Service = false;
            string legal = Legal(state);

            // With the group on, the group carries the address and the management lines, and the
            // companies below show only their register lines.
            Assert.StartsWith("data-block=\"legalGroup\" style=\"font-size:9pt;\"><div style=\"font-weight:bold;\">Unternehmensgruppe LANDAREN Bremerhaven</div><div>Sitz / Postanschrift: Musterstraße 1, 12345 Bremerhaven</div><div>Geschäftsführung: Erik Muster</div><div>Aufsichtsratsvorsitz: Dr. Ulrich Probe</div></div>", legal);
            Assert.Contains("<div style=\"font-weight:bold;\">LANDAREN Pflegedienste GmbH</div><div>Eingetragen beim Amtsgericht Bremen unter HRB 3613 BHV</div><div style=\"font-weight:bold;\">LANDAREN Sozialdienste GmbH</div><div>Eingetragen beim Amtsgericht Bremen unter HRB 3615 BHV</div></div>", legal);
            Assert.DoesNotContain("Sitz der Gesellschaft", legal);
        }

        [Fact]
        public void LegalBlockListsTheChosenCompanyFirstAndOnce()
        {
            SigState state = SignatureBuilder.ExampleState();
            // With the group off, the chosen company heads the block with "Sitz der Gesellschaft".
            state.Group = false;
            state.Company = "LANDAREN Service GmbH";
            state.Verein = state.AwogGmbh = state.Sozialdienste = state.SozialeArbeit = false;
            string legal = Legal(state);

            Assert.StartsWith("data-block=\"legalCompanies\" style=\"font-size:9pt;\"><div style=\"font-weight:bold;\">LANDAREN Service GmbH</div><div>Sitz der Gesellschaft: Musterstraße 1, 12345 Bremerhaven</div>", legal);
            // The chosen company is also still ticked in the list, yet it must appear only once.
            Assert.Single(Regex.Matches(legal, "LANDAREN Service GmbH"));
            Assert.Contains("<div style=\"font-weight:bold;\">LANDAREN Pflegedienste GmbH</div>", legal);
        }

        [Fact]
        public void LegalBlockGivesACustomCompanyItsOwnAddress()
        {
            SigState state = SignatureBuilder.ExampleState();
            // An empty group name plus "__custom" takes the free-text company name and the street,
            // zip and city from the state.
            state.GroupName = "";
            state.Company = "__custom";
            state.CustomCompany = "Birkenhof gGmbH";
            state.Street = "Dorfstraße 3";
            state.Zip = "12351";
            state.City = "Loxstedt";
            // Every listed company is off, so the block holds only the custom one.
            state.Verein = state.AwogGmbh = state.Pflegedienste = state.Sozialdienste = state.SozialeArbeit = state.Service = false;

            Assert.StartsWith("data-block=\"legalCompanies\" style=\"font-size:9pt;\"><div style=\"font-weight:bold;\">Birkenhof gGmbH</div><div>Sitz / Postanschrift: Dorfstraße 3, 12351 Loxstedt</div><div>Geschäftsführung: Erik Muster</div><div>Aufsichtsratsvorsitz: Dr. Ulrich Probe</div></div>", Legal(state));
        }

        [Fact]
        public void AbsenceNoteFormatsTheDateAndTheRepresentative()
        {
            SigState state = SignatureBuilder.ExampleState();
            // Year-month-day input is printed as day.month.year.
            state.Date = "2027-03-05";
            state.RepAnrede = "Herrn";
            // RepName already begins with the salutation in RepAnrede, and the note prints it only
            // once.
            state.RepName = "Herrn Max Muster";
            state.RepPhone = "0471 123";
            string html = SignatureBuilder.BuildAbsence(state);

            Assert.Contains("Ich bin bis einschließlich 05.03.2027 nicht erreichbar.", html);
            Assert.Contains("In dringenden Fällen erreichen Sie meine Vertretung Herrn Max Muster unter der Nummer 0471 123.", html);
            // The absence note contains the normal signature unchanged.
            Assert.Contains(SignatureBuilder.Build(state), html);
        }

        [Fact]
        public void MailAndNameAreDerivedAndCorrected()
        {
            // ö becomes oe and ü becomes ue. The hyphen drops out, and outer and doubled spaces
            // are ignored.
            Assert.Equal("joerg.muellerluedenscheidt@sozialwerk-nord.example", SignatureBuilder.DeriveMail(" Jörg  Müller-Lüdenscheidt "));
            // The middle part "von" is dropped and each remaining part is capitalised. With no
            // local part the name is empty.
            Assert.Equal("Max Mustermann", SignatureBuilder.DeriveName("max.von.mustermann@sozialwerk-nord.example"));
            Assert.Equal("", SignatureBuilder.DeriveName("@sozialwerk-nord.example"));
            // Strips a mailto prefix in any case, joins the name with a dot, collapses the doubled
            // @, and replaces the misspelt domain with the one DeriveMail uses.
            Assert.Equal("joerg.mueller@sozialwerk-nord.example", SignatureBuilder.CorrectMail(" Mailto:Jörg Müller@@landaren-bremmerhaven.con "));
            // A doubled dot collapses to one. A well-formed foreign domain stays as it is.
            Assert.Equal("max.muster@example.org", SignatureBuilder.CorrectMail("max..muster@example.org"));
        }

        [Fact]
        public void FacilityAddressIsFoundByItsName()
        {
            // The lookup ignores case and returns the key in lower case, followed by street, zip
            // and city.
            Assert.Equal(new[] { "villa schocken", "Hafenstraße 106", "12347", "Bremerhaven" }, SignatureBuilder.FindOrgAddress("Villa Schocken"));
            // A name with an extra hyphenated part still finds the facility.
            Assert.Equal("Loxstedt", SignatureBuilder.FindOrgAddress("Birkenhof-Tagespflege")[3]);
            // An unknown name gives null, not an empty array.
            Assert.Null(SignatureBuilder.FindOrgAddress("Kita Pfiffikus"));
        }
    }
}
