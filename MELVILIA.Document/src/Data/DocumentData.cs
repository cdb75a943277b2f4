using System;
using System.Collections.Generic;
using MELVILIA.Document.MetaInfo;

namespace MELVILIA.Document.Data
{
    /// <summary>One row of values: the document's main fields or a row of one of its tables.</summary>
    public interface IDocumentRow
    {
        void SetValue(string name, object value);
        void SetValue(PropertyInfo property, object value);
        object GetValue(PropertyInfo property);
        /// <summary>The value as text in the program's culture; null when empty.</summary>
        string GetStringValue(string name);
        string GetStringValue(PropertyInfo property);
        DocumnetRowCellFormat GetFormat(PropertyInfo property);
        void SetFormat(PropertyInfo property, DocumnetRowCellFormat format);
        /// <summary>Sets the cell format from its text form (see DocumnetRowCellFormat.Parse).</summary>
        void SetStyle(PropertyInfo property, string style);
        DocumentRowMerge[] GetMerges();
        /// <summary>The value of a date field, or null when empty.</summary>
        DateTime? GetDateValue(string name);
        /// <summary>Table the row belongs to; null for the main fields.</summary>
        IDocumentTable DocumentTable { get; }
        /// <summary>Index of the row in its table; 0 for the main fields.</summary>
        int RowIndex { get; }
    }

    /// <summary>A table of the document: its field descriptions and rows.</summary>
    public interface IDocumentTable
    {
        string Name { get; }
        PropertyInfo[] Properties { get; }
        PropertyInfo GetPropertyByName(string name);
        int GetRowCount();
        /// <summary>The row at index, or null past the last row.</summary>
        IDocumentRow GetRow(int index);
        IDocumentRow NewRow();
        /// <summary>Removes every row.</summary>
        void Clear();
        /// <summary>The table has a field numbered automatically (IsAutoIncType).</summary>
        bool HasAutoinc { get; }
        /// <summary>Its automatic fields take the row's number (from AutoIncStart, else 1) as rows are added.</summary>
        bool EnableNativeAutoinc { get; set; }
    }

    /// <summary>Cells of a row joined into one, from field First to field Last.</summary>
    [Serializable]
    public class DocumentRowMerge
    {
        public string First { get; set; }
        public string Last { get; set; }
    }

    /// <summary>
    /// Look of one cell as the data gives it. Its text form is "name:value" pairs split by ';',
    /// e.g. "bold:1;italic:1;color:#FF0000;bgcolor:#FFFF00".
    /// </summary>
    [Serializable]
    public class DocumnetRowCellFormat
    {
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public bool? Underline { get; set; }
        /// <summary>Colours as "#RRGGBB"; null keeps the template's.</summary>
        public string Color { get; set; }
        public string BackColor { get; set; }

        /// <summary>The format a style text gives, or null when it sets nothing.</summary>
        public static DocumnetRowCellFormat Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            var f = new DocumnetRowCellFormat();
            bool any = false;
            foreach (string part in text.Split(';'))
            {
                int p = part.IndexOf(':');
                string key = (p < 0 ? part : part.Substring(0, p)).Trim().ToLowerInvariant();
                string val = p < 0 ? "1" : part.Substring(p + 1).Trim();
                bool on = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase);
                switch (key)
                {
                    case "bold": f.Bold = on; break;
                    case "italic": f.Italic = on; break;
                    case "underline": f.Underline = on; break;
                    case "color": f.Color = val; break;
                    case "bgcolor": f.BackColor = val; break;
                    default: continue;
                }
                any = true;
            }
            return any ? f : null;
        }
    }
}
