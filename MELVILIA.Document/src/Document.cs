using System;
using System.Collections.Generic;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Document.Table;
using MELVILIA.Report.Document;

namespace MELVILIA.Document
{
    public delegate void PageDataChangedEventHandler(string table, int row, string fieldName);

    /// <summary>Field descriptions of a kind of document.</summary>
    [Serializable]
    public class DocumentClass
    {
        public PropertyInfo[] Properties { get; set; } = new PropertyInfo[0];
    }

    /// <summary>
    /// A document: its main fields (it is their row), its tables (properties of kind Table named
    /// "TAB" and a number), attributes, and the tracing of changed fields.
    /// </summary>
    [Serializable]
    public class Document : IDocumentRow
    {
        /// <summary>A field changed while changes were traced.</summary>
        [Serializable]
        public class ChangeField
        {
            public string Table;
            public int Row;
            public string Field;
        }

        DocumentRow _Main;
        readonly Dictionary<string, DocumentTable> _Tables = new Dictionary<string, DocumentTable>(StringComparer.OrdinalIgnoreCase);
        readonly DocAttributes _Attributes = new DocAttributes();
        [NonSerialized] Dictionary<string, ChangeField> _ChangedFields;
        [NonSerialized] int _TraceDepth;

        [field: NonSerialized]
        public event EventDocumentReportField FieldChange;

        /// <summary>Called with table, row and field of each change; set by the one who shows the data.</summary>
        [NonSerialized]
        public PageDataChangedEventHandler PageDataChanged;

        public Document() : this(new DocumentClass()) { }

        public Document(DocumentClass cls)
        {
            Class = cls;
            Script = new DocumentScript();
            GlobalVar = new Dictionary<string, object>();
            Build();
        }

        /// <summary>Takes new field descriptions; the tables are made again, empty.</summary>
        internal void SetClass(DocumentClass cls)
        {
            Class = cls;
            Build();
        }

        void Build()
        {
            _Main = new DocumentRow(GetPropertyInfoByName, this, "MAIN");
            _Tables.Clear();
            foreach (PropertyInfo p in Class.Properties)
                if (p.Type == TypeProperty.Table)
                {
                    var tp = p.TableProperties;
                    _Tables[p.Name] = new DocumentTable(p.Name, tp?.ToArray(), this);
                }
        }

        public DocumentClass Class { get; private set; }
        public PropertyInfo[] Properties { get { return Class.Properties; } }
        public DocAttributes Attributes { get { return _Attributes; } }
        public DocumentScript Script { get; protected set; }
        public Dictionary<string, object> GlobalVar { get; private set; }

        public string GetAttribute(string name)
        {
            string v;
            return _Attributes.TryGetValue(name, out v) ? v : null;
        }

        public void SetAttribute(string name, string value) { _Attributes[name] = value; }

