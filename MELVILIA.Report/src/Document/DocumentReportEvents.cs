using System;

namespace MELVILIA.Report.Document
{
    /// <summary>A field of the document changed: table ("MAIN" for the main fields), row and field.</summary>
    public class DocumentReportFieldChangeEventArgs : EventArgs
    {
        public DocumentReportFieldChangeEventArgs(string table, int row, string field)
        {
            Table = table;
            Row = row;
            Field = field;
        }

        public string Table { get; }
        public int Row { get; }
        public string Field { get; }
    }
}

namespace MELVILIA.Report.Document
{
    /// <summary>A message of a document check: its text, the field and the line it is about.</summary>
    [System.Serializable]
    public class ErorrInfo
    {
        public string errorMessage;
        public string filedName;
        /// <summary>Line of the table (from 1); null for a main field.</summary>
        public int? line;
    }
}
