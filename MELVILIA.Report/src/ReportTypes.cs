using System;
using System.Collections.Generic;
using System.Drawing;

namespace MELVILIA.Correspondance.Common.Intefaces
{
    /// <summary>What the program tells a report of its own setting (registered in MELVILIAEnvironment).</summary>
    public interface IReportInfoSupport
    {
        bool IsMEDocOnLine { get; }
        bool IsFreeOnlineForm(string edrpou, string dept, string charcode);
    }
}

namespace MELVILIA.Report
{
    /// <summary>A built report as others see it.</summary>
    public interface IReport
    {
        IReportShema ShemaIntf { get; }
        int AllPageCount { get; }
    }

    public class EventReportPageArgs : EventArgs
    {
        public EventReportPageArgs(int page) { Page = page; }

        public int Page { get; }
    }

    /// <summary>The page's data changed: it is to be drawn again.</summary>
    public delegate void ReportPageRefresh(object sender, EventReportPageArgs e);

    /// <summary>Where a signer's picture goes: by the supplier's, accountant's, buyer's or controller's signature.</summary>
    public enum StampKind
    {
        None = -1,
        visaSuplier = 0,
        visaAccountant = 1,
        visaBuyer = 2,
        visaControler = 3,
    }

    /// <summary>A page added after the last page of a printed report: its title and lines.</summary>
    public class ReportAddInfo
    {
        public string Title { get; set; }
        public List<string> Lines { get; } = new List<string>();
    }

    /// <summary>A cell drawn as a blank: the handler may give the text shown in it.</summary>
    public class ReportDrawCellArgs : EventArgs
    {
        public ReportDBCell Cell { get; set; }
        public ReportDataRow Row { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The field of a cell: table, field, line (from 1 in a table) and dictionary kind.</summary>
    public class CellInfo
    {
        public string TableName { get; set; }
        public string FieldName { get; set; }
        public int Line { get; set; }
        public string DicType { get; set; }

        /// <summary>1 when the other names the same field of the same line, else 0.</summary>
        public int CompareTo(CellInfo other)
        {
            return other != null && other.TableName == TableName && other.FieldName == FieldName && other.Line == Line ? 1 : 0;
        }
    }

    public enum ControlEditAction
    {
        CopyAction,
        CutAction,
        PasteAction,
        UndoAction,
    }

    public class ViewCellClickEventArgs : EventArgs
    {
        public ReportCell Cell { get; set; }
        public int TableRowIndex { get; set; }
    }

    /// <summary>The view moved the input focus to another cell.</summary>
    public delegate void FocusControlHandler(object sender);

    /// <summary>What may be done at the active cell: table rows (add, delete, sort, copy) and its dictionary.</summary>
    public delegate void ReportOperationEnabledEventHandler(object sender, bool tableRowOperations, bool dictionary);
}
