using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using MELVILIA.Report.Control;
using MELVILIA.Report.Info;
using SkiaSharp;

namespace MELVILIA.Report
{
    /// <summary>
    /// What a page is drawn with; places and sizes are in inches on the page, line widths in points.
    /// </summary>
    internal interface IPagePainter
    {
        void Fill(RectangleF r, Color color);
        void Line(float x1, float y1, float x2, float y2, float widthPt);
        void Text(string text, RectangleF r, Font font, StringFormat format, bool vertical);
        void Image(Image img, RectangleF r);
    }

    /// <summary>Draws on a System.Drawing Graphics at the given pixels per inch.</summary>
    internal class GdiPainter : IPagePainter
    {
        readonly Graphics _G;
        readonly float _Scale, _Dx, _Dy;

        public GdiPainter(Graphics g, float pixelsPerInch, float dxPixels, float dyPixels)
        {
            _G = g;
            _Scale = pixelsPerInch;
            _Dx = dxPixels;
            _Dy = dyPixels;
            _G.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        }

        RectangleF Px(RectangleF r) { return new RectangleF(r.X * _Scale + _Dx, r.Y * _Scale + _Dy, r.Width * _Scale, r.Height * _Scale); }

        public void Fill(RectangleF r, Color color)
        {
            using (var b = new SolidBrush(color))
                _G.FillRectangle(b, Px(r));
        }

        public void Line(float x1, float y1, float x2, float y2, float widthPt)
        {
            using (var pen = new Pen(Color.Black, Math.Max(1f, widthPt * _Scale / 72f)))
                _G.DrawLine(pen, x1 * _Scale + _Dx, y1 * _Scale + _Dy, x2 * _Scale + _Dx, y2 * _Scale + _Dy);
        }

        public void Text(string text, RectangleF r, Font font, StringFormat format, bool vertical)
        {
            // The font is in points: at the page's scale one point is scale/72 pixels.
            using (var f = new Font(font.FontFamily, font.SizeInPoints * _Scale / 72f, font.Style, GraphicsUnit.Pixel))
            using (var sf = (StringFormat)format.Clone())
            {
                if (vertical)
                    sf.FormatFlags |= StringFormatFlags.DirectionVertical;
                _G.DrawString(text, f, Brushes.Black, Px(r), sf);
            }
        }

        public void Image(Image img, RectangleF r) { _G.DrawImage(img, Px(r)); }
    }

    /// <summary>Draws on a PDF page of SkiaSharp at 72 points per inch; text wraps at word bounds.</summary>
    internal class SkiaPainter : IPagePainter
    {
        const float Pt = 72f;
        readonly SKCanvas _C;

        public SkiaPainter(SKCanvas canvas) { _C = canvas; }

        static SKRect Rect(RectangleF r) { return SKRect.Create(r.X * Pt, r.Y * Pt, r.Width * Pt, r.Height * Pt); }

        public void Fill(RectangleF r, Color color)
        {
            using (var p = new SKPaint { Color = new SKColor(color.R, color.G, color.B, color.A), Style = SKPaintStyle.Fill })
                _C.DrawRect(Rect(r), p);
        }

        public void Line(float x1, float y1, float x2, float y2, float widthPt)
        {
            using (var p = new SKPaint { Color = SKColors.Black, StrokeWidth = widthPt, Style = SKPaintStyle.Stroke, IsAntialias = true })
                _C.DrawLine(x1 * Pt, y1 * Pt, x2 * Pt, y2 * Pt, p);
        }

        public void Text(string text, RectangleF r, Font font, StringFormat format, bool vertical)
        {
            using (var p = new SKPaint { Typeface = SkiaSharpFonts.Typeface(font), TextSize = font.SizeInPoints, Color = SKColors.Black, IsAntialias = true })
            {
                SKRect box = Rect(r);
                if (vertical)
                {
                    // Written bottom to top: the box turned a quarter to the left.
                    _C.Save();
                    _C.Translate(box.Left, box.Bottom);
                    _C.RotateDegrees(-90);
                    box = SKRect.Create(0, 0, box.Height, box.Width);
                }
                List<string> lines = Wrap(text, p, box.Width, (format.FormatFlags & StringFormatFlags.NoWrap) == 0);
                float lh = p.FontSpacing, h = lh * lines.Count;
                float y = format.LineAlignment == StringAlignment.Near ? box.Top
                    : format.LineAlignment == StringAlignment.Far ? box.Bottom - h : box.Top + (box.Height - h) / 2;
                foreach (string line in lines)
                {
                    float w = p.MeasureText(line);
                    float x = format.Alignment == StringAlignment.Near ? box.Left
                        : format.Alignment == StringAlignment.Far ? box.Right - w : box.Left + (box.Width - w) / 2;
                    _C.DrawText(line, x, y - p.FontMetrics.Ascent, p);
                    y += lh;
                }
                if (vertical)
                    _C.Restore();
            }
        }

