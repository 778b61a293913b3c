/*
 * Creates a Word email signature entry from a range under a cleaned, unique name and points both
 * the new-message and reply defaults at it, returning that name with the defaults it replaced. If
 * any step after the old defaults are read throws, each default still pointing at the new name is
 * put back. The new entry is deleted only when that succeeded, and either the original exception
 * or a new one for a failed rollback is thrown.
 */
using System;
using System.Collections.Generic;

namespace BelneLin
{
    /// <summary>
    /// Writes the signature into Word's own definitions: one entry in the
    /// EmailSignatureEntries collection, and the default-signature pointers.
    /// </summary>
    public static class SignatureTransaction
    {
        /// <summary>Adds the signature as a new entry and makes it the default.</summary>
        public static InstallResult Save(dynamic signature, dynamic range, string requestedName)
        {
            dynamic entries = signature.EmailSignatureEntries;

            // The comparer is case-insensitive, so "Sig" and "sig" count as the same name; the COM
            // collection is indexed from 1 to Count.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i <= entries.Count; i++)
                taken.Add((string)entries.Item(i).Name);

            // Keeps only letters, digits, underscore, space and hyphen, so "A/B!" becomes "AB".
            string name = System.Text.RegularExpressions.Regex.Replace(requestedName, @"[^\p{L}\p{N}_ -]", "").Trim();
            if (name.Length == 0) name = "LANDAREN Signatur";
            if (name.Length > 60) name = name.Substring(0, 60);
            string unique = name;
            // If "Sig" and "Sig (2)" already exist, the loop yields "Sig (3)"; the suffix is added
            // after the 60-character cut, so the final name can be longer.
            int suffix = 2;
            while (taken.Contains(unique)) unique = name + " (" + (suffix++) + ")";

            // Captured before any change so the catch block can restore them and the result can
            // report them.
            string previousNew = (string)signature.NewMessageSignature;
            string previousReply = (string)signature.ReplyMessageSignature;
            dynamic addedEntry = null;
            var added = false;
            try
            {
                addedEntry = entries.Add(unique, range);
                // Throwing here leaves added false, so the catch block will not delete this entry.
                if ((string)addedEntry.Name != unique)
                    throw new Exception("Die Signatur konnte nicht gespeichert werden.");
                added = true;
                Log.Info("Signatur-Eintrag \"" + unique + "\" angelegt");

                signature.NewMessageSignature = unique;
                signature.ReplyMessageSignature = unique;

                // A read-back mismatch is logged for diagnostics rather than treated as fatal.
                string confirmedNew = (string)signature.NewMessageSignature;
                string confirmedReply = (string)signature.ReplyMessageSignature;
                if (confirmedNew != unique || confirmedReply != unique)
                    Log.Warn("Word meldet abweichende Standardauswahl zurück (Neu: \"" + confirmedNew
                        + "\", Antwort: \"" + confirmedReply + "\" – gesetzt: \"" + unique + "\"). Bitte in Outlook prüfen.");
                else
                    Log.Info("Standardauswahl gesetzt");

                return new InstallResult { Name = unique, PreviousNew = previousNew, PreviousReply = previousReply };
            }
            catch (Exception inner)
            {
                var restored = true;
                try
                {
                    // Only a default that still points at the new name is reset, so one that was
                    // never changed is left untouched.
                    if ((string)signature.NewMessageSignature == unique)
                    {
                        signature.NewMessageSignature = previousNew;
                        if ((string)signature.NewMessageSignature != previousNew) restored = false;
                    }
                }
                catch { restored = false; }

                try
                {
                    if ((string)signature.ReplyMessageSignature == unique)
                    {
                        signature.ReplyMessageSignature = previousReply;
                        if ((string)signature.ReplyMessageSignature != previousReply) restored = false;
                    }
                }
                catch { restored = false; }

                Log.Error("Einrichtungs-Transaktion fehlgeschlagen (Rückgängig: " + (restored ? "erfolgreich" : "unvollständig") + ")", inner);

                // A failed delete is ignored, so the rethrow below still reports the original
                // error.
                if (restored && added)
                {
                    try { addedEntry.Delete(); }
                    catch { }
                }

                if (!restored)
                    throw new Exception("Die Einrichtung ist fehlgeschlagen. Bitte lassen Sie die bisherige Standardauswahl von der IT prüfen.");

                // Rethrowing keeps the original exception and stack trace when the rollback
                // worked.
                throw;
            }
        }
    }
}
