/*
 * A report form that is also a document: it answers the report layout's questions about fields,
 * values, editability and column totals by finding field descriptions either among the main fields
 * or in a named table's field list, where "MAIN" or an empty table name means the main fields.
 * Found descriptions are turned into the layout's FieldInfo, with each kind reduced to a layout
 * name such as LONG or DATE. The setters below build a form from parts: they add fields and script
 * events to a ClassInfo, and SetterVisualDocument installs the class, report layout and checks on
 * a form, copying the class's "basic" event into the script.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Report;
using MELVILIA.Report.Document;
using MELVILIA.Report.Info;
using PropertyInfo = MELVILIA.Document.MetaInfo.PropertyInfo;

namespace MELVILIA.Document
{
    /// <summary>
    /// A reporting form: a document with its printed layout (Report), the form's list of checks,
    /// and what its report reads of it (IDocumentReport). The form is kept as text
    /// (ToBinaryString) and each use makes a fresh document of it (FromBinaryStrig).
    /// </summary>
    [Serializable]
    public class VisualDocument : Document, IDocumentReport, IDisposable
    {
        public VisualDocument() : this(true) { }

        /// <summary>withScript: the document carries a script (else Script is null).</summary>
        public VisualDocument(bool withScript)
        {
            // Without a script, Script is null, and SetterVisualDocument then skips copying the
            // "basic" event text.
            if (!withScript)
                Script = null;
        }

        public ReportShema Report { get; set; } = new ReportShema();

        /// <summary>The form's checks as its field file lists them.</summary>
        public string CheckItems { get; set; }

        public List<ErorrInfo> ErrorInfoList { get; } = new List<ErorrInfo>();

        /// <summary>
        /// Not serialized, so a form restored by FromBinaryStrig starts with no TableChange
        /// handlers.
        /// </summary>
        [field: NonSerialized]
        public event EventDocumentReportTable TableChange;

        /// <summary>
        /// The form's whole object graph, minus non-serialized fields, goes through BinaryText;
        /// FromBinaryStrig reads it back as a new instance.
        /// </summary>
        public string ToBinaryString() { return Serialize.BinaryText.Write(this); }

        public static VisualDocument FromBinaryStrig(string data) { return Serialize.BinaryText.Read<VisualDocument>(data); }

        public PropertyInfo GetPropertyInfo(string name) { return GetPropertyInfoByName(name); }

        public void Dispose()
        {
            // Only the handlers of both events are dropped; no other state is changed.
            TableChange = null;
            PageDataChanged = null;
        }

        PropertyInfo Property(string table, string field)
        {
            // A null, empty or "MAIN" table name means the main fields; a table the document does
            // not have gives null instead of throwing.
            if (string.IsNullOrEmpty(table) || table == "MAIN")
                return GetPropertyInfoByName(field);
            return GetTable(table)?.GetPropertyByName(field);
        }

        IDocumentRow Row(string table, int row)
        {
            // For the main fields the document itself serves as the row, so the row number is
            // ignored there; a missing table gives null.
            return string.IsNullOrEmpty(table) || table == "MAIN" ? this : GetTable(table)?.GetRow(row);
        }

        /// <summary>The field as a report describes it: its kind by the names the layout uses.</summary>
        static FieldInfo ToFieldInfo(PropertyInfo p, string name)
        {
            var fi = new FieldInfo { FieldName = name };
            // An unknown field still yields a FieldInfo, under the asked name and with kind
            // STRING, so callers need no null check.
            if (p == null)
            {
                fi.FieldType = "STRING";
                return fi;
            }
            // A found field takes the description's own name, which can differ in case from the
            // asked name where the lookup ignores case, as table lookups do.
            fi.FieldName = p.Name;
            fi.FieldLabel = p.Description;
            fi.FieldType = KindName(p.Type);
            fi.WithTime = p.Type == TypeProperty.typeDateTime;
            // Only dictionary kinds carry a value kind: a dictionary whose values are Long gives
            // "LONG", every other kind gives an empty string.
            fi.DicType = p.Type == TypeProperty.typeVBDictionary || p.Type == TypeProperty.SPRAV_GRP ? KindName(p.DicType) : string.Empty;
            fi.Dictionary = p.Dictionary ?? string.Empty;
            fi.DicFieldName = p.DicFieldName;
            fi.DicFilter = p.DicFilter;
            fi.MaxLength = p.MaxLength;
            fi.Digits = p.Digits;
            fi.HightPrecisionDigitVal = p.HightPrecisionDigitVal;
            fi.IsMemo = p.IsMemo;
            fi.IsMultiply = p.IsMultiply;
            fi.MultiplyValue = p.MultiplyValue;
            fi.IsEditable = p.IsEditable;
            fi.IsCheckBoxType = p.IsCheckBoxType;
            fi.NeedCheckSprVal = p.NeedCheckSprVal;
            fi.ZeroNotNull = p.ZeroNotNull;
            fi.Calendar = p.Calendar;
            fi.DateMinYear = p.DateMinYear;
            fi.DateMaxYear = p.DateMaxYear;
            fi.GroupIdx = p.GroupIdx;
            fi.Note = p.Note;
            fi.ChkPrint = p.ChkPrint;
            fi.RegExp = p.RegExp;
            fi.RegExpMsg = p.RegExpMsg;
            fi.CustomDateFormat = p.CustomDateFormat;
            fi.EmptyValue = p.NullFormatVal;
            fi.Skip = p.Skip;
            fi.XsdFieldName = p.XsdFieldName;
            return fi;
        }

        /// <summary>
        /// Reduces every kind to one of six layout names: both boolean kinds count as LONG, date,
        /// date-time and time all as DATE, and kinds not listed, such as typeGuid, BLOB,
        /// typeEvaluation or None, fall to STRING. The alias names share values with these members,
        /// so DATETIME also gives DATE.
        /// </summary>
        static string KindName(TypeProperty t)
        {
            switch (t)
            {
                case TypeProperty.typeLong:
                case TypeProperty.Long:
                case TypeProperty.typeBool:
                case TypeProperty.Boolean:
                    return "LONG";
                case TypeProperty.typeFloat:
                case TypeProperty.Double:
                    return "FLOAT";
                case TypeProperty.typeDate:
                case TypeProperty.typeDateTime:
                case TypeProperty.typeTime:
                    return "DATE";
                case TypeProperty.typeVBDictionary:
                case TypeProperty.SPRAV_GRP:
                    return "VBDICTIONARY";
                case TypeProperty.typeTable:
                    return "TABLE";
                default:
                    return "STRING";
            }
        }

        #region IDocumentReport

        public FieldInfo GetTableFieldInfo(string table, string field, bool isSummary)
        {
            return ToFieldInfo(Property(table, field), field);
        }

        public FieldInfo GetTableFieldAllInfo(string table, int row, string field, bool isSummary, out string value, out string pict, out int multiply)
        {
            PropertyInfo p = Property(table, field);
            FieldInfo fi = ToFieldInfo(p, field);
            pict = p?.CustomDateFormat;
            // The scale counts only when switched on and at least 1, and is truncated to an int:
            // 1000.0 gives 1000, 2.7 gives 2, while 0.5 or a switched-off scale gives 1.
            multiply = p != null && p.IsMultiply && p.MultiplyValue >= 1 ? (int)p.MultiplyValue : 1;
            value = null;
            if (p == null)
                return fi;
            if (isSummary && table != "MAIN")
            {
                // The total of the column over the rows of the table.
                IDocumentTable t = GetTable(table);
                double sum = 0;
                bool any = false;
                for (int i = 0; t != null && i < t.GetRowCount(); i++)
                {
                    object v = t.GetRow(i).GetValue(p);
                    if (v != null)
                    {
                        sum += Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        any = true;
                    }
                }
                // "R" keeps enough digits for the double to read back exactly, and the invariant
                // culture keeps a point as the separator.
                value = any ? sum.ToString("R", CultureInfo.InvariantCulture) : null;
                return fi;
            }
            // The row number matters only for tables; an unset value leaves value null.
            object o = Row(table, row)?.GetValue(p);
            if (o == null)
                return fi;
            // Dates use the field's custom format, else dd.MM.yyyy, with HH:mm:ss added for
            // date-time fields, always in the invariant culture; booleans become "1" or "0".
            if (o is DateTime)
                value = ((DateTime)o).ToString(string.IsNullOrEmpty(pict) ? (p.Type == TypeProperty.typeDateTime ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy") : pict, CultureInfo.InvariantCulture);
            else if (o is bool)
                value = (bool)o ? "1" : "0";
            else
                value = ConvertorPropertyValue.GetValueStore(p, o);
            return fi;
        }

        public bool GetTableFieldEditable(string table, int row, string field)
        {
            PropertyInfo p = Property(table, field);
            // The field must be marked Yes, while the table's own description blocks editing only
            // when it is No, so a table with any other mark, or with no description, leaves a Yes
            // field editable.
            if (p == null || p.IsEditable != EEditableValue.Yes)
                return false;
            PropertyInfo tp = table == "MAIN" ? null : GetPropertyInfoByName(table);
            return tp == null || tp.IsEditable != EEditableValue.No;
        }

        public bool SkipValue(string table, string field)
        {
            PropertyInfo p = Property(table, field);
            return p != null && p.Skip;
        }

        public string GetDicType(string field, string table)
        {
            PropertyInfo p = Property(table, field);
            // DicType is mapped for any field, so a field whose DicType is None reports "STRING".
            return p == null ? null : KindName(p.DicType);
        }

        public string GetNullFormattedValue(string table, string field)
        {
            return Property(table, field)?.NullFormatVal;
        }

        public void AddDocCheckBoxPropertyInfo(string table, string name, Type type)
        {
            // Empty names and fields that already exist are left alone, so repeated calls add the
            // field once.
            if (string.IsNullOrEmpty(name) || Property(table, name) != null)
                return;
            // The kind comes from the given .NET type through ConvertorPropertyValue.MapType, and
            // IsCheckBoxType marks the field as a check box.
            var p = new PropertyXInfo(name, ConvertorPropertyValue.MapType(type)) { IsCheckBoxType = true };
            if (string.IsNullOrEmpty(table) || table == "MAIN")
            {
                // Class.Properties is an array, so the field is added by building a new array with
                // it at the end.
                var props = new List<PropertyInfo>(Class.Properties) { p };
                Class.Properties = props.ToArray();
            }
            else
            {
                PropertyInfo tp = GetPropertyInfoByName(table);
                // A table with no description gets no field, and SetClass is not called.
                if (tp == null)
                    return;
                (tp.TableProperties ?? (tp.TableProperties = new List<PropertyInfo>())).Add(p);
            }
            // The class, now with one more field, is passed through SetClass again.
            SetClass(Class);
        }

        public FieldInfo GetFieldInfo(string name, bool mustExist)
        {
            PropertyInfo p = GetPropertyInfoByName(name);
            if (p == null)
            {
                // mustExist decides between throwing ArgumentException and returning null for an
                // unknown name.
                if (mustExist)
                    throw new ArgumentException("No field " + name);
                return null;
            }
            return ToFieldInfo(p, name);
        }

        public FieldInfo GetFieldInfoInGroup(int group, string name)
        {
            // Searches only the main fields, in their declared order, and takes the first whose
            // group matches and whose name starts with name regardless of case: with SUM10
            // declared before SUM1 in group 2, asking for "SUM1" returns SUM10. A field with no
            // group never matches.
            foreach (PropertyInfo p in Class.Properties)
                if (p.GroupIdx == group && p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    return ToFieldInfo(p, p.Name);
            return null;
        }

        public string GetField(string name, bool mustExist)
        {
            // A missing field gives null when mustExist is false and throws when it is true, so a
            // value is read only for a known field.
            return GetFieldInfo(name, mustExist) == null ? null : GetStringValue(name);
        }

        public void SetField(string name, object value) { SetValue(name, value); }

        #endregion
    }
}

namespace MELVILIA.Designer
{
    using MELVILIA.Document;

    /// <summary>Field descriptions of a form and its script events by name ("basic": the VB text).</summary>
    [Serializable]
    public class ClassInfo : DocumentClass
    {
        public ClassInfo() { }

        /// <summary>withScript: the form has a script (its events).</summary>
        public ClassInfo(bool withScript)
        {
            // Events stays null without a script, and SetterClassInfo.AddEvent then ignores every
            // event.
            if (withScript)
                Events = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Events { get; private set; }
    }
}

namespace MELVILIA.Document.Setter
{
    using MELVILIA.Designer;
    using MELVILIA.Document.MetaInfo;

    /// <summary>Builds a form's class: its fields and script events.</summary>
    public static class SetterClassInfo
    {
        public static void AddPropertyInfo(ClassInfo cls, PropertyInfo p)
        {
            // The field goes at the end of a new array; the class's former array is left as it
            // was.
            var props = new List<PropertyInfo>(cls.Properties) { p };
            cls.Properties = props.ToArray();
        }

        public static void AddEvent(ClassInfo cls, string name, string text)
        {
            if (cls.Events != null)
                cls.Events[name] = text;
        }
    }

    /// <summary>Sets the settings of a field description by their names in the field files.</summary>
    public static class SetterPropertyInfo
    {
        public static void SetParam(PropertyInfo p, string name, object value)
        {
            // Names match regardless of case; the listed ones cast value to the member's type, so
            // a value of another type throws InvalidCastException. Every other name, even one with
            // a member of its own such as Digits, lands only in ExtendedProperties under the name
            // as given, whose comparer makes "Digits" and "DIGITS" one key.
            switch (name.ToLowerInvariant())
            {
                case "name": p.Name = (string)value; break;
                case "description": p.Description = (string)value; break;
                case "type": p.Type = (TypeProperty)value; break;
                case "editable": p.IsEditable = (EEditableValue)value; break;
                case "dictionary": p.Dictionary = (string)value; break;
                case "ismultiply": p.IsMultiply = (bool)value; break;
                case "ismemo": p.IsMemo = (bool)value; break;
                default: p.ExtendedProperties[name] = value; break;
            }
        }

        /// <summary>Adds a field to a table's description.</summary>
        public static void AddPropertyInfo(PropertyInfo table, PropertyInfo p)
        {
            (table.TableProperties ?? (table.TableProperties = new List<PropertyInfo>())).Add(p);
        }
    }

    /// <summary>Sets the parts of a form: "class", "report", "checkitems".</summary>
    public static class SetterVisualDocument
    {
        public static void SetParam(VisualDocument doc, string name, object value)
        {
            switch (name.ToLowerInvariant())
            {
                case "class":
                    var cls = (ClassInfo)value;
                    doc.SetClass(cls);
                    string basic;
                    // The script text is replaced only when the form has a script and the class
                    // has a "basic" event; otherwise the old text stays.
                    if (doc.Script != null && cls.Events != null && cls.Events.TryGetValue("basic", out basic))
                        doc.Script.Text = basic;
                    break;
                case "report":
                    doc.Report = (Report.ReportShema)value;
                    break;
                case "checkitems":
                    doc.CheckItems = (string)value;
                    break;
                default:
                    // Any part name other than class, report or checkitems throws.
                    throw new ArgumentException("Unknown part " + name, nameof(name));
            }
        }
    }
}
