/*
 * Holds the rows of a document table and each row's values. A table builds every row with its own
 * GetPropertyByName as the row's field lookup, with the owning document and with the table name. A
 * row resolves field names through that lookup, converts values on the way in and reports every
 * change to the owning document, giving the table name and the row's position, which it asks the
 * document for at that moment. Values and cell formats are keyed by field name regardless of case,
 * and a field with no stored value reads as null.
 */
using System;
using System.Collections.Generic;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;

namespace MELVILIA.Document.Table
{
    /// <summary>Row of values keyed by field name; changes are reported to the document.</summary>
    [Serializable]
    public class DocumentRow : IDocumentRow
    {
        readonly Dictionary<string, object> _Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, DocumnetRowCellFormat> _Formats = new Dictionary<string, DocumnetRowCellFormat>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Resolves a field name to its description; a table passes its GetPropertyByName, so names
        /// outside that table resolve to null.
        /// </summary>
        readonly Func<string, PropertyInfo> _Lookup;

        internal Document Owner;
        internal string TableName;

        public DocumentRow(Func<string, PropertyInfo> lookup, Document owner, string tableName)
        {
            _Lookup = lookup;
            Owner = owner;
            TableName = tableName;
        }

        /// <summary>Index of the row in its table; 0 for the main fields.</summary>
        public int RowIndex { get { return Owner == null || TableName == "MAIN" ? 0 : Owner.GetRowIndex(TableName, this); } }

        public IDocumentTable DocumentTable { get { return TableName == "MAIN" ? null : Owner?.GetTable(TableName); } }

        public DateTime? GetDateValue(string name)
        {
            // An unknown field, an unset field and a value that is not a DateTime all give null.
            object v = GetValue(_Lookup(name));
            return v is DateTime ? (DateTime?)v : null;
        }

        public void SetValue(string name, object value)
        {
            PropertyInfo p = _Lookup(name);
            // Unknown names throw here, whereas GetDateValue and GetValue hand the null
            // description on and read null.
            if (p == null)
                throw new ArgumentException("Unknown field " + name, nameof(name));
            SetValue(p, value);
        }

        /// <summary>Stores the value converted to the field's kind in the program's culture.</summary>
        public void SetValue(PropertyInfo property, object value)
        {
            // An empty string clears any non-text field before conversion, so "" in a number or
            // date field removes the value instead of reaching the converter; text fields pass ""
            // on.
            object v = value is string && (string)value == "" && property.Type != TypeProperty.typeText ? null : value;
            v = ConvertorPropertyValue.ConvertToPropertyType(property, v, Config.MELVILIAEnvironment.AppCulture);
            // A null after conversion removes the entry, so a cleared field and one never set look
            // the same to GetValue.
            if (v == null)
                _Values.Remove(property.Name);
            else
                _Values[property.Name] = v;
            // Reported after the value is stored, with the position worked out now; during
            // InsertRow's renumbering this fires once per numbered field of each shifted row.
            Owner?.OnFieldChanged(TableName, RowIndex, property.Name);
        }

        public object GetValue(PropertyInfo property)
        {
            object v;
            return property != null && _Values.TryGetValue(property.Name, out v) ? v : null;
        }

        public string GetStringValue(string name)
        {
            return GetStringValue(_Lookup(name));
        }

        public string GetStringValue(PropertyInfo property)
        {
            return ConvertorPropertyValue.GetStringValueCurrentCulture(property, GetValue(property));
        }

        public DocumnetRowCellFormat GetFormat(PropertyInfo property)
        {
            DocumnetRowCellFormat f;
            return property != null && _Formats.TryGetValue(property.Name, out f) ? f : null;
        }

        public void SetFormat(PropertyInfo property, DocumnetRowCellFormat format)
        {
            // A null format removes the cell's format instead of storing null.
            if (format == null)
                _Formats.Remove(property.Name);
            else
                _Formats[property.Name] = format;
        }

        public void SetStyle(PropertyInfo property, string style)
        {
            SetFormat(property, DocumnetRowCellFormat.Parse(style));
        }

        public List<DocumentRowMerge> Merges { get; } = new List<DocumentRowMerge>();

        /// <summary>
        /// Null, not an empty array, when the row has no merges.
        /// </summary>
        public DocumentRowMerge[] GetMerges() { return Merges.Count == 0 ? null : Merges.ToArray(); }

        internal void Clear()
        {
            _Values.Clear();
            _Formats.Clear();
            Merges.Clear();
        }
    }

    /// <summary>A table of the document (property of kind Table, named "TAB" and its number).</summary>
    [Serializable]
    public class DocumentTable : IDocumentTable
    {
        readonly List<DocumentRow> _Rows = new List<DocumentRow>();
        readonly Document _Owner;

        public DocumentTable(string name, PropertyInfo[] properties, Document owner)
        {
            Name = name;
            Properties = properties ?? new PropertyInfo[0];
            _Owner = owner;
        }

        public string Name { get; }
        public PropertyInfo[] Properties { get; }

        public PropertyInfo GetPropertyByName(string name)
        {
            foreach (PropertyInfo p in Properties)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p;
            return null;
        }

        public int GetRowCount() { return _Rows.Count; }

        public IDocumentRow GetRow(int index)
        {
            return index >= 0 && index < _Rows.Count ? _Rows[index] : null;
        }

        internal int IndexOf(DocumentRow row) { return _Rows.IndexOf(row); }

        public IDocumentRow NewRow() { return InsertRow(_Rows.Count); }

        public bool HasAutoinc
        {
            get { return Array.Exists(Properties, p => p.IsAutoIncType); }
        }

        public bool EnableNativeAutoinc { get; set; }

        /// <summary>Inserts an empty row before index (at the end when index is past it).</summary>
        public IDocumentRow InsertRow(int index)
        {
            var row = new DocumentRow(GetPropertyByName, _Owner, Name);
            // An index below zero or past the end appends: -1 and Count+5 both land at the end.
            if (index < 0 || index > _Rows.Count)
                index = _Rows.Count;
            _Rows.Insert(index, row);
            // With native numbering on, each row from the insertion point down is renumbered by
            // its position: with AutoIncStart 0 or 1 the row at index 2 gets "3", with
            // AutoIncStart 10 it gets "12". Rows above the insertion point keep their values.
            if (EnableNativeAutoinc)
                for (int i = index; i < _Rows.Count; i++)
                    foreach (PropertyInfo p in Properties)
                        if (p.IsAutoIncType)
                            _Rows[i].SetValue(p, string.Format("{0}", Math.Max(p.AutoIncStart, 1) + i));
            return row;
        }

        /// <summary>
        /// An index outside 0..Count-1 throws ArgumentOutOfRangeException, unlike GetRow, which
        /// returns null.
        /// </summary>
        public void RemoveRow(int index) { _Rows.RemoveAt(index); }

        /// <summary>Orders the rows; equal rows keep their order.</summary>
        public void Sort(Comparison<DocumentRow> comparison)
        {
            var sorted = new List<DocumentRow>(_Rows);
            int n = 0;
            // Keyed by row instance, as DocumentRow keeps the default reference equality.
            var order = new Dictionary<DocumentRow, int>();
            foreach (DocumentRow r in sorted)
                order[r] = n++;
            // List.Sort is not stable, so each row's former position breaks ties: with rows A, B,
            // C where A and C compare equal, A still comes before C.
            sorted.Sort((a, b) => { int c = comparison(a, b); return c != 0 ? c : order[a].CompareTo(order[b]); });
            _Rows.Clear();
            _Rows.AddRange(sorted);
        }

        public void Clear() { _Rows.Clear(); }
    }
}
