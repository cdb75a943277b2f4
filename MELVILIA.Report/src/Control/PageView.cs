using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using MELVILIA.Report.Document;
using MELVILIA.Report.Info;
using SkiaSharp;

namespace MELVILIA.Report.Control
{
    /// <summary>
    /// One page of a report view: the page drawn to a picture (PagePictureBox) and the input
    /// control over the active cell (Row: index in Report.DataRow, Cell: index in its row). It
    /// draws itself to the screen, to a printer's Graphics, to a bitmap or to a PDF page.
    /// </summary>
    public class PageView : UserControl
    {
        readonly ReportView _View;

        internal ReportOperationEnabledEventHandler _PageOperationEnabledEvent;

        public PageView(ReportView view, int page)
        {
            _View = view;
            Page = page;
            PagePictureBox = new PictureBox { Dock = DockStyle.Fill, Parent = this };
            PagePictureBox.MouseClick += (s, e) => OnMouseClick(e);
            PageActiveCtrl = new InputControl { Visible = false };
            Controls.Add(PageActiveCtrl);
            PageActiveCtrl.BringToFront();
            if (view.Report != null)
                Size = ReportDraw.NewPageSize(view.Report, view.Report.PrDpi, page);
        }

        /// <summary>Number of the page, from 1.</summary>
        public int Page { get; }
        public ReportView View { get { return _View; } }
        public Report Report { get { return _View.Report; } }
        public IDocumentReport Document { get { return Report.Document; } }
        public PictureBox PagePictureBox { get; }
        public InputControl PageActiveCtrl { get; }
        public Brush DBCellBrush { get; set; }
        public bool NeedRedraw { get; set; } = true;
        public int Row { get; private set; } = -1;
        public int Cell { get; private set; } = -1;
        /// <summary>Row buttons drawn beside the active table row, in inches on the page.</summary>
        public List<RectangleF> ExtentionObjectsList { get; } = new List<RectangleF>();

        /// <summary>Pixels per inch on the screen at the report's zoom.</summary>
        float ScreenScale { get { return Report.PrDpi * Report.RepZoom; } }

        /// <summary>Indexes of the report rows on this page.</summary>
        internal IEnumerable<int> PageRows()
        {
            List<ReportDataRow> rows = Report.DataRow;
            int first = Page - 1 < Report.PagesFirstRow.Count ? Report.PagesFirstRow[Page - 1] : rows.Count;
            for (int i = first; i < rows.Count && rows[i].Page <= Page; i++)
                if (rows[i].Page == Page)
                    yield return i;
        }

        #region Drawing

        /// <summary>Draws the page to its picture when it changed or has none.</summary>
        public void Draw()
        {
            if (!NeedRedraw && PagePictureBox.Image != null)
                return;
            Bitmap bmp = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            using (Graphics g = Graphics.FromImage(bmp))
                Paint(new GdiPainter(g, ScreenScale, 0, 0), _View.PrintDocRek, false);
            DeleteImage();
            PagePictureBox.Image = bmp;
            NeedRedraw = false;
        }

        /// <summary>Prints the page (no cell colours) to a printer's Graphics.</summary>
        public void Draw(Graphics grf, bool? printDocRek, float hargMarginX, float hargMarginY, float onePxInInch)
        {
            Paint(new GdiPainter(grf, Scale(grf, onePxInInch), -hargMarginX, -hargMarginY), printDocRek, true);
        }

        /// <summary>Draws the page as the screen shows it to another Graphics.</summary>
        public void DrawOnGrf(Graphics grf, bool? printDocRek, float hargMarginX, float hargMarginY, float onePxInInch)
        {
            Paint(new GdiPainter(grf, Scale(grf, onePxInInch), -hargMarginX, -hargMarginY), printDocRek, false);
        }

        static float Scale(Graphics grf, float onePxInInch)
        {
            return onePxInInch > 0 ? 1f / onePxInInch : grf.DpiX;
        }

        /// <summary>The page as printed, at the screen's resolution and the report's zoom.</summary>
        public void ExportImage(ref Bitmap bmp, bool? printDocRek, float hargMarginX, float hargMarginY)
        {
            SizeF ps = Report.Shema.PageSize[Page - 1];
            float scale = ScreenScale;
            var res = new Bitmap(Math.Max(1, (int)(ps.Width * scale)), Math.Max(1, (int)(ps.Height * scale)));
            using (Graphics g = Graphics.FromImage(res))
            {
                g.Clear(Color.White);
                Paint(new GdiPainter(g, scale, hargMarginX, hargMarginY), printDocRek, true);
            }
            bmp?.Dispose();
            bmp = res;
        }

