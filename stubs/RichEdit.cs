// Stand-in for the commercial rich-text engine (DevExpress.XtraRichEdit, DevExpress.XtraRichEdit.API.Native):
// only the members the library calls. A document is a run of characters, each with its own font name and
// size; a field holds its code characters, then its result characters. .docx files are read and written
// through DocumentFormat.OpenXml; RichEditControl.RtfText writes the same model as RTF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DevExpress.XtraRichEdit.API.Native;
using Packaging = DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using OpenXmlElement = DocumentFormat.OpenXml.OpenXmlElement;
using SpaceProcessingModeValues = DocumentFormat.OpenXml.SpaceProcessingModeValues;

namespace DevExpress.XtraRichEdit
{
    /// <summary>File formats for loading and saving. Only OpenXml (.docx) is handled.</summary>
    public enum DocumentFormat
    {
        /// <summary>
        /// The real DevExpress DocumentFormat also names Rtf, PlainText, Html and other formats,
        /// which SaveDocument and LoadDocument accept there; here OpenXml is the only member.
        /// </summary>
        OpenXml
    }

    /// <summary>Non-visual document server: loads a .docx, gives its Document, saves it again.</summary>
    public class RichEditDocumentServer : IDisposable
    {
        private Document _document = new Document();
        private byte[] _sourcePackage;
        // The loaded body: the characters' sources point into it, so it is refilled and saved.
        private W.Body _sourceBody;

        public Document Document
        {
            get { return _document; }
        }

        /// <summary>Loads a .docx file; the body's text and fields become the document.</summary>
        public void LoadDocument(string fileName)
        {
            // The file is always opened as .docx whatever its extension, while the real
            // LoadDocument(string) picks the format from the extension.
            byte[] bytes = File.ReadAllBytes(fileName);
            Document document = new Document();
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (Packaging.WordprocessingDocument word = Packaging.WordprocessingDocument.Open(stream, false))
            {
                W.Body body = word.MainDocumentPart?.Document?.Body;
                if (body != null)
                {
                    DocxReader.Read(body, document);
                }
                _sourceBody = body;
            }
            _document = document;
            _sourcePackage = bytes;
        }

