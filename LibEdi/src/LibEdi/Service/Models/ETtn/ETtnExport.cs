/*
 * Turns request tables into a DECLAR XML document and moves it on by one signing stage per call.
 * Export picks the path: an empty body gets a new document from InitialExport. Otherwise
 * GetCurrentStage reads the STATE of the outermost SIGN_ENVELOPE, and AdditionalExport wraps the
 * existing content in a new envelope with the next state, then appends that party's DECLARBODY and
 * DECLAREXT. Request tables are keyed by number: 0 holds the header (only its first row is read),
 * 1 the cargo rows, 2 the extensions and 3 the acts, each row being a name-to-string dictionary.
 * The Get* helpers turn those strings into dates, decimals or null, and the Write* helpers each
 * emit one element.
 */
using Edi.Models;
using LibEdi.Service.Models.Xchg;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace LibEdi.Service.Models.ETtn
{
    /// <summary>
    /// Экспорт документов ттн
    /// </summary>
    public class ETtnExport
    {
        /// <summary>
        /// Экспорт
        /// </summary>
        public ETtnMakeXmlDocResp Export(ETtnMakeXmlDocReq req)
        {
            var resp = new ETtnMakeXmlDocResp();

            // A null or empty body means no document exists yet, so a new one is built from the
            // tables alone; any other body is treated as an XML document to extend.
            if (req.Body is null || !req.Body.Any())
                return InitialExport(req);

            ETtnRouteKind stage;
            try
            {
                // Only XmlException is caught here, so a body that is not well-formed XML comes
                // back with Errors.EException and the parser's message appended to
                // Msg.MsgTtnParsingErr, without Body being set.
                stage = GetCurrentStage(req.Body);
            }
            catch (XmlException e)
            {
                resp.Code = Errors.EException;
                resp.Message = Msg.MsgTtnParsingErr + e.Message;

                return resp;
            }
            // Unknown covers a document already in TRANSPORTER_SIGNED_UNLOADED and any
            // unrecognised or missing STATE; such bodies are passed back unchanged as the response
            // body.
            if (stage == ETtnRouteKind.Unknown)
                resp.Body = req.Body;
            else
                resp = AdditionalExport(stage, req);

            return resp;
        }





        /// <summary>
        /// Maps the STATE of the outermost /DECLAR/SIGN_ENVELOPE to the stage whose data is added
        /// next: ORIGINATOR_SIGNED gives InLoad, TRANSPORTER_SIGNED_LOADED gives InReseiver and
        /// RECIPIENT_SIGNED gives InUnload. Load throws XmlException for malformed input, which
        /// Export catches.
        /// </summary>
        private ETtnRouteKind GetCurrentStage(byte[] body)
        {
            var doc = new XmlDocument();
            using (var ms = new MemoryStream(body))
                doc.Load(ms);
            var signNode = doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE");

            // A DECLAR with no envelope at that path is treated like a freshly originated one, so
            // AdditionalExport will wrap its children in a TRANSPORTER_SIGNED_LOADED envelope.
            if (signNode == null)
                return ETtnRouteKind.InLoad;


            // ToUpper makes lower-case states match too. A missing attribute yields null and falls
            // to the default branch, as does the final TRANSPORTER_SIGNED_UNLOADED state, which
            // ends the chain.
            switch (signNode.Attributes?.GetNamedItem("STATE")?.Value?.ToUpper())
            {
                case "TRANSPORTER_SIGNED_UNLOADED":
                    return ETtnRouteKind.Unknown;
                case "RECIPIENT_SIGNED":
                    return ETtnRouteKind.InUnload;
                case "TRANSPORTER_SIGNED_LOADED":
                    return ETtnRouteKind.InReseiver;
                case "ORIGINATOR_SIGNED":
                    return ETtnRouteKind.InLoad;
                default:
                    return ETtnRouteKind.Unknown;
            }
        }






        /// <summary>
        /// Первоначальное заполнение ТТН
        /// </summary>
        private ETtnMakeXmlDocResp InitialExport(ETtnMakeXmlDocReq req)
        {
            var resp = new ETtnMakeXmlDocResp();

            using (var ms = new MemoryStream())
            {
                // Encoding.UTF8 makes the writer produce UTF-8, and the output is indented by four
                // spaces ((char)32 is a space).
                using (var wr = new XmlTextWriter(ms, Encoding.UTF8))
                {
                    wr.Formatting = Formatting.Indented;
                    wr.Indentation = 4;
                    wr.IndentChar = (char)32;
                    // WriteStartDocument(false) emits the XML declaration with standalone="no".
                    // Its encoding attribute is what AdditionalExport later reads back to choose
                    // how to encode the extended document.
                    wr.WriteStartDocument(false);

                    wr.WriteStartElement("DECLAR");
                    // Declares the xsi prefix on the root; the xsi:nil attributes written by the
                    // nillable helpers use that prefix.
                    wr.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

                    wr.WriteStartElement("SIGN_ENVELOPE");
                    // The first envelope starts in ORIGINATOR_SIGNED, which GetCurrentStage maps
                    // to InLoad, so the next call with this body adds the loading transporter's
                    // part.
                    wr.WriteAttributeString("STATE", "ORIGINATOR_SIGNED");

                    // DECLARHEAD carries fixed document codes only; nothing from the request goes
                    // into it.
                    wr.WriteStartElement("DECLARHEAD");

                    wr.WriteElementString("C_DOC", "T01");
                    wr.WriteElementString("C_DOC_SUB", "001");
                    wr.WriteElementString("C_DOC_VER", "02");

                    wr.WriteEndElement();

                    wr.WriteStartElement("DECLARBODY");
                    wr.WriteAttributeString("TYPE", "CORE");
                    wr.WriteAttributeString("STAKE", "ORIGINATOR");

                    // Only the first row of table 0 is read. If the table is missing or empty,
                    // DECLARBODY is closed with no children, but DECLAREXT is still written from
                    // table 2.
                    if (req.Tables.TryGetValue(0, out var hDocs) && hDocs.Length > 0)
                    {
                        var rowDoc = hDocs[0];
                        // The helper chosen for each field decides whether it is mandatory.
                        // WriteStr always writes its element and WriteStrNull drops it when empty.
                        // WriteDate, WriteULong and WriteDec2 substitute DateTime.MinValue or 0
                        // for missing values.
                        WriteDate(wr, "HFILL", GetDateValue("HFILL", rowDoc));
                        WriteStr(wr, "HNUM", GetStringValue("HNUM", rowDoc));
                        WriteStr(wr, "DOCUMENT_PLACE", GetStringValue("DOCUMENT_PLACE", rowDoc));

                        WriteStr(wr, "R01G1S", GetStringValue("R01G1S", rowDoc));
                        WriteStr(wr, "R01G11S", GetStringValue("R01G11S", rowDoc));
                        WriteStr(wr, "R01G2S", GetStringValue("R01G2S", rowDoc));
                        WriteStr(wr, "R01G3S", GetStringValue("R01G3S", rowDoc));
                        WriteStrNull(wr, "R01G4S", GetStringValue("R01G4S", rowDoc));
                        WriteStrNull(wr, "R01G12S", GetStringValue("R01G12S", rowDoc));
                        WriteStrNull(wr, "R01G5S", GetStringValue("R01G5S", rowDoc));
                        WriteStrNull(wr, "R01G6S", GetStringValue("R01G6S", rowDoc));
                        WriteStrNull(wr, "R01G7S", GetStringValue("R01G7S", rowDoc));
                        WriteStrNull(wr, "R01G13S", GetStringValue("R01G13S", rowDoc));
                        WriteStrNull(wr, "R01G8S", GetStringValue("R01G8S", rowDoc));
                        WriteStrNull(wr, "R01G9S", GetStringValue("R01G9S", rowDoc));
                        WriteStr(wr, "R01G10S", GetStringValue("R01G10S", rowDoc));

                        WriteStr(wr, "R02G11S", GetStringValue("R02G11S", rowDoc));
                        WriteStr(wr, "R02G1S", GetStringValue("R02G1S", rowDoc));
                        WriteStr(wr, "R02G21S", GetStringValue("R02G21S", rowDoc));
                        WriteStr(wr, "R02G2S", GetStringValue("R02G2S", rowDoc));
                        WriteStr(wr, "R02G3S", GetStringValue("R02G3S", rowDoc));
                        WriteStr(wr, "R02G31S", GetStringValue("R02G31S", rowDoc));
                        WriteStr(wr, "R02G32S", GetStringValue("R02G32S", rowDoc));
                        WriteStr(wr, "R02G4S", GetStringValue("R02G4S", rowDoc));

                        WriteStr(wr, "HTIN", GetStringValue("HTIN", rowDoc));
                        WriteStr(wr, "HNAME", GetStringValue("HNAME", rowDoc));
                        WriteStr(wr, "HLOC", GetStringValue("HLOC", rowDoc));
                        WriteStr(wr, "R04G1S", GetStringValue("R04G1S", rowDoc));
                        WriteStr(wr, "R04G2S", GetStringValue("R04G2S", rowDoc));
                        WriteStr(wr, "R04G3S", GetStringValue("R04G3S", rowDoc));
                        // A missing or unparseable value becomes 0 in GetDecimalValue and is
                        // written as "0".
                        WriteULong(wr, "R05G21", GetDecimalValue("R05G21", rowDoc));
                        WriteStr(wr, "R05G2S", GetStringValue("R05G2S", rowDoc));
                        WriteULong(wr, "R05G41", GetDecimalValue("R05G41", rowDoc));
                        WriteStr(wr, "R05G4S", GetStringValue("R05G4S", rowDoc));

                        WriteStr(wr, "R012G3S", GetStringValue("R012G3S", rowDoc));
                        WriteDec2(wr, "R013G1", GetDecimalValue("R013G1", rowDoc));
                        WriteStr(wr, "R013G2S", GetStringValue("R013G2S", rowDoc));
                        WriteStr(wr, "R010G3S", GetStringValue("R010G3S", rowDoc));
                        WriteDec2(wr, "R011G1", GetDecimalValue("R011G1", rowDoc));
                        WriteStr(wr, "R014G1S", GetStringValue("R014G1S", rowDoc));

                        WriteStrNull(wr, "SEAL_NO", GetStringValue("SEAL_NO", rowDoc));
                        WriteStrNull(wr, "TEMPERATURE", GetStringValue("TEMPERATURE", rowDoc));

                        // Cargo rows get a 1-based ROWNUM, so the third row of table 1 is written
                        // with ROWNUM="3". All columns of one row are written before the next row
                        // starts. Nillable columns get xsi:nil when empty instead of being
                        // dropped.
                        if (req.Tables.TryGetValue(1, out var tDocs))
                        {
                            var rnum = tDocs.Length;
                            for (var i = 1; i <= rnum; i++)
                            {
                                var rowTab = tDocs[i - 1];
                                WriteStr(wr, "T1RXXXXG81S", GetStringValue("T1RXXXXG81S", rowTab), i);
                                WriteStrNull(wr, "T1RXXXXG82", GetStringValue("T1RXXXXG82", rowTab), true, i);
                                WriteStrNull(wr, "T1RXXXXG9S", GetStringValue("T1RXXXXG9S", rowTab), true, i);
                                // GetDecValue keeps a missing number as null so the nillable
                                // writers can mark it with xsi:nil rather than writing 0.
                                WriteULongNull(wr, "T1RXXXXG10", GetDecValue("T1RXXXXG10", rowTab), true, i);
                                WriteDec2Null(wr, "T1RXXXXG11", GetDecValue("T1RXXXXG11", rowTab), true, i);
                                WriteDec2Null(wr, "T1RXXXXG12", GetDecValue("T1RXXXXG12", rowTab), true, i);
                                WriteStrNull(wr, "T1RXXXXG13S", GetStringValue("T1RXXXXG13S", rowTab), true, i);
                                WriteStrNull(wr, "T1RXXXXG14S", GetStringValue("T1RXXXXG14S", rowTab), true, i);
                                // This column uses the non-null getter, so an empty value is
                                // written as 0.00.
                                WriteDec2(wr, "T1RXXXXG15", GetDecimalValue("T1RXXXXG15", rowTab), i);
                            }
                        }

                        // These totals are read from the header row, not summed from the cargo
                        // rows.
                        WriteDec2(wr, "R001G10", GetDecimalValue("R001G10", rowDoc));
                        WriteDec2(wr, "R001G12", GetDecimalValue("R001G12", rowDoc));

                        WriteDec2(wr, "R08G2", GetDecimalValue("R08G2", rowDoc));
                        WriteDate(wr, "DATE_ARRIVAL_LOAD", GetDateValue("DATE_ARRIVAL_LOAD", rowDoc));
                        WriteULong(wr, "R08G31", GetDecimalValue("R08G31", rowDoc));
                        WriteULong(wr, "R08G32", GetDecimalValue("R08G32", rowDoc));
                        WriteDate(wr, "DATE_DEPARTURE_LOAD", GetDateValue("DATE_DEPARTURE_LOAD", rowDoc));
                        WriteULong(wr, "R08G41", GetDecimalValue("R08G41", rowDoc));
                        WriteULong(wr, "R08G42", GetDecimalValue("R08G42", rowDoc));
                        WriteULong(wr, "R08G51", GetDecimalValue("R08G51", rowDoc));
                        WriteULong(wr, "R08G52", GetDecimalValue("R08G52", rowDoc));

                        WriteStr(wr, "R017G11S", GetStringValue("R017G11S", rowDoc));
                        WriteStr(wr, "R017G1S", GetStringValue("R017G1S", rowDoc));

                        // The security block is written only when DOCUMENT_ID is non-empty. Its
                        // other fields are then always written, even if blank, and DOCUMENT_DATE
                        // falls back to DateTime.MinValue.
                        var documentId = GetStringValue("DOCUMENT_ID", rowDoc);
                        if (!string.IsNullOrEmpty(documentId))
                        {
                            wr.WriteStartElement("DECLARBODY_ORIGINATOR_SECURITY");
                            WriteStr(wr, "FIRST_NAME", GetStringValue("FIRST_NAME", rowDoc));
                            WriteStr(wr, "LAST_NAME", GetStringValue("LAST_NAME", rowDoc));
                            WriteStr(wr, "FATHERS_NAME", GetStringValue("FATHERS_NAME", rowDoc));
                            WriteStr(wr, "DOCUMENT_TYPE", GetStringValue("DOCUMENT_TYPE", rowDoc));
                            WriteStr(wr, "DOCUMENT_ID", GetStringValue("DOCUMENT_ID", rowDoc));
                            WriteDate(wr, "DOCUMENT_DATE", GetDateValue("DOCUMENT_DATE", rowDoc));
                            wr.WriteEndElement();
                        }
                    }
                    // Closes DECLARBODY so that DECLAREXT follows it as a sibling inside
                    // SIGN_ENVELOPE.
                    wr.WriteEndElement();

                    // Zero means no extension rows are skipped.
                    ExportDeclarExt(req, wr, 0);


                    // These two calls close SIGN_ENVELOPE and then DECLAR.
                    wr.WriteEndElement();
                    wr.WriteEndElement();
                    wr.WriteEndDocument();
                }

                // Body is copied only after the writer's using block ends, because disposing the
                // writer flushes its buffered output into the stream; MemoryStream.ToArray still
                // works once the stream is closed.
                resp.Body = ms.ToArray();
            }

            return resp;
        }

        /// <summary>
        /// Writes a DECLAREXT element, left empty when table 2 is absent, with one EXTENSION per
        /// table 2 row after the first exts rows: with exts = 2 and five rows, rows 3 to 5 are
        /// considered. Rows whose VAL is null, empty or whitespace are skipped, so TYPE and STAKE
        /// alone never produce an element.
        /// </summary>
        private void ExportDeclarExt(ETtnMakeXmlDocReq req, XmlWriter wr, int exts)
        {
            wr.WriteStartElement("DECLAREXT");
            if (req.Tables.TryGetValue(2, out var expandedDocs))
            {
                var exlength = expandedDocs.Length;
                for (var i = exts + 1; i <= exlength; i++)
                {
                    var rowExt = expandedDocs[i - 1];

                    // HEADER EXTENSIONS
                    var extType = GetStringValue("TYPE", rowExt);
                    var extStake = GetStringValue("STAKE", rowExt);
                    var extVal = GetStringValue("VAL", rowExt);

                    if (!string.IsNullOrWhiteSpace(extVal))
                    {
                        wr.WriteStartElement("EXTENSION");
                        wr.WriteAttributeString("TYPE", extType);
                        wr.WriteAttributeString("STAKE", extStake);

                        //ATTRIBUTE ext.POSITION
                        var position = GetDecimalValue("CARGO_ROWNUM", rowExt);
                        // CARGO_ROWNUM is added only for values of 1 or more, since
                        // GetDecimalValue returns 0 for a missing or unparseable cell; a value of
                        // 4 is written as "4".
                        if (position >= 1)
                        {
                            wr.WriteAttributeString("CARGO_ROWNUM", position.ToString("#0"));
                        }

                        // Text is written after all attributes because XmlWriter accepts no
                        // attributes once element content has started.
                        wr.WriteString(extVal);

                        wr.WriteEndElement();
                    }
                }
            }
            wr.WriteEndElement();
        }


        // Дополнениие ТТН
        private ETtnMakeXmlDocResp AdditionalExport(ETtnRouteKind currentStage, ETtnMakeXmlDocReq req)
        {
            var resp = new ETtnMakeXmlDocResp();
            // The body is parsed again here with whitespace preserved, so moved content keeps its
            // formatting. Any failure, not only XmlException, is reported with the parsing error
            // message.
            var doc = new XmlDocument();
            try
            {

                using (var ms = new MemoryStream(req.Body))
                {
                    doc.PreserveWhitespace = true;
                    doc.Load(ms);
                }
            }
            catch (Exception e)
            {
                resp.Code = Errors.EException;
                resp.Message = Msg.MsgTtnParsingErr + e.Message;

                return resp;
            }



            var docNode = doc.SelectSingleNode("/DECLAR");

            // Both counters stay 0 here, so ExportAct and ExportDeclarExt consider every row of
            // tables 3 and 2.
            int exts = 0, acts = 0;

            var signNode = doc.CreateElement("SIGN_ENVELOPE");
            var attri = doc.CreateAttribute("STATE");


            // The new state is one step past the current one: a body in ORIGINATOR_SIGNED gives
            // stage InLoad, so the envelope gets TRANSPORTER_SIGNED_LOADED. Unknown never reaches
            // here, because Export returns such bodies unchanged.
            switch (currentStage)
            {
                case ETtnRouteKind.InLoad:
                    attri.Value = "TRANSPORTER_SIGNED_LOADED";
                    break;
                case ETtnRouteKind.InReseiver:
                    attri.Value = "RECIPIENT_SIGNED";
                    break;
                case ETtnRouteKind.InUnload:
                    attri.Value = "TRANSPORTER_SIGNED_UNLOADED";
                    break;
            }

            signNode.Attributes.Append(attri);

            // Appending a node that already has a parent moves it, so each pass takes the current
            // first child of DECLAR, whitespace nodes included, until DECLAR is empty. The old
            // envelope and everything beside it end up inside the new one.
            while (docNode.ChildNodes.Count > 0)
                signNode.AppendChild(docNode.ChildNodes[0]);


            // Envelopes nest newest-outermost, e.g.
            // DECLAR/SIGN_ENVELOPE[RECIPIENT_SIGNED]/SIGN_ENVELOPE[TRANSPORTER_SIGNED_LOADED]/SIGN_ENVELOPE[ORIGINATOR_SIGNED].
            // This is why GetCurrentStage only needs to read /DECLAR/SIGN_ENVELOPE.
            docNode.AppendChild(signNode);


            // The navigator's writer appends after the moved children, so the new DECLARBODY and
            // DECLAREXT follow the older envelope. Its nodes enter the tree when the writer is
            // closed, so the using block must end before InnerXml is read.
            using (var wr = signNode.CreateNavigator().AppendChild())
            {
                switch (currentStage)
                {
                    case ETtnRouteKind.InLoad:
                        AddExpLoad(req, wr, exts, acts);
                        break;
                    case ETtnRouteKind.InReseiver:
                        AddExpRecp(req, wr, exts, acts);
                        break;
                    case ETtnRouteKind.InUnload:
                        AddExpUnload(req, wr, exts, acts);
                        break;
                }
            }

            // The result is taken from InnerXml and encoded as its XML declaration names, UTF-8
            // when it names none.
            XmlDeclaration decl = doc.FirstChild as XmlDeclaration;
            resp.Body = (string.IsNullOrEmpty(decl?.Encoding) ? Encoding.UTF8 : Encoding.GetEncoding(decl.Encoding)).GetBytes(doc.InnerXml);

            return resp;
        }


        /// <summary>
        /// Adds the loading transporter's part: a DECLARBODY with TYPE AMENDMENT and STAKE
        /// TRANSPORTER holding four header fields and the acts, then a DECLAREXT after it. R017G21S
        /// and R017G31S are left out when empty.
        /// </summary>
        private void AddExpLoad(ETtnMakeXmlDocReq req, XmlWriter wr, int exts, int acts)
        {
            wr.WriteStartElement("DECLARBODY");
            wr.WriteAttributeString("TYPE", "AMENDMENT");
            wr.WriteAttributeString("STAKE", "TRANSPORTER");

            if (req.Tables.TryGetValue(0, out var hDocs) && hDocs.Length > 0)
            {
                var headerDoc = hDocs[0];
                WriteStr(wr, "R017G2S", GetStringValue("R017G2S", headerDoc));
                WriteStr(wr, "R017G3S", GetStringValue("R017G3S", headerDoc));
                WriteStrNull(wr, "R017G21S", GetStringValue("R017G21S", headerDoc));
                WriteStrNull(wr, "R017G31S", GetStringValue("R017G31S", headerDoc));
            }

            // Acts are written before DECLARBODY is closed, so they become its children, matching
            // the DECLARBODY/ACT path that CalcPrevExtAndAct counts.
            ExportAct(req, wr, acts);

            wr.WriteEndElement();

            ExportDeclarExt(req, wr, exts);
        }

        /// <summary>
        /// Adds the recipient's part with the same layout as AddExpLoad, using the unloading
        /// arrival and departure fields. Every field here uses a non-null writer, so missing dates
        /// become DateTime.MinValue and missing numbers 0.
        /// </summary>
        private void AddExpRecp(ETtnMakeXmlDocReq req, XmlWriter wr, int exts, int acts)
        {
            wr.WriteStartElement("DECLARBODY");
            wr.WriteAttributeString("TYPE", "AMENDMENT");
            wr.WriteAttributeString("STAKE", "RECIPIENT");

            if (req.Tables.TryGetValue(0, out var hDocs) && hDocs.Length > 0)
            {
                var headerDoc = hDocs[0];
                WriteDec2(wr, "R09G2", GetDecimalValue("R09G2", headerDoc));
                WriteDate(wr, "DATE_ARRIVAL_UNLOAD", GetDateValue("DATE_ARRIVAL_UNLOAD", headerDoc));
                WriteULong(wr, "R09G31", GetDecimalValue("R09G31", headerDoc));
                WriteULong(wr, "R09G32", GetDecimalValue("R09G32", headerDoc));
                WriteDate(wr, "DATE_DEPARTURE_UNLOAD", GetDateValue("DATE_DEPARTURE_UNLOAD", headerDoc));
                WriteULong(wr, "R09G41", GetDecimalValue("R09G41", headerDoc));
                WriteULong(wr, "R09G42", GetDecimalValue("R09G42", headerDoc));
                WriteULong(wr, "R09G51", GetDecimalValue("R09G51", headerDoc));
                WriteULong(wr, "R09G52", GetDecimalValue("R09G52", headerDoc));

                WriteStr(wr, "R017G61S", GetStringValue("R017G61S", headerDoc));
                WriteStr(wr, "R017G6S", GetStringValue("R017G6S", headerDoc));
            }

            ExportAct(req, wr, acts);

            wr.WriteEndElement();

            ExportDeclarExt(req, wr, exts);
        }





        /// <summary>
        /// STAKE is TRANSPORTER as in AddExpLoad, so the two transporter bodies differ only in
        /// their fields and in the envelope state AdditionalExport sets.
        /// </summary>
        private void AddExpUnload(ETtnMakeXmlDocReq req, XmlWriter wr, int exts, int acts)
        {
            wr.WriteStartElement("DECLARBODY");
            wr.WriteAttributeString("TYPE", "AMENDMENT");
            wr.WriteAttributeString("STAKE", "TRANSPORTER");

            if (req.Tables.TryGetValue(0, out var hDocs) && hDocs.Length > 0)
            {
                var headerDoc = hDocs[0];
                WriteStr(wr, "R017G4S", GetStringValue("R017G4S", headerDoc));
                WriteStr(wr, "R017G5S", GetStringValue("R017G5S", headerDoc));
                WriteStrNull(wr, "R017G41S", GetStringValue("R017G41S", headerDoc));
                WriteStrNull(wr, "R017G51S", GetStringValue("R017G51S", headerDoc));
            }

            ExportAct(req, wr, acts);

            wr.WriteEndElement();

            ExportDeclarExt(req, wr, exts);
        }



        /// <summary>
        /// Writes one ACT per table 3 row after the first acts rows, skipping rows whose TEXT is
        /// blank. Nothing is written when table 3 is absent.
        /// </summary>
        private void ExportAct(ETtnMakeXmlDocReq req, XmlWriter wr, int acts)
        {
            if (req.Tables.TryGetValue(3, out var actDocs))
            {
                var i2 = actDocs.Length;
                for (var i = acts + 1; i <= i2; i++)
                {
                    var rowAct = actDocs[i - 1];

                    var actText = GetStringValue("TEXT", rowAct);
                    if (!string.IsNullOrWhiteSpace(actText))
                    {
                        wr.WriteStartElement("ACT");
                        // A missing or unparseable DATE still produces the attribute, formatted
                        // from DateTime.MinValue.
                        wr.WriteAttributeString("DATE", (GetDateValue("DATE", rowAct) ?? DateTime.MinValue).ToString("yyyy-MM-dd"));
                        wr.WriteAttributeString("TYPE", GetStringValue("TYPE", rowAct));
                        //add optional attributes
                        var actattr = GetStringValue("NUMBER", rowAct);
                        if (!string.IsNullOrEmpty(actattr))
                            wr.WriteAttributeString("NUMBER", actattr);

                        actattr = GetStringValue("ID", rowAct);
                        if (!string.IsNullOrEmpty(actattr))
                            wr.WriteAttributeString("ID", actattr);

                        wr.WriteString(actText);

                        wr.WriteEndElement();
                    }
                }
            }

        }



        /// <summary>
        /// Adds to exts and acts the number of DECLARBODY/ACT and DECLAREXT/EXTENSION elements
        /// under the given node, then recurses into its SIGN_ENVELOPE child. Given DECLAR, it
        /// totals them over the whole envelope chain; recursion stops when no nested envelope is
        /// found, since SelectSingleNode then returns null.
        /// </summary>
        private void CalcPrevExtAndAct(XmlNode doc, ref int exts, ref int acts)
        {
            if (doc == null)
                return;

            // Paths are relative to the current node, so each level counts only its own direct
            // DECLARBODY and DECLAREXT children.
            var actNodes = doc.SelectNodes("DECLARBODY/ACT");
            acts += actNodes?.Count ?? 0;
            var extNodes = doc.SelectNodes("DECLAREXT/EXTENSION");
            exts += extNodes?.Count ?? 0;

            CalcPrevExtAndAct(doc.SelectSingleNode("SIGN_ENVELOPE"), ref exts, ref acts);
        }



        #region Helpers

        /// <summary>
        /// Tries dd.MM.yyyy, ddMMyyyy and yyyy-MM-dd in that order with the invariant culture and
        /// returns the first exact match. A missing key, an empty string or a value matching none
        /// of them gives null.
        /// </summary>
        private static DateTime? GetDateValue(string name, Dictionary<string, string> row)
        {
            var ret = row.TryGetValue(name, out var v);
            if (!ret || string.IsNullOrEmpty(v))
                return null;

            var res = DateTime.TryParseExact(v, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var qq);
            if (res)
                return qq;

            res = DateTime.TryParseExact(v, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out qq);
            if (res)
                return qq;

            res = DateTime.TryParseExact(v, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out qq);
            if (res)
                return qq;

            return null;
        }

        /// <summary>
        /// A missing column gives null, but an empty string is returned as is; WriteStrNull treats
        /// both as empty.
        /// </summary>
        private static string GetStringValue(string name, Dictionary<string, string> row)
        {
            var success = row.TryGetValue(name, out var v);
            if (success)
                return v;
            else
                return null;
        }

        /// <summary>
        /// Every comma becomes a point before parsing with the invariant culture, so "12,50" reads
        /// as 12.5. A missing, empty or unparseable value gives 0, which callers cannot tell apart
        /// from a real zero.
        /// </summary>
        private static decimal GetDecimalValue(string name, Dictionary<string, string> row)
        {
            var ret = row.TryGetValue(name, out var v);
            if (!ret || string.IsNullOrEmpty(v))
                return 0;

            ret = decimal.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var qq);
            if (ret)
                return qq;

            return 0;
        }

        /// <summary>
        /// Parses the same way as GetDecimalValue, but failure gives null so nillable writers can
        /// emit xsi:nil.
        /// </summary>
        private static decimal? GetDecValue(string name, Dictionary<string, string> row)
        {
            var ret = row.TryGetValue(name, out var v);
            if (!ret || string.IsNullOrEmpty(v))
                return null;

            ret = decimal.TryParse(v.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var qq);
            if (ret)
                return qq;

            return null;
        }

        /// <summary>
        /// Always writes the element; a null date is written as DateTime.MinValue in yyyy-MM-dd
        /// form.
        /// </summary>
        private void WriteDate(XmlWriter wr, string name, DateTime? value)
        {
            wr.WriteElementString(name, (value ?? DateTime.MinValue).ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Always writes the element. With nillable set, a null value becomes xsi:nil="true" with
        /// no text; otherwise null is written as "0". "#0" rounds away the fraction, so 12.7 gives
        /// "13", and writes "0" rather than an empty string for zero.
        /// </summary>
        private void WriteULongNull(XmlWriter wr, string name, decimal? value, bool nillable = false, int? rownum = null)
        {
            wr.WriteStartElement(name);
            if (rownum != null)
                wr.WriteAttributeString("ROWNUM", rownum.ToString());

            if (nillable && value == null)
                wr.WriteAttributeString("xsi:nil", "true");
            else
                wr.WriteValue((value ?? 0).ToString("#0"));

            wr.WriteEndElement();
        }
        /// <summary>
        /// Non-null counterpart of WriteULongNull with the same "#0" formatting and optional
        /// ROWNUM.
        /// </summary>
        private void WriteULong(XmlWriter wr, string name, decimal value, int? rownum = null)
        {
            wr.WriteStartElement(name);
            if (rownum != null)
                wr.WriteAttributeString("ROWNUM", rownum.ToString());

            wr.WriteValue(value.ToString("#0"));
            wr.WriteEndElement();
        }
        /// <summary>
        /// Keeps at most one decimal: 3.14 gives "3.1" and 5 gives "5".
        /// </summary>
        private void WriteDec(XmlWriter wr, string name, decimal value)
        {
            wr.WriteElementString(name, value.ToString("#0.#", System.Globalization.CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Always two decimals with an invariant point: 12.5 gives "12.50" and 0 gives "0.00".
        /// </summary>
        private void WriteDec2(XmlWriter wr, string name, decimal value, int? rownum = null)
        {
            wr.WriteStartElement(name);
            if (rownum != null)
                wr.WriteAttributeString("ROWNUM", rownum.ToString());

            wr.WriteValue(value.ToString("#0.00", System.Globalization.CultureInfo.InvariantCulture));
            wr.WriteEndElement();
        }
        /// <summary>
        /// Unlike WriteULongNull, a null value without nillable writes no element at all. With
        /// nillable it writes an empty element marked xsi:nil="true".
        /// </summary>
        private void WriteDec2Null(XmlWriter wr, string name, decimal? value, bool nillable = false, int? rownum = null)
        {
            if (value is null && !nillable)
                return;
            wr.WriteStartElement(name);
            if (rownum != null)
                wr.WriteAttributeString("ROWNUM", rownum.ToString());

            if (nillable && value == null)
                wr.WriteAttributeString("xsi:nil", "true");
            else
                wr.WriteValue((value ?? 0).ToString("#0.00", System.Globalization.CultureInfo.InvariantCulture));
            wr.WriteEndElement();
        }
        /// <summary>
        /// Always writes the element, even when the column is missing or empty, so these fields
        /// appear in every document.
        /// </summary>
        private void WriteStr(XmlWriter wr, string name, string value, int? rownum = null)
        {
            wr.WriteStartElement(name);
            if (rownum != null)
                wr.WriteAttributeString("ROWNUM", rownum.ToString());

            wr.WriteValue(value);
            wr.WriteEndElement();
        }
        /// <summary>
        /// An empty or null value is dropped when nillable is false and written as an empty element
        /// with xsi:nil="true" when it is true. Any other value is written as text.
        /// </summary>
        private void WriteStrNull(XmlWriter wr, string name, string value, bool nillable = false, int? rownum = null)
        {
            if (!nillable && string.IsNullOrEmpty(value))
                return;

            wr.WriteStartElement(name);
            if (rownum != null)
                wr.WriteAttributeString("ROWNUM", rownum.ToString());

            if (nillable && string.IsNullOrEmpty(value))
                wr.WriteAttributeString("xsi:nil", "true");
            else
                wr.WriteValue(value);

            wr.WriteEndElement();
        }

        #endregion // Helpers

    }

}
