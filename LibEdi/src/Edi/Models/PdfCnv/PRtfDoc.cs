/*
 * Builds a document template and fills it with values from XML. The template comes from an XML
 * card, either embedded as base64, LZMA-packed binary text or fetched through PtnImpl.GetTmpl, or
 * from a TmplResp whose body is binary-serialized. A LoadTemplate overload or LoadTemplateFromTmpl
 * must run before LoadNativeXmlVals, which reads the loaded _RtfTmpl. LoadNativeXmlVals clears the
 * template, then sends each ROW element through SetValueFromXmlRow. ROW elements with TAB 0 set
 * document-level properties, and other ROW elements set cells of table "TAB"+number. Each value is
 * first converted to its property's type by ConvertValueWithSpecFormat.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Tgr;
using Edi.Models.Xchg;
using Newtonsoft.Json;
using System.Xml;
using System.Xml.Serialization;
using LibEdi;
using System.Globalization;

namespace Edi.Models.PdfCnv
{
    internal class PRtfDoc
    {
        /// <summary>
        /// Offset subtracted from numeric date strings before DateTime.FromOADate in
        /// ConvertValueWithSpecFormat, e.g. "50000" becomes OA date 41293.
        /// </summary>
        private const double DateOLEConst = 8707;
        /// <summary>
        /// Loaded template; null until a load succeeds, and replaced by every later load.
        /// </summary>
        RTFDocument _RtfTmpl;
        string _CharCode;
        string _TmplOwnerCode;
        string _TmplVersion;
        string _DocName;
        /// <summary>
        /// Filled from the card's SDOCTYPE field or from TmplResp.SDocType.
        /// </summary>
        int _SDocType;
        /// <summary>
        /// Filled from the card's PARTCODE field, or set to 7 when the card has no PARTCODE; a
        /// TmplResp load takes its PartCode instead.
        /// </summary>
        int _PartCode;
        /// <summary>
        /// Both placeholders are set to "-" in the constructor and are only exposed through the
        /// properties below.
        /// </summary>
        string _NullFormatedValue;
        string _AllNullFormatedValue;

        #region Public props
        public RTFDocument Doc
        {
            get
            {
                return _RtfTmpl;
            }
        }
        public string CharCode
        {
            get
            {
                return _CharCode;
            }
        }
        public string TmplOwnerCode
        {
            get
            {
                return _TmplOwnerCode;
            }
        }
        public string TmplVersion
        {
            get
            {
                return _TmplVersion;
            }
        }
        public string DocName
        {
            get
            {
                return _DocName;
            }
        }
        public string NullFormatedValue
        {
            get
            {
                return _NullFormatedValue;
            }
        }
        public string AllNullFormatedValue
        {
            get
            {
                return _AllNullFormatedValue;
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Route table number and field names; with the "TAB" prefix used in SetValueFromXmlRow,
        /// table 9000 is addressed as "TAB9000", the name RtfSidesTable also uses.
        /// </summary>
        public const int ROUTE_TABLE_NUM = 9000;
        public const string ROUTE_TABLE_EDRPOU = "DOCROUTE_EDRPOU";
        public const string ROUTE_TABLE_DEPT = "DOCROUTE_DEPT";
        public const string ROUTE_ATTR_SIDES = "doc_TTNsides";
        public const string ROUTE_ATTR_MULTISIDED = "doc_Multisided";
        public const string ROUTE_ATTR_AUTOEDITION = "doc_autoedition";
        public const string ROUTE_ATTR_FORBIDEDITION = "doc_forbidedition";

        /// <summary>
        /// By the same "TAB"+number rule, these contact fields belong to table "TAB9001".
        /// </summary>
        public const int ContactsTableNum = 9001;
        public const string ContactsEmail = "CONTACTLIST_EMAIL";
        public const string ContactsPhone = "CONTACTLIST_PHONE";

        /// <summary>
        /// _TmplOwnerCode and _TmplVersion stay null until a load fills them.
        /// </summary>
        public PRtfDoc()
        {
            _NullFormatedValue = "-";
            _AllNullFormatedValue = "-";
            _CharCode = string.Empty;
            _DocName = string.Empty;
        }

        /// <summary>
        /// Opens the file read-only while letting others read it, and closes it once the stream
        /// overload returns.
        /// </summary>
        public void LoadTemplate(string fileName)
        {
            using (Stream s = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                LoadTemplate(s);
            }
        }

        /// <summary>
        /// ClearDoc runs after loading, so the template starts without the values it was stored
        /// with.
        /// </summary>
        public void LoadTemplate(Stream xmlStream)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlStream);
            LoadTemplateFromXml(xmlDoc);
            ClearDoc();
        }
        /// <summary>
        /// The memory stream is closed right after parsing; the XmlDocument keeps the parsed tree.
        /// </summary>
        public void LoadTemplate(Byte[] xml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            using(MemoryStream memStream = new MemoryStream(xml))
            {
                xmlDoc.Load(memStream);
            }
            LoadTemplateFromXml(xmlDoc);
            ClearDoc();
        }
        /// <summary>
        /// Clearing first keeps values from an earlier fill out of this one. Only ROW elements that
        /// are direct children of documentNode are read, and the template script's Import runs only
        /// after all rows are set.
        /// </summary>
        public void LoadNativeXmlVals(XmlNode documentNode)
        {
            ClearDoc();
            foreach (XmlNode child in documentNode.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.Name == "ROW")
                {
                    SetValueFromXmlRow(child);
                }
            }
            if (_RtfTmpl.Script != null)
            {
                _RtfTmpl.Script.Import();
            }
        }
        /// <summary>
        /// Sets doc_ban_creation_first_row to "1" on every clear before calling Clear; does nothing
        /// when no template is loaded.
        /// </summary>
        public void ClearDoc()
        {
            if (_RtfTmpl != null)
            {
                _RtfTmpl.SetAttribute("doc_ban_creation_first_row", "1");
                _RtfTmpl.Clear();
            }
        }
        #endregion
        /// <summary>
        /// Metadata is copied from the response and the template is rebuilt from DocBody with
        /// BinaryFormatter. ISAPI is set to 1 when the template has global variables, and scripting
        /// is turned off. Unlike the LoadTemplate overloads, this method does not call ClearDoc.
        /// </summary>
        public void LoadTemplateFromTmpl(TmplResp tmpl)
        {
            _RtfTmpl = null;
            _CharCode = tmpl.TmplCode;
            _TmplOwnerCode = tmpl.TmplOwnerCode;
            _TmplVersion = tmpl.TmplVersion;
            _DocName = tmpl.Name;
            _SDocType = tmpl.SDocType;
            _PartCode = tmpl.PartCode;
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (MemoryStream memStream = new MemoryStream(tmpl.DocBody))
            {
                _RtfTmpl = bf.Deserialize(memStream) as RTFDocument;
            }
            if (_RtfTmpl.GlobalVar != null)
            {
                _RtfTmpl.GlobalVar["ISAPI"] = 1;
            }
            _RtfTmpl.Script.isScriptAllow = false;
        }
        /// <summary>
        /// Fields whose card node is missing or empty keep the values they already had, because
        /// this method resets only _RtfTmpl. SDOCTYPE and PARTCODE go through int.Parse, so a
        /// non-numeric value throws FormatException.
        /// </summary>
        private void LoadTemplateFromXml(XmlDocument xmlDoc)
        {
            _RtfTmpl = null;
            //Document
            XmlNode cardNode = xmlDoc.SelectSingleNode("//ZVIT/ORG/CARD");
            if (cardNode == null)
            {
                throw new Exception("Xml has not CARD node");
            }

            //Charcode
            XmlNode fieldNode = cardNode.SelectSingleNode("FIELDS/CHARCODE");
            if (fieldNode != null && fieldNode.FirstChild != null)
            {
                _CharCode = fieldNode.FirstChild.Value;
            }

            //Owner edrpou code
            fieldNode = cardNode.SelectSingleNode("FIELDS/TMPLEDRPOUOWNER");
            if (fieldNode != null && fieldNode.FirstChild != null)
            {
                _TmplOwnerCode = fieldNode.FirstChild.Value;
            }

            //TMPL version
            fieldNode = cardNode.SelectSingleNode("FIELDS/GLOBALTMPLID");
            if (fieldNode != null && fieldNode.FirstChild != null)
            {
                _TmplVersion = fieldNode.FirstChild.Value;
            }

            //DocName
            fieldNode = cardNode.SelectSingleNode("FIELDS/DOCNAME");
            if (fieldNode != null && fieldNode.FirstChild != null)
            {
                _DocName = fieldNode.FirstChild.Value;
            }

            fieldNode = cardNode.SelectSingleNode("FIELDS/SDOCTYPE");
            if (fieldNode != null && fieldNode.FirstChild != null)
            {
                _SDocType = int.Parse(fieldNode.FirstChild.Value);
            }

            fieldNode = cardNode.SelectSingleNode("FIELDS/PARTCODE");
            if (fieldNode != null && fieldNode.FirstChild != null)
            {
                _PartCode = int.Parse(fieldNode.FirstChild.Value);
            }
            else
            {
                _PartCode = 7;
            }

            // An embedded TEMPLATE node takes priority over a server request.
            XmlNode templateFieldNode = cardNode.SelectSingleNode("TEMPLATE");
            if (templateFieldNode != null)
            {
                string frTemplate = null;
                // Non-empty CDATA is preferred; otherwise the first child's value is used, such as
                // a plain text node.
                XmlCDataSection cData = templateFieldNode.FirstChild as XmlCDataSection;
                if (cData != null && !string.IsNullOrEmpty(cData.Data))
                {
                    frTemplate = cData.Data;
                }
                else if (templateFieldNode.FirstChild != null)
                {
                    frTemplate = templateFieldNode.FirstChild.Value;
                }
                if (string.IsNullOrEmpty(frTemplate))
                {
                    throw new Exception("Xml has empty TEMPLATE node");
                }
                // Decoding order: base64 to bytes, LZMA unpack, ASCII text, then parse as a binary
                // RTF string.
                byte[] msgBytes = Convert.FromBase64String(frTemplate);
                msgBytes = Packed.UnpackRawLZMA(msgBytes);
                _RtfTmpl = RTFDocument.FromBinaryRTFString(Encoding.ASCII.GetString(msgBytes));
                if (_RtfTmpl.GlobalVar != null)
                {
                    _RtfTmpl.GlobalVar["ISAPI"] = 1;
                }
                _RtfTmpl.Script.isScriptAllow = false;
            }
            else
            {
                // Without an embedded template, the template is requested by charcode, owner and
                // version with NoSigners set to 1. A non-zero response code throws with the server
                // message. On success, LoadTemplateFromTmpl overwrites the metadata read above
                // with the response's values.
                TmplReq tmplReq = new TmplReq();
                tmplReq.TmplCode = _CharCode;
                tmplReq.TmplOwnerCode = _TmplOwnerCode;
                tmplReq.TmplVersion = _TmplVersion;
                tmplReq.NoSigners = 1;
                TmplResp tmplResp = PtnImpl.GetTmpl(null, tmplReq);
                if (tmplResp.Code != 0)
                {
                    throw new Exception(tmplResp.Message);
                }
                LoadTemplateFromTmpl(tmplResp);
            }
        }
        /// <summary>
        /// Skips the row without error when LINE or TAB is not an integer or NAME is missing or
        /// empty. STYLE is optional. The value is the text of the first VALUE child element, and an
        /// empty VALUE element leaves it null.
        /// </summary>
        private void SetValueFromXmlRow(XmlNode xmlRow)
        {
            XmlNode attrNode = xmlRow.Attributes.GetNamedItem("LINE");
            int rowNum;
            if (attrNode == null || !int.TryParse(attrNode.Value, out rowNum))
            {
                return;
            }
            attrNode = xmlRow.Attributes.GetNamedItem("TAB");
            int tabNum;
            if (attrNode == null || !int.TryParse(attrNode.Value, out tabNum))
            {
                return;
            }
            attrNode = xmlRow.Attributes.GetNamedItem("NAME");
            if (attrNode == null || string.IsNullOrEmpty(attrNode.Value))
            {
                return;
            }
            string rowName = attrNode.Value;
            attrNode = xmlRow.Attributes.GetNamedItem("STYLE");
            string rowStyle = (attrNode != null) ? attrNode.Value : null;
            if (rowStyle == null)
            {
                rowStyle = null;
            }
            string attrStyle = rowStyle;
            string xmlValue = null;
            foreach (XmlNode xRow in xmlRow.ChildNodes)
            {
                if (xRow.NodeType == XmlNodeType.Element && xRow.Name == "VALUE")
                {
                    if (xRow.FirstChild == null)
                    {
                        break;
                    }
                    xmlValue = xRow.FirstChild.Value;
                    break;
                }
            }
            // TAB="0" targets a document-level property named by NAME, and LINE is ignored.
            if (tabNum == 0)
            {
                PropertyInfo pInfo = _RtfTmpl.GetPropertyInfoByName(rowName);
                if (pInfo != null)
                {
                    _RtfTmpl.SetValue(rowName, ConvertValueWithSpecFormat(xmlValue, pInfo));
                    if (!string.IsNullOrEmpty(attrStyle))
                    {
                        // Header styles are parsed into a format object and applied only if
                        // parsing yields one; table cells get the raw style string.
                        DocumnetRowCellFormat rowFormat = MELVILIA.DocEngine.FormatParser.ParseXMLPropFormat(attrStyle);
                        if (rowFormat != null)
                            _RtfTmpl.SetFormat(pInfo, rowFormat);
                    }
                }
            }
            else
            {
                // For example, TAB="9000" looks up table "TAB9000"; an unknown table or column
                // name drops the row.
                IDocumentTable table = _RtfTmpl.GetTable("TAB" + tabNum.ToString());
                if (table != null)
                {
                    PropertyInfo pInfo = table.GetPropertyByName(rowName);
                    if (pInfo != null)
                    {
                        IDocumentRow tableRow = null;
                        // Calls NewRow until GetRow returns a row for rowNum, so a LINE beyond the
                        // current rows grows the table up to it.
                        while ((tableRow = table.GetRow(rowNum)) == null)
                        {
                            table.NewRow();
                        }
                        tableRow.SetValue(rowName, ConvertValueWithSpecFormat(xmlValue, pInfo));
                        if (!string.IsNullOrEmpty(attrStyle))
                        {
                            tableRow.SetStyle(pInfo, attrStyle);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns null for an empty value and for any exception raised during conversion, so a
        /// malformed number becomes null instead of failing the import.
        /// </summary>
        private object ConvertValueWithSpecFormat(string value, PropertyInfo p_info)
        {
            try
            {
                if (string.IsNullOrEmpty(value))
                {
                    return null;
                }

                // Whitespace is trimmed only for these named properties and for the numeric types
                // below; other text keeps its spaces.
                if (p_info.Name == "CREATEDATE"
                    || p_info.Name == "VERSION"
                    || p_info.Name == "EDRPOU"
                    || p_info.Name == "FIRM_EDRPOU"
                    || p_info.Name == "PERDATE"
                    || p_info.Name == "DOCID"
                    || p_info.Name == "N11"
                    || p_info.Name == "N2_11"
                    || p_info.Name == "N2_1"
                    || p_info.Name == "N2_13"
                    )
                {
                    value = value.Trim();
                }
                // Removes line breaks from numbers, e.g. "12\r\n" becomes "12" before parsing.
                if (p_info.Type == TypeProperty.Integer
                    || p_info.Type == TypeProperty.Numeric
                    || (p_info.Type == TypeProperty.Dictionary && p_info.DicType == TypeProperty.Numeric)
                    )
                {
                    value = value.Replace("\n", string.Empty).Replace("\r", string.Empty).Trim();
                }
                if (p_info.Type == TypeProperty.Numeric
                    || (p_info.Type == TypeProperty.Dictionary && p_info.DicType == TypeProperty.Numeric))
                {
                    // Only dictionary-backed numerics turn commas into dots, e.g. "12,5" becomes
                    // "12.5" and yields 12.5.
                    if (p_info.Type == TypeProperty.Dictionary)
                    {
                        value = value.Replace(",", ".");
                    }
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
                if (p_info.Type == TypeProperty.Date || p_info.Type == TypeProperty.DateTime || p_info.Type == TypeProperty.Time)
                {
                    // Values containing a dot are parsed with DATE_FORMATS in order, and the first
                    // match wins. If no format matches, TryParseExact leaves res at
                    // DateTime.MinValue, and that value is returned instead of null.
                    if (value.Contains("."))
                    {
                        DateTime res = DateTime.MinValue;
                        foreach (string fmt in DATE_FORMATS)
                        {
                            if (DateTime.TryParseExact(value, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out res))
                            {
                                break;
                            }
                        }
                        return res;
                    }
                    // Any other date value is taken as a number in the current culture and shifted
                    // by DateOLEConst before OA conversion.
                    return DateTime.FromOADate(Convert.ToDouble(value) - DateOLEConst);
                }
                if (p_info.Type == TypeProperty.Integer)
                {
                    // Integers are parsed as Int64 with the invariant culture.
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                // Other property types get the string as it is, after any trimming above.
                return value;
            }
            catch (InvalidCastException)
            {
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// The order matters because the first successful format wins; the last entry also accepts
        /// a single-digit hour.
        /// </summary>
        private static readonly string[] DATE_FORMATS = new[]
        {
            "dd.MM.yyyy HH:mm:ss",
            "dd.MM.yyyy HH:mm",
            "dd.MM.yyyy",
            "dd.MM.yyyy H:mm:ss"
        };
    } //End of class
} //End of namespace
