using System;
using System.Collections.Generic;
using MELVILIA.Report.Info;

namespace MELVILIA.Report.Document
{
    public delegate void EventDocumentReportField(object sender, DocumentReportFieldChangeEventArgs args);
    public delegate void EventDocumentReportTable(object sender, DocumentReportTableChangeEventArgs args);

    /// <summary>Rows of a table were added or removed.</summary>
    public class DocumentReportTableChangeEventArgs : EventArgs
    {
        public DocumentReportTableChangeEventArgs(string table, int row)
        {
            Table = table;
            Row = row;
        }

        public string Table { get; }
        public int Row { get; }
    }

    /// <summary>
    /// The document a report shows: field descriptions and values by table ("MAIN" or "TAB" and a
    /// number), row and field name, and the messages of its last check.
    /// </summary>
    public interface IDocumentReport
    {
        event EventDocumentReportField FieldChange;
        event EventDocumentReportTable TableChange;

        List<ErorrInfo> ErrorInfoList { get; }

        int GetTableRowCount(string table);
        FieldInfo GetTableFieldInfo(string table, string field, bool isSummary);
        /// <summary>
        /// The description of the field and its value as stored (numbers with '.'; dates in the
        /// field's picture), the picture, and the number the value is divided by when shown.
        /// </summary>
        FieldInfo GetTableFieldAllInfo(string table, int row, string field, bool isSummary, out string value, out string pict, out int multiply);
        bool GetTableFieldEditable(string table, int row, string field);
        bool SkipValue(string table, string field);
        /// <summary>Kind of the dictionary values of the field (FLOAT, STRING, ...).</summary>
        string GetDicType(string field, string table);
        /// <summary>Text printed for an empty value of the field; null leaves it to the report.</summary>
        string GetNullFormattedValue(string table, string field);
        /// <summary>Adds a check-box field when the table has none of that name.</summary>
        void AddDocCheckBoxPropertyInfo(string table, string name, Type type);

        FieldInfo GetFieldInfo(string name, bool mustExist);
        FieldInfo GetFieldInfoInGroup(int group, string name);
        string GetField(string name, bool mustExist);
        void SetField(string name, object value);
        /// <summary>Sets a field of the main row ("MAIN") or of a table row from its text.</summary>
        void SetTableField(string table, int row, string field, string value);
        void AddTableRow(string table, int beforeRow);
        void RemoveTableRow(string table, int row);
        void SortTableRows(string table, string field);
        void CopyTableRow(string table, int row);
    }
}
