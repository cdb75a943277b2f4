// Stand-in for DevExpress.Pdf (PdfDocumentProcessor, PdfGraphics, PdfPage): the members the
// program calls, handing the PDF work on to PDFsharp. PdfGraphics records what is drawn and
// plays it onto a PDFsharp page; pages are turned into bitmaps by poppler's pdftoppm.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DevExpress.Pdf
{
    public enum PdfPaperSize { Letter, A4 }

    public enum PdfJpegImageQuality { Lowest, Low, Medium, High, Highest }

    public class PdfRectangle
    {
        public PdfRectangle(double left, double bottom, double right, double top)
        {
            Left = left; Bottom = bottom; Right = right; Top = top;
        }

        public double Left { get; }
        public double Bottom { get; }
        public double Right { get; }
        public double Top { get; }
        public double Width { get { return Right - Left; } }
        public double Height { get { return Top - Bottom; } }
    }

    public class PdfPage
    {
        internal PdfPage(PdfSharp.Pdf.PdfPage page) { Inner = page; }

        internal PdfSharp.Pdf.PdfPage Inner { get; }

        public PdfRectangle MediaBox
        {
            get { var b = Inner.MediaBox; return new PdfRectangle(b.X1, b.Y1, b.X2, b.Y2); }
        }

        public PdfRectangle CropBox
        {
            get { var b = Inner.CropBox; return b.IsZero ? MediaBox : new PdfRectangle(b.X1, b.Y1, b.X2, b.Y2); }
        }

        public int Rotate { get { return Inner.Rotate; } }
    }

    public class PdfDocument
    {
        internal PdfDocument(PdfSharp.Pdf.PdfDocument doc) { Inner = doc; }

        internal PdfSharp.Pdf.PdfDocument Inner { get; }

        public IList<PdfPage> Pages
        {
            get
            {
                var res = new List<PdfPage>();
                foreach (PdfSharp.Pdf.PdfPage p in Inner.Pages)
                    res.Add(new PdfPage(p));
                return res;
            }
        }
    }

    public class PdfDocumentProcessor : IDisposable
    {
        PdfDocument _Doc;

        public PdfDocument Document { get { return _Doc; } }

        public void CreateEmptyDocument()
        {
            _Doc = new PdfDocument(new PdfSharp.Pdf.PdfDocument());
        }

        public void LoadDocument(Stream stream)
        {
            _Doc = new PdfDocument(PdfReader.Open(stream, PdfDocumentOpenMode.Modify));
        }

        public void SaveDocument(Stream stream)
        {
            _Doc.Inner.Save(stream, false);
        }

        public PdfGraphics CreateGraphics() { return new PdfGraphics(); }

        public void RenderNewPage(PdfPaperSize size, PdfGraphics graphics)
        {
            if (size == PdfPaperSize.A4)
                RenderNewPage(new PdfRectangle(0, 0, 595, 842), graphics);
            else
                RenderNewPage(new PdfRectangle(0, 0, 612, 792), graphics);
        }

        /// <summary>Adds a page of that size with what the graphics drew, in points (72 dpi).</summary>
        public void RenderNewPage(PdfRectangle mediaBox, PdfGraphics graphics)
        {
            if (_Doc == null)
                CreateEmptyDocument();
            var page = _Doc.Inner.AddPage();
            page.Width = XUnit.FromPoint(mediaBox.Width);
            page.Height = XUnit.FromPoint(mediaBox.Height);
            using (XGraphics xg = XGraphics.FromPdfPage(page))
                graphics.Play(xg, 1.0);
        }

        /// <summary>
        /// The page as a bitmap whose longer edge is largestEdgeLength pixels (drawn by pdftoppm).
        /// </summary>
        public Bitmap CreateBitmap(int pageNumber, int largestEdgeLength)
        {
            string dir = Path.Combine(Path.GetTempPath(), "pdfbmp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string pdf = Path.Combine(dir, "doc.pdf");
                using (var fs = File.Create(pdf))
                    SaveDocument(fs);
                // Each call saves the whole document to a temporary folder and runs poppler's
                // pdftoppm, which must be found on the PATH. If it is missing, Process.Start
                // throws; if it fails, an InvalidOperationException carries pdftoppm's error text.
                // DevExpress draws the page itself, with no outside program.
                var psi = new ProcessStartInfo("pdftoppm", $"-png -f {pageNumber} -l {pageNumber} -scale-to {largestEdgeLength} -singlefile doc.pdf page")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                };
                using (Process p = Process.Start(psi))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new InvalidOperationException("pdftoppm: " + err);
                }
                using (var img = new Bitmap(Path.Combine(dir, "page.png")))
                    return new Bitmap(img);
            }
            finally
            {
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// Does nothing in this stub, so the processor keeps its document; DevExpress's processor
        /// frees its resources when disposed.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Records text, lines and pictures; drawn onto a page by RenderNewPage or AddToPageForeground.</summary>
    public class PdfGraphics : IDisposable
    {
        readonly List<Action<XGraphics, double>> _Ops = new List<Action<XGraphics, double>>();

        static PdfGraphics() { FontFiles.Install(); }

        internal static void EnsureFonts() { FontFiles.Install(); }

        /// <summary>
        /// Stored but never read in this stub, so DrawImage always keeps pictures as PNG; in
        /// DevExpress, setting this to true makes images go into the PDF as JPEG.
        /// </summary>
        public bool ConvertImagesToJpeg { get; set; }

        public void DrawString(string text, Font font, Brush brush, RectangleF rect)
        {
            Color c = (brush as SolidBrush)?.Color ?? Color.Black;
            _Ops.Add((g, k) =>
            {
                XFont xf = ToXFont(font, k);
                double lineH = xf.GetHeight();
                double y = rect.Y * k;
                foreach (string para in text.Replace("\r", "").Split('\n'))
                {
                    foreach (string line in Wrap(g, xf, para, rect.Width * k))
                    {
                        if (y + lineH > (rect.Y + rect.Height) * k + 0.01)
                            return;
                        g.DrawString(line, xf, new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)), new XRect(rect.X * k, y, rect.Width * k, lineH), XStringFormats.TopLeft);
                        y += lineH;
                    }
                }
            });
        }

        public void DrawString(string text, Font font, Brush brush, PointF point)
        {
            Color c = (brush as SolidBrush)?.Color ?? Color.Black;
            _Ops.Add((g, k) => g.DrawString(text, ToXFont(font, k), new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)), point.X * k, point.Y * k, XStringFormats.TopLeft));
        }

        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            Color c = pen.Color;
            float w = pen.Width;
            _Ops.Add((g, k) => g.DrawLine(new XPen(XColor.FromArgb(c.A, c.R, c.G, c.B), w * k), x1 * k, y1 * k, x2 * k, y2 * k));
        }

        public void FillRectangle(Brush brush, RectangleF rect)
        {
            Color c = (brush as SolidBrush)?.Color ?? Color.Black;
            _Ops.Add((g, k) => g.DrawRectangle(new XSolidBrush(XColor.FromArgb(c.A, c.R, c.G, c.B)), rect.X * k, rect.Y * k, rect.Width * k, rect.Height * k));
        }

        public void DrawImage(System.Drawing.Image image, RectangleF rect)
        {
            byte[] png;
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            _Ops.Add((g, k) =>
            {
                using (var ms = new MemoryStream(png))
                using (XImage xi = XImage.FromStream(ms))
                    g.DrawImage(xi, rect.X * k, rect.Y * k, rect.Width * k, rect.Height * k);
            });
        }

        public void RotateTransform(float angle) { _Ops.Add((g, k) => g.RotateTransform(angle)); }

        public void TranslateTransform(float dx, float dy) { _Ops.Add((g, k) => g.TranslateTransform(dx * k, dy * k)); }

        /// <summary>Draws over the page's content, in units of dpiX/dpiY.</summary>
        public void AddToPageForeground(PdfPage page, float dpiX, float dpiY)
        {
            // dpiY is ignored here and both axes are scaled by 72/dpiX. With dpiX 96 and dpiY 72,
            // a y of 96 lands at 72 points rather than 96. DevExpress scales vertical values by
            // dpiY.
            using (XGraphics xg = XGraphics.FromPdfPage(page.Inner, XGraphicsPdfPageOptions.Append))
                Play(xg, 72.0 / dpiX);
        }

        internal void Play(XGraphics g, double k)
        {
            foreach (var op in _Ops)
                op(g, k);
        }

        static XFont ToXFont(Font font, double k)
        {
            var style = (font.Bold ? XFontStyleEx.Bold : 0) | (font.Italic ? XFontStyleEx.Italic : 0) | (font.Underline ? XFontStyleEx.Underline : 0);
            double size = font.SizeInPoints * (font.Unit == GraphicsUnit.Point ? 1 : k);
            return new XFont(font.Name, size, style, new XPdfFontOptions(PdfFontEncoding.Unicode));
        }

        static IEnumerable<string> Wrap(XGraphics g, XFont font, string text, double width)
        {
            string line = "";
            foreach (string w in text.Split(' '))
            {
                string next = line.Length == 0 ? w : line + " " + w;
                if (line.Length > 0 && g.MeasureString(next, font).Width > width)
                {
                    yield return line;
                    line = w;
                }
                else
                    line = next;
            }
            yield return line;
        }

        public void Dispose() { }
    }

    /// <summary>Gives PDFsharp the machine's TrueType fonts (DejaVu for any family it lacks).</summary>
    static class FontFiles
    {
        static bool _Done;

        public static void Install()
        {
            lock (typeof(FontFiles))
            {
                if (_Done)
                    return;
                _Done = true;
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new Resolver();
            }
        }

        class Resolver : IFontResolver
        {
            static readonly string[] Dirs = { "/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/truetype", "/usr/share/fonts", "C:\\Windows\\Fonts" };

            public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            {
                bool serif = familyName.IndexOf("Serif", StringComparison.OrdinalIgnoreCase) >= 0 || familyName.IndexOf("Times", StringComparison.OrdinalIgnoreCase) >= 0;
                // Every family is mapped to DejaVu Sans or DejaVu Serif, chosen only by "Serif" or
                // "Times" in its name, so a font such as Arial is drawn as DejaVu Sans even if the
                // machine has it. If no DejaVu file is found, GetFont uses the first .ttf it
                // finds. DevExpress draws with the named font when the system has it.
                string face = (serif ? "DejaVuSerif" : "DejaVuSans") + (bold && italic ? (serif ? "-BoldItalic" : "-BoldOblique") : bold ? "-Bold" : italic ? (serif ? "-Italic" : "-Oblique") : "");
                return new FontResolverInfo(face);
            }

            public byte[] GetFont(string faceName)
            {
                foreach (string d in Dirs)
                {
                    if (!Directory.Exists(d))
                        continue;
                    foreach (string f in Directory.GetFiles(d, faceName + ".ttf", SearchOption.AllDirectories))
                        return File.ReadAllBytes(f);
                }
                foreach (string d in Dirs)
                    if (Directory.Exists(d))
                        foreach (string f in Directory.GetFiles(d, "*.ttf", SearchOption.AllDirectories))
                            return File.ReadAllBytes(f);
                throw new FileNotFoundException("No TrueType font for " + faceName);
            }
        }
    }
}
