/*
 * Turns a packed document body into ECOM provider XML. Crypto.ParseBlock unpacks the body and its
 * text is loaded as XML. Header fields come from the organisation FIELDS and from the first FIELDS
 * child of the RTF card, and they pick a template through GetTmpl. That template and the card's
 * DOCUMENT values fill a PRtfDoc, and an EDI transform chosen by provider "ECOM" and document type
 * writes the document into the response Body. Each failing step stops the chain and returns its
 * own Code and Message.
 */
using System;
using System.IO;
using System.Xml;
using Edi.Models.Xchg;
using LibEdi;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.EDI;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Document.Table;
using Edi.Models.PdfCnv;
using MELVILIA.Report;

namespace Edi.Models
{
    public partial class PtnImpl
    {
        public static PtnConvertXmlToECOMResp ConvertXmlToECOM(MeCallCtx mc, PtnConvertXmlToECOMReq req)
        {
            string wfProviderDoc = "ECOM";
            PtnConvertXmlToECOMResp resp = new PtnConvertXmlToECOMResp();
            // A missing or empty body is not an error here: the new response goes back with
            // default Code and no Body.
            if (req.Body == null || req.Body.Length == 0)
                return resp;
            byte[] convAttachments;
            // ParseBlock's attachments output is not used further; only Code, Message and Text
            // matter in this method.
            ParseMsgResp msgParse = Crypto.ParseBlock(req.Body, null, false, out convAttachments);
            if (msgParse.Code != 0)
            {
                resp.Code = msgParse.Code;
                resp.Message = msgParse.Message;
                return resp;
            }
            // Parsed text that is null or empty also returns the default response without an error
            // code.
            if (msgParse.Text == null || msgParse.Text.Length == 0)
                return resp;
            XmlDocument xdoc = new XmlDocument();
            using (MemoryStream stmSrc = new MemoryStream(msgParse.Text))
            {
                xdoc.Load(stmSrc);
            }
            // Both queries start with "//", so they match at any depth; if several CARD elements
            // carry RTFDOC="1", SelectSingleNode returns the first in document order.
            XmlNode xnFields = xdoc.SelectSingleNode("//ZVIT/ORG/FIELDS");
            XmlNode xnCard = xdoc.SelectSingleNode(@"//ZVIT/ORG/CARD[@RTFDOC=""1""]");
            if (xnFields == null || xnCard == null)
            {
                resp.Code = Errors.ENoXmlDoc;
                resp.Message = Msg.ENoXmlDoc;
                return resp;
            }
            XmlDocData xml_doc_data = new XmlDocData();
            // Organisation-level fields load first and the card's FIELDS load into the same
            // XmlDocData afterwards; LoadXmlDocFields decides whether a repeated field is
            // replaced.
            LoadXmlDocFields(xml_doc_data, xnFields.ChildNodes);
            if (xnCard.ChildNodes != null)
            {
                bool is_find_field = false;
                // Only element children are tested, and the name is upper-cased first, so "fields"
                // and "Fields" match as well; the flag breaks the loop after the first FIELDS, so
                // later ones are ignored.
                foreach (XmlNode xn in xnCard.ChildNodes)
                {
                    if (xn.NodeType == XmlNodeType.Element)
                    {
                        if (xn.Name.ToUpper() == "FIELDS")
                        {
                            LoadXmlDocFields(xml_doc_data, xn.ChildNodes);
                            is_find_field = true;
                        }
                        if (is_find_field)
                            break;
                    }
                }
            }
            resp.Edrpou = xml_doc_data.Edrpou;
            resp.Dept = xml_doc_data.Dept;
            resp.Name = xml_doc_data.Name;
            resp.DocName = xml_doc_data.DocName;
            resp.CharCode = xml_doc_data.CharCode;
            resp.TmplOwnerCode = xml_doc_data.TmplOwnerCode;
            resp.TmplVersion = xml_doc_data.TmplVersion;
            resp.SDocType = xml_doc_data.SDocType;
            // The template is chosen only from CharCode, TmplOwnerCode and TmplVersion read out of
            // the XML, so these fields must name a template that GetTmpl can find.
            TmplReq req_tmpl = new TmplReq();
            req_tmpl.NoSigners = 1;//не подгружаем подписантов
            req_tmpl.TmplCode = xml_doc_data.CharCode;
            req_tmpl.TmplOwnerCode = xml_doc_data.TmplOwnerCode;
            req_tmpl.TmplVersion = xml_doc_data.TmplVersion;
            TmplResp resp_tmpl = GetTmpl(mc, req_tmpl);
            if (resp_tmpl.Code != 0)
            {
                resp.Code = resp_tmpl.Code;
                resp.Message = resp_tmpl.Message;
                return resp;
            }
            PRtfDoc doc_conv = new PRtfDoc();
            doc_conv.LoadTemplateFromTmpl(resp_tmpl);
            // This path has no leading "//", so ZVIT must be the root element. It takes the first
            // DOCUMENT under any CARD, whether or not that CARD has RTFDOC="1".
            XmlNode xnDoc = xdoc.SelectSingleNode("ZVIT/ORG/CARD/DOCUMENT");
            if(xnDoc == null)
            {
                resp.Code = Errors.ENoXmlElementName;
                resp.Message = string.Format(Msg.ENoXmlElementName, "ZVIT/ORG/CARD/DOCUMENT");
                return resp;
            }
            doc_conv.LoadNativeXmlVals(xnDoc);
            IEDITransform edi_tran;
            try
            {
                EDITransformDoc edi_tran_doc;
                // The template's ECOM mapping fills DocType only when the caller left it empty.
                // The name is written back into req, so the caller's request object shows the
                // chosen type.
                if (string.IsNullOrEmpty(req.DocType) && doc_conv.Doc.EDITransform != null &&
                        doc_conv.Doc.EDITransform.ProviderDoc != null &&
                        doc_conv.Doc.EDITransform.ProviderDoc.TryGetValue(wfProviderDoc, out edi_tran_doc) &&
                        edi_tran_doc != null)
                {
                    req.DocType = edi_tran_doc.Name;
                }
                // If no mapping supplied a type, DocType stays empty when it reaches the factory;
                // an EEDIDocNotSupportedException from the factory becomes EEDICnvUnsupported.
                EDITransformFactory.GetTransformDoc(wfProviderDoc, req.DocType, out edi_tran);
            }
            catch (EEDIDocNotSupportedException)
            {
                resp.Code = Errors.EEDICnvUnsupported;
                resp.Message = string.Format(Msg.EEDICnvUnsupported, xml_doc_data.CharCode, wfProviderDoc, req.DocType);
                return resp;
            }
            using (MemoryStream stmec = new MemoryStream())
            {
                try
                {
                    // Only EEDIDocNotConfiguredException is turned into a response code; any other
                    // exception from ToXml leaves this method.
                    edi_tran.ToXml(doc_conv.Doc, stmec);
                }
                catch (EEDIDocNotConfiguredException)
                {
                    resp.Code = Errors.EEDICnvNoSet;
                    resp.Message = string.Format(Msg.EEDICnvNoSet, xml_doc_data.CharCode, wfProviderDoc, req.DocType);
                    return resp;
                }
                // ToArray copies every byte written, whatever the stream's position is.
                resp.Body = stmec.ToArray();
            }
            return resp;
        }
    }
}
