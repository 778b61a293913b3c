// Stand-in (kein Word): der Ausschnitt aus Words Objektmodell, den
// OfficeInstaller.Install, OfficeInstaller.PopulateAndSave und
// SignatureTransaction.Save aufrufen – nach diesen Aufrufern geschrieben.
// Das Dokument ist der Text der geöffneten HTML-Datei; ein eingebettetes Bild
// steht darin als ein Zeichen (Document.PictureChar) an seiner Stelle.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace WordStandIn
{
    public sealed class Application
    {
        public readonly Documents Documents = new Documents();
        public readonly EmailOptions EmailOptions = new EmailOptions();
    }

    public sealed class Documents
    {
        /// <summary>
        /// Word opens many file formats and honours these options; this stub ignores all three
        /// flags and reads the file as UTF-8 text.
        /// </summary>
        public Document Open(string fileName, bool confirmConversions, bool readOnly, bool addToRecentFiles)
        {
            return new Document(File.ReadAllText(fileName, Encoding.UTF8));
        }
    }

    public sealed class Document
    {
        public const char PictureChar = '\u0001';
        internal string Text;
        public readonly InlineShapes InlineShapes;

        public Document(string text)
        {
            Text = text;
            InlineShapes = new InlineShapes(this);
        }

        public Range Content { get { return new Range(this, 0, Text.Length); } }
    }

    public sealed class Range
    {
        private readonly Document document;
        public int Start, End;
        public readonly Find Find;

        public Range(Document document, int start, int end)
        {
            this.document = document;
            Start = start;
            End = end;
            Find = new Find(this);
        }

        public Range Duplicate { get { return new Range(document, Start, End); } }
        public string Text { get { return document.Text.Substring(Start, End - Start); } }
        internal string Whole { get { return document.Text; } }

        public void Delete()
        {
            document.Text = document.Text.Remove(Start, End - Start);
            End = Start;
        }

        internal void Insert(char c)
        {
            document.Text = document.Text.Insert(Start, c.ToString());
            End = Start + 1;
        }
    }

    public sealed class Find
    {
        private readonly Range range;
        public string Text = "";
        public bool Forward = true, MatchWildcards;
        public int Wrap;

        public Find(Range range) { this.range = range; }

        /// <summary>
        /// In this stub the body is empty; in Word it clears the formatting criteria of the search.
        /// </summary>
        public void ClearFormatting() { }

        // Sucht den Text vorwärts im Bereich (wörtlich); ein Treffer engt den Bereich auf ihn ein.
        public bool Execute()
        {
            // MatchWildcards and Wrap are ignored here, while Word honours them.
            int hit = range.Text.IndexOf(Text, StringComparison.Ordinal);
            if (Text == "" || hit < 0) return false;
            range.Start += hit;
            range.End = range.Start + Text.Length;
            return true;
        }
    }

    public sealed class InlineShapes
    {
        private readonly Document document;
        private readonly List<InlineShape> shapes = new List<InlineShape>();

        public InlineShapes(Document document) { this.document = document; }

        public int Count { get { return shapes.Count; } }

        public InlineShape Item(int index) { return shapes[index - 1]; }

        // Liest die PNG-Datei (Größe aus dem IHDR-Block, 96 dpi → Punkt) und setzt das Bild an den Bereichsanfang.
        public InlineShape AddPicture(string fileName, bool linkToFile, bool saveWithDocument, Range range)
        {
            byte[] png = File.ReadAllBytes(fileName);
            // Only PNG files pass this signature check; Word also inserts other picture formats
            // such as JPEG.
            if (png.Length < 24 || BitConverter.ToString(png, 0, 8) != "89-50-4E-47-0D-0A-1A-0A")
                throw new COMException("Das Bild konnte nicht eingefügt werden: " + fileName);
            var shape = new InlineShape
            {
                Type = linkToFile ? 4 : 3,
                Width = ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]) * 0.75f,
                Height = ((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]) * 0.75f
            };
            int before = range.Whole.Substring(0, range.Start).Split(Document.PictureChar).Length - 1;
            range.Insert(Document.PictureChar);
            shapes.Insert(before, shape);
            return shape;
        }
    }

    public sealed class InlineShape
    {
        public int Type;
        public float Width, Height;
        public string AlternativeText = "";
    }

    public sealed class EmailOptions
    {
        public readonly EmailSignature EmailSignature = new EmailSignature();
    }

    public sealed class EmailSignature
    {
        public readonly EmailSignatureEntries EmailSignatureEntries = new EmailSignatureEntries();
        private string newMessage = "", replyMessage = "";

        // Nur für Tests: die nächste Zuweisung an ReplyMessageSignature wird abgelehnt.
        public bool RefuseNextReply;

        public string NewMessageSignature
        {
            get { return newMessage; }
            set { newMessage = Known(value); }
        }

        public string ReplyMessageSignature
        {
            get { return replyMessage; }
            set
            {
                if (RefuseNextReply)
                {
                    RefuseNextReply = false;
                    throw new COMException("Call was rejected by callee.", unchecked((int)0x80010001));
                }
                replyMessage = Known(value);
            }
        }

        private string Known(string name)
        {
            if (name != "" && EmailSignatureEntries.Find(name) == null)
                throw new COMException("Die Signatur \"" + name + "\" gibt es nicht.");
            return name;
        }
    }

    public sealed class EmailSignatureEntries
    {
        private readonly List<EmailSignatureEntry> entries = new List<EmailSignatureEntry>();

        public int Count { get { return entries.Count; } }

        public EmailSignatureEntry Item(int index) { return entries[index - 1]; }

        public EmailSignatureEntry Add(string name, Range range)
        {
            var entry = new EmailSignatureEntry(this, name, range.Text);
            entries.Add(entry);
            return entry;
        }

        internal EmailSignatureEntry Find(string name)
        {
            return entries.Find(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Remove(EmailSignatureEntry entry) { entries.Remove(entry); }
    }

    public sealed class EmailSignatureEntry
    {
        private readonly EmailSignatureEntries owner;
        public readonly string Name, Content;

        public EmailSignatureEntry(EmailSignatureEntries owner, string name, string content)
        {
            this.owner = owner;
            Name = name;
            Content = content;
        }

        public void Delete() { owner.Remove(this); }
    }
}
