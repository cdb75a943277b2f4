// Stand-in for DevExpress RichEdit, Spreadsheet and Printing (RichEditDocumentServer, Workbook,
// PdfExportOptions, DXPaperKind): reads the text of RTF, DOCX, plain text and XLSX files and
// pictures, and exports them as PDF pages through PDFsharp. Units are DevExpress document
// units (1/300 inch).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DevExpress.Drawing.Printing
{
    /// <summary>
    /// Imitates the DevExpress document API only as far as reading text and exporting it.
    /// DevExpress keeps and prints formatting, tables and layout, but these classes flatten a
    /// document or workbook to plain lines set in one font, with any pictures placed after the
    /// text.
    /// </summary>
    public enum DXPaperKind { Letter = 1, A4 = 9 }
}

namespace DevExpress.XtraPrinting
{
    public class PdfDocumentOptions
    {
        public string Author { get; set; }
    }

    public class PdfExportOptions
    {
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
        public bool Compressed { get; set; } = true;
        /// <summary>
        /// Compressed and ImageQuality are kept but never read here, whereas DevExpress applies
        /// both to the PDF it writes.
        /// </summary>
        public DevExpress.Pdf.PdfJpegImageQuality ImageQuality { get; set; }
    }

    /// <summary>Writes text and pictures onto PDF pages, wrapping lines and breaking pages.</summary>
    static class PdfText
    {
        public const float DocUnitsPerInch = 300f;

        public static void Export(Stream stream, PdfExportOptions options, string text, IList<KeyValuePair<System.Drawing.Image, SizeF>> images,
            float pageWidth, float pageHeight, float margin)
        {
            DevExpress.Pdf.PdfGraphics.EnsureFonts();
            var doc = new PdfSharp.Pdf.PdfDocument();
            if (options?.DocumentOptions.Author != null)
                doc.Info.Author = options.DocumentOptions.Author;
            double k = 72.0 / DocUnitsPerInch;
            double w = pageWidth * k, h = pageHeight * k, m = margin * k;
            var font = new XFont("DejaVu Serif", 10, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            PdfPage page = null;
            XGraphics g = null;
            double y = 0;
            void NewPage()
            {
                g?.Dispose();
                page = doc.AddPage();
                page.Width = XUnit.FromPoint(w);
                page.Height = XUnit.FromPoint(h);
                g = XGraphics.FromPdfPage(page);
                y = m;
            }
            NewPage();
            if (!string.IsNullOrEmpty(text))
            {
                double lineH = font.GetHeight();
                foreach (string para in text.Replace("\r\n", "\n").Split('\n'))
                    foreach (string line in Wrap(g, font, para, w - 2 * m))
                    {
                        if (y + lineH > h - m)
                            NewPage();
                        g.DrawString(line, font, XBrushes.Black, new XRect(m, y, w - 2 * m, lineH), XStringFormats.TopLeft);
                        y += lineH;
                    }
            }
            if (images != null)
                foreach (var img in images)
                {
                    if (y > m)
                        NewPage();
                    using (var ms = new MemoryStream())
                    {
                        img.Key.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        ms.Position = 0;
                        using (XImage xi = XImage.FromStream(ms))
                            g.DrawImage(xi, m, y, img.Value.Width * k, img.Value.Height * k);
                    }
                    y += img.Value.Height * k;
                }
            g.Dispose();
            doc.Save(stream, false);
        }

        static IEnumerable<string> Wrap(XGraphics g, XFont font, string text, double width)
        {
            string line = "";
            foreach (string word in text.Replace("\t", "    ").Split(' '))
            {
                string next = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && g.MeasureString(next, font).Width > width)
                {
                    yield return line;
                    line = word;
                }
                else
                    line = next;
            }
            yield return line;
        }