        /// <summary>Writes the page to an open PDF page (72 points per inch).</summary>
        public void ExportPDF(SKDocument doc, SKCanvas canvas, bool? printDocRek, int hMargin, int vMargin)
        {
            Paint(new SkiaPainter(canvas), printDocRek, true);
        }

        /// <summary>
        /// Draws the cells of the page's rows: their fill, borders and text (a field's value as
        /// the report formats it), then the status stamp and the signers' pictures.
        /// </summary>
        void Paint(IPagePainter p, bool? printDocRek, bool forPrint)
        {
            ReportShema shema = Report.Shema;
            SizeF ps = shema.PageSize[Page - 1];
            if (!forPrint)
                p.Fill(new RectangleF(0, 0, ps.Width, ps.Height), shema.Background);
            foreach (int i in PageRows())
            {
                ReportDataRow dr = Report.DataRow[i];
                if (forPrint && !dr.Printable)
                    continue;
                foreach (ReportCell c in dr.RowTemplate.Cells)
                {
                    var r = new RectangleF(shema.Margin.Left + c.OffsetX, dr.Y, c.Width, dr.Height);
                    ReportDBCell db = c as ReportDBCell;
                    string text;
                    if (db != null)
                    {
                        if (forPrint && printDocRek == false && !db.isPrinted)
                            continue;
                        if (!forPrint && DBCellBrush is SolidBrush && !ReportView.FieldNotEditable(db, Document))
                            p.Fill(r, dr.IsHighlighted ? _View.HighlightColor : ((SolidBrush)DBCellBrush).Color);
                        text = ReportDraw.GetCellText(_View, db, dr);
                    }
                    else
                        text = (c as ReportTextCell)?.Text;
                    Borders(p, c, r);
                    if (!string.IsNullOrEmpty(text))
                    {
                        var tr = new RectangleF(r.X + c.MarginLeft, r.Y + c.MarginTop, r.Width - c.MarginLeft - c.MarginRight, r.Height - c.MarginTop - c.MarginBottom);
                        p.Text(text, tr, c.Font, c.Format, (c as ReportTextCell)?.VerticalDirection == true);
                    }
                }
            }
            if (forPrint)
                ReportDraw.DrawStamps(p, Report, Page);
        }

        static void Borders(IPagePainter p, ReportCell c, RectangleF r)
        {
            if (c.BorderLeftWidth > 0) p.Line(r.Left, r.Top, r.Left, r.Bottom, c.BorderLeftWidth);
            if (c.BorderRigthWidth > 0) p.Line(r.Right, r.Top, r.Right, r.Bottom, c.BorderRigthWidth);
            if (c.BorderTopWidth > 0) p.Line(r.Left, r.Top, r.Right, r.Top, c.BorderTopWidth);
            if (c.BorderBottomWidth > 0) p.Line(r.Left, r.Bottom, r.Right, r.Bottom, c.BorderBottomWidth);
        }

        public void DeleteImage()
        {
            Image img = PagePictureBox.Image;
            PagePictureBox.Image = null;
            img?.Dispose();
            NeedRedraw = true;
        }

        public void ResetVisualMode(bool viewMode)
        {
            if (viewMode)
                ReSetActiveCell();
            NeedRedraw = true;
        }

        /// <summary>The cell under a point of the page (pixels), and the table row it shows.</summary>
        public bool GetCellAt(int x, int y, out ReportCell cell, out int tableRowIndex)
        {
            float ix = x / ScreenScale - Report.Shema.Margin.Left, iy = y / ScreenScale;
            foreach (int i in PageRows())
            {
                ReportDataRow dr = Report.DataRow[i];
                if (iy < dr.Y || iy >= dr.Y + dr.Height)
                    continue;
                foreach (ReportCell c in dr.RowTemplate.Cells)
                    if (ix >= c.OffsetX && ix < c.OffsetX + c.Width)
                    {
                        cell = c;
                        tableRowIndex = dr.TableRowIndex;
                        return true;
                    }
            }
            cell = null;
            tableRowIndex = -1;
            return false;
        }

