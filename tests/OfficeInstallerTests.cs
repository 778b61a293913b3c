using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace BelneLin.Tests
{
    // Die Einrichtung ab dem Punkt, an dem Install Word gestartet hat – auf dem Word-Stand-in (stubs/Word).
    public class OfficeInstallerTests
    {
        private readonly Profile profile = SignatureBuilder.ToProfile(SignatureBuilder.ExampleState(), false);
        private readonly Plan plan;
        private readonly string temporary = TestEnvironment.NewFolder("word");
        private readonly WordStandIn.Application word = new WordStandIn.Application();
        private readonly WordStandIn.EmailSignature signature;
        private WordStandIn.Document document;

        public OfficeInstallerTests()
        {
            plan = Plan.Build(profile);
            signature = word.EmailOptions.EmailSignature;
            signature.EmailSignatureEntries.Add("Bisher", new WordStandIn.Document("alt").Content);
            signature.NewMessageSignature = "Bisher";
            signature.ReplyMessageSignature = "Bisher";
        }

        // Wie Install: das HTML des Plans in Signatur.htm schreiben, in Word öffnen, dann PopulateAndSave.
        private InstallResult Populate(string html)
        {
            string source = Path.Combine(temporary, "Signatur.htm");
            File.WriteAllText(source, html, new UTF8Encoding(false));
            document = word.Documents.Open(source, false, false, false);
            return OfficeInstaller.PopulateAndSave(document, word.EmailOptions.EmailSignature, plan, profile.name, temporary, new HashSet<string> { source });
        }

        private List<string> EntryNames()
        {
            var names = new List<string>();
            for (int i = 1; i <= signature.EmailSignatureEntries.Count; i++) names.Add(signature.EmailSignatureEntries.Item(i).Name);
            return names;
        }

        [Fact]
        public void PicturesLandAtTheirMarkersAndTheEntryBecomesTheDefault()
        {
            InstallResult result = Populate(plan.Html);

            string expected = plan.Html;
            foreach (PlannedPicture picture in plan.Pictures) expected = expected.Replace(picture.Marker, WordStandIn.Document.PictureChar.ToString());
            Assert.Equal(expected, document.Content.Text);
            Assert.Equal(3, document.InlineShapes.Count);
            for (int i = 0; i < plan.Pictures.Count; i++)
            {
                WordStandIn.InlineShape shape = document.InlineShapes.Item(i + 1);
                Assert.Equal(plan.Pictures[i].Asset.fileName, shape.AlternativeText);
                Assert.Equal(plan.Pictures[i].Width * 0.75f, shape.Width);
                Assert.Equal(plan.Pictures[i].Height * 0.75f, shape.Height);
                Assert.Equal(3, shape.Type);
            }

            Assert.Equal(new[] { "Bisher", "LANDAREN Max Mustermann" }, EntryNames());
            Assert.Equal(expected, signature.EmailSignatureEntries.Item(2).Content);
            Assert.Equal("LANDAREN Max Mustermann", signature.NewMessageSignature);
            Assert.Equal("LANDAREN Max Mustermann", signature.ReplyMessageSignature);
            Assert.Equal(new[] { "LANDAREN Max Mustermann", "Bisher", "Bisher" }, new[] { result.Name, result.PreviousNew, result.PreviousReply });
        }

        [Fact]
        public void ATakenNameGetsANumber()
        {
            signature.EmailSignatureEntries.Add("landaren max mustermann", new WordStandIn.Document("").Content);
            Assert.Equal("LANDAREN Max Mustermann (2)", Populate(plan.Html).Name);
            Assert.Equal("LANDAREN Max Mustermann (2)", signature.ReplyMessageSignature);
        }

        [Fact]
        public void AFailureAfterTheEntryWasAddedRestoresThePreviousDefaults()
        {
            signature.RefuseNextReply = true;
            Assert.Throws<COMException>(() => Populate(plan.Html));

            Assert.Equal("Bisher", signature.NewMessageSignature);
            Assert.Equal("Bisher", signature.ReplyMessageSignature);
            Assert.Equal(new[] { "Bisher" }, EntryNames());
        }

        [Fact]
        public void AMissingMarkerStopsTheInstallation()
        {
            Exception error = Assert.ThrowsAny<Exception>(() => Populate(plan.Html.Replace(plan.Pictures[2].Marker, "")));
            Assert.Equal("Eine Bildposition konnte nicht gefunden werden.", error.Message);
            Assert.Equal(new[] { "Bisher" }, EntryNames());
        }
    }
}