        /// <summary>Plain text of an RTF document: its text runs, \par and \line as line breaks.</summary>
        public static string FromRtf(string rtf)
        {
            var tree = new Net.Sgoliver.NRtfTree.Core.RtfTree();
            tree.LoadRtfText(rtf);
            var sb = new StringBuilder();
            Encoding enc = Encoding.GetEncoding(1251);
            int skip = 0;
            void Walk(Net.Sgoliver.NRtfTree.Core.RtfTreeNode n)
            {
                foreach (var c in n.ChildNodes)
                {
                    switch (c.NodeType)
                    {
                        case Net.Sgoliver.NRtfTree.Core.RtfNodeType.Group:
                            var first = c.ChildNodes.FirstOrDefault();
                            if (first != null && (first.NodeKey == "*" || first.NodeKey == "fonttbl" || first.NodeKey == "colortbl"
                                || first.NodeKey == "stylesheet" || first.NodeKey == "info" || first.NodeKey == "pict"))
                                continue;
                            Walk(c);
                            break;
                        case Net.Sgoliver.NRtfTree.Core.RtfNodeType.Keyword:
                            if (c.NodeKey == "par" || c.NodeKey == "line" || c.NodeKey == "row") sb.Append('\n');
                            else if (c.NodeKey == "tab" || c.NodeKey == "cell") sb.Append('\t');
                            else if (c.NodeKey == "ansicpg") { try { enc = Encoding.GetEncoding(c.Parameter); } catch (ArgumentException) { } }
                            else if (c.NodeKey == "u") { sb.Append((char)(c.Parameter < 0 ? c.Parameter + 65536 : c.Parameter)); skip = 1; }
                            break;
                        case Net.Sgoliver.NRtfTree.Core.RtfNodeType.Control:
                            if (c.NodeKey == "'")
                            {
                                if (skip > 0) skip--;
                                else sb.Append(enc.GetString(new[] { (byte)c.Parameter }));
                            }
                            break;
                        case Net.Sgoliver.NRtfTree.Core.RtfNodeType.Text:
                            string t = c.NodeKey;
                            if (skip > 0 && t.Length > 0) { t = t.Substring(1); skip--; }
                            sb.Append(t);
                            break;
                    }
                }
            }
            Walk(tree.RootNode);
            return sb.ToString();
        }

        /// <summary>The XML parts of a zipped Office file whose names pass the test, in name order.</summary>
        public static List<XmlDocument> ZipXml(byte[] data, Func<string, bool> part)
        {
            var res = new List<XmlDocument>();
            using (var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
                foreach (ZipArchiveEntry e in zip.Entries.Where(e => part(e.FullName)).OrderBy(e => e.FullName))
                    using (Stream s = e.Open())
                    {
                        var x = new XmlDocument { XmlResolver = null };
                        x.Load(s);
                        res.Add(x);
                    }
            return res;
        }

        public static bool IsZip(byte[] d) { return d.Length > 4 && d[0] == 'P' && d[1] == 'K'; }
        public static bool IsOle(byte[] d) { return d.Length > 8 && d[0] == 0xD0 && d[1] == 0xCF && d[2] == 0x11 && d[3] == 0xE0; }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public class SectionPage
    {
        DXPaperKind _Kind = DXPaperKind.A4;
        public DXPaperKind PaperKind
        {
            get { return _Kind; }
            set { _Kind = value; Width = value == DXPaperKind.A4 ? 2480 : 2550; Height = value == DXPaperKind.A4 ? 3508 : 3300; }
        }
        public float Width { get; set; } = 2480;
        public float Height { get; set; } = 3508;
    }

    public class SectionMargins
    {
        public float Top { get; set; } = 300;
        public float Left { get; set; } = 300;
        public float Bottom { get; set; } = 300;
        public float Right { get; set; } = 300;
    }

    public class Section
    {
        public SectionPage Page { get; } = new SectionPage();
        public SectionMargins Margins { get; } = new SectionMargins();
    }

    public class DocumentImageSource
    {
        internal System.Drawing.Image Image;
        public static DocumentImageSource FromStream(Stream stream)
        {
            using (var img = System.Drawing.Image.FromStream(stream))
                return new DocumentImageSource { Image = new Bitmap(img) };
        }
    }

    public class DocumentImage
    {
        internal System.Drawing.Image Image;
        public SizeF OriginalSize { get; internal set; }
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;
    }

    public class DocumentImageCollection : List<DocumentImage>
    {
        public DocumentImage Append(DocumentImageSource source)
        {
            var i = new DocumentImage
            {
                Image = source.Image,
                OriginalSize = new SizeF(source.Image.Width * DevExpress.XtraPrinting.PdfText.DocUnitsPerInch / source.Image.HorizontalResolution,
                    source.Image.Height * DevExpress.XtraPrinting.PdfText.DocUnitsPerInch / source.Image.VerticalResolution),
            };
            Add(i);
            return i;
        }
    }

    public class Document
    {
        public List<Section> Sections { get; } = new List<Section> { new Section() };
        public DocumentImageCollection Images { get; } = new DocumentImageCollection();
        public string Text { get; internal set; } = "";
    }
}

namespace DevExpress.XtraRichEdit
{
    using DevExpress.XtraRichEdit.API.Native;

    public class RichEditDocumentServer : IDisposable
    {
        public Document Document { get; } = new Document();

