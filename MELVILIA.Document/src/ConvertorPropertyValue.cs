/*
 * Converts property values between the stored or incoming form and the typed form that a
 * PropertyInfo's TypeProperty calls for, and from typed values back to strings. GetValue and
 * GetValueStore form the storage pair: GetValue parses with the invariant culture, and
 * GetValueStore writes typed values as invariant strings, so a value written by one reads back
 * through the other. GetValueCurrentCulture and GetStringValueCurrentCulture do the same kind of
 * work with MELVILIAEnvironment.AppCulture for display, while ConvertToPropertyType parses with a
 * culture the caller passes. MapType and MapTypeProperty translate between .NET types and
 * TypeProperty kinds. No state is kept between calls apart from the shared AppCulture.
 */
using MELVILIA.Document.MetaInfo;
using System;
using System.Globalization;
using MELVILIA.Config;

namespace MELVILIA.Document
{
    /// <summary>
    /// Функции преобравания системного значения в значения для сохранения в базе данных и наоборот
    /// </summary>
    public static class ConvertorPropertyValue
    {
        /// <summary>
        /// Преобразование известного по типу элемента в тип TypeProperty
        /// </summary>
        /// <param name="propertyInfo"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static object GetValue(PropertyInfo propertyInfo, object val)
        {
            // Without a descriptor there is no target type, so null is returned before the value
            // is examined.
            if (propertyInfo == null)
                return null;

            if (val == null)
                return null;

            // ADO.NET reports SQL NULL as DBNull.Value; it is mapped to null so callers see a
            // single form of a missing value.
            if (val == System.DBNull.Value)
                return null;

            switch (propertyInfo.Type)
            {
                case TypeProperty.typeBool:
                    // A string must read "True" or "False" in any letter case, otherwise Convert
                    // throws FormatException; numbers convert as nonzero to true.
                    return Convert.ToBoolean(val, CultureInfo.InvariantCulture);

                case TypeProperty.typeDate:
                    // .Date drops the time of day, so a typeDate value always carries midnight.
                    return Convert.ToDateTime(val, CultureInfo.InvariantCulture).Date;

                case TypeProperty.typeDateTime:
                    return Convert.ToDateTime(val, CultureInfo.InvariantCulture);

                case TypeProperty.typeEvaluation:
                    // Evaluation, table and text values pass through unchanged, with no type
                    // check.
                    return val;

                case TypeProperty.typeFloat:
                    // The invariant culture reads a dot as the decimal separator, so "1234.5"
                    // becomes 1234.5 whatever AppCulture is.
                    return Convert.ToDouble(val, CultureInfo.InvariantCulture);

                case TypeProperty.typeGuid:
                    // Going through ToString accepts both a Guid and its string form; any other
                    // text throws FormatException.
                    return new System.Guid(val.ToString());

                case TypeProperty.typeLong:
                    // From a double, Convert.ToInt64 rounds to the nearest even number, so 2.5
                    // gives 2 and 3.5 gives 4.
                    return Convert.ToInt64(val);

                case TypeProperty.typeTable:
                    return val;

                case TypeProperty.typeText:
                    return val;

                case TypeProperty.typeTime:
                    // Time values keep their full DateTime, date part included, unlike typeDate.
                    return Convert.ToDateTime(val, CultureInfo.InvariantCulture);

                // Covers typeVBDictionary and any kind not listed above; the value is returned as
                // it came.
                default:
                    //TypeProperty.typeVBDictionary:
                    return val;
            }
        }

