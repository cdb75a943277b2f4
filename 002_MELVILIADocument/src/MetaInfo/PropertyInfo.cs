using System;
using System.Collections.Generic;
using System.Collections;
using MELVILIA.Report.Info;

namespace MELVILIA.Document.MetaInfo
{
    /// <summary>
    /// Description of one document field: its name, kind and the limits its values keep. Template
    /// settings that have no member of their own stand in ExtendedProperties.
    /// </summary>
    [Serializable]
    public class PropertyInfo : MELVILIA.Report.Info.PropertyInfo
    {
        Hashtable _ExtendedProperties;

        public PropertyInfo() { }

        public PropertyInfo(string name, TypeProperty type)
        {
            Name = name;
            Type = type;
        }

        public TypeProperty Type { get; set; }
        /// <summary>Kind of the values of a dictionary property.</summary>
        public TypeProperty DicType { get; set; }
        /// <summary>Longest text kept; zero or less means no limit.</summary>
        public int MaxLength { get; set; }
        /// <summary>Text printed for an empty value; null leaves it to the document.</summary>
        public string NullFormatVal { get; set; }
        public bool? IsCheckBoxType { get; set; }
        public EEditableValue IsEditable { get; set; } = EEditableValue.Yes;

        /// <summary>Settings keyed by their text, in any case: the key '\'' and "'" are one.</summary>
        public Hashtable ExtendedProperties
        {
            get { return _ExtendedProperties ?? (_ExtendedProperties = new Hashtable(new TextKeyComparer())); }
        }

        [Serializable]
        class TextKeyComparer : IEqualityComparer
        {
            public new bool Equals(object x, object y)
            {
                return string.Equals(x?.ToString(), y?.ToString(), StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(object obj)
            {
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ToString());
            }
        }

        public override string ToString() => Name;
    }

    /// <summary>
    /// Field description of the RTF documents: adds digits, scaling and date format; a table
    /// property holds the fields of its table.
    /// </summary>
    [Serializable]
    public class PropertyXInfo : PropertyInfo
    {
        public PropertyXInfo() { }

        public PropertyXInfo(string name, TypeProperty type) : base(name, type) { }

        /// <summary>Digits after the point; none or zero takes the document's um_digit.</summary>
        public int? Digits { get; set; }
        /// <summary>Stored values are divided by it when printed.</summary>
        public double MultiplyValue { get; set; } = 1;
        public string CustomDateFormat { get; set; }
        /// <summary>Fields of the table, for a property of kind Table.</summary>
        public List<PropertyInfo> TableProperties { get; set; }
    }
}
