/*
 * Validates a signature profile read from JSON and turns its HTML into a plan in which each inline
 * image tag is replaced by a unique marker, alongside a small file logger. Plan.Read checks the
 * file's size and UTF-8 encoding, deserializes it into Profile and runs Build only to validate it.
 * Build checks the profile, its pictures and the HTML, then rewrites every img tag and records one
 * PlannedPicture per tag in document order. Log appends to a per-user text file under one lock,
 * rotates it past 512 KiB, collapses repeated messages and swallows its own failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace BelneLin
{
    public sealed class Picture { public string contentId { get; set; } public string fileName { get; set; } public string base64 { get; set; } }
    public sealed class Profile { public int schemaVersion { get; set; } public string name { get; set; } public string displayName { get; set; } public string email { get; set; } public string html { get; set; } public Picture[] images { get; set; } }
    /// <summary>
    /// Marker is the text that replaced the img tag in Plan.Html; Width and Height are the parsed
    /// tag attributes, each in 1..1000.
    /// </summary>
    public sealed class PlannedPicture { public Picture Asset; public string Marker; public int Width; public int Height; }

    public static class Log
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// First 8 hex digits of a fresh GUID, fixed for the process, so lines from one run can be
        /// told apart in the shared log.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Size threshold, 524288 bytes, above which the next write moves the log aside before
        /// appending.
        /// </summary>
        private const int MaxBytes = 512 * 1024;

        public static string SessionId { get { return Session; } }

        public static string FilePath
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDAREN", "Signaturassistent");
                // Called on every access, so a deleted folder is recreated before the next write.
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "log.txt");
            }
        }

        public static string RotatedPath { get { return Path.Combine(Path.GetDirectoryName(FilePath), "log-alt.txt"); } }

        public static bool Enabled = true;
        private static int attempts;
        private static string lastLevel, lastText;
        private static int lastRepeat;
        private static bool headerWritten;

        /// <summary>
        /// The counter is process-wide and unsynchronized, so the number is the running count of
        /// attempts since start, beginning at 1.
        /// </summary>
        public static int BeginAttempt(string label) { attempts++; Info("Versuch " + attempts + ": " + label); return attempts; }

        public static void Info(string text) { Write("INFO", text, null); }
        public static void Warn(string text) { Write("WARN", text, null); }
        public static void Error(string text, Exception error) { Write("FEHLER", text, error); }

        /// <summary>
        /// Every exception is swallowed, so logging can never break the caller's flow.
        /// </summary>
        private static void Write(string level, string text, Exception error)
        {
            if (!Enabled) return;
            try
            {
                lock (Gate)
                {
                    // Repeats are matched on text alone, whatever the level. Example: the same
                    // text three times writes one line and leaves lastRepeat at 3; the next
                    // different text first writes a summary line with "3x".
                    if (lastRepeat > 0 && lastText == text) { lastRepeat++; return; }

                    var path = FilePath;
                    try
                    {
                        var file = new FileInfo(path);
                        // Rotation keeps at most two files: any older rotated file is deleted and
                        // the current log becomes the rotated one. Failures here are ignored so
                        // the append still happens.
                        if (file.Exists && file.Length > MaxBytes)
                        {
                            File.Delete(RotatedPath);
                            file.MoveTo(RotatedPath);
                        }
                    }
                    catch { }

                    var builder = new StringBuilder();
                    // The header goes out once per process, on the first write that is actually
                    // performed.
                    if (!headerWritten)
                    {
                        builder.Append("──── Start · Sitzung " + Session + " · .NET " + Environment.Version + " · " + Environment.OSVersion.VersionString + " ────\r\n");
                        headerWritten = true;
                    }
                    if (lastRepeat > 1) builder.Append((lastLevel ?? level) + "  [Drossel] vorherige Meldung wiederholte sich " + lastRepeat + "x\r\n");

                    builder.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + "  " + text);
                    if (error != null) builder.Append("\r\n  " + Describe(error));
                    builder.Append("\r\n");

                    File.AppendAllText(path, builder.ToString(), new UTF8Encoding(false));
                    // Resets the run so the next identical text starts counting from 1.
                    lastLevel = level; lastText = text; lastRepeat = 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string for null; otherwise type name and message, an optional cause
        /// line for a known COM HRESULT, then up to three stack frames.
        /// </summary>
        public static string Describe(Exception error)
        {
            if (error == null) return "";
            var result = error.GetType().Name + ": " + error.Message;

            var com = error as COMException;
            if (com != null)
            {
                string cause = null;
                // The signed ErrorCode is cast to uint so it can be compared with the hex HRESULT
                // constants; unknown codes add no cause line.
                switch ((uint)com.ErrorCode)
                {
                    case 0x80010114: cause = "Word oder Outlook wurde im Hintergrund unerwartet beendet."; break;
                    case 0x80010001: cause = "Office meldet Überlastung – den Versuch erneut ausführen."; break;
                    case 0x800401E3: cause = "Office-Automatisierung nicht verfügbar (Outlook/Word startet nicht)."; break;
                    case 0x80010105: cause = "Office hat beim Aufruf einen Fehler gemeldet – bitte die IT hinzuziehen."; break;
                }
                if (cause != null) result += "\r\n  Ursache: " + cause;
            }

            if (error.StackTrace != null)
            {
                var frames = new List<string>();
                foreach (var raw in error.StackTrace.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var line = raw.Trim();
                    // Frames from dynamic binding and compiler plumbing are skipped so the three
                    // kept frames point at meaningful code.
                    if (line.IndexOf("CallSite.Target", StringComparison.Ordinal) >= 0
                        || line.IndexOf("CallSiteBinder", StringComparison.Ordinal) >= 0
                        || line.IndexOf("WeakReference", StringComparison.Ordinal) >= 0
                        || line.IndexOf("System.Dynamic", StringComparison.Ordinal) >= 0
                        || line.IndexOf("System.Runtime.CompilerServices", StringComparison.Ordinal) >= 0) continue;
                    frames.Add("  bei " + line);
                    if (frames.Count == 3) break;
                }
                foreach (var frame in frames) result += "\r\n" + frame;
            }
            return result;
        }
    }

    public sealed class Plan
    {
        public string Html;
        public List<PlannedPicture> Pictures = new List<PlannedPicture>();

        /// <summary>
        /// Build is called only for its validation; its plan is discarded and the deserialized
        /// profile is returned.
        /// </summary>
        public static Profile Read(string path)
        {
            // The 10 MiB limit is checked before reading, matching MaxJsonLength below.
            if (new FileInfo(path).Length > 10 * 1024 * 1024) throw new Exception("Die Signaturdatei ist zu groß.");
            // The decoder throws on invalid UTF-8 bytes instead of silently substituting
            // characters.
            var text = File.ReadAllText(path, new UTF8Encoding(false, true));
            var json = new JavaScriptSerializer { MaxJsonLength = 10 * 1024 * 1024 };
            var data = json.Deserialize<Profile>(text);
            Build(data);
            return data;
        }

        public static Plan Build(Profile data)
        {
            // Only schema version 1 is accepted, and name, html and the images array must all be
            // present.
            if (data == null || data.schemaVersion != 1 || string.IsNullOrWhiteSpace(data.name) || string.IsNullOrWhiteSpace(data.html) || data.images == null) throw new Exception("Diese Datei ist keine gültige LANDAREN-Signaturdatei. Bitte im Generator neu herunterladen.");
            // Rejects more than ten images and HTML containing active elements, inline event
            // attributes or CSS url() references.
            if (data.images.Length > 10 || Regex.IsMatch(data.html, @"<(?:script|iframe|object|embed|link|base)\b|\bon\w+\s*=|url\s*\(", RegexOptions.IgnoreCase)) throw new Exception("Die Datei enthält nicht unterstützte Inhalte.");

            var assets = new Dictionary<string, Picture>(StringComparer.Ordinal);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long pictureBytes = 0;
            foreach (var picture in data.images)
            {
                // File names must be lowercase, start with a letter, have at most 80 characters
                // before ".png", and be unique ignoring case; content IDs must end in
                // "@signature.local" and be unique exactly.
                if (picture == null || !Regex.IsMatch(picture.fileName ?? "", @"^[a-z][a-z0-9-]{0,79}\.png$") || !Regex.IsMatch(picture.contentId ?? "", @"^[a-z0-9-]+@signature\.local$") || assets.ContainsKey(picture.contentId) || !names.Add(picture.fileName)) throw new Exception("Ein Bildname in der Signaturdatei ist ungültig.");
                var bytes = Convert.FromBase64String(picture.base64 ?? "");
                pictureBytes += bytes.Length;
                // Each image must decode to at least 24 bytes and start with the PNG file
                // signature, and all images together may not exceed 6 MiB (6291456 bytes).
                if (bytes.Length < 24 || pictureBytes > 6291456 || BitConverter.ToString(bytes, 0, 8) != "89-50-4E-47-0D-0A-1A-0A") throw new Exception("Ein Bild in der Datei ist beschädigt.");
                assets.Add(picture.contentId, picture);
            }

            var plan = new Plan();
            var used = new HashSet<string>();
            // The random GUID makes the marker text practically impossible to already appear in
            // the signature HTML.
            var prefix = "AWOIMAGE" + Guid.NewGuid().ToString("N");
            plan.Html = Regex.Replace(data.html, @"<img\b[^>]*>", tag =>
            {
                var match = Regex.Match(tag.Value, @"\bsrc\s*=\s*[""']cid:([^""']+)[""']", RegexOptions.IgnoreCase);
                Picture picture;
                // Each img must reference a known cid exactly once; a second tag for the same
                // picture fails here.
                if (!match.Success || !assets.TryGetValue(match.Groups[1].Value, out picture) || !used.Add(picture.contentId)) throw new Exception("Ein Bild fehlt oder ist nur verlinkt. Bitte die Datei neu herunterladen.");
                int width, height;
                // Both attributes must be quoted digits; a missing attribute yields an empty
                // group, so TryParse fails, as it does for values too large for int.
                if (!int.TryParse(Regex.Match(tag.Value, @"\bwidth\s*=\s*[""'](\d+)[""']", RegexOptions.IgnoreCase).Groups[1].Value, out width) || !int.TryParse(Regex.Match(tag.Value, @"\bheight\s*=\s*[""'](\d+)[""']", RegexOptions.IgnoreCase).Groups[1].Value, out height) || width < 1 || height < 1 || width > 1000 || height > 1000) throw new Exception("Die Bildgröße ist ungültig.");
                // Markers are numbered in document order: two tags give prefix0 and prefix1,
                // matching their index in Pictures.
                var marker = prefix + plan.Pictures.Count;
                plan.Pictures.Add(new PlannedPicture { Asset = picture, Marker = marker, Width = width, Height = height });
                return marker;
            }, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Together with the once-only check above, this ensures every picture is placed
            // exactly once.
            if (used.Count != assets.Count) throw new Exception("Ein Bild hat keine Position in der Signatur.");
            return plan;
        }
    }

    /// <summary>
    /// Plain holder of three strings with no logic of its own.
    /// </summary>
    public sealed class InstallResult { public string Name, PreviousNew, PreviousReply; }

}
