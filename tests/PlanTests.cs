using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace BelneLin.Tests
{
    // Plan.Read und Plan.Build: was eine .awosignatur sein darf, bevor Word sie sieht.
    public class PlanTests
    {
        /// <summary>
        /// Round-tripping the literal through FromBase64String makes class setup fail if it is not
        /// valid Base64, so no single case misreports a bad picture.
        /// </summary>
        private static readonly string Png = Convert.ToBase64String(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));

        /// <summary>
        /// Valid baseline. The first tag uses double quotes with width before height; the second
        /// uses single quotes with height first. The parser must accept both.
        /// </summary>
        private static Profile Good()
        {
            return new Profile
            {
                schemaVersion = 1, name = "LANDAREN Test", html = "<p>A<img src=\"cid:a@signature.local\" width=\"20\" height=\"10\">B<img src='cid:b-2@signature.local' height='38' width='106'></p>",
                images = new[]
                {
                    new Picture { contentId = "a@signature.local", fileName = "a.png", base64 = Png },
                    new Picture { contentId = "b-2@signature.local", fileName = "b-2.png", base64 = Png }
                }
            };
        }

        [Fact]
        public void GoodPlanPutsAMarkerWithItsSizeWhereEachPictureStands()
        {
            string file = Path.Combine(TestEnvironment.NewFolder("plan"), "gut.awosignatur");
            File.WriteAllText(file, new JavaScriptSerializer().Serialize(Good()), new UTF8Encoding(false));
            // Goes through Read as well as Build, so the BOM-less UTF-8 JSON file is parsed and
            // not just the in-memory object.
            Plan plan = Plan.Build(Plan.Read(file));

            Assert.Equal(2, plan.Pictures.Count);
            Assert.Equal("<p>A" + plan.Pictures[0].Marker + "B" + plan.Pictures[1].Marker + "</p>", plan.Html);
            // The marker is the fixed prefix, then 32 hex digits, then the picture's index. The
            // first picture ends in 0.
            Assert.Matches("^AWOIMAGE[0-9a-f]{32}0$", plan.Pictures[0].Marker);
            Assert.Equal(new[] { "a.png", "20", "10" }, new[] { plan.Pictures[0].Asset.fileName, plan.Pictures[0].Width.ToString(), plan.Pictures[0].Height.ToString() });
            // height='38' width='106' still yields width 106 and height 38, so attribute order
            // does not matter.
            Assert.Equal(new[] { "b-2.png", "106", "38" }, new[] { plan.Pictures[1].Asset.fileName, plan.Pictures[1].Width.ToString(), plan.Pictures[1].Height.ToString() });
        }

        [Theory]
        [InlineData("schema", "Diese Datei ist keine gültige LANDAREN-Signaturdatei. Bitte im Generator neu herunterladen.")]
        [InlineData("name", "Diese Datei ist keine gültige LANDAREN-Signaturdatei. Bitte im Generator neu herunterladen.")]
        [InlineData("script", "Die Datei enthält nicht unterstützte Inhalte.")]
        [InlineData("onclick", "Die Datei enthält nicht unterstützte Inhalte.")]
        [InlineData("fileName", "Ein Bildname in der Signaturdatei ist ungültig.")]
        [InlineData("contentId", "Ein Bildname in der Signaturdatei ist ungültig.")]
        [InlineData("notPng", "Ein Bild in der Datei ist beschädigt.")]
        [InlineData("unknownCid", "Ein Bild fehlt oder ist nur verlinkt. Bitte die Datei neu herunterladen.")]
        [InlineData("twice", "Ein Bild fehlt oder ist nur verlinkt. Bitte die Datei neu herunterladen.")]
        [InlineData("noWidth", "Die Bildgröße ist ungültig.")]
        [InlineData("tooHigh", "Die Bildgröße ist ungültig.")]
        [InlineData("noPlace", "Ein Bild hat keine Position in der Signatur.")]
        public void BadFilesAreRefusedWithTheirReason(string fault, string reason)
        {
            // Each case breaks exactly one rule of the valid profile, so the message shows which
            // check fired.
            Profile profile = Good();
            Picture a = profile.images[0];
            switch (fault)
            {
                case "schema": profile.schemaVersion = 2; break;
                case "name": profile.name = " "; break;
                case "script": profile.html += "<script>alert(1)</script>"; break;
                // A space before the equals sign still counts as a handler attribute.
                case "onclick": profile.html = profile.html.Replace("<p>", "<p onclick =\"x()\">"); break;
                case "fileName": a.fileName = "../a.png"; break;
                case "contentId": a.contentId = "a@example.org"; break;
                // Readable content that lacks the PNG signature. It is long enough that length is
                // not what rejects it.
                case "notPng": a.base64 = Convert.ToBase64String(Encoding.ASCII.GetBytes("GIF89a kein PNG, aber lang genug")); break;
                case "unknownCid": profile.html = profile.html.Replace("cid:a@", "cid:x@"); break;
                // Both tags then reference the same picture. Using a picture twice is reported
                // like an unknown one, not as a picture without a position.
                case "twice": profile.html = profile.html.Replace("cid:b-2@", "cid:a@"); break;
                case "noWidth": profile.html = profile.html.Replace(" width=\"20\"", ""); break;
                // A height of 1001 lies outside the accepted range.
                case "tooHigh": profile.html = profile.html.Replace("height=\"10\"", "height=\"1001\""); break;
                // Removing the tag leaves an image entry that no tag refers to.
                case "noPlace": profile.html = profile.html.Replace("<img src='cid:b-2@signature.local' height='38' width='106'>", ""); break;
            }
            // ThrowsAny because only the message is pinned down, not the exception type.
            Assert.Equal(reason, Assert.ThrowsAny<Exception>(() => Plan.Build(profile)).Message);
        }
    }
}