        /// <summary>Marks the "add row" and "delete row" buttons beside the active row of a table.</summary>
        public void BuildExtensionObject(ReportDataRow dr)
        {
            if (dr.RowTemplate.Table == "MAIN" || PagePictureBox.Image == null)
                return;
            float x = Report.Shema.Margin.Left - 0.3f, s = Math.Min(0.14f, dr.Height);
            ExtentionObjectsList.Add(new RectangleF(x, dr.Y, s, s));
            ExtentionObjectsList.Add(new RectangleF(x + 0.15f, dr.Y, s, s));
            using (Graphics g = Graphics.FromImage(PagePictureBox.Image))
            {
                var p = new GdiPainter(g, ScreenScale, 0, 0);
                p.Text("+", ExtentionObjectsList[ExtentionObjectsList.Count - 2], Font, new StringFormat { Alignment = StringAlignment.Center }, false);
                p.Text("-", ExtentionObjectsList[ExtentionObjectsList.Count - 1], Font, new StringFormat { Alignment = StringAlignment.Center }, false);
            }
            PagePictureBox.Invalidate();
        }

        #endregion

        #region Input

        /// <summary>
        /// Puts the input control over the cell with the field's value; the value of the cell left
        /// is saved first when save_data. False when the field takes no input.
        /// </summary>
        public bool SetInputForControl(int row, int cell, ReportDataRow dr, ReportDBCell dbcell, bool save_data)
        {
            if (_View.ViewMode)
                return false;
            bool rebuild;
            if (save_data && PageActiveCtrl.Visible && PageActiveCtrl.HasChanged)
                SetData(PageActiveCtrl, out rebuild);
            if (ReportView.FieldNotEditable(dbcell, Document)
                || !Document.GetTableFieldEditable(dbcell.Table, dr.TableRowIndex, dbcell.FieldName))
                return false;
            Row = row;
            Cell = cell;
            string value, pict;
            int mul;
            FieldInfo fi = Document.GetTableFieldAllInfo(dbcell.Table, dr.TableRowIndex, dbcell.FieldName, false, out value, out pict, out mul);
            float scale = ScreenScale;
            PageActiveCtrl.Bounds = new Rectangle((int)((Report.Shema.Margin.Left + dbcell.OffsetX) * scale), (int)(dr.Y * scale),
                Math.Max(1, (int)(dbcell.Width * scale)), Math.Max(1, (int)(dr.Height * scale)));
            PageActiveCtrl.Info = fi;
            PageActiveCtrl.Format = dbcell.Format;
            PageActiveCtrl.ReadOnly = dbcell.IsReadOnly;
            PageActiveCtrl.SetMaxLength(fi.MaxLength, dbcell);
            PageActiveCtrl.SetContextMenu(_View.GetCtrlContextMenu);
            PageActiveCtrl.Value = value ?? string.Empty;
            PageActiveCtrl.HasChanged = false;
            PageActiveCtrl.Visible = true;
            PageActiveCtrl.SetFocus();
            _View.FireFocusControlEvent();
            return true;
        }

        /// <summary>Writes the control's value to the document; rebuild_needed when the row must grow or shrink.</summary>
        public void SetData(InputControl ctrl, out bool rebuild_needed)
        {
            rebuild_needed = false;
            if (Row < 0 || Cell < 0 || Row >= Report.DataRow.Count)
                return;
            ReportDataRow dr = Report.DataRow[Row];
            ReportDBCell cell = dr.RowTemplate.Cells[Cell] as ReportDBCell;
            if (cell == null)
                return;
            _View._DocFieldChangingEventHandler?.Invoke(_View, EventArgs.Empty);
            Document.SetTableField(cell.Table, dr.TableRowIndex, cell.FieldName, ctrl.Value);
            rebuild_needed = Report.NeedRebuildReport(cell, Row, ctrl.PrevValue);
            ctrl.PrevValue = ctrl.Value;
            ctrl.HasChanged = false;
            NeedRedraw = true;
            _View._DocFieldChangedEventHandler?.Invoke(_View, EventArgs.Empty);
        }

        /// <summary>Saves what was typed in the active cell.</summary>
        public void PrepareSavePageOperation()
        {
            bool rebuild;
            if (PageActiveCtrl.Visible && PageActiveCtrl.HasChanged)
                SetData(PageActiveCtrl, out rebuild);
        }

