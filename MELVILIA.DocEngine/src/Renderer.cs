/*
 * Fills a template with the provider's data and lays it out as lists of drawing operations (text,
 * boxes, pictures) per page, in device units of the template's resolution, then draws those pages
 * into a PDF or into bitmaps. LoadTemplate must run first; Render lays out the body and then
 * overlays headers and footers on every page; Draw runs after Render. During layout, the methods
 * share the current page (_Page) and the next free y on it (_Y). Paragraphs and table rows are
 * built at y 0 and then shifted into place. Page numbers and counts are filled in only when
 * drawing, once the number of pages is known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using DevExpress.Pdf;

namespace MELVILIA.DocEngine
{
    /// <summary>
    /// Fills a template with the provider's data and lays it out on pages: paragraphs are
    /// wrapped by the TextFormatter, tables repeat their data rows, headers and footers go on
    /// every page; then draws the pages into a PDF (PDFFile) or into bitmaps (RenderedBitmaps).
    /// Layout is in device units of the template's resolution.
    /// </summary>
    public class Renderer : IDisposable
    {
        /// <summary>
        /// Used when LoadTemplate gets a resolution of zero or less.
        /// </summary>
        const int DefaultResolution = 96;
        /// <summary>
        /// Gap in device units between a cell's edges and its content, on all four sides.
        /// </summary>
        const float CellPad = 3f;

        /// <summary>
        /// Box of one drawing operation; Y is relative to its paragraph or row until placed, then
        /// relative to the page.
        /// </summary>
        abstract class Op { public float X, Y, W, H; }
        /// <summary>
        /// When PageNumber or PageCount is set, DrawPage prints the page's number or the page total
        /// instead of Text.
        /// </summary>
        class TextOp : Op { public string Text; public Style Style; public bool PageNumber, PageCount; }
        /// <summary>
        /// Outline of a box; a width of 0 only reserves height and is never drawn, and a height of
        /// -1 marks a cell border until FormatRow knows the row height.
        /// </summary>
        class LineOp : Op { }
        class ImageOp : Op { public Bitmap Bitmap; }
        class Page { public List<Op> Ops = new List<Op>(); }

        Template _Tmpl;
        FormattedValuesProviderBase _Provider;
        int _Res;
        /// <summary>
        /// Measuring surface on a 1x1 bitmap at _Res, used for font metrics; Dispose releases it.
        /// </summary>
        Graphics _Gfx;
        readonly List<Page> _Pages = new List<Page>();
        Page _Page;
        /// <summary>
        /// _Y is the next free y on _Page; _Left to _Right and _Top to _Bottom are the printable
        /// area inside the margins.
        /// </summary>
        float _Y, _Top, _Bottom, _Left, _Right;

        public bool GoalIsPDF { get; set; }
        public bool ForPrint { get; set; }
        public bool ReadOnly { get; set; }
        public bool DisposeBitmaps { get; set; } = true;

        public byte[] PDFFile { get; private set; }
        public Bitmap[] RenderedBitmaps { get; private set; }
        public int PageCount { get { return _Pages.Count; } }

        /// <summary>Reads the RTF template; resolution -1 takes 96 dpi.</summary>
        public void LoadTemplate(FormattedValuesProviderBase provider, TextReader reader, int resolution)
        {
            _Provider = provider;
            _Res = resolution > 0 ? resolution : DefaultResolution;
            // The provider is kept for every later lookup of field values during Render.
            _Tmpl = Template.GetInstance(reader, provider, _Res);
            var bmp = new Bitmap(1, 1);
            bmp.SetResolution(_Res, _Res);
            _Gfx = Graphics.FromImage(bmp);
        }

        public void Render()
        {
            // Clearing the pages lets Render run again on the same template.
            _Pages.Clear();
            Shifts m = _Tmpl.PageMargins;
            _Left = m[BorderSide.Left];
            // Right and bottom edges are paper size minus margin; for example, a width of 794 with
            // a right margin of 76 gives 718.
            _Right = _Tmpl.PaperWidth - m[BorderSide.Right];
            _Top = m[BorderSide.Top];
            _Bottom = _Tmpl.PaperHeight - m[BorderSide.Bottom];
            // A page must exist before layout, because every placement adds to _Page.
            NewPage();
            LayoutBlocks(_Tmpl.Root, _Provider);

            // Signer pictures that no IMAGEFIELDn takes follow the body at their natural size.
            if (_Provider.PrintSignImages)
                foreach (ReportSignerItem s in _Provider.GetUnboundSignerImages())
                    if (s.ImageData != null)
                        PlaceImage(FormattedValuesProviderBase.LoadBitmap(s.ImageData), 0, 0);
            object tmp;
            // The description is printed as plain text only when no field named exactly SIGNERINFO
            // (compared ignoring case) has taken it.
            if (!string.IsNullOrEmpty(_Provider.SignsDescription) && !_Provider.TryGetTempValue("SIGNERINFO", out tmp))
                PlaceText(_Provider.SignsDescription, new Style());
            if (_Provider.PrintStatusStamps)
            {
                Bitmap stamp = _Provider.GetStatusStamp();
                // The stamp goes at the top right of the page that is current after layout, which
                // is the last one. Its pixel size is used as device units.
                if (stamp != null)
                    _Page.Ops.Add(new ImageOp { Bitmap = stamp, X = _Right - stamp.Width, Y = _Top, W = stamp.Width, H = stamp.Height });
            }

            // Headers and footers are added once every page exists, so each page gets them. They
            // sit inside the margins, a third of the way in; for example, a top margin of 72 puts
            // the header at y 24. They take no part in page breaking.
            foreach (Page p in _Pages)
            {
                _Page = p;
                foreach (Header h in _Tmpl.Headers)
                    Overlay(h, m[BorderSide.Top] / 3f);
                foreach (Footer f in _Tmpl.Footers)
                    Overlay(f, _Bottom + m[BorderSide.Bottom] / 3f);
            }
        }

        /// <summary>
        /// Sets PDFFile when GoalIsPDF is true, otherwise RenderedBitmaps.
        /// </summary>
        public void Draw()
        {
            if (GoalIsPDF)
                DrawPdf();
            else
                DrawBitmaps();
        }

        void NewPage()
        {
            _Page = new Page();
            _Pages.Add(_Page);
            _Y = _Top;
        }

        /// <summary>
        /// Only tables and paragraphs produce output; other items are walked into for their
        /// children, and items without children add nothing.
        /// </summary>
        void LayoutBlocks(ContentItem parent, FormattedValuesProviderBase provider)
        {
            if (parent.ChildItems == null)
                return;
            foreach (ContentItem item in parent.ChildItems)
            {
                if (item.Type == ContentItemType.Table)
                    LayoutTable((Table)item, provider);
                else if (item.Type == ContentItemType.Paragraph)
                    Place(FormatParagraph(item, provider, _Left, _Right));
                else
                    LayoutBlocks(item, provider);
            }
        }

        /// <summary>Puts laid-out ops (from y 0) below the last, breaking pages between lines.</summary>
        void Place(List<Op> ops)
        {
            // Ops are sorted by y so that the page-break test meets them from top to bottom.
            ops.Sort((a, b) => a.Y.CompareTo(b.Y));
            float shift = _Y;
            float bottom = _Y;
            foreach (Op op in ops)
            {
                // An op that overflows the bottom starts a new page, unless it already stands at
                // the top; that exception keeps an op taller than a page from breaking forever.
                // For example, with _Y 1000, _Bottom 1050 and an op at Y 40 with H 20, 1060 > 1050
                // breaks the page. The shift then puts that op at _Top, and later ops keep their
                // offsets from it.
                if (op.Y + shift + op.H > _Bottom && op.Y + shift > _Top)
                {
                    NewPage();
                    shift = _Top - op.Y;
                    bottom = _Top;
                }
                op.Y += shift;
                _Page.Ops.Add(op);
                bottom = Math.Max(bottom, op.Y + op.H);
            }
            // The next item starts below the lowest op placed, not below the last one.
            _Y = bottom;
        }

        void PlaceText(string text, Style style)
        {
            // Free text is wrapped in a one-item paragraph so that it goes through the same
            // formatting as template text.
            var para = new ContentItem(ContentItemType.Paragraph) { ChildItems = new List<ContentItem>(), Style = style };
            para.ChildItems.Add(new TextItem(para) { Style = style, Contents = TextFormatter.SplitContent(text) });
            Place(FormatParagraph(para, _Provider, _Left, _Right));
        }

        void PlaceImage(Bitmap bmp, int w, int h)
        {
            // Pixels are converted from the bitmap's own dpi to _Res, and Math.Max guards against
            // a dpi of 0. For example, 300 px at 300 dpi with _Res 96 gives 96 units.
            float width = w > 0 ? w : bmp.Width * _Res / Math.Max(1f, bmp.HorizontalResolution);
            float height = h > 0 ? h : bmp.Height * _Res / Math.Max(1f, bmp.VerticalResolution);
            Place(new List<Op> { new ImageOp { Bitmap = bmp, X = _Left, Y = 0, W = width, H = height } });
        }

        /// <summary>Header or footer drawn at y on the current page.</summary>
        void Overlay(ContentItem box, float y)
        {
            // Paragraphs are stacked downward from y and go straight onto the current page; items
            // that are not paragraphs are skipped.
            foreach (ContentItem item in box.ChildItems)
            {
                if (item.Type != ContentItemType.Paragraph)
                    continue;
                List<Op> ops = FormatParagraph(item, _Provider, _Left, _Right);
                float h = 0;
                foreach (Op op in ops)
                {
                    op.Y += y;
                    // h is measured from the paragraph's top to its lowest op bottom.
                    h = Math.Max(h, op.Y + op.H - y);
                    _Page.Ops.Add(op);
                }
                y += h;
            }
        }

        /// <summary>Fills and wraps a paragraph between x0 and x1; ops start at y 0.</summary>
        List<Op> FormatParagraph(ContentItem para, FormattedValuesProviderBase provider, float x0, float x1)
        {
            var ops = new List<Op>();
            var fmt = new TextFormatter(_Res) { Gfx = _Gfx, MaxX = x1, RowLeft = x0 };
            float y = 0;
            var pageFields = new Dictionary<FormattedItem, TextItem>();

            // Formats the text gathered so far, starting at the current y. Each word becomes a
            // TextOp, and y moves below the lowest word. Clearing the formatter afterwards lets a
            // picture start below the text.
            void Flush()
            {
                if (fmt.Items == null)
                    return;
                fmt.Format(x0, y);
                foreach (FormattedItem fi in fmt.Items)
                {
                    // An item keeps its own style unless the provider changed it for this value.
                    Style st = fi.Style ?? fi.Source.Style;
                    TextItem src = fi.Source as TextItem;
                    foreach (Word w in fi.Contents)
                    {
                        if (w.String == null)
                            continue;
                        ops.Add(new TextOp
                        {
                            Text = w.String, Style = st, X = w.PosX, Y = w.PosY, W = w.Width, H = w.Height,
                            PageNumber = src != null && src.IsPageNumberField, PageCount = src != null && src.IsPageCountField,
                        });
                        y = Math.Max(y, w.PosY + w.Height);
                    }
                }
                fmt.Clear();
            }

            foreach (ContentItem child in para.ChildItems)
            {
                // A picture bound to a field becomes a barcode; otherwise it is a template bitmap.
                // With neither, it is skipped.
                if (child is Image img)
                {
                    Bitmap bmp = img.PropSource != null ? Barcode(img, provider) : img.BitmapIndex >= 0 ? _Tmpl.GetBitmap(img.BitmapIndex) : null;
                    if (bmp == null)
                        continue;
                    // Text gathered before the picture is laid out first, so the picture goes
                    // below it.
                    Flush();
                    float w = img.Width > 0 ? img.Width : bmp.Width, h = img.Height > 0 ? img.Height : bmp.Height;
                    // The width is cut to the column while the height stays as given, so a wide
                    // picture is not scaled in proportion.
                    ops.Add(new ImageOp { Bitmap = bmp, X = x0, Y = y, W = Math.Min(w, x1 - x0), H = h });
                    y += h;
                    continue;
                }
                TextItem ti = child as TextItem;
                if (ti == null)
                    continue;
                Style style = ti.Style;
                List<Word> words;
                if (ti.IsDataField && !ti.IsPageNumberField && !ti.IsPageCountField)
                {
                    object temp;
                    string value;
                    // Signer fields come from the temporary storage first: a Bitmap is placed at
                    // its natural size, and text or null is printed as text.
                    if (provider.TryGetTempValue(ti.PropName, out temp))
                    {
                        if (temp is Bitmap)
                        {
                            Flush();
                            var b = (Bitmap)temp;
                            ops.Add(new ImageOp { Bitmap = b, X = x0, Y = y, W = b.Width * _Res / Math.Max(1f, b.HorizontalResolution), H = b.Height * _Res / Math.Max(1f, b.VerticalResolution) });
                            y += ((ImageOp)ops[ops.Count - 1]).H;
                            continue;
                        }
                        value = temp as string ?? "";
                    }
                    else if (ti.PropInfo != null && ti.PropInfo.NotPrinting)
                        continue;
                    else if (!provider.TryGetValue(ti.PropName, out value, ref style))
                        value = "";
                    if (ti.IsChecker)
                        value = value.StartsWith("1") ? "\u2612" : "\u2610";
                    words = TextFormatter.SplitContent(value ?? "");
                }
                else
                    words = ti.GetClonedContents() ?? new List<Word>();
                if (ti.IsPageNumberField || ti.IsPageCountField)
                    words = new List<Word> { new Word { String = "000" } };
                // A null Style tells Flush to use the source item's style.
                fmt.AddItem(new FormattedItem { Source = ti, Style = ReferenceEquals(style, ti.Style) ? null : style, Contents = words });
            }
            Flush();
            if (ops.Count == 0)
            {
                // An empty paragraph keeps the height of one line.
                Style st = para.Style ?? new Style();
                float h = st.GetZFont(_Gfx, _Res).FontHeight;
                ops.Add(new LineOp { X = x0, Y = 0, W = 0, H = h });
            }
            return ops;
        }

        Bitmap Barcode(Image img, FormattedValuesProviderBase provider)
        {
            string raw;
            // The raw value, not the formatted one, is encoded; a missing or empty value gives no
            // picture.
            if (!provider.TryGetValueRaw(img.PropSource.PXInfo.Name, out raw) || string.IsNullOrEmpty(raw))
                return null;
            return BarcodeStandard.Barcode.Encode(img.PropSource.BarcodeType, raw, _Res);
        }

        /// <summary>
        /// Rows are placed in order. A dynamic row of a table with TabNum above 0 is repeated once
        /// per data row, with the provider moved to that row. Header rows are collected as they are
        /// met, so a page break repeats only the header rows above the current row.
        /// </summary>
        void LayoutTable(Table table, FormattedValuesProviderBase provider)
        {
            var header = new List<RowTemplate>();
            for (int r = 0; r < table.ChildItems.Count; r++)
            {
                var row = (RowTemplate)table.ChildItems[r];
                if (row.RepeatingHeader)
                    header.Add(row);
                if (row.IsDynRow && table.TabNum > 0)
                {
                    int n = provider.GetTableRowsCount(table.TabNum);
                    for (int i = 0; i < n; i++)
                        PlaceRow(row, provider.CreateForTable(table.TabNum, i), header);
                }
                else
                    PlaceRow(row, provider, header);
            }
        }

        void PlaceRow(RowTemplate row, FormattedValuesProviderBase provider, List<RowTemplate> header)
        {
            // A row is never split: if it does not fit and the page already holds something, it
            // moves to a new page. A row taller than a page is still placed whole.
            List<Op> ops = FormatRow(row, provider, out float h);
            if (_Y + h > _Bottom && _Y > _Top)
            {
                NewPage();
                if (!header.Contains(row))
                    foreach (RowTemplate hr in header)
                    {
                        // Repeated header rows take the main provider, not the data row's.
                        List<Op> hops = FormatRow(hr, _Provider, out float hh);
                        Shift(hops, _Y);
                        _Y += hh;
                    }
            }
            Shift(ops, _Y);
            _Y += h;
        }

        void Shift(List<Op> ops, float y)
        {
            foreach (Op op in ops)
            {
                op.Y += y;
                _Page.Ops.Add(op);
            }
        }

        List<Op> FormatRow(RowTemplate row, FormattedValuesProviderBase provider, out float height)
        {
            var ops = new List<Op>();
            // Twips become device units at 1440 per inch; for example, 720 twips at 96 dpi gives
            // 48.
            float left = _Left + row.LeftTwips * _Res / 1440f;
            float x = left;
            height = 0;
            var cells = new List<KeyValuePair<float, float>>();
            foreach (ContentItem c in row.ChildItems)
            {
                var cell = (Cell)c;
                // Each cell's right edge is measured from the row's left edge, not from the
                // previous cell, and is cut at the right margin. For example, 1440 and 2880 twips
                // at 96 dpi put the cell edges at 96 and 192.
                float right = Math.Min(_Right, left + cell.RightTwips * _Res / 1440f);
                float y = CellPad;
                foreach (ContentItem p in cell.ChildItems)
                {
                    if (p.Type != ContentItemType.Paragraph)
                        continue;
                    List<Op> pops = FormatParagraph(p, provider, x + CellPad, right - CellPad);
                    float ph = 0;
                    foreach (Op op in pops)
                    {
                        op.Y += y;
                        ph = Math.Max(ph, op.Y + op.H - y);
                        ops.Add(op);
                    }
                    y += ph;
                }
                // The row is as high as its tallest cell plus the bottom padding.
                height = Math.Max(height, y + CellPad);
                cells.Add(new KeyValuePair<float, float>(x, right));
                if (cell.Border)
                    ops.Add(new LineOp { X = x, Y = 0, W = right - x, H = -1 });
                x = right;
            }
            // Cell borders: a box per bordered cell, as high as the row.
            var borders = ops.FindAll(o => o is LineOp && o.H == -1);
            foreach (Op b in borders)
                b.H = height;
            return ops;
        }

        /// <summary>
        /// Page numbers passed in start at 1; the page count is taken from _Pages when drawing.
        /// </summary>
        void DrawPage(Page page, int number, Action<TextOp, string> text, Action<LineOp> box, Action<ImageOp> image)
        {
            foreach (Op op in page.Ops)
            {
                if (op is TextOp t)
                    text(t, t.PageNumber ? number.ToString() : t.PageCount ? _Pages.Count.ToString() : t.Text);
                else if (op is LineOp l && l.W > 0)
                    box(l);
                else if (op is ImageOp i)
                    image(i);
            }
        }

        void DrawPdf()
        {
            // Converts device units to PDF points at 72 per inch; for example, 96 dpi gives 0.75.
            float k = 72f / _Res;
            using (var proc = new PdfDocumentProcessor())
            using (var ms = new MemoryStream())
            {
                proc.CreateEmptyDocument();
                for (int n = 0; n < _Pages.Count; n++)
                {
                    using (PdfGraphics g = proc.CreateGraphics())
                    {
                        DrawPage(_Pages[n], n + 1,
                            (t, s) =>
                            {
                                // The font is built in points, so its size is not scaled by k.
                                using (var f = new Font(t.Style.FontName, t.Style.FontSize, t.Style.FontStyle, GraphicsUnit.Point))
                                using (var b = new SolidBrush(t.Style.Color))
                                    g.DrawString(s, f, b, new PointF(t.X * k, t.Y * k));
                            },
                            l =>
                            {
                                using (var pen = new Pen(Color.Black, 0.5f))
                                {
                                    g.DrawLine(pen, l.X * k, l.Y * k, (l.X + l.W) * k, l.Y * k);
                                    g.DrawLine(pen, l.X * k, (l.Y + l.H) * k, (l.X + l.W) * k, (l.Y + l.H) * k);
                                    g.DrawLine(pen, l.X * k, l.Y * k, l.X * k, (l.Y + l.H) * k);
                                    g.DrawLine(pen, (l.X + l.W) * k, l.Y * k, (l.X + l.W) * k, (l.Y + l.H) * k);
                                }
                            },
                            i => g.DrawImage(i.Bitmap, new RectangleF(i.X * k, i.Y * k, i.W * k, i.H * k)));
                        // Each page is as large as the paper, converted to points.
                        proc.RenderNewPage(new PdfRectangle(0, 0, _Tmpl.PaperWidth * k, _Tmpl.PaperHeight * k), g);
                    }
                }
                proc.SaveDocument(ms);
                PDFFile = ms.ToArray();
            }
        }

        void DrawBitmaps()
        {
            var res = new Bitmap[_Pages.Count];
            for (int n = 0; n < _Pages.Count; n++)
            {
                // The bitmap's pixel size equals the paper size in device units, so ops are drawn
                // without scaling.
                var bmp = new Bitmap(_Tmpl.PaperWidth, _Tmpl.PaperHeight);
                bmp.SetResolution(_Res, _Res);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    g.Clear(Color.White);
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    DrawPage(_Pages[n], n + 1,
                        (t, s) =>
                        {
                            using (var b = new SolidBrush(t.Style.Color))
                                g.DrawString(s, t.Style.GetZFont(_Gfx, _Res).Font, b, t.X, t.Y, StringFormat.GenericTypographic);
                        },
                        l => g.DrawRectangle(Pens.Black, l.X, l.Y, l.W, l.H),
                        i => g.DrawImage(i.Bitmap, i.X, i.Y, i.W, i.H));
                }
                res[n] = bmp;
            }
            RenderedBitmaps = res;
        }

        /// <summary>
        /// Page bitmaps are released unless DisposeBitmaps is false, which a caller keeping
        /// RenderedBitmaps must set; PDFFile stays valid.
        /// </summary>
        public void Dispose()
        {
            _Gfx?.Dispose();
            if (DisposeBitmaps && RenderedBitmaps != null)
                foreach (Bitmap b in RenderedBitmaps)
                    b.Dispose();
        }
    }
}
