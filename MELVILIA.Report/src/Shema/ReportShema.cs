using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using MELVILIA.Common.CommonClasses;

namespace MELVILIA.Report
{
    /// <summary>What a report layout tells of itself.</summary>
    public interface IReportShema
    {
        string CharCode { get; }
        IList RowList { get; }
        int PageRowsCount { get; set; }
    }

    /// <summary>Margins of the page, in inches.</summary>
    [Serializable]
    public class ReportMargin
    {
        public float Left = 0.4f;
        public float Right = 0.4f;
        public float Top = 0.4f;
        public float Bottom = 0.4f;
    }

    /// <summary>
    /// The layout of a printed form: its rows of cells from top to bottom, the page size and
    /// margins (inches), and what the form tells of its owner. The rows are a template: a table's
    /// rows are repeated for each row of data when the report is built.
    /// </summary>
    [Serializable]
    public class ReportShema : IReportShema
    {
        public List<ReportRow> Rows { get; } = new List<ReportRow>();
        public IList RowList { get { return Rows; } }
        /// <summary>Size of each page of the last build; the first is DefPageSize.</summary>
        public List<SizeF> PageSize { get; } = new List<SizeF>();
        /// <summary>A4 portrait unless the form says otherwise.</summary>
        public SizeF DefPageSize { get; set; } = new SizeF(8.27f, 11.69f);
        public ReportMargin Margin { get; set; } = new ReportMargin();
        public Color Background { get; set; } = Color.White;
        public string CharCode { get; set; }
        public int PageRowsCount { get; set; }
        public string OrgEDRPOU { get; set; }
        public string OrgDEPT { get; set; }
        public string Key { get; set; }
        public byte[] FirmData { get; set; }
        public int IsNet { get; set; }
        public int[] FormCmpl { get; set; }
        public int[] HWKeys { get; set; }
        public bool Incoming { get; set; }
        /// <summary>Groups of field names of the flags page: the first of each is its field.</summary>
        public string[][] FlagsConstItems { get; set; }

        /// <summary>Whether a cell of the layout is bound to any of the names.</summary>
        public bool HasAnyOccurrenceInReportShema(string[] names)
        {
            foreach (ReportRow r in Rows)
                foreach (ReportCell c in r.Cells)
                {
                    ReportDBCell db = c as ReportDBCell;
                    if (db != null && Array.IndexOf(names, db.FieldName) >= 0)
                        return true;
                }
            return false;
        }
    }

    /// <summary>What a row of the layout is for.</summary>
    public enum FragRowType
    {
        Data = 0,
        /// <summary>Repeated at the top of each page its table runs on (PrintSett 3), or printed once (0).</summary>
        PageHeader = 1,
        /// <summary>Repeated at the bottom of each page (PrintSett 3), or printed once (0).</summary>
        PageFooter = 2,
        /// <summary>A total row; printed for PrintSett 0, 1, 2 and 4.</summary>
        Summary = 3,
    }

    /// <summary>A row of the layout: its cells, height (inches) and the table it repeats for.</summary>
    [Serializable]
    public class ReportRow
    {
        public List<ReportCell> Cells { get; private set; } = new List<ReportCell>();
        public float Height { get; set; }
        public bool FixedHeight { get; set; }
        /// <summary>"MAIN", or "TAB" and a number for a row repeated once for each row of that table.</summary>
        public string Table { get; set; } = "MAIN";
        public FragRowType FragmentType { get; set; }
        /// <summary>Table number of a header or footer (0 for MAIN).</summary>
        public int GrpID { get; set; }
        /// <summary>Number of the run of rows of the same kind and group, counted when the report is built.</summary>
        public int FragmentGrpIndex { get; set; }
        public int PrintSett { get; set; }
        public bool KeepPrevious { get; set; }
        public bool StartFromNewPage { get; set; }
        /// <summary>The page this row starts turns the other way.</summary>
        public bool PortraitPageFormat { get; set; }
        /// <summary>Field whose empty value hides the row (none: always shown).</summary>
        public string HideIfEmpty { get; set; }

        public ReportRow() { }