        public PropertyInfo GetPropertyInfoByName(string name)
        {
            if (name == null)
                return null;
            foreach (PropertyInfo p in Class.Properties)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        public IDocumentTable GetTable(string name)
        {
            DocumentTable t;
            return name != null && _Tables.TryGetValue(name, out t) ? t : null;
        }

        public int GetTableRowCount(string name)
        {
            IDocumentTable t = GetTable(name);
            return t == null ? 0 : t.GetRowCount();
        }

        internal int GetRowIndex(string table, DocumentRow row)
        {
            DocumentTable t;
            return _Tables.TryGetValue(table, out t) ? t.IndexOf(row) : 0;
        }

        /// <summary>Adds an empty row before beforeRow (at the end when it is out of range).</summary>
        public void AddTableRow(string table, int beforeRow)
        {
            var t = (DocumentTable)GetTable(table);
            IDocumentRow row = t.InsertRow(beforeRow);
            int idx = t.IndexOf((DocumentRow)row);
            foreach (PropertyInfo p in t.Properties)
                OnFieldChanged(table, idx, p.Name);
        }

        public void RemoveTableRow(string table, int row)
        {
            var t = (DocumentTable)GetTable(table);
            t.RemoveRow(row);
            foreach (PropertyInfo p in t.Properties)
                OnFieldChanged(table, row, p.Name);
        }

        /// <summary>Orders the rows of the table by the field's value (empty first).</summary>
        public void SortTableRows(string table, string field)
        {
            var t = (DocumentTable)GetTable(table);
            PropertyInfo p = t.GetPropertyByName(field);
            t.Sort((a, b) => System.Collections.Comparer.Default.Compare(a.GetValue(p), b.GetValue(p)));
            for (int i = 0; i < t.GetRowCount(); i++)
                OnFieldChanged(table, i, field);
        }

        /// <summary>Adds a copy of the row after it.</summary>
        public void CopyTableRow(string table, int row)
        {
            var t = (DocumentTable)GetTable(table);
            IDocumentRow src = t.GetRow(row);
            IDocumentRow copy = t.InsertRow(row + 1);
            foreach (PropertyInfo p in t.Properties)
                copy.SetValue(p, src.GetValue(p));
        }

        /// <summary>Sets a field of the main row ("MAIN") or of a table row from its text.</summary>
        public void SetTableField(string table, int row, string field, string value)
        {
            IDocumentRow r = string.IsNullOrEmpty(table) || table == "MAIN" ? this : GetTable(table)?.GetRow(row);
            if (r == null)
                throw new ArgumentException("No row " + row + " in " + table);
            r.SetValue(field, value);
        }

        /// <summary>Empties the main fields and every table.</summary>
        public void Clear()
        {
            _Main.Clear();
            foreach (DocumentTable t in _Tables.Values)
                t.Clear();
        }

        public void StartTraceChanges()
        {
            if (_TraceDepth++ == 0)
                _ChangedFields = new Dictionary<string, ChangeField>();
        }

        public void StopTraceChanges()
        {
            if (_TraceDepth > 0)
                _TraceDepth--;
        }

        /// <summary>Fields changed since the last StartTraceChanges, one entry per table, row and field.</summary>
        public Dictionary<string, ChangeField> ChangedFields
        {
            get { return _ChangedFields ?? (_ChangedFields = new Dictionary<string, ChangeField>()); }
        }

        internal void OnFieldChanged(string table, int row, string field)
        {
            if (_TraceDepth > 0)
                ChangedFields[table + "|" + row + "|" + field] = new ChangeField { Table = table, Row = row, Field = field };
            FieldChange?.Invoke(this, new DocumentReportFieldChangeEventArgs(table, row, field));
            PageDataChanged?.Invoke(table, row, field);
        }

        #region main row
        public void SetValue(string name, object value) { _Main.SetValue(name, value); }
        public void SetValue(PropertyInfo property, object value) { _Main.SetValue(property, value); }
        public object GetValue(PropertyInfo property) { return _Main.GetValue(property); }
        public string GetStringValue(string name) { return _Main.GetStringValue(name); }
        public string GetStringValue(PropertyInfo property) { return _Main.GetStringValue(property); }
        public DocumnetRowCellFormat GetFormat(PropertyInfo property) { return _Main.GetFormat(property); }
        public void SetFormat(PropertyInfo property, DocumnetRowCellFormat format) { _Main.SetFormat(property, format); }
        public void SetStyle(PropertyInfo property, string style) { _Main.SetStyle(property, style); }
        public DocumentRowMerge[] GetMerges() { return _Main.GetMerges(); }
        public DateTime? GetDateValue(string name) { return _Main.GetDateValue(name); }
        public IDocumentTable DocumentTable { get { return null; } }
        public int RowIndex { get { return 0; } }
        #endregion
    }

    /// <summary>The RTF layout of a document.</summary>
    [Serializable]
    public class RTFReport
    {
        /// <summary>RTF text whose "[NAME]" marks stand for the fields.</summary>
        public string RTFShema { get; set; }
    }

    /// <summary>A document shown through an RTF layout, as the templates bring it.</summary>
    [Serializable]
    public class RTFDocument : Document
    {
        public RTFDocument() { }

        public RTFDocument(DocumentClass cls, string rtf) : base(cls)
        {
            RTFReport.RTFShema = rtf;
        }

        public RTFReport RTFReport { get; } = new RTFReport();

        /// <summary>EDRPOU and department of each side of the document's route, in order.</summary>
        public List<string> ExchangeSidesEDRPOU { get; } = new List<string>();
        public List<string> ExchangeSidesDEPT { get; } = new List<string>();

        /// <summary>Signing order of the document: the queue number of each signer, and their personal codes.</summary>
        public List<int> SignQueueList { get; set; }
        public List<string> SignQueueDRFOList { get; set; }

        /// <summary>How the document is turned into the exchange (ECOM) documents of each provider.</summary>
        public MELVILIA.Document.EDI.EDITransform EDITransform { get; set; }

        /// <summary>The document written as text: its binary serialization in Base64.</summary>
        public string ToBinaryRTFString() { return Serialize.BinaryText.Write(this); }

        public static RTFDocument FromBinaryRTFString(string data) { return Serialize.BinaryText.Read<RTFDocument>(data); }
    }
}
