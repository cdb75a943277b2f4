using System;
using System.Collections.Generic;
using System.Drawing;
using DataContextItem = MELVILIA.DocEngine.DataContext.DataContextItem;

namespace MELVILIA.DocEngine
{
    /// <summary>Marks the classes of the template tree that the template cache keeps.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class LightweightSerializableAttribute : Attribute { }

    public enum ContentItemType { Block, Paragraph, Text, Table, Row, Cell, Section, Image, Header, Footer }

    /// <summary>How an item stands: in the flow of text, or at a fixed place.</summary>
    public enum PositionType { Static, Float }

    public enum Alignment { Left, Right, Center, Justify }

    public enum BorderSide { Left, Right, Top, Bottom }

    /// <summary>One value per side of a box (margins, paddings).</summary>
    [LightweightSerializable]
    public class Shifts
    {
        readonly int[] _V = new int[4];
        public int this[BorderSide side] { get { return _V[(int)side]; } set { _V[(int)side] = value; } }
    }

    /// <summary>Look of text: font, size in points, weight, alignment and colour.</summary>
    [LightweightSerializable]
    public class Style
    {
        public string FontName = "DejaVu Sans";
        public float FontSize = 10f;
        public bool Bold, Italic, Underline;
        public Color Color = Color.Black;
        public Color BackColor = Color.Empty;
        public Alignment HorisontalAlignment = Alignment.Left;

        /// <summary>Width of one space and line height in device units, set by the formatter.</summary>
        public float SpaceWidth;
        public float FontHeight;

        public Style Clone() { return (Style)MemberwiseClone(); }

        public FontStyle FontStyle
        {
            get
            {
                return (Bold ? FontStyle.Bold : 0) | (Italic ? FontStyle.Italic : 0) | (Underline ? FontStyle.Underline : 0);
            }
        }

        public GraphicsCache.ZFont GetZFont(Graphics gfx, int resolution)
        {
            return GraphicsCache.GetFont(gfx, resolution, this);
        }
    }

    /// <summary>Fonts measured at one resolution, kept by name, size and weight.</summary>
    public static class GraphicsCache
    {
        static readonly Dictionary<string, ZFont> _Fonts = new Dictionary<string, ZFont>();

        public static ZFont GetFont(Graphics gfx, int resolution, Style style)
        {
            string key = style.FontName + "|" + style.FontSize + "|" + (int)style.FontStyle + "|" + resolution;
            lock (_Fonts)
            {
                ZFont f;
                if (!_Fonts.TryGetValue(key, out f))
                    _Fonts[key] = f = new ZFont(style, resolution);
                return f;
            }
        }

        /// <summary>A font with its height and descent in device units at the resolution.</summary>
        public class ZFont
        {
            readonly Graphics _Gfx;
            readonly StringFormat _Format = (StringFormat)StringFormat.GenericTypographic.Clone();

            public ZFont(Style style, int resolution)
            {
                Font = new Font(style.FontName, style.FontSize, style.FontStyle, GraphicsUnit.Point);
                var bmp = new Bitmap(1, 1);
                bmp.SetResolution(resolution, resolution);
                _Gfx = Graphics.FromImage(bmp);
                _Gfx.PageUnit = GraphicsUnit.Pixel;
                _Format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                FontFamily ff = Font.FontFamily;
                float em = ff.GetEmHeight(Font.Style);
                float px = style.FontSize * resolution / 72f;
                FontHeight = px * ff.GetLineSpacing(Font.Style) / em;
                CellDescent = px * ff.GetCellDescent(Font.Style) / em;
            }

            public Font Font { get; }
            public float FontHeight { get; }
            public float CellDescent { get; }

            public float MeasureWord(string word)
            {
                lock (_Gfx)
                    return _Gfx.MeasureString(word, Font, int.MaxValue, _Format).Width;
            }
        }
    }

    /// <summary>A node of the template tree.</summary>
    [LightweightSerializable]
    public class ContentItem : ICloneable
    {
        ContentItemType _Type;
        PositionType _Positioning;

        public Style Style;
        public List<ContentItem> ChildItems;
        /// <summary>Last item of a table-of-contents line, put against the right edge.</summary>
        public bool IsTocItem;

        public ContentItem() { }

        public ContentItem(ContentItemType type) { _Type = type; }

