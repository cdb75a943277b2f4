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
        /// <summary>Digits after the point; none or zero takes the document's um_digit.</summary>
        public int? Digits { get; set; }
        /// <summary>Stored values are divided by it when printed.</summary>
        public double MultiplyValue { get; set; } = 1;
        public bool IsMultiply { get; set; }
        public string CustomDateFormat { get; set; }
        /// <summary>Code of the dictionary the value is chosen from.</summary>
        public string Dictionary { get; set; }
        public string DicFieldName { get; set; }
        public string DicFilter { get; set; }
        public bool NeedCheckSprVal { get; set; }
        public bool IsDicMultiSelect { get; set; }
        public bool IsMemo { get; set; }
        /// <summary>Fields of the table, for a property of kind Table.</summary>
        public List<PropertyInfo> TableProperties { get; set; }
        public int MemoNum { get; set; }
        /// <summary>Digits kept for the most precise values (0: none).</summary>
        public int HightPrecisionDigitVal { get; set; }
        /// <summary>A zero stays a zero instead of an empty value.</summary>
        public bool ZeroNotNull { get; set; }
        public string Default { get; set; }
        public string Note { get; set; }
        public string Category { get; set; }
        public string CheckItems { get; set; }
        public string CheckType { get; set; }
        public string CheckVal { get; set; }
        public string ConsType { get; set; }
        public string Evaluation { get; set; }
        public string Verify { get; set; }
        public bool Required { get; set; }
        public bool Skip { get; set; }
        public int? GroupIdx { get; set; }
        /// <summary>Name of the element of the exchange XML that carries the value.</summary>
        public string XsdFieldName { get; set; }
        public bool IsAutoIncType { get; set; }
        public string AutoIncFrmt { get; set; }
        public int AutoIncStart { get; set; }
        public bool SplitReverse { get; set; }
        /// <summary>Text printed for a ticked check box.</summary>
        public string ChkPrint { get; set; }
        public int DateMinYear { get; set; }
        public int DateMaxYear { get; set; }
        public bool Calendar { get; set; }
        public string RegExp { get; set; }
        public string RegExpMsg { get; set; }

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

    }
}