        /// <summary>Called before a dictionary is shown: the typed value is saved first.</summary>
        public void BeforeSpr(object sender, EventArgs e)
        {
            PrepareSavePageOperation();
        }

        public void ReSetActiveCell()
        {
            Row = -1;
            Cell = -1;
            PageActiveCtrl.Visible = false;
        }

        public void UnFocus()
        {
            PrepareSavePageOperation();
            ReSetActiveCell();
        }

        /// <summary>Tells the subscribers what may be done at the active cell.</summary>
        public void SetActiveOperation()
        {
            if (_PageOperationEnabledEvent == null || Row < 0)
                return;
            ReportDBCell cell = Report.DataRow[Row].RowTemplate.Cells[Cell] as ReportDBCell;
            bool table = cell != null && cell.Table != "MAIN";
            bool dic = cell != null && !string.IsNullOrEmpty(PageActiveCtrl.Info?.Dictionary);
            _PageOperationEnabledEvent(this, table, dic);
        }

        ReportDBCell ActiveCell(out ReportDataRow dr)
        {
            dr = Row >= 0 && Row < Report.DataRow.Count ? Report.DataRow[Row] : null;
            return dr == null ? null : dr.RowTemplate.Cells[Cell] as ReportDBCell;
        }

        bool EditableAt(int i, ReportCell c)
        {
            ReportDBCell db = c as ReportDBCell;
            return db != null && !ReportView.FieldNotEditable(db, Document)
                && Document.GetTableFieldEditable(db.Table, Report.DataRow[i].TableRowIndex, db.FieldName);
        }

        /// <summary>Whether an editable cell stands on this page before the active one.</summary>
        public bool HasAnyDBCellFromBegin
        {
            get
            {
                foreach (int i in PageRows())
                    for (int c = 0; c < Report.DataRow[i].RowTemplate.Cells.Count; c++)
                    {
                        if (i > Row || (i == Row && c >= Cell))
                            return false;
                        if (EditableAt(i, Report.DataRow[i].RowTemplate.Cells[c]))
                            return true;
                    }
                return false;
            }
        }

        /// <summary>Whether an editable cell stands on this page after the active one.</summary>
        public bool HasAnyDBCellFromEnd
        {
            get
            {
                foreach (int i in PageRows())
                    for (int c = 0; c < Report.DataRow[i].RowTemplate.Cells.Count; c++)
                        if ((i > Row || (i == Row && c > Cell)) && EditableAt(i, Report.DataRow[i].RowTemplate.Cells[c]))
                            return true;
                return false;
            }
        }

        public void SetNextFocusControl(int row, int cell)
        {
            if (Row >= 0)
                _View.NextControlFocus(Row, Cell, 0, 0);
            else
                _View.NextControlFocus(row, Math.Max(cell, 0), 0, 0);
        }

        public void SetPrevFocusControl(int row, int cell)
        {
            _View.PrevControlFocus(Row >= 0 ? Row : row, Row >= 0 ? Cell : cell, 0, 0);
        }

        public void SetCtrlDownFocusControl()
        {
            ReportDataRow dr;
            ReportDBCell c = ActiveCell(out dr);
            if (c != null)
                _View.NextControlFocus(Row, Cell, Math.Max(c.OffsetX, 0.001f), c.Width);
        }

        public void SetCtrlUpFocusControl()
        {
            ReportDataRow dr;
            ReportDBCell c = ActiveCell(out dr);
            if (c != null)
                _View.PrevControlFocus(Row, Cell, Math.Max(c.OffsetX, 0.001f), c.Width);
        }

        public void SetPageDownFocusControl() { _View.NextPageFocus(); }
        public void SetPageUpFocusControl() { _View.PreviousPageFocus(); }
        public void SetFirstFocusControl() { _View.FirstPageFocus(); }
        public void SetLastFocusControl() { _View.LastPageFocus(); }

        public void HideToolTip(ReportDBCell cell, ReportDataRow dr) { _View.HideToolTip(cell, dr); }

        /// <summary>Shows the error of the active cell's field, or its note.</summary>
        public void ShowToolTip()
        {
            ReportDataRow dr;
            ReportDBCell c = ActiveCell(out dr);
            if (c == null)
                return;
            ErorrInfo err = ReportView.GetErrorField(Document, c.FieldName, dr.TableRowIndex);
            float s = 1f / ScreenScale;
            _View.ShowToolTip(c, dr, s, s, err, Location, ClientSize);
        }