        /// <summary>Saves the document as .docx. A loaded package is kept (styles, headers, settings), and so are its body's tables and formatting: its paragraphs are refilled from the document.</summary>
        public void SaveDocument(string fileName, DocumentFormat format)
        {
            if (format != DocumentFormat.OpenXml)
            {
                throw new NotSupportedException("Only DocumentFormat.OpenXml can be saved.");
            }
            using (MemoryStream stream = new MemoryStream())
            {
                if (_sourcePackage != null)
                {
                    stream.Write(_sourcePackage, 0, _sourcePackage.Length);
                    stream.Position = 0;
                    using (Packaging.WordprocessingDocument word = Packaging.WordprocessingDocument.Open(stream, true))
                    {
                        Packaging.MainDocumentPart main = word.MainDocumentPart ?? word.AddMainDocumentPart();
                        if (main.Document == null)
                        {
                            main.Document = new W.Document();
                        }
                        if (main.Document.Body == null)
                        {
                            main.Document.AppendChild(new W.Body());
                        }
                        if (_sourceBody != null)
                        {
                            DocxWriter.Write(_document, _sourceBody);
                            main.Document.ReplaceChild(_sourceBody.CloneNode(true), main.Document.Body);
                        }
                        else
                        {
                            DocxWriter.Write(_document, main.Document.Body);
                        }
                        main.Document.Save();
                    }
                }
                else
                {
                    using (Packaging.WordprocessingDocument word = Packaging.WordprocessingDocument.Create(stream, global::DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    {
                        Packaging.MainDocumentPart main = word.AddMainDocumentPart();
                        main.Document = new W.Document(new W.Body());
                        DocxWriter.Write(_document, main.Document.Body);
                        main.Document.Save();
                    }
                }
                File.WriteAllBytes(fileName, stream.ToArray());
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, while the real server releases its document model.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Rich-text editor; here without a window. Holds a Document and gives it as RTF.</summary>
    public class RichEditControl : IDisposable
    {
        private readonly Document _document = new Document();

        public Document Document
        {
            get { return _document; }
        }

        /// <summary>The document as RTF: a font table, then the runs with \fN and \fsN.</summary>
        public string RtfText
        {
            // RtfText has only a getter here, while the real property can also be set to load RTF.
            // The output keeps only font names and sizes, so bold, italics, colours, styles and
            // paragraph formatting that the real control writes are lost.
            get { return RtfWriter.Write(_document); }
        }

        /// <summary>
        /// Dispose does nothing in this stub.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>Reads a .docx body into a Document: paragraphs end with '\n', tabs are '\t', line breaks '\v'.</summary>
    internal static class DocxReader
    {
        private class OpenField
        {
            public int Start;
            public int CodeEnd = -1;
        }

        private class State
        {
            public Document Document;
            public Stack<OpenField> Open = new Stack<OpenField>();
            public bool FirstParagraph = true;
        }

        public static void Read(W.Body body, Document document)
        {
            State state = new State { Document = document };
            ReadBlocks(body, state);
            // A complex field left open at the end of the body still becomes a field.
            while (state.Open.Count > 0)
            {
                CloseField(state);
            }
            document.SortFields();
        }

        private static void ReadBlocks(OpenXmlElement container, State state)
        {
            foreach (OpenXmlElement child in container.ChildElements)
            {
                if (child is W.Paragraph)
                {
                    if (!state.FirstParagraph)
                    {
                        state.Document.AppendChar('\n', null, null, child);
                    }
                    state.FirstParagraph = false;
                    ReadInline(child, state);
                }
                else if (child is W.SectionProperties)
                {
                }
                else
                {
                    // Tables, rows, cells, content controls: their paragraphs are read in order.
                    ReadBlocks(child, state);
                }
            }
        }

        private static void ReadInline(OpenXmlElement container, State state)
        {
            foreach (OpenXmlElement child in container.ChildElements)
            {
                if (child is W.Run run)
                {
                    ReadRun(run, state);
                }
                else if (child is W.SimpleField simple)
                {
                    int start = state.Document.Length;
                    string code = simple.Instruction?.Value ?? "";
                    W.Run firstRun = simple.Descendants<W.Run>().FirstOrDefault();
                    string fontName;
                    float? fontSize;
                    ReadFont(firstRun?.RunProperties, out fontName, out fontSize);
                    foreach (char c in code)
                    {
                        state.Document.AppendChar(c, fontName, fontSize, firstRun);
                    }
                    int codeEnd = state.Document.Length;
                    ReadInline(simple, state);
                    state.Document.AddField(start, codeEnd - start, state.Document.Length - codeEnd);
                }
                else if (child is W.ParagraphProperties || child is W.DeletedRun || child is W.MoveFromRun)
                {
                }
                else
                {
                    // Hyperlinks, inserted runs, smart tags, content controls: their runs are read in order.
                    ReadInline(child, state);
                }
            }
        }

        private static void ReadRun(W.Run run, State state)
        {
            string fontName;
            float? fontSize;
            ReadFont(run.RunProperties, out fontName, out fontSize);
            foreach (OpenXmlElement child in run.ChildElements)
            {
                if (child is W.Text text)
                {
                    foreach (char c in text.Text)
                    {
                        state.Document.AppendChar(c, fontName, fontSize, run);
                    }
                }
                else if (child is W.FieldCode code)
                {
                    foreach (char c in code.Text)
                    {
                        state.Document.AppendChar(c, fontName, fontSize, run);
                    }
                }
                else if (child is W.TabChar)
                {
                    state.Document.AppendChar('\t', fontName, fontSize, run);
                }
                else if (child is W.Break || child is W.CarriageReturn)
                {
                    state.Document.AppendChar('\v', fontName, fontSize, run);
                }
                else if (child is W.FieldChar fieldChar && fieldChar.FieldCharType != null)
                {
                    if (fieldChar.FieldCharType.Value == W.FieldCharValues.Begin)
                    {
                        state.Open.Push(new OpenField { Start = state.Document.Length });
                    }
                    else if (fieldChar.FieldCharType.Value == W.FieldCharValues.Separate)
                    {
                        if (state.Open.Count > 0 && state.Open.Peek().CodeEnd < 0)
                        {
                            state.Open.Peek().CodeEnd = state.Document.Length;
                        }
                    }
                    else if (fieldChar.FieldCharType.Value == W.FieldCharValues.End)
                    {
                        if (state.Open.Count > 0)
                        {
                            CloseField(state);
                        }
                    }
                }
            }
        }

        private static void CloseField(State state)
        {
            OpenField open = state.Open.Pop();
            int end = state.Document.Length;
            int codeEnd = open.CodeEnd < 0 ? end : open.CodeEnd;
            state.Document.AddField(open.Start, codeEnd - open.Start, end - codeEnd);
        }

        private static void ReadFont(W.RunProperties properties, out string fontName, out float? fontSize)
        {
            fontName = null;
            fontSize = null;
            if (properties == null)
            {
                return;
            }
            W.RunFonts fonts = properties.GetFirstChild<W.RunFonts>();
            if (fonts != null)
            {
                fontName = fonts.Ascii?.Value ?? fonts.HighAnsi?.Value;
            }
            W.FontSize size = properties.GetFirstChild<W.FontSize>();
            float halfPoints;
            if (size?.Val?.Value != null && float.TryParse(size.Val.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out halfPoints))
            {
                fontSize = halfPoints / 2f;
            }
        }
    }

    /// <summary>
    /// Writes a Document into a .docx body, with every field as a complex field. The body's own paragraphs
    /// are refilled in reading order, so tables and paragraph and run formatting stay; a paragraph whose
    /// mark was deleted is removed, an inserted paragraph mark adds one like the paragraph before it.
    /// </summary>
    internal static class DocxWriter
    {
        public static void Write(Document document, W.Body body)
        {
            List<W.Paragraph> unused = body.Descendants<W.Paragraph>().ToList();
            W.Paragraph paragraph = unused.FirstOrDefault();
            if (paragraph == null)
            {
                paragraph = body.PrependChild(new W.Paragraph());
            }
            Refill(paragraph, unused);
            foreach (Piece piece in document.Pieces())
            {
                switch (piece.Kind)
                {
                    case PieceKind.FieldBegin:
                        paragraph.AppendChild(FieldCharRun(W.FieldCharValues.Begin));
                        break;
                    case PieceKind.FieldSeparate:
                        paragraph.AppendChild(FieldCharRun(W.FieldCharValues.Separate));
                        break;
                    case PieceKind.FieldEnd:
                        paragraph.AppendChild(FieldCharRun(W.FieldCharValues.End));
                        break;
                    case PieceKind.ParagraphEnd:
                        W.Paragraph next = piece.Source as W.Paragraph;
                        if (next != null && unused.Contains(next))
                        {
                            Refill(next, unused);
                        }
                        else
                        {
                            next = paragraph.InsertAfterSelf(new W.Paragraph());
                            if (paragraph.ParagraphProperties != null)
                            {
                                next.AppendChild(paragraph.ParagraphProperties.CloneNode(true));
                            }
                        }
                        paragraph = next;
                        break;
                    case PieceKind.Text:
                        paragraph.AppendChild(TextRun(piece));
                        break;
                }
            }
            foreach (W.Paragraph merged in unused.Where(p => p.Parent != null))
            {
                merged.Remove();
            }
        }

        private static void Refill(W.Paragraph paragraph, List<W.Paragraph> unused)
        {
            unused.Remove(paragraph);
            W.ParagraphProperties properties = paragraph.ParagraphProperties;
            paragraph.RemoveAllChildren();
            if (properties != null)
            {
                paragraph.AppendChild(properties);
            }
        }

        private static W.Run FieldCharRun(W.FieldCharValues type)
        {
            return new W.Run(new W.FieldChar { FieldCharType = type });
        }

        private static W.Run TextRun(Piece piece)
        {
            W.Run run = new W.Run();
            W.RunProperties source = (piece.Source as W.Run)?.RunProperties;
            if (source != null)
            {
                run.AppendChild(source.CloneNode(true));
            }
            else if (piece.FontName != null || piece.FontSize != null)
            {
                W.RunProperties properties = new W.RunProperties();
                if (piece.FontName != null)
                {
                    properties.AppendChild(new W.RunFonts { Ascii = piece.FontName, HighAnsi = piece.FontName, ComplexScript = piece.FontName });
                }
                if (piece.FontSize != null)
                {
                    properties.AppendChild(new W.FontSize { Val = HalfPoints(piece.FontSize.Value).ToString(CultureInfo.InvariantCulture) });
                }
                run.AppendChild(properties);
            }
            StringBuilder pending = new StringBuilder();
            foreach (char c in piece.Text)
            {
                if (c == '\t' || c == '\v')
                {
                    FlushText(run, pending, piece.InCode);
                    run.AppendChild(c == '\t' ? (OpenXmlElement)new W.TabChar() : new W.Break());
                }
                else
                {
                    pending.Append(c);
                }
            }
            FlushText(run, pending, piece.InCode);
            return run;
        }

        private static void FlushText(W.Run run, StringBuilder pending, bool inCode)
        {
            if (pending.Length == 0)
            {
                return;
            }
            if (inCode)
            {
                run.AppendChild(new W.FieldCode(pending.ToString()) { Space = SpaceProcessingModeValues.Preserve });
            }
            else
            {
                run.AppendChild(new W.Text(pending.ToString()) { Space = SpaceProcessingModeValues.Preserve });
            }
            pending.Clear();
        }

        internal static int HalfPoints(float size)
        {
            return (int)Math.Round(size * 2f, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>Writes a Document as RTF.</summary>
    internal static class RtfWriter
    {
        private const string DefaultFont = "Calibri";
        private const float DefaultSize = 11f;

        public static string Write(Document document)
        {
            List<Piece> pieces = document.Pieces().ToList();
            List<string> fonts = new List<string> { DefaultFont };
            foreach (Piece piece in pieces)
            {
                if (piece.Kind == PieceKind.Text && piece.FontName != null && !fonts.Contains(piece.FontName))
                {
                    fonts.Add(piece.FontName);
                }
            }

            StringBuilder rtf = new StringBuilder();
            rtf.Append(@"{\rtf1\ansi\ansicpg1252\deff0{\fonttbl");
            for (int i = 0; i < fonts.Count; i++)
            {
                rtf.Append(@"{\f").Append(i).Append(' ');
                AppendEscaped(rtf, fonts[i]);
                rtf.Append(";}");
            }
            rtf.Append("}\r\n");
            rtf.Append(@"\pard\plain ");
            foreach (Piece piece in pieces)
            {
                switch (piece.Kind)
                {
                    case PieceKind.FieldBegin:
                        rtf.Append(@"{\field{\*\fldinst ");
                        break;
                    case PieceKind.FieldSeparate:
                        rtf.Append(@"}{\fldrslt ");
                        break;
                    case PieceKind.FieldEnd:
                        rtf.Append(piece.HadSeparate ? "}}" : @"}{\fldrslt }}");
                        break;
                    case PieceKind.ParagraphEnd:
                        rtf.Append("\\par\r\n");
                        break;
                    case PieceKind.Text:
                        int font = fonts.IndexOf(piece.FontName ?? DefaultFont);
                        int size = DocxWriter.HalfPoints(piece.FontSize ?? DefaultSize);
                        rtf.Append(@"{\f").Append(font).Append(@"\fs").Append(size).Append(' ');
                        AppendEscaped(rtf, piece.Text);
                        rtf.Append('}');
                        break;
                }
            }
            rtf.Append("\\par\r\n}");
            return rtf.ToString();
        }

        private static void AppendEscaped(StringBuilder rtf, string text)
        {
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                {
                    rtf.Append('\\').Append(c);
                }
                else if (c == '\t')
                {
                    rtf.Append(@"\tab ");
                }
                else if (c == '\v')
                {
                    rtf.Append(@"\line ");
                }
                else if (c > 127)
                {
                    rtf.Append(@"\u").Append((int)(short)c).Append('?');
                }
                else if (c < 32)
                {
                }
                else
                {
                    rtf.Append(c);
                }
            }
        }
    }

    internal enum PieceKind
    {
        Text,
        ParagraphEnd,
        FieldBegin,
        FieldSeparate,
        FieldEnd
    }

    /// <summary>One step of a document walk: a stretch of same-font characters, a paragraph end, or a field mark.</summary>
    internal class Piece
    {
        public PieceKind Kind;
        public string Text;
        public string FontName;
        public float? FontSize;
        public bool InCode;
        public bool HadSeparate;
        public object Source;
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    /// <summary>A place in a document, as a character offset.</summary>
    public class DocumentPosition
    {
        internal readonly int Offset;

        internal DocumentPosition(int offset)
        {
            Offset = offset;
        }

        public int ToInt()
        {
            return Offset;
        }

        public override string ToString()
        {
            return Offset.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A stretch of a document: start offset and length.</summary>
    public class DocumentRange
    {
        internal DocumentRange(int start, int length)
        {
            Start = new DocumentPosition(start);
            End = new DocumentPosition(start + length);
            Length = length;
        }

        public DocumentPosition Start { get; private set; }

        public DocumentPosition End { get; private set; }

        public int Length { get; private set; }
    }

    /// <summary>Font settings for a range, applied by Document.EndUpdateCharacters.</summary>
    public class CharacterProperties
    {
        /// <summary>
        /// Only the font name and size exist here. The real CharacterProperties also carries bold,
        /// italic, underline, colours and more.
        /// </summary>
        private string _fontName;
        private float? _fontSize;

        internal CharacterProperties(DocumentRange range, string fontName, float? fontSize)
        {
            Range = range;
            _fontName = fontName;
            _fontSize = fontSize;
        }

        internal DocumentRange Range { get; private set; }
        internal bool FontNameSet { get; private set; }
        internal bool FontSizeSet { get; private set; }

        /// <summary>The range's font name; null when the range mixes fonts.</summary>
        public string FontName
        {
            get { return _fontName; }
            set { _fontName = value; FontNameSet = true; }
        }

        /// <summary>The range's font size in points; null when the range mixes sizes.</summary>
        public float? FontSize
        {
            get { return _fontSize; }
            set { _fontSize = value; FontSizeSet = true; }
        }
    }

    /// <summary>A field: its code characters, then its result characters.</summary>
    public class Field
    {
        /// <summary>
        /// The real Field also exposes a ResultRange. Here the result can only be reached as the
        /// part of Range after CodeRange.
        /// </summary>
        internal int Start;
        internal int CodeLength;
        internal int ResultLength;

        internal Field(int start, int codeLength, int resultLength)
        {
            Start = start;
            CodeLength = codeLength;
            ResultLength = resultLength;
        }

        /// <summary>The whole field, code and result.</summary>
        public DocumentRange Range
        {
            get { return new DocumentRange(Start, CodeLength + ResultLength); }
        }

        /// <summary>The field's code, without its result.</summary>
        public DocumentRange CodeRange
        {
            get { return new DocumentRange(Start, CodeLength); }
        }

        internal int CodeEnd
        {
            get { return Start + CodeLength; }
        }

        internal int End
        {
            get { return Start + CodeLength + ResultLength; }
        }
    }

    /// <summary>The document's fields in document order.</summary>
    public class FieldCollection : IEnumerable<Field>
    {
        private readonly Document _document;

        internal FieldCollection(Document document)
        {
            _document = document;
        }

        /// <summary>Keeps the collection consistent: drops empty fields and sorts the rest. Field results are not recalculated.</summary>
        public void Update()
        {
            // In DevExpress, Update recalculates each field's result. Here a field's result
            // characters keep whatever text they already had.
            _document.SortFields();
        }

        public IEnumerator<Field> GetEnumerator()
        {
            return _document.FieldList.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The document: characters with their font, and the fields lying over them.</summary>
    public class Document
    {
        private class CharInfo
        {
            public char Ch;
            public string FontName;
            public float? FontSize;
            // The run a loaded character came from (its formatting is kept on save); for a paragraph mark, the paragraph it starts.
            public object Source;
        }

        private readonly List<CharInfo> _chars = new List<CharInfo>();
        internal readonly List<Field> FieldList = new List<Field>();
        private readonly FieldCollection _fields;

        internal Document()
        {
            _fields = new FieldCollection(this);
        }

        public FieldCollection Fields
        {
            get { return _fields; }
        }

        /// <summary>Number of characters (a paragraph break counts as one).</summary>
        public int Length
        {
            get { return _chars.Count; }
        }

        public DocumentPosition CreatePosition(int start)
        {
            CheckRange(start, 0);
            return new DocumentPosition(start);
        }

        public DocumentRange CreateRange(int start, int length)
        {
            CheckRange(start, length);
            return new DocumentRange(start, length);
        }

        public DocumentRange CreateRange(DocumentPosition start, int length)
        {
            return CreateRange(start.Offset, length);
        }

        public string GetText(DocumentRange range)
        {
            CheckRange(range.Start.Offset, range.Length);
            StringBuilder text = new StringBuilder(range.Length);
            for (int i = range.Start.Offset; i < range.Start.Offset + range.Length; i++)
            {
                text.Append(_chars[i].Ch);
            }
            return text.ToString();
        }

        /// <summary>Removes the range's characters; a field lying wholly in the range goes with them.</summary>
        public void Delete(DocumentRange range)
        {
            int start = range.Start.Offset;
            int length = range.Length;
            CheckRange(start, length);
            if (length == 0)
            {
                return;
            }
            int end = start + length;
            _chars.RemoveRange(start, length);
            foreach (Field field in FieldList.ToList())
            {
                if (field.Start >= start && field.End <= end)
                {
                    FieldList.Remove(field);
                    continue;
                }
                int newStart = MapDeleted(field.Start, start, end);
                int newCodeEnd = MapDeleted(field.CodeEnd, start, end);
                int newEnd = MapDeleted(field.End, start, end);
                field.Start = newStart;
                field.CodeLength = newCodeEnd - newStart;
                field.ResultLength = newEnd - newCodeEnd;
                if (field.CodeLength + field.ResultLength == 0)
                {
                    FieldList.Remove(field);
                }
            }
        }

        /// <summary>Inserts plain characters; they take the font (and source run) of the character before (or after) them.</summary>
        public DocumentRange InsertText(DocumentPosition position, string text)
        {
            int at = position.Offset;
            CheckRange(at, 0);
            text = text ?? "";
            CharInfo neighbour = at > 0 ? _chars[at - 1] : (at < _chars.Count ? _chars[at] : null);
            List<CharInfo> inserted = new List<CharInfo>(text.Length);
            foreach (char c in text)
            {
                inserted.Add(new CharInfo { Ch = c, FontName = neighbour?.FontName, FontSize = neighbour?.FontSize, Source = neighbour != null && neighbour.Ch != '\n' ? neighbour.Source : null });
            }
            _chars.InsertRange(at, inserted);
            int n = text.Length;
            foreach (Field field in FieldList)
            {
                // Text at a field's start goes before the field; text at its end goes after it.
                // Text between a field's code and its result starts the result.
                int newStart = field.Start >= at ? field.Start + n : field.Start;
                int newCodeEnd = field.CodeEnd > at || field.Start >= at ? field.CodeEnd + n : field.CodeEnd;
                int newEnd = field.End > at || field.Start >= at ? field.End + n : field.End;
                field.Start = newStart;
                field.CodeLength = newCodeEnd - newStart;
                field.ResultLength = newEnd - newCodeEnd;
            }
            return new DocumentRange(at, n);
        }

        /// <summary>Starts changing the font of a range; the values shown are the range's own where it is uniform.</summary>
        public CharacterProperties BeginUpdateCharacters(DocumentRange range)
        {
            CheckRange(range.Start.Offset, range.Length);
            List<CharInfo> chars = _chars.GetRange(range.Start.Offset, range.Length);
            string fontName = chars.Count > 0 && chars.All(c => c.FontName == chars[0].FontName) ? chars[0].FontName : null;
            float? fontSize = chars.Count > 0 && chars.All(c => c.FontSize == chars[0].FontSize) ? chars[0].FontSize : null;
            return new CharacterProperties(range, fontName, fontSize);
        }

        /// <summary>Applies the font name and size that were set on the properties to their range.</summary>
        public void EndUpdateCharacters(CharacterProperties properties)
        {
            DocumentRange range = properties.Range;
            CheckRange(range.Start.Offset, range.Length);
            for (int i = range.Start.Offset; i < range.Start.Offset + range.Length; i++)
            {
                if (properties.FontNameSet)
                {
                    _chars[i].FontName = properties.FontName;
                }
                if (properties.FontSizeSet)
                {
                    _chars[i].FontSize = properties.FontSize;
                }
            }
        }

        internal void AppendChar(char c, string fontName, float? fontSize, object source = null)
        {
            _chars.Add(new CharInfo { Ch = c, FontName = fontName, FontSize = fontSize, Source = source });
        }

        internal void AddField(int start, int codeLength, int resultLength)
        {
            if (codeLength + resultLength > 0)
            {
                FieldList.Add(new Field(start, codeLength, resultLength));
            }
        }

        internal void SortFields()
        {
            FieldList.RemoveAll(f => f.CodeLength + f.ResultLength == 0);
            List<Field> sorted = FieldList.OrderBy(f => f.Start).ThenByDescending(f => f.End).ToList();
            FieldList.Clear();
            FieldList.AddRange(sorted);
        }

        /// <summary>Walks the document: stretches of same-font characters (split at field marks and paragraph ends) and field marks in order.</summary>
        internal IEnumerable<Piece> Pieces()
        {
            List<Field> fields = FieldList.OrderBy(f => f.Start).ThenByDescending(f => f.End).ToList();
            // Marks at one offset: ends first (inner field first), then separators, then begins (outer field first).
            // A field with no code has its separator right after its own begin.
            List<Tuple<int, int, int, PieceKind, Field>> marks = new List<Tuple<int, int, int, PieceKind, Field>>();
            for (int i = 0; i < fields.Count; i++)
            {
                Field f = fields[i];
                marks.Add(Tuple.Create(f.Start, 2, i, PieceKind.FieldBegin, f));
                if (f.ResultLength > 0)
                {
                    marks.Add(Tuple.Create(f.CodeEnd, f.CodeLength == 0 ? 3 : 1, i, PieceKind.FieldSeparate, f));
                }
                marks.Add(Tuple.Create(f.End, 0, -i, PieceKind.FieldEnd, f));
            }
            marks = marks.OrderBy(m => m.Item1).ThenBy(m => m.Item2).ThenBy(m => m.Item3).ToList();

            int markIndex = 0;
            int depthInCode = 0;
            HashSet<Field> inCode = new HashSet<Field>();
            StringBuilder text = new StringBuilder();
            CharInfo first = null;
            for (int pos = 0; pos <= _chars.Count; pos++)
            {
                bool hasMark = markIndex < marks.Count && marks[markIndex].Item1 == pos;
                CharInfo current = pos < _chars.Count ? _chars[pos] : null;
                bool paragraphEnd = current != null && (current.Ch == '\n' || (current.Ch == '\r' && (pos + 1 >= _chars.Count || _chars[pos + 1].Ch != '\n')));
                bool skip = current != null && current.Ch == '\r' && !paragraphEnd;
                bool fontChange = first != null && current != null && !paragraphEnd && !skip
                    && (current.FontName != first.FontName || current.FontSize != first.FontSize || current.Source != first.Source);
                if (text.Length > 0 && (hasMark || paragraphEnd || fontChange || current == null))
                {
                    yield return new Piece { Kind = PieceKind.Text, Text = text.ToString(), FontName = first.FontName, FontSize = first.FontSize, InCode = depthInCode > 0, Source = first.Source };
                    text.Clear();
                    first = null;
                }
                while (markIndex < marks.Count && marks[markIndex].Item1 == pos)
                {
                    Tuple<int, int, int, PieceKind, Field> mark = marks[markIndex++];
                    if (mark.Item4 == PieceKind.FieldBegin)
                    {
                        inCode.Add(mark.Item5);
                        depthInCode++;
                    }
                    else if (inCode.Remove(mark.Item5))
                    {
                        depthInCode--;
                    }
                    yield return new Piece { Kind = mark.Item4, HadSeparate = mark.Item5.ResultLength > 0 };
                }
                if (current == null || skip)
                {
                    continue;
                }
                if (paragraphEnd)
                {
                    yield return new Piece { Kind = PieceKind.ParagraphEnd, Source = current.Source };
                    continue;
                }
                if (first == null)
                {
                    first = current;
                }
                text.Append(current.Ch);
            }
        }

        private static int MapDeleted(int offset, int start, int end)
        {
            if (offset <= start)
            {
                return offset;
            }
            return offset >= end ? offset - (end - start) : start;
        }

        private void CheckRange(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > _chars.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(start), "The range lies outside the document.");
            }
        }
    }
}