        static List<string> Wrap(string text, SKPaint p, float width, bool wrap)
        {
            var res = new List<string>();
            foreach (string para in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (!wrap)
                {
                    res.Add(para);
                    continue;
                }
                string line = string.Empty;
                foreach (string word in para.Split(' '))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && p.MeasureText(next) > width)
                    {
                        res.Add(line);
                        line = word;
                    }
                    else
                        line = next;
                }
                res.Add(line);
            }
            return res;
        }

        public void Image(Image img, RectangleF r)
        {
            using (var ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                using (SKBitmap bmp = SKBitmap.Decode(ms))
                    _C.DrawBitmap(bmp, Rect(r));
            }
        }
    }

    /// <summary>SkiaSharp typefaces of the fonts the printed pages use, found once by family and style.</summary>
    public static class SkiaSharpFonts
    {
        static readonly Dictionary<string, SKTypeface> _Faces = new Dictionary<string, SKTypeface>();

        /// <summary>Finds the typefaces of every cell font on the pages from page_start to page_end (from 1).</summary>
        public static void RegisterFontWithCustomName(PageViewCollWrapper pages, int page_start, int page_end)
        {
            for (int p = page_start; p <= page_end && p - 1 < pages.Count; p++)
            {
                PageView pv = pages[p - 1];
                foreach (int i in pv.PageRows())
                    foreach (ReportCell c in pv.Report.DataRow[i].RowTemplate.Cells)
                        Typeface(c.Font);
            }
        }

        internal static SKTypeface Typeface(Font font)
        {
            string key = font.FontFamily.Name + "|" + (int)font.Style;
            SKTypeface tf;
            lock (_Faces)
            {
                if (!_Faces.TryGetValue(key, out tf))
                {
                    var style = new SKFontStyle((font.Style & FontStyle.Bold) != 0 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                        SKFontStyleWidth.Normal, (font.Style & FontStyle.Italic) != 0 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                    _Faces[key] = tf = SKTypeface.FromFamilyName(font.FontFamily.Name, style) ?? SKTypeface.Default;
                }
            }
            return tf;
        }
    }

    /// <summary>Drawing of report pages: their size on the screen, cell values, stamps and the PDF parts.</summary>
    public static class ReportDraw
    {
        /// <summary>Whether the form is a tax invoice (set by the program): its signers' pictures go on the first page.</summary>
        public static Func<string, bool> NaklFunctionCheck;

        /// <summary>Size in pixels of a page at the report's zoom.</summary>
        public static Size NewPageSize(Report report, int dpi, int page)
        {
            List<SizeF> sizes = report.Shema.PageSize;
            SizeF ps = page - 1 < sizes.Count ? sizes[page - 1] : report.Shema.DefPageSize;
            float k = dpi * report.RepZoom;
            return new Size((int)Math.Ceiling(ps.Width * k), (int)Math.Ceiling(ps.Height * k));
        }

        /// <summary>
        /// The text of a field's cell as printed: numbers formatted by the cell (digits, thousands,
        /// negative in parentheses) or written out in words, check boxes as their mark, an empty value
        /// as the null text; a split cell shows its one character.
        /// </summary>
        internal static string GetCellText(ReportView view, ReportDBCell cell, ReportDataRow row)
        {
            Report report = view.Report;
            if (view.ViewAsBlank)
            {
                var args = new ReportDrawCellArgs { Cell = cell, Row = row, Value = cell.FieldName };
                view._DrawBlankValueEventHandler?.Invoke(view, args);
                return args.Value;
            }
            string value, pict;
            int mul;
            FieldInfo fi = report.Document.GetTableFieldAllInfo(cell.Table, cell.Table == "MAIN" ? 0 : row.TableRowIndex, cell.FieldName, cell.IsSummary, out value, out pict, out mul);
            string kind = (fi.FieldType ?? string.Empty).ToUpperInvariant();
            if (fi.IsCheckBoxType == true)
                value = value == "1" || value == "True" ? (string.IsNullOrEmpty(fi.ChkPrint) ? "X" : fi.ChkPrint) : string.Empty;
            else if (kind == "FLOAT" || (kind == "VBDICTIONARY" && fi.DicType == "FLOAT"))
                value = ReportView.GetFloatFormatedValue(view.GetNullFormatedValue(cell.Table, cell.FieldName), report.UmDigit, report.includeFloatSep,
                    cell, value, mul, report.CurrentDecimalSeparator, report.FloatSep, fi.ZeroNotNull);
            else if (string.IsNullOrEmpty(value))
                value = kind == "STRING" || kind == "VBDICTIONARY" || kind == "DATE" ? string.Empty : view.GetNullFormatedValue(cell.Table, cell.FieldName);
            if (cell.IsNumStr && !string.IsNullOrEmpty(value))
            {
                double d;
                string plain = value.Replace(report.FloatSep, string.Empty).Replace("(", "-").Replace(")", string.Empty);
                if (double.TryParse(plain, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                    value = UkrCurrency.Str(d, !cell.IsNumStrWithOutCurr, cell.Digits >= 0 ? cell.Digits : report.UmDigit, report.UserShortCurrencyFormat, "ua");
            }
            if (cell.SplitToCells > 0)
                value = value != null && cell.SplitToCells <= value.Length ? value.Substring(cell.SplitToCells - 1, 1) : string.Empty;
            return value;
        }

        /// <summary>
        /// The status stamp at the top right of the first page, and the signers' pictures at the
        /// bottom of the last page (of the first page for a tax invoice).
        /// </summary>
        internal static void DrawStamps(IPagePainter p, Report report, int page)
        {
            SizeF ps = report.Shema.PageSize[page - 1];
            ReportMargin m = report.Shema.Margin;
            int first = report.PageFlagsEnabled ? 2 : 1;
            if (report.PrintImageStamp && report.StatusStamp != null && page == first)
            {
                Image st = report.StatusStamp;
                float w = st.Width / Math.Max(1f, st.HorizontalResolution), h = st.Height / Math.Max(1f, st.VerticalResolution);
                p.Image(st, new RectangleF(ps.Width - m.Right - w, m.Top, w, h));
            }
            bool nakl = NaklFunctionCheck != null && NaklFunctionCheck(report.DocCharCode);
            if (!report.PrintSignImages || report.SignerImages == null || page != (nakl ? first : report.AllPageCount))
                return;
            float x = m.Left, size = 1.2f;
            foreach (KeyValuePair<StampKind, List<Image>> kv in report.SignerImages)
                foreach (Image img in kv.Value)
                {
                    float h = size * img.Height / Math.Max(1, img.Width);
                    p.Image(img, new RectangleF(x, ps.Height - m.Bottom - h, size, h));
                    x += size + 0.1f;
                }
        }

        /// <summary>Opens a page after the report's last one with the lines of the added section (left open for the caller to end).</summary>
        public static void PdfMakeAddSection(SKDocument doc, ReportAddInfo addInfo)
        {
            SKCanvas c = doc.BeginPage(8.27f * 72, 11.69f * 72);
            var p = new SkiaPainter(c);
            float y = 0.6f;
            using (var title = new Font("Arial", 11, FontStyle.Bold))
            using (var font = new Font("Arial", 9))
            {
                var sf = new StringFormat { LineAlignment = StringAlignment.Near };
                if (!string.IsNullOrEmpty(addInfo.Title))
                {
                    p.Text(addInfo.Title, new RectangleF(0.6f, y, 7f, 0.3f), title, sf, false);
                    y += 0.35f;
                }
                foreach (string line in addInfo.Lines)
                {
                    p.Text(line, new RectangleF(0.6f, y, 7f, 0.2f), font, sf, false);
                    y += 0.2f;
                }
            }
        }

        /// <summary>Finishes the PDF (written to its stream) and lets go of it.</summary>
        public static void DisposePdfDoc(ref SKDocument doc, ref SKCanvas canvas)
        {
            canvas = null;
            if (doc == null)
                return;
            doc.Close();
            doc.Dispose();
            doc = null;
        }

        /// <summary>Paints the row buttons (inches) over with the page's colour.</summary>
        public static void ClearExtensionObject(Image image, int dpi, List<RectangleF> objects, Color background)
        {
            if (image == null)
                return;
            using (Graphics g = Graphics.FromImage(image))
            {
                var p = new GdiPainter(g, dpi, 0, 0);
                foreach (RectangleF r in objects)
                    p.Fill(r, background);
            }
        }
    }
}
