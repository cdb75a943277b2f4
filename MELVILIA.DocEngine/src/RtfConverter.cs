/*
 * Convert walks the RTF tree depth first. Every group gets its own copy of the character state, so
 * formatting set inside braces ends when the group closes. Keywords change the state shared across
 * the whole walk: alignment, table building and page settings. Text gathers into one run with one
 * style, and the run becomes text items in the open paragraph whenever the style changes or a
 * group ends. Paragraphs go to the current container or to the cell being built. Rows are
 * assembled when "row" arrives, and pictures are added to the caller's image list and referred to
 * by their index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Net.Sgoliver.NRtfTree.Core;

namespace MELVILIA.DocEngine.BRATAVEX.RtfToHtml
{
    /// <summary>Page of the RTF in twips (A4 with 2 cm margins unless the RTF says otherwise).</summary>
    public class DocumentProperties
    {
        /// <summary>
        /// Values are in twips (1440 per inch): 11906 × 16838 is A4, and 1134 twips is 2 cm.
        /// </summary>
        public int PaperWidth = 11906, PaperHeight = 16838;
        public int MargL = 1134, MargR = 1134, MargT = 1134, MargB = 1134;
    }

    /// <summary>
    /// Turns the RTF tree of a template into the content tree: paragraphs of text runs (a
    /// "[NAME]" in the text becomes a data field), tables of rows and cells, pictures, headers
    /// and footers, and the page size and margins.
    /// </summary>
    public class Converter
    {
        class CharState
        {
            public Style Style = new Style();
            public bool Skip;
            public int UcSkip = 1;
            public CharState Copy() { return new CharState { Style = Style.Clone(), Skip = Skip, UcSkip = UcSkip }; }
        }

        readonly RtfTree _Tree;
        readonly ContentItem _Root;
        readonly List<Bitmap> _Images;
        readonly int _Resolution;
        readonly Dictionary<int, string> _Fonts = new Dictionary<int, string>();
        readonly List<Color> _Colors = new List<Color>();
        /// <summary>
        /// This code page decodes \'hh bytes until an \ansicpg keyword replaces it.
        /// </summary>
        Encoding _Enc = MELVILIA.Common.Encoding.CodePages.Get(MELVILIA.Common.Encoding.CodePages.Default);

        ContentItem _Container;          // where the paragraphs go: root, header, footer
        ContentItem _Para;               // current paragraph
        readonly StringBuilder _Run = new StringBuilder();
        Style _RunStyle;
        Alignment _Align = Alignment.Left;
        bool _InTable;
        Table _Table;
        List<Cell> _Cells = new List<Cell>();
        Cell _Cell;
        List<int> _CellX = new List<int>();
        bool _CellBorder, _RowHeader;
        int _RowLeft;
        int _SkipChars;

        public Converter(RtfTree tree, ContentItem root, List<Bitmap> images, bool htmlOutput, int resolution)
        {
            _Tree = tree;
            _Root = root;
            _Images = images;
            _Resolution = resolution;
        }

        public List<Header> Headers { get; } = new List<Header>();
        public List<Footer> Footers { get; } = new List<Footer>();
        public DocumentProperties DocProps { get; } = new DocumentProperties();

        public void Convert()
        {
            _Container = _Root;
            var state = new CharState();
            foreach (RtfTreeNode n in _Tree.RootNode.ChildNodes)
                Walk(n, state);
            // This emits the last open paragraph only if it holds something, so no empty trailing
            // paragraph is added.
            EndParagraph(true);
            EndTable();
        }

        void Walk(RtfTreeNode node, CharState state)
        {
            switch (node.NodeType)
            {
                case RtfNodeType.Group:
                    // The copy keeps a \b or \f inside braces from leaking into the text after the
                    // group.
                    Group(node, state.Copy());
                    break;
                case RtfNodeType.Keyword:
                    Keyword(node, state);
                    break;
                case RtfNodeType.Control:
                    // \'hh is one byte in the current code page, \~ becomes a no-break space, and
                    // \_ becomes a plain hyphen.
                    if (node.NodeKey == "'")
                        Text(_Enc.GetString(new[] { (byte)node.Parameter }), state);
                    else if (node.NodeKey == "~")
                        Text("\u00A0", state);
                    else if (node.NodeKey == "_")
                        Text("-", state);
                    break;
                case RtfNodeType.Text:
                    Text(node.NodeKey, state);
                    break;
            }
        }

        void Group(RtfTreeNode group, CharState state)
        {
            var first = group.ChildNodes.Count > 0 ? group.ChildNodes[0] : null;
            // Groups starting with \* are skipped whole, text included.
            if (first != null && first.NodeType == RtfNodeType.Control && first.NodeKey == "*")
                return;
            string key = first != null && first.NodeType == RtfNodeType.Keyword ? first.NodeKey : null;
            switch (key)
            {
                case "fonttbl": ReadFonts(group); return;
                case "colortbl": ReadColors(group); return;
                case "stylesheet": case "info": case "listtable": case "listoverridetable": case "generator": return;
                case "pict": ReadPicture(group); return;
                case "header": case "headerl": case "headerr": case "headerf":
                case "footer": case "footerl": case "footerr": case "footerf":
                    InContainer(key.StartsWith("header") ? (ContentItem)new Header() : new Footer(), group, state);
                    return;
            }
            foreach (RtfTreeNode n in group.ChildNodes)
                Walk(n, state);
            // Flushing here makes a run end at every group end, even when the following text has
            // the same look.
            FlushRun();
        }

        /// <summary>
        /// The outer container's open paragraph is closed first, so none of its text ends up in the
        /// header or footer. Headers and footers go only into the Headers and Footers lists, never
        /// into the root.
        /// </summary>
        void InContainer(ContentItem box, RtfTreeNode group, CharState state)
        {
            EndParagraph(true);
            ContentItem saved = _Container;
            _Container = box;
            foreach (RtfTreeNode n in group.ChildNodes)
                Walk(n, state);
            EndParagraph(true);
            _Container = saved;
            if (box is Header)
                Headers.Add((Header)box);
            else
                Footers.Add((Footer)box);
        }

        void Keyword(RtfTreeNode k, CharState st)
        {
            int p = k.Parameter;
            // A keyword with no parameter or a nonzero one switches on, so \b turns bold on and
            // \b0 turns it off.
            bool on = !k.HasParameter || p != 0;
            Style s = st.Style;
            switch (k.NodeKey)
            {
                case "ansicpg": _Enc = MELVILIA.Common.Encoding.CodePages.Get(p); break;
                case "paperw": DocProps.PaperWidth = p; break;
                case "paperh": DocProps.PaperHeight = p; break;
                case "margl": DocProps.MargL = p; break;
                case "margr": DocProps.MargR = p; break;
                case "margt": DocProps.MargT = p; break;
                case "margb": DocProps.MargB = p; break;
                case "uc": st.UcSkip = p; break;
                case "u": Text(((char)(p < 0 ? p + 65536 : p)).ToString(), st); _SkipChars = st.UcSkip; break;
                // An explicit \par always emits a paragraph, even an empty one, so blank lines are
                // kept.
                case "par": EndParagraph(false); break;
                case "line": Text("\n", st); break;
                case "tab": Text("\t", st); break;
                // \pard leaves table mode, and a later \intbl in the same paragraph turns it back
                // on.
                case "pard": _Align = Alignment.Left; _InTable = false; break;
                case "plain": st.Style = new Style(); break;
                case "ql": _Align = Alignment.Left; break;
                case "qr": _Align = Alignment.Right; break;
                case "qc": _Align = Alignment.Center; break;
                case "qj": _Align = Alignment.Justify; break;
                // Flushing first gives the text written so far the old style.
                case "b": FlushRun(); s.Bold = on; break;
                case "i": FlushRun(); s.Italic = on; break;
                case "ul": FlushRun(); s.Underline = on; break;
                case "ulnone": FlushRun(); s.Underline = false; break;
                // \fs is in half-points, so \fs24 gives 12.
                case "fs": FlushRun(); s.FontSize = p / 2f; break;
                case "f": FlushRun(); string fn; if (_Fonts.TryGetValue(p, out fn)) s.FontName = fn; break;
                // Index 0 and any index outside the table give black.
                case "cf": FlushRun(); s.Color = p > 0 && p < _Colors.Count ? _Colors[p] : Color.Black; break;
                case "intbl": _InTable = true; break;
                // \trowd starts a new row definition, so the cell edges, border flag, header flag
                // and left offset all restart.
                case "trowd": _CellX = new List<int>(); _CellBorder = false; _RowHeader = false; _RowLeft = 0; break;
                case "trleft": _RowLeft = p; break;
                case "trhdr": _RowHeader = true; break;
                // A border keyword on any cell gives a border to every cell of the row, because
                // EndRow applies the one flag to all of them.
                case "clbrdrl": case "clbrdrr": case "clbrdrt": case "clbrdrb": _CellBorder = true; break;
                case "cellx": _CellX.Add(p); break;
                case "cell": EndCell(); break;
                case "row": EndRow(); break;
            }
        }

        void Text(string text, CharState st)
        {
            // The fallback count can span several text nodes, and it is used up before any other
            // check.
            if (_SkipChars > 0)
            {
                int n = Math.Min(_SkipChars, text.Length);
                _SkipChars -= n;
                text = text.Substring(n);
                if (text.Length == 0)
                    return;
            }
            if (st.Skip)
                return;
            // Text outside a table and outside any cell ends the current table, so a later row
            // starts a new table.
            if (!_InTable && _Table != null && _Cell == null)
                EndTable();
            // _RunStyle is a clone, so later changes to the group's style object cannot alter the
            // run already gathered.
            if (_RunStyle != null && !SameLook(_RunStyle, st.Style))
                FlushRun();
            _RunStyle = st.Style.Clone();
            _Run.Append(text);
        }

        /// <summary>
        /// Alignment is left out because it is applied per paragraph when the paragraph ends.
        /// </summary>
        static bool SameLook(Style a, Style b)
        {
            return a.FontName == b.FontName && a.FontSize == b.FontSize && a.Bold == b.Bold && a.Italic == b.Italic
                && a.Underline == b.Underline && a.Color == b.Color;
        }

        /// <summary>
        /// The paragraph is created lazily by the first item added to it.
        /// </summary>
        ContentItem Paragraph()
        {
            if (_Para == null)
                _Para = new ContentItem(ContentItemType.Paragraph) { ChildItems = new List<ContentItem>(), Style = new Style() };
            return _Para;
        }

        /// <summary>Adds the text gathered so far as text items; "[NAME]" parts become data fields.</summary>
        void FlushRun()
        {
            if (_Run.Length == 0)
                return;
            string txt = _Run.ToString();
            _Run.Clear();
            ContentItem para = Paragraph();
            int pos = 0;
            // For example, "Dear [NAME], sum [SUM]" gives "Dear ", field NAME, ", sum " and field
            // SUM. An unmatched '[' or a "[]" stops the search, and the rest stays plain text. A
            // field is found only when both brackets fall inside one run, that is, when they share
            // one look.
            while (pos < txt.Length)
            {
                int b = txt.IndexOf('[', pos);
                int e = b < 0 ? -1 : txt.IndexOf(']', b);
                if (b < 0 || e < 0 || e - b < 2)
                {
                    AddText(para, txt.Substring(pos), false);
                    break;
                }
                if (b > pos)
                    AddText(para, txt.Substring(pos, b - pos), false);
                AddText(para, txt.Substring(b + 1, e - b - 1), true);
                pos = e + 1;
            }
        }

        void AddText(ContentItem para, string text, bool field)
        {
            Style st = _RunStyle.Clone();
            // A field keeps its brackets as its shown text, and its name is trimmed and
            // upper-cased, so "[ page ]" gives PAGE.
            var item = new TextItem(para) { Style = st, Contents = new List<Word> { new Word { String = field ? "[" + text + "]" : text } } };
            if (field)
            {
                item.IsDataField = true;
                item.PropName = text.Trim().ToUpperInvariant();
                if (item.PropName == "PAGE")
                    item.IsPageNumberField = true;
                else if (item.PropName == "NUMPAGES")
                    item.IsPageCountField = true;
            }
            para.ChildItems.Add(item);
        }

        /// <summary>
        /// Alignment is set on the paragraph and on each of its items only when the paragraph ends,
        /// so the last alignment keyword in a paragraph wins. With onlyIfText, nothing happens when
        /// no paragraph is open.
        /// </summary>
        void EndParagraph(bool onlyIfText)
        {
            FlushRun();
            if (_Para == null && onlyIfText)
                return;
            ContentItem para = Paragraph();
            _Para = null;
            foreach (ContentItem c in para.ChildItems)
                c.Style.HorisontalAlignment = _Align;
            para.Style.HorisontalAlignment = _Align;
            // A paragraph goes to a cell while \intbl is on or a cell is open, and the cell is
            // created on demand. Any other paragraph first ends the current table.
            if (_InTable || _Cell != null)
            {
                if (_Cell == null)
                    _Cell = new Cell();
                _Cell.ChildItems.Add(para);
            }
            else
            {
                EndTable();
                _Container.Add(para);
            }
        }

        /// <summary>
        /// A cell that received no text still adds an empty Cell, so positions stay aligned with
        /// the \cellx edges.
        /// </summary>
        void EndCell()
        {
            if (_Para != null || _Run.Length > 0)
                EndParagraph(true);
            _Cells.Add(_Cell ?? new Cell());
            _Cell = null;
        }

        /// <summary>
        /// The table is added to the container on its first row, and later rows are appended to
        /// that same object. A cell without its own \cellx edge gets (i + 1) × 2000 twips, so a
        /// third such cell ends at 6000.
        /// </summary>
        void EndRow()
        {
            if (_Table == null)
            {
                _Table = new Table { Style = new Style() };
                _Container.Add(_Table);
            }
            var row = new RowTemplate { RepeatingHeader = _RowHeader, LeftTwips = _RowLeft, Style = new Style() };
            for (int i = 0; i < _Cells.Count; i++)
            {
                _Cells[i].RightTwips = i < _CellX.Count ? _CellX[i] : (i + 1) * 2000;
                _Cells[i].Border = _CellBorder;
                row.ChildItems.Add(_Cells[i]);
            }
            _Table.ChildItems.Add(row);
            _Cells = new List<Cell>();
            // Clearing _InTable makes text after the row that lacks \intbl end the table.
            _InTable = false;
        }

        void EndTable()
        {
            // The table is already in its container, so ending it only means the next row starts a
            // new one.
            _Table = null;
        }

        /// <summary>
        /// A font table group such as {\f1 Arial;} maps 1 to "Arial". Groups without an \f number
        /// are ignored.
        /// </summary>
        void ReadFonts(RtfTreeNode group)
        {
            foreach (RtfTreeNode f in group.ChildNodes)
            {
                if (f.NodeType != RtfNodeType.Group)
                    continue;
                int num = -1;
                var name = new StringBuilder();
                foreach (RtfTreeNode n in f.ChildNodes)
                {
                    if (n.NodeType == RtfNodeType.Keyword && n.NodeKey == "f")
                        num = n.Parameter;
                    else if (n.NodeType == RtfNodeType.Text)
                        name.Append(n.NodeKey);
                }
                if (num >= 0)
                    _Fonts[num] = name.ToString().TrimEnd(';', ' ');
            }
        }

        /// <summary>
        /// Each ';' closes one entry. An entry without colour keywords becomes black, so the list
        /// index matches \cf numbers: ";\red255\green0\blue0;" gives black, then red for \cf1.
        /// </summary>
        void ReadColors(RtfTreeNode group)
        {
            int r = 0, g = 0, b = 0;
            bool any = false;
            foreach (RtfTreeNode n in group.ChildNodes)
            {
                if (n.NodeType == RtfNodeType.Keyword)
                {
                    if (n.NodeKey == "red") { r = n.Parameter; any = true; }
                    else if (n.NodeKey == "green") { g = n.Parameter; any = true; }
                    else if (n.NodeKey == "blue") { b = n.Parameter; any = true; }
                }
                else if (n.NodeType == RtfNodeType.Text)
                {
                    foreach (char c in n.NodeKey)
                        if (c == ';')
                        {
                            _Colors.Add(any ? Color.FromArgb(r, g, b) : Color.Black);
                            r = g = b = 0;
                            any = false;
                        }
                }
            }
        }

        /// <summary>A PNG or JPEG picture in hex, sized by picwgoal/pichgoal (twips).</summary>
        void ReadPicture(RtfTreeNode group)
        {
            int w = 0, h = 0;
            var hex = new StringBuilder();
            foreach (RtfTreeNode n in group.ChildNodes)
            {
                if (n.NodeType == RtfNodeType.Keyword && n.NodeKey == "picwgoal") w = n.Parameter;
                else if (n.NodeType == RtfNodeType.Keyword && n.NodeKey == "pichgoal") h = n.Parameter;
                else if (n.NodeType == RtfNodeType.Text) hex.Append(n.NodeKey.Trim());
            }
            // An odd trailing hex digit is dropped by the halving.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                data[i] = System.Convert.ToByte(hex.ToString(i * 2, 2), 16);
            Bitmap bmp;
            try
            {
                // The copy holds the pixels independently of the stream, which GDI+ otherwise
                // needs to keep open. Data it cannot read skips the picture.
                using (var ms = new MemoryStream(data))
                    bmp = new Bitmap(new Bitmap(ms));
            }
            catch (ArgumentException)
            {
                return;
            }
            FlushRun();
            // Twips become pixels at _Resolution, so 2880 twips at 96 gives 192. Without a goal
            // size, pixel size × 15 is treated as twips, which is the same size at 96 DPI.
            var img = new Image
            {
                BitmapIndex = _Images.Count,
                Width = (w > 0 ? w : bmp.Width * 15) * _Resolution / 1440,
                Height = (h > 0 ? h : bmp.Height * 15) * _Resolution / 1440,
                Style = new Style(),
            };
            // BitmapIndex is taken before the add, so it equals the bitmap's position in _Images.
            _Images.Add(bmp);
            Paragraph().ChildItems.Add(img);
        }
    }
}