        #endregion

        #region Table rows

        public void CallPageActiveCellDictionary()
        {
            if (PageActiveCtrl.Visible)
                PageActiveCtrl.CallDictionary();
        }

        /// <summary>Adds an empty row after the active row of a table (before it when not after).</summary>
        public void CallPageAddTableRow(bool after)
        {
            TableOperation((t, r) => Document.AddTableRow(t, after ? r + 1 : r));
        }

        public void CallPageDeleteTableRow()
        {
            TableOperation((t, r) => Document.RemoveTableRow(t, r));
        }

        /// <summary>Sorts the table's rows by the active cell's field.</summary>
        public void CallPageSortTableRows()
        {
            ReportDataRow dr;
            ReportDBCell c = ActiveCell(out dr);
            if (c != null)
                TableOperation((t, r) => Document.SortTableRows(t, c.FieldName));
        }

        /// <summary>Adds a copy of the active row after it.</summary>
        public void CallCopyTableRow()
        {
            TableOperation((t, r) => Document.CopyTableRow(t, r));
        }

        void TableOperation(Action<string, int> op)
        {
            ReportDataRow dr;
            ReportDBCell c = ActiveCell(out dr);
            if (c == null || c.Table == "MAIN")
                return;
            PrepareSavePageOperation();
            int row = Row;
            op(c.Table, dr.TableRowIndex);
            ReSetActiveCell();
            _View.Rebuild(Math.Min(row, Report.DataRow.Count - 1));
        }

        #endregion

        public void ClearAllEvents()
        {
            _PageOperationEnabledEvent = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DeleteImage();
            base.Dispose(disposing);
        }
    }

    /// <summary>The pages of a view, by index from 0; past MaxPageCount the last page stands for the skipped ones.</summary>
    public class PageViewCollWrapper : IEnumerable
    {
        readonly List<PageView> _Pages = new List<PageView>();
        readonly ReportView _View;
        int _AllPageCount;

        public PageViewCollWrapper(ReportView view) { _View = view; }

        public int Count { get { return _Pages.Count; } }

        public PageView this[int index]
        {
            get
            {
                if (index >= _Pages.Count && _Pages.Count > 0 && index == _AllPageCount - 1)
                    return _Pages[_Pages.Count - 1];
                return _Pages[index];
            }
        }

        public void Add(PageView pv)
        {
            _Pages.Add(pv);
            ResetAllPageCount();
        }

        public void Remove(PageView pv) { _Pages.Remove(pv); }

        public void Clear() { _Pages.Clear(); }

        /// <summary>Takes the page count of the report as it was built last.</summary>
        public void ResetAllPageCount() { _AllPageCount = _View.Report == null ? 0 : _View.Report.AllPageCount; }

        public IEnumerator GetEnumerator() { return _Pages.GetEnumerator(); }
    }

    /// <summary>Top of each page (pixels) in the view's whole height, by page index from 0.</summary>
    public class PageViewTopLocListWrapper
    {
        readonly SortedDictionary<int, int> _Tops = new SortedDictionary<int, int>();
        readonly ReportView _View;

        public PageViewTopLocListWrapper(ReportView view) { _View = view; }

        public int Count { get { return _Tops.Count; } }

        public int this[int index]
        {
            get { return _Tops[index]; }
            set { _Tops[index] = value; }
        }

        public IEnumerable<int> Keys { get { return new List<int>(_Tops.Keys); } }

        public void Add(int index, int top) { _Tops[index] = top; }

        public void Remove(int index) { _Tops.Remove(index); }

        public void Clear() { _Tops.Clear(); }

        /// <summary>Drops the tops of pages the report no longer has.</summary>
        public void ResetAllPageCount()
        {
            int count = _View.Report == null ? 0 : _View.Report.AllPageCount;
            foreach (int k in Keys)
                if (k >= count)
                    _Tops.Remove(k);
        }
    }

    /// <summary>Where a page stands in the view's window: its index and top-left corner (pixels).</summary>
    public class ScrolledPageLocation
    {
        public ScrolledPageLocation(int pageNum, int pageTop, int pageLeft)
        {
            PageNum = pageNum;
            PageTop = pageTop;
            PageLeft = pageLeft;
        }

        public int PageNum { get; }
        public int PageTop { get; }
        public int PageLeft { get; }
    }
}
