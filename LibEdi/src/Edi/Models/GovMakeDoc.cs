/*
 * Keeps a registry of form templates loaded from the templates directory and uses it to turn table
 * data into XML and PDF, parse that XML back into tables, validate it, describe its fields, and
 * render it as a PDF or as page images. Init must run before anything else: it first reads the
 * optional sys.xfld into SysTableInfo, then builds a VisualDocument for each form from its .xfld,
 * .tgr and optional .bas files, and stores it in _Forms as a binary string under the upper-cased
 * xsdname. Every public operation looks its char code up in _Forms and rebuilds a document through
 * GovDFSImport.Import. It does this with a delegate that returns the stored template and the
 * form's .ztp, .xsd and .xfld paths. The result then goes to XML building, script and schema
 * checks, or CreateReportView for printing. Parsed XML is carried as table 0, which holds the head
 * and the unnumbered body values, and table 1, which holds one dictionary per ROWNUM.
 */
namespace Edi.Models {
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Collections.Generic;
    using System.CodeDom.Compiler;
    using System.Xml;
    using System.Xml.XPath;
    using System.Text;
    using System.Reflection;
    using System.ComponentModel;
    using System.Resources;
    using DateTimeFormatInfo = System.Globalization.DateTimeFormatInfo;
    using Edi.Models.Xchg;
    using System.Drawing;
    using System.Data;
    using System.Data.Common;
    using MELVILIA.Report;
    using MELVILIA.Report.Document;
    using MELVILIA.Report.Info;
    using MELVILIA.Report.Control;
    using MELVILIA.Designer;
    using MELVILIA.Designer.Control;
    using MELVILIA.Document;
    using MELVILIA.Document.MetaInfo;
    using MELVILIA.Document.Data;
    using MELVILIA.Document.Setter;
    using MELVILIA.Tgr;
    using MELVILIA.Report.Convertor;
    using PropertyInfo = MELVILIA.Document.MetaInfo.PropertyInfo;
    using FieldInfo = MELVILIA.Report.Info.FieldInfo;

    /// <summary>
    /// Гос.формы
    /// </summary>
    public static class GovMakeDoc
    {
        #region Classes



        /// <summary>
        /// Info about document form
        /// </summary>
        public class FormInfo
        {
            /// <summary>
            /// File name
            /// </summary>
            public string FileName;
            /// <summary>
            /// Binary template
            /// </summary>
            public string Template;
        }

        #endregion Classes




        /// <summary>
        /// Дата в различных форматах
        /// </summary>
        private static List<string> _DateFormatList = new List<string>() { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "dd.MM.yyyy H:mm:ss" };

        /// <summary>
        /// Гос.Формы, ключ - индекс документа
        /// </summary>
        private static Dictionary<string, FormInfo> _Forms = new Dictionary<string, FormInfo>();

        /// <summary>
        /// Гос.Формы, ключ - индекс документа
        /// </summary>
        public static Dictionary<string, FormInfo> Forms
        {
            // Hands out the live dictionary, not a copy. Init swaps in a new instance, so a
            // reference taken before a reload keeps pointing at the old set of forms.
            get
            {
                return GovMakeDoc._Forms;
            }
        }

        /// <summary>
        /// Holds the first table of sys.xfld. InitSysInfo sets it, and LoadTemplate passes it to
        /// every DocumentXInfo it builds. It stays null when sys.xfld is absent or unreadable and
        /// no earlier Init has set it.
        /// </summary>
        public static TableInfo SysTableInfo
        {
            get;
            private set;
        }

        /// <summary>
        /// init gov.forms
        /// </summary>
        public static void Init()
        {
            // A failure outside the per-file loop, such as a directory that cannot be created or
            // listed, is swallowed and leaves _Forms exactly as it was.
            try
            {
                // create templates directory
                if (!Directory.Exists(LibEdi.Cfg.TmplDir))
                    Directory.CreateDirectory(LibEdi.Cfg.TmplDir);

                // Only .xfld files start a form. The matching .tgr, .bas, .ztp and .xsd files are
                // found later in the same directory by the same base name.
                string[] list = Directory.GetFiles(LibEdi.Cfg.TmplDir, "*.xfld");
                if (list == null)
                    return;

                // get sys desc
                InitSysInfo();

                // InitSysInfo runs just above, before any template is built, because LoadTemplate
                // feeds SysTableInfo into DocumentXInfo. New forms are gathered in a separate
                // dictionary and assigned to _Forms in one step at the end, so lookups made during
                // loading still see the previous set.
                Dictionary<string, FormInfo> dict = new Dictionary<string, FormInfo>();

                foreach (string fileName in list)
                {
                    try
                    {
                        // A file counts as a form only when its root element is named class and
                        // carries an xsdname attribute. Any other XML file is skipped, and a file
                        // that fails to parse is skipped by the empty catch below.
                        XPathDocument xd = new XPathDocument(fileName);
                        XPathNavigator xc = xd.CreateNavigator().SelectSingleNode("/class[@xsdname]");
                        if (xc != null)
                        {
                            string xsdName = xc.GetAttribute("xsdname", string.Empty);
                            if (!string.IsNullOrEmpty(xsdName))
                            {
                                // template description
                                FormInfo fi = new FormInfo();
                                // Keys are upper-cased, and the dictionary uses the default
                                // case-sensitive comparer. Every lookup in this class therefore
                                // needs an upper-case char code; for example, xsdname "ab12" is
                                // stored under "AB12".
                                xsdName = xsdName.ToUpper();

                                // FileName is the upper-cased base name. The other methods append
                                // .ztp, .xsd, .xfld, .tgr or .bas to it inside TmplDir to reach
                                // the form's companion files.
                                fi.FileName = Path.GetFileNameWithoutExtension(fileName).ToUpper();

                                // template
                                VisualDocument vd = LoadTemplate(xsdName, fi.FileName);
                                // LoadTemplate returns null when the .tgr or .xfld is missing or
                                // when building fails, so such forms are simply left out of the
                                // registry.
                                if (vd != null)
                                {
                                    // The built document is kept as a binary string. The Import
                                    // delegates in the request methods return this string as their
                                    // template argument each time a document is needed.
                                    fi.Template = vd.ToBinaryString();
                                    // When two .xfld files declare the same xsdname, the one
                                    // enumerated first by Directory.GetFiles is kept and later
                                    // ones are dropped without a log entry.
                                    if (!dict.ContainsKey(xsdName))
                                        dict.Add(xsdName, fi);
                                }
                            }
                        }
                    }
                    catch { }
                }

                _Forms = dict;
            }
            catch { }
        }

        /// <summary>
        /// Проверить - подходящий документ
        /// </summary>
        public static bool IsGovDoc(string charCode)
        {
            // Exact, case-sensitive match against the upper-cased keys built in Init, so a
            // lower-case code returns false even when the form exists.
            return _Forms.ContainsKey(charCode);
        }

