/*
 * Turns a report schema and a bound document into a flat, paged list of ReportDataRow objects, one
 * per printed line, each with a page, a Y position and a height. Assigning Document subscribes to
 * the document's change events and calls BuildReport. BuildReport numbers fragment groups, fills
 * the row list, then shrinks fonts of overflowing text cells. The row list comes from one of three
 * paths: two ReportBuilder methods chosen by DocCharCode, or the local path that repeats each
 * table's block of schema rows once per table row. CalckPage then measures each row, assigns pages
 * and inserts repeated header, footer, main-footer and REP_KS rows at page breaks, filling
 * PagesFirstRow. AddSpecPageFlagsIfNeeded may then put an extra non-printable first page in front
 * of everything.
 */
using System;
using System.Collections.Generic;
using MELVILIA.Report.Document;
using System.Drawing;
using System.Runtime.InteropServices;
using MELVILIA.Common.CommonClasses;
using System.Collections;
using MELVILIA.Report.Document.Utilites;
using MELVILIA.Config;
using MELVILIA.Common;
using System.Runtime.Serialization;
using MELVILIA.Correspondance.Common.Intefaces;
using DevExpress.Pdf;
using MELVILIA.Report.Info;
using MELVILIA.Report.Control;

namespace MELVILIA.Report
{
    /// <summary>
    /// Serialization goes through ISerializable and stores only the schema. The COM attributes
    /// expose the class to COM clients through its implemented interfaces only, because
    /// ClassInterfaceType.None generates no class interface.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class Report : ISerializable, IDisposable, IReport, IReportInfoSupport
    {
        
        /// <summary>
        /// Cached DPI of the display context. It is read once from a 1x1 bitmap's Graphics and then
        /// reused. Cell sizes multiplied by it give the pixel widths handed to MeasureString, and
        /// measured pixel heights divided by it return to schema units.
        /// </summary>
        private int? prDpi;
        public int PrDpi
        {
            get
            {
                if (!prDpi.HasValue) {
                    Graphics gImage = Graphics.FromImage(new Bitmap(1, 1));
                    prDpi = (int)gImage.DpiX;
                    gImage.Dispose();
                }
                return prDpi.Value;
            }
        }
        /// <summary>
        /// Maximum significant digits for double, and maximum decimal digit counts for Int32 (10)
        /// and Int64 (19) values.
        /// </summary>
        public const int doublePrecision = 15;//2.2.226
        public const int int32Precision = 10;
        public const int int64Precision = 19;
        private string docCharCode = null;
        private DateTime docPerDate;

        private Image statusStamp = null;
        public Image StatusStamp
        {
            get { return statusStamp; }
            set { statusStamp = value; }
        }
        private Image statusStampPerson = null;
        public Image StatusStampPerson
        {
            get { return statusStampPerson; }
            set { statusStampPerson = value; }
        }
        private Image statusTrash = null;     
        public Image StatusTrash
        {
            get { return statusTrash; }
            set { statusTrash = value; }
        }
        private Dictionary<StampKind, List<Image>> _SignerImages;
        public Dictionary<StampKind, List<Image>> SignerImages
        {
            get { return _SignerImages; }
            set { _SignerImages = value; }
        }
        public bool PrintSignImages { get; set; }
        public bool PrintImageStamp { get; set; }
        bool _PageNumbersOnPrint = false;
        bool _PrintFirstPageNumber = true;
        private bool _NullFormatForDocType;
        /// <summary>
        /// Setting one of the seven listed codes empties nullFormatedValue and sets
        /// _NullFormatForDocType. The flag is never cleared by later assignments, so the object
        /// keeps that behaviour for its lifetime.
        /// </summary>
        public string DocCharCode
        {
            get { return docCharCode; }
            set
            {
                docCharCode = value;
                if (docCharCode == "Z0100101" || docCharCode == "Z0100102"
                    || docCharCode == "Z0200102" || docCharCode == "Z0200104" || docCharCode == "Z0200101" || docCharCode == "Z0200105" || docCharCode == "Z0200106") {
                    nullFormatedValue = string.Empty;
                    _NullFormatForDocType = true;
                }
            }
        }
        public DateTime DocPerDate
        {
            get { return docPerDate; }
            set { docPerDate = value; }
        }
        /// <summary>
        /// These members pass straight through to the schema, so the schema must be present;
        /// Dispose sets it to null.
        /// </summary>
        public string OrgEDRPOU { get { return prShema.OrgEDRPOU; } }
        public string OrgDEPT { get { return prShema.OrgDEPT; } }
        public string Key { get { return prShema.Key; } }
        public byte[] FirmData { get { return prShema.FirmData; } }
        public string CharCode { get { return prShema.CharCode; } }
        public int IsNet { get { return prShema.IsNet; } }
        public int[] FormCmpl { get { return prShema.FormCmpl; } }

        public bool PageNumbersOnPrint { 
            get {
                return _PageNumbersOnPrint;
            }
            set {
                _PageNumbersOnPrint = value;
            }
        }
        public bool PrintFirstPageNumber 
        { 
            get
            {
                return _PrintFirstPageNumber;
            }
            set
            {
                _PrintFirstPageNumber = value;
            }
        }

        public int[] HWKeys { 
            get {
                return prShema.HWKeys;
            }
            set {
                prShema.HWKeys = value;
            }
        }
        public uint SubSystem { get; set; }

        /// <summary>
        /// Both checks delegate to whatever IReportInfoSupport the environment supplies, and return
        /// false when none is registered.
        /// </summary>
        public bool IsMEDocOnLine 
        {
            get
            {
                IReportInfoSupport rini = MELVILIAEnvironment.GetObject<IReportInfoSupport>();
                return rini != null && rini.IsMEDocOnLine;
            }
        }
        public bool IsFreeOnlineForm(string edrpou, string dept, string charcode)
        {
            IReportInfoSupport rini = MELVILIAEnvironment.GetObject<IReportInfoSupport>();
            return rini != null && rini.IsFreeOnlineForm(edrpou, dept, charcode);
        }

        /// <summary>
        /// Fallback digit count for numeric-string cells whose own Digits is negative. It is also
        /// handed to GetFloatFormatedValue.
        /// </summary>
        private int umDigit;
        public int UmDigit
        {
            get { return umDigit; }
            set { umDigit = value; }
        }

        private string nullFormatedValue = null;
        /// <summary>
        /// With the document-type flag set, the getter always returns an empty string and the
        /// setter is ignored. Otherwise a null or empty stored value reads as " -". For example,
        /// after NullFormatedValue = "" the getter returns " -", and after NullFormatedValue = "0"
        /// it returns "0".
        /// </summary>
        public string NullFormatedValue {
            get 
            {
                if (_NullFormatForDocType)
                {
                    return nullFormatedValue ?? string.Empty;
                }
                if (string.IsNullOrEmpty(nullFormatedValue))
                {
                    return " -";
                }
                return nullFormatedValue;
            }
            set 
            { 
                if (_NullFormatForDocType) return;
                nullFormatedValue = value; 
            } 
        }
        
        private string allNullFormatedValue = null;
        public string AllNullFormatedValue 
        {
            get
            {
                return allNullFormatedValue;
            }
            set
            {
                allNullFormatedValue = value;
            }
        }

        // 2.1.84 при редактировании обычного вида через указывание страницы 
        // формируем список страниц, в тех колонках, где произошли изменении
        private List<int> changedPageList = new List<int>();
        /// <summary>
        /// BuildReport replaces this list with a new empty one on every build, so callers holding
        /// the old reference keep a stale list.
        /// </summary>
        public List<int> ChangedPageList
        {
            get
            {
                return changedPageList;
            }
        }

        public void AddChangedDataPage(string table, int row, string field_name)
        {

        }

        /// <summary>
        /// Passed to GetFloatFormatedValue when float values are formatted for measuring.
        /// </summary>
        internal bool includeFloatSep = true;
        internal Dictionary<string, int> docFieldSplitCells = new Dictionary<string, int>();

        // 2.1.87 Для наиболее корректного формирования дробной части данных (NumberDecimalSeparator)
        private string _CurrentDecimalSeparator = null;
        /// <summary>
        /// The first character of the current culture's decimal separator, captured on first read
        /// and never refreshed. Later culture changes on the thread do not affect it.
        /// </summary>
        public string CurrentDecimalSeparator
        {
            get
            {
                if (_CurrentDecimalSeparator == null)
                {
                    _CurrentDecimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator[0].ToString();
                }
                return _CurrentDecimalSeparator;
            }
        }

        /// <summary>
        /// The current culture's group separator is captured on first read, and only its first
        /// character is returned, or "" when the culture has none. It is stripped from numeric
        /// strings before Double.TryParse when measuring IsNumStr cells.
        /// </summary>
        public string FloatSep
        {
            get
            {
                if (_FloatSep == null)
                {
                    _FloatSep = System.Globalization.NumberFormatInfo.CurrentInfo.NumberGroupSeparator;
                }
                if (!string.IsNullOrEmpty(_FloatSep))
                {
                    return _FloatSep[0].ToString();
                }
                else
                {
                    return "";
                }
            }
        }
        private string _FloatSep = null;

        /// <summary>
        /// Passed through to UkrCurrency.Str when IsNumStr cells are converted.
        /// </summary>
        private bool _UserShortCurrencyFormat = false; // 2.1.177 сумма прописью гривна
        public bool UserShortCurrencyFormat
        {
            get { return _UserShortCurrencyFormat; }
            set { _UserShortCurrencyFormat = value; }
        }

        // 2.1.124 - триггер на обновление данных на определенной странице // 
        public event ReportPageRefresh PageRefresh;

        #region Public methods and properties //#####################################################################################################

        #region prShema Shema

        /// <summary>
        /// The schema is the template for every data row. CalckPage also rewrites its PageSize
        /// list, one entry per page.
        /// </summary>
        private ReportShema prShema;

        // отчет формируется на основе подготовленной модели отчета
        public Report(ReportShema shema)
        {
            // Only stores the schema; nothing is built until Document is assigned.
            prShema = shema;
        }

        public ReportShema Shema
        {
            get { return prShema; }
        }

        public IReportShema ShemaIntf
        {
            get { return prShema; }
        }

        #endregion

        #region prDocument Document

        private IDocumentReport prDocument;

        /// <summary>
        /// The value must be non-null, because the subscription lines dereference it. Handlers on
        /// the previous document are removed with fresh delegate instances; this works because
        /// delegate equality compares target and method. Every assignment rebuilds the whole
        /// report, even when the same document is assigned again.
        /// </summary>
        public IDocumentReport Document {
            get { return prDocument; }
            set 
            {
                if (prDocument != null) {
                    prDocument.FieldChange -= new EventDocumentReportField(prDocument_FieldChange);
                    prDocument.TableChange -= new EventDocumentReportTable(prDocument_TableChange);
                }
                prDocument = value;
                prDocument.FieldChange += new EventDocumentReportField(prDocument_FieldChange);
                prDocument.TableChange += new EventDocumentReportTable(prDocument_TableChange);
                BuildReport();
            }
        }

        void prDocument_TableChange(object sender, DocumentReportTableChangeEventArgs args)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Finds every data row whose TableRowIndex equals the changed row and whose template has a
        /// DB cell bound to the changed table and field. PageRefresh is raised once per such page;
        /// the dictionary suppresses duplicates when several matching rows share a page. With no
        /// subscribers the scan is skipped entirely.
        /// </summary>
        void prDocument_FieldChange(object sender, DocumentReportFieldChangeEventArgs args)
        {
            // 2.1.124 - если применяется простановка, ленивый режим и т.п. - надо вызывать BuildCurrentPage
            if (PageRefresh == null) return;
            Dictionary<int, bool> pages = new Dictionary<int, bool>();
            for (int i = 0; i < DataRow.Count; i++)
            {
                ReportDataRow rdr = DataRow[i];
                if (rdr.TableRowIndex == args.Row)
                {
                    for (int j = 0; j < rdr.RowTemplate.Cells.Count; j++)
                    {
                        ReportDBCell cel = rdr.RowTemplate.Cells[j] as ReportDBCell;
                        if (cel != null && cel.Table == args.Table && cel.FieldName == args.Field && !pages.ContainsKey(rdr.Page))
                        {
                            pages[rdr.Page] = true;
                            EventReportPageArgs eap = new EventReportPageArgs(rdr.Page);
                            PageRefresh(this, eap);
                        }
                    }
                }
            }
        }

        #endregion

        #region PageFlags

        /// <summary>
        /// Indexes into DataRow of the first row of each page, in page order. The list is rebuilt
        /// at the end of CalckPage and again when AddSpecPageFlagsIfNeeded prepends its page.
        /// PagesFirstRowList exposes the same list instance as a non-generic IList.
        /// </summary>
        private List<int> _PagesFirstRow = new List<int>();
        public List<int> PagesFirstRow
        {
            get { return _PagesFirstRow; }
        }
        public System.Collections.IList PagesFirstRowList
        {
            get { return _PagesFirstRow; }
        }

        /// <summary>
        /// Stored only; nothing in this class reads the zoom when building.
        /// </summary>
        private decimal prReportZoom = 1; //формирование отчета при перестройке отчета с учетом текущего return Zoom
        public decimal ReportZoom 
        {
            get { return prReportZoom; }
            set { prReportZoom = value; } //декларирование значения Zoom происходит

        }
        public float RepZoom
        {
            get { return (float)(float)ReportZoom; }
        }

        private List<ReportDataRow> prListDataRow = new List<ReportDataRow>();
        /// <summary>
        /// The page count is taken from the last row in the list, so it relies on rows being in
        /// page order; it is 0 for an empty list. PrintPageCount drops one page when the
        /// non-printable flags page has been prepended.
        /// </summary>
        public int AllPageCount { get { return prListDataRow.Count != 0 ? prListDataRow[prListDataRow.Count - 1].Page : 0; } }
        public int PrintPageCount { get { return PageFlagsEnabled ? AllPageCount - 1 : AllPageCount; } }
        public List<ReportDataRow> DataRow { get { return prListDataRow; } }
        public System.Collections.IList DataRowList { get { return prListDataRow; } }

        /// <summary>
        /// Trailing page-footer rows of the local build path, with their summed template height.
        /// CalckPage reserves that height on every page and clones these rows onto the end of each
        /// page except the last, which keeps the originals.
        /// </summary>
        private List<ReportDataRow> _MainFooterRows = new List<ReportDataRow>();
        private float _MainFooterHeight = 0;
        /// <summary>
        /// The last data row that contains a REP_KS cell. Unless _RepKSRowHiden is set, a clone of
        /// it is placed at the bottom of each page but the last.
        /// </summary>
        private ReportDataRow _RepKSFooterPageRow = null;
        private bool _RepKSRowHiden = false;
        public bool RepKSRowHiden { get { return _RepKSRowHiden; } set { _RepKSRowHiden = value; } }

        /// <summary>
        /// Always true for group-detail document codes. Otherwise the first call scans every DB
        /// cell of the schema and asks the document for its field info, and the first field with
        /// IsGrpDetails true makes the answer true. The result is cached for the object's lifetime,
        /// and Document must be set before the first read.
        /// </summary>
        private bool? _IsGroupDetailsReport = null;
        public bool IsGroupDetailsReport {
            get
            {
                if (IsGroupDetailBlank)
                {
                    return true;
                }
                if (!_IsGroupDetailsReport.HasValue)
                {
                    foreach (ReportRow rr in Shema.Rows)
                    {
                        foreach (ReportCell cl in rr.Cells)
                        {
                            if (cl is ReportDBCell)
                            {
                                ReportDBCell dbc = (cl as ReportDBCell);
                                FieldInfo fi = Document.GetTableFieldInfo(dbc.Table, dbc.FieldName, dbc.IsSummary);
                                if (fi.IsGrpDetails.HasValue)
                                {
                                    if (fi.IsGrpDetails.Value)
                                    {
                                        _IsGroupDetailsReport = true;
                                        return _IsGroupDetailsReport.Value;
                                    }
                                }
                            }
                        }
                    }
                    _IsGroupDetailsReport = false;
                }
                return _IsGroupDetailsReport.Value;
            }
        }

        /// <summary>
        /// Per-table caches for pagination, keyed by table number (0 for MAIN). They hold the data
        /// row counts and the summed heights of the repeating footer rows. CalckPage clears both on
        /// each run.
        /// </summary>
        private Dictionary<int, int> tableRowCountList = new Dictionary<int, int>();
        private Dictionary<int, float> footersHeight;

        // 2.1.42 построение отчета
        public void BuildReport()
        {
            // Fragment group indexes must exist before BuildFirst, because CalckPage's break logic
            // compares them. Fonts are shrunk after the rows are built, so this build measures
            // with the old font sizes and the new sizes take effect on the next build.
            changedPageList = new List<int>();
            BuildFragmentGrpIndexes();
            BuildFirst(false);
            RecalcTextCellsFont();
        }
        // 2.1.59 определяем порядковый номер группы для блока строк
        private void BuildFragmentGrpIndexes()
        {
            // Consecutive schema rows sharing both FragmentType and GrpID get the same index,
            // starting at 1, and each change of either value starts the next index. For example,
            // rows (PageHeader,1),(PageHeader,1),(Data,1),(PageHeader,2) get 1,1,2,3.
            if (Shema.Rows.Count == 0) return;
            FragRowType prevType = Shema.Rows[0].FragmentType;
            int prevGrp = Shema.Rows[0].GrpID;
            int grpIndex = 1;
            foreach (ReportRow rr in Shema.Rows)
            {
                if (prevType == rr.FragmentType && prevGrp == rr.GrpID)
                {
                    rr.FragmentGrpIndex = grpIndex;
                }
                else
                {
                    prevType = rr.FragmentType;
                    prevGrp = rr.GrpID;
                    grpIndex++;
                    rr.FragmentGrpIndex = grpIndex;
                }
            }
        }

        // 2.2.183 - перерасчет высоты ячеек - рекомендация выполненить перерасчет ячеек из документации
        private void RecalcTextCellsFont()
        {
            // Each non-blank text cell is shrunk in steps of 1% of its font size until the wrapped
            // text is no more than half a line taller than the cell's inner pixel height. A size
            // of 10 becomes 9.9, then 9.801, and so on. Any exception stops the whole pass
            // silently; the finally block still releases the drawing objects.
            Bitmap DummyBitmap = new Bitmap(1, 1);
            Graphics gImage = Graphics.FromImage(DummyBitmap);
            try
            {
                gImage.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                foreach (ReportRow rr in Shema.Rows) 
                {
                    foreach (ReportCell cl in rr.Cells) 
                    {
                        ReportTextCell tc = cl as ReportTextCell;
                        if (tc != null && !String.IsNullOrEmpty(tc.Text) && !String.IsNullOrEmpty(tc.Text.Trim())) 
                        {
                            // A cell is skipped only when it is both vertical and in a
                            // fixed-height row; every other non-blank text cell is checked.
                            if (!tc.VerticalDirection || !rr.FixedHeight) 
                            {
                                float Height = 0;
                                float OneLineHeight = 0;
                                // Inner size in pixels, with margins removed and then floored. For
                                // example, a width of 2.0 with margins of 0.1 at 96 DPI gives 1.8
                                // × 96 = 172.8, which becomes 172.
                                int PixelWidth = (int)Math.Floor(Convert.ToDecimal(((tc.Width - tc.MarginLeft - tc.MarginRight) * PrDpi)));
                                int PixelHeight = (int)Math.Floor(Convert.ToDecimal(((tc.Height - tc.MarginTop - tc.MarginBottom) * PrDpi)));
                                StringFormat format = tc.Format;
                                System.Drawing.Font font = tc.Font;
                                bool needResize = false;
                                while (true) 
                                {
                                    // The first character of the text is measured as the one-line
                                    // reference height, so the loop tolerates an overflow of up to
                                    // half of that height.
                                    OneLineHeight = gImage.MeasureString(tc.Text[0].ToString(), font, PixelWidth, format).Height;
                                    Height = gImage.MeasureString(tc.Text, font, PixelWidth, format).Height;
                                    if (PixelHeight < Height && Math.Abs(PixelHeight - Height) > OneLineHeight / 2) 
                                    {
                                        float newSize = font.Size - font.Size / 100;
                                        font = new System.Drawing.Font(font.FontFamily, newSize, font.Style, font.Unit);
                                        needResize = true;
                                    }
                                    else break;
                                }
                                // The cell is updated only when at least one shrink step happened,
                                // so cells that already fit keep their font data untouched.
                                if (needResize)
                                    tc.SetFontData(font.FontFamily.Name, font.Size, font.Style, font.Unit);
                            }
                        }
                    }
                }
            }
            catch
            {
            } 
            finally 
            {
                gImage.Dispose();
                DummyBitmap.Dispose();
            }
        }

        // 2.1.42 формирование списка строк отчета по модели и данным документа
        internal void BuildFirst(bool view_as_blank)
        {
            // The edited-cell cache depends on the row list, so it is cleared with it. The header
            // and footer dictionaries start empty and are filled only by the group-detail builder
            // or by the local path below.
            prListDataRow.Clear();
            _HasOnlyOneEditedCell = null;
            Dictionary<int, List<ReportDataRow>> pageHeaderRows = new Dictionary<int, List<ReportDataRow>>();
            Dictionary<int, List<ReportDataRow>> pageFooterRows = new Dictionary<int, List<ReportDataRow>>();
            // The two special code sets replace the list wholesale with ReportBuilder output. Only
            // the group-detail builder fills the header and footer dictionaries; the paged builder
            // leaves them empty, so no rows are repeated at breaks. Both paths still go through
            // CalckPage and the flags check below.
            if (IsPagesBlank)
            {
                prListDataRow = null;
                prListDataRow = ReportBuilder.BuildPagedReport(Document, prShema, DocCharCode);
            }
            else if (IsGroupDetailBlank)
            {
                prListDataRow = null;
                prListDataRow = ReportBuilder.BuildGroupDetailReport(Document, prShema, ref pageHeaderRows, ref pageFooterRows, _RepKSRowHiden, _RepKSFooterPageRow);
            }
            else
            {
                // The first and last schema indexes of the current run of rows sharing one Table.
                // A last index of -1 means the run has not been closed yet, so the expansion loop
                // below adds nothing.
                int tableFirstRow = 0;
                int tableLastRow = -1;
                int rowIndex = -1;
                foreach (ReportRow rr in prShema.Rows)
                {
                    rowIndex++;
                    // rowIndex still advances for hidden rows, so it always stays equal to the
                    // schema index of rr.
                    if (ReportBuilder.IsHiddenRow(Document, rr)) continue;

                    ReportDataRow rdr = new ReportDataRow();
                    rdr.RowTemplate = prShema.Rows[rowIndex];
                    // строки заголовка страницы
                    if (rdr.RowTemplate.FragmentType == FragRowType.PageHeader
                        && (rdr.RowTemplate.PrintSett == 3 || rdr.RowTemplate.PrintSett == 0))
                    {
                        if (!pageHeaderRows.ContainsKey(rdr.RowTemplate.GrpID))
                        {
                            pageHeaderRows.Add(rdr.RowTemplate.GrpID, new List<ReportDataRow>());
                        }
                        pageHeaderRows[rdr.RowTemplate.GrpID].Add(rdr);
                        if (rdr.RowTemplate.PrintSett == 0)
                        {
                            prListDataRow.Add(rdr);
                        }
                        continue;
                    }
                    // строки нижнего колонтитула страницы
                    if (rdr.RowTemplate.FragmentType == FragRowType.PageFooter
                        && (rdr.RowTemplate.PrintSett == 3 || rdr.RowTemplate.PrintSett == 0))
                    {
                        // With REP_KS hidden, any footer row holding a REP_KS cell is left out
                        // completely, both from the flow and from the repeating footers.
                        if (_RepKSRowHiden)
                        {
                            bool hasRepKS = false;
                            for (int c = 0; c < rdr.RowTemplate.Cells.Count; c++)
                            {
                                ReportDBCell dbc = rdr.RowTemplate.Cells[c] as ReportDBCell;
                                if (dbc != null && dbc.FieldName == "REP_KS")
                                {
                                    hasRepKS = true;
                                    break;
                                }
                            }
                            if (hasRepKS) continue;
                        }
                        // Footers are grouped only when GrpID is above zero, while headers accept
                        // any GrpID. Both dictionaries are later looked up by the table number
                        // parsed from "TABn", so GrpID picks the table a row repeats for, and 0
                        // matches MAIN.
                        if (rdr.RowTemplate.GrpID > 0 && !pageFooterRows.ContainsKey(rdr.RowTemplate.GrpID))
                        {
                            pageFooterRows.Add(rdr.RowTemplate.GrpID, new List<ReportDataRow>());
                        }
                        if (rdr.RowTemplate.GrpID > 0)
                        {
                            pageFooterRows[rdr.RowTemplate.GrpID].Add(rdr);
                        }
                        if (rdr.RowTemplate.PrintSett == 0)
                        {
                            prListDataRow.Add(rdr);
                        }
                        continue;
                    }
                    // Summary rows are kept only for PrintSett 0, 1, 2 or 4; every other value
                    // drops the row from the list.
                    if (rdr.RowTemplate.FragmentType == FragRowType.Summary)
                    {
                        int printSett = rdr.RowTemplate.PrintSett;
                        if (printSett != 0 && printSett != 1 && printSett != 2 && printSett != 4) continue;
                        prListDataRow.Add(rdr);
                    }
                    else
                    {
                        prListDataRow.Add(rdr);
                    }

                    // определяем границы блока строк таблицы
                    if (rowIndex > 0 && prShema.Rows[rowIndex - 1].Table != rdr.RowTemplate.Table)
                    {
                        tableFirstRow = rowIndex;
                    }
                    if (rowIndex == prShema.Rows.Count - 1 || prShema.Rows[rowIndex + 1].Table != rdr.RowTemplate.Table)
                    {
                        tableLastRow = rowIndex;
                    }
                    // When a row closes a block, copies of the block's schema rows are appended
                    // for table rows 1 to count-1; row 0 is the set already added. For example,
                    // rows A,B of TAB1 with 3 data rows give A,B (row 0), A,B (row 1), A,B (row
                    // 2). The block then restarts after this row.
                    if (Document != null)
                    {
                        // размножаем блок строк таблицы по количеству строк данных
                        for (int tableRow = 1; tableRow < Document.GetTableRowCount(rdr.RowTemplate.Table); tableRow++)
                        {
                            for (int r = tableFirstRow; r <= tableLastRow; r++)
                            {
                                ReportDataRow nrow = new ReportDataRow();
                                nrow.TableRowIndex = tableRow;
                                nrow.RowTemplate = prShema.Rows[r];
                                prListDataRow.Add(nrow);
                            }
                        }
                        if (tableFirstRow <= tableLastRow)
                        {
                            tableFirstRow = rowIndex + 1;
                            tableLastRow = -1;
                        }
                    }
                }

                // 2.1.49 строки основного футера
                _MainFooterRows.Clear();
                _MainFooterHeight = 0;
                for (int i = prListDataRow.Count - 1; i >= 0; i--)
                {
                    ReportDataRow rdr = prListDataRow[i];
                    if (rdr.RowTemplate.FragmentType != FragRowType.PageFooter
                        || (rdr.RowTemplate.PrintSett != 3 && rdr.RowTemplate.PrintSett != 0))
                    {
                        break;
                    }
                    _MainFooterRows.Insert(0, rdr);
                    _MainFooterHeight += rdr.RowTemplate.Height;
                }

                // строка с ячейкой REP_KS
                _RepKSFooterPageRow = null;
                for (int i = prListDataRow.Count - 1; i >= 0; i--)
                {
                    if (_RepKSFooterPageRow != null) break;
                    ReportDataRow rdr = prListDataRow[i];
                    ReportRow rr = rdr.RowTemplate;
                    for (int c = 0; c < rr.Cells.Count; c++)
                    {
                        ReportDBCell dbc = rr.Cells[c] as ReportDBCell;
                        if (dbc != null && dbc.FieldName == "REP_KS")
                        {
                            rdr.pageFooter = rdr.RowTemplate.FragmentType == FragRowType.PageFooter;
                            _RepKSFooterPageRow = rdr;
                            if (_RepKSRowHiden)
                            {
                                prListDataRow.Remove(rdr);
                            }
                            _MainFooterRows.Remove(rdr);
                            break;
                        }
                    }
                }
                // For these codes no REP_KS row is repeated per page.
                if (DocCharCode == "J0500102" || DocCharCode == "J0500103" || DocCharCode == "F0500103" || DocCharCode == "J0500104"
                    || DocCharCode == "F0500104" || DocCharCode == "J0500105" || DocCharCode == "F0500105")
                {
                    _RepKSFooterPageRow = null;
                }
            }
            CalckPage(pageHeaderRows, pageFooterRows, view_as_blank);
            AddSpecPageFlagsIfNeeded();
        }

        // Строчка, в которой содержится ячейка с FieldName = REP_KS, выбрасывается в отдельное свойство _RepKSFooterPageRow.
        // Если _RepKSRowHiden == false, то в ряды, которые попадают под нижнюю границу ставится ряд с ячейкой REP_KS
        // иначе ячейку просто не отображаем на форме.
        private void CalckPage(Dictionary<int, List<ReportDataRow>> pageHeaderRows, Dictionary<int, List<ReportDataRow>> pageFooterRows, bool view_as_blank)
        {
            // Sums the template heights of the repeating footer rows per table number.
            // GetFooterHeight later reserves that space before each break test.
            if (footersHeight == null)
            {
                footersHeight = new Dictionary<int, float>();
            }
            else
            {
                footersHeight.Clear();
            }
            foreach (int tableInd in pageFooterRows.Keys)
            {
                foreach (ReportDataRow footerRow in pageFooterRows[tableInd])
                {
                    if (footersHeight.ContainsKey(tableInd))
                    {
                        footersHeight[tableInd] += footerRow.RowTemplate.Height;
                    }
                    else
                    {
                        footersHeight.Add(tableInd, footerRow.RowTemplate.Height);
                    }
                }
            }
            // MAIN is seeded with one data row so it never asks the document. Other tables are
            // counted lazily in InsertFooterAndHeader.
            tableRowCountList.Clear();
            tableRowCountList.Add(0, 1);
            Bitmap DummyBitmap = new Bitmap(1, 1);
            Graphics gImage = Graphics.FromImage(DummyBitmap);
            PagesFirstRow.Clear();
            // Layout starts at the top margin of page 1. PageSize is reset to the default size and
            // gains one entry per new page, so page n uses PageSize[n-1].
            float yPos = Shema.Margin.Top;
            int newPage = 1; 
            int prevPage = 0;
            int pageRow = 0;
            prShema.PageSize.Clear();
            prShema.PageSize.Add(prShema.DefPageSize);
            int prLst = prListDataRow.Count;
            
            // Для каждой строки
            for (int i = 0; i < prLst; i++)
            {
                float calcHeight = 0;
                ReportDataRow rdr = prListDataRow[i];
                rdr.PageRow = pageRow;
                rdr.Y = yPos;
                if (this.Document != null)
                {
                    gImage.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
                    foreach (ReportCell cel in rdr.RowTemplate.Cells) // Для каждой ячейки
                    {
                        ReportDBCell dbCel = cel as ReportDBCell;

                        // Only unsplit DB cells are measured. The row's height becomes the tallest
                        // measured value, or the template height if that is larger.
                        if (dbCel != null && dbCel.SplitToCells == 0) // Если мы работаем с базовой ячейкой
                        {
                            string value;
                            int digits;

                            string pict;
                            // MAIN fields are always read at row 0; table fields are read at the
                            // row's own TableRowIndex.
                            FieldInfo fi = Document.GetTableFieldAllInfo(dbCel.Table, dbCel.Table == "MAIN" ? 0 : rdr.TableRowIndex, dbCel.FieldName, dbCel.IsSummary, out value, out pict, out digits);
                            // In blank view the field name stands in for the value. Measurement
                            // below happens only outside blank view, so in blank view every row
                            // keeps its template height.
                            if (view_as_blank)
                            {
                                value = fi.FieldName.ToUpper().Trim();
                            }

                            string frmType = fi.FieldType.ToUpper();

                            if (!string.IsNullOrEmpty(value) && (frmType == "STRING" || frmType == "VBDICTIONARY" || frmType == "FLOAT" || frmType == "LONG"))
                            {
                                bool need_not_calc = false;
                                if (!view_as_blank)
                                {
                                    if (frmType == "FLOAT" || (frmType == "VBDICTIONARY" && fi.DicType == "FLOAT"))
                                    {
                                        // Values of two characters or fewer skip float formatting,
                                        // so "5" or "12" is measured as stored.
                                        if (value.Length > 2)
                                            value = MELVILIA.Report.Control.ReportView.GetFloatFormatedValue(nullFormatedValue, umDigit, includeFloatSep, dbCel, value, digits, CurrentDecimalSeparator, FloatSep, fi.ZeroNotNull);
                                    }
                                    // The group separator is removed and parentheses become a
                                    // minus sign before parsing. With a space separator, "(1
                                    // 234,50)" becomes "-1234,50". A parsed value is then replaced
                                    // by UkrCurrency.Str output, using the cell's Digits, or
                                    // UmDigit when Digits is negative.
                                    if (dbCel.IsNumStr)
                                    {
                                        double outDouble;
                                        string adjustVal = value;
                                        if (adjustVal.Contains(FloatSep))
                                        {
                                            adjustVal = adjustVal.Replace(FloatSep, "");
                                        }
                                        if (adjustVal.Contains("(") && adjustVal.Contains(")"))
                                        {
                                            adjustVal = adjustVal.Replace("(", "-").Replace(")", "");
                                        }
                                        if (Double.TryParse(adjustVal, out outDouble))
                                        {
                                            bool need_curr = dbCel.IsNumStrWithOutCurr;
                                            if (DocCharCode == "J0700202" || DocCharCode == "F0700202" || DocCharCode == "J0700205" || DocCharCode == "F0700205"
                                                || DocCharCode == "S2870202")
                                            {
                                                need_curr = true; // 2.1.178 Об'єм фінансування грн (без прописью)
                                            }
                                            int digs = dbCel.Digits >= 0 ? dbCel.Digits : UmDigit;
                                            value = UkrCurrency.Str(outDouble, !need_curr, digs, UserShortCurrencyFormat, "ua");
                                        }
                                    }
                                    // Non-numeric-string fields with MaxLength from 1 to 4 are not
                                    // measured, so such cells never grow the row.
                                    if (fi.MaxLength >= 1 && fi.MaxLength < 5 && !dbCel.IsNumStr)
                                    {
                                        need_not_calc = true;
                                    }
                                }

                                if (!need_not_calc)
                                {
                                    float tmpHeight = 0;
                                    int PixelWidth = (int)Math.Floor(Convert.ToDecimal(((dbCel.Width - dbCel.MarginLeft - dbCel.MarginRight) * PrDpi)));

                                    StringFormat format = dbCel.Format;
                                    // This replaces every flag of the StringFormat returned by
                                    // Format with NoClip alone.
                                    format.FormatFlags = StringFormatFlags.NoClip;
                                    if (!view_as_blank)
                                    {
                                        // The measured pixel height divided by DPI returns to
                                        // schema units. It is capped at three quarters of the
                                        // current page height, so an 11.69-high page caps one cell
                                        // at 8.7675.
                                        tmpHeight = gImage.MeasureString(value, dbCel.Font, PixelWidth, format).Height / PrDpi; //2.2.78
                                        if (tmpHeight > Shema.PageSize[newPage - 1].Height / 4f * 3f) // заглушка, чтобы не расширялось почти вся страница
                                        {
                                            tmpHeight = Shema.PageSize[newPage - 1].Height / 4f * 3f;
                                        }
                                        calcHeight = Math.Max(calcHeight, tmpHeight);
                                    }
                                }
                            }
                        }
                    }
                }

                // Fixed-height rows ignore measurement. Y is assigned before yPos advances, so
                // each row starts where the previous one ended.
                rdr.Height = rdr.RowTemplate.FixedHeight ? rdr.RowTemplate.Height : Math.Max(rdr.RowTemplate.Height, calcHeight);
                yPos += rdr.Height;
                
                pageRow++; // переход на следующую строку
                if (prevPage != newPage)
                {
                    prevPage = newPage;
                }
                rdr.Page = newPage; // определяем страницу

                // определяем нужно ли переводить на новую страницу
                if (prListDataRow.Count > i + 1)
                {
                    float nextRowsHeight = GetFooterHeight(i) + _MainFooterHeight;
                    float rowsHeight = rdr.Height;
                    for (int j = i + 1; j < prListDataRow.Count; j++)
                    {
                        // 2.1.89
                        if (!prListDataRow[j].RowTemplate.KeepPrevious)
                        {
                            break;
                        }
                        rowsHeight += prListDataRow[j].RowTemplate.Height;
                    }
                    // ненужно заполнение ячеек, иначе может 1000 строка не попасть на страничку
                    if (yPos + nextRowsHeight >= Shema.PageSize[newPage - 1].Height - Shema.Margin.Bottom)
                    {
                        int ind = prListDataRow[i].RowTemplate.FragmentGrpIndex;
                        bool pgFragment = false;
                        float pgFragmentHeight = 0;

                        // нужно перейти на новую страницу
                        for (int k = i; k > 0; k--)
                        {
                            if (prListDataRow[k - 1].Page < newPage)
                            {
                                i = k;
                                InsertFooterAndHeader(ref i, ref prLst, pageHeaderRows, pageFooterRows);

                                newPage++;
                                pageRow = 0;
                                yPos = Shema.Margin.Top;
                                prShema.PageSize.Add(prShema.PageSize[prShema.PageSize.Count - 1]);
                                break;
                            }
                            // уже перешли на новую страницу, а нам нужно опять определить будет ли эта строка
                            // помещаться на предыдущей странице
                            ReportDataRow rr = prListDataRow[k];
                            //  поить вместе с нижним колонтитулом на странице 
                            if (rr.Y + rr.Height + nextRowsHeight < Shema.PageSize[newPage - 1].Height - Shema.Margin.Bottom)
                            {
                                //сохраняем строки заглавия таблицы
                                if (rr.RowTemplate.FragmentGrpIndex == ind
                                && rr.RowTemplate.FragmentType == FragRowType.PageHeader)
                                {
                                    prListDataRow[k].Page = 0;
                                    prListDataRow[k].PageRow = 0;
                                    pgFragmentHeight = prListDataRow[k].Height;
                                    prListDataRow[k].Height = 0;
                                    prListDataRow[k].Y = 0;
                                    pgFragment = true;
                                    continue;
                                }

                                if (pgFragment)
                                {
                                    //сбрасываем разрыв в случае неиспользования фрагментов
                                    pgFragment = false;
                                }
                                // Lines of the same data row of a table are moved together, so one
                                // table row is never split across pages.
                                if (prListDataRow[k].RowTemplate.Table != "MAIN"
                                    && prListDataRow[k].RowTemplate.Table == prListDataRow[k + 1].RowTemplate.Table
                                    && prListDataRow[k].TableRowIndex == prListDataRow[k + 1].TableRowIndex)
                                {
                                    // Если строки остаются не обработанными, то продолжаем перенос входящего раздела следующего документа
                                }
                                else if (prListDataRow[k].RowTemplate.Table == "MAIN" && prListDataRow[k].RowTemplate.KeepPrevious
                                    && GetFragmentHeight(k) + pgFragmentHeight + nextRowsHeight < (Shema.PageSize[newPage - 1].Height - Shema.Margin.Bottom) / 4f * 3f)
                                {
                                }
                                else if (prListDataRow[k].RowTemplate.Table == "MAIN" && prListDataRow[k + 1].RowTemplate.Table != "MAIN"
                                    && GetFragmentHeight(k) + pgFragmentHeight + nextRowsHeight < (Shema.PageSize[newPage - 1].Height - Shema.Margin.Bottom) / 4f * 3f)
                                {
                                    ind = prListDataRow[k].RowTemplate.FragmentGrpIndex;// фрагмент продолжается
                                }
                                else
                                {
                                    // Если строки остаются не обработанными, то продолжаем перенос входящего раздела следующего документа
                                    i = k;
                                    InsertFooterAndHeader(ref i, ref prLst, pageHeaderRows, pageFooterRows);

                                    newPage++;
                                    pageRow = 0;
                                    yPos = Shema.Margin.Top;
                                    prShema.PageSize.Add(prShema.PageSize[prShema.PageSize.Count - 1]);
                                    break;
                                }
                            }

                            //если необходимо перешли на новую страницу, а на предыдущей строки остались 
                            //под новый фрагмонтент
                            prListDataRow[k].Page = 0;
                            prListDataRow[k].PageRow = 0;
                            pgFragmentHeight = prListDataRow[k].Height;
                            prListDataRow[k].Height = 0;
                            prListDataRow[k].Y = 0;
                        }
                    }
                    // заставляем перейти на новую страницу и перерисовать строчку в правильном месте
                    if (prListDataRow[i + 1].RowTemplate.StartFromNewPage)
                    {
                        newPage++;
                        pageRow = 0;
                        yPos = Shema.Margin.Top;
                        if (prListDataRow[i + 1].RowTemplate.PortraitPageFormat)
                        {
                            SizeF sz = prShema.PageSize.Count == 0 ? prShema.DefPageSize : prShema.PageSize[prShema.PageSize.Count - 1];
                            prShema.PageSize.Add(new SizeF(sz.Height, sz.Width));
                        }
                        else
                        {
                            prShema.PageSize.Add(prShema.PageSize[prShema.PageSize.Count - 1]);
                        }
                    }
                }
            }
            gImage.Dispose();
            DummyBitmap.Dispose();

            // 2.1.49 добаляем к списку строки основного футера
            if (_MainFooterHeight > 0)
            {
                int curPage = prListDataRow[0].Page;
                for (int i = 0; i < prLst; i++)
                {
                    ReportDataRow rdr = prListDataRow[i];
                    if (rdr.Page != curPage)
                    {
                        curPage = rdr.Page;
                        foreach (ReportDataRow frow in _MainFooterRows)
                        {
                            ReportDataRow lastRow = prListDataRow[i - 1];
                            ReportDataRow nrow = frow.Clone() as ReportDataRow;
                            nrow.Page = lastRow.Page;
                            nrow.PageRow = lastRow.PageRow + 1;
                            nrow.Y = lastRow.Y + lastRow.Height;
                            nrow.Height = nrow.RowTemplate.Height;
                            nrow.pageHeader = false;
                            nrow.pageFooter = true;
                            prListDataRow.Insert(i, nrow);
                            i++;
                        }
                        prLst = prListDataRow.Count;
                    }
                }
            }

            // 2.1.124 добавляем на каждую страницу данные о системе
            if (_RepKSFooterPageRow != null && !_RepKSRowHiden)
            {
                int curPage = prListDataRow[0].Page;
                for (int i = 0; i < prLst; i++)
                {
                    ReportDataRow rdr = prListDataRow[i];
                    if (rdr.Page != curPage)
                    {
                        ReportDataRow lastRow = prListDataRow[i - 1];
                        ReportDataRow ksRow = _RepKSFooterPageRow.Clone() as ReportDataRow;
                        ksRow.Page = lastRow.Page;
                        ksRow.PageRow = lastRow.PageRow + 1;
                        ksRow.Y = Shema.PageSize[lastRow.Page - 1].Height - Shema.Margin.Bottom;
                        if (ksRow.Y < lastRow.Y + lastRow.Height)
                        {
                            ksRow.Y = lastRow.Y + lastRow.Height;
                        }
                        ksRow.pageHeader = false;
                        ksRow.pageFooter = true;
                        prListDataRow.Insert(i, ksRow);
                        curPage = rdr.Page;
                        prLst = prListDataRow.Count;
                        i++;
                    }
                }
            }

            // Rows still on page 0 are skipped when recording each page's first row index.
            prevPage = 0;
            prLst = prListDataRow.Count;
            for (int i = 0; i < prLst; i++)
            {
                ReportDataRow rdr = prListDataRow[i];
                if (rdr.Page > 0 && prevPage != rdr.Page)
                {
                    PagesFirstRow.Add(i);
                    prevPage = rdr.Page;
                }
            }
        }

        private float GetFragmentHeight(int fromRowInd)
        {
            // Sums the heights of consecutive rows of the same fragment group walking backwards
            // from fromRowInd. Groups indexed 0 or 1 give 0, and row 0 is never counted because
            // the loop stops at index 1.
            int fragmentGrpI = prListDataRow[fromRowInd].RowTemplate.FragmentGrpIndex;
            float fHeight = 0;
            if (fragmentGrpI < 2) return fHeight;
            for (int i = fromRowInd; i > 0; i--)
            {
                ReportDataRow row = prListDataRow[i];
                if (row.RowTemplate.FragmentGrpIndex == fragmentGrpI)
                {
                    fHeight += row.Height;
                }
                else break;
            }
            return fHeight;
        }

        private float GetFooterHeight(int fromRowInd)
        {
            string table = string.Empty;
            int tableInd = 0;
            float footerHeight = 0;
            table = prListDataRow[fromRowInd].RowTemplate.Table;
            // MAIN maps to 0; any other table name must be "TAB" followed by digits, so "TAB3"
            // gives 3, or Convert.ToInt32 throws.
            tableInd = (table == "MAIN") ? 0 : Convert.ToInt32(table.Replace("TAB", ""));
            if (footersHeight.ContainsKey(tableInd))
            {
                footerHeight = footersHeight[tableInd];
            }
            return footerHeight;
        }

        private void InsertFooterAndHeader(ref int index, ref int list_data_row_count, Dictionary<int, List<ReportDataRow>> pageHeaderRows, Dictionary<int, List<ReportDataRow>> pageFooterRows)
        {
            // Clones of the table's footers go right after the breaking row, and clones of its
            // headers go after those. The index then moves to just before the first page-0 row, so
            // the caller's i++ lands on it. For example, a break at row 40 with 2 footers puts
            // them at 41 and 42, with headers from 43.
            int startInd = index;
            string table = prListDataRow[index].RowTemplate.Table;
            int tableInd = (table == "MAIN") ? 0 : Convert.ToInt32(table.Replace("TAB", ""));
            int trCount = 0;
            if (!tableRowCountList.ContainsKey(tableInd))
            {
                // The document is asked for each table's row count only once per CalckPage run.
                trCount = Document.GetTableRowCount(table);
                tableRowCountList.Add(tableInd, trCount);
            }
            else
            {
                trCount = tableRowCountList[tableInd];
            }
            List<ReportDataRow> footerRows = pageFooterRows.ContainsKey(tableInd) ? pageFooterRows[tableInd] : null;
            List<ReportDataRow> headerRows = pageHeaderRows.ContainsKey(tableInd) ? pageHeaderRows[tableInd] : null;

            // вставляем на следующую страничку
            InsertPageFooterRow(index, ref list_data_row_count, footerRows, table, trCount);
            if (footerRows != null) index += footerRows.Count;
            InsertPageHeaderRow(index, ref list_data_row_count, headerRows, table, trCount);

            for (int j = startInd - 1; j < list_data_row_count; j++)
            {
                if (prListDataRow[j].Page == 0)
                {
                    index = j - 1;
                    break;
                }
            }
        }

        private void InsertPageHeaderRow(int i, ref int list_data_row_count, List<ReportDataRow> pageHeaderRows, string table_name, int table_row_count)
        {
            if (pageHeaderRows == null) return;
            if (pageHeaderRows.Count == 0) return;
            // Header clones get page 0 and zero height, so the main loop lays them out on the new
            // page from their template. Nothing is repeated when the breaking row belongs to a
            // table's last data row, since nothing of that table follows.
            int cur_ind = i + 1;

            if (table_name != "MAIN" && prListDataRow[i].TableRowIndex >= table_row_count - 1)
            {
                return;
            }
            foreach (ReportDataRow footerRow in pageHeaderRows)
            {
                ReportDataRow nrow = footerRow.Clone() as ReportDataRow;
                nrow.Page = 0;
                nrow.Height = 0;
                nrow.PageRow = 0;
                nrow.Y = 0;
                nrow.pageHeader = true;
                nrow.pageFooter = false;
                prListDataRow.Insert(cur_ind, nrow);
                cur_ind++;
            }
            list_data_row_count = prListDataRow.Count;
        }

        private float GetFooterHeight(List<ReportDataRow> pageFooterRows)
        {
            // Returns the sum of the footer rows' template heights, or 0 for a null list.
            float res = 0;
            if (pageFooterRows == null) return res;
            foreach (ReportDataRow footerRow in pageFooterRows)
            {
                res += footerRow.RowTemplate.Height;
            }
            return res;
        }

        private void InsertPageFooterRow(int i, ref int list_data_row_count, List<ReportDataRow> pageFooterRows, string table_name, int table_row_count)
        {
            if (pageFooterRows == null) return;
            if (pageFooterRows.Count == 0) return;
            // Footer clones take the previous row's page and stack directly under it. Like
            // headers, they are skipped after a table's last data row; MAIN always gets them.
            int cur_ind = i + 1;

            if (table_name != "MAIN" && prListDataRow[i].TableRowIndex >= table_row_count - 1)
            {   
                return;
            }
            foreach (ReportDataRow footerRow in pageFooterRows)
            {
                ReportDataRow lastRow = prListDataRow[cur_ind - 1];
                ReportDataRow nrow = footerRow.Clone() as ReportDataRow;
                nrow.Page = lastRow.Page;
                nrow.PageRow = lastRow.PageRow + 1;
                nrow.Y = lastRow.Y + lastRow.Height;
                nrow.Height = nrow.RowTemplate.Height;
                nrow.pageHeader = false;
                nrow.pageFooter = true;
                prListDataRow.Insert(cur_ind, nrow);
                cur_ind++;
            }
            list_data_row_count = prListDataRow.Count;
        }

        /// <summary>
        /// For these codes the whole row list comes from ReportBuilder.BuildPagedReport.
        /// </summary>
        internal bool IsPagesBlank
        {
            get
            {
                return DocCharCode == "ФПЕН5" || DocCharCode == "ФПЕН6"
                    || DocCharCode == "СП_ПІД_П" || DocCharCode == "СП" || DocCharCode == "P0303001" 
                    || DocCharCode == "P0304001" || DocCharCode == "P0410B01" || DocCharCode == "P0409B01"
                    || DocCharCode == "P0408B01" || DocCharCode == "P0407B01" || DocCharCode == "P0406B01"
                    || DocCharCode == "P0405B01" || DocCharCode == "E0409C01" || DocCharCode == "E0408C01"
                    || DocCharCode == "E0407C01" || DocCharCode == "E0406C01" || DocCharCode == "E0405C01"
                    || DocCharCode == "E0409D01" || DocCharCode == "E0408D01" || DocCharCode == "E0407D01"
                    || DocCharCode == "E0406D01" || DocCharCode == "E0405D01" || DocCharCode == "P0801B01"
                    || DocCharCode == "E0409F01" || DocCharCode == "E0408F01" || DocCharCode == "E0407F01" 
                    || DocCharCode == "E0406F01" || DocCharCode == "E0405F01" || DocCharCode == "E0409G01" 
                    || DocCharCode == "E0408G01" || DocCharCode == "E0407G01" || DocCharCode == "E0406G01" 
                    || DocCharCode == "E0405G01" || DocCharCode == "E0409H01" || DocCharCode == "E0408H01"  
                    || DocCharCode == "E0407H01" || DocCharCode == "E0406H01" || DocCharCode == "E0405H01"
                    || DocCharCode == "E0409I01" || DocCharCode == "E0408I01"  || DocCharCode == "E0407I01"
                    || DocCharCode == "E0406I01" || DocCharCode == "E0405I01" || DocCharCode == "J3040508"
                    || DocCharCode == "J3040608" || DocCharCode == "J3040708" || DocCharCode == "J3040808"
                    || DocCharCode == "J3040908" || DocCharCode == "F3040508" || DocCharCode == "F3040608"
                    || DocCharCode == "F3040708" || DocCharCode == "F3040808" || DocCharCode == "F3040908";
            }
        }

        /// <summary>
        /// For these codes the row list comes from ReportBuilder.BuildGroupDetailReport, and
        /// IsGroupDetailsReport is always true. The check reads the field directly rather than
        /// DocCharCode, which gives the same value.
        /// </summary>
        internal bool IsGroupDetailBlank
        {
            get
            {
                return docCharCode == "S0400111" || docCharCode == "S0400113" ||  docCharCode == "S0400114" 
                    || docCharCode == "S0400115" || docCharCode == "S0400116" || docCharCode == "S0400117" 
                    || docCharCode == "S0400118" || docCharCode == "S1101210" || docCharCode == "S0400119"
                    || docCharCode == "MFBZF101" || docCharCode == "DM030101" || docCharCode == "DMC30101"
                    || docCharCode == "DMI30101" || docCharCode == "DMK30101" || docCharCode == "MK886001" 
                    || docCharCode == "MK886101" || docCharCode == "MK886201" || docCharCode == "MK887001" 
                    || docCharCode == "MK887101" || docCharCode == "MK887201"  || docCharCode == "MKP11001"
                    || docCharCode == "UOP40114" || docCharCode == "PD030303"; 
            }
        }

        private bool? _IsRnnDoc = null;
        private bool? _IsNewRnnDoc = null;

        internal bool IsRnnDoc
        {
            get
            {
                // The environment's IReportDictionary decides when one is registered; otherwise
                // the built-in list below is used. The answer is cached for the object's lifetime,
                // so changing DocCharCode later does not refresh it.
                if (!_IsRnnDoc.HasValue)
                {
                    _IsRnnDoc = false;
                    IReportDictionary dict = MELVILIAEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReportDictionary)) as IReportDictionary;
                    if (dict != null)
                    {
                        _IsRnnDoc = dict.IsRnnDoc(DocCharCode);
                    }
                    else
                    {
                        List<string> rnnDocs = new List<string>(new string[] {"J1201501", "J1201502", "F1201502", "J1200802", 
                            "J1202402", "J1202002", "F1202002", "J1209001", "J1209401", "J1201503", "F1201503", "J1200803",
                            "J1209002", "J1200804", "J1201504", "J1209402", "J1209003", "F1201504", "J1201505", "J1200805",
                            "J1209005", "J1209405", "F1201505", "J1201506", "J1200806", "J1209006", "J1209406", "F1201506",
                            "J1201507", "J1200807", "J1209007", "J1209407", "F1201507"
                        });
                        _IsRnnDoc = rnnDocs.Contains(DocCharCode);
                    }
                }
                return (bool)_IsRnnDoc;
            }
        }

        internal bool IsNewRnnDoc
        {
            get
            {
                // Same lookup and caching as IsRnnDoc. Every code in this fallback list also
                // appears in the IsRnnDoc fallback list.
                if (!_IsNewRnnDoc.HasValue)
                {
                    _IsNewRnnDoc = false;
                    IReportDictionary dict = MELVILIAEnvironment.CurrEnvironment.Provider.GetObject(typeof(IReportDictionary)) as IReportDictionary;
                    if (dict != null)
                    {
                        _IsNewRnnDoc = dict.IsNewRnnDoc(DocCharCode);
                    }
                    else
                    {
                        List<string> rnnDocs = new List<string>(new string[] {"J1201505", "J1200805", "J1209005", "J1209405", "F1201505"
                            ,"J1201506", "J1200806", "J1209006", "J1209406", "F1201506", "J1201507", "J1200807", "J1209007", "J1209407", "F1201507"
                            });
                        _IsNewRnnDoc = rnnDocs.Contains(DocCharCode);
                    }
                }
                return (bool)_IsNewRnnDoc;
            }
        }

        public Dictionary<string, string> RnnFieldList
        {
            get
            {
                // A lazily built map of four field-name pairs, for example "TAB1_A8" to "TAB1_A7".
                // The same instance is returned on every read.
                if (_RnnFieldList == null)
                {
                    _RnnFieldList = new Dictionary<string, string>();
                    _RnnFieldList.Add("TAB1_A8", "TAB1_A7");
                    _RnnFieldList.Add("TAB1_A10", "TAB1_A9");
                    _RnnFieldList.Add("TAB1_A12", "TAB1_A11");
                    _RnnFieldList.Add("TAB1_A14", "TAB1_A13");
                }
                return _RnnFieldList;
            }
        }
        private Dictionary<string, string> _RnnFieldList = null;

        private void AddSpecPageFlagsIfNeeded()
        {
            // A flags page is added only when the schema defines flag items and none of them
            // occurs anywhere in the schema. The method reads flags[0] to flags[2] and cell
            // indexes 0 to 4 of each loaded row, so it needs at least three items and five cells
            // per row. Document must be set.
            if (Shema.FlagsConstItems == null) return;

            string[] flags = new string[Shema.FlagsConstItems.Length];
            bool[] isEmptyFlags = new bool[Shema.FlagsConstItems.Length];
            int index = 0;
            foreach (string[] strArray in Shema.FlagsConstItems)
            {
                bool notInDoc = !Shema.HasAnyOccurrenceInReportShema(strArray);
                isEmptyFlags[index] = notInDoc;
                index++;
            }

            // isEmpty is the AND of all per-item results; one item found in the schema cancels the
            // whole page.
            bool isEmpty = true;
            foreach (bool emptyItem in isEmptyFlags)
            {
                isEmpty &= emptyItem;
            }
            if (!isEmpty) return;

            for (int i = 0; i < flags.Length; i++)
            {
                // The first name of each item is registered in the document as a string check-box
                // field of MAIN, so the new cells can bind to it.
                flags[i] = Shema.FlagsConstItems[i][0];
                Document.AddDocCheckBoxPropertyInfo("MAIN", flags[i], typeof(string));
            }


            bool IsEmpty1 = true;
            ReportRow rr1;
            // Each row is rebuilt from an embedded serialized resource through ReportRow's
            // serialization constructor. These row objects are new, so the changes below never
            // touch the schema's rows.
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(MELVILIA.Report.Properties.Resources.N1_BIN))
            using (SerializationContext sc = new SerializationContext(ms))
            {
                StreamingContext stc = new StreamingContext(StreamingContextStates.All, sc);
                rr1 = new ReportRow(null, stc);
            }

            foreach (ReportCell cel in rr1.Cells)
            {
                ReportDBCell dbCel = cel as ReportDBCell;
                if (dbCel != null)
                {
                    // An empty flag name marks the row as not to be shown and leaves its cells
                    // unbound. IsEmptyN therefore means "include row N".
                    if (string.IsNullOrEmpty(flags[0]))
                    {
                        IsEmpty1 = false;
                        break;
                    }
                    dbCel.FieldName = flags[0];
                }
            }
            // Cell 1 takes cell 0's X and widens to the usable width minus cells 3 and 4. Cells 3
            // and 4 then follow it. For example, 8.27 - 0.8 - 0.4 - 0.5 - 0.5 gives 6.07. The
            // second Remove drops the former cell 2, because indexes shift after the first
            // removal, so three cells remain.
            rr1.Cells[1].OffsetX = rr1.Cells[0].OffsetX;
            float newWidth = Shema.DefPageSize.Width - Shema.Margin.Left - Shema.Margin.Right - rr1.Cells[3].Width - rr1.Cells[4].Width;

            if (rr1.Cells[1] is ReportTextCell) ((ReportTextCell)rr1.Cells[1]).Text = string.Empty;
            rr1.Cells[1].Width = newWidth;
            rr1.Cells[1].BorderLeftWidth = 1;
            rr1.Cells[1].BorderRigthWidth = 1;
            rr1.Cells[3].OffsetX = rr1.Cells[1].OffsetX + newWidth;
            rr1.Cells[4].OffsetX = rr1.Cells[1].OffsetX + newWidth + rr1.Cells[3].Width;
            rr1.Cells.Remove(rr1.Cells[0]);
            rr1.Cells.Remove(rr1.Cells[1]);

            bool IsEmpty2 = true;
            ReportRow rr2;
            using (System.IO.MemoryStream ms2 = new System.IO.MemoryStream(MELVILIA.Report.Properties.Resources.N2_BIN))
            using (SerializationContext sc2 = new SerializationContext(ms2))
            {
                StreamingContext stc2 = new StreamingContext(StreamingContextStates.All, sc2);
                rr2 = new ReportRow(null, stc2);
            }

            foreach (ReportCell cel in rr2.Cells)
            {
                ReportDBCell dbCel = cel as ReportDBCell;
                if (dbCel != null)
                {
                    if (string.IsNullOrEmpty(flags[1]))
                    {
                        IsEmpty2 = false;
                        break;
                    }
                    dbCel.FieldName = flags[1];
                }
            }
            // Same reshaping as the first row, applied to the second resource row.
            rr2.Cells[1].OffsetX = rr2.Cells[0].OffsetX;
            newWidth = Shema.DefPageSize.Width - Shema.Margin.Left - Shema.Margin.Right - rr2.Cells[3].Width - rr2.Cells[4].Width;

            if (rr2.Cells[1] is ReportTextCell) ((ReportTextCell)rr2.Cells[1]).Text = string.Empty;
            rr2.Cells[1].Width = newWidth;
            rr2.Cells[1].BorderLeftWidth = 1;
            rr2.Cells[1].BorderRigthWidth = 1;
            rr2.Cells[3].OffsetX = rr2.Cells[1].OffsetX + newWidth;
            rr2.Cells[4].OffsetX = rr2.Cells[1].OffsetX + newWidth + rr2.Cells[3].Width;
            rr2.Cells.Remove(rr2.Cells[0]);
            rr2.Cells.Remove(rr2.Cells[1]);

            bool IsEmpty3 = true;
            ReportRow rr3;
            using (System.IO.MemoryStream ms3 = new System.IO.MemoryStream(MELVILIA.Report.Properties.Resources.N3_BIN))
            using (SerializationContext sc3 = new SerializationContext(ms3))
            {
                StreamingContext stc3 = new StreamingContext(StreamingContextStates.All, sc3);
                rr3 = new ReportRow(null, stc3);
            }

            foreach (ReportCell cel in rr3.Cells)
            {
                ReportDBCell dbCel = cel as ReportDBCell;
                if (dbCel != null)
                {
                    if (string.IsNullOrEmpty(flags[2]))
                    {
                        IsEmpty3 = false;
                        break;
                    }
                    dbCel.FieldName = flags[2];
                }
            }
            // Same reshaping again, applied to the third resource row.
            rr3.Cells[1].OffsetX = rr3.Cells[0].OffsetX;
            newWidth = Shema.DefPageSize.Width - Shema.Margin.Left - Shema.Margin.Right - rr3.Cells[3].Width - rr3.Cells[4].Width;

            if (rr3.Cells[1] is ReportTextCell) ((ReportTextCell)rr3.Cells[1]).Text = string.Empty;
            rr3.Cells[1].Width = newWidth;
            rr3.Cells[1].BorderLeftWidth = 1;
            rr3.Cells[1].BorderRigthWidth = 1;
            rr3.Cells[3].OffsetX = rr3.Cells[1].OffsetX + newWidth;
            rr3.Cells[4].OffsetX = rr3.Cells[1].OffsetX + newWidth + rr3.Cells[3].Width;
            rr3.Cells.Remove(rr3.Cells[0]);
            rr3.Cells.Remove(rr3.Cells[1]);

            // The rows stack from the top margin, and each included row pushes the next one down
            // by its height.
            float yPos = Shema.Margin.Top;

            ReportDataRow rdr1 = new ReportDataRow();
            rdr1.Height = rr1.Height;
            rdr1.Page = 1;
            rdr1.TableRowIndex = 0;
            rdr1.Y = yPos;
            rdr1.RowTemplate = rr1;
            if (IsEmpty1)
            {
                yPos += rr1.Height;
            }
            ReportDataRow rdr2 = new ReportDataRow();
            rdr2.Height = rr2.Height;
            rdr2.Page = 1;
            rdr2.TableRowIndex = 0;
            rdr2.Y = yPos;
            rdr2.RowTemplate = rr2;
            if (IsEmpty2)
            {
                yPos += rr2.Height;
            }
            ReportDataRow rdr3 = new ReportDataRow();
            rdr3.Height = rr3.Height;
            rdr3.Page = 1;
            rdr3.TableRowIndex = 0;
            rdr3.Y = yPos;
            rdr3.RowTemplate = rr3;

            // Every existing row moves down one page, then the included rows are inserted at the
            // front in order 1, 2, 3. All of them end up non-printable, which is what
            // PageFlagsEnabled detects.
            if (IsEmpty1 || IsEmpty2 || IsEmpty3)
            {
                List<ReportDataRow> newList = new List<ReportDataRow>();
                foreach (ReportDataRow rdr in prListDataRow)
                {
                    int p = rdr.Page;
                    rdr.Page++;
                }
                int ind = 0;
                if (IsEmpty3)
                {
                    if (ind == 0) rdr3.Printable = false;
                    rdr3.PageRow = ind;
                    prListDataRow.Insert(0, rdr3);
                    newList.Insert(0, rdr3);
                }
                if (IsEmpty2)
                {
                    if (ind == 0) rdr2.Printable = false;
                    rdr2.PageRow = ind;
                    prListDataRow.Insert(0, rdr2);
                    newList.Insert(0, rdr2);
                    ind++;
                }
                if (IsEmpty1)
                {
                    rdr1.PageRow = ind;
                    rdr1.Printable = false;
                    prListDataRow.Insert(0, rdr1);
                    newList.Insert(0, rdr1);
                    ind++;
                }
                // Outer borders are drawn only on the top edge of the first inserted row and the
                // bottom edge of the last one.
                foreach (ReportCell cl in newList[0].RowTemplate.Cells)
                {
                    cl.BorderTopWidth = 1;
                }
                ReportDataRow last = newList[newList.Count - 1];
                foreach (ReportCell cl in last.RowTemplate.Cells)
                {
                    cl.BorderBottomWidth = 1;
                }
                // The new first page uses the default width. Its height is the bottom margin plus
                // the running yPos plus the last inserted row's height. Inserting at index 0 keeps
                // PageSize aligned with the shifted page numbers.
                Shema.PageSize.Insert(0, new SizeF(Shema.DefPageSize.Width, Shema.Margin.Bottom + yPos + last.Height));

                PagesFirstRow.Clear();
                int prevPage = 0;
                for (int i = 0; i < prListDataRow.Count; i++)
                {
                    ReportDataRow rdr = prListDataRow[i];
                    if (prevPage != rdr.Page)
                    {
                        PagesFirstRow.Add(i);
                        prevPage = rdr.Page;
                    }
                }
            }
        }

        // 2.2.148 - добавили возможность для Таблицы 4 - не выводить большие промежутки в заполнении при одной ячейке - прилепит ее к верхней границе области и обрежет нижнюю
        internal bool HasOnlyOneEditedCell
        {
            get
            {
                // Counts editable DB cells over all data rows, skipping cells the view marks not
                // editable or the document reports as read-only for that row. Counting stops once
                // it passes 2, which is enough to tell the ≤1 case. BuildFirst clears the cache.
                if (!_HasOnlyOneEditedCell.HasValue)
                {
                    int c = DataRow.Count;
                    int cellCount = 0;
                    for (int i = 0; i < c; i++)
                    {
                        if (cellCount > 2) break;
                        ReportDataRow row = DataRow[i];
                        for (int j = row.RowTemplate.Cells.Count, l = 0; l < j; l++)
                        {
                            if (cellCount > 2) break;
                            ReportDBCell dbc = (row.RowTemplate.Cells[l] as ReportDBCell);
                            if (dbc == null) continue;
                            if (ReportView.FieldNotEditable(dbc, Document)) continue;
                            if (!Document.GetTableFieldEditable(dbc.Table, DataRow[i].TableRowIndex, dbc.FieldName)) continue;
                            cellCount++;
                        }
                    }
                    _HasOnlyOneEditedCell = cellCount <= 1;
                }
                return _HasOnlyOneEditedCell.Value;
            }
        }
        private bool? _HasOnlyOneEditedCell = null;

        public bool PageFlagsEnabled {
            get
            {
                // True only when the first row of the first page is non-printable, as with the
                // prepended flags page.
                if (PagesFirstRow.Count == 0) return false;
                return !prListDataRow[PagesFirstRow[0]].Printable;
            }
        }
        private bool? _HasDifferencePageOrientation = null;
        public bool HasDifferencePageOrientation
        {
            get
            {
                // Compares the widths of neighbouring pages; any change means mixed orientation.
                // For example, widths 8.27, 8.27, 11.69 give true. The result is cached and not
                // reset by later builds.
                if (!_HasDifferencePageOrientation.HasValue)
                {
                    SizeF s = Shema.PageSize[0];
                    foreach (SizeF size in Shema.PageSize)
                    {
                        if (s.Width != size.Width)
                        {
                            _HasDifferencePageOrientation = true;
                            break;
                        }
                        s = size;
                    }
                    if (!_HasDifferencePageOrientation.HasValue) _HasDifferencePageOrientation = false;
                }
                return _HasDifferencePageOrientation.Value;
            }
        }

        public bool Incoming 
        {
            get
            {
                return prShema.Incoming;
            }
        }
        #endregion

        #endregion

        #region SerializationAndDispose

        public Report(SerializationInfo info, StreamingContext context)
        {
            // Only the schema is restored, so Document must be assigned again before the report
            // has rows.
            prShema = info.GetValue("shema", typeof(ReportShema)) as ReportShema;
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Writes the schema under the same "shema" key the deserializing constructor reads.
            info.AddValue("shema", this.Shema);
        }

        public void Dispose()
        {
            // Disposes every data row and drops all references. Document event handlers are
            // removed by RemoveEventHandlers, not here.
            _PagesFirstRow = null;
            docFieldSplitCells = null;
            changedPageList = null;
            _RepKSFooterPageRow = null;
            foreach (ReportDataRow rdr in prListDataRow)
            {
                rdr.Dispose();
            }
            prListDataRow = null;
            prShema = null;
            prDocument = null;
        }

        #endregion

        #region PrivateMethods //######################################################################################################################

        #region RebuildControl

        // 2.2.75 Для перестроения отчета
        // Определяем содержит ли отдельная ячейка информацию которая вызовет 
        // увеличение высоты строки, если да то необходимо перестроить весь вид с нуля
        internal bool NeedRebuildReport(ReportDBCell dbCell, int row_index, string prev_value)
        {
            // Formats the cell's current value the same way CalckPage does and measures it against
            // prev_value at the cell's inner width. It returns true when the two heights differ by
            // more than half a line; an empty value counts as one line. For example, with a
            // 15-pixel line, 45 against 15 differs by 30 > 7.5, so a rebuild is needed. row_index
            // indexes DataRow, not the schema.
            bool res = false;
            Bitmap DummyBitmap = new Bitmap(1, 1);
            Graphics gImage = Graphics.FromImage(DummyBitmap);
            gImage.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SystemDefault;
            if (dbCell != null && dbCell.SplitToCells == 0)
            {
                string value;
                int digits;
                string pict;
                FieldInfo fi = Document.GetTableFieldAllInfo(dbCell.Table, dbCell.Table == "MAIN" ? 0 : prListDataRow[row_index].TableRowIndex, dbCell.FieldName, dbCell.IsSummary, out value, out pict, out digits);
                string frmType = fi.FieldType.ToUpper();

                if (frmType == "STRING" || frmType == "VBDICTIONARY" || frmType == "FLOAT")
                {
                    if (frmType == "FLOAT" || (frmType == "VBDICTIONARY" && fi.DicType == "FLOAT"))
                    {
                        value = MELVILIA.Report.Control.ReportView.GetFloatFormatedValue(nullFormatedValue, umDigit, includeFloatSep, dbCell, value, digits, CurrentDecimalSeparator, FloatSep, fi.ZeroNotNull);
                    }

                    if (dbCell.IsNumStr)
                    {
                        double outDouble;
                        string adjustVal = value;
                        if (adjustVal.Contains(FloatSep))
                        {
                            adjustVal = adjustVal.Replace(FloatSep, "");
                        }
                        if (adjustVal.Contains("(") && adjustVal.Contains(")"))
                        {
                            adjustVal = adjustVal.Replace("(", "-").Replace(")", "");
                        }
                        if (Double.TryParse(adjustVal, out outDouble))
                        {
                            bool need_curr = dbCell.IsNumStrWithOutCurr;
                            if (DocCharCode == "J0700202" || DocCharCode == "F0700202" || DocCharCode == "J0700205" || DocCharCode == "F0700205"
                                || DocCharCode == "S2870202")
                            {
                                need_curr = true; // 2.1.178 Об'єм фінансування грн (без прописью)
                            }
                            int digs = dbCell.Digits >= 0 ? dbCell.Digits : UmDigit;
                            value = UkrCurrency.Str(outDouble, !need_curr, digs, UserShortCurrencyFormat, "ua"); // 2.1.177 суммы прописью гривна
                        }
                    }
                    float Height = 0;
                    float prevHeight = 0;
                    int PixelWidth = (int)Math.Floor(Convert.ToDecimal(((dbCell.Width - dbCell.MarginLeft - dbCell.MarginRight) * PrDpi)));
                    StringFormat format = dbCell.Format;

                    float OneLineHeight = gImage.MeasureString("A", dbCell.Font, PixelWidth, format).Height;
                    if (String.IsNullOrEmpty(value))
                    {
                        Height = OneLineHeight;
                    }
                    else
                    {
                        Height = gImage.MeasureString(value, dbCell.Font, PixelWidth, format).Height;
                    }

                    if (String.IsNullOrEmpty(prev_value))
                    {
                        prevHeight = OneLineHeight;
                    }
                    else
                    {
                        prevHeight = gImage.MeasureString(prev_value, dbCell.Font, PixelWidth, format).Height;
                    }

                    if (Math.Abs(prevHeight - Height) > OneLineHeight / 2f) // если значения ячейки отличны больше чем на пол строки ... 
                    {
                        res = true;
                    }
                }
            }
            gImage.Dispose();
            DummyBitmap.Dispose();
            return res;
        }

        #endregion

        public void RemoveEventHandlers()
        {
            // Detaches this report from the current document's change events, as the Document
            // setter does for a replaced document.
            if (prDocument != null) {
                prDocument.FieldChange -= new EventDocumentReportField(prDocument_FieldChange);
                prDocument.TableChange -= new EventDocumentReportTable(prDocument_TableChange);
            }
        }



        #endregion

        public bool IncludePDFMetaData { get; set; }
    }
}
