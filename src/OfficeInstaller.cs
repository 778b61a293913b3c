/*
 * Installs an Outlook signature by writing a prepared HTML plan to a temporary folder, opening it
 * in Word through COM, replacing picture markers with embedded images and handing the document
 * content to SignatureTransaction.Save. Install first refuses to run while a visible Outlook
 * window is open in the current session or when the Outlook or Word ProgIDs are missing. Every
 * file written goes into one shared set, which the finally block uses to delete those files and
 * then the folder if it is empty. Word and the document are closed and released whether or not the
 * run succeeded; failures are logged with the elapsed time and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BelneLin
{
    public static class OfficeInstaller
    {
        // Nur sichtbare Outlook-Fenster der aktuellen Sitzung blockieren – ein
        // echtes Outlook öffnet beim Start sofort ein sichtbares Fenster.
        // Unsichtbare Restprozesse und Sitzungen anderer Nutzer werden ignoriert.
        public static void EnsureOutlookClosed(int session)
        {
            List<int> visible = new List<int>();
            List<int> ignoredInvisible = new List<int>();
            foreach (Process p in Process.GetProcessesByName("OUTLOOK"))
            {
                using (p)
                {
                    if (p.SessionId != session) continue;
                    bool hasWindow;
                    // If reading the window handle throws, the process is counted as visible, so
                    // the check blocks rather than ignoring it.
                    try { hasWindow = p.MainWindowHandle != IntPtr.Zero; } catch { hasWindow = true; }
                    (hasWindow ? visible : ignoredInvisible).Add(p.Id);
                }
            }
            if (visible.Count > 0)
            {
                throw new Exception("Bitte schließen Sie Outlook und versuchen Sie es danach erneut. Speichern Sie offene Entwürfe vorher.");
            }
            if (ignoredInvisible.Count > 0)
            {
                Log.Info("Unsichtbare Outlook-Restprozesse im Hintergrund ignoriert (PID: "
                    + string.Join(", ", ignoredInvisible) + ")");
            }
        }

        public static InstallResult Install(Profile data, Action<string> progress = null)
        {
            // Wraps the optional callback so that a null callback or one that throws never
            // interrupts the installation.
            Action<string> say = delegate(string text)
            {
                if (progress != null) { try { progress(text); } catch { } }
            };

            Log.BeginAttempt("Einrichtung gestartet (Outlook wird geprüft)");
            say("Outlook wird geprüft …");
            Stopwatch clock = Stopwatch.StartNew();
            say("Signatur wird vorbereitet …");
            // Errors from Plan.Build and the checks up to the Word lookup propagate directly,
            // without the failure logging at the end of this method.
            Plan plan = Plan.Build(data);
            EnsureOutlookClosed(Process.GetCurrentProcess().SessionId);
            say("Word wird gestartet …");

            if (Type.GetTypeFromProgID("Outlook.Application") == null)
            {
                throw new Exception("Hier ist Outlook Classic nicht installiert. Öffnen Sie den Assistenten dort, wo Sie Outlook nutzen – gegebenenfalls in Citrix.");
            }
            Type wordType = Type.GetTypeFromProgID("Word.Application");
            if (wordType == null)
            {
                throw new Exception("Für die Einrichtung wird Microsoft Word benötigt. Bitte wenden Sie sich an Ihre IT.");
            }

            // The GUID in "N" format gives each run its own folder name of 32 hex digits without
            // hyphens.
            string temporary = Path.Combine(Path.GetTempPath(), "LANDAREN-Signatur-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            HashSet<string> files = new HashSet<string>();
            dynamic word = null;
            dynamic document = null;
            InstallResult result = null;
            Exception failure = null;

            try
            {
                string source = Path.Combine(temporary, "Signatur.htm");
                files.Add(source);
                // The HTML is written as UTF-8 without a byte order mark.
                File.WriteAllText(source, plan.Html, new UTF8Encoding(false));

                say("Word wird gestartet …");
                word = Activator.CreateInstance(wordType);
                // Word's Open arguments here are ConfirmConversions, ReadOnly and
                // AddToRecentFiles, all false, so the file is opened editable.
                document = word.Documents.Open(source, false, false, false);
                result = PopulateAndSave(document, word.EmailOptions.EmailSignature, plan, data.name, temporary, files, progress);
            }
            catch (Exception error)
            {
                // The exception is held back so that cleanup runs first and only then is it logged
                // and rethrown.
                failure = error;
            }
            finally
            {
                // Close(0) discards changes; the saved signature is already stored by
                // SignatureTransaction.Save at this point.
                try { if (document != null) document.Close(0); } catch { }
                // Quit runs only when no documents remain open in this Word instance, so other
                // open documents keep Word running.
                try { if (word != null && (int)word.Documents.Count == 0) word.Quit(0); } catch { }
                try { if (document != null) Release(document); } catch { }
                try { if (word != null) Release(word); } catch { }
                foreach (string path in files)
                {
                    try { if (File.Exists(path)) File.Delete(path); } catch { }
                }
                // Non-recursive delete only when empty, so any file that could not be deleted is
                // left with its folder.
                try { if (Directory.Exists(temporary) && Directory.GetFileSystemEntries(temporary).Length == 0) Directory.Delete(temporary, false); }
                catch { }
            }

            if (failure != null)
            {
                clock.Stop();
                Log.Error("Einrichtung fehlgeschlagen", failure);
                Log.Info("ERGEBNIS: Fehlgeschlagen nach " + clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                    + " s — " + Log.Describe(failure).Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None)[0]);
                throw failure;
            }
            clock.Stop();
            Log.Info("ERGEBNIS: Erfolg nach " + clock.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                + " s — Signatur \"" + result.Name + "\"");
            return result;
        }

        // Ersetzt die Bildmarker im Word-Dokument durch eingebettete Bilder und
        // legt danach den Signatur-Eintrag an.
        internal static InstallResult PopulateAndSave(
            dynamic document, dynamic signature, Plan plan, string name, string temporary,
            ISet<string> files, Action<string> progress = null)
        {
            for (int index = 0; index < plan.Pictures.Count; index += 1)
            {
                PlannedPicture picture = plan.Pictures[index];
                string filePath = Path.Combine(temporary, picture.Asset.fileName);
                // The path is recorded before writing, so even a partially written file is removed
                // during cleanup.
                files.Add(filePath);
                File.WriteAllBytes(filePath, Convert.FromBase64String(picture.Asset.base64));

                // Each search starts from a fresh copy of the whole content; on success Find
                // narrows this range to the marker text, and Wrap 0 stops at the end instead of
                // wrapping.
                dynamic range = document.Content.Duplicate;
                range.Find.ClearFormatting();
                dynamic found = range.Find;
                found.Text = picture.Marker;
                found.Forward = true;
                found.Wrap = 0;
                found.MatchWildcards = false;
                if (!(bool)found.Execute())
                {
                    throw new Exception("Eine Bildposition konnte nicht gefunden werden.");
                }
                // Deleting the marker leaves the range collapsed at its position, where the
                // picture is inserted.
                range.Delete();
                // LinkToFile false and SaveWithDocument true embed the image, so the temporary
                // file can be deleted afterwards.
                dynamic shape = document.InlineShapes.AddPicture(filePath, false, true, range);
                // Word sizes are in points; the factor 0.75 turns a planned width of 200 into 150
                // points.
                shape.Width = (float)(picture.Width * 0.75);
                shape.Height = (float)(picture.Height * 0.75);
                shape.AlternativeText = picture.Asset.fileName;
                // Type 3 is Word's embedded inline picture; any other type, such as a linked
                // picture, aborts.
                if ((int)shape.Type != 3)
                {
                    throw new Exception("Ein Bild wurde nicht eingebettet. Die Einrichtung wurde abgebrochen.");
                }
                if (progress != null)
                {
                    try { progress("Bild " + (index + 1) + "/" + plan.Pictures.Count + " wird eingefügt …"); }
                    catch { }
                }
                Log.Info("Bild " + (index + 1) + "/" + plan.Pictures.Count + " eingefügt");
            }
            // Assumes the HTML itself brings no inline shapes, so the total must equal the number
            // of planned pictures.
            if ((int)document.InlineShapes.Count != plan.Pictures.Count)
            {
                throw new Exception("Es wurden nicht alle Bilder übernommen.");
            }
            if (progress != null)
            {
                try { progress("Signatur-Eintrag wird angelegt …"); } catch { }
            }
            return SignatureTransaction.Save(signature, document.Content, name);
        }

        /// <summary>
        /// ReleaseComObject throws for objects that are not COM wrappers, so those are skipped.
        /// </summary>
        private static void Release(object value)
        {
            if (Marshal.IsComObject(value))
            {
                Marshal.ReleaseComObject(value);
            }
        }
    }
}