        /// <summary>A row kept as bytes (ToBytes), read from the stream of the SerializationContext the context carries.</summary>
        public ReportRow(SerializationInfo info, StreamingContext context)
        {
            var sc = (SerializationContext)context.Context;
            var r = (ReportRow)new BinaryFormatter().Deserialize(sc.Stream);
            Cells = r.Cells;
            Height = r.Height;
            FixedHeight = r.FixedHeight;
            Table = r.Table;
            FragmentType = r.FragmentType;
            GrpID = r.GrpID;
            PrintSett = r.PrintSett;
            KeepPrevious = r.KeepPrevious;
            StartFromNewPage = r.StartFromNewPage;
            PortraitPageFormat = r.PortraitPageFormat;
            HideIfEmpty = r.HideIfEmpty;
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, this);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// A cell of a row: its place from the left margin, size and inner margins (inches), borders
    /// (points, 0 for none), font and alignment.
    /// </summary>
    [Serializable]
    public class ReportCell
    {
        public float OffsetX { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float MarginLeft { get; set; } = 0.02f;
        public float MarginRight { get; set; } = 0.02f;
        public float MarginTop { get; set; }
        public float MarginBottom { get; set; }
        public float BorderLeftWidth { get; set; }
        public float BorderRigthWidth { get; set; }
        public float BorderTopWidth { get; set; }
        public float BorderBottomWidth { get; set; }
        public StringAlignment Alignment { get; set; } = StringAlignment.Near;
        public StringAlignment LineAlignment { get; set; } = StringAlignment.Center;
        public bool WordWrap { get; set; } = true;

        string _FontName = "Arial";
        float _FontSize = 8;
        FontStyle _FontStyle;
        GraphicsUnit _FontUnit = GraphicsUnit.Point;
        [NonSerialized] Font _Font;
        [NonSerialized] StringFormat _Format;

        public Font Font
        {
            get { return _Font ?? (_Font = new Font(_FontName, _FontSize, _FontStyle, _FontUnit)); }
        }

        public void SetFontData(string name, float size, FontStyle style, GraphicsUnit unit)
        {
            _FontName = name;
            _FontSize = size;
            _FontStyle = style;
            _FontUnit = unit;
            _Font = null;
        }

        /// <summary>The cell's own format: the callers change its flags for their measures.</summary>
        public StringFormat Format
        {
            get
            {
                if (_Format == null)
                {
                    _Format = new StringFormat { Alignment = Alignment, LineAlignment = LineAlignment };
                    if (!WordWrap)
                        _Format.FormatFlags |= StringFormatFlags.NoWrap;
                }
                return _Format;
            }
        }
    }

    /// <summary>A cell of fixed text.</summary>
    [Serializable]
    public class ReportTextCell : ReportCell
    {
        public string Text { get; set; }
        /// <summary>Text written bottom to top.</summary>
        public bool VerticalDirection { get; set; }
    }

    /// <summary>
    /// A cell bound to a field of the document ("MAIN" or a table). SplitToCells above zero marks
    /// the n-th one-character cell of a value written out character by character; Digits below zero
    /// takes the document's um_digit.
    /// </summary>
    [Serializable]
    public class ReportDBCell : ReportCell
    {
        public string Table { get; set; } = "MAIN";
        public string FieldName { get; set; }
        /// <summary>Shows the total of the table column rather than one row's value.</summary>
        public bool IsSummary { get; set; }
        public int Digits { get; set; } = -1;
        public bool EnableTriads { get; set; } = true;
        /// <summary>A negative number is shown in parentheses.</summary>
        public bool EnableNegativeFrmt { get; set; }
        public bool HightPrecision { get; set; }
        public int HightPrecisionDigitVal { get; set; }
        /// <summary>The number is written out in words.</summary>
        public bool IsNumStr { get; set; }
        public bool IsNumStrWithOutCurr { get; set; }
        public bool IsReadOnly { get; set; }
        public int SplitToCells { get; set; }
        /// <summary>The value is printed even where the form keeps it to the screen.</summary>
        public bool isPrinted { get; set; } = true;
    }

    /// <summary>
    /// One row of the built report: the layout row it comes from, the table row it shows, and its
    /// place (page from 1, index on the page, top and height in inches).
    /// </summary>
    public class ReportDataRow : ICloneable, IDisposable
    {
        public ReportRow RowTemplate;
        public int TableRowIndex;
        public int Page;
        public int PageRow;
        public float Y;
        public float Height;
        /// <summary>False for the rows of the flags page, which is not printed.</summary>
        public bool Printable = true;
        public bool IsHighlighted;
        public bool pageHeader;
        public bool pageFooter;

        public object Clone() { return MemberwiseClone(); }

        public void Dispose() { RowTemplate = null; }
    }
}