        /// <summary>Reads RTF, DOCX or plain text (UTF-8, else Windows-1251).</summary>
        public void LoadDocument(byte[] data)
        {
            // Word 97-2003 binary files throw here, unlike DevExpress, which opens them.
            if (PdfText.IsOle(data))
                throw new NotSupportedException("Word 97-2003 binary documents are not read here");
            string text;
            if (PdfText.IsZip(data))
            {
                var sb = new StringBuilder();
                // Only the w:t text of each w:p in word/document.xml is read, one line per
                // paragraph. Headers, footers and all formatting, which DevExpress loads, are
                // lost, and each table cell's paragraph comes out as a separate line.
                foreach (XmlDocument x in PdfText.ZipXml(data, n => n == "word/document.xml"))
                    foreach (XmlNode p in x.GetElementsByTagName("w:p"))
                    {
                        foreach (XmlNode t in ((XmlElement)p).GetElementsByTagName("w:t"))
                            sb.Append(t.InnerText);
                        sb.Append('\n');
                    }
                text = sb.ToString();
            }
            else
            {
                string s;
                try { s = new UTF8Encoding(false, true).GetString(data); }
                catch (DecoderFallbackException) { s = Encoding.GetEncoding(1251).GetString(data); }
                text = s.TrimStart('\uFEFF').StartsWith("{\\rtf") ? PdfText.FromRtf(s) : s;
            }
            Document.Text = text;
        }

        public void ExportToPdf(Stream stream, PdfExportOptions options)
        {
            // Only the first section is printed, and its left margin serves for all four sides,
            // whereas DevExpress lays out every section with its own page size and margins.
            Section sec = Document.Sections[0];
            var images = Document.Images.Select(i => new KeyValuePair<System.Drawing.Image, SizeF>(i.Image,
                new SizeF(i.OriginalSize.Width * i.ScaleX, i.OriginalSize.Height * i.ScaleY))).ToList();
            PdfText.Export(stream, options, Document.Text, images, sec.Page.Width, sec.Page.Height, sec.Margins.Left);
        }

        /// <summary>
        /// Dispose is empty here, since nothing is held that needs releasing.
        /// </summary>
        public void Dispose() { }
    }
}

namespace DevExpress.Spreadsheet
{
    public class CellValue
    {
        internal CellValue(string text) { Text = text; }
        public string Text { get; }
        public bool IsEmpty { get { return string.IsNullOrEmpty(Text); } }
        public override string ToString() => Text;
    }

    public class Cell
    {
        public string Reference { get; internal set; }
        public CellValue Value { get; internal set; }
    }

    public class Worksheet
    {
        internal List<List<Cell>> Rows = new List<List<Cell>>();
        public string Name { get; internal set; }
        public IEnumerable<Cell> GetExistingCells() { return Rows.SelectMany(r => r); }
    }

    /// <summary>An XLSX workbook: the values of its sheets' cells.</summary>
    public class Workbook
    {
        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        public void LoadDocument(byte[] data)
        {
            // XLS workbooks throw here, unlike the DevExpress Workbook, which reads them.
            if (!PdfText.IsZip(data))
                throw new NotSupportedException("Only XLSX workbooks are read here");
            var shared = new List<string>();
            foreach (XmlDocument x in PdfText.ZipXml(data, n => n == "xl/sharedStrings.xml"))
                foreach (XmlNode si in x.GetElementsByTagName("si"))
                    shared.Add(si.InnerText);
            int n = 0;
            foreach (XmlDocument x in PdfText.ZipXml(data, f => f.StartsWith("xl/worksheets/sheet") && f.EndsWith(".xml")))
            {
                // Sheets are named Sheet1, Sheet2 and so on in the order of their part names, so
                // sheet10.xml comes before sheet2.xml. DevExpress instead uses the names and order
                // given in xl/workbook.xml.
                var sheet = new Worksheet { Name = "Sheet" + (++n) };
                foreach (XmlElement row in x.GetElementsByTagName("row"))
                {
                    var cells = new List<Cell>();
                    foreach (XmlElement c in row.GetElementsByTagName("c"))
                    {
                        // The cached value in v is taken as the cell's text. Without a v, the
                        // cell's whole inner text is used, so a formula with no cached result
                        // yields its formula text where DevExpress would calculate it.
                        string v = c.GetElementsByTagName("v").Count > 0 ? c.GetElementsByTagName("v")[0].InnerText : c.InnerText;
                        if (c.GetAttribute("t") == "s" && int.TryParse(v, out int idx) && idx < shared.Count)
                            v = shared[idx];
                        cells.Add(new Cell { Reference = c.GetAttribute("r"), Value = new CellValue(v) });
                    }
                    sheet.Rows.Add(cells);
                }
                Worksheets.Add(sheet);
            }
        }

        /// <summary>Each sheet's rows as lines of tab-separated values.</summary>
        public void ExportToPdf(Stream stream, PdfExportOptions options)
        {
            var sb = new StringBuilder();
            foreach (Worksheet s in Worksheets)
            {
                sb.Append(s.Name).Append('\n');
                foreach (var r in s.Rows)
                    sb.Append(string.Join("\t", r.Select(c => c.Value.Text))).Append('\n');
            }
            // Prints plain tab-separated lines under each sheet's name on A4 with one-inch
            // margins, not the gridded pages DevExpress prints.
            PdfText.Export(stream, options, sb.ToString(), null, 2480, 3508, 300);
        }
    }
}
