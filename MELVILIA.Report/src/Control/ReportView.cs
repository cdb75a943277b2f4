/*
 * A WinForms user control that shows a multi-page report as a vertical stack of PageView controls
 * inside a docked panel, with its own two scroll bars. Each page gets a top offset in a keyed
 * list. On every scroll or redraw, the control works out which pages meet the viewport, attaches
 * and draws those pages and positions them, while pages out of view drop their image and are moved
 * away. It also moves the editing input control between database cells across rows and columns,
 * honouring view mode, the partial-edit field list and editability rules. Rebuild regenerates the
 * report, reconciles the page objects with the new page count and restores the previously active
 * cell. Static helpers format numeric values, look up field errors and print or export pages to
 * bitmap, Graphics or PDF.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using MELVILIA.Common;
using SkiaSharp;

namespace MELVILIA.Report.Control
{
    /// <summary>
    /// Owns the Report assigned to it: Dispose also disposes that Report. Page numbers passed in by
    /// callers are 1-based, while _Pages and _PageTopLocList are indexed from zero.
    /// </summary>
    public class ReportView : UserControl
    {
        /// <summary>
        /// Posted to both scroll bars at the end of ConfigureScrollBar when a bar's size was
        /// changed there.
        /// </summary>
        private const uint ENABLE_PAINT_MSG = 0x8000;
        /// <summary>
        /// Captions of the four context menu items built in GetCtrlContextMenu, tagged in order
        /// with the Copy, Cut, Paste and Undo actions.
        /// </summary>
        public const string EditCtrlOper1 = "Скопіювати";
        public const string EditCtrlOper2 = "Вирізати";
        public const string EditCtrlOper3 = "Вставити";
        public const string EditCtrlOper4 = "Відмінити";
        public const string ToolTipErrorCaption = "Опис помилки!";
        public const string ToolErorrMess = "Помилка:";
        public const string ToolNoteMess = "Опис поля:";

        /// <summary>
        /// Message box caption and validation messages used when input does not pass checks;
        /// ErrorCaption is shown by ValidateActivePageCtrl through MsgBoxError.
        /// </summary>
        public const string ErrorCaption = "Помилка!";
        public const string DateFormatError = "Невірний формат дати";
        public const string DateMinError = "Дата менше допустимої";
        public const string DateMaxError = "Дата більше допустимої";
        public const string FloatFormatError = "Невірний формат числового типу";
        public const string SprValNotFountError = "Вказане значення відсутнє в довіднику. Будь ласка, оберіть значення з довідника!";

        /// <summary>
        /// Only stored and returned here; the view itself does not read it.
        /// </summary>
        private bool _AllowNegativeValue = true;
        public bool AllowNegativeValue
        {
            get
            {
                return _AllowNegativeValue;
            }
            set
            {
                _AllowNegativeValue = value;
            }
        }

        /// <summary>
        /// Mirrored into Report.includeFloatSep by this setter, by the Report setter and by
        /// SetIncludeFloatSepParam, so the report always sees the view's current choice.
        /// </summary>
        private bool _IncludeFloatSep = true;
        public bool IncludeFloatSep
        {
            get
            {
                return _IncludeFloatSep;
            }
            set
            {
                _IncludeFloatSep = value;
                if (Report != null)
                    Report.includeFloatSep = this._IncludeFloatSep;
            }
        }

        /// <summary>
        /// Lets subclasses copy the view's float-separator choice into a report that is not (yet)
        /// the one held by the Report property.
        /// </summary>
        protected void SetIncludeFloatSepParam(Report report)
        {
            report.includeFloatSep = this._IncludeFloatSep;
        }

        /// <summary>
        /// Counts the PageView objects actually created, which on a 32-bit process can be fewer
        /// than the report's AllPageCount (see InitReportPages).
        /// </summary>
        public int VisiblePageCount
        {
            get
            {
                return this._Pages.Count;
            }
        }

        /// <summary>
        /// Row and cell of the active input before a rebuild; -1 means none. Rebuild reads them to
        /// restore focus and then resets both to -1.
        /// </summary>
        internal int _BeforeRebuildActiveRow = -1;
        internal int _BeforeRebuildActiveCell = -1;
        private Padding _PageMargin = new Padding(20, 20, 20, 20);
        private bool IsFocused = false;

        /// <summary>
        /// Names of the fields that may be edited in partial edit mode; every focus routine skips
        /// database cells whose FieldName is not in this list.
        /// </summary>
        private List<string> _PartialEditedFieldsList = new List<string>();
        /// <summary>
        /// False whenever the field list changes; SortedPartialEditFields then rebuilds its sorted
        /// copy on next read.
        /// </summary>
        private bool _PartialEditFieldsSorted = true;
        private List<string> _SortedPartialEditFields = new List<string>();

        /// <summary>
        /// Set by InitReportPages when the report has more than 3000 pages. In that mode pages are
        /// not added to the container up front, and DisableAllPages detaches pages that scroll out
        /// of view.
        /// </summary>
        private bool _IsLargeDoc = false;
        private List<string> _DontShowSprList = null;
        private bool _ViewNote = false;

        /// <summary>
        /// Highest page number for which Rebuild creates a PageView, and which a 32-bit process
        /// keeps in InitReportPages. Print, draw and image export build a temporary PageView for
        /// pages above it.
        /// </summary>
        internal const int MaxPageCount = 8999;

        /// <summary>
        /// Passed to every page draw and to PDF export; ExportPageImage passes false instead of
        /// this value.
        /// </summary>
        private bool? _PrintDocRek = null;

        /// <summary>
        /// Re-entrancy guard: Rebuild returns early while it is true and clears it in its finally
        /// block.
        /// </summary>
        internal volatile bool _BeginRebuild;

        /// <summary>
        /// Page whose input currently has focus; replaced in page_Enter, which first unfocuses the
        /// previous page.
        /// </summary>
        private PageView _ActivePage;

        /// <summary>
        /// Brushes for editable database cells and for the error tooltip background; both are
        /// created lazily by the Color property setters, and the getters fall back to a fixed light
        /// colour while they are null.
        /// </summary>
        private Brush _DBCellBrush;
        private Brush _DBEErrorCellBrush;

        /// <summary>
        /// All PageView objects in page order; index k holds the page numbered k+1.
        /// </summary>
        private PageViewCollWrapper _Pages;

        private Report _Report;

        /// <summary>
        /// Marker object placed in the tooltip label's Tag by ShowBtToolTip, so HideBtToolTip hides
        /// the label only when it shows a button tip and not a field note or error.
        /// </summary>
        private object _TipBtAddDelMockTag = new object();
        private Label lToolTipLabel;
        private ToolTip toolTip;
        private string CellNameToolTip;
        private int TableRowIndexToolTip;
        private IContainer components;
        private Infragistics.Win.UltraWinScrollBar.UltraScrollBar vScrollBar;
        private Infragistics.Win.UltraWinScrollBar.UltraScrollBar hScrollBar;

        public List<string> DontShowSprList
        {
            get
            {
                return _DontShowSprList;
            }
            set
            {
                _DontShowSprList = value;
            }
        }

        public bool ViewNote
        {
            get
            {
                return _ViewNote;
            }
            set
            {
                _ViewNote = value;
            }
        }

        public bool? PrintDocRek
        {
            get
            {
                return _PrintDocRek;
            }
            set
            {
                _PrintDocRek = value;
            }
        }

        internal bool _ViewMode = false;
        private bool _BlankViewMode = false;
        private bool _PartialEditMode = false;
        /// <summary>
        /// Maps a zero-based page index to the y offset of that page's top in document coordinates,
        /// margins included; CalcScrollRegion and ScrollForControl turn these offsets into screen
        /// positions.
        /// </summary>
        private PageViewTopLocListWrapper _PageTopLocList;

        private Panel _ScrollCornerPanel;

        private ContextMenuStrip _CtrlContextMenu;

        /// <summary>
        /// Backing delegates for the public events declared further down; they are internal so
        /// PageView code can invoke them.
        /// </summary>
        internal EventHandler _DocFieldChangingEventHandler;
        internal EventHandler _DocFieldChangedEventHandler;
        internal EventHandler<ReportDrawCellArgs> _DrawBlankValueEventHandler;
        internal FocusControlHandler _FocusControl;
        /// <summary>
        /// Non-zero while the FocusControl handlers are running; FireFocusControlEvent uses it to
        /// skip nested firing.
        /// </summary>
        internal int _FocusControlEventLock = 0;

        private Panel _DocContainer;
        private Panel _RightInfo;

        private Color _HighlightColor;

        internal EventHandler _PagePrintedToPDF;

        #region Constructor
        /// <summary>
        /// Builds the layout after the designer part has created the scroll bars. _Pages and
        /// _PageTopLocList are created last, so the Resize handler checks for null.
        /// </summary>
        public ReportView()
        {
            InitializeComponent();

            // The document panel fills the control and holds the PageViews; the right info panel
            // is docked right and starts hidden.
            _DocContainer = new Panel();
            _DocContainer.Parent = this;
            _DocContainer.Dock = DockStyle.Fill;

            _RightInfo = new Panel();
            _RightInfo.Parent = this;
            _RightInfo.Dock = DockStyle.Right;
            _RightInfo.Width = 200;
            _RightInfo.Visible = false;      

            // In WinForms docking, the control at the front of the z-order is docked last, so the
            // Fill panel takes only the space left by the right panel; the scroll bars are then
            // raised above it so they overlay the pages.
            _DocContainer.BringToFront();
            this.vScrollBar.BringToFront();
            this.hScrollBar.BringToFront();

            // Shown only when both scroll bars are visible, to fill the square where they meet
            // (see ConfigureScrollBar).
            _ScrollCornerPanel = new Panel();
            _ScrollCornerPanel.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
            _Pages = new PageViewCollWrapper(this);
            _PageTopLocList = new PageViewTopLocListWrapper(this);
        }
        #endregion

        /// <summary>
        /// On first load, when pages already exist and none is active, the first page becomes
        /// active and its input control takes focus.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (this._ActivePage == null 
                && this._Pages != null
                && this._Pages.Count > 0)
            {
                this._ActivePage = this._Pages[0];
                this._ActivePage.PageActiveCtrl.Focus();
            }
        }

        #region Properties

        public PageView ActivePage
        {
            get
            {
                return this._ActivePage;
            }
        }

        public bool PartialEditMode
        {
            get
            {
                return this._PartialEditMode;
            }
        }

        internal List<string> PartialEditedFieldsList
        {
            get
            {
                return this._PartialEditedFieldsList;
            }
        }

        /// <summary>
        /// Returns a sorted copy of the partial-edit field list, rebuilt only after the list has
        /// changed. The copy is the same List instance each time, so callers see it refill on the
        /// next rebuild.
        /// </summary>
        public List<string> SortedPartialEditFields
        {
            get
            {
                if(!this._PartialEditFieldsSorted)
                {
                    this._PartialEditFieldsSorted = true;
                    this._SortedPartialEditFields.Clear();
                    this._SortedPartialEditFields.AddRange(this._PartialEditedFieldsList); 
                    this._SortedPartialEditFields.Sort();
                }
                return this._SortedPartialEditFields;
            }
        }

        /// <summary>
        /// Pass-through to the report's digit count; reads give 0 and writes are dropped while no
        /// report is attached.
        /// </summary>
        [Browsable(false)]
        public int UmDigit
        {
            get
            {
                if (Report == null)
                    return 0;

                return Report.UmDigit;
            }
            set
            {
                if (Report == null)
                    return;

                Report.UmDigit = value;
            }
        }

        public Padding PageMargin
        {
            get
            {
                return _PageMargin;
            }
            set
            {
                _PageMargin = value;
            }
        }

        /// <summary>
        /// Looks up the document's null display text for a field, with the table name upper-cased
        /// and trimmed. When the document has none (null), the report-wide NullFormatedValue is
        /// used instead.
        /// </summary>
        public string GetNullFormatedValue(string table, string fieldName)
        {
            string res = Report.Document.GetNullFormattedValue(table.ToUpper().Trim(), fieldName);
            if (res == null)
            {
                return Report.NullFormatedValue;
            }
            return res;
        }

        /// <summary>
        /// These overloads return the given formatted value unchanged unless it is null, in which
        /// case they return the report's null or all-null display text.
        /// </summary>
        public string GetNullFormatedValue(string fldFormatedValue)
        {
            if (fldFormatedValue == null)
            {
                return Report.NullFormatedValue;
            }
            return fldFormatedValue;
        }

        public static string GetNullFormatedValue(Report report, string fldFormatedValue)
        {
            if (fldFormatedValue == null)
            {
                return report.NullFormatedValue;
            }
            return fldFormatedValue;
        }

        public string GetAllNullFormatedValue(string fldFormatedValue)
        {
            if (fldFormatedValue == null)
            {
                return Report.AllNullFormatedValue;
            }
            return fldFormatedValue;
        }

        public static string GetAllNullFormatedValue(Report report, string fldFormatedValue)
        {
            if (fldFormatedValue == null)
            {
                return report.AllNullFormatedValue;
            }
            return fldFormatedValue;
        }

        /// <summary>
        /// With no report attached, reads return " -" and writes are ignored; otherwise the value
        /// lives on the Report.
        /// </summary>
        [Browsable(false)]
        public string NullFormatedValue
        {
            get
            {
                if (Report == null)
                    return " -";

                return Report.NullFormatedValue;
            }
            set
            {
                if (Report == null)
                    return;

                Report.NullFormatedValue = value;
            }
        }

        /// <summary>
        /// Same pass-through pattern as NullFormatedValue, but the default without a report is an
        /// empty string.
        /// </summary>
        [Browsable(false)]
        public string AllNullFormatedValue
        {
            get
            {
                if (Report == null)
                    return String.Empty;

                return Report.AllNullFormatedValue;
            }
            set
            {
                if (Report == null)
                    return;

                Report.AllNullFormatedValue = value;
            }
        }

        [Browsable(false)]
        public bool UserShortCurrencyFormat
        {
            get
            {
                if (Report == null)
                    return false;

                return Report.UserShortCurrencyFormat;
            }
            set
            {
                if (Report == null)
                    return;

                Report.UserShortCurrencyFormat = value;
            }
        }

        /// <summary>
        /// Assigning null detaches the report without disposing it. Assigning a different instance
        /// pushes the view's IncludeFloatSep into it; reassigning the same instance does nothing.
        /// </summary>
        public Report Report
        {
            get
            {
                return _Report;
            }
            set
            {
                if (value == null)
                {
                    _Report = null;
                    return;
                }

                if (!Object.ReferenceEquals(_Report, value))
                {
                    _Report = value;
                    if (_Report.includeFloatSep != this._IncludeFloatSep)
                    {
                        _Report.includeFloatSep = this._IncludeFloatSep;
                    }
                }
            }
        }

        /// <summary>
        /// The getter reports the brush colour, or light yellow (255,255,192) when none is set. The
        /// setter makes a new SolidBrush and hands it to every existing page; pages created later
        /// receive it in InitReportPages and Rebuild.
        /// </summary>
        public Color DBCellBrush
        {
            get
            {
                if (_DBCellBrush != null)
                    return ((SolidBrush)_DBCellBrush).Color;
                else
                    return Color.FromArgb(255, 255, 192);
            }
            set
            {
                _DBCellBrush = new SolidBrush(value);
                foreach (object coll_item in this._Pages)
                {
                    PageView pv = coll_item as PageView;
                    if (pv != null)
                        pv.DBCellBrush = this._DBCellBrush;
                }
            }
        }
        /// <summary>
        /// Used as the tooltip background when ShowToolTip displays an error; only the view reads
        /// it, and it is not passed to pages.
        /// </summary>
        public Color DBErrorCellBrush
        {
            get
            {
                if (_DBEErrorCellBrush != null)
                    return ((SolidBrush)_DBEErrorCellBrush).Color;
                else
                    return Color.FromArgb(255, 255, 192);
            }
            set
            {
                _DBEErrorCellBrush = new SolidBrush(value);                
            }
        }

        /// <summary>
        /// Switching mode resets each page's visual mode and redraws everything. Setting the
        /// current value is a no-op; without a report the flag is stored but nothing is redrawn.
        /// </summary>
        public bool ViewMode
        {
            get
            {
                return _ViewMode;
            }
            set
            {
                if (_ViewMode == value)
                    return;

                _ViewMode = value;

                if (this._Report == null)
                    return;

                foreach (object coll_item in this._Pages)
                {
                    PageView pv = coll_item as PageView;
                    if (pv != null)
                        pv.ResetVisualMode(value);
                }
                RedrawReport();
                this.Invalidate(true);
                this.Update();
            }
        }

        /// <summary>
        /// Index into Report.DataRow of the highlighted row, or -1 when no row is highlighted.
        /// </summary>
        private int _HighLightedRow = -1;
        public bool HasHighLightedRow
        {
            get
            {
                return (_HighLightedRow != -1);
            }
        }

        public bool ViewAsBlank
        {
            get
            {
                return _BlankViewMode;
            }
            set
            {
                _BlankViewMode = value;
            }
        }

        public Panel RightInfo
        {
            get
            {
                return _RightInfo;
            }
        }

        #region Colors
        public Color HighlightColor
        {
            get
            {
                return _HighlightColor;
            }
            set
            {
                _HighlightColor = value;
            }
        }
        #endregion
        #endregion

        #region Event
        public event System.EventHandler DocFieldChanging
        {
            add
            {
                this._DocFieldChangingEventHandler += value;
            }
            remove
            {
                this._DocFieldChangingEventHandler -= value;
            }
        }

        public event System.EventHandler DocFieldChanged
        {
            add
            {
                this._DocFieldChangedEventHandler += value;
            }
            remove
            {
                this._DocFieldChangedEventHandler -= value;
            }
        }

        public event System.EventHandler PagePrintedToPDF
        {
            add
            {
                this._PagePrintedToPDF += value;
            }
            remove
            {
                this._PagePrintedToPDF -= value;
            }
        }

        public event System.EventHandler<ReportDrawCellArgs> DrawBlankValue
        {
            add
            {
                this._DrawBlankValueEventHandler += value;
            }
            remove
            {
                this._DrawBlankValueEventHandler -= value;
            }
        }

        public event FocusControlHandler FocusControl
        {
            add
            {
                this._FocusControl += value;
            }
            remove
            {
                this._FocusControl -= value;
            }
        }

        public event EventHandler AfterScroll;
        protected virtual void OnAfterScroll()
        {
            if (this.AfterScroll != null)
            {
                AfterScroll(this, new EventArgs());
            }
        }

        public event EventHandler<ViewCellClickEventArgs> ViewCellClick;
        protected virtual void OnViewCellClick(ViewCellClickEventArgs e)
        {
            if (ViewCellClick != null)
            {
                ViewCellClick(this, e);
            }
        }
        #endregion

        #region Init
        /// <summary>
        /// Creates the page views for the current report and, when asked, scrolls to and focuses
        /// the first editable cell through SetReportFocus.
        /// </summary>
        public void ViewReport(bool set_focus)
        {
            InitReportPages();
            if (set_focus)
            {
                SetReportFocus();
            }
        }

        /// <summary>
        /// Turns on partial edit mode with the given fields; a null list keeps the current list.
        /// The sorted copy is marked stale.
        /// </summary>
        public void SetDocPartialEditMode(List<string>fields_list)
        {
            if (fields_list != null)
            {
                this._PartialEditedFieldsList = fields_list;
            }
            this._PartialEditFieldsSorted = false;
            this._PartialEditMode = true;
            // Leaving view mode goes through the ViewMode setter, which already redraws; otherwise
            // an explicit redraw applies the new filter.
            if (ViewMode)
            {
                ViewMode = false;
            }
            else
            {
                RedrawReport();
            }
            SetReportFocus();
        }

        /// <summary>
        /// Same as SetDocPartialEditMode, but also marks the template cells of the listed fields
        /// read-only before redrawing.
        /// </summary>
        public void SetDocPartialEditModeWithRDCells(List<string> fields_list)
        {
            if (fields_list != null)
            {
                this._PartialEditedFieldsList = fields_list;
            }
            this._PartialEditFieldsSorted = false;
            this._PartialEditMode = true;
            PartialEditedCellsToReadOnly(true);
            if (ViewMode)
            {
                ViewMode = false;
            }
            else
            {
                RedrawReport();
            }
            SetReportFocus();
        }

        /// <summary>
        /// Walks the row template of every data row and sets IsReadOnly on each database cell whose
        /// field is in the partial-edit list. It changes the template cell, so every data row built
        /// from that template is affected.
        /// </summary>
        private void PartialEditedCellsToReadOnly(bool rdonly)
        {
            for (int i = 0; i < Report.DataRow.Count; i++)
            {
                ReportRow row_template = Report.DataRow[i].RowTemplate;
                for (int j = 0; j < row_template.Cells.Count; j++)
                {
                    if (row_template.Cells[j] is ReportDBCell)
                    {
                        ReportDBCell dbcell = row_template.Cells[j] as ReportDBCell;
                        if (this._PartialEditedFieldsList.Contains(dbcell.FieldName))
                            dbcell.IsReadOnly = rdonly;
                    }
                }
            }
        }

        /// <summary>
        /// Appends only names not already in the list, and marks the sorted copy stale only when
        /// something was added; duplicate names in the input are added once.
        /// </summary>
        public void AddDocPartialEditField(List<string> new_fields_list)
        {
            foreach (string frs in new_fields_list)
            {
                if (!this._PartialEditedFieldsList.Contains(frs))
                {
                    this._PartialEditedFieldsList.Add(frs);
                    this._PartialEditFieldsSorted = false;
                }
            }
        }

        /// <summary>
        /// Adds the fields, then reapplies read-only to all listed fields, old and new.
        /// </summary>
        public void AddDocPartialEditFieldReadOnly(List<string> new_fields_list)
        {
            AddDocPartialEditField(new_fields_list);
            PartialEditedCellsToReadOnly(true);
        }

        /// <summary>
        /// Read-only flags are cleared before the list is emptied, because
        /// PartialEditedCellsToReadOnly picks cells from that same list; in the reverse order the
        /// flags would stay set. Then the previous view mode is restored through the ViewMode
        /// setter.
        /// </summary>
        public void ReSetDocPartialEditMode(bool prev_view_mode)
        {
            PartialEditedCellsToReadOnly(false);
            this._PartialEditedFieldsList.Clear();
            this._PartialEditFieldsSorted = false;
            this._PartialEditMode = false;
            ViewMode = prev_view_mode;
        }
         
        /// <summary>
        /// Attaches the handler to pages that exist now; Rebuild copies the active page's handlers
        /// onto pages it adds later.
        /// </summary>
        public void SetReportOperationEnabledEvent(ReportOperationEnabledEventHandler operation_enabled_delegate)
        {
            if (operation_enabled_delegate != null)
            {
                foreach (object coll_item in this._Pages)
                {
                    PageView pv = coll_item as PageView;
                    if (pv != null)
                        pv._PageOperationEnabledEvent += operation_enabled_delegate;
                }
            }
        }

        public void RemoveReportOperationEnabledEvent(ReportOperationEnabledEventHandler operation_enabled_delegate)
        {
            if (operation_enabled_delegate != null)
            {
                foreach (object coll_item in this._Pages)
                {
                    PageView pv = coll_item as PageView;
                    if (pv != null)
                        pv._PageOperationEnabledEvent -= operation_enabled_delegate;
                }
            }
        }

        /// <summary>
        /// Only one row is highlighted at a time. Example: row 1 highlighted, HighLightRow(3, true)
        /// clears row 1, highlights row 3 and stores 3. An out-of-range row, or highlight false,
        /// only clears the old row and stores -1.
        /// </summary>
        public void HighLightRow(int row, bool highlight)
        {
            // The stored index is checked against the current row count, because a rebuild may
            // have shortened DataRow since it was stored.
            if (this._HighLightedRow < this.Report.DataRow.Count
                && this._HighLightedRow >= 0)
            {
                this.Report.DataRow[this._HighLightedRow].IsHighlighted = false;
            }
            if (row < this.Report.DataRow.Count && row >= 0)
            {
                this.Report.DataRow[row].IsHighlighted = highlight;
            }
            else
            {
                highlight = false;
            }
            if (highlight)
                this._HighLightedRow = row;
            else
                this._HighLightedRow = -1;
        }
        #endregion

        #region Drawing

        /// <summary>
        /// Rebuilds all page views from scratch for the current report. With no report, the right
        /// panel is hidden and no pages are created.
        /// </summary>
        internal void InitReportPages()
        {
            _Pages.Clear();
            if (_Report == null)
            {
                _RightInfo.Hide();
                return;
            }
            this.BackgroundImage = null;
            int pageCount = _Report.AllPageCount;

            // Above 3000 pages the document counts as large, and pages are attached to the
            // container only while visible (see SetNewScrollPosition and DisableAllPages).
            if (pageCount > 3000)
            {
                this._IsLargeDoc = true;
            }
            // On a 32-bit process, pages after MaxPageCount are skipped except the final page, so
            // _Pages can hold fewer entries than the report has pages.
            bool is32Bit = (IntPtr.Size == 4);
            for (int p = 1; p <= pageCount; p++)
            {
                // The top offset of each page is the previous top plus the previous height plus
                // both vertical margins. Example with margins of 20 and a 1000-pixel first page:
                // page 1 top is 20, page 2 top is 20+1000+20+20 = 1060.
                if (p > MaxPageCount && is32Bit && p != pageCount)
                    continue;

                PageView pv = new PageView(this, p);
                pv.Anchor = AnchorStyles.Top | AnchorStyles.Left;

                pv.DBCellBrush = _DBCellBrush;
                pv.Left = this.PageMargin.Left;
                if (p == 1)
                    _PageTopLocList.Add(p - 1, this.PageMargin.Top);
                else
                    _PageTopLocList.Add(p - 1, _PageTopLocList[_PageTopLocList.Count - 1] + _Pages[_Pages.Count - 1].Height 
                        + this.PageMargin.Bottom + this.PageMargin.Top);
                pv.Enter += page_Enter;
                pv.MouseClick += page_MouseClick;
                _Pages.Add(pv);
                // In large documents pages stay unparented here; SendToBack keeps the scroll bars
                // and earlier pages above new ones.
                if (!_IsLargeDoc)
                {
                    _DocContainer.Controls.Add(pv);
                    pv.SendToBack();
                }
                // When the first row of the previous page is not printable, this page's top is
                // pulled up by both margins, so no gap appears after that page.
                if (p > 1 
                    && !this.Report.DataRow[this.Report.PagesFirstRow[p - 2]].Printable)
                {
                    _PageTopLocList[_PageTopLocList.Count - 1] = _PageTopLocList[_PageTopLocList.Count - 1] 
                        - PageMargin.Bottom - PageMargin.Top;
                }
            }
            ConfigureScrollBar();
        }

        /// <summary>
        /// Raises the view's own MouseClick first, then, if the click point maps to a cell on that
        /// page, raises ViewCellClick with the cell and its table row index.
        /// </summary>
        private void page_MouseClick(object sender, MouseEventArgs e)
        {
            this.OnMouseClick(e);
            ReportCell c;
            int i;
            PageView pc = sender as PageView;
            if (pc != null && pc.GetCellAt(e.X, e.Y, out c, out i))
            {
                this.OnViewCellClick(new ViewCellClickEventArgs()
                {
                    Cell = c,
                    TableRowIndex = i,
                });
            }
        }

        /// <summary>
        /// Sizes and positions the two scroll bars from the total height and widest page, and sets
        /// their ranges. It returns early with no pages or no data rows.
        /// </summary>
        private void ConfigureScrollBar()
        {
            if (_Pages == null || _Pages.Count == 0)
                return;

            if (Report == null || Report.DataRow == null || Report.DataRow.Count == 0)
                return;

            int height = 0;
            int width = _Pages[0].Width;
            bool wasShowScroll;
            // Each page adds its height plus both vertical margins, except the first page when its
            // first row is not printable, which adds its height alone. Example: three printable
            // 1000-pixel pages with margins of 20 give 3120.
            for (int i = 0; i < _Pages.Count; i++)
            {
                if (i == 0 
                    && !Report.DataRow[Report.PagesFirstRow[i]].Printable)
                    height += _Pages[i].Height;
                else
                    height += _Pages[i].Height + this.PageMargin.Top + this.PageMargin.Bottom;
                if (_Pages[i].Width > width)
                    width = _Pages[i].Width;
            }
            width += this.PageMargin.Left + this.PageMargin.Right;

            // Bars are placed 3 pixels in from the bottom and right edges, and each is shortened
            // by the other's thickness.
            this.hScrollBar.Location = new Point(0, this.Height - this.hScrollBar.Height - 3);
            this.hScrollBar.Width = this.Width - this.vScrollBar.Width - 3;
            this.vScrollBar.Location = new Point(this.Width - this.vScrollBar.Width - 3, 0);
            this.vScrollBar.Height = this.Height - this.hScrollBar.Height - 3;

            // A bar shows only when the content minus the other bar's thickness exceeds the
            // visible extent, so a content size that matches the view exactly shows no bar.
            this.vScrollBar.Visible = height - this.hScrollBar.Height > this.Height;
            this.hScrollBar.Visible = width - this.vScrollBar.Width > this._DocContainer.Width;

            // Maximum is set to content overflow plus LargeChange because SetNewScrollPosition
            // clamps values to Maximum - LargeChange. The vertical bar's width is added only while
            // the right panel is hidden.
            if (this.hScrollBar.Visible)
            {
                int maximum = 0;
                this.hScrollBar.Minimum = 0;
                this.hScrollBar.SmallChange = this._DocContainer.Width / 20;
                this.hScrollBar.LargeChange = this._DocContainer.Width / 10;
                maximum = width - this._DocContainer.ClientSize.Width;
                if (this.hScrollBar.Visible && !this._RightInfo.Visible)
                    maximum += this.vScrollBar.Width;
                maximum += this.hScrollBar.LargeChange;
                this.hScrollBar.Maximum = maximum;
            }
            if (this.vScrollBar.Visible)
            {
                int maximum = 0;
                this.vScrollBar.Minimum = 0;
                this.vScrollBar.SmallChange = this.Height / 20;
                this.vScrollBar.LargeChange = this.Height / 10;
                // Example: height 3120, client height 600, horizontal bar 18, LargeChange 600/10 =
                // 60 gives Maximum 3120-600+18+60 = 2598, so the furthest usable scroll value is
                // 2538.
                maximum = height - this.ClientSize.Height;
                if (this.vScrollBar.Visible)
                    maximum += this.hScrollBar.Height;
                maximum += this.vScrollBar.LargeChange;
                this.vScrollBar.Maximum = maximum;
            }

            // Set from comparing each bar's size before and after the resize in the branch below;
            // when it is true, a message is posted to both bars. The corner panel is attached only
            // when both bars show and detached otherwise.
            wasShowScroll = false;
            if (this.hScrollBar.Visible && this.vScrollBar.Visible)
            {
                int a = this.vScrollBar.Height;
                this.vScrollBar.Height = this.Height - hScrollBar.Height - 3;
                wasShowScroll = (vScrollBar.Height != a);

                int x = this.hScrollBar.Width;
                this.hScrollBar.Width = this.Width - this.vScrollBar.Width - 3;
                wasShowScroll = (hScrollBar.Width != x);

                this._ScrollCornerPanel.Location = new Point(this.hScrollBar.Width + this.hScrollBar.Location.X
                            , this.vScrollBar.Height + this.vScrollBar.Location.Y);
                this._ScrollCornerPanel.Size = new Size(this.ClientRectangle.Width - this._ScrollCornerPanel.Location.X
                            , this.ClientRectangle.Height - this._ScrollCornerPanel.Location.Y);
                _ScrollCornerPanel.Parent = this;
                this._ScrollCornerPanel.BringToFront();
            }
            else if (this.vScrollBar.Visible)
            {
                int v = this.vScrollBar.Height;
                this.vScrollBar.Height = this.Height - 3;
                wasShowScroll = (vScrollBar.Height != v);

                this._ScrollCornerPanel.Parent = null;
            }
            else if (this.hScrollBar.Visible)
            {
                int h = this.hScrollBar.Width;
                this.hScrollBar.Width = this.Width - 3;
                wasShowScroll = (hScrollBar.Width != h);

                this._ScrollCornerPanel.Parent = null;
            }
            if (wasShowScroll)
            {
                WinApi.PostMessage(this.vScrollBar.Handle, ENABLE_PAINT_MSG, IntPtr.Zero, IntPtr.Zero);
                WinApi.PostMessage(this.hScrollBar.Handle, ENABLE_PAINT_MSG, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Overload without an explicit pixels-per-inch value; it passes -1.
        /// </summary>
        public void PrintPage(int page, Graphics grf, float hargMarginX, float hargMarginY)
        {
            PrintPage(page, grf, hargMarginX, hargMarginY, -1.0f);
        }

        /// <summary>
        /// Draws one page onto a printer Graphics. With PageFlagsEnabled the caller's numbering
        /// skips the first internal page, so page 1 maps to _Pages[1]. Pages above MaxPageCount are
        /// drawn through a temporary PageView that is disposed right after; an index past
        /// AllPageCount but not above MaxPageCount draws nothing.
        /// </summary>
        public void PrintPage(int page, Graphics grf, float hargMarginX, float hargMarginY, float onePxInInch)
        {
            int page_index = page;
            if (_Report.PageFlagsEnabled)
                page_index++;
            if (page_index <= _Report.AllPageCount 
                && page_index <= MaxPageCount)
            {
                _Pages[page_index - 1].Draw(grf, _PrintDocRek, hargMarginX, hargMarginY, onePxInInch);
            }
            else if (page_index > MaxPageCount)
            {
                PageView pv = new PageView(this, page_index);
                pv.Draw(grf, _PrintDocRek, hargMarginX, hargMarginY, onePxInInch);
                pv.Dispose();
            }
        }

        private static Object _lockpdf = new Object();
        /// <summary>
        /// Renders a page range into a PDF/A byte array using SkiaSharp. The static lock allows
        /// only one export at a time across all instances. A page_start of 0 with page flags
        /// enabled starts at 2; a page_start of 0 or below otherwise becomes 1; page_end is capped
        /// at AllPageCount.
        /// </summary>
        public Byte[] PrintPagesToPDF(int page_start, int page_end, ReportAddInfo addInfo)
        {
            Byte[] res_buf = null;

            SKDocument doc = null;
            SKCanvas skCanvas = null;
            MemoryStream msPDF = new MemoryStream();

            if (page_start == 0 
                && this.Report.PageFlagsEnabled)            
                page_start = 2; //Skip PageFlags

            if (page_start <= 0)
                page_start = 1;

            if (page_end > this._Report.AllPageCount)
                page_end = this._Report.AllPageCount;

            lock (_lockpdf)
            {
                // Fonts used on the chosen pages are registered with SkiaSharp before any page is
                // drawn.
                SkiaSharpFonts.RegisterFontWithCustomName(this._Pages, page_start, page_end);
                try
                {
                    for (int p = page_start; p <= page_end; p++)
                    {
                        PageView pv = _Pages[p -1];
                        const int onePxInInch = 72;
                        // Page size from the schema is multiplied by 72 and floored; for example a
                        // width of 8.27 gives 595 and a height of 11.69 gives 841.
                        int pageWidth = (int)Math.Floor(this.Report.Shema.PageSize[p - 1].Width * onePxInInch);
                        int pageHeight = (int)Math.Floor(this.Report.Shema.PageSize[p - 1].Height * onePxInInch);

                        // The document is created lazily on the first page; every later page first
                        // closes the previous one, since a Skia PDF document accepts only one open
                        // page at a time.
                        if (doc == null)
                        {
                            if (msPDF == null)
                                msPDF = new MemoryStream();

                            doc = SKDocument.CreatePdf(msPDF, new SKDocumentPdfMetadata() { PdfA = true });
                        }
                        else
                        {
                            ClosePage();
                            skCanvas.Save();
                            doc.EndPage();
                        }

                        skCanvas = doc.BeginPage(pageWidth, pageHeight);

                        // Page margins are passed in; the PagePrintedToPDF handlers then receive
                        // the PageView that was just drawn as sender.
                        pv.ExportPDF(doc, skCanvas, this._PrintDocRek, this._PageMargin.Horizontal, this._PageMargin.Vertical);
                        if (this._PagePrintedToPDF != null)
                            this._PagePrintedToPDF(pv, EventArgs.Empty);

                        ///  Правильна стратегія - очищувати пам'ять після кожних n-ої кількості сторінок
                        ///  щоб внутрішні ресурси, що не обслуговуються менеджером пам'яті, теж очищались
                        if (p % 100 == 0)
                        {
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            GC.Collect();
                        }
                    }
                    //Додавання додаткової секції після останньої сторінки
                    if (addInfo != null)
                    {
                        // The extra section after the last page can also be the only content: when
                        // the range was empty, the document is created here instead.
                        if (doc == null)
                        {
                            if (msPDF == null)
                                msPDF = new MemoryStream();

                            doc = SKDocument.CreatePdf(msPDF, new SKDocumentPdfMetadata() { PdfA = true });                            
                        }
                        else
                        {
                            ClosePage();
                            doc.EndPage();
                        }
                        ReportDraw.PdfMakeAddSection(doc, addInfo);
                    }

                }
                finally
                {
                    // Runs even on failure: it ends any open page and disposes the Skia objects
                    // before the stream is read. An empty range with no extra section yields an
                    // empty byte array.
                    ClosePage();
                    if (skCanvas != null)
                        skCanvas.Save();
                    if (doc != null)
                        doc.EndPage();
                    ReportDraw.DisposePdfDoc(ref doc, ref skCanvas);
                    res_buf = msPDF.ToArray();
                    msPDF.Dispose();
                }                    
            }
            return res_buf;
        }

        private void ClosePage()
        {
        }

        /// <summary>
        /// Same page mapping and MaxPageCount handling as PrintPage, but draws through DrawOnGrf.
        /// </summary>
        public void DrawPage(int page, Graphics grf, float hargMarginX, float hargMarginY, float onePxInInch)
        {
            int page_index = page;
            if (_Report.PageFlagsEnabled)
                page_index++;
            if (page_index <= _Report.AllPageCount
                && page_index <= MaxPageCount)
            {
                _Pages[page_index - 1].DrawOnGrf(grf, _PrintDocRek, hargMarginX, hargMarginY, onePxInInch);
            }
            else if (page_index > MaxPageCount)
            {
                PageView pv = new PageView(this, page_index);
                pv.DrawOnGrf(grf, _PrintDocRek, hargMarginX, hargMarginY, onePxInInch);
                pv.Dispose();
            }
        }

        /// <summary>
        /// Uses the same shift for page flags; a page beyond the schema's page size list counts as
        /// portrait (false). A page is landscape only when its width is strictly greater than its
        /// height.
        /// </summary>
        public bool IsPageLandscape(int page)
        {
            int page_index = page;
            if (_Report.PageFlagsEnabled)
                page_index++;

            if (page_index - 1 >= this.Report.Shema.PageSize.Count)
                return false;

            SizeF ps = this.Report.Shema.PageSize[page_index - 1];
            return (ps.Width) > (ps.Height);
        }        

        /// <summary>
        /// Renders one page into the caller's bitmap, always with false as the print flag instead
        /// of the view's PrintDocRek. Pages above MaxPageCount go through a temporary PageView.
        /// </summary>
        public void ExportPageImage(int page, ref Bitmap bmp, float hargMarginX, float hargMarginY)
        {
            int page_index = page;
            if (_Report.PageFlagsEnabled)
                page_index++;
            if (page_index <= _Report.AllPageCount
                && page_index <= MaxPageCount)
            {
                ((PageView)this._Pages[page_index - 1]).ExportImage(ref bmp, new bool?(false), hargMarginX, hargMarginY);
            }
            else if (page_index > MaxPageCount)
            {
                PageView pv = new PageView(this, page_index);
                pv.ExportImage(ref bmp, new bool?(false), hargMarginX, hargMarginY);
                pv.Dispose();
            }
        }

        /// <summary>
        /// Fires when a page gains focus: the old active page loses its input, and in view mode the
        /// view scrolls so the new page's top is at the top of the view.
        /// </summary>
        private void page_Enter(object sender, EventArgs e)
        {
            if (_ActivePage != null)
                _ActivePage.UnFocus();

            _ActivePage = sender as PageView;

            if (_ViewMode)
            {
                int v_scroll = GetYScrollPositionByPage(_ActivePage.Page);
                VScrollValue = v_scroll;
                SetNewScrollPosition(v_scroll, HScrollValue);
            }
        }

        /// <summary>
        /// Can run during InitializeComponent, before the page collection exists, hence the null
        /// and empty checks. Scroll positions are reapplied only after the view has been focused
        /// once.
        /// </summary>
        private void ReportView_Resize(object sender, EventArgs e)
        {
            if (this._Pages == null)
                return;

            if (this._Pages.Count < 1)
                return;

            ConfigureScrollBar();
            if (IsFocused)
            {
                SetNewScrollPosition(VScrollValue, HScrollValue);
            }
        }
        #endregion

        #region Focus

        #region Page focus
        /// <summary>
        /// idx is the current page's 1-based number, so used as a zero-based index it picks the
        /// next page. Nothing happens on the last page.
        /// </summary>
        internal void NextPageFocus()
        {
            int idx = 1;
            if (_ActivePage != null)
                idx = _ActivePage.Page;

            if (idx == _Pages[_Pages.Count - 1].Page)
                return;

            if (_ViewMode)
            {
                _Pages[idx].Focus();
            }
            else
            {
                // In edit mode the search for an editable cell starts at the next page's first
                // row; when none is found, the view scrolls down by half a page instead.
                int row_index = _Report.PagesFirstRow[idx];
                if (!SetCurrentPageFocus(row_index))
                    this.LargePageScrollDown();
            }
        }

        /// <summary>
        /// idx - 1 - 1 converts the current 1-based page number into the zero-based index of the
        /// previous page; the first page stays on itself.
        /// </summary>
        internal void PreviousPageFocus()
        {
            int idx = 1;
            if (_ActivePage != null)
                idx = _ActivePage.Page;

            if (_ViewMode)
            {
                if (idx > 1)
                    _Pages[idx - 1 - 1].Focus();
                else
                    _Pages[0].Focus();
            }
            else
            {
                int row_index = 0;
                if (idx > 1)
                    row_index = _Report.PagesFirstRow[idx - 1 - 1];
                if (!SetCurrentPageFocus(row_index))
                    this.LargePageScrollUp();
            }
        }

        /// <summary>
        /// Already on page 1 only scrolls to the top. In view mode the first page is re-parented if
        /// a large-document scroll detached it; otherwise focus goes to its first editable cell.
        /// </summary>
        internal void FirstPageFocus()
        {
            int idx = 1;
            if (_ActivePage != null)
                idx = _ActivePage.Page;

            if (idx == 1)
            {
                ScrollToFirstPage();
                return;
            }

            if (_ViewMode)
            {
                if (_Pages[0].Parent == null)
                    _Pages[0].Parent = _DocContainer;
                _Pages[0].Focus();
            }
            else
            {
                int row_index = _Report.PagesFirstRow[0];
                SetCurrentPageFocus(row_index);
                ScrollToFirstPage();
            }
        }

        /// <summary>
        /// Mirror of FirstPageFocus for the last created page; in edit mode, failing to find an
        /// editable cell scrolls to the end instead.
        /// </summary>
        internal void LastPageFocus()
        {
            int idx = 1;
            if (_ActivePage != null)
                idx = _ActivePage.Page;

            if (idx == _Pages[_Pages.Count - 1].Page)
            {
                this.ScrollToLastPage();
                return;
            }

            if (_ViewMode)
            {
                if (_Pages[_Pages.Count - 1].Parent == null)
                    _Pages[_Pages.Count - 1].Parent = _DocContainer;
                _Pages[_Pages.Count - 1].Focus();
            }
            else
            {
                int row_index = _Report.PagesFirstRow[_Pages.Count - 1];
                if (!SetCurrentPageFocus(row_index))
                    this.ScrollToLastPage();
            }
        }

        /// <summary>
        /// Scans rows from the given index to the end of the report, not only to the end of that
        /// page, and stops at the first candidate cell. It returns false when no cell qualifies, or
        /// when the input cannot be placed on that first candidate.
        /// </summary>
        private bool SetCurrentPageFocus(int pages_first_row)
        {
            for (int i = pages_first_row; (i < this.Report.DataRow.Count); i++)
            {
                ReportRow row_template = this.Report.DataRow[i].RowTemplate;
                for (int j = 0; j < row_template.Cells.Count; j++)
                {
                    ReportDBCell item = row_template.Cells[j] as ReportDBCell;
                    if (item != null)
                    {
                        // A candidate must be in the partial-edit list (when that mode is on),
                        // pass FieldNotEditable, be editable for its table row and not be skipped
                        // by the document.
                        if (this.PartialEditMode
                            && !this.PartialEditedFieldsList.Contains(item.FieldName))
                            continue;

                        if (!ReportView.FieldNotEditable(item, this.Report.Document)
                            && this.Report.Document.GetTableFieldEditable(item.Table, this.Report.DataRow[i].TableRowIndex, item.FieldName)
                            && !this.Report.Document.SkipValue(item.Table, item.FieldName))
                        {
                            PageView pv = this._Pages[this.Report.DataRow[i].Page - 1];
                            pv.Draw();
                            pv.Focus();
                            // The page is drawn and focused before the input is placed, so the
                            // control lands on a rendered page.
                            if (pv.SetInputForControl(i, j, this.Report.DataRow[i], item, true))
                            {
                                pv.BuildExtensionObject(this.Report.DataRow[i]);
                                pv.SetActiveOperation();
                                return true;
                            }
                            return false;
                        }
                    }
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Checks cell k of row template trow as the next stop when moving horizontally. Returns
        /// true to tell the caller to keep scanning and false when focus was placed and scanning
        /// should stop. Non-database, filtered and non-editable cells return true.
        /// </summary>
        private bool SwitchCellFocusHorizontal(ReportRow trow, int row, int k, int i, int cell)
        {
            if (trow.Cells[k] is ReportDBCell)
            {
                ReportDBCell next_db_cell = trow.Cells[k] as ReportDBCell;

                if (this.PartialEditMode
                    && !this.PartialEditedFieldsList.Contains(next_db_cell.FieldName))
                {
                    //Return to next field
                    return true;
                }
                if (ReportView.FieldNotEditable(next_db_cell, this.Report.Document))
                {
                    //Return to next field
                    return true;
                }
                // cell == -1 means there is no current cell (the wrap-around case in
                // Next/PrevControlFocus), so the first eligible cell is taken.
                ReportDBCell curr_db_cell = cell == -1 ? null : this.Report.DataRow[row].RowTemplate.Cells[cell] as ReportDBCell;
                if (curr_db_cell == null)
                {
                    return this.SwitchCellFocusHorizontal(next_db_cell, i, k);
                }
                // A cell of the same field as the current one is taken only when neither cell is
                // split; with a split field, its other cells are passed over.
                if (next_db_cell.FieldName != curr_db_cell.FieldName)
                {
                    return this.SwitchCellFocusHorizontal(next_db_cell, i, k);
                }
                else if (next_db_cell.SplitToCells == 0 && curr_db_cell.SplitToCells == 0)
                {
                    return this.SwitchCellFocusHorizontal(next_db_cell, i, k);
                }
            }
            return true;
        }

        /// <summary>
        /// Places the input on cell k of data row i. It returns true, so scanning goes on, when the
        /// field is not editable for that table row, and false otherwise, even if
        /// SetInputForControl declined.
        /// </summary>
        private bool SwitchCellFocusHorizontal(ReportDBCell next_db_cell, int i, int k)
        {
            PageView pv = this._Pages[this.Report.DataRow[i].Page - 1];
            if (pv.SetInputForControl(i, k, this.Report.DataRow[i], next_db_cell, true))
            {
                pv.BuildExtensionObject(this.Report.DataRow[i]);
                pv.SetActiveOperation();
            }
            if (!this.Report.Document.GetTableFieldEditable(next_db_cell.Table, this.Report.DataRow[i].TableRowIndex, next_db_cell.FieldName))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the cell in row i that best lines up with the current column, which starts at x
        /// and is w wide. In the current row, only cells after the current one are considered.
        /// Returns true to keep scanning rows and false when focus was placed.
        /// </summary>
        private bool SwitchCellFocusVertical(ReportRow trow, int row, int cell, int i, float x, float w)
        {
            int index = -1;
            float subval = float.MaxValue;
            float subval2 = 0;
            for (int j = (i == row) ? cell + 1 : 0; j < trow.Cells.Count; j++)
            {
                ReportDBCell edit_cell = trow.Cells[j] as ReportDBCell;
                if (edit_cell != null)
                {
                    if (this.PartialEditMode
                        && !this.PartialEditedFieldsList.Contains(edit_cell.FieldName))
                    { }
                    else if (!ReportView.FieldNotEditable(edit_cell, this.Report.Document))
                    {
                        // An exact left-edge match wins at once. A cell to the left that spans x
                        // becomes the candidate with subval 0, and subval2 keeps how far it
                        // reaches past x.
                        if (edit_cell.OffsetX == x)
                        {
                            index = j;
                            break;
                        }
                        else if (edit_cell.OffsetX < x)
                        {
                            // Example: x=100, w=50. A cell at 60 with width 60 spans x, so subval2
                            // = 120-100 = 20. A later cell at 130 lies within x+w and 150-130 = 20
                            // is not less than subval2, so it replaces the candidate.
                            if (edit_cell.OffsetX + edit_cell.Width >= x)
                            {
                                index = j;
                                subval = 0;
                                subval2 = (edit_cell.Width + edit_cell.OffsetX) - x;
                            }
                            else if ((x - edit_cell.OffsetX + edit_cell.Width) <= subval)
                            {
                                subval = (x - edit_cell.OffsetX + edit_cell.Width);
                                index = j;

                            }
                        }
                        else if (edit_cell.OffsetX > x)
                        {
                            // The first eligible cell to the right of x ends the scan. It wins if
                            // it starts inside the column with at least subval2 of it inside, or
                            // if it starts beyond the column and the gap x+w to OffsetX is at most
                            // subval.
                            if (edit_cell.OffsetX <= x + w)
                            {
                                if (subval2 <= x + w - edit_cell.OffsetX)
                                {
                                    index = j;
                                }
                                break;
                            }
                            else
                            {
                                if ((edit_cell.OffsetX - x - w) <= subval)
                                {
                                    index = j;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            // No aligned cell in this row means the caller moves on to the next row.
            if (index != -1)
            {
                ReportDBCell next_db_cell = trow.Cells[index] as ReportDBCell;
                return this.SwitchCellFocusHorizontal(next_db_cell, i, index);
            }
            return true;
        }
        #region Control focus
        /// <summary>
        /// Moves the input forward from (row, cell). An x of 0 means horizontal movement through
        /// the rest of the current row and then later rows. A positive x means vertical movement
        /// that starts on the next row and keeps column x..x+w. A negative row or cell does
        /// nothing.
        /// </summary>
        internal void NextControlFocus(int row, int cell, float x, float w)
        {
            if (row < 0 || cell < 0)
                return;

            // When the report has only one edited cell, the search restarts from the top with no
            // current cell, so focus wraps back to that cell.
            if (this.Report.HasOnlyOneEditedCell)
            {
                row = 0;
                cell = -1;
                x = 0;w = 0;
            }
            for (int i = row + (x > 0 ? 1 : 0); i < this.Report.DataRow.Count; i++)
            {
                ReportRow trow = this.Report.DataRow[i].RowTemplate;
                if (x == 0)
                {
                    for (int k = (i == row) ? cell + 1 : 0; k < trow.Cells.Count; k++)
                    {
                        if (!this.SwitchCellFocusHorizontal(trow, row, k, i, cell))
                            return;
                    }
                }
                else
                {
                    if (!this.SwitchCellFocusVertical(trow, row, cell, i, x, w))
                        return;
                }
            }
        }
        /// <summary>
        /// Backward counterpart of NextControlFocus. cell == -1 starts from the last cell of the
        /// row, and any non-zero x starts on the previous row. With only one edited cell the search
        /// starts from the last row.
        /// </summary>
        internal void PrevControlFocus(int row, int cell, float x, float w)
        {
            if (this.Report.HasOnlyOneEditedCell)
            {
                row = this.Report.DataRow.Count - 1;
                cell = -1;
                x = 0; w = 0;
            }
            for (int i = row - (x != 0 ? 1 : 0); i >= 0; i--)
            {
                ReportRow trow = this.Report.DataRow[i].RowTemplate;
                if (x == 0)
                {
                    for (int k = (i == row) ? ((cell == -1) ? trow.Cells.Count - 1 : cell - 1) : trow.Cells.Count - 1
                        ; k >= 0; k--)
                    {
                        if (!this.SwitchCellFocusHorizontal(trow, row, k, i, cell))
                            return;
                    }
                }
                else
                {
                    if (!this.SwitchCellFocusVertical(trow, row, cell, i, x, w))
                        return;
                }
            }
        }
        #endregion

        #endregion

        #region Buffer
        /// <summary>
        /// The Call* methods below forward to the active page and do nothing while no page is
        /// active.
        /// </summary>
        public void CallActiveCellDictionary()
        {
            if (this._ActivePage != null)
                this._ActivePage.CallPageActiveCellDictionary();
        }

        public void CallAddTableRow()
        {
            if (this._ActivePage != null)
                this._ActivePage.CallPageAddTableRow(true);
        }

        public void CallDeleteTableRow()
        {
            if (this._ActivePage != null)
                this._ActivePage.CallPageDeleteTableRow();
        }

        public void CallSortTableRows()
        {
            if (this._ActivePage != null)
                this._ActivePage.CallPageSortTableRows();
        }

        public void CallCopyTableRow()
        {
            if (this._ActivePage != null)
                this._ActivePage.CallCopyTableRow();
        }
        
        /// <summary>
        /// Paints editable cells in Bisque, or in the schema background to turn highlighting off,
        /// redraws every page and asks the active page to place its focus again.
        /// </summary>
        public void SetHighlightField(bool value)
        {
            if (value)
            {
                this.DBCellBrush = Color.Bisque;
            }
            else
            {
                this.DBCellBrush = this.Report.Shema.Background;
            }
            foreach (object coll_item in this._Pages)
            {
                PageView pv = coll_item as PageView;
                if (pv != null)
                    pv.Draw();
            }
            // Expects an active page; it is not null-checked here.
            this._ActivePage.SetNextFocusControl(0, 0);
        }

        /// <summary>
        /// Accepts zoom factors from 0.2 to 10 inclusive; other values and the current value are
        /// ignored. The redraw is skipped when no pages exist.
        /// </summary>
        public void SetNewZoom(decimal zoom)
        {
            if (zoom >= 0.2m && zoom <= 10)
            {
                if (Report.ReportZoom == zoom)
                    return;
                Report.ReportZoom = zoom;
                if (_Pages.Count > 0)
                    RedrawReportWithZoom();
            }
        }

        /// <summary>
        /// Marks the given 1-based page and every page currently in view for redraw, then
        /// repositions, which draws the visible ones.
        /// </summary>
        internal void RedrawReportForField(string field, int page)
        {
            this._Pages[page - 1].NeedRedraw = true;
            List<ScrolledPageLocation> page_locations = this.CalcScrollRegion(vScrollBar.Value, hScrollBar.Value);
            foreach (ScrolledPageLocation loc in page_locations)
            {
                this._Pages[loc.PageNum].NeedRedraw = true;
            }
            SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
        }

        /// <summary>
        /// Recomputes page sizes for the new zoom and rebuilds every top offset with the same rule
        /// as InitReportPages, then reconfigures the scroll bars and restores the previous input
        /// cell or scroll position.
        /// </summary>
        internal void RedrawReportWithZoom()
        {
            int oldRow = -1;
            int oldCell = -1;
            if (this._ActivePage != null)
            {
                oldCell = _ActivePage.Cell;
                oldRow = _ActivePage.Row;
            }

            int p = 1;
            // The list is rebuilt in _Pages order, so key k again belongs to _Pages[k].
            this._PageTopLocList.Clear();
            foreach (object p_item in this._Pages)
            {
                PageView pv = p_item as PageView;
                pv.Size = ReportDraw.NewPageSize(this.Report, this.Report.PrDpi, pv.Page);
                _PageTopLocList.Add(p - 1, p == 1 
                    ? PageMargin.Top 
                    : _PageTopLocList[_PageTopLocList.Count - 1] + _Pages[p -2].Height
                        + PageMargin.Bottom + PageMargin.Top
                    );
                pv.NeedRedraw = true;
                if (p > 1
                    && !this.Report.DataRow[this.Report.PagesFirstRow[p - 2]].Printable)
                {
                    _PageTopLocList[_PageTopLocList.Count - 1] = _PageTopLocList[_PageTopLocList.Count - 1]
                        - PageMargin.Bottom - PageMargin.Top;
                }
                p++;
            }
            ConfigureScrollBar();
            // In edit mode the old cell regains the input without saving its data; in view mode
            // only the current scroll position is reapplied.
            if (oldRow != -1
                && oldCell != -1)
            {
                _Pages[this.Report.DataRow[oldRow].Page - 1].Focus();
                if (!this._ViewMode)
                {
                    SetCurrControlFocus(oldRow, oldCell, false);
                }
                else SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
            }
            else SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
            if (vScrollBar.Visible)
                this.vScrollBar.BringToFront();
            if (hScrollBar.Visible)
                this.hScrollBar.BringToFront();
            this.Invalidate(true);
            this.Update();
        }

        /// <summary>
        /// Rebuilds the report data and reconciles the pages; rowIndex selects the page that gets
        /// focus afterwards. The highlight is always cleared first.
        /// </summary>
        public void Rebuild(int rowIndex)
        {
            if (_Report == null)
                return;
            HighLightRow(_HighLightedRow, false);
            if (_ActivePage == null)
                page_Enter(_Pages[this.Report.DataRow[rowIndex].Page - 1], null);
            // The re-entrancy check comes after the active page is set, so a nested call can still
            // activate a page but cannot rebuild.
            if (this._BeginRebuild)
            {
                return;
            }
            // Handlers attached to the active page are captured before rebuilding, so they can be
            // copied to pages that the rebuild adds.
            Delegate[] eventDelegates = null;
            if (this._ActivePage._PageOperationEnabledEvent != null)
                eventDelegates = this._ActivePage._PageOperationEnabledEvent.GetInvocationList();
            try
            {
                this._BeginRebuild = true;
                CellInfo curCell = null;
                // The active cell is saved as table, field and line, so it can be found again if
                // rebuilding shifts rows and cells.
                if (_BeforeRebuildActiveCell != -1
                    && _BeforeRebuildActiveRow != -1)
                {
                    curCell = GetCellInfo(_BeforeRebuildActiveRow, _BeforeRebuildActiveCell);
                }

                this.Cursor = Cursors.WaitCursor;                
                this.Report.BuildFirst(this.ViewAsBlank);                
                _Pages.ResetAllPageCount();
                _PageTopLocList.ResetAllPageCount();
                int count = _Report.AllPageCount;
                // Surplus pages are removed from the end: detached, dropped from both lists by
                // index and disposed.
                for (int i = _Pages.Count; i > count; i--)
                {
                    int j = i - 1;
                    PageView pv = _Pages[j];
                    pv.UnFocus();
                    pv.Parent = null;
                    _Pages.Remove(pv);
                    _PageTopLocList.Remove(j);
                    pv.Dispose();
                    pv = null;
                }
                foreach (object coll_item in this._Pages)
                {
                    PageView pv = coll_item as PageView;
                    if (pv != null)
                        pv.NeedRedraw = true;
                }
                count = _Report.AllPageCount;
                // New pages are added only up to MaxPageCount and are not parented here;
                // SetNewScrollPosition attaches them once they scroll into view. Each top follows
                // the same height-plus-margins rule as InitReportPages.
                for (int pp = _Pages.Count + 1; pp <= count; pp++)
                {
                    if (pp <= MaxPageCount)
                    {
                        PageView pv2 = new PageView(this, pp);
                        
                        pv2.Anchor = AnchorStyles.Top;
                        pv2.DBCellBrush = this._DBCellBrush;
                        pv2.Enter += page_Enter;
                        pv2.MouseClick += page_MouseClick;

                        _Pages.Add(pv2);
                        PageView prevPv = _Pages[_Pages.Count - 2];
                        
                        _PageTopLocList.Add(pp - 1, _PageTopLocList[pp - 2] + prevPv.Height + PageMargin.Top + PageMargin.Bottom);

                        if (eventDelegates != null)
                        {
                            foreach (ReportOperationEnabledEventHandler ped in eventDelegates)
                                pv2._PageOperationEnabledEvent += ped;
                        }
                        pv2.SendToBack();
                    }
                }

                // When pages differ in orientation, every page size and top offset is recomputed,
                // because sizes of existing pages may have changed.
                if (this.Report.HasDifferencePageOrientation)
                {
                    int p = 1;
                    this._PageTopLocList.Clear();
                    foreach (object p_item in this._Pages)
                    {
                        PageView pv = p_item as PageView;
                        pv.Size = ReportDraw.NewPageSize(this.Report, this.Report.PrDpi, pv.Page);
                        _PageTopLocList.Add(p - 1, p == 1
                            ? PageMargin.Top
                            : _PageTopLocList[_PageTopLocList.Count - 1] + _Pages[p - 2].Height
                                + PageMargin.Bottom + PageMargin.Top
                            );
                        if (p > 1
                            && !this.Report.DataRow[this.Report.PagesFirstRow[p - 2]].Printable)
                        {
                            _PageTopLocList[_PageTopLocList.Count - 1] = _PageTopLocList[_PageTopLocList.Count - 1]
                                - PageMargin.Bottom - PageMargin.Top;
                        }
                        p++;
                    }
                }

                ConfigureScrollBar();
                // Focus goes to the page holding rowIndex; this relies on rowIndex being valid for
                // the rebuilt DataRow list.
                _Pages[this.Report.DataRow[rowIndex].Page - 1].Focus();
                if (_BeforeRebuildActiveCell != -1
                    && _BeforeRebuildActiveRow != -1)
                {
                    if (!this._ViewMode)
                    {
                        // If the old cell index no longer exists in that row, the cell is found
                        // again by field name and line. Otherwise a CompareTo result of 1 against
                        // the cell now at that position restores focus by row and cell index, and
                        // any other result searches by field name and line.
                        if (_BeforeRebuildActiveCell >= this.Report.DataRow[_BeforeRebuildActiveRow].RowTemplate.Cells.Count
                            && curCell != null)
                        {
                            SetCurrentControlFocus(curCell.FieldName, curCell.Line);
                        }
                        else if (curCell != null)
                        {
                            CellInfo curCell2 = GetCellInfo(_BeforeRebuildActiveRow, _BeforeRebuildActiveCell);

                            if (curCell.CompareTo(curCell2) == 1)
                                SetCurrControlFocus(_BeforeRebuildActiveRow, _BeforeRebuildActiveCell, false);
                            else SetCurrentControlFocus(curCell.FieldName, curCell.Line);
                        }
                        else SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
                    }
                    else SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
                    // The saved position is consumed, so a later rebuild does not restore it
                    // again.
                    _BeforeRebuildActiveCell = -1;
                    _BeforeRebuildActiveRow = -1;
                }
                else
                {
                    SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
                }
            }
            finally
            {
                this.Cursor = Cursors.Default;
                this._BeginRebuild = false;
                if (this.vScrollBar.Visible)
                    this.vScrollBar.BringToFront();
                if (this.hScrollBar.Visible)
                    this.hScrollBar.BringToFront();
            }
            this.Invalidate(true);
            this.Update();
        }

        private CellInfo GetCellInfo(int row, int cell)
        {
            CellInfo curCell = new CellInfo();
            ReportDataRow dataRow = this.Report.DataRow[row];
            if (cell >= dataRow.RowTemplate.Cells.Count
                || !(dataRow.RowTemplate.Cells[cell] is ReportDBCell))
            {
                return null;
            }
            ReportDBCell dbCell = dataRow.RowTemplate.Cells[cell] as ReportDBCell;
            curCell.TableName = dataRow.RowTemplate.Table;
            curCell.FieldName = dbCell.FieldName;
            if (curCell.TableName != "MAIN")
                curCell.Line = dataRow.TableRowIndex + 1; //Note: CellInfo.Line is integer not int?
            return curCell;
        }

        /// <summary>
        /// Marks every page for redraw; repositioning then redraws only the pages in view.
        /// </summary>
        public void RedrawReport()
        {
            foreach (object coll_item in this._Pages)
            {
                PageView pv = coll_item as PageView;
                if (pv != null)
                    pv.NeedRedraw = true;
            }
            SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
            this.Invalidate(true);
            this.Update();
        }

        /// <summary>
        /// Finds the first database cell whose field name matches, ignoring case and surrounding
        /// spaces, and gives it the input. line is 1-based, and both 0 and 1 match table row 0. A
        /// null line takes the first occurrence. Does nothing in view mode or for an empty name.
        /// </summary>
        public void SetCurrentControlFocus(string field_name, int? line)
        {
            if (this._ViewMode)
                return;
            if (String.IsNullOrEmpty(field_name))
                return;

            bool is_find = false;
            for (int r = 0; r < this.Report.DataRow.Count; r++)
            {
                ReportDataRow drow = this.Report.DataRow[r];
                ReportRow row_template = drow.RowTemplate;

                for (int c = 0; c < row_template.Cells.Count; c++)
                {
                    ReportDBCell dbcell = row_template.Cells[c] as ReportDBCell;
                    if (dbcell == null)
                        continue;

                    if (dbcell.FieldName.ToUpper().Trim() == field_name.ToUpper().Trim())
                    {
                        if (line != null 
                            && drow.TableRowIndex != (line != 0 ? line - 1 : 0))
                            continue;

                        this._Pages[this.Report.DataRow[r].Page - 1].Focus();
                        SetCurrControlFocus(r, c, true);
                        is_find = true;
                        break;
                    }
                }

                if (is_find)
                    break;
            }
        }

        /// <summary>
        /// Silently does nothing while the control is hidden, when row or cell is out of range,
        /// when the cell is not a database cell, or when partial edit mode excludes its field.
        /// </summary>
        internal void SetCurrControlFocus(int row, int cell, bool save_data)
        {
            if (!this.Visible)
                return;
            if (row >= this.Report.DataRow.Count)
                return;
            ReportRow row_template = this.Report.DataRow[row].RowTemplate;
            if (cell >= row_template.Cells.Count)
                return;

            ReportDBCell dbcell = row_template.Cells[cell] as ReportDBCell;
            if (dbcell != null)
            {
                if (this.PartialEditMode && !this.PartialEditedFieldsList.Contains(dbcell.FieldName))
                    return;

                PageView pv = this._Pages[this.Report.DataRow[row].Page - 1];
                if (pv.SetInputForControl(row, cell, this.Report.DataRow[row], dbcell, save_data))
                {
                    pv.BuildExtensionObject(this.Report.DataRow[row]);
                    pv.SetActiveOperation();
                }
            }
        }

        /// <summary>
        /// For each page with extension objects, paints over them on the page image in the schema
        /// background colour and empties the list.
        /// </summary>
        internal void ClearExtensionObject()
        {
            foreach (object coll_item in this._Pages)
            {
                PageView pv = coll_item as PageView;
                if (pv != null && pv.ExtentionObjectsList.Count > 0)
                {
                    ReportDraw.ClearExtensionObject(pv.PagePictureBox.Image
                        , this.Report.PrDpi, pv.ExtentionObjectsList
                        , this.Report.Shema.Background);
                    pv.ExtentionObjectsList.Clear();
                }
            }
        }

        /// <summary>
        /// Checks every page whose input control is visible. The first non-empty CheckValue message
        /// is shown in an error box, and the result is false.
        /// </summary>
        internal bool ValidateActivePageCtrl
        {
            get
            {
                foreach (object coll_item in this._Pages)
                {
                    PageView pv = coll_item as PageView;
                    if (pv.PageActiveCtrl.Visible)
                    {
                        string ret = pv.PageActiveCtrl.CheckValue;
                        if (ret != string.Empty)
                        {
                            ReportView.MsgBoxError(ret, ReportView.ErrorCaption);
                            return false;
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Shows an error box through a MsgBox type in another loaded assembly when one is found,
        /// by calling its static Show through reflection with five arguments. Otherwise it falls
        /// back to the standard WinForms MessageBox.
        /// </summary>
        public static void MsgBoxError(string prompt, string title)
        {
            System.Reflection.Assembly[] asml_array = System.AppDomain.CurrentDomain.GetAssemblies();

            // The match is a case-insensitive substring test on each loaded assembly's manifest
            // module name; the first match is used.
            string assembly_name = "ZvitClientInterface".ToUpper();
            System.Reflection.Assembly zvitClientInterface = null;

            foreach (System.Reflection.Assembly asml in asml_array)
            {
                if (!String.IsNullOrEmpty(asml.ManifestModule.Name)
                    && asml.ManifestModule.Name.ToUpper().Contains(assembly_name))
                {
                    zvitClientInterface = asml;
                    break;
                }
            }

            if (zvitClientInterface != null)
            {
                Type typeMsgBox = zvitClientInterface.GetType("ZvitClientInterface.MsgBox");
                if (typeMsgBox != null)
                {
                    object[] objParams = new object[] 
                            {prompt, title,
                                MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1};
                    typeMsgBox.InvokeMember("Show", System.Reflection.BindingFlags.InvokeMethod, null, null, objParams);
                    return;
                }
            }
            MessageBox.Show(prompt, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }
        #endregion

        #region Operations
        /// <summary>
        /// Refocuses the active page and puts the input back on its current cell without saving the
        /// cell's data.
        /// </summary>
        public void ResetCurrentCellFocus()
        {
            if (this._ActivePage != null)
            {
                this._ActivePage.Focus();
                if (this._ActivePage.Row != -1
                    && this._ActivePage.Cell != -1)
                {
                    this._ActivePage.SetInputForControl(this._ActivePage.Row, this._ActivePage.Cell
                        , this.Report.DataRow[this._ActivePage.Row]
                        , this.Report.DataRow[this._ActivePage.Row].RowTemplate.Cells[this._ActivePage.Cell] as ReportDBCell
                        , false);
                }
            }
        }

        /// <summary>
        /// Lays out the scroll bars and pages first, then focuses the active page (page 1 when
        /// none). In edit mode it restores the active cell or takes the first editable cell of that
        /// page. Marks the view as focused, which enables repositioning on resize.
        /// </summary>
        public void SetReportFocus()
        {
            ConfigureScrollBar();
            SetNewScrollPosition(this.vScrollBar.Value, this.hScrollBar.Value);
            int page_index = 1;
            if (this._ActivePage != null)
                page_index = this._ActivePage.Page;
            if (this._ViewMode)
            {
                this._Pages[page_index - 1].Focus();
            }
            else
            {
                // Only a row and cell above 0 count as a saved position here; row 0 or cell 0 take
                // the first-row search path.
                if (_ActivePage != null 
                    && _ActivePage.Row > 0
                    && _ActivePage.Cell > 0)
                {
                    _ActivePage.Focus();
                    SetCurrControlFocus(_ActivePage.Row, _ActivePage.Cell, true);
                }
                else
                {
                    // PagesFirstRow is indexed by the zero-based page index.
                    int row_index = _Report.PagesFirstRow[page_index - 1];
                    SetCurrentPageFocus(row_index);
                }
            }
            this.IsFocused = true;
        }

        /// <summary>
        /// In edit mode, asks the active page to prepare its pending input for saving; in view mode
        /// nothing happens.
        /// </summary>
        public void PostReportData()
        {
            if (this._ViewMode)
                return;

            if (this._ActivePage != null)
                this._ActivePage.PrepareSavePageOperation();
        }

        /// <summary>
        /// Page number as callers see it: with page flags enabled the hidden first page is
        /// subtracted. 1 is returned when no page is active.
        /// </summary>
        public int CurrPageIndex
        {
            get
            {
                if (this._ActivePage != null)
                    return _Report.PageFlagsEnabled ? this._ActivePage.Page - 1 : this._ActivePage.Page;
                return 1;
            }
        }
        #endregion

        #region Error Field
        public static MELVILIA.Report.Document.ErorrInfo GetErrorField(MELVILIA.Report.Document.IDocumentReport doc_report, string field_name, int table_row_index)
        {
            if (doc_report == null)
                return null;
            if (doc_report.ErrorInfoList == null)
                return null;
            field_name = field_name.ToUpper().Trim();
            foreach (MELVILIA.Report.Document.ErorrInfo err in doc_report.ErrorInfoList)
            {
                if (err.filedName.ToUpper().Trim() == field_name)
                {
                    //field none line
                    if (err.line == null)
                    {
                        return err;
                    }
                    if ((err.line == 0 ? 0 : err.line.Value - 1) == table_row_index)
                    {
                        return err;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Repeats the lookup until nothing matches, so every matching entry is removed, including
        /// those with no line.
        /// </summary>
        public static void RemoveFromErrorList(MELVILIA.Report.Document.IDocumentReport doc_report, string field_name, int table_row_index)
        {
            MELVILIA.Report.Document.ErorrInfo error_info;
            while ((error_info = MELVILIA.Report.Control.ReportView.GetErrorField(doc_report, field_name, table_row_index)) != null)
            {
                doc_report.ErrorInfoList.Remove(error_info);
            }
        }
        #endregion

        #region Scroll bar

        /// <summary>
        /// Scroll bar events are ignored when the value did not change; otherwise pages are
        /// repositioned for the new value.
        /// </summary>
        private void vScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.OldValue == e.NewValue)
                return;
            this.SetNewScrollPosition(e.NewValue, this.hScrollBar.Value);
        }

        private void hScrollBar_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.OldValue == e.NewValue)
                return;
            SetNewScrollPosition(this.vScrollBar.Value, e.NewValue);
        }

        /// <summary>
        /// The step methods reposition the pages first (SetNewScrollPosition clamps to Maximum -
        /// LargeChange) and then move the bar, whose setter clamps to 0..Maximum.
        /// </summary>
        public void SmallScrollRight()
        {
            int newVal = this.HScrollValue + this.hScrollBar.SmallChange;
            this.SetNewScrollPosition(this.VScrollValue, newVal);
            this.HScrollValue = newVal;
        }

        public void SmallScrollLeft()
        {
            int newVal = this.HScrollValue - this.hScrollBar.SmallChange;
            this.SetNewScrollPosition(this.VScrollValue, newVal);
            this.HScrollValue = newVal;
        }

        public void SmallScrollUp()
        {
            int newVal = this.VScrollValue - this.vScrollBar.SmallChange;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        public void LargeScrollUp()
        {
            int newVal = this.VScrollValue - this.vScrollBar.LargeChange;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        public void SmallScrollDown()
        {
            int newVal = this.VScrollValue + this.vScrollBar.SmallChange;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        public void LargeScrollDown()
        {
            int newVal = this.VScrollValue + this.vScrollBar.LargeChange;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        /// <summary>
        /// Page-scroll steps move by half the height of the first page, whichever page is in view.
        /// </summary>
        public void LargePageScrollDown()
        {
            int newVal = this.VScrollValue + _Pages[0].Height / 2;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        public void LargePageScrollUp()
        {
            int newVal = this.VScrollValue - _Pages[0].Height / 2;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        public void ScrollToFirstPage()
        {
            int newVal = 0;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }

        /// <summary>
        /// Targets half a first-page height above the furthest usable value; clamping keeps the
        /// result at 0 or above.
        /// </summary>
        public void ScrollToLastPage()
        {
            int newVal = this.vScrollBar.Maximum - vScrollBar.LargeChange - _Pages[0].Height / 2;
            this.SetNewScrollPosition(newVal, this.HScrollValue);
            this.VScrollValue = newVal;
        }
        #endregion

        #region ScrollDynamic
        /// <summary>
        /// Clamps both values to 0..Maximum - LargeChange, finds the pages that meet the viewport
        /// and hides the rest. It then attaches and draws the visible pages, moves them to their
        /// screen positions and raises AfterScroll. It does not change the scroll bar values.
        /// </summary>
        public void SetNewScrollPosition(int v_scroll_value, int h_scroll_value)
        {

            if (v_scroll_value < 0)            
                v_scroll_value = 0;
            if (v_scroll_value > (this.vScrollBar.Maximum - this.vScrollBar.LargeChange))
                v_scroll_value = this.vScrollBar.Maximum - this.vScrollBar.LargeChange;

            if (h_scroll_value < 0)
                h_scroll_value = 0;
            if (h_scroll_value > (this.hScrollBar.Maximum - this.hScrollBar.LargeChange))
                h_scroll_value = this.hScrollBar.Maximum - this.hScrollBar.LargeChange;
            // When no page is in view, DisableAllPages is not called and the off-screen pages keep
            // their state.
            List<ScrolledPageLocation> page_locations = this.CalcScrollRegion(v_scroll_value, h_scroll_value);
            if (page_locations.Count > 0)
                this.DisableAllPages(page_locations);
            foreach (ScrolledPageLocation page_loc in page_locations)
            {
                PageView pv = this._Pages[page_loc.PageNum];
                if (pv.Parent == null)
                    pv.Parent = this._DocContainer;
                pv.Draw();
            }
            // Locations are set while layout is suspended, so the moves are applied together.
            this.SuspendLayout();
            foreach (ScrolledPageLocation page_loc in page_locations)
            {
                this._Pages[page_loc.PageNum].Location = new Point(page_loc.PageLeft, page_loc.PageTop);
            }
            this.ResumeLayout(false);
            this.OnAfterScroll();
        }

        /// <summary>
        /// Returns a screen location for each page that meets the window from top_limit to
        /// top_limit plus the control's height, in _PageTopLocList key order. Each location's top
        /// is the page's document top minus top_limit when the vertical bar shows.
        /// </summary>
        internal List<ScrolledPageLocation> CalcScrollRegion(int top_limit, int left_limit)
        {
            List<ScrolledPageLocation> page_locations = new List<ScrolledPageLocation>();

            int bottom_limit = top_limit + this.Height;

            foreach (int key in this._PageTopLocList.Keys)
            {
                int page_top_loc = _PageTopLocList[key];
                int page_bottom_loc = page_top_loc + this._Pages[key].Height;
                // The four tests cover a window inside the page, a page inside the window, a page
                // showing only its lower part, and a page showing only its upper part.
                if ((page_top_loc <= top_limit && page_bottom_loc >= bottom_limit) //вікно всередині сторінки
                    || (page_top_loc >= top_limit && page_bottom_loc <= bottom_limit) //сторінка всередині вікна
                    || (page_top_loc <= top_limit && page_top_loc < bottom_limit && page_bottom_loc <= bottom_limit && page_bottom_loc > top_limit) //низ сторінки
                    || (page_top_loc >= top_limit && page_top_loc < bottom_limit && page_bottom_loc >= bottom_limit && page_bottom_loc > top_limit) //верх сторінки
                    )
                {
                    // Pages are centred in the panel minus the vertical bar, but never closer than
                    // the left margin. Example: panel 1000, page 800, bar 17 gives (1000-800-17)/2
                    // = 91.
                    int left_loc = (this._DocContainer.Width - this._Pages[key].Width
                        - (this.vScrollBar.Visible ? this.vScrollBar.Width : 0)) / 2;
                    left_loc = left_loc < this.PageMargin.Left ? this.PageMargin.Left : left_loc;
                    // Horizontal scrolling shifts the centred position left by left_limit, which
                    // can become negative; it is not applied when left_limit is 0 or the
                    // horizontal bar is hidden.
                    if (left_limit == 0
                        || !this.hScrollBar.Visible)
                        page_locations.Add(new ScrolledPageLocation(key, this.vScrollBar.Visible
                            ? _PageTopLocList[key] - top_limit : _PageTopLocList[key]
                            , left_loc));
                    else
                        page_locations.Add(new ScrolledPageLocation(key, this.vScrollBar.Visible
                            ? _PageTopLocList[key] - top_limit : _PageTopLocList[key]
                            , left_loc >= left_limit ? left_loc - left_limit : (left_loc - left_limit)));
                }
            }
            return page_locations;
        }

        /// <summary>
        /// Every page not in the given list loses its image and is moved right, past the panel's
        /// visible width, so it cannot show.
        /// </summary>
        private void DisableAllPages(List<ScrolledPageLocation> page_loc_list)
        {
            int Left = this.PageMargin.Left + this.PageMargin.Right + 20 /*just for sure*/;

            List<int> page_index_list = new List<int>();

            foreach (ScrolledPageLocation page_loc in page_loc_list)
            {
                page_index_list.Add(page_loc.PageNum);
            }
            for (int i = 0; i < this._Pages.Count; i++)
            {
                // PageNum is zero-based while Page is 1-based, hence the -1.
                if (!page_index_list.Contains(this._Pages[i].Page - 1))
                {
                    PageView pv = this._Pages[i];
                    pv.DeleteImage();
                    pv.Left = Math.Max(pv.Width + Left, this._DocContainer.Size.Width);
                    // In large documents the page is also detached from the panel, unless its
                    // input control is visible, so the page holding the edited input stays
                    // attached.
                    if (_IsLargeDoc
                        && pv.Parent != null
                        && !pv.PageActiveCtrl.Visible)
                    {
                        pv.Parent = null;
                    }
                }
            }
        }
        #endregion

        #region Scroll value

        /// <summary>
        /// Clamps writes to 0..Maximum. Setting the value only moves the bar; pages are moved by
        /// SetNewScrollPosition.
        /// </summary>
        public int VScrollValue
        {
            get
            {
                return this.vScrollBar.Value;
            }
            set
            {
                if (value < 0)
                {
                    this.vScrollBar.Value = 0;
                    return;
                }
                if (value > this.vScrollBar.Maximum)
                {
                    this.vScrollBar.Value = this.vScrollBar.Maximum;
                    return;
                }
                this.vScrollBar.Value = value;
            }
        }

        public int HScrollValue
        {
            get
            {
                return this.hScrollBar.Value;
            }
            set
            {
                if (value < 0)
                {
                    this.hScrollBar.Value = 0;
                    return;
                }
                if (value > this.hScrollBar.Maximum)
                {
                    this.hScrollBar.Value = this.hScrollBar.Maximum;
                    return;
                }
                this.hScrollBar.Value = value;
            }
        }
        #endregion

        #region Focus to control
        /// <summary>
        /// Scrolls so the control's rectangle, in page coordinates, is visible with 20 pixels of
        /// space around it. Example: page top 1060, control Y 300 and height 20 give a span of 1340
        /// to 1400. With the view at 0 and 600 high, the new value is 1400 - LargeChange.
        /// </summary>
        internal void ScrollForControl(int page, Rectangle ctrl_loc_param)
        {
            int v_scroll = this.vScrollBar.Value;
            int h_scroll = this.hScrollBar.Value;
            int _PageMarginLeft = 0;
            int _PageMarginTop = 0;

            int top_page_pos = _PageTopLocList[page - 1];

            int ctrl_top_loc = top_page_pos + ctrl_loc_param.Y
                - _PageMarginTop - 20 - 0/*just for sure*/;
            int ctrl_bottom_loc = top_page_pos + ctrl_loc_param.Y + ctrl_loc_param.Height
                + 20 - _PageMarginTop + 0/*just for sure*/;

            int ctrl_left_loc = ctrl_loc_param.X - _PageMarginLeft - 20 - 0/*just for sure*/;
            int ctrl_right_loc = ctrl_loc_param.X + ctrl_loc_param.Width
                - _PageMarginLeft + 20 + 0/*just for sure*/;

            // The bottom check comes after the top check, so when both apply the bottom result
            // wins; horizontally the right edge likewise overrides the left.
            if (ctrl_top_loc < this.vScrollBar.Value)
                v_scroll = ctrl_top_loc - this.vScrollBar.LargeChange;

            if (ctrl_bottom_loc > this.vScrollBar.Value + this.ClientRectangle.Height)
                v_scroll = ctrl_bottom_loc - this.vScrollBar.LargeChange;

            if (ctrl_left_loc < this.hScrollBar.Value)
                h_scroll = ctrl_left_loc;

            if (ctrl_right_loc > this.hScrollBar.Value + this._DocContainer.ClientRectangle.Width)
                h_scroll = ctrl_right_loc - this._DocContainer.ClientRectangle.Width;

            this.VScrollValue = v_scroll;
            this.HScrollValue = h_scroll;
            this.SetNewScrollPosition(v_scroll, h_scroll);
        }

        /// <summary>
        /// Page 1 scrolls to 0 so the top margin stays visible; other pages scroll to their stored
        /// top offset.
        /// </summary>
        internal int GetYScrollPositionByPage(int page)
        {
            if (page == 1)
                return 0;
            int pageMarginTop = 0;
            return _PageTopLocList[page - 1]
                - pageMarginTop;
        }
        #endregion

        /// <summary>
        /// Scroll events raised on the control itself are handled as vertical scrolling.
        /// </summary>
        private void ReportView_Scroll(object sender, ScrollEventArgs e)
        {
            vScrollBar_Scroll(vScrollBar, e);
        }

        #region static method
        /// <summary>
        /// A database cell is treated as not editable when it is a summary, has one of two fixed
        /// field names, has editability Disabled in the document's field info, or is marked
        /// read-only.
        /// </summary>
        internal static bool FieldNotEditable(ReportDBCell cell, MELVILIA.Report.Document.IDocumentReport doc_report)
        {
            if (cell.IsSummary)
                return true;

            string fldName = cell.FieldName.ToUpper().Trim();
            if (fldName == "FIRM_EDRPOU" || fldName == "REP_KS")
                return true;

            if (doc_report.GetTableFieldInfo(cell.Table, cell.FieldName, cell.IsSummary).IsEditable
                    == MELVILIA.Report.Info.EEditableValue.Disabled)
            {
                return true;
            }
            if (cell.IsReadOnly)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Strips trailing zeros and separators after the decimal separator but never cuts into the
        /// integer part. Examples: "12.3400" gives "12.34", "5.000" gives "5", and "1,000.00" gives
        /// "1,000". A value without the separator is returned unchanged.
        /// </summary>
        internal static string TrimFloatValue(string value, char c_sep)
        {
            string ret_value = value;
            int last_pos = value.Length - 1;
            int sep_idx = value.IndexOf(c_sep);
            if (sep_idx != -1)
            {
                for (int i = last_pos; i >= 0; i--)
                {
                    char c = value[i];
                    if (c != '0'
                        && c != ','
                        && c != '.')
                    {
                        last_pos = i;
                        break;
                    }
                    // Once the scan reaches the integer part, it stops at the first character
                    // there, so zeros before the separator are kept.
                    if (i < sep_idx)
                    {
                        last_pos = i;
                        break;
                    }
                }
                ret_value = value.Substring(0, last_pos + 1);
            }
            return ret_value;
        }

        /// <summary>
        /// Makes sure at least digit characters follow the separator, padding with c_padval.
        /// Example: "5", '.', '0', 2 becomes "5.0" and then "5.00"; "5.1" with 3 digits becomes
        /// "5.100". Longer fractions are not shortened, and digit 0 or below returns the input.
        /// </summary>
        internal static string PadFloatValue(string value, char c_sep, char c_padval, int digit)
        {
            if (digit <= 0)
                return value;

            string ret_value = value;
            int sep_idx = ret_value.IndexOf(c_sep);
            // With no separator, one separator and one pad character are appended, and sep_idx
            // points at the new separator.
            if (sep_idx == -1)
            {
                ret_value = ret_value + c_sep.ToString() + c_padval.ToString();
                sep_idx = ret_value.Length - 2; //0.0
            }

            for (int i = sep_idx; i <= (sep_idx + digit); i++)
            {
                if (i >= ret_value.Length)
                    ret_value += c_padval.ToString();
            }

            return ret_value;
        }

        /// <summary>
        /// Turns a stored numeric string into display text. Empty input, or zero unless ZeroNotNull
        /// is set, gives null_formated_value; an unparsable value gives null.
        /// </summary>
        internal static string GetFloatFormatedValue(string null_formated_value, int global_um_digit, bool include_south_sep
                            , ReportDBCell dbcell, string fieldValue, int multiply_val
                            , string decimal_separator, string float_separator, bool ZeroNotNull)
        {
            string res = null;
            bool is_empty = string.IsNullOrEmpty(fieldValue);
            if (!is_empty)
            {
                // The input's separator is normalised to decimal_separator before parsing;
                // double.TryParse without a culture argument uses the current culture.
                if (decimal_separator==",")
                    fieldValue = fieldValue.Replace(".", decimal_separator);
                else
                    fieldValue = fieldValue.Replace(",", decimal_separator);
            }
            if (is_empty)
            {
                res = null_formated_value;
            }
            else
            {
                double r;

                if (double.TryParse(fieldValue, out r))
                {
                    if (r == 0 
                        && !ZeroNotNull)
                    {
                        res = null_formated_value;
                    }
                    else
                    {
                        // The value is divided by multiply_val. Digits come from the cell, or from
                        // global_um_digit when the cell's is negative.
                        r /= multiply_val;
                        int digits = dbcell.Digits >= 0 ? dbcell.Digits : global_um_digit;
                        // High-precision cells are formatted with six decimals, or the cell's own
                        // count when it is positive, and then trimmed and padded to digits below.
                        // Example: 1.5 with digits 2 gives "1.500000", then "1.5", then "1.50".
                        if (dbcell.HightPrecision)
                        {
                            int precise_len = 6;
                            if (dbcell.HightPrecisionDigitVal > 0)
                                precise_len = dbcell.HightPrecisionDigitVal;
                            res = r.ToString(string.Format("N{0}", precise_len),
                                System.Globalization.CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            res = r.ToString(string.Format("N{0}", digits),
                                System.Globalization.CultureInfo.InvariantCulture);
                        }
                        // Invariant "N" output uses ',' for groups and '.' for decimals. Example:
                        // 1234.5 with 2 digits gives "1,234.50"; with triads and separators " "
                        // and "," it becomes "1 234,50", and without triads "1234,50".
                        if (include_south_sep && dbcell.EnableTriads)
                            res = res.Replace(",", float_separator)
                                .Replace(".", decimal_separator);
                        else
                            res = res.Replace(",", "")
                                .Replace(".", decimal_separator);
                        if (dbcell.HightPrecision
                            && !string.IsNullOrEmpty(res))
                        {
                            res = ReportView.TrimFloatValue(res, decimal_separator[0]);
                            res = ReportView.PadFloatValue(res, decimal_separator[0], '0', digits);
                        }
                        // With negative formatting enabled, the minus sign becomes an opening
                        // parenthesis and a closing one is appended: "-5,00" gives "(5,00)".
                        if (dbcell.EnableNegativeFrmt
                            && !string.IsNullOrEmpty(res)
                            && res.IndexOf('-') != -1)
                        {
                            res = res.Replace('-', '(') + ")";
                        }
                    }
                }
            }
            return res;
        }
        #endregion

        /// <summary>
        /// Describes the active database cell: its field, table, zero-based table row and the
        /// document's dictionary type for it. It returns an empty CellInfo when no cell is active
        /// or the cell is not a database cell.
        /// </summary>
        public CellInfo CurrentCellInfo()
        {
            CellInfo curCell = new CellInfo();
            if (this._ActivePage != null
                && _ActivePage.Row != -1
                && _ActivePage.Cell != -1)
            {
                ReportDBCell dbCell
                    = this.Report.DataRow[_ActivePage.Row].RowTemplate.Cells[_ActivePage.Cell]
                        as ReportDBCell;
                if (dbCell != null)
                {
                    curCell.FieldName = dbCell.FieldName;
                    curCell.TableName = dbCell.Table;
                    curCell.Line = this.Report.DataRow[_ActivePage.Row].TableRowIndex;
                    curCell.DicType = this.Report.Document.GetDicType(curCell.FieldName, curCell.TableName);
                }
            }
            return curCell;
        }

        /// <summary>
        /// Sends copy, cut, paste or undo to the active page's input control; ignored in view mode.
        /// </summary>
        public void SetBufferAction(ControlEditAction edit_action)
        {
            if (_ViewMode)
                return;

            if (this._ActivePage != null)
            {
                InputControl inpCtrl = this._ActivePage.PageActiveCtrl;
                if (inpCtrl != null)
                {
                    switch (edit_action)
                    {
                        case ControlEditAction.CopyAction:
                            inpCtrl.Copy_Action();
                            break;
                        case ControlEditAction.CutAction:
                            inpCtrl.Cut_Action();
                            break;
                        case ControlEditAction.PasteAction:
                            inpCtrl.Paste_Action();
                            break;
                        case ControlEditAction.UndoAction:
                            inpCtrl.Undo_Action();
                            break;
                    }
                }
            }
        }

        #region Dispose Object
        /// <summary>
        /// Detaches the view's handlers from every page and lets each page clear its own, then
        /// disposes the tooltip objects and the context menu after unhooking its items.
        /// </summary>
        public void ClearAllEvents()
        {
            foreach (object coll_item in this._Pages)
            {
                PageView pv = coll_item as PageView;
                pv.Enter -= page_Enter;
                pv.MouseClick -= page_MouseClick;
                pv.ClearAllEvents();
            }
            if (this.toolTip != null)
            {
                this.toolTip.Dispose();
                this.toolTip = null;
            }
            if (this.lToolTipLabel != null)
            {
                this.lToolTipLabel.Dispose();
                this.lToolTipLabel = null;
            }
            if (this._CtrlContextMenu != null)
            {
                foreach (object context_item in this._CtrlContextMenu.Items)
                {
                    (context_item as ToolStripItem).Click -= SetBufferEventHandler;
                }
                _CtrlContextMenu.Opened -= ctrlContextMenu_Opened;
                this._CtrlContextMenu.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Uses the same clamping and visibility test as SetNewScrollPosition, but only repaints
        /// the pages in view, without moving, drawing or detaching any page.
        /// </summary>
        internal void RefreshDisplayArea()
        {
            int v_scroll = this.vScrollBar.Value;
            int h_scroll = this.hScrollBar.Value;
            if (v_scroll < 0)
                v_scroll = 0;
            if (v_scroll > (this.vScrollBar.Maximum - this.vScrollBar.LargeChange))
                v_scroll = this.vScrollBar.Maximum - this.vScrollBar.LargeChange;

            if (h_scroll < 0)
                h_scroll = 0;
            if (h_scroll > (this.hScrollBar.Maximum - this.hScrollBar.LargeChange))
                h_scroll = this.hScrollBar.Maximum - this.hScrollBar.LargeChange;
            List<ScrolledPageLocation> page_locations = this.CalcScrollRegion(v_scroll, h_scroll);
            foreach (ScrolledPageLocation page_loc in page_locations)
            {
                PageView pv = this._Pages[page_loc.PageNum];
                pv.Refresh();
            }
        }

        #region FieldInfo Control
        #region ToolTip
        /// <summary>
        /// A null cell, as passed from the mouse-move handler, hides the note or error label.
        /// Otherwise it is hidden only when the pointer is over a different field or table row than
        /// the one the label was shown for.
        /// </summary>
        internal void HideToolTip(ReportDBCell findedDBCell, ReportDataRow findedDataRow)
        {
            if (this.lToolTipLabel != null && this.lToolTipLabel.Visible)
            {
                if (findedDBCell == null)
                {
                    this.lToolTipLabel.Visible = false;
                    return;
                }
                if (String.Compare(findedDBCell.FieldName, this.CellNameToolTip, true) != 0
                    || findedDataRow.TableRowIndex != this.TableRowIndexToolTip)
                {
                    this.lToolTipLabel.Visible = false;
                }
            }
        }

        /// <summary>
        /// Shows the field's error and/or its note below the cell. It returns false without showing
        /// anything when there is no error and notes are off or the field has no note.
        /// </summary>
        internal bool ShowToolTip(ReportDBCell dbcell, ReportDataRow row
            , float sx, float sy, MELVILIA.Report.Document.ErorrInfo err
            , Point pageLocation, Size pageClientSize)
        {
            this.InitToolTip(err == null);
            MELVILIA.Report.Info.FieldInfo fld_info
                = this.Report.Document.GetTableFieldInfo(dbcell.Table, dbcell.FieldName, dbcell.IsSummary);
            if (err == null)
            {
                if (!this.ViewNote
                    || string.IsNullOrEmpty(fld_info.Note))
                    return false;
            }
            this.TableRowIndexToolTip = row.TableRowIndex;
            this.CellNameToolTip = dbcell.FieldName;

            string fld_tooltip = string.Empty;
            // The error line comes first and the note follows on a new line when both apply.
            if (err != null)
            {
                fld_tooltip = ReportView.ToolErorrMess + " " + err.errorMessage;
            }
            if (this.ViewNote)
            {
                if (!String.IsNullOrEmpty(fld_info.Note))
                {
                    if (!String.IsNullOrEmpty(fld_tooltip))
                        fld_tooltip += "\r\n";
                    fld_tooltip += ReportView.ToolNoteMess + " " + fld_info.Note;
                }
            }
            this.lToolTipLabel.Text = fld_tooltip;
            this.lToolTipLabel.Tag = fld_info;
            this.lToolTipLabel.BringToFront();
            // Cell and row coordinates are divided by the page scale factors sx and sy and rounded
            // up, then offset by the page location plus 4 pixels.
            this.lToolTipLabel.Location
                = new Point((int)Math.Ceiling((dbcell.OffsetX + this.Report.Shema.Margin.Left) / sx)
                    + pageLocation.X + 4
                    , (int)(Math.Ceiling((row.Y + row.Height) / sy)) + pageLocation.Y + 4);
            // Width is capped at the space left on the page to the right of the label; height is
            // measured with word wrap in that width, plus the label's own padding.
            int m_width = pageClientSize.Width - this.lToolTipLabel.Location.X + pageLocation.X;
            Size textDrawSize = new Size(m_width - this.lToolTipLabel.Padding.Left - this.lToolTipLabel.Padding.Right
                , int.MaxValue);
            textDrawSize = TextRenderer.MeasureText(this.lToolTipLabel.Text, this.lToolTipLabel.Font, textDrawSize
                , TextFormatFlags.WordBreak);
            this.lToolTipLabel.Size = new Size(m_width > this.lToolTipLabel.PreferredWidth
                    ? this.lToolTipLabel.PreferredWidth
                    : m_width, textDrawSize.Height + (this.lToolTipLabel.PreferredHeight - this.lToolTipLabel.Font.Height));
            if (!this.lToolTipLabel.Visible)
                this.lToolTipLabel.Visible = true;

            this.Refresh();
            return true;
        }

        /// <summary>
        /// Shows a fixed 140 by 40 label just above the given point. The marker Tag lets
        /// HideBtToolTip tell this kind of tip apart.
        /// </summary>
        public void ShowBtToolTip(float x, float y, float sx, float sy, Point pageLocation, string text)
        {
            if (this.lToolTipLabel == null)
                return;

            this.lToolTipLabel.Text = text;
            this.lToolTipLabel.Tag = this._TipBtAddDelMockTag;
            this.lToolTipLabel.Size = new Size(140, 40);
            this.lToolTipLabel.Location = new Point(pageLocation.X + ((int)Math.Ceiling(x / sx))
                , (pageLocation.Y) - 4 + (int)(Math.Ceiling(y / sy)) - this.lToolTipLabel.Height);
            this.lToolTipLabel.BringToFront();
            this.lToolTipLabel.Visible = true;
        }

        /// <summary>
        /// Hides the label only while it is showing a button tip, so a note or error label stays
        /// visible.
        /// </summary>
        public void HideBtToolTip()
        {
            if (this.lToolTipLabel == null
                || !object.ReferenceEquals(this.lToolTipLabel.Tag, this._TipBtAddDelMockTag))
                return;
            this.lToolTipLabel.Visible = false;
        }

        /// <summary>
        /// Creates the shared label on first use; the attached ToolTip is created inactive. Each
        /// call sets the background for a note (white) or an error (DBErrorCellBrush) and attaches
        /// the label to the document panel if needed.
        /// </summary>
        private void InitToolTip(bool notError)
        {
            bool isInit = false;
            if (this.lToolTipLabel == null)
            {
                isInit = true;
                this.lToolTipLabel = new Label();
                this.SuspendLayout();
                this.lToolTipLabel.Padding = new Padding(3, 3, 3, 3);
                this.lToolTipLabel.Margin = new Padding(0);
                this.lToolTipLabel.AutoSize = false;
                this.lToolTipLabel.BorderStyle = BorderStyle.FixedSingle;
                this.lToolTipLabel.AutoEllipsis = true;
                this.lToolTipLabel.ForeColor = Color.Black;
                if (this.toolTip == null)
                {
                    this.toolTip = new ToolTip(new System.ComponentModel.Container());
                    this.toolTip.Active = false;
                    this.toolTip.SetToolTip(this.lToolTipLabel, ToolTipErrorCaption);
                }
            }

            if (notError)
                this.lToolTipLabel.BackColor = Color.White;
            else
                this.lToolTipLabel.BackColor = this.DBErrorCellBrush;

            if (this.lToolTipLabel.Parent == null)
                this.lToolTipLabel.Parent = this._DocContainer;

            if (isInit)
                this.ResumeLayout(false);
        }
        #endregion
        #endregion

        /// <summary>
        /// Any mouse movement over the view itself, outside a page, hides the note or error label.
        /// </summary>
        private void ReportView_MouseMove(object sender, MouseEventArgs e)
        {
            this.HideToolTip(null, null);
        }

        /// <summary>
        /// Builds the edit context menu once. Item positions are fixed: 0 copy, 1 cut, 2 paste, 3
        /// separator, 4 undo, and ctrlContextMenu_Opened depends on those indices.
        /// </summary>
        internal ContextMenuStrip GetCtrlContextMenu
        {
            get
            {
                if (this._CtrlContextMenu == null)
                {
                    this._CtrlContextMenu = new ContextMenuStrip();
                    this._CtrlContextMenu.Opened += ctrlContextMenu_Opened;
                    EventHandler eh_context = SetBufferEventHandler;
                    ToolStripMenuItem tspmi_context1 = new ToolStripMenuItem(EditCtrlOper1);
                    tspmi_context1.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    tspmi_context1.Tag = ControlEditAction.CopyAction;
                    tspmi_context1.Click += eh_context;
                    this._CtrlContextMenu.Items.Add(tspmi_context1);

                    ToolStripMenuItem tspmi_context2 = new ToolStripMenuItem(EditCtrlOper2);
                    tspmi_context2.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    tspmi_context2.Tag = ControlEditAction.CutAction;
                    tspmi_context2.Click += eh_context;
                    this._CtrlContextMenu.Items.Add(tspmi_context2);

                    ToolStripMenuItem tspmi_context3 = new ToolStripMenuItem(EditCtrlOper3);
                    tspmi_context3.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    tspmi_context3.Tag = ControlEditAction.PasteAction;
                    tspmi_context3.Click += eh_context;
                    this._CtrlContextMenu.Items.Add(tspmi_context3);

                    this._CtrlContextMenu.Items.Add(new ToolStripSeparator());

                    ToolStripMenuItem tspmi_context4 = new ToolStripMenuItem(EditCtrlOper4);
                    tspmi_context4.DisplayStyle = ToolStripItemDisplayStyle.Text;
                    tspmi_context4.Tag = ControlEditAction.UndoAction;
                    tspmi_context4.Click += eh_context;
                    this._CtrlContextMenu.Items.Add(tspmi_context4);
                }
                return this._CtrlContextMenu;
            }
        }

        /// <summary>
        /// Before showing, copy and cut are enabled only with a selection, and undo only when the
        /// text box can undo. Sources other than TextBox or MaskedTextBox leave the items as they
        /// were.
        /// </summary>
        private void ctrlContextMenu_Opened(object sender, EventArgs e)
        {
            ContextMenuStrip ctrlContextMenu = sender as ContextMenuStrip;
            if (ctrlContextMenu.SourceControl is TextBox)
            {
                TextBox inpCtrl = ctrlContextMenu.SourceControl as TextBox;
                ctrlContextMenu.Items[0].Enabled = inpCtrl.SelectionLength > 0;
                ctrlContextMenu.Items[1].Enabled = inpCtrl.SelectionLength > 0;
                ctrlContextMenu.Items[4].Enabled = inpCtrl.CanUndo;
            }
            else if (ctrlContextMenu.SourceControl is MaskedTextBox)
            {
                MaskedTextBox inpCtrl = ctrlContextMenu.SourceControl as MaskedTextBox;
                ctrlContextMenu.Items[0].Enabled = inpCtrl.SelectionLength > 0;
                ctrlContextMenu.Items[1].Enabled = inpCtrl.SelectionLength > 0;
                ctrlContextMenu.Items[4].Enabled = inpCtrl.CanUndo;
            }
        }

        /// <summary>
        /// Each menu item carries its ControlEditAction in Tag, so one handler serves all four
        /// items.
        /// </summary>
        private void SetBufferEventHandler(object sender, EventArgs args)
        {
            ToolStripMenuItem tspmi = sender as ToolStripMenuItem;
            if (tspmi != null)
            {
                SetBufferAction((ControlEditAction)tspmi.Tag);
            }
        }

        /// <summary>
        /// Raises FocusControl unless a call is already in progress, so a handler that moves focus
        /// cannot trigger itself again; the counter is restored even if a handler throws.
        /// </summary>
        internal void FireFocusControlEvent()
        {
            if (this._FocusControlEventLock == 0)
            {
                this._FocusControlEventLock += 1;
                try
                {
                    if (this._FocusControl != null)
                    {
                        this._FocusControl(this);
                    }
                }
                finally
                {
                    this._FocusControlEventLock -= 1;
                }
            }
        }

        /// <summary>
        /// Scrolls vertically by the wheel delta taken from the high word of WParam. One notch
        /// forward (+120) moves the view up by 120 pixels, and the bar value and page positions are
        /// both updated.
        /// </summary>
        public void RunMouseWheel(Message m)
        {
            int value = VScrollValue;
            short delta_v = (short)((m.WParam.ToInt64() & 0xFFFF0000L) >> 16);
            int actual_v = Math.Abs(value) - delta_v;
            VScrollValue = actual_v;
            SetNewScrollPosition(actual_v, HScrollValue);
        }

        #region OnWndProc
        /// <summary>
        /// Plain wheel messages scroll the pages directly; with any modifier key held, the message
        /// goes to the base handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x020A && ModifierKeys == Keys.None)   // WM_MOUSEWHEEL
            {
                RunMouseWheel(m);
                return; //Don't process scroll event when scrolled
            }
            base.WndProc(ref m);
        }
        #endregion

        /// <summary>
        /// Disposing the view also disposes its Report and both panels, so the report must not be
        /// used elsewhere after the view is gone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._Report != null)
                {
                    this._Report.Dispose();
                    this._Report = null;
                }
                if (this._DocContainer != null)
                {
                    this._DocContainer.Dispose();
                    this._DocContainer = null;
                }
                if (this._RightInfo != null)
                {
                    this._RightInfo.Dispose();
                    this._RightInfo = null;
                }
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer-style setup: creates both scroll bars, wires their Scroll events and the
        /// control's own Scroll, MouseMove and Resize events, and enables double buffering.
        /// </summary>
        private void InitializeComponent()
        {
            vScrollBar = new Infragistics.Win.UltraWinScrollBar.UltraScrollBar();
            hScrollBar = new Infragistics.Win.UltraWinScrollBar.UltraScrollBar();
            ((ISupportInitialize)vScrollBar).BeginInit();
            ((ISupportInitialize)hScrollBar).BeginInit();
            SuspendLayout();
            // 
            // vScrollBar
            // 
            vScrollBar.Anchor = AnchorStyles.None;
            vScrollBar.Location = new System.Drawing.Point(317, 0);
            vScrollBar.Name = "vScrollBar";
            vScrollBar.NonAutoSize = new Size(17, 189);
            vScrollBar.ScrollBarInfo.Enabled = true;
            vScrollBar.ScrollBarInfo.Orientation = Orientation.Vertical;
            vScrollBar.ScrollBarInfo.SetFocusOnClick = true;
            vScrollBar.Size = new System.Drawing.Size(17, 189);
            vScrollBar.TabIndex = 5;
            vScrollBar.Scroll += vScrollBar_Scroll;
            // 
            // hScrollBar
            // 
            hScrollBar.Anchor = AnchorStyles.None;
            hScrollBar.Location = new System.Drawing.Point(0, 188);
            hScrollBar.Name = "hScrollBar";
            hScrollBar.NonAutoSize = new Size(318, 18);
            hScrollBar.Size = new System.Drawing.Size(318, 18);
            hScrollBar.TabIndex = 4;
            hScrollBar.Scroll += hScrollBar_Scroll;
            // 
            // ReportView
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.SystemColors.AppWorkspace;
            BorderStyle = BorderStyle.Fixed3D;
            Controls.Add(vScrollBar);
            Controls.Add(hScrollBar);
            DoubleBuffered = true;
            Name = "ReportView";
            Size = new System.Drawing.Size(336, 208);
            Scroll += ReportView_Scroll;
            MouseMove += ReportView_MouseMove;
            Resize += ReportView_Resize;
            ((ISupportInitialize)vScrollBar).EndInit();
            ((ISupportInitialize)hScrollBar).EndInit();
            ResumeLayout(false);

        }
    }
}
