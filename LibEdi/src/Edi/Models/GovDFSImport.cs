/*
 * Builds a form document from imported tables of name/value pairs, where table 0 holds header
 * requisites and the other tables hold row data. Import reads the form code, period and document
 * kind from the first header row and validates them. It resolves the form's template, ZTP
 * description, XSD schema and field-description files through the caller's delegate. It then turns
 * every cell into a TDocTabItem, mapping the exported name to the form requisite and table through
 * the ZTP description and normalising its value. ImportDocument writes these items into a document
 * created from the template, then runs the document script's import and save. The streams opened
 * by Import are disposed in its finally block, so all reads from them happen before that block
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MELVILIA.Common.Converter;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Report.Info;
using LibEdi;
using PropertyInfo = MELVILIA.Document.MetaInfo.PropertyInfo;

namespace Edi.Models
{
    internal class GovDFSImport
    {
        /// <summary>
        /// Exported names accepted even when the ZTP description does not list them; such names are
        /// used directly as the form requisite name. Import copies this list before adding
        /// form-specific names, so the shared static list is not changed.
        /// </summary>
        private static readonly List<string> nonMandatoryFields = new List<string> { "EDR_POK", "DEPT_POK" };

        /// <summary>
        /// One imported cell: the target table number (0 for header fields), its 1-based row, the
        /// form and exported requisite names, the text value, and the types used to convert that
        /// value.
        /// </summary>
        public class TDocTabItem
        {
            public int TabNum { get; set; }
            public int LineNum { get; set; }
            public string DocRkName { get; set; }
            public string ExpRkName { get; set; }
            /// <summary>
            /// Null marks a missing numeric value or an unusable date; an empty string is kept for
            /// strings and for types with no explicit case.
            /// </summary>
            public string RkVal { get; set; }
            /// <summary>
            /// Set from the form's field description; it stays null when that description has no
            /// matching field, and conversion then keeps the value as text.
            /// </summary>
            public Type DocRkType { get; set; }
            public Type ExpRkType { get; set; }

            public TDocTabItem(int tab_num, int line_num, string doc_rk_name, string ext_rk_name, string rk_val,
                Type doc_rk_type, Type ext_rk_type)
            {
                this.TabNum = tab_num;
                this.LineNum = line_num;
                this.DocRkName = doc_rk_name;
                this.ExpRkName = ext_rk_name;
                this.RkVal = rk_val;
                this.DocRkType = doc_rk_type;
                this.ExpRkType = ext_rk_type;
            }

            /// <summary>
            /// Orders items by table number and then by row number, returning -1, 0 or 1 in the
            /// form List.Sort expects.
            /// </summary>
            public static int CompareTabListByTab(TDocTabItem x, TDocTabItem y)
            {
                if (x.TabNum > y.TabNum)
                    return 1;
                if (x.TabNum < y.TabNum)
                    return -1;
                if (x.LineNum > y.LineNum)
                    return 1;
                return x.LineNum < y.LineNum ? -1 : 0;
            }

            /// <summary>
            /// Hashing and equality keep reference identity, so two items with identical fields
            /// still count as different.
            /// </summary>
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return base.Equals(obj);
            }

            /// <summary>
            /// Field-by-field copy; every member is a number, a string or a Type reference, so
            /// nothing further needs cloning.
            /// </summary>
            public TDocTabItem Copy()
            {
                return new TDocTabItem(TabNum, LineNum, DocRkName, ExpRkName, RkVal, DocRkType, ExpRkType);
            }
        }

        /// <summary>
        /// Returns false for an unknown form code. Import also rejects an empty template, ZTP or
        /// XSD name. A field-description file that cannot be opened ends the import with the
        /// missing-field-file message.
        /// </summary>
        public delegate bool ResolveTemplateDelegate(string charCode, out string template, out string ztpFileName, out string xsdFileName, out string xfldFileName);

        /// <summary>
        /// The tables are keyed by table number, and each array element is one row of
        /// exported-name-to-value pairs. The method either returns the finished document or throws;
        /// a failure at any step aborts the whole import.
        /// </summary>
        public static VisualDocument Import(Dictionary<int, Dictionary<string, string>[]> tables,
            ResolveTemplateDelegate resolveTemplate)
        {
            var tabsItemsMainList = new List<TDocTabItem>();
            var docFlags = DocFlags.rfNone;
            VisualDocument impResDoc;

            Stream info7Stream = null;
            Stream zipStream = null;
            Stream xfileStream = null;
            Stream xfldFileStream = null;
            try
            {
                // Every requisite is pre-seeded with null so that the indexer lookups below never
                // throw for a key the header row lacks. PreloadValues overwrites only these keys.
                var requisitesValues = new Dictionary<string, string>();
                requisitesValues.Add("C_DOC", null);
                requisitesValues.Add("C_DOC_SUB", null);
                requisitesValues.Add("C_DOC_VER", null);
                requisitesValues.Add("PERIOD_MONTH", null);
                requisitesValues.Add("PERIOD_YEAR", null);
                requisitesValues.Add("PERIOD_TYPE", null);
                requisitesValues.Add("C_DOC_TYPE", null);
                requisitesValues.Add("HZ", null);
                requisitesValues.Add("HZN", null);
                requisitesValues.Add("HZU", null);
                requisitesValues.Add("C_DOC_STAN", null);
                requisitesValues.Add("C_REG", null);
                requisitesValues.Add("C_RAJ", null);
                requisitesValues.Add("C_STI_ORIG", null);
                requisitesValues.Add("HKSEL", null);
                requisitesValues.Add("HKBUY", null);
                PreloadValues(tables, requisitesValues);

                var pCdocV = requisitesValues["C_DOC"];
                if (string.IsNullOrEmpty(pCdocV))
                    throw new Exception(string.Format(Msg.MsgRequisitesNotFound, "C_DOC"));
                var pCsubdocV = requisitesValues["C_DOC_SUB"];
                if (string.IsNullOrEmpty(pCsubdocV))
                    throw new Exception(string.Format(Msg.MsgRequisitesNotFound, "C_DOC_SUB"));
                var pVariantV = requisitesValues["C_DOC_VER"];
                if (string.IsNullOrEmpty(pVariantV))
                    throw new Exception(string.Format(Msg.MsgRequisitesNotFound, "C_DOC_VER"));

                // The form code is C_DOC, then a 3-digit sub-code, then a 2-digit version, padded
                // on the left only when shorter. For example, "A01", "1" and "5" give "A0100105";
                // longer parts are kept as they are.
                if (pVariantV.Length < 2)
                    pVariantV = pVariantV.PadLeft(2, '0');
                if (pCsubdocV.Length < 3)
                    pCsubdocV = pCsubdocV.PadLeft(3, '0');
                var formCharCode = pCdocV + pCsubdocV + pVariantV;

                //перевіряємо чи є потрібна форма в списку
                string template;
                string ztpFileName;
                string xsdFileName;
                string xfldFileName;
                // Any missing piece of the form (no match, or an empty template, ZTP or XSD name)
                // stops the import with a message naming the computed form code.
                if (!resolveTemplate(formCharCode, out template, out ztpFileName, out xsdFileName, out xfldFileName)
                    || string.IsNullOrEmpty(template)
                    || string.IsNullOrEmpty(ztpFileName)
                    || string.IsNullOrEmpty(xsdFileName))
                    throw new Exception(Msg.MsgFormNotFound + formCharCode + "!");

                // An open failure becomes null so that a form-specific message is thrown instead
                // of the I/O exception. FileShare.ReadWrite lets the file be read while another
                // process has it open for writing.
                try { info7Stream = new FileStream(xsdFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
                catch { info7Stream = null; }
                if (info7Stream == null)
                    throw new Exception(string.Format(Msg.MsgXmlShemaMissing, formCharCode));

                try { zipStream = new FileStream(ztpFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
                catch { zipStream = null; }
                if (zipStream == null)
                    throw new Exception(string.Format(Msg.MsgZipFileDescrMissing, formCharCode));

                try { xfldFileStream = new FileStream(xfldFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
                catch { xfldFileStream = null; }

                // The import cannot continue without a field description, because it provides the
                // form field types used below.
                if (xfileStream == null && xfldFileStream == null)
                    throw new Exception(string.Format(Msg.MsgFldFileMissing, formCharCode));

                //Період звітування CMM
                var pPeriodMonthV = requisitesValues["PERIOD_MONTH"];
                if (string.IsNullOrEmpty(pPeriodMonthV))
                    throw new Exception(string.Format(Msg.MsgRequisitesNotFound, "PERIOD_MONTH"));
                var _periodMonth = 0;
                // The month must parse as an integer from 1 to 12. Text that does not parse and a
                // number out of range both throw the incorrect-requisite message.
                if (int.TryParse(pPeriodMonthV, out _periodMonth))
                {
                    if (_periodMonth <= 0 || _periodMonth > 12)
                        throw new Exception(string.Format(Msg.MsgRequisitesIncorrect, "PERIOD_MONTH", _periodMonth));
                }
                else
                {
                    throw new Exception(string.Format(Msg.MsgRequisitesIncorrect, "PERIOD_MONTH", pPeriodMonthV));
                }
                //Період звітування YYYY
                var pPeriodYearV = requisitesValues["PERIOD_YEAR"];
                if (string.IsNullOrEmpty(pPeriodYearV))
                    throw new Exception(string.Format(Msg.MsgRequisitesNotFound, "PERIOD_YEAR"));
                var _periodYear = 0;
                if (int.TryParse(pPeriodYearV, out _periodYear))
                {
                    // The accepted years run from 2000 to two years past the current clock year,
                    // so the upper bound moves with the system date.
                    if (_periodYear < 2000 || _periodYear > DateTime.Now.Year + 2)
                        throw new Exception(string.Format(Msg.MsgRequisitesIncorrect, "PERIOD_YEAR", _periodYear));
                }
                else
                {
                    throw new Exception(string.Format(Msg.MsgRequisitesIncorrect, "PERIOD_YEAR", pPeriodYearV));
                }
                // This parse cannot fail here, because the same text already passed int.TryParse
                // above.
                var _iPeriodYear = int.Parse(pPeriodYearV);
                var pPeriodTypeV = requisitesValues["PERIOD_TYPE"];
                if (string.IsNullOrEmpty(pPeriodTypeV))
                    throw new Exception(string.Format(Msg.MsgRequisitesNotFound, "PERIOD_TYPE"));
                // int.Parse throws FormatException for non-numeric text, which escapes Import
                // through the rethrowing catch.
                var _iPeriodType = int.Parse(pPeriodTypeV);

                // This is the first day of the reporting month; ImportDocument stores it as the
                // doc_date attribute.
                var repPerAsD = new DateTime(_periodYear, _periodMonth, 1);
                //Тип документа HZ HZN HZU
                var pnDocKindV = requisitesValues["HZ"];
                var pnDocKindNVal = requisitesValues["HZN"];
                var pnDocKindUVal = requisitesValues["HZU"];

                // A value stays -1 only when its requisite is absent or empty. int.TryParse sets
                // its out value to 0 when the text does not parse.
                var nDocTypeReport = -1;
                var nDocTypeNewReport = -1;
                var nDocTypeClarify = -1;
                if (!string.IsNullOrEmpty(pnDocKindV))
                {
                    int.TryParse(pnDocKindV, out nDocTypeReport);
                }
                if (!string.IsNullOrEmpty(pnDocKindNVal))
                {
                    int.TryParse(pnDocKindNVal, out nDocTypeNewReport);
                }
                if (!string.IsNullOrEmpty(pnDocKindUVal))
                {
                    int.TryParse(pnDocKindUVal, out nDocTypeClarify);
                }

                //Статус документа,зазвиайч вказується в шапці
                var cDocStanV = string.Empty;
                cDocStanV = requisitesValues["C_DOC_STAN"];
                var nDocStanV = -1;
                // A null status also passes this check, and then int.TryParse gives 0. So a
                // missing status, an unparsable status and any unknown number all reach the
                // default branch.
                if (cDocStanV != string.Empty)
                {
                    int.TryParse(cDocStanV, out nDocStanV);
                }

                var pPeriodMonthVal = requisitesValues["PERIOD_MONTH"];
                var pPeriodYearVal = requisitesValues["PERIOD_YEAR"];
                var nPeriodMonthVal = 0;
                var nPeriodYearVal = 0;
                if (!string.IsNullOrEmpty(pPeriodMonthVal))
                {
                    int.TryParse(pPeriodMonthVal, out nPeriodMonthVal);
                }
                if (!string.IsNullOrEmpty(pPeriodYearVal))
                {
                    int.TryParse(pPeriodYearVal, out nPeriodYearVal);
                }

                // Status 1 adds no flag, 2 adds rfNewZ and 3 adds rfCorrection. Any other value
                // clears both bits, which leaves the flags as they started.
                switch (nDocStanV)
                {
                    case 1: //Основной
                        break;
                    case 2: //Додаткова до N
                        docFlags |= DocFlags.rfNewZ;
                        break;
                    case 3: //Уточнююча чи Виправлення
                        docFlags |= DocFlags.rfCorrection;
                        break;
                    default: //Помилка вхідних даних...
                        docFlags &= ~DocFlags.rfCorrection;
                        docFlags &= ~DocFlags.rfNewZ;
                        break;
                }

                var docType = 0;
                var docType_Count = 0;
                var procErr = string.Empty;
                // hzCnt counts how many of HZ, HZN and HZU are present, and docType_Count counts
                // how many equal "1" after trimming. docType is assigned rather than OR-ed, so it
                // holds the value (1, 2 or 4) of the last flag that was set.
                var hzCnt = 0;
                if (!string.IsNullOrEmpty(requisitesValues["HZ"]))
                {
                    hzCnt++;
                    if (requisitesValues["HZ"].Trim() == "1")
                    {
                        docType = 1; // для основного
                        docType_Count++;
                    }
                }
                if (!string.IsNullOrEmpty(requisitesValues["HZN"]))
                {
                    hzCnt++;
                    if (requisitesValues["HZN"].Trim() == "1")
                    {
                        docType = 2; // для итогового
                        docType_Count++;
                    }
                }
                if (!string.IsNullOrEmpty(requisitesValues["HZU"]))
                {
                    hzCnt++;
                    if (requisitesValues["HZU"].Trim() == "1")
                    {
                        docType = 4; // для уточняющеого
                        docType_Count++;
                    }
                }
                if (docType != 0)
                {
                    var wrongTypes = docType & ~docType;
                    if (wrongTypes != 0)
                    {
                        procErr = procErr + string.Format(
                            Msg.MsgDocTypeCannotBe,
                            (wrongTypes & 1) == 1
                                ? Msg.MsgReportable
                                : ((wrongTypes & 2) == 2 ? Msg.MsgNewReportable : Msg.MsgClarifying));
                        procErr += "\r\n";
                    }
                }
                // More than one flag set to "1" is rejected, and so are flags that are present
                // with none set to "1". When all three are absent the document kind is accepted
                // without a check.
                if (docType_Count > 1)
                {
                    var msgDocTypes = Msg.MsgDocTypeCannotBeSameTime;
                    if ((docType & 1) == 1)
                        msgDocTypes = msgDocTypes + " " + Msg.MsgReportable;
                    if ((docType & 2) == 2)
                    {
                        msgDocTypes += msgDocTypes == string.Empty ? string.Empty : ",";
                        msgDocTypes = msgDocTypes + " " + Msg.MsgNewReportable;
                    }
                    if ((docType & 4) == 4)
                    {
                        msgDocTypes += msgDocTypes == string.Empty ? string.Empty : ",";
                        msgDocTypes = msgDocTypes + " " + Msg.MsgClarifying;
                    }
                    procErr = procErr + msgDocTypes + "\r\n";
                    if (procErr != string.Empty)
                        throw new Exception(procErr);
                }
                else if (docType_Count == 0 && hzCnt != 0)
                {
                    throw new Exception(Msg.MsgNotDefinedDocType);
                }

                var cRegV = requisitesValues["C_REG"];
                var cRajV = requisitesValues["C_RAJ"];

                var repDpaNmRDpa = string.Empty;

                var ImpRepDPAcd = string.Empty;

                // Region and district codes are each padded to two digits and joined together; for
                // example, "5" and "12" give "0512". If only one is present, the result has just
                // two digits.
                if (!string.IsNullOrEmpty(cRegV))
                {
                    if (cRegV.Length < 2)
                        cRegV = "0" + cRegV;
                    repDpaNmRDpa += cRegV;
                }

                if (!string.IsNullOrEmpty(cRajV))
                {
                    if (cRajV.Length < 2)
                        cRajV = "0" + cRajV;
                    repDpaNmRDpa += cRajV;
                }

                // The original office code is trimmed and later written to REP_ORIGDPACD only if
                // it is not empty.
                if (!string.IsNullOrEmpty(requisitesValues["C_STI_ORIG"]))
                {
                    ImpRepDPAcd = requisitesValues["C_STI_ORIG"];
                    if (ImpRepDPAcd != null) ImpRepDPAcd = ImpRepDPAcd.Trim();
                    else ImpRepDPAcd = string.Empty;
                }
                // The ZTP document maps each exported name to a form requisite and table number.
                // _bodyExpXSDRekList begins with the names that the XSD lists for the DBody
                // element. Names are removed from it as cells match them, and ImportDocument
                // clears the form fields of the names left over.
                var _impZtpDoc = new ZTPDocument();
                _impZtpDoc.LoadDocument(zipStream);
                var _bodyExpXSDRekList = DFSXsd.GetXSDRekList(info7Stream, "DBody");

                DocumentInfo aimDocInfo = null;
                // xfldFileStream is known to be non-null at this point, so the field description
                // is always built from it together with the system table info.
                if (xfldFileStream != null) aimDocInfo = new DocumentXInfo(xfldFileStream, GovMakeDoc.SysTableInfo);
                else aimDocInfo = new DocumentInfo(xfileStream);

                //збереження максимального числа для яка для кожної таблиці, щоб можна було добавляти дані в потрібну таблиицю, можливо створиться декілька документів але і таблиць
                var _tableMaxIndex = new Dictionary<int, int>();
                //поля які не присутні в ХМЛ документі можно не перевіряти
                //знайдемо комбінації
                var _cNonMandatoryFields = nonMandatoryFields;
                // For form codes that the helpers recognise, five extra N-names are added to a
                // fresh copy of the non-mandatory list.
                if (NaklFunction.IsPNForm(formCharCode))
                {
                    _cNonMandatoryFields = new List<string>();
                    _cNonMandatoryFields.AddRange(nonMandatoryFields);
                    _cNonMandatoryFields.Add("N22");
                    _cNonMandatoryFields.Add("N23");
                    _cNonMandatoryFields.Add("N82");
                    _cNonMandatoryFields.Add("N81");
                    _cNonMandatoryFields.Add("N8");
                }
                else if (NaklFunction.IsD2Form(formCharCode))
                {
                    _cNonMandatoryFields = new List<string>();
                    _cNonMandatoryFields.AddRange(nonMandatoryFields);
                    _cNonMandatoryFields.Add("N24");
                    _cNonMandatoryFields.Add("N25");
                    _cNonMandatoryFields.Add("N82");
                    _cNonMandatoryFields.Add("N81");
                    _cNonMandatoryFields.Add("N8");
                }
                var IsD1orPNform = NaklFunction.IsPNForm(formCharCode) || NaklFunction.IsD2Form(formCharCode);

                // The tables are walked in the dictionary's order. rowCnt restarts at 1 for each
                // source table and counts its rows.
                foreach (var tabNum in tables)
                {
                    var rowCnt = 0;
                    foreach (var docRowVals in tabNum.Value)
                    {
                        rowCnt++;

                        foreach (var keyValuePair in docRowVals)
                        {
                            var expRkType = 0;
                            var aimRekName = string.Empty;
                            var expRkName = keyValuePair.Key;
                            var expRkSize = -1;

                            Type extRkType = null;
                            // A non-mandatory name skips the ZTP lookup, so expRkType stays 0 and
                            // extRkType stays null. Such a cell becomes a header field under its
                            // own name. A mandatory name that the ZTP does not know is dropped
                            // without any error.
                            if (!_cNonMandatoryFields.Contains(expRkName))
                            {
                                // The lookup fills the target table number, the exported type, the
                                // form requisite name and the size through its ref arguments.
                                if (!_impZtpDoc.FindByExpRekName(expRkName, string.Empty, ref expRkType, ref extRkType, ref aimRekName, ref expRkSize))
                                {
                                    continue;
                                }

                                if (_bodyExpXSDRekList.Contains(expRkName))
                                    _bodyExpXSDRekList.Remove(expRkName);
                            }
                            else
                            {
                                aimRekName = expRkName;
                            }
                            //для заполнения варянта таблиц
                            int tableMaxIndex;
                            // The row comes from the source table while the table number comes
                            // from the ZTP. For example, a cell in the third row of source table 2
                            // gets LineNum 3 whatever table it maps to. Every row of source table
                            // 0 maps to row 1.
                            if (tabNum.Key != 0)
                                tableMaxIndex = rowCnt;
                            else
                                tableMaxIndex = 1;
                            if (_tableMaxIndex.ContainsKey(expRkType))
                            {
                                if (_tableMaxIndex[expRkType] < tableMaxIndex)
                                    _tableMaxIndex[expRkType] = tableMaxIndex;
                            }
                            else
                            {
                                _tableMaxIndex.Add(expRkType, tableMaxIndex);
                            }
                            // RkVal starts as an empty string and DocRkType as null. Both are
                            // filled in below when a value or a matching form field exists.
                            var item = new TDocTabItem(expRkType, tableMaxIndex, aimRekName, expRkName, string.Empty, null, extRkType);
                            var fieldInfo = GetFieldInfoByDocRekName(aimDocInfo, aimRekName);
                            if (fieldInfo != null)
                            {
                                var aimtype = GetTypeByFieldInfo(fieldInfo);
                                if (aimtype != null)
                                {
                                    item.DocRkType = aimtype;
                                    // For N2_13 on these forms the item's export type is replaced
                                    // with the form type. The local extRkType, which drives the
                                    // date handling below, keeps the ZTP type.
                                    if (IsD1orPNform && aimRekName == "N2_13")
                                        item.ExpRkType = aimtype;
                                }
                            }

                            var val = keyValuePair.Value;
                            // A null value or one made only of whitespace is treated as empty and
                            // goes to the type-based defaults below.
                            if (!string.IsNullOrEmpty((val ?? string.Empty).Trim()))
                            {
                                // Dates are normalised to dd.MM.yyyy text, and GetConvertedValue
                                // parses them again in ImportDocument. The accepted inputs are
                                // dd.MM.yyyy, ddMMyyyy, or anything the current culture can parse.
                                if (extRkType == typeof(DateTime))
                                {
                                    var conVal = GetConvertedValue(formCharCode, extRkType, val, true);
                                    // DateTime.MinValue is what a failed parse returns. Only two
                                    // cases tolerate it: HDTERM on one specific form code, and
                                    // TAB1_A4 on any form. Every other invalid date aborts the
                                    // import.
                                    if (conVal == null || (DateTime)conVal == DateTime.MinValue)
                                    {
                                        if (item.DocRkName == "HDTERM" && formCharCode == "J1499201") //Фініший
                                        {
                                            item.RkVal = null;
                                        }
                                        //J1499202
                                        else if (item.DocRkName == "TAB1_A4") //нічого не буде
                                        {
                                            item.RkVal = null;
                                        }
                                        else
                                        {
                                            throw new Exception($"Невірний формат дати. Дата повинна бути задана в форматі ДДММРРРР або ДД.ММ.РРРР");
                                        }
                                    }
                                    else
                                    {
                                        item.RkVal = ((DateTime)conVal).ToString("dd.MM.yyyy",
                                            CultureInfo.InvariantCulture);
                                    }
                                }
                                else
                                {
                                    // Non-date values are stored as they arrive, untrimmed;
                                    // GetConvertedValue trims them later because trimStrVal is
                                    // passed as true.
                                    item.RkVal = val;
                                }
                            }
                            else
                            {
                                // With no value, numeric types get null and String gets an empty
                                // string. Any other type code keeps the constructor's empty
                                // string, including DateTime and TypeCode.Empty for a null type.
                                // All of these convert to null, because GetConvertedValue returns
                                // null for null or empty text.
                                switch (System.Type.GetTypeCode(extRkType))
                                {
                                    case System.TypeCode.Byte:
                                    case System.TypeCode.SByte:
                                    case System.TypeCode.Int16:
                                    case System.TypeCode.UInt16:
                                    case System.TypeCode.Int32:
                                    case System.TypeCode.UInt32:
                                    case System.TypeCode.Int64:
                                    case System.TypeCode.UInt64:
                                    case System.TypeCode.Single:
                                    case System.TypeCode.Double:
                                        item.RkVal = null;
                                        break;
                                    case System.TypeCode.String:
                                        item.RkVal = string.Empty;
                                        break;
                                }
                            }


                            tabsItemsMainList.Add(item);
                        }
                    }
                }

                // The ZTP document and the streams are still open here; the finally block below
                // releases them only after ImportDocument returns.
                impResDoc = ImportDocument(tabsItemsMainList, formCharCode, template, repDpaNmRDpa, ImpRepDPAcd,
                    (int)docFlags, repPerAsD, _bodyExpXSDRekList, _impZtpDoc);
                _impZtpDoc = null;
            }
            catch (Exception ex)
            {
                var msg = ex.Message;
                throw;
            }
            finally
            {
                // Every stream that was opened is disposed, whether the import succeeded or threw.
                if (info7Stream != null)
                    info7Stream.Dispose();
                if (zipStream != null)
                    zipStream.Dispose();
                if (xfileStream != null)
                    xfileStream.Dispose();
                if (xfldFileStream != null)
                    xfldFileStream.Dispose();
            }
            return impResDoc;
        }

        private static VisualDocument ImportDocument(List<TDocTabItem> pTabsItems, string vFormName,
            string visualDocSchema, string repDpaCd, string repOrigDpaCd, int docFlags, DateTime perDate,
            List<string> _BodyExpXSDRekList, ZTPDocument ztpDoc)
        {
            // The document, including its class, tables and script, is created from the template
            // string that the delegate returned.
            var doc = VisualDocument.FromBinaryStrig(visualDocSchema);

            //Файлы выгружаемые из ПТАХа имеют название 000.XMT для визуальных документов
            //это здесь блокирует вычисление имени загружаемого визуального документа
            doc.Report.CharCode = vFormName;
            // Only the code fields are written, and only when the property exists and the imported
            // code is not empty.
            ImportSetDPACd(doc, "REP_DPACD", "REP_DPANM", repDpaCd);
            ImportSetDPACd(doc, "REP_ORIGDPACD", "REP_ORIGDPANM", repOrigDpaCd);

            // Script execution is left disallowed while the values below are written. It is
            // allowed again just before the script's Import and SaveDocument calls.
            if (doc.Script != null)
            {
                doc.Script.isScriptAllow = true;
                doc.Script.isScriptAllow = false;
                //якщо мало вміст XML документа для пункту ХМЛ(якого немає на формі), але є для ЗТП
                //необхідно очистити його в ВДФ  документі, в протилежному випадку буде перезаписано попереднім значенням з ЗТП
                if (_BodyExpXSDRekList != null && _BodyExpXSDRekList.Count > 0)
                {
                    //в цикл можна загорнути обчислення кожного поля, тому все засовую одним методом
                    foreach (var item in _BodyExpXSDRekList)
                    {
                        var expRekName = string.Empty;
                        // This overload maps the exported name to the form requisite name. Each
                        // XSD body name that received no imported value has that form field set to
                        // null.
                        if (ztpDoc.FindByExpRekName(item, ref expRekName) && !string.IsNullOrEmpty(expRekName))
                        {
                            var pInfo = doc.GetPropertyInfoByName(expRekName);
                            if (pInfo != null)
                            {
                                doc.SetValue(pInfo, null);
                            }
                        }

                    }
                }
            }

            if (doc.Script != null) doc.Script.isScriptAllow = false;
            //для таблиць без автонумерації включаєм природній автоінкремент
            foreach (var pInfo in doc.Class.Properties)
            {
                if (pInfo.Type == TypeProperty.TABLE)
                {
                    var table = doc.GetTable(pInfo.Name);
                    if (table != null && table.HasAutoinc)
                    {
                        table.EnableNativeAutoinc = true;
                    }
                }
            }

            var repOriginalDpaCd = string.Empty;
            var repOriginalDpaName = string.Empty;
            var sysRepDate = string.Empty;
            var sysOrigRepDate = string.Empty;
            var pnAgrArtCod = string.Empty;

            foreach (var item in pTabsItems)
            {
                if (item.ExpRkName.ToUpper() == "HNY")
                {
                    var test = item.DocRkName;
                }
                if (item.ExpRkName.ToUpper() == "HKOATUU" || item.DocRkName.ToUpper() == "HKOATUU1")
                {
                    var test = item.DocRkName;
                }
                if (item.ExpRkName.ToUpper() == "H01")
                {
                    var test11 = item.DocRkName;
                }
                if (item.ExpRkName.ToUpper() == "H02")
                {
                    var test12 = item.DocRkName;
                }

                if (item.ExpRkName.ToUpper() == "H03")
                {
                    var test13 = item.DocRkName;
                }

                var tableNum = item.TabNum;
                // LineNum is 1-based, and the table API takes a 0-based row index.
                var rowNum = item.LineNum - 1;
                var fldRekName = item.DocRkName;
                // Header items set top-level properties by name, and names the document lacks are
                // ignored. Conversion uses DocRkType, so an item with no field description is
                // written as trimmed text.
                if (item.TabNum == 0)
                {
                    var pInfo = doc.GetPropertyInfo(fldRekName);
                    if (pInfo != null)
                    {
                        var fieldVal = GetConvertedValue(vFormName, item.DocRkType, item.RkVal, true, pInfo.ZeroNotNull);
                        doc.SetValue(fldRekName, fieldVal);
                    }
                }
                else
                {
                    // A table is addressed as "TAB" followed by the item's table number; for
                    // example, TabNum 3 becomes "TAB3".
                    var table = doc.GetTable("TAB" + tableNum.ToString());
                    var row = table.GetRow(rowNum);
                    // Rows are appended until the requested index exists. For example, row index 2
                    // on an empty table calls NewRow three times, which keeps later rows in line
                    // with their source rows.
                    if (row == null)
                    {
                        //если не была дабавлена строка
                        table.NewRow();
                        row = table.GetRow(rowNum);
                        while (row == null)
                        {
                            table.NewRow();
                            row = table.GetRow(rowNum);
                        }
                    }

                    //doc name REKz
                    var pInfo = table.GetPropertyByName(fldRekName);
                    if (pInfo != null)
                    {
                        // The property's ZeroNotNull setting lets a zero in this column be kept
                        // instead of cleared.
                        var fieldVal = GetConvertedValue(vFormName, item.DocRkType, item.RkVal, true, pInfo.ZeroNotNull);
                        row.SetValue(fldRekName, fieldVal);
                    }
                }
            }

            // The status flags and the period are stored as attributes. The period is written with
            // the invariant culture's general date and time format, with the time at midnight.
            doc.SetAttribute("doc_flags", docFlags.ToString());
            doc.SetAttribute("doc_date", perDate.ToString(CultureInfo.InvariantCulture));

            if (doc.GlobalVar != null)
            {
                // Both markers are set to 1 before the script runs, and only when the document has
                // global variables.
                doc.GlobalVar["ISAPI"] = 1;
                doc.GlobalVar["ISPTAH"] = 1;
            }
            // The script runs its import over the written values and then saves the document, in
            // that order.
            doc.Script.isScriptAllow = true;
            doc.Script.Import();
            doc.Script.SaveDocument();
            return doc;
        }

        private static void ImportSetDPACd(VisualDocument doc, string docCDFldName, string docNAMEFldName,
            string impCDValue)
        {
            // The name field passed alongside the code field is not written here; only the code
            // value is set.
            var dpacdInfo = doc.GetPropertyInfoByName(docCDFldName);
            if (dpacdInfo != null && !string.IsNullOrEmpty(impCDValue))
            {
                doc.SetValue(dpacdInfo, impCDValue);
            }
        }

        private static void PreloadValues(Dictionary<int, Dictionary<string, string>[]> tables,
            Dictionary<string, string> values)
        {
            // Only the first row of table 0 is read. When that table is absent or empty, every
            // requisite keeps its null seed.
            if (!tables.TryGetValue(0, out var table) || table.Length == 0)
                return;
            var row = table[0];
            var inserted = new Dictionary<string, string>(values.Count);
            // Matches are collected first and written afterwards, because changing values while
            // enumerating it would throw InvalidOperationException. Keys the row lacks keep their
            // null, and extra row keys are ignored.
            foreach (var key in values)
            {
                if (row.TryGetValue(key.Key, out var value))
                {
                    inserted[key.Key] = value;
                }
            }
            foreach (var key in inserted)
            {
                values[key.Key] = key.Value;
            }
        }

        private static string GetZTPSectionString(Stream ztp_file, string section_name, bool is_script)
        {
            // A section opens at the first line containing the upper-cased section name and closes
            // at the next line containing "]". Each body line is appended with "\n\r" after it.
            bool section_is_open = false;
            var ret_section_body_string = string.Empty;
            var stream = new StreamReader(ztp_file);
            while (!stream.EndOfStream)
            {
                var current_line = stream.ReadLine();
                if (!section_is_open)
                {

                    if (current_line.Contains(string.Format("{0}", section_name.ToUpper())))
                    {
                        section_is_open = true;
                    }
                    continue;
                }
                if (current_line.Contains("]"))
                    break;
                ret_section_body_string += current_line + "\n\r";
            }
            // Closing the reader also closes the stream it was given, so the caller cannot read
            // that stream again.
            stream.Close();
            // For non-script sections every space is removed. For example, "A = 1" becomes
            // "A=1\n\r".
            if (!is_script)
                return ret_section_body_string.Replace(" ", "");
            return ret_section_body_string;
        }

        private static Dictionary<string, string> GetZTPSectionKeyDictionary(string section_body)
        {
            var dct_keys_info = new Dictionary<string, string>();

            // Each line is upper-cased, stripped of "\r", has "*" replaced with "X" and is split
            // at its first "=". For example, "a*b = c" gives key "AXB" and value "C". Lines
            // without "=" are skipped, and a repeated key keeps its last value.
            foreach (var v in section_body.Trim().Split('\n'))
            {
                var temp_string = v.ToUpper().Trim();

                temp_string = temp_string.Replace("\r", "");
                temp_string = temp_string.Replace("*", "X");


                int index = temp_string.IndexOf('=');
                if (index != -1)
                {
                    var strKey = temp_string.Substring(0, index).Trim().ToUpper();
                    var strValue = temp_string.Remove(0, index + 1).Trim().ToUpper();
                    if (dct_keys_info.ContainsKey(strKey))
                    {
                        dct_keys_info[strKey] = strValue;
                        continue;
                    }
                    dct_keys_info.Add(strKey, strValue);
                }
            }
            return dct_keys_info;
        }

        private static string GetZTPValueString(string section_body, string param_name)
        {
            var ret_value = string.Empty;
            // Matching is a case-sensitive substring test, so a line that only contains param_name
            // also matches.
            foreach (var v in section_body.Split('\n'))
            {
                ret_value = v.Replace("*", "X");
                ret_value = ret_value.Replace("\r", "");
                if (ret_value.Contains(param_name))
                {
                    var index_of_equal = v.IndexOf('=');
                    if (index_of_equal == -1)
                        break;
                    // The result starts at the "=" itself, so "NAME=5" yields "=5". The index is
                    // taken from the raw line, and the removals made before it leave that position
                    // unchanged.
                    ret_value = ret_value.Substring(index_of_equal).Trim();
                    break;
                }
            }
            return ret_value;
        }

        //Ищем значение FieldInfo по имени RekName в структуре формы. Пропускаем рекизиты типа таблица.
        private static FieldInfo GetFieldInfoByDocRekName(DocumentInfo doc_info, string doc_rek_name)
        {
            // Field names are compared after trimming and upper-casing, and the first match in
            // table order wins. The input type is compared with its surrounding quote characters
            // included.
            foreach (var t in doc_info.Tables)
            {
                foreach (var f in t.Fields)
                {
                    if (f.InputType == "\"TABLE\"")
                        continue;
                    if (f.FieldName.ToUpper().Trim() == doc_rek_name.ToUpper().Trim())
                        return f;
                }
            }
            return null;
        }

        //услдовный тип для реквизита формы
        public static System.Type GetTypeByFieldInfo(FieldInfo f_info)
        {
            var ret_type = (System.Type)null;
            // All integer and floating kinds map to float, so they go through the numeric branch
            // of GetConvertedValue. Any other field type, compared case-sensitively, is treated as
            // text.
            switch (f_info.FieldType)
            {
                case "DATE":
                    ret_type = typeof(System.DateTime);
                    break;
                case "LONG":
                case "SHORT":
                case "INT":
                case "FLOAT":
                    ret_type = typeof(float);
                    break;
                default:
                    ret_type = typeof(string);
                    break;
            }
            return ret_type;
        }

        private static object GetConvertedValue(string charCode, Type formatType, string value, bool trimStrVal, bool zeroNotNull = false)
        {
            // Null and empty strings convert to null for every type, which is how cleared or
            // missing values reach the document.
            if (string.IsNullOrEmpty(value))
                return null;

            if (formatType == typeof(DateTime))
            {
                var ret_date = DateTime.MinValue;
                // The parses are tried in order: dd.MM.yyyy, then ddMMyyyy, then the current
                // culture. After all three fail, ret_date holds DateTime.MinValue, which Import
                // checks for.
                if (!DateTime.TryParseExact(value, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out ret_date))
                {
                    if (!string.IsNullOrEmpty(value) && !DateTime.TryParseExact(value, "ddMMyyyy",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out ret_date))
                    {
                        DateTime.TryParse(value, out ret_date);
                    }
                }
                return ret_date;
            }

            if (formatType == typeof(float))
            {
                // A decimal comma is turned into a point and the text is parsed as a double with
                // the invariant culture. For example, "12,50" gives 12.5. Text that does not parse
                // yields 0, and the result is a double, not a float.
                value = value.Replace(',', '.');
                double ret_float_val1 = 0;
                double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out ret_float_val1);
                // Zero, including a failed parse, becomes null unless zeroNotNull is set or the
                // form code is in this fixed list. So "0" leaves the field empty on most forms.
                if (ret_float_val1 == 0)
                {
                    if (zeroNotNull || charCode == "J0500102" || charCode == "J0500103" || charCode == "F0500103" ||
                        charCode == "J0500104" || charCode == "F0500104" || charCode == "J0500105" ||
                        charCode == "F0500105" ||
                        charCode == "F0103303" || charCode == "F0103304" || charCode == "F0103401" ||
                        charCode == "F0103402" ||
                        charCode == "J0200512" || charCode == "J0200513" || charCode == "J0200514" ||
                        charCode == "F0200412" || charCode == "F0200413" || charCode == "F0200414" ||
                        charCode == "J0209106" || charCode == "J0209107" || charCode == "J0209108" ||
                        charCode == "J0294105" || charCode == "J0294106" || charCode == "J0294107" ||
                        charCode == "J0201112" || charCode == "J0201113")
                        return ret_float_val1;
                    return null;
                }
                return ret_float_val1;
            }
            // Other types are returned as text; a value made only of whitespace comes back empty
            // after trimming.
            return trimStrVal ? value.Trim() : value;
        }
    }
}
