using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MELVILIA.Report.Info
{
    /// <summary>
    /// Description of one field of a reporting form as its field file (.xfld) gives it: the
    /// attribute of the same name, in lower case, on the field's element ("descr" is the label,
    /// "len" the length).
    /// </summary>
    [Serializable]
    public class FieldInfo
    {
        public string FieldName;
        public string FieldLabel;
        /// <summary>STRING, FLOAT, LONG, INT, SHORT, DATE, DATETIME, CHECKBOX, AUTOINC, MEMO, TEXT or VBDICTIONARY.</summary>
        public string FieldType;
        /// <summary>INPUT, SELECT, MEMO or TABLE.</summary>
        public string InputType;
        /// <summary>Kind of the values of a dictionary field.</summary>
        public string DicType = string.Empty;
        /// <summary>Code of the dictionary the value is chosen from; empty for none.</summary>
        public string Dictionary = string.Empty;
        public string DicFieldName;
        public string DicFilter;
        public int MaxLength;
        public int? Digits;
        public int HightPrecisionDigitVal;
        public bool WithTime;
        public bool IsMemo;
        public bool IsMultiply;
        public double? MultiplyValue;
        public EEditableValue IsEditable = EEditableValue.Yes;
        public bool? IsCheckBoxType;
        public bool? IsGrpDetails;
        public bool? EnableNegative;
        public bool IsSplitToCell;
        public bool NeedCheckSprVal;
        public bool ZeroNotNull;
        public bool Calendar;
        public int DateMinYear;
        public int DateMaxYear;
        public int? GroupIdx;
        public string Note;
        public string Category;
        public string CheckItems;
        public string CheckType;
        public string CheckVal;
        public string ConsType;
        public string CustomDateFormat;
        public string DefValue;
        public string EmptyValue;
        public string Evaluation;
        public int MemoNum;
        public bool Required;
        public bool Skip;
        public string Verify;
        public string XsdFieldName;
        public bool IsAutoIncType;
        public string AutoIncFrmt;
        public int AutoIncStart;
        public bool SplitReverse;
        public string ChkPrint;
        public string RegExp;
        public string RegExpMsg;
        public bool IsDicMultiSelect;

        public FieldInfo() { }

        /// <summary>Reads the field from its element; an attribute it lacks leaves the default.</summary>
        internal FieldInfo(XmlElement e)
        {
            FieldName = Attr(e, "name");
            FieldLabel = Attr(e, "descr");
            FieldType = (Attr(e, "type") ?? "STRING").ToUpperInvariant();
            InputType = (Attr(e, "input") ?? "INPUT").ToUpperInvariant();
            DicType = (Attr(e, "dictype") ?? string.Empty).ToUpperInvariant();
            Dictionary = Attr(e, "dictionary") ?? string.Empty;
            DicFieldName = Attr(e, "dicfieldname");
            DicFilter = Attr(e, "dicfilter");
            MaxLength = Int(e, "len") ?? 0;
            Digits = Int(e, "digits");
            HightPrecisionDigitVal = Int(e, "hightprecisiondigitval") ?? 0;
            WithTime = Bool(e, "withtime") ?? FieldType == "DATETIME";
            IsMemo = Bool(e, "ismemo") ?? InputType == "MEMO";
            IsMultiply = Bool(e, "ismultiply") ?? false;
            string mv = Attr(e, "multiplyvalue");
            double d;
            if (mv != null && double.TryParse(mv, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                MultiplyValue = d;
            string ed = Attr(e, "editable");
            if (ed != null)
                IsEditable = ed == "0" || ed.Equals("false", StringComparison.OrdinalIgnoreCase) ? EEditableValue.No
                    : (EEditableValue)Enum.Parse(typeof(EEditableValue), ed == "1" || ed.Equals("true", StringComparison.OrdinalIgnoreCase) ? "Yes" : ed, true);
            IsCheckBoxType = Bool(e, "ischeckboxtype") ?? (FieldType == "CHECKBOX" ? (bool?)true : null);
            IsGrpDetails = Bool(e, "isgrpdetails");
            EnableNegative = Bool(e, "enablenegative");
            IsSplitToCell = Bool(e, "issplittocell") ?? false;
            NeedCheckSprVal = Bool(e, "needchecksprval") ?? false;
            ZeroNotNull = Bool(e, "zeronotnull") ?? false;
            Calendar = Bool(e, "calendar") ?? false;
            DateMinYear = Int(e, "dateminyear") ?? 0;
            DateMaxYear = Int(e, "datemaxyear") ?? 0;
            GroupIdx = Int(e, "groupidx");
            Note = Attr(e, "note");
            Category = Attr(e, "category");
            CheckItems = Attr(e, "checkitems");
            CheckType = Attr(e, "checktype");
            CheckVal = Attr(e, "checkval");
            ConsType = Attr(e, "constype");
            CustomDateFormat = Attr(e, "customdateformat");
            DefValue = Attr(e, "defvalue");
            EmptyValue = Attr(e, "emptyvalue");
            Evaluation = Attr(e, "evaluation");
            MemoNum = Int(e, "memonum") ?? 0;
            Required = Bool(e, "required") ?? false;
            Skip = Bool(e, "skip") ?? false;
            Verify = Attr(e, "verify");
            XsdFieldName = Attr(e, "xsdname");
            IsAutoIncType = Bool(e, "isautoinctype") ?? FieldType == "AUTOINC";
            AutoIncFrmt = Attr(e, "autoincfrmt");
            AutoIncStart = Int(e, "autoincstart") ?? 0;
            SplitReverse = Bool(e, "splitreverse") ?? false;
            ChkPrint = Attr(e, "chkprint");
            RegExp = Attr(e, "regexp");
            RegExpMsg = Attr(e, "regexpmsg");
            IsDicMultiSelect = Bool(e, "isdicmultiselect") ?? false;
        }

        static string Attr(XmlElement e, string name)
        {
            return e.HasAttribute(name) ? e.GetAttribute(name) : null;
        }

        static int? Int(XmlElement e, string name)
        {
            int v;
            return int.TryParse(Attr(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int?)null;
        }

        static bool? Bool(XmlElement e, string name)
        {
            string v = Attr(e, name);
            if (v == null)
                return null;
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString() => FieldName;
    }

    /// <summary>A field described by the extended field file: its dictionary column counts.</summary>
    [Serializable]
    public class FieldXInfo : FieldInfo
    {
        public FieldXInfo() { }

        internal FieldXInfo(XmlElement e) : base(e) { }
    }

    /// <summary>The fields of one table of a form: "MAIN" or "TAB" and its number.</summary>
    [Serializable]
    public class TableInfo
    {
        public string TableName;
        public int TabNum;
        public string Description;
        public List<FieldInfo> Fields = new List<FieldInfo>();
    }

    /// <summary>The tables of a form as its field file describes them.</summary>
    [Serializable]
    public class DocumentInfo
    {
        public List<TableInfo> Tables = new List<TableInfo>();

        public DocumentInfo() { }

        /// <summary>Reads the field file: &lt;class&gt; with &lt;table tabnum descr&gt; of &lt;field&gt;.</summary>
        public DocumentInfo(Stream s)
        {
            if (s != null)
                Load(s, null);
        }

        protected void Load(Stream s, TableInfo sysTable)
        {
            var xml = new XmlDocument { XmlResolver = null };
            xml.Load(s);
            XmlElement cls = xml.DocumentElement;
            foreach (XmlNode n in cls.SelectNodes("table"))
            {
                var e = (XmlElement)n;
                int num;
                int.TryParse(e.GetAttribute("tabnum"), out num);
                var t = new TableInfo { TabNum = num, TableName = num == 0 ? "MAIN" : "TAB" + num, Description = e.GetAttribute("descr") };
                foreach (XmlNode f in e.SelectNodes("field"))
                    t.Fields.Add(NewField((XmlElement)f));
                Tables.Add(t);
            }
            // System fields join the main table: those of sys.xfld, then the form's own.
            TableInfo main = Tables.Find(t => t.TabNum == 0);
            if (main == null)
                Tables.Insert(0, main = new TableInfo { TableName = "MAIN" });
            if (sysTable != null)
                foreach (FieldInfo f in sysTable.Fields)
                    if (!main.Fields.Exists(x => x.FieldName == f.FieldName))
                        main.Fields.Add(f);
            foreach (XmlNode f in cls.SelectNodes("sysfields/field"))
                main.Fields.Add(NewField((XmlElement)f));
            CheckItems = cls.HasAttribute("checkitems") ? cls.GetAttribute("checkitems") : null;
        }

        protected virtual FieldInfo NewField(XmlElement e) { return new FieldInfo(e); }

        /// <summary>The form's list of checks, as its class element names it.</summary>
        public string CheckItems { get; private set; }
    }

    /// <summary>The extended field file: fields are FieldXInfo; the system table is joined to MAIN.</summary>
    [Serializable]
    public class DocumentXInfo : DocumentInfo
    {
        public DocumentXInfo(Stream s, TableInfo sysTable)
        {
            Load(s, sysTable);
        }

        protected override FieldInfo NewField(XmlElement e) { return new FieldXInfo(e); }
    }
}