        /// <summary>
        /// Преобразование известного по типу элемента в тип TypeProperty с учетом CurrentCulture
        /// </summary>
        /// <param name="propertyInfo"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static object GetValueCurrentCulture(PropertyInfo propertyInfo, object val)
        {
            // Same null and DBNull rules as GetValue, checked in a different order with the same
            // result.
            if (val == null)
                return null;

            if (val == System.DBNull.Value)
                return null;

            if (propertyInfo == null)
                return null;

            switch (propertyInfo.Type)
            {
                case TypeProperty.typeBool:
                    // Parsing follows AppCulture, so text entered in the application's display
                    // format is accepted, e.g. "1234,5" becomes 1234.5 in a culture with a comma
                    // decimal separator.
                    return Convert.ToBoolean(val, MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeDate:
                    return Convert.ToDateTime(val, MELVILIAEnvironment.AppCulture).Date;

                case TypeProperty.typeDateTime:
                    return Convert.ToDateTime(val, MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeEvaluation:
                    return val;

                case TypeProperty.typeFloat:
                    return Convert.ToDouble(val, MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeGuid:
                    return new System.Guid(val.ToString());

                case TypeProperty.typeLong:
                    return Convert.ToInt64(val, MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeTable:
                    return val;

                case TypeProperty.typeText:
                    return val;

                case TypeProperty.typeTime:
                    return Convert.ToDateTime(val, MELVILIAEnvironment.AppCulture);

                default:
                    //TypeProperty.typeVBDictionary:
                    return val;
            }
        }

        /// <summary>
        /// Получить значение в виде строки с учетом CurrentCulture (только для чтения, отображения и вывода во внешний файл - нельзя преобразовывать обратно
        /// </summary>
        /// <param name="propertyInfo"></param>
        /// <param name="o"></param>
        /// <returns></returns>
        public static string GetStringValueCurrentCulture(PropertyInfo propertyInfo, object o)
        {
            // A null value or descriptor gives null, not an empty string.
            if (o == null || propertyInfo == null)
                return null;

            switch (propertyInfo.Type)
            {
                case TypeProperty.typeBool:
                    // Each value is first converted to its typed form and then formatted with
                    // AppCulture, so the text matches the application's display conventions.
                    return Convert.ToBoolean(o, MELVILIAEnvironment.AppCulture).ToString(MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeDate:
                    // Only AppCulture's short date pattern is used, so no time of day appears.
                    return ((DateTime)Convert.ToDateTime(o, MELVILIAEnvironment.AppCulture).Date).ToString(MELVILIAEnvironment.AppCulture.DateTimeFormat.ShortDatePattern);

                case TypeProperty.typeDateTime:
                    // DateTime.ToString(provider) uses the general "G" pattern: the short date
                    // followed by the long time.
                    return ((DateTime)Convert.ToDateTime(o, MELVILIAEnvironment.AppCulture)).ToString(MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeEvaluation:
                    return o.ToString();

                case TypeProperty.typeFloat:
                    return Convert.ToDouble(o, MELVILIAEnvironment.AppCulture).ToString(MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeGuid:
                    // Parsing and reprinting normalizes the Guid to lowercase hyphenated "D" form,
                    // whatever form the input string had.
                    return new System.Guid(o.ToString()).ToString();

                case TypeProperty.typeLong:
                    return Convert.ToInt64(o, MELVILIAEnvironment.AppCulture).ToString(MELVILIAEnvironment.AppCulture);

                case TypeProperty.typeTable:
                    return o.ToString();

                case TypeProperty.typeText:
                    return o.ToString();

                case TypeProperty.typeTime:
                    return ((DateTime)Convert.ToDateTime(o, MELVILIAEnvironment.AppCulture)).ToString(MELVILIAEnvironment.AppCulture);

                default:
                    //TypeProperty.typeVBDictionary:
                    return o.ToString();
            }
        }


        /// <summary>
        /// Получение значения из VBDictionary в InvariantCulture
        /// </summary>
        /// <param name="propertyInfo"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static string GetValueStore(PropertyInfo propertyInfo, object val)
        {
            // The casts below unbox, so val must already hold the typed value (bool, DateTime,
            // double, Guid, long), as GetValue produces; a boxed int under typeFloat, for example,
            // throws InvalidCastException.
            if (val == null || propertyInfo == null)
                return null;

            switch (propertyInfo.Type)
            {
                case TypeProperty.typeBool:
                    // Invariant output is "True" or "False", which GetValue reads back.
                    return ((bool)val).ToString(CultureInfo.InvariantCulture);

                case TypeProperty.typeDate:
                    // The invariant "G" form keeps the "00:00:00" time part; GetValue's typeDate
                    // branch removes it again when reading.
                    return ((DateTime)val).ToString(CultureInfo.InvariantCulture);

                case TypeProperty.typeDateTime:
                    return ((DateTime)val).ToString(CultureInfo.InvariantCulture);

                case TypeProperty.typeEvaluation:
                    return val.ToString();

                case TypeProperty.typeFloat:
                    // Written with a dot whatever AppCulture is: 1234.5 becomes "1234.5".
                    return ((double)val).ToString(CultureInfo.InvariantCulture);

                case TypeProperty.typeGuid:
                    return ((System.Guid)val).ToString();

                case TypeProperty.typeLong:
                    return ((long)val).ToString(CultureInfo.InvariantCulture);

                case TypeProperty.typeTable:
                    return val.ToString();

                case TypeProperty.typeText:
                    {
                        string txt = val.ToString();
                        // A MaxLength of zero or less means no limit; with MaxLength 5, "abcdefgh"
                        // is stored as "abcde".
                        if (propertyInfo.MaxLength > 0 && txt.Length > propertyInfo.MaxLength)
                        {
                            txt = txt.Substring(0, propertyInfo.MaxLength);
                        }
                        return txt;
                    }

                // A dictionary-backed property is formatted by its DicType: only float, date-time
                // and date get invariant formatting, and every other kind uses ToString.
                case TypeProperty.typeVBDictionary:
                    {
                        string txt;
                        switch (propertyInfo.DicType)
                        {
                            case TypeProperty.typeFloat:
                                txt = ((double)val).ToString(CultureInfo.InvariantCulture);
                                break;

                            case TypeProperty.typeDateTime:
                                txt = ((DateTime)val).ToString(CultureInfo.InvariantCulture);
                                break;
                            case TypeProperty.typeDate:
                                txt = ((DateTime)val).ToString(CultureInfo.InvariantCulture);
                                break;

                            default:
                                txt = val.ToString();
                                break;
                        }

                        // Truncation applies only when DicType is text, so numeric or date strings
                        // are kept whole even when longer than MaxLength.
                        if (propertyInfo.MaxLength > 0 && txt.Length > propertyInfo.MaxLength && propertyInfo.DicType == TypeProperty.typeText)
                        {
                            txt = txt.Substring(0, propertyInfo.MaxLength);
                        }
                        return txt;
                    }

                case TypeProperty.typeTime:
                    // Time is stored as a full invariant date and time string.
                    return ((DateTime)val).ToString(CultureInfo.InvariantCulture);

                default:
                    return val.ToString();
            }
        }

        /// <summary>
        /// Подбираем класс отображения в зависимости от типа поля
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static TypeProperty MapType(Type type)
        {
            // A missing type is treated as text.
            if (type == null)
                return TypeProperty.typeText;

            // Type.GetTypeCode gives an enum its underlying integral code, so enums map to
            // typeFloat, while Nullable<T> reports Object and so maps to typeText.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return TypeProperty.typeBool;

                case TypeCode.SByte:
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    // Every numeric type, integers included, becomes typeFloat; this method never
                    // returns typeLong.
                    return TypeProperty.typeFloat;

                case TypeCode.DateTime:
                    return TypeProperty.typeDateTime;

                default:
                    // Char, String, Guid and any other Object-coded type fall back to text.
                    return TypeProperty.typeText;

            }


        }

        /// <summary>
        /// Подбираем тип данных в зависимости от типа поля
        /// </summary>
        /// <param name="propertyInfoType"></param>
        /// <returns></returns>
        public static Type MapTypeProperty(TypeProperty propertyInfoType)
        {
            // typeEvaluation and typeTable have no case and fall to the default string type.
            switch (propertyInfoType)
            {
                case TypeProperty.typeBool:
                    return Type.GetType("System.Boolean");

                case TypeProperty.typeDate:
                    return Type.GetType("System.DateTime");

                case TypeProperty.typeDateTime:
                    return Type.GetType("System.DateTime");

                case TypeProperty.typeFloat:
                    return Type.GetType("System.Double");

                case TypeProperty.typeGuid:
                    return Type.GetType("System.Guid");

                case TypeProperty.typeLong:
                    return Type.GetType("System.Int64");

                case TypeProperty.typeText:
                    return Type.GetType("System.String");

                case TypeProperty.typeTime:
                    return Type.GetType("System.DateTime");

                case TypeProperty.typeVBDictionary:
                    return Type.GetType("System.String");

                default:
                    return typeof(string);

            }
        }

        /// <summary>
        /// Установка свойств объекта
        /// </summary>
        /// <param name="propertyInfo"></param>
        /// <param name="val"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static object ConvertToPropertyType(PropertyInfo propertyInfo, object val, System.Globalization.CultureInfo culture)
        {
            // Null stays null; empty text becomes null later in the text and dictionary branches.
            if (val == null)
                return null;
            switch (propertyInfo.Type)
            {
                case TypeProperty.typeBool:
                    // The caller's culture governs all parsing in this method, unlike the fixed
                    // cultures of GetValue and GetValueCurrentCulture.
                    return Convert.ToBoolean(val, culture);

                case TypeProperty.typeDate:
                    return Convert.ToDateTime(val, culture).Date;

                case TypeProperty.typeDateTime:
                    return Convert.ToDateTime(val, culture);

                case TypeProperty.typeEvaluation:
                    // Evaluation values are turned into strings here, while GetValue passes them
                    // through as they are.
                    return val.ToString();

                case TypeProperty.typeFloat:
                    return Convert.ToDouble(val, culture);

                case TypeProperty.typeGuid:
                    // A Guid is unboxed directly, so a string holding a Guid throws
                    // InvalidCastException here.
                    return (System.Guid)val;

                case TypeProperty.typeLong:
                    return Convert.ToInt64(val, culture);

                case TypeProperty.typeTable:
                    return val;

                case TypeProperty.typeText:
                    {
                        string txt = val.ToString();

                        if (propertyInfo.MaxLength > 0 && txt.Length > propertyInfo.MaxLength)
                        {
                            txt = txt.Substring(0, propertyInfo.MaxLength);
                        }

                        // Empty text is checked after truncation and normalized to null, so "" and
                        // a missing value end up the same.
                        return (txt == string.Empty) ? null : (object)txt;
                    }

                case TypeProperty.typeVBDictionary:
                    {
                        object valueDic;
                        string valueDicTxt = val.ToString();

                        // Overlong text for a text dictionary is truncated and returned below;
                        // every other case is converted according to DicType.
                        if (propertyInfo.MaxLength > 0 && valueDicTxt.Length > propertyInfo.MaxLength && propertyInfo.DicType == TypeProperty.typeText)
                            valueDicTxt = valueDicTxt.Substring(0, propertyInfo.MaxLength);
                        else
                        {
                            // Only FormatException is turned into null, e.g. "abc" for a float
                            // dictionary; InvalidCastException and OverflowException still
                            // propagate to the caller.
                            try
                            {
                                switch (propertyInfo.DicType)
                                {
                                    case TypeProperty.typeBool:
                                        valueDic = Convert.ToBoolean(val, culture);
                                        break;
                                    case TypeProperty.typeDate:
                                        valueDic = Convert.ToDateTime(val, culture).Date;
                                        break;
                                    case TypeProperty.typeDateTime:
                                        valueDic = Convert.ToDateTime(val, culture);
                                        break;
                                    case TypeProperty.typeFloat:
                                        valueDic = Convert.ToDouble(val, culture);
                                        break;
                                    case TypeProperty.typeGuid:
                                        valueDic = (System.Guid)val;
                                        break;
                                    case TypeProperty.typeLong:
                                        valueDic = Convert.ToInt64(val, culture);
                                        break;
                                    default:
                                        // Text and other untyped dictionary kinds return the
                                        // string itself, or null when it is empty.
                                        return (valueDicTxt == string.Empty) ? null : (object)valueDicTxt;
                                }

                            }
                            catch (FormatException)
                            {
                                valueDic = null;
                            }

                            return valueDic;
                        }

                        return (valueDicTxt == string.Empty) ? null : (object)valueDicTxt;
                    }

                case TypeProperty.typeTime:
                    {
                        string sTime = val.ToString();
                        // A colon after the first character marks text containing a time; parsing
                        // starts two characters before it, so "Start 14:30" (colon at index 8)
                        // becomes "14:30".
                        if (sTime.IndexOf(":") > 0)
                        {
                            sTime = sTime.Substring(Math.Max(0, sTime.IndexOf(":") - 2));
                            DateTime time;
                            // TryParse uses the current thread culture; if it fails, time keeps
                            // default(DateTime), which is DateTime.MinValue, and that is returned.
                            DateTime.TryParse(sTime, out time);
                            return time;
                        }
                        // Without a colon the value is unboxed, so it must already be a DateTime.
                        return (DateTime)val;
                    }
            }

            // Kinds with no case above return the value unchanged.
            return val;

        }
    }
}