        /// <summary>
        /// Make DOC/XML
        /// </summary>
        public static PtnMakeXmlDocResp MakeXmlDoc(PtnMakeXmlDocReq req)
        {
            // The function name is used only as the logging tag when an exception is caught below.
            string fnName = "Gov.MakeXmlDoc";

            PtnMakeXmlDocResp result = new PtnMakeXmlDocResp();
            PropertyInfoKey pik = new PropertyInfoKey();
            PropertyInfoComparer pic = new PropertyInfoComparer();
            FormInfo fi;

            // An unknown char code fails fast with ETmplNoFile before any file is opened or any
            // document is built.
            if (!_Forms.TryGetValue(req.CharCode, out fi))
            {
                result.Code = Errors.ETmplNoFile;
                result.Message = string.Format(LibEdi.Msg.ETmplNoFile, req.CharCode);
                return result;
            }

            try
            {
                #region GovDFSImport
                // Import receives the request tables and a delegate. The delegate ignores the char
                // code it is given and always returns this form's template and the .ztp, .xsd and
                // .xfld paths in TmplDir. GovCheckXml, Print, PrintAtt and Draw use the same
                // delegate shape.
                VisualDocument doc =  GovDFSImport.Import(req.Tables, delegate(string charCode, out string template, out string ztpFileName, out string xsdFileName, out string xfldFileName)
                {
                    template = fi.Template;
                    ztpFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".ztp");
                    xsdFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd");
                    xfldFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xfld");
                    return true;
                });
                #endregion

                #region DFSXsd
                // The XML body is generated from req.Tables and the two schema files, separately
                // from the VisualDocument above; doc is used afterwards only for the PDF.
                result.Body = DFSXsd.MakeXml(Path.Combine(LibEdi.Cfg.TmplDir, "common_types.xsd"), Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd"), req.Tables);
                #endregion

                // to pdf
                if (req.NoPdf == 0)
                    result.Pdf = GovMakeDoc.MakePdf(doc, null, null, false, null);

                // check
                if (req.NoXsdValidation == 0 || req.NoLogicalValidation == 0)
                {
                    // The flags are opt-outs, so 0 means the check runs. For example,
                    // NoXsdValidation 1 with NoLogicalValidation 0 runs only the script check.
                    // GovCheckXml receives the freshly built body, parses it again, rebuilds a
                    // document for the script check, and validates it against the same .xsd.
                    GovCheckXmlResp ckResp = GovMakeDoc.GovCheckXml(new GovCheckXmlReq()
                    {
                      Body = result.Body,
                      NoXSDValidation = req.NoXsdValidation,
                      NoLogicalValidation = req.NoLogicalValidation
                    });
                    // A failed check copies its code and message into the response, but Body and
                    // Pdf already set above are kept, so callers get the generated data together
                    // with the error.
                    if (ckResp.Code != Errors.EOK)
                    {
                        result.Code = ckResp.Code;
                        result.Message = ckResp.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from import, XML building, PDF rendering or checking ends up here,
                // and Body or Pdf may already hold values when it happens.
                LibEdi.EdiLogger.LogException(fnName, ex);
                result.Code = Errors.EException;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// XML to Dictionary
        /// </summary>
        public static PtnParseXmlDocResp ParseXmlDoc(PtnParseXmlDocReq req)
        {
            PtnParseXmlDocResp resp = new PtnParseXmlDocResp();

            XmlDocument doc = new XmlDocument();
            // Body must be a complete XML document. A load failure is not caught in this method
            // and propagates to the caller.
            using (MemoryStream ms = new MemoryStream(req.Body))
                doc.Load(ms);
            resp.Doc = new XmlDocData();

            // edrpou
            XmlNode n = null;
            string str = null;
            // TIN must exist as an element but may be empty, which gives a null Edrpou. C_DOC,
            // C_DOC_SUB and C_DOC_VER below must each have non-empty text, or the method returns
            // ENoXmlDoc.
            n = doc.SelectSingleNode("//DECLAR/DECLARHEAD/TIN");
            if (n == null)
            {
                resp.Code = Errors.ENoXmlDoc;
                resp.Message = LibEdi.Msg.ENoXmlDoc;
                return resp;
            }
            resp.Doc.Edrpou = n.FirstChild == null ? null : n.FirstChild.Value;
            // C_DOC
            n = doc.SelectSingleNode("//DECLAR/DECLARHEAD/C_DOC");
            if (n == null || n.FirstChild == null || string.IsNullOrEmpty(n.FirstChild.Value))
            {
                resp.Code = Errors.ENoXmlDoc;
                resp.Message = LibEdi.Msg.ENoXmlDoc;
                return resp;
            }
            // CharCode is the concatenation of C_DOC, C_DOC_SUB and C_DOC_VER, with the last two
            // zero-padded to two characters when shorter. For example, C_DOC "AB1", C_DOC_SUB "5"
            // and C_DOC_VER "12" give "AB1" + "05" + "12" = "AB10512".
            resp.Doc.CharCode = n.FirstChild.Value;
            // C_DOC_SUB
            n = doc.SelectSingleNode("//DECLAR/DECLARHEAD/C_DOC_SUB");
            if (n == null || n.FirstChild == null || string.IsNullOrEmpty(n.FirstChild.Value))
            {
                resp.Code = Errors.ENoXmlDoc;
                resp.Message = LibEdi.Msg.ENoXmlDoc;
                return resp;
            }
            // PadLeft(2) changes only one-character values, so a two-character value passes
            // through either branch unchanged. Values of three or more characters are appended as
            // they are.
            if (n.FirstChild.Value.Length < 3)
                resp.Doc.CharCode += n.FirstChild.Value.PadLeft(2, '0');
            else
                resp.Doc.CharCode += n.FirstChild.Value;
            // C_DOC_VER
            n = doc.SelectSingleNode("//DECLAR/DECLARHEAD/C_DOC_VER");
            if (n == null || n.FirstChild == null || string.IsNullOrEmpty(n.FirstChild.Value))
            {
                resp.Code = Errors.ENoXmlDoc;
                resp.Message = LibEdi.Msg.ENoXmlDoc;
                return resp;
            }
            // The same rule applies to the version: a single digit such as "3" becomes "03", and
            // longer values are appended untouched.
            if (n.FirstChild.Value.Length < 2)
                resp.Doc.CharCode += n.FirstChild.Value.PadLeft(2, '0');
            else
                resp.Doc.CharCode += n.FirstChild.Value;

            // load table 0 - DECLARHEAD
            Dictionary<string, string> table0 = new Dictionary<string, string>();
            List<Dictionary<string, string>> table1 = new List<Dictionary<string, string>>();
            // Every direct child of DECLARHEAD becomes a key in table0, keyed by element name. A
            // repeated element name overwrites the earlier value.
            XmlNodeList nodesHead = doc.SelectNodes("//DECLAR/DECLARHEAD/*");
            if (nodesHead != null)
            {
                foreach (XmlNode node in nodesHead)
                {
                    str = null;
                    // An element with an attribute literally named xsi:nil, or with no child node,
                    // is stored as null. A key present with a null value therefore means an empty
                    // field rather than a missing one.
                    if (node.Attributes.GetNamedItem("xsi:nil") == null && node.FirstChild != null)
                        str = node.FirstChild.Value;
                    table0[node.Name] = str;
                }
            }
            // load table 1 - DECLARBODY
            XmlNodeList nodesBody = doc.SelectNodes("//DECLAR/DECLARBODY/*");
            // Body elements without a ROWNUM attribute join the head values in table0. Elements
            // with ROWNUM go to table1, one dictionary per row number.
            if (nodesBody != null)
            {
                foreach (XmlNode node in nodesBody)
                {
                    str = null;
                    if (node.Attributes.GetNamedItem("xsi:nil") == null && node.FirstChild != null)
                        str = node.FirstChild.Value;
                    // ROWNUM
                    XmlNode nodeAt = node.Attributes.GetNamedItem("ROWNUM");
                    if (nodeAt == null)
                        table0[node.Name] = str;
                    else
                    {
                        // A non-numeric ROWNUM makes int.Parse throw out of this method, because
                        // nothing here catches the exception.
                        int rn = int.Parse(nodeAt.Value);
                        // a row number cannot exceed the number of body elements
                        if (rn < 1 || rn > nodesBody.Count)
                        {
                            resp.Code = Errors.ENoXmlDoc;
                            resp.Message = LibEdi.Msg.ENoXmlDoc;
                            return resp;
                        }
                        // Rows are created up to rn so that index rn - 1 exists, and skipped
                        // numbers become empty dictionaries. For example, a first ROWNUM of 3 adds
                        // three rows and writes into index 2, while a later ROWNUM of 1 reuses
                        // index 0.
                        while (table1.Count < rn)
                            table1.Add(new Dictionary<string, string>());
                        table1[rn - 1][node.Name] = str;
                    }
                }
            }

            // Table 0 always has exactly one row. Table 1 is added only when at least one ROWNUM
            // element was seen, so consumers must handle its absence.
            resp.Doc.Tables = new Dictionary<int, Dictionary<string, string>[]>();
            resp.Doc.Tables.Add(0, new Dictionary<string, string>[] { table0 });
            if (table1.Count > 0)
                resp.Doc.Tables.Add(1, table1.ToArray());

            return resp;
        }

        /// <summary>
        /// Check Xml (Xsd and logical)
        /// </summary>
        public static GovCheckXmlResp GovCheckXml(GovCheckXmlReq req)
        {
            string fnName = "Gov.GovCheckXml";

            GovCheckXmlResp result = new GovCheckXmlResp();
            // Collects the script error texts and, later, the schema messages. Script errors
            // return early, so the schema phase always starts with this builder empty.
            StringBuilder errors = new StringBuilder();
            FormInfo fi;
            string charCode;
            FileStream fscs = null;
            FileStream fshm = null;


            #region ParseMsg
            // ParseBlock yields the XML to check in block.Text, and its out argument is discarded.
            ParseMsgResp block = Crypto.ParseBlock(req.Body, null, false, out _);
            if (block.Code != Errors.EOK)
            {
                result.Code = block.Code;
                result.Message = block.Message;
                return result;
            }
            // An empty payload returns the fresh response at once, without running either check
            // and without setting a code here.
            if (block.Text == null || block.Text.Length == 0)
                return result;

            // decode
            PtnParseXmlDocResp parseXmlResp = ParseXmlDoc(new PtnParseXmlDocReq() { Body = block.Text });
            // The char code comes from the XML header rather than from the request, so the
            // template used is the one the document itself names.
            if (parseXmlResp.Code != Errors.EOK)
            {
                result.Code = parseXmlResp.Code;
                result.Message = parseXmlResp.Message;
                return result;
            }
            charCode = parseXmlResp.Doc.CharCode;
            if (!_Forms.TryGetValue(charCode, out fi))
            {
                result.Code = Errors.ETmplNoFile;
                result.Message = string.Format(LibEdi.Msg.ETmplNoFile, charCode);
                return result;
            }
            #endregion

            #region Script
            // Logical validation runs the form's script over a document imported from the parsed
            // tables, using the same template delegate as MakeXmlDoc.
            if (req.NoLogicalValidation == 0)
            {
                VisualDocument doc = GovDFSImport.Import(parseXmlResp.Doc.Tables, delegate(string cCode, out string template, out string ztpFileName, out string xsdFileName, out string xfldFileName)
                {
                    template = fi.Template;
                    ztpFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".ztp");
                    xsdFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd");
                    xfldFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xfld");
                    return true;
                });
                try
                {
                    // check
                    if (doc.Script != null)
                    {
                        // Check fills InfoFormatted, WarningFormatted and ErrorFormatted. Info and
                        // warnings are copied into the response but never change its code.
                        doc.Script.Check();

                        // info
                        if (doc.Script.InfoFormatted != null && doc.Script.InfoFormatted.Count > 0)
                        {
                            result.Info = new List<GovCheckXmlError>();
                            foreach (ErorrInfo info in doc.Script.InfoFormatted)
                                result.Info.Add(new GovCheckXmlError()
                                {
                                    Message = info.errorMessage,
                                    Field = info.filedName,
                                    Line = info.line
                                });
                        }

                        // warning
                        if (doc.Script.WarningFormatted != null && doc.Script.WarningFormatted.Count > 0)
                        {
                            result.Warning = new List<GovCheckXmlError>();
                            foreach (ErorrInfo warn in doc.Script.WarningFormatted)
                                result.Warning.Add(new GovCheckXmlError()
                                {
                                    Message = warn.errorMessage,
                                    Field = warn.filedName,
                                    Line = warn.line
                                });
                        }

                        // error
                        if (doc.Script.ErrorFormatted != null && doc.Script.ErrorFormatted.Count > 0)
                        {
                            // Any script error ends the method with ELogicalValidation, so XSD
                            // validation is skipped. The message is every error text joined one
                            // per line, while the structured list also keeps the field and line.
                            result.Errors = new List<GovCheckXmlError>();
                            foreach (ErorrInfo err in doc.Script.ErrorFormatted)
                            {
                                errors.AppendLine(err.errorMessage);
                                result.Errors.Add(new GovCheckXmlError()
                                {
                                    Message = err.errorMessage,
                                    Field = err.filedName,
                                    Line = err.line
                                });
                            }

                            result.Code = Errors.ELogicalValidation;
                            result.Message = errors.ToString();
                            return result;
                        }
                    }
                }
                finally
                {
                    // The imported document is disposed on every path out of the try, including
                    // the early return on script errors.
                    if (doc != null)
                        doc.Dispose();
                }
            }
            #endregion

            #region XsdValidation
            // Schema validation reads the raw block.Text bytes, not the parsed tables, so it sees
            // the document exactly as received.
            if (req.NoXSDValidation == 0)
            {
                try
                {
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    XmlReader reader = null;

                    // catalog
                    string fnCommonTypeXsd = Path.Combine(LibEdi.Cfg.TmplDir, "common_types.xsd");
                    try
                    {
                        // Opened with FileShare.ReadWrite so that a file other processes hold open
                        // can still be read. Any open failure is reported as EException with
                        // MsgXmlDescrMissing.
                        fscs = new FileStream(fnCommonTypeXsd, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch
                    {
                        result.Code = Errors.EException;
                        result.Message = LibEdi.Msg.MsgXmlDescrMissing;
                        return result;
                    }
                    string fnSchema = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd");
                    try
                    {
                        // The form schema is found by the same upper-cased base name as the
                        // template. Failing to open it reports EException with the char code in
                        // MsgXmlShemaMissing.
                        fshm = new FileStream(fnSchema, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    }
                    catch
                    {
                        result.Code = Errors.EException;
                        result.Message = string.Format(LibEdi.Msg.MsgXmlShemaMissing, charCode);
                        return result;
                    }
                    // ReportValidationWarnings sends warnings to the handler as well, so they
                    // count toward EXSDValidation below. AllowXmlAttributes lets xml: attributes
                    // through without a declaration.
                    readerSettings.ValidationType = ValidationType.Schema;
                    readerSettings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.ReportValidationWarnings |
                        System.Xml.Schema.XmlSchemaValidationFlags.AllowXmlAttributes;
                    readerSettings.Schemas.Add("", new XmlTextReader(fscs));
                    readerSettings.Schemas.Add("", new XmlTextReader(fshm));
                    // CloseInput false leaves the MemoryStream to its using block when the reader
                    // is closed in the finally below.
                    readerSettings.CloseInput = false;

                    // The handler captures reader, which is assigned just before reading starts,
                    // so each message can be prefixed with the current node name. Messages are
                    // separated by an empty line: two problems give "A: msg1", a blank line, then
                    // "B: msg2".
                    readerSettings.ValidationEventHandler += delegate (Object sender, System.Xml.Schema.ValidationEventArgs e)
                    {
                        if (errors.Length > 0)
                            errors.AppendLine(string.Empty);
                        if (!string.IsNullOrEmpty(reader.Name))
                        {
                            errors.Append(reader.Name);
                            errors.Append(": ");
                        }
                        errors.AppendLine(e.Message);
                    };

                    try
                    {
                        using (MemoryStream ms2 = new MemoryStream(block.Text))
                        {
                            reader = System.Xml.XmlReader.Create(ms2, readerSettings);

                            // Reading to the end is what drives validation. With a handler
                            // attached, schema problems go to the handler instead of being thrown,
                            // and MoveToElement only moves back from attributes.
                            while (reader.Read())
                            {
                                reader.MoveToElement();
                            }
                        }
                        // Any handler message, warnings included, turns the result into
                        // EXSDValidation carrying the collected text.
                        if (errors.Length > 0)
                        {
                            result.Code = Errors.EXSDValidation;
                            result.Message = errors.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Malformed XML or a schema that fails to load surfaces as an exception
                        // and is reported with the same EXSDValidation code, using the exception
                        // text as the message, and is also logged.
                        result.Code = Errors.EXSDValidation;
                        result.Message = ex.Message;
                        LibEdi.EdiLogger.LogException(fnName, ex);
                    }
                    finally
                    {
                        if (reader != null)
                            reader.Close();
                    }
                }
                finally
                {
                    // The two schema file streams are released only after the reader that used
                    // them has been closed.
                    if (fscs != null)
                        fscs.Dispose();
                    if (fshm != null)
                        fshm.Dispose();
                }
            }
            #endregion

            return result;
        }

        public static PtnGetDocRkResp GetDocRk(PtnGetDocRkReq req)
        {
            string fnName = "GovMakeDoc.GetDocRk";
            // Builds one RtfDocTableDesc per table number. Each lists the form's XSD elements in
            // schema order, with description, maximum length and data type.
            PtnGetDocRkResp result = new PtnGetDocRkResp();

            FormInfo fi;
            if (!_Forms.TryGetValue(req.CharCode, out fi))
            {
                result.Code = Errors.ETmplNoFile;
                result.Message = string.Format(LibEdi.Msg.ETmplNoFile, req.CharCode);
                return result;
            }

            // Tables is created before the try, so after an exception the caller gets the tables
            // built so far together with EException.
            result.Tables = new List<RtfDocTableDesc>();

            try
            {
                // make table list
                ZTPDocument ztp = new ZTPDocument();

                #region load templates
                // The .xfld is loaded as plain XML only for attribute lookups by XPath. The .ztp
                // supplies the mapping from XSD element names to template fields.
                XmlDocument xmlDoc = new XmlDocument();
                // The template files are opened from the templates directory.
                using (FileStream xfldStream = new FileStream(Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xfld"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    xmlDoc.Load(xfldStream);

                using (FileStream ztpStream = new FileStream(Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".ztp"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    ztp.LoadDocument(ztpStream);
                #endregion

                // load document elements names
                #region Elements
                List<string> lstName;
                using (FileStream xfldStream = new FileStream(Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // DHead element names come first, then DBody names, both read from the same
                    // .xsd stream. A null result from either call counts as no names.
                    lstName = DFSXsd.GetXSDRekList(xfldStream, "DHead") ?? new List<string>();
                    lstName.AddRange(DFSXsd.GetXSDRekList(xfldStream, "DBody") ?? new List<string>());
                }
                #endregion

                RtfDocTableDesc currTabInfo = null;

                // for each xml element
                foreach (string nm in lstName)
                {
                    string nn;
                    int num;
                    // find template rekv name
                    Type nt;
                    // FindByExpRekName maps an XSD element name to the template field name nn, its
                    // table number num and its CLR type nt. The xfld lookup below runs only when
                    // it succeeds.
                    bool ok = ztp.FindByExpRekName(nm, out nn, out num, out nt);

                    // get field info from xfld
                    XmlNode nd2;
                    if (ok)
                    {
                        // Table 0 fields are searched among the sysfields first and then in table
                        // 0. Other numbers are searched only in their own table, matched by the
                        // tabnum attribute.
                        if (num == 0)
                        {
                            // sys field
                            nd2 = xmlDoc.SelectSingleNode("//class/sysfields/field[@name=\"" + nn + "\"]");
                            if (nd2 == null)
                                nd2 = xmlDoc.SelectSingleNode("//class/table[@tabnum=\"0\"]/field[@name=\"" + nn + "\"]");
                        }
                        else
                            nd2 = xmlDoc.SelectSingleNode("//class/table[@tabnum=\"" + num.ToString() + "\"]/field[@name=\"" + nn + "\"]");
                    }
                    else
                        nd2 = null;


                    // find table
                    if (currTabInfo == null || currTabInfo.Num != num)
                    {
                        // currTabInfo caches the last table, so consecutive fields of one table
                        // skip the search. A change of num first looks for an existing entry,
                        // which keeps exactly one entry per number even when tables alternate.
                        currTabInfo = null;
                        foreach (RtfDocTableDesc tab in result.Tables)
                        {
                            if (tab.Num == num)
                            {
                                currTabInfo = tab;
                                break;
                            }
                        }
                    }

                    if (currTabInfo == null)
                    {
                        // A new table is named MAIN for number 0 and TABn otherwise; for example,
                        // num 2 gives "TAB2". Its description comes from the descr attribute of
                        // the xfld table with that tabnum, when there is one.
                        XmlNode nd = xmlDoc.SelectSingleNode("//class/table[@tabnum=\"" + num.ToString() + "\"]");
                        currTabInfo = new RtfDocTableDesc()
                        {
                            Num = num,
                            Name = num == 0 ? "MAIN" : "TAB" + num.ToString(),
                            Fields = new List<RtfDocFieldDesc>()
                        };
                        if (nd != null && nd.Attributes != null)
                        {
                            XmlAttribute at = nd.Attributes["descr"];
                            if (at != null)
                                currTabInfo.Description = at.Value;
                        }

                        result.Tables.Add(currTabInfo);
                    }



                    // add field
                    RtfDocFieldDesc fieldInfo = new RtfDocFieldDesc();
                    // The field keeps the XSD element name, not the template name nn, so callers
                    // see the names used in the XML.
                    fieldInfo.Name = nm;
                    if (nd2 != null)
                    {
                        XmlAttribute at = nd2.Attributes["descr"];
                        if (at != null)
                            fieldInfo.Description = at.Value;

                        at = nd2.Attributes["len"];
                        int fLength;
                        // The len attribute sets MaxLength only when it parses as an integer;
                        // otherwise MaxLength keeps its default.
                        if (at != null && !string.IsNullOrEmpty(at.Value) && int.TryParse(at.Value, out fLength))
                            fieldInfo.MaxLength = fLength;
                    }

                    // Only float (Single) and DateTime CLR types get their own data types. Every
                    // other type, including a null nt, which gives TypeCode.Empty, is reported as
                    // Text.
                    switch (Type.GetTypeCode(nt))
                    {
                        case TypeCode.Single:
                            fieldInfo.DataType = RtfDocFieldType.Float;
                            break;
                        case TypeCode.DateTime:
                            fieldInfo.DataType = RtfDocFieldType.DateTime;
                            break;
                        default:
                            fieldInfo.DataType = RtfDocFieldType.Text;
                            break;
                    }

                    currTabInfo.Fields.Add(fieldInfo);
                }
            }
            catch (Exception ex)
            {
                LibEdi.EdiLogger.LogException(fnName, ex);
                result.Code = Errors.EException;
                result.Message = ex.Message;
            }

            return result;
        }

        public static PtnPrintResp Print(string charCode, PtnPrintReq req, byte[] dataXml, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, List<DocStatusImageKind> statusImageArr)
        {
            // The charCode argument, not the code inside the XML, selects the template. The
            // document is rebuilt from the parsed XML and printed with signer data and status
            // stamps.
            PtnPrintResp result = new PtnPrintResp();

            FormInfo fi;
            if (!_Forms.TryGetValue(charCode, out fi))
            {
                result.Code = Errors.ETmplNoFile;
                result.Message = string.Format(LibEdi.Msg.ETmplNoFile, charCode);
                return result;
            }

            // decode xml
            PtnParseXmlDocResp parseResp = ParseXmlDoc(new PtnParseXmlDocReq() { Body = dataXml });
            // Parse failures such as a missing DECLARHEAD field are returned as they are, before
            // any document is built.
            if (parseResp.Code != Errors.EOK)
            {
                result.Code = parseResp.Code;
                result.Message = parseResp.Message;
                return result;
            }

            #region load doc
            VisualDocument doc =  GovDFSImport.Import(parseResp.Doc.Tables, delegate(string cCode, out string template, out string ztpFileName, out string xsdFileName, out string xfldFileName)
            {
                template = fi.Template;
                ztpFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".ztp");
                xsdFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd");
                xfldFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xfld");
                return true;
            });
            #endregion

            // to pdf
            result.Pdf = GovMakeDoc.MakePdf(doc, signers, signImages, fillSignersInfo, statusImageArr);

            // Disposed only after MakePdf has rendered it through its view, which MakePdf has
            // already disposed.
            doc.Dispose();

            return result;
        }

        /// <summary>
        /// delivery note
        /// </summary>
        public static PtnPrintAttResp PrintAtt(string charCode, PtnPrintAttReq req, byte[] dataXml, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, List<DocStatusImageKind> statusImageArr)
        {
            // Same lookup, parse and import as Print, with the PDF returned in a PtnPrintAttResp.
            PtnPrintAttResp result = new PtnPrintAttResp();

            FormInfo fi;
            if (!_Forms.TryGetValue(charCode, out fi))
            {
                result.Code = Errors.ETmplNoFile;
                result.Message = string.Format(LibEdi.Msg.ETmplNoFile, charCode);
                return result;
            }

            // decode xml
            PtnParseXmlDocResp parseResp = ParseXmlDoc(new PtnParseXmlDocReq() { Body = dataXml });
            if (parseResp.Code != Errors.EOK)
            {
                result.Code = parseResp.Code;
                result.Message = parseResp.Message;
                return result;
            }

            #region load doc
            VisualDocument doc = GovDFSImport.Import(parseResp.Doc.Tables, delegate(string cCode, out string template, out string ztpFileName, out string xsdFileName, out string xfldFileName)
            {
                template = fi.Template;
                ztpFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".ztp");
                xsdFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd");
                xfldFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xfld");
                return true;
            });
            #endregion

            // to pdf
            result.Pdf = GovMakeDoc.MakePdf(doc, signers, signImages, fillSignersInfo, statusImageArr);

            doc.Dispose();

            return result;
        }

        public static GovDrawResponse Draw(string charCode, byte[] dataXml, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, List<DocStatusImageKind> statusImageArr)
        {
            // Same lookup, parse and import as Print, but the result is one bitmap per page from
            // MakeImage, rendered at 0.2 zoom.
            GovDrawResponse result = new GovDrawResponse();

            FormInfo fi;
            if (!_Forms.TryGetValue(charCode, out fi))
            {
                result.Code = Errors.ETmplNoFile;
                result.Message = string.Format(LibEdi.Msg.ETmplNoFile, charCode);
                return result;
            }

            // decode xml
            PtnParseXmlDocResp parseResp = ParseXmlDoc(new PtnParseXmlDocReq() { Body = dataXml });
            if (parseResp.Code != Errors.EOK)
            {
                result.Code = parseResp.Code;
                result.Message = parseResp.Message;
                return result;
            }

            #region load doc
            VisualDocument doc = GovDFSImport.Import(parseResp.Doc.Tables, delegate(string cCode, out string template, out string ztpFileName, out string xsdFileName, out string xfldFileName)
            {
                template = fi.Template;
                ztpFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".ztp");
                xsdFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xsd");
                xfldFileName = Path.Combine(LibEdi.Cfg.TmplDir, fi.FileName + ".xfld");
                return true;
            });
            #endregion

            // to images
            result.Images = GovMakeDoc.MakeImage(doc, signers, signImages, fillSignersInfo, statusImageArr);

            // The bitmaps in Images are handed to the caller, who owns them from here on.
            return result;
        }

        /// <summary>
        /// loading system field description
        /// </summary>
        private static void InitSysInfo()
        {
            // sys.xfld is optional. When it is absent, SysTableInfo keeps whatever value it
            // already had.
            string fnName = "GovMakeDoc.InitSysInfo";
            try
            {
                string xfldFileName = Path.Combine(LibEdi.Cfg.TmplDir, "sys.xfld");
                if (!File.Exists(xfldFileName))
                    return;
                using (FileStream s = new FileStream(xfldFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // This file is itself the system description, so no system table is passed in,
                    // and only its first table is kept.
                    DocumentXInfo xInfo = new DocumentXInfo(s, null);
                    if (xInfo.Tables != null && xInfo.Tables.Count > 0)
                        SysTableInfo = xInfo.Tables[0];
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so Init carries on building templates with
                // the current SysTableInfo.
                LibEdi.EdiLogger.LogException(fnName, ex);
            }
        }

        /// <summary>
        /// loading template
        /// </summary>
        private static VisualDocument LoadTemplate(string charCode, string fileName)
        {
            string fnName = "Gov.LoadTemplate";
            // Multiplier given to Num fields that are marked as multiply but carry no
            // MultiplyValue of their own.
            int UmDigit = 1;
            string tgrFile = Path.Combine(LibEdi.Cfg.TmplDir, fileName) + ".tgr";
            string xfldFile = Path.Combine(LibEdi.Cfg.TmplDir, fileName) + ".xfld";
            string basFile = Path.Combine(LibEdi.Cfg.TmplDir, fileName) + ".bas";

            // The .tgr layout and the .xfld field list are required, while the .bas script is
            // optional.
            if (!File.Exists(tgrFile) || !File.Exists(xfldFile))
                return null;

            VisualDocument visualDoc;

            try
            {
                visualDoc = new VisualDocument(true);

                // basic
                ClassInfo cInfo = new ClassInfo(true);
                // The .bas file is stored packed. It is unpacked with ZipPacker, decoded as
                // windows-1251 text, and attached to the class as its basic event.
                if (File.Exists(basFile))
                {
                    byte[] src = File.ReadAllBytes(basFile);
                    src = ZipPacker.UnpackEx(src);

                    string s = System.Text.Encoding.GetEncoding("windows-1251").GetString(src);
                    SetterClassInfo.AddEvent(cInfo, "basic", s);
                }

                // tigr
                IgrDoc igr;
                // The .tgr stream is read into an IgrDoc and converted into the ReportShema set as
                // the document's report. Later steps in this method edit reportShema directly.
                using (FileStream fs = new FileStream(tgrFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    igr = IgrDoc.ReadStream(fs);
                ReportShema reportShema = ReportConvertor.FromTigr(igr);
                // report
                SetterVisualDocument.SetParam(visualDoc, "report", reportShema);

                // xfld
                DocumentXInfo xInfo2;
                using (FileStream s2 = new FileStream(xfldFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                        // Passing the system table loaded by InitSysInfo here is why Init loads
                        // sys.xfld before any template.
                        xInfo2 = new DocumentXInfo(s2, GovMakeDoc.SysTableInfo);
                }
                // Fields of the MAIN table become properties of the class itself. Every other
                // table becomes one array property, and its fields become that property's
                // children.
                foreach (TableInfo tab in xInfo2.Tables)
                {
                    PropertyInfo tableProp = null;
                    if (tab.TableName != "MAIN")
                    {
                        // The table property's class follows its first field's class. A table with
                        // no fields throws here, which fails the whole template and makes this
                        // method return null.
                        if (tab.Fields[0] is FieldXInfo)
                            tableProp = new PropertyXInfo();
                        else
                            tableProp = new PropertyInfo();

                        // name
                        SetterPropertyInfo.SetParam(tableProp, "name", tab.TableName);
                        // type
                        SetterPropertyInfo.SetParam(tableProp, "type", TypeProperty.Arr);
                        // editable
                        SetterPropertyInfo.SetParam(tableProp, "editable", EEditableValue.Protected);

                        // add to parent class
                        SetterClassInfo.AddPropertyInfo(cInfo, tableProp);
                    }

                    foreach (FieldInfo field in tab.Fields)
                    {
                        #region Dictionary
                        PropertyInfo pInfo;
                        TypeProperty pType;
                        // Each property's class matches its field's class: FieldXInfo fields get
                        // PropertyXInfo, and all others get plain PropertyInfo.
                        if (field is FieldXInfo)    
                            pInfo = new PropertyXInfo();
                        else
                            pInfo = new PropertyInfo();

                        // Only INPUT and SELECT fields with a dictionary become Dic properties,
                        // and their DicType keeps the underlying value type. A dictionary on any
                        // other input type has no effect on typing.
                        if (field.Dictionary != "")
                        {
                            if (field.InputType == "INPUT" || field.InputType == "SELECT")
                            {
                                pInfo.DicType = GetTypeProperty(field.FieldType, field.WithTime);
                                pType = TypeProperty.Dic;
                                SetterPropertyInfo.SetParam(pInfo, "dictionary", field.Dictionary);
                                pInfo.NeedCheckSprVal = field.NeedCheckSprVal;
                            }
                            else
                                pType = GetTypeProperty(field.FieldType, field.WithTime);
                        }
                        else
                            pType = GetTypeProperty(field.FieldType, field.WithTime);
                        #endregion

                        SetterPropertyInfo.SetParam(pInfo, "name", field.FieldName);
                        pInfo.Description = field.FieldLabel;
                        SetterPropertyInfo.SetParam(pInfo, "type", pType);
                        SetterPropertyInfo.SetParam(pInfo, "editable", field.IsEditable);
                        SetterPropertyInfo.SetParam(pInfo, "ismultiply", field.IsMultiply);
                        // Multiply applies only to Num properties. For example, a FLOAT field with
                        // IsMultiply and no MultiplyValue gets 1 from UmDigit.
                        if (pType == TypeProperty.Num && field.IsMultiply)
                        {
                            if (field.MultiplyValue.HasValue)
                                pInfo.MultiplyValue = field.MultiplyValue.Value;
                            else
                                pInfo.MultiplyValue = UmDigit;
                        }

                        pInfo.Note = field.Note;
                        pInfo.Category = field.Category;
                        pInfo.CheckItems = field.CheckItems;
                        pInfo.CheckType = field.CheckType;
                        pInfo.CheckVal = field.CheckVal;
                        pInfo.ConsType = field.ConsType;
                        pInfo.CustomDateFormat = field.CustomDateFormat;
                        pInfo.Default = field.DefValue;
                        pInfo.DicFieldName = field.DicFieldName;
                        pInfo.DicFilter = field.DicFilter;
                        pInfo.Digits = field.Digits;
                        pInfo.Evaluation = field.Evaluation;
                        pInfo.GroupIdx = field.GroupIdx;
                        pInfo.MemoNum = field.MemoNum;
                        pInfo.NullFormatVal = field.EmptyValue;
                        pInfo.Required = field.Required;
                        pInfo.Skip = field.Skip;
                        pInfo.Verify = field.Verify;
                        pInfo.XsdFieldName = field.XsdFieldName;
                        pInfo.IsCheckBoxType = field.IsCheckBoxType;
                        pInfo.IsAutoIncType = field.IsAutoIncType;
                        pInfo.AutoIncFrmt = field.AutoIncFrmt;
                        pInfo.AutoIncStart = field.AutoIncStart;
                        pInfo.SplitReverse = field.SplitReverse;
                        pInfo.ChkPrint = field.ChkPrint;
                        pInfo.ZeroNotNull = field.ZeroNotNull;
                        // A positive high-precision count is also written to the first report cell
                        // whose trimmed name equals the field name exactly. isSetted stops both
                        // loops after that cell.
                        if (field.HightPrecisionDigitVal > 0)
                        {
                            pInfo.HightPrecisionDigitVal = field.HightPrecisionDigitVal;
                            bool isSetted = false;
                            for (int i = 0; i < reportShema.Rows.Count; i++)
                            {
                                if (isSetted) break;
                                ReportRow row = reportShema.Rows[i];

                                for (int j = 0; j < row.Cells.Count; j++)
                                {
                                    if (row.Cells[j] is ReportDBCell)
                                    {
                                        ReportDBCell cell = row.Cells[j] as ReportDBCell;
                                        string fName = cell.FieldName.Trim();
                                        if (field.FieldName == fName)
                                        {
                                            cell.HightPrecisionDigitVal = field.HightPrecisionDigitVal;
                                            isSetted = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        pInfo.DateMinYear = field.DateMinYear;
                        pInfo.DateMaxYear = field.DateMaxYear;
                        pInfo.RegExp = field.RegExp;
                        pInfo.RegExpMsg = field.RegExpMsg;
                        pInfo.IsDicMultiSelect = field.IsDicMultiSelect;
                        pInfo.Calendar = field.Calendar;
                        // MEMO fields are flagged as memo and get MaxLength 0. Every other input
                        // type keeps the length from the xfld.
                        if (field.InputType == "MEMO")
                        {
                            SetterPropertyInfo.SetParam(pInfo, "ismemo", true);
                            pInfo.MaxLength = 0;
                        }
                        else
                            pInfo.MaxLength = field.MaxLength;

                        // Runs after Digits is copied above, so report cells get the field's digit
                        // count.
                        SetReportDigitIfNeeded(pInfo, reportShema);
                        // Inside a detail table, a field named exactly like the table supplies the
                        // table's description instead of becoming a column.
                        if (tab.TableName == "MAIN")
                            SetterClassInfo.AddPropertyInfo(cInfo, pInfo);
                        else
                        {
                            if (tab.TableName == field.FieldName)
                                SetterPropertyInfo.SetParam(tableProp, "description", field.FieldLabel);
                            else
                                SetterPropertyInfo.AddPropertyInfo(tableProp, pInfo);
                        }
                    }
                }
                // class
                SetterVisualDocument.SetParam(visualDoc, "class", cInfo);
                // checkitems
                if (xInfo2 != null)
                    SetterVisualDocument.SetParam(visualDoc, "checkitems", xInfo2.CheckItems);

                // print form
                visualDoc.Report.PageRowsCount = 1;

                // Receives the upper-cased xsdname from Init, so the codes PatchDoc compares
                // against are upper-case.
                PatchDoc(charCode, reportShema);

                // CreateReportView reads um_digit back with Convert.ToInt32 as the view's UmDigit,
                // so the value must stay numeric.
                visualDoc.SetAttribute("um_digit", "2");
            }
            catch (Exception ex)
            {
                // The file name is logged with the error, and Init leaves out any template that
                // returns null.
                LibEdi.EdiLogger.LogException(fnName + "(" + fileName + ")", ex);
                return null;
            }

            return visualDoc;
        }

        /// <summary>
        /// Определить тип параметра
        /// </summary>
        private static TypeProperty GetTypeProperty(string field_type, bool dateWithTime)
        {
            TypeProperty pType = TypeProperty.Str;
            // Matching is case-insensitive through ToUpper, and a null field_type throws. DATE
            // becomes Date or DateTime depending on dateWithTime. LONG, SHORT, INT, CHECKBOX and
            // AUTOINC map to IntNum, FLOAT maps to Num, and anything unrecognised falls back to
            // Str.
            switch (field_type.ToUpper())
            {
                case "DATE":
                    if (dateWithTime)
                        pType = TypeProperty.DateTime;
                    else
                        pType = TypeProperty.Date;
                    break;
                case "LONG":
                case "SHORT":
                case "INT":
                    pType = TypeProperty.IntNum;
                    break;
                case "FLOAT":
                    pType = TypeProperty.Num;
                    break;
                case "TEXT":
                case "STRING":
                    pType = TypeProperty.Str;
                    break;
                case "CHECKBOX":
                    pType = TypeProperty.IntNum;
                    break;
                case "AUTOINC":
                    pType = TypeProperty.IntNum;
                    break;
                case "MEMO":
                    pType = TypeProperty.Str;
                    break;
                case "DATETIME":
                    pType = TypeProperty.DateTime;
                    break;
                default:
                    pType = TypeProperty.Str;
                    break;
            }
            return pType;
        }

        private static void SetReportDigitIfNeeded(PropertyInfo pInfo, ReportShema rep)
        {
            // A null Digits value or -1 leaves the report untouched.
            if (!pInfo.Digits.HasValue || pInfo.Digits.GetValueOrDefault() == -1)
                return;

            for (int i = 0; i < rep.Rows.Count; i++)
            {
                ReportRow row = rep.Rows[i];
                for (int j = 0; j < row.Cells.Count; j++)
                {
                    if (row.Cells[j] is ReportDBCell)
                    {
                        ReportDBCell cell = row.Cells[j] as ReportDBCell;
                        // Names are compared trimmed and case-insensitively. The break leaves only
                        // the cell loop, so the first matching cell in each row gets the value.
                        if (string.Compare(cell.FieldName.Trim(), pInfo.Name, true) == 0)
                        {
                            sbyte val = (sbyte)pInfo.Digits.Value;
                            // Digits are capped at 15: 18 becomes 15, while 4 stays 4.
                            if (val > 15)
                                val = 15;
                            cell.Digits = val;
                            break;
                        }
                    }
                }
            }
        }

        private static void PatchDoc(string charCode, ReportShema rep)
        {
            // F 0201003 0201004 0201005 0201006 В графі 1/16/ До сплати (грн.) 12 знаків після коми.
            // F 0201003
            // F 0201004
            // F 0201005
            // F 0201006
            // F 0201007
            if ((charCode == "J1201003") || (charCode == "J1201004") ||
                (charCode == "J1201005") || (charCode == "J1201006") ||
                (charCode == "J1201007"))
            {
                // Only the first TAB1_A16 cell in row order is changed. The flag ends the row loop
                // right after the inner break.
                bool isSetted = false;
                for (int i = 0; i < rep.Rows.Count; i++)
                {
                    if (isSetted) break;
                    ReportRow row = rep.Rows[i];

                    for (int j = 0; j < row.Cells.Count; j++)
                    {
                        if (row.Cells[j] is ReportDBCell)
                        {
                            ReportDBCell cell = row.Cells[j] as ReportDBCell;
                            if (string.Compare(cell.FieldName.Trim(), "TAB1_A16", true) == 0)
                            {
                                cell.HightPrecisionDigitVal = 12;
                                isSetted = true;
                                break;
                            }
                        }
                    }
                }
            }

            // F 0201204 0201205 0201206 0201207 В графах 1/6/ і 1/7/ 12 знаків після коми.
            // F 0201204
            // F 0201205
            // F 0201206
            // F 0201207
            if ((charCode == "J1201204") || (charCode == "J1201205") ||
                (charCode == "J1201206") || (charCode == "J1201207"))
            {
                bool isSetted = false;
                for (int i = 0; i < rep.Rows.Count; i++)
                {
                    if (isSetted) break;
                    ReportRow row = rep.Rows[i];

                    for (int j = 0; j < row.Cells.Count; j++)
                    {
                        if (row.Cells[j] is ReportDBCell)
                        {
                            ReportDBCell cell = row.Cells[j] as ReportDBCell;
                            // The inner loop keeps going after a match, so every TAB1_A6 or
                            // TAB1_A7 cell in the first row that holds one is set. Rows after that
                            // row are not scanned.
                            if (string.Compare(cell.FieldName.Trim(), "TAB1_A6", true) == 0
                                || string.Compare(cell.FieldName.Trim(), "TAB1_A7", true) == 0)
                            {
                                cell.HightPrecisionDigitVal = 12;
                                isSetted = true;
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// class for storage key for the PropertyInfo
        /// </summary>
        private class PropertyInfoKey : PropertyInfo
        {
            public void SetName(string val)
            {
                // Writes the inherited prName field directly, instead of going through the
                // SetterPropertyInfo calls used in LoadTemplate.
                this.prName = val;
            }
        }

        private class PropertyInfoComparer : IComparer<PropertyInfo>
        {
            public int Compare(PropertyInfo x, PropertyInfo y)
            {
                // Orders by Name ignoring case, and a null argument throws when its Name is read.
                return string.Compare(x.Name, y.Name, true);
            }
        }




        #region Печать (pdf, images)

        /// <summary>
        /// Pdf конвертация
        /// </summary>
        public static byte[] MakePdf(VisualDocument visualDoc, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, List<DocStatusImageKind> statusImageArr)
        {
            byte[] result = null;

            ViewVisualDocument viewVisualDoc = CreateReportView(visualDoc, signers, signImages, fillSignersInfo, statusImageArr);

            try
            {
                // Requests pages 0 through 8999 from the view in a single PDF export.
                result = viewVisualDoc.PrintPagesToPDF(0, 8999);
            }
            finally
            {
                // The view and its sign images are released even when export throws. The
                // VisualDocument passed in stays with the caller.
                DisposeReportView(viewVisualDoc);
            }

            return result;
        }

        /// <summary>
        /// Конвертация документа в набор графических образов
        /// </summary>
        public static Bitmap[] MakeImage(VisualDocument visualDoc, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, List<DocStatusImageKind> statusImageArr)
        {
            Bitmap[] result = null;
            ViewVisualDocument viewVisualDoc = CreateReportView(visualDoc, signers, signImages, fillSignersInfo, statusImageArr);
            // The zoom is set before any page is exported, so every bitmap is produced at the same
            // 0.2 scale.
            viewVisualDoc.SetNewZoom(0.2M);

            try
            {
                // One bitmap per page. ExportPageImage takes 1-based page numbers and receives the
                // 1x1 placeholder by ref to hold the page image.
                result = new Bitmap[viewVisualDoc.Report.AllPageCount];
                for (int i = 0; i < viewVisualDoc.Report.AllPageCount; i++)
                {
                    Bitmap bmp = new Bitmap(1, 1);
                    viewVisualDoc.ExportPageImage(i + 1, ref bmp);
                    result[i] = bmp;
                }
            }
            finally
            {
                // The view is disposed, but the bitmaps are returned for the caller to dispose.
                DisposeReportView(viewVisualDoc);
            }

            return result;
        }

        /// <summary>
        /// Создать описатель документа для печати
        /// </summary>
        private static ViewVisualDocument CreateReportView(VisualDocument visualDoc, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, List<DocStatusImageKind> statusImageArr)
        {
            ViewVisualDocument vvd = new ViewVisualDocument();

            // fill signers
            if (fillSignersInfo && signers != null && signers.Count > 0)
                FillSigners(visualDoc, signers);
            // Signer text is filled in before the document is attached, so the view is built from
            // the updated SIGNERINFO value.
            vvd.VisualDocument = visualDoc;
            // LoadTemplate sets um_digit to "2", so this is 2 for documents built from registered
            // templates.
            vvd.UmDigit = Convert.ToInt32(visualDoc.GetAttribute("um_digit"));

            // Sign images are printed only when both signers and images are supplied. Otherwise
            // PrintSignImages is switched off below.
            if (signers != null && signers.Count > 0 && signImages != null && signImages.Count > 0)
            {
                vvd.Report.PrintSignImages = true;
                // An existing image map is cleared so that images from an earlier render are not
                // reused.
                if (vvd.Report.SignerImages == null)
                    vvd.Report.SignerImages = new Dictionary<StampKind, List<Image>>();
                else
                    vvd.Report.SignerImages.Clear();

                foreach (PtnSignImage si in signImages)
                {
                    if (si.Body == null || si.Body.Length == 0)
                        continue;
                    List<Image> images;
                    StampKind stmpKind;
                    // SignState values 0 to 3 map to the four visa stamps. Any other value files
                    // the image under StampKind.None.
                    switch (si.SignState)
                    {
                        case 0:
                            stmpKind = StampKind.visaSuplier;
                            break;
                        case 1:
                            stmpKind = StampKind.visaAccountant;
                            break;
                        case 2:
                            stmpKind = StampKind.visaBuyer;
                            break;
                        case 3:
                            stmpKind = StampKind.visaControler;
                            break;
                        default:
                            stmpKind = StampKind.None;
                            break;
                    }
                    if (!vvd.Report.SignerImages.TryGetValue(stmpKind, out images))
                        images = null;

                    // Each image goes at most once, to the first signer with certificate info that
                    // matches, and is dropped when none matches. Without Drfo, SignState must
                    // equal the certificate Type; with Drfo, it must equal the certificate's DRFO
                    // or EDRPOU.
                    foreach (SignIfoItem si2 in signers)
                    {
                        if (!si2.CertInfo.HasValue)
                            continue;

                        if (string.IsNullOrEmpty(si.Drfo))
                        {
                            if (si.SignState == si2.CertInfo.Value.Type)
                            {
                                if (images == null)
                                {
                                    images = new List<Image>();
                                    // The list is created and registered on first use, so stamp
                                    // kinds with no matching signer get no entry.
                                    vvd.Report.SignerImages.Add(stmpKind, images);
                                }
                                // Image.FromStream needs its stream for the image's lifetime, so
                                // the stream is left open together with the image.
                                images.Add(Image.FromStream(new MemoryStream(si.Body)));

                                break;
                            }
                        }
                        else
                        {
                            if ((si.Drfo == si2.CertInfo.Value.DRFO) || (si.Drfo == si2.CertInfo.Value.EDRPOU))
                            {
                                if (images == null)
                                {
                                    images = new List<Image>();
                                    vvd.Report.SignerImages.Add(stmpKind, images);
                                }
                                images.Add(Image.FromStream(new MemoryStream(si.Body)));
                                break;
                            }
                        }
                    }
                }
            }
            else
                vvd.Report.PrintSignImages = false;

            List<Bitmap> lstBmp = new List<Bitmap>();
            if (statusImageArr != null && statusImageArr.Count > 0)
            {
                // Status kinds map to fixed bitmaps from LibEdi.Images in list order. Kinds not
                // handled by the switch add nothing.
                foreach (DocStatusImageKind kind in statusImageArr)
                {
                    switch (kind)
                    {
                        case DocStatusImageKind.ERANReg:
                            lstBmp.Add(LibEdi.Images.imageAccepted3);
                            break;
                        case DocStatusImageKind.GovReturned:
                            lstBmp.Add(LibEdi.Images.imgNotAccepte2);
                            break;
                        case DocStatusImageKind.GovAccepted:
                            lstBmp.Add(LibEdi.Images.imgAccepted2);
                            break;
                        case DocStatusImageKind.PtnDelivered:
                            lstBmp.Add(LibEdi.Images.imgPartnDelivered2);
                            break;
                        case DocStatusImageKind.PtnAccepted:
                            lstBmp.Add(LibEdi.Images.imgPartnImported2);
                            break;
                        case DocStatusImageKind.PtnReturned:
                            lstBmp.Add(LibEdi.Images.imgPartnReturned2);
                            break;
                        case DocStatusImageKind.Blocked:
                            lstBmp.Add(LibEdi.Images.blocked);
                            break;
                        case DocStatusImageKind.Canceled:
                            lstBmp.Add(LibEdi.Images.imgDocCanceled);
                            break;
                    }
                }
            }
            Bitmap resBmp = null;
            if (lstBmp != null && lstBmp.Count > 0)
            {
                // The stamps are stacked into one bitmap set to 250 dpi. With no stamps, resBmp
                // and therefore StatusStamp stay null.
                resBmp = MergeImages(lstBmp);
                resBmp.SetResolution(250, 250);
            }

            // PrintImageStamp is switched on in every case, and the stamp is either the merged
            // bitmap or null.
            vvd.Report.PrintImageStamp = true;
            vvd.Report.StatusStamp = resBmp;

            vvd.DBCellBrush = Color.White;

            // ViewReport runs last, after every print option has been set.
            vvd.ViewReport(true);

            return vvd;
        }

        /// <summary>
        /// Освободить все ресурсы после печати
        /// </summary>
        private static void DisposeReportView(ViewVisualDocument viewVisualDoc)
        {
            if (viewVisualDoc == null)
                return;

            try
            {
                // Disposes the sign images created in CreateReportView before the view itself.
                if (viewVisualDoc.Report.SignerImages != null)
                {
                    foreach (KeyValuePair<StampKind, List<Image>> kvp in viewVisualDoc.Report.SignerImages)
                    {
                        if (kvp.Value != null)
                        {
                            foreach (Image img in kvp.Value)
                                img.Dispose();
                        }
                    }
                }
                // Errors while releasing the images are swallowed so the view is always disposed
                // afterwards.
                viewVisualDoc.Report.SignerImages = null;
            }
            catch { }

            viewVisualDoc.Dispose();
        }

        #endregion Печать

        #region Подписанты
        /// <summary>
        /// Сформировать и добавить инфо о подписантах в документ
        /// </summary>
        private static void FillSigners(VisualDocument visualDoc, List<SignIfoItem> signers)
        {
            // Does nothing when the document has no SIGNERINFO property or when it already holds
            // text.
            PropertyInfo pInfo = visualDoc.GetPropertyInfo("SIGNERINFO");
            if (pInfo != null)
            {
                string txtSigners = visualDoc.GetStringValue(pInfo);
                // если подписанты уже есть не формируем
                if (!string.IsNullOrEmpty(txtSigners))
                    return;

                List<string> lstControler = new List<string>();

                string s = PdfCnv.PdfCnv.GetSignersText(signers);
                // Text of 20 characters or fewer is ignored; for example, a 15-character result
                // leaves SIGNERINFO empty and no cell is marked.
                if (s != null && s.Length > 20)
                {
                    // Script execution is switched off while the value is set, and the previous
                    // flag is restored even if SetValue throws.
                    bool oldScript = visualDoc.Script.isScriptAllow;
                    try
                    {
                        visualDoc.Script.isScriptAllow = false;
                        visualDoc.SetValue(pInfo, s);
                    }
                    finally
                    {
                        visualDoc.Script.isScriptAllow = oldScript;
                    }

                    // signature
                    bool done = false;
                    // Only the first report cell bound exactly to SIGNERINFO is marked as printed.
                    // The done flag ends the row loop right after it.
                    foreach (ReportRow row in visualDoc.Report.RowList)
                    {
                        if (done)
                            break;
                        foreach (ReportCell cell in row.Cells)
                        {
                            if (cell is ReportDBCell)
                            {
                                ReportDBCell dbCell = cell as ReportDBCell;
                                if (dbCell.FieldName == "SIGNERINFO")
                                {
                                    dbCell.isPrinted = true;
                                    done = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion Подписанты

        #region Утилиты (imageMerge)

        private static Bitmap MergeImages(List<Bitmap> lstImages)
        {
            // The width is that of the widest input and the height is the sum of all heights, with
            // images drawn top to bottom at x 0. For example, 300x100 and 200x80 give 300x180,
            // with the second image at y 100. The only caller passes a non-empty list.
            int width = 0;
            int height = 0;

            foreach (Bitmap image in lstImages)
            {
                width = Math.Max(width, image.Width);
                height += image.Height;
            }


            // Any area a narrower image leaves uncovered keeps the new bitmap's initial
            // transparent pixels.
            Bitmap resultBmp = new Bitmap(width, height);

            using (Graphics resultGraphics = Graphics.FromImage(resultBmp))
            {
                int currPos = 0;

                foreach (Bitmap finfo in lstImages)
                {
                    resultGraphics.DrawImage(finfo, 0, currPos);
                    currPos += finfo.Height;
                }
            }

            return resultBmp;
        }



        #endregion Утилиты (imageMerge)

    }
}