        public ContentItem(ContentItem src)
        {
            _Type = src._Type;
            _Positioning = src._Positioning;
            Style = src.Style;
            IsTocItem = src.IsTocItem;
            if (src.ChildItems != null)
            {
                ChildItems = new List<ContentItem>(src.ChildItems.Count);
                foreach (ContentItem c in src.ChildItems)
                    ChildItems.Add((ContentItem)c.Clone());
            }
        }

        public virtual ContentItemType Type { get { return _Type; } set { _Type = value; } }
        public virtual PositionType Positioning { get { return _Positioning; } set { _Positioning = value; } }

        public virtual object Clone() { return new ContentItem(this); }

        public void Add(ContentItem item)
        {
            if (ChildItems == null)
                ChildItems = new List<ContentItem>();
            ChildItems.Add(item);
        }
    }

    [LightweightSerializable]
    public class Header : ContentItem
    {
        public Header() : base(ContentItemType.Header) { ChildItems = new List<ContentItem>(); }
    }

    [LightweightSerializable]
    public class Footer : ContentItem
    {
        public Footer() : base(ContentItemType.Footer) { ChildItems = new List<ContentItem>(); }
    }

    [LightweightSerializable]
    public class Section : ContentItem
    {
        public List<Header> Headers;
        public List<Footer> Footers;
        public Section() : base(ContentItemType.Section) { }
    }

    /// <summary>A picture: one of the template's bitmaps, or a barcode made from a field.</summary>
    [LightweightSerializable]
    public class Image : ContentItem
    {
        public int BitmapIndex = -1;
        public int NonTrasparentBitmapIndex = -1;
        /// <summary>Size in device units.</summary>
        public int Width, Height;
        public SimpleVisualDocument.PropertyInfo PropSource;
        public Image() : base(ContentItemType.Image) { }
    }

    [LightweightSerializable]
    public class Cell : ContentItem
    {
        /// <summary>Right edge in twips from the row's left edge.</summary>
        public int RightTwips;
        public bool Border;
        public Cell() : base(ContentItemType.Cell) { ChildItems = new List<ContentItem>(); }
        public Cell(Cell src) : base(src) { RightTwips = src.RightTwips; Border = src.Border; }
        public override object Clone() { return new Cell(this); }
    }

    public struct CellPosition
    {
        public int Row, Column;
    }

    [LightweightSerializable]
    public class RowTemplate : ContentItem
    {
        public bool RepeatingHeader;
        public bool IsDynRow;
        /// <summary>Left edge of the row in twips.</summary>
        public int LeftTwips;
        public RowTemplate() : base(ContentItemType.Row) { ChildItems = new List<ContentItem>(); }
    }

    /// <summary>A table: its rows; rows bound to a data table are repeated per data row.</summary>
    [LightweightSerializable]
    public class Table : ContentItem
    {
        public int RepeatingHeaderRowStart = -1;
        public int RepeatingHeaderRowCount;
        public int FirstDynRow = -1;
        public int DynRowsCnt;
        public int TabNum;
        public List<DataContextItem> DataBindings = new List<DataContextItem>();
        public short VrtTab;
        public int VrtHeaderRow = -1;
        public int VrtFooterRow = -1;
        public string VrtGrpField;
        public Table() : base(ContentItemType.Table) { ChildItems = new List<ContentItem>(); }
    }

    /// <summary>Text item placed by the formatter: its words, lines and extent.</summary>
    public class FormattedItem
    {
        public ContentItem Source;
        public Style Style;
        public List<Word> Contents;
        public bool Multiline;
        public float MaxCellDescent;
        public int MaxPosX;
        public float RowLeft;
        public float LastLineHeight, LastLinePosX, LastLinePosY;
        public float FirstLineHeight, FirstLinePosX, FirstLinePosY;
        public float Width;
    }

    public static class ListExtensions
    {
        public static T ZLast<T>(this List<T> list) { return list[list.Count - 1]; }
    }
}

namespace MELVILIA.DocEngine.DataContext
{
    /// <summary>A data field of the template bound to a value of the provider.</summary>
    [LightweightSerializable]
    public class DataContextItem
    {
        public TextItem TextItem;
    }
}

namespace MELVILIA.DocEngine.Infrastructure
{
    /// <summary>Keeps templates for reuse (Template.StoreCache).</summary>
    public class Serializer
    {
    }
}
