/*
 * Builds an internal document from an ECOM XML body, the reverse of ConvertXmlToECOM. It fetches
 * the named template without signers and reads the body into the template's document through the
 * template's own ECOM transform. The result is written as a ZVIT XML in code page 1251, with a
 * TRANSPORT block, organisation FIELDS and an RTF card. That card holds the card fields, the
 * compressed template and the document values from DocToNativeXml. Unless NoPdf is set, the filled
 * document is also rendered to PDF.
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
        public static PtnMakeXmlDocFromECOMResp PtnMakeXmlDocFromECOM(MeCallCtx mc, PtnMakeXmlDocFromECOMReq req)
        {
            string wfProviderDoc = "ECOM";
            PtnMakeXmlDocFromECOMResp resp = new PtnMakeXmlDocFromECOMResp();
            TmplReq req_tmpl = new TmplReq();
            req_tmpl.TmplCode = req.CharCode;
            req_tmpl.TmplOwnerCode = req.TmplOwnerCode;
            req_tmpl.TmplVersion = req.TmplVersion;
            req_tmpl.NoSigners = 1;//не подгружаем подписантов
            TmplResp resp_tmpl = GetTmpl(mc, req_tmpl);
            if (resp_tmpl.Code != 0)
            {
                resp.Code = resp_tmpl.Code;
                resp.Message = resp_tmpl.Message;
                return resp;
            }
            PRtfDoc doc = new PRtfDoc();
            doc.LoadTemplateFromTmpl(resp_tmpl);
            EDITransformDoc edi_tran_doc;
            // The transform name comes only from the template's "ECOM" mapping; without one,
            // EEDICnvNoSet is returned with an empty type name in the message.
            if (doc.Doc.EDITransform == null || !doc.Doc.EDITransform.ProviderDoc.TryGetValue(wfProviderDoc, out edi_tran_doc))
            {
                resp.Code = Errors.EEDICnvNoSet;
                resp.Message = string.Format(Msg.EEDICnvNoSet, req.CharCode, wfProviderDoc, "");
                return resp;
            }
            IEDITransform edi_tran;
            try
            {
                // The factory may still reject the mapped name, and that exception becomes
                // EEDICnvUnsupported.
                EDITransformFactory.GetTransformDoc(wfProviderDoc, edi_tran_doc.Name, out edi_tran);
            }
            catch (EEDIDocNotSupportedException)
            {
                resp.Code = Errors.EEDICnvUnsupported;
                resp.Message = string.Format(Msg.EEDICnvUnsupported, req.CharCode, wfProviderDoc, edi_tran_doc.Name);
                return resp;
            }
            // req.Body must not be null: the MemoryStream constructor then throws
            // ArgumentNullException, which is not caught here.
            using (MemoryStream stm = new MemoryStream(req.Body))
            {
                try
                {
                    // The attribute is set on the template document before Clear and FromXml, so
                    // it is in place while the body is read.
                    doc.Doc.SetAttribute("doc_ban_creation_first_row", "1");
                    doc.Doc.Clear();
                    // Only EEDIDocNotConfiguredException is mapped to a response code; other
                    // exceptions from FromXml leave the method.
                    edi_tran.FromXml(doc.Doc, stm);
                }
                catch (EEDIDocNotConfiguredException)
                {
                    resp.Code = Errors.EEDICnvNoSet;
                    resp.Message = string.Format(Msg.EEDICnvNoSet, req.CharCode, wfProviderDoc, edi_tran_doc.Name);
                    return resp;
                }
            }
            //формируем внутренний неэдитируемый документ
            using (MemoryStream stm = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // The XML declaration and all output bytes use code page 1251.
                settings.Encoding = System.Text.Encoding.GetEncoding(1251);
                // CloseOutput false means disposing the writer leaves stm open.
                settings.CloseOutput = false;
                settings.Indent = true;

                using (XmlWriter writer = XmlWriter.Create(stm, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("ZVIT");
                    writer.WriteStartElement("TRANSPORT");
                    writer.WriteElementString("VERSION", "4.1");
                    // CREATEDATE is the server's local date, written as two-digit day, two-digit
                    // month and four-digit year.
                    writer.WriteElementString("CREATEDATE", DateTime.Now.ToString("dd.MM.yyyy"));
                    writer.WriteEndElement();
                    writer.WriteStartElement("ORG");
                    writer.WriteStartElement("FIELDS");
                    // Only EDRPOU is written at organisation level, taken from the request.
                    writer.WriteElementString("EDRPOU", req.Edrpou);
                    writer.WriteEndElement();//FIELDS
                    writer.WriteStartElement("CARD");
                    writer.WriteAttributeString("RTFDOC", "1");
                    writer.WriteStartElement("FIELDS");
                    // A DocName given in the request takes precedence over the template's name.
                    if (!string.IsNullOrEmpty(req.DocName))
                    {
                        writer.WriteElementString("DOCNAME", req.DocName);
                    }
                    else if (resp_tmpl != null)
                    {
                        writer.WriteElementString("DOCNAME", resp_tmpl.Name);
                    }
                    if (resp_tmpl != null)
                    {
                        // PARTCODE and SDOCTYPE come from the template, not from the request.
                        writer.WriteElementString("CHARCODE", resp_tmpl.TmplCode);
                        writer.WriteElementString("PARTCODE", resp_tmpl.PartCode.ToString());
                        writer.WriteElementString("SDOCTYPE", resp_tmpl.SDocType.ToString());
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(req.CharCode))
                        {
                            writer.WriteElementString("CHARCODE", req.CharCode);
                        }
                        if (req.SDocType != 0)
                        {
                            writer.WriteElementString("SDOCTYPE", req.SDocType.ToString());
                        }
                    }
                    writer.WriteEndElement();//FIELDS
                    if (resp_tmpl != null)
                    {
                        writer.WriteStartElement("TEMPLATE");
                        // PackedBody goes in as element text, marked COMPRESSED="true".
                        writer.WriteAttributeString("COMPRESSED", "true");
                        writer.WriteString(resp_tmpl.PackedBody);
                        writer.WriteEndElement();
                    }

                    // The document values read from the body are written inside CARD, after FIELDS
                    // and TEMPLATE.
                    DocToNativeXml(doc.Doc, writer);
                    writer.WriteEndElement();//CARD
                    writer.WriteEndElement();//ORG
                    writer.WriteEndElement();//ZVIT
                    writer.WriteEndDocument();
                }
                resp.Body = stm.ToArray();
            }
            // Body is filled before this check, so a request with NoPdf non-zero still gets the
            // XML, just without Pdf.
            if (req.NoPdf != 0 || resp_tmpl == null || resp.Code != 0)
                return resp;
            try
            {
                // If rendering throws, the response carries EMakePdfError but keeps the XML Body
                // already produced.
                resp.Pdf = Edi.Models.PdfCnv.PdfCnv.Convert(doc);
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
            }
            return resp;
        }
    }
}
