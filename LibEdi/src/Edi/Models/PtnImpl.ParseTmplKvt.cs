/*
 * Unwraps layered incoming message buffers, checks XML business documents for sender and receiver
 * GLNs, fetches and publishes document templates, and builds and reads receipt (KVT) XML.
 * ParseBlock peels one layer per loop pass and detects the type of what remains each time: mail
 * and SDO headers, signatures, certificate envelopes, encryption and LZMA packing. Header values
 * land on the PtnMessage, and an SDO header is required for success. MakeKvt writes a UniRpl
 * document whose FileName, Status, Msg and CreateDate elements GetKvtTextAndDate and GetKvtType
 * read back after Crypto.ParseBlock removes any envelope.
 */
using Edi.Models.PdfCnv;
using Edi.Models.Xchg;
using LibEdi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Edi.Models
{
    public partial class PtnImpl
    {
        #region РЕАЛИЗУЕМЫЕ ​​МЕТОДЫ

        /// <summary>Проверить и разобрать сообщение типа betVersion2 и выделить полезную нагрузку.</summary>
        public static byte[] ParseBlock(byte[] inBlock, CertKeyList rcvKeys, PtnMessage doc, ResponseBase resp)
        {
            // Return code of the native crypto calls; zero means success and anything else is
            // turned into text by GetErrorStr.
            int res;
            byte[] outBlock = null;
            VALRERELBuffType bt;
            // Only the BUF_ZPOSTTRANSPORTABLE branch sets this. The final check needs it, and the
            // mail-header branch reads it to decide whether mail values may override parties
            // already taken from an SDO header.
            bool hasSDOHeader = false;
            TTransHd sdoHeader;
            sdoHeader = new TTransHd();
            MailHeader mailHeader = null;
            // Filled by a BUF_VALREREL_CERTCRYPT layer or by CadesDecrypt and handed to
            // Crypto.Decrypt, so a certificate layer must come before the BUF_UNI_CRYPT layer it
            // belongs to.
            byte[] envelopedCert = null;
            // The response starts as success; every failing branch overwrites Code and Message and
            // returns null instead of a payload.
            resp.Code = Errors.OK;
            resp.Message = string.Empty;
            bt = UniCryptWrapper.Buffer_GetType(inBlock);
            // Each pass handles the outermost layer. The type is detected again at the bottom of
            // the loop from the new inBlock, so layers may nest in any order until an unknown type
            // appears.
            while (bt != VALRERELBuffType.BUF_UNKNOWN)
            {
                switch (bt)
                {
                    case VALRERELBuffType.BUF_TRANSPORTABLE:
                        mailHeader = new MailHeader();
                        // On success outBlock is the content after the mail header; a header that
                        // cannot be parsed is reported as a missing SDO header.
                        if (false == mailHeader.ParseBlock(inBlock, out outBlock))
                        {
                            resp.Code = Errors.ENoSDOHeader;
                            resp.Message = Msg.ENoSDOHeader;
                            return null;
                        }
                        System.DateTime sndDate;
                        // SND_DATE must be exactly four year digits followed by month, day, hour,
                        // minute and second with no separators; any other text leaves MsgDate
                        // unchanged.
                        if (DateTime.TryParseExact(
                               mailHeader.GetValue(MailHeader.HeaderKeys.SND_DATE),
                               "yyyyMMddHHmmss",
                               CultureInfo.InvariantCulture,
                               DateTimeStyles.None,
                               out sndDate))
                            doc.MsgDate = sndDate;
                        string strKvt; string strSide;

                        // The key's mere presence marks the message multisided. The position is
                        // parsed with "0" as the fallback, and a non-numeric value leaves
                        // RoutePosition as it was.
                        if (mailHeader.ContainsKey(MailHeader.HeaderKeys.ROUTEPOSITION))
                        {
                            doc.IsMultisided = true;
                            int routePos;
                            if (Int32.TryParse(
                                  mailHeader.GetValue(MailHeader.HeaderKeys.ROUTEPOSITION, "0"), out routePos))
                                doc.RoutePosition = routePos;
                        }

                        // Applies only when an SDO header layer was already processed earlier in
                        // this loop. For the two listed document types, the mail header's parties
                        // then replace the ones the SDO header set.
                        if (hasSDOHeader)
                        {
                            if (mailHeader.HdrKvtDocType == MailHeader.KvtDocType.UnifiedContainer ||
                                mailHeader.HdrKvtDocType == MailHeader.KvtDocType.ReSentRTFDoc)
                            {
                                // Это делается только если документ пришел по e-mail.
                                string edrpou = mailHeader.GetValue(MailHeader.HeaderKeys.SND_EDRPOU, string.Empty);
                                // An empty sender EDRPOU keeps the SDO values; the department is
                                // only taken together with its EDRPOU, and the receiver pair works
                                // the same way.
                                if (false == string.IsNullOrEmpty(edrpou))
                                {
                                    doc.Edrpou = edrpou;
                                    doc.Dept = mailHeader.GetValue(MailHeader.HeaderKeys.SND_DEPT, string.Empty);
                                }

                                edrpou = mailHeader.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU, string.Empty);
                                if (false == string.IsNullOrEmpty(edrpou))
                                {
                                    doc.RcvEdrpou = edrpou;
                                    doc.RcvDept = mailHeader.GetValue(MailHeader.HeaderKeys.RCV_DEPT, string.Empty);
                                }
                            }
                        }

                        // A non-numeric KVTTYPE or SIDESIGN value makes Convert.ToInt32 throw,
                        // which leaves this method through the exception rather than through resp.
                        if (mailHeader.TryGetValue(MailHeader.HeaderKeys.KVTTYPE.ToString(), out strKvt))
                            doc.KvtType = System.Convert.ToInt32(strKvt);

                        if (mailHeader.TryGetValue(MailHeader.HeaderKeys.SIDESIGN.ToString(), out strSide))
                            doc.SideSign = System.Convert.ToInt32(strSide);

                        // Move on to the content under the mail header for the next type check.
                        inBlock = outBlock;
                        break;

                    case VALRERELBuffType.BUF_ZPOSTTRANSPORTABLE:
                        if (false == sdoHeader.ParseBlock(inBlock, out outBlock))
                        {
                            resp.Code = Errors.ENoSDOHeader;
                            resp.Message = Msg.ENoSDOHeader;
                            return null;
                        }
                        // REQ_DCTP equal to 1 marks a document; any other value marks an answer.
                        doc.DocType = sdoHeader.REQ_DCTP == 1 ? PtnDocType.Doc : PtnDocType.Ans;
                        doc.FileName = sdoHeader.FILENAME;
                        doc.AnsFileName = sdoHeader.ANSWERID;
                        // For an answer the header's parties are swapped. A header with EDRPOU A
                        // and RCV_EDRPOU B gives the answer sender B and receiver A.
                        if (doc.DocType == PtnDocType.Ans)
                        {
                            doc.Edrpou = sdoHeader.RCV_EDRPOU;
                            doc.Dept = sdoHeader.RCV_DEPT;
                            doc.RcvEdrpou = sdoHeader.EDRPOU;
                            doc.RcvDept = sdoHeader.DEPT;
                        }
                        else
                        {
                            doc.Edrpou = sdoHeader.EDRPOU;
                            doc.Dept = sdoHeader.DEPT;
                            doc.RcvEdrpou = sdoHeader.RCV_EDRPOU;
                            doc.RcvDept = sdoHeader.RCV_DEPT;
                        }
                        doc.DocVer = sdoHeader.VER_DATA;
                        // Recorded so the check after the loop passes and so later mail headers
                        // may override the parties.
                        hasSDOHeader = true;
                        inBlock = outBlock;
                        break;

                    case VALRERELBuffType.BUF_UNI_SIGN:
                        // Verifies the signature; outBlock receives the signed content, which is
                        // examined next.
                        res = UniCryptWrapper.SignCheckValid(inBlock, out outBlock);
                        if (res != 0)
                        {
                            resp.Code = Errors.ECryptCheckSign;
                            resp.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
                            return null;
                        }
                        inBlock = outBlock;
                        break;

                    case VALRERELBuffType.BUF_VALREREL_CERTCRYPT:
                        // inBlock is passed by ref and is updated by the call itself, so no
                        // assignment from outBlock follows. Only the extracted certificate is kept
                        // for the later decrypt.
                        res = UniCryptWrapper.GetCryptCert(ref inBlock, out envelopedCert);
                        if (res != 0)
                        {
                            resp.Code = Errors.ECertCryptParse;
                            resp.Message = Msg.ECertCryptParse + " " + UniCryptWrapper.GetErrorStr(res);
                            return null;
                        }
                        break;

                    case VALRERELBuffType.BUF_UNI_CRYPT:
                        // With no receiver keys a UNI_CRYPT layer is an error, whereas the CADES
                        // branch below just stops unwrapping.
                        if (rcvKeys == null || rcvKeys.Count == 0)
                        {
                            resp.Code = Errors.ECryptDecryptErr;
                            resp.Message = string.Format(Msg.ECryptDecryptErr, Msg.MsgMissingCertOrKey);
                            return null;
                        }
                        // A separate response collects the decrypt error so its message can be
                        // wrapped into the ECryptDecryptErr text.
                        ResponseBase resDecrypt = new ResponseBase();
                        outBlock = Crypto.Decrypt(inBlock, envelopedCert, rcvKeys, resDecrypt);
                        if (resDecrypt.Code != Errors.OK)
                        {
                            resp.Code = Errors.ECryptDecryptErr;
                            resp.Message = string.Format(Msg.ECryptDecryptErr, resDecrypt.Message);
                            return null;
                        }
                        inBlock = outBlock;
                        break;

                    case VALRERELBuffType.BUF_CADES_CRYPT:
                        // Without keys the loop ends here and the still-encrypted block is what
                        // the method returns, provided an SDO header was seen.
                        if (rcvKeys == null || rcvKeys.Count == 0)
                        {
                            bt = VALRERELBuffType.BUF_UNKNOWN;
                            continue;
                        }
                        ResponseBase res2 = new ResponseBase();
                        List<UAExtCertInfo> certList;
                        // Besides the plain content, this also yields the envelope certificate and
                        // a list of certificate details.
                        outBlock = Crypto.CadesDecrypt(inBlock, out envelopedCert, rcvKeys, res2, out certList);
                        if (res2.Code != Errors.OK)
                        {
                            // When decryption fails for a received message that reported
                            // certificates, its DecryptCRTInfo list is created if absent before
                            // the error is returned.
                            if (doc != null && doc.GetType() == typeof(PtnRcvMessage) && certList != null && certList.Count > 0)
                            {
                                PtnRcvMessage rDoc = (PtnRcvMessage)doc;
                                if (rDoc.DecryptCRTInfo == null)
                                    rDoc.DecryptCRTInfo = new List<DecryptCertInfo>();
                            }
                            resp.Code = Errors.ECryptDecryptErr;
                            resp.Message = string.Format(Msg.ECryptDecryptErr, res2.Message);
                            return null;
                        }
                        inBlock = outBlock;
                        break;

                    case VALRERELBuffType.BUF_PACKED:
                        // A failed LZMA unpack is reported under the signature-check error code
                        // with the unpacking message.
                        if (false == Packed.UnpackXmlLZMA(inBlock, out outBlock))
                        {
                            resp.Code = Errors.ECryptCheckSign;
                            resp.Message = string.Format(Msg.ECryptCheckSign, Msg.MsgUnpackingError);
                            return null;
                        }
                        inBlock = outBlock;
                        break;

                    default:
                        // An unhandled type ends the loop; continue jumps straight to the while
                        // condition, skipping the re-detection at the bottom.
                        bt = VALRERELBuffType.BUF_UNKNOWN;
                        continue;
                }
                bt = UniCryptWrapper.Buffer_GetType(inBlock);
            }
            // Even when every layer unwrapped cleanly, a buffer without an SDO header fails. For
            // example, a block that is only signed ends with ENoSDOHeader.
            if (false == hasSDOHeader)
            {
                resp.Code = Errors.ENoSDOHeader;
                resp.Message = Msg.ENoSDOHeader;
                return null;
            }
            // inBlock now holds the innermost content reached, the payload below all recognised
            // layers.
            return inBlock;
        }

        /// <summary>Проверить заданный документ на тип и получить из него GLN отправителя и получателя.</summary>
        public static ResponseBase CheckEDIDoc(byte[] doc, out string sender, out string rcvr)
        {
            XmlDocument xd;
            XmlNode n;
            string docType;
            bool isComDoc;

            ResponseBase res = new ResponseBase();
            sender = null;
            rcvr = null;

            xd = new XmlDocument();
            try
            {
                // Any load failure, including malformed XML, is reported as ENoXmlDoc.
                using (MemoryStream ms = new MemoryStream(doc))
                    xd.Load(ms);
            }
            catch
            {
                res.Code = Errors.ENoXmlDoc;
                res.Message = Msg.ENoXmlDoc;
                return res;
            }
            if (null == xd.ChildNodes)
            {
                res.Code = Errors.ENoXmlDoc;
                res.Message = Msg.ENoXmlDoc;
                return res;
            }

            n = null;
            // Takes the first element child, i.e. the root, skipping the XML declaration, comments
            // and other non-element nodes.
            foreach (XmlNode nn in xd.ChildNodes)
            {
                if (nn.NodeType == XmlNodeType.Element)
                {
                    n = nn;
                    break;
                }
            }
            if (null == n)
            {
                res.Code = Errors.ENoXmlDoc;
                res.Message = Msg.ENoXmlDoc;
                return res;
            }

            docType = n.Name;
            if (string.IsNullOrEmpty(docType))
            {
                res.Code = Errors.ENoXmlDoc;
                res.Message = Msg.ENoXmlDoc;
                return res;
            }

            // For a ComDoc root the business document type is read from the text under
            // COMDOC_TYPE_XPATH. Here it is only checked to be present and non-empty.
            if (docType == COMDOC_HEADER)
            {
                // Читаем тип бизнес-документа
                n = xd.SelectSingleNode(COMDOC_TYPE_XPATH);
                if (null == n)
                {
                    res.Code = Errors.ENoXmlElementName;
                    res.Message = string.Format(Msg.ENoXmlElementName, COMDOC_TYPE_XPATH);
                    return res;
                }

                if ((null == n) || (null == n.FirstChild))
                {
                    res.Code = Errors.ENoXmlElementName;
                    res.Message = string.Format(Msg.ENoXmlElementName, COMDOC_TYPE_XPATH);
                    return res;
                }
                docType = n.FirstChild.Value;
                if (string.IsNullOrEmpty(docType))
                {
                    res.Code = Errors.ENoXmlElementName;
                    res.Message = string.Format(Msg.ENoXmlElementName, COMDOC_TYPE_XPATH);
                    return res;
                }

                isComDoc = true;
            }
            else
            {
                isComDoc = false;
            }

            if (isComDoc)
            {
                GetCOMDOCPartners(xd, out sender, out rcvr);
            }
            else
            {
                // For other documents no type is passed, so GetEDIPartners tries the status paths
                // first.
                GetEDIPartners(xd, null, out sender, out rcvr);
            }
            // The helpers' boolean results are not used; the out values are checked instead, with
            // the sender first. If both are missing, the result is ENoSndEdrpou.
            if (string.IsNullOrEmpty(sender))
            {
                res.Code = Errors.ENoSndEdrpou;
                res.Message = Msg.MsgNoSndEdrpou;
                return res;
            }
            if (string.IsNullOrEmpty(rcvr))
            {
                res.Code = Errors.ENoRcvEdrpou;
                res.Message = Msg.MsgNoRcvEdrpou;
                return res;
            }

            // Reaching here means both GLNs were found, and res is still the freshly created
            // response.
            return res;
        }

        /// <summary>В бизнес-документе типа ComDoc находит GLN отправителя и получателя.</summary>
        private static bool GetCOMDOCPartners(XmlDocument doc, out string sender, out string rcvr)
        {
            sender = null;
            rcvr = null;

            // Each matched partner node is searched for its first GLN element. The first partner
            // that has one supplies the sender and the next supplies the receiver.
            XmlNodeList list = doc.SelectNodes(COMDOC_PTN_XPATH);
            if (null == list)
                return false;

            foreach (XmlNode nl in list)
            {
                if (null != nl.ChildNodes)
                    foreach (XmlNode cn in nl.ChildNodes)
                    {
                        if (cn.NodeType != XmlNodeType.Element)
                            continue;
                        if (cn.Name != COMDOC_PTN_GLN_NODE)
                            continue;
                        // A GLN element with no child ends the search in this partner, so that
                        // partner contributes nothing.
                        if (null == cn.FirstChild)
                            break;

                        // The break after each assignment takes at most one GLN per partner node.
                        // With partners carrying X, Y and Z the result is sender X and receiver Y,
                        // and the outer loop stops.
                        if (null == sender)
                        {
                            sender = cn.FirstChild.Value;
                            break;
                        }

                        if (null != rcvr)
                            break;

                        rcvr = cn.FirstChild.Value;
                        break;
                    }
                if ((null != sender) && (null != rcvr))
                    break;
            }
            // True only when both values are non-empty; the out values are set even when this
            // returns false.
            return (false == string.IsNullOrEmpty(sender)) && (false == string.IsNullOrEmpty(rcvr));
        }

        /// <summary>Пытается найти в EDI-сообщении заданного типа EDI-элементы, несущие информацию о ГЛН.</summary>
        private static bool GetEDIPartners(XmlDocument doc, string docType, out string sender, out string rcvr)
        {
            XmlNode n;
            // Case-insensitive comparison against the status document type.
            bool isStatus = (0 == string.Compare(docType, EDI_STATUS_DOCTYPE, true));

            sender = null;
            rcvr = null;
            // Status-message paths are tried when no type is given, as from CheckEDIDoc, or when
            // the type is the status type.
            if (string.IsNullOrEmpty(docType) || isStatus)
            {
                n = doc.SelectSingleNode(EDI_STATUS_SND_XPATH);
                if ((null != n) && (null != n.FirstChild))
                    sender = n.FirstChild.Value;

                n = doc.SelectSingleNode(EDI_STATUS_RCV_XPATH);
                if ((null != n) && (null != n.FirstChild))
                    rcvr = n.FirstChild.Value;
            }
            // The general EDI paths are a fallback only when the status paths found neither party
            // and the type is not status. If one party was found, the other stays null.
            if ((null == sender) && (null == rcvr) && (false == isStatus))
            {
                n = doc.SelectSingleNode(EDI_SND_XPATH);
                if (null != n && n.FirstChild != null)
                    sender = n.FirstChild.Value;

                n = doc.SelectSingleNode(EDI_RCV_XPATH);
                if (null != n && n.FirstChild != null)
                    rcvr = n.FirstChild.Value;
            }
            return (false == string.IsNullOrEmpty(sender)) && (false == string.IsNullOrEmpty(rcvr));
        }

        /// <summary>Проверить документ типа МЕДОК.</summary>
        public static ResponseBase CheckMEDOCDoc(byte[] doc, out string sender, out string rcvr)
        {
            // Returns a freshly created response without setting its Code, and null sender and
            // receiver, whatever the input.
            ResponseBase res = new ResponseBase();
            sender = null;
            rcvr = null;
            return res;
        }

        /// <summary>Проверить документ на принадлежность гос. блокам ГДОК.</summary>
        public static ResponseBase CheckGovDoc(byte[] doc)
        {
            // Returns a freshly created response without examining doc.
            return new ResponseBase();
        }

        /// <summary>Получить шаблон документа.</summary>
        public static TmplResp GetTmpl(MeCallCtx mc, TmplReq req)
        {
            // Name used when logging exceptions from the RTF processing below.
            string method_name = "Ptn.GetTmpl";
            TmplResp resp = new TmplResp();

            DocTmpl tmpl;
            // Получаем шаблон документа из хранилища
            if (string.IsNullOrEmpty(req.TmplVersion))
            {
                var res = TmplResolver.GetTmplByCharCode(req.TmplCode, req.TmplOwnerCode);
                if (res.Code != Errors.OK)
                {
                    resp.Code = res.Code;
                    resp.Message = res.Message;
                    return resp;
                }

                tmpl = res.Tmpl;
            }
            else
            {
                var res = TmplResolver.GetTmplByVersion(req.TmplVersion);
                if (res.Code != Errors.OK)
                {
                    resp.Code = res.Code;
                    resp.Message = res.Message;
                    return resp;
                }

                tmpl = res.Tmpl;
            }

            // resp is replaced by the stored template content; on error that response is returned
            // directly.
            resp = TmplResolver.GetTempalte(tmpl);
            if (resp.Code != Errors.OK)
                return resp;

            // Failures while parsing the RTF template are logged and swallowed, so resp keeps the
            // code from GetTempalte and only the fields filled before the failure.
            try
            {
                PRtfDoc rtfDoc = new PRtfDoc();
                rtfDoc.LoadTemplateFromTmpl(resp);
                resp.AutoEdition = IsAutoEdittion(rtfDoc.Doc);
                resp.ForbidEdition = IsForbidEdittion(rtfDoc.Doc);
                // NoRoute and NoSigners equal to 0 request route and signers. Multisidedness is
                // computed when either one is requested, and SidesCount only when it is true.
                if (req.NoRoute == 0 || req.NoSigners == 0)
                {
                    if (req.NoRoute == 0)
                        resp.Route = GetRouteSides(rtfDoc.Doc);
                    resp.IsMultisided = IsMultisided(rtfDoc.Doc);
                    if (resp.IsMultisided)
                        resp.SidesCount = GetSidesCount(rtfDoc.Doc);

                    if (req.NoSigners == 0 && rtfDoc.Doc.SignQueueList != null && rtfDoc.Doc.SignQueueList.Count > 0)
                    {
                        // Signers pair each queue entry with the DRFO at the same index. Queues 1,
                        // 2, 3 with a single DRFO give three signers, and only the first has a
                        // DRFO.
                        int[] queues = rtfDoc.Doc.SignQueueList.ToArray();
                        string[] drfos = rtfDoc.Doc.SignQueueDRFOList == null ? null :
                            rtfDoc.Doc.SignQueueDRFOList.ToArray();
                        resp.Signers = new List<TmplSigner>(queues.Length);
                        for (int i = 0; i < queues.Length; i++)
                        {
                            TmplSigner ts = new TmplSigner { CertType = queues[i] };
                            if (drfos != null && drfos.Length > i)
                                ts.DRFO = drfos[i];
                            resp.Signers.Add(ts);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                EdiLogger.LogException(method_name, exception);
            }
            return resp;
        }

        /// <summary>Получить из шаблона метаданные.</summary>
        private static void GetTmplSubject(
            byte[] tmpl, out string charCode, out string name, out int docType, out Guid guid, out byte[] body)
        {
            // Errors from loading the XML are not caught here; like the explicit throws below,
            // they reach PublishTmpl's catch and become EException with their message.
            XmlDocument xd = new XmlDocument();
            using (MemoryStream ms = new MemoryStream(tmpl))
                xd.Load(ms);
            var testNode = xd.SelectSingleNode("TEMPLATE");

            if (null == testNode)
                throw new Exception(string.Format(Msg.ENoXmlElementName, "TEMPLATE"));

            var attr = testNode.Attributes.GetNamedItem("CHARCODE");
            if ((null == attr) || (string.IsNullOrEmpty(attr.Value)))
                throw new Exception(Msg.MsgNoCharcode);
            charCode = attr.Value;

            attr = testNode.Attributes.GetNamedItem("NAME");
            if ((null == attr) || (string.IsNullOrEmpty(attr.Value)))
                throw new Exception(Msg.MsgNoDocName);
            name = attr.Value;

            // SDOCTYPE must be present and parse as an integer; whether it names a known SDoc is
            // checked by the caller.
            attr = testNode.Attributes.GetNamedItem("SDOCTYPE");
            if (null == attr)
                throw new Exception(string.Format(Msg.EDocTypeInvalid, string.Empty));
            if (false == Int32.TryParse(attr.Value, out docType))
                throw new Exception(string.Format(Msg.EDocTypeInvalid, string.Empty));

            attr = testNode.Attributes.GetNamedItem("GUID");
            if ((null == attr) || (string.IsNullOrEmpty(attr.Value)))
                throw new Exception(Msg.MsgNoDocGuid);
            try
            {
                // The Guid constructor throws on malformed text, and that is rethrown with the
                // missing-GUID message.
                guid = new Guid(attr.Value);
            }
            catch
            {
                throw new Exception(Msg.MsgNoDocGuid);
            }

            // Ищем встроенный документ в секции CDATA
            string base64Body;
            // The embedded body is the non-empty CDATA data of the first child if there is one,
            // else the first child's Value, which is null for an element child.
            XmlCDataSection sect = testNode.FirstChild as XmlCDataSection;
            if ((null == sect) || (string.IsNullOrEmpty(sect.Data)))
            {
                if (null != testNode.FirstChild)
                    base64Body = testNode.FirstChild.Value;
                else
                    base64Body = null;
            }
            else
                base64Body = sect.Data;

            // The embedded text is converted to UTF-8 bytes without decoding; with no embedded
            // text the whole template bytes become the body.
            if (false == string.IsNullOrEmpty(base64Body))
                body = Encoding.UTF8.GetBytes(base64Body);
            else
                body = tmpl;
        }

        /// <summary>Опубликовать шаблон документа.</summary>
        public static PtnPublishTmplResp PublishTmpl(MeCallCtx mc, PtnPublishTmplReq req, IMeLic meLic, ISdoSvc sdoSvc)
        {
            string method_name = "Ptn.PublishTmpl";
            PtnPublishTmplResp resp = new PtnPublishTmplResp();

            // The licence check runs only when a licence object is supplied, and a refused EDRPOU
            // leads to ModelBase.ThrowInvalidLic.
            if ((meLic != null) && (false == meLic.CanProc(req.Edrpou, null)))
                ModelBase.ThrowInvalidLic();

            // Получаем шаблон документа из публикуемого тела.
            string charCode, name;
            int docType;
            Guid guid;
            byte[] tmpl;
            try
            {
                GetTmplSubject(req.Body, out charCode, out name, out docType, out guid, out tmpl);
            }
            catch (Exception ex)
            {
                resp.Code = Errors.EException;
                resp.Message = ex.Message;
                return resp;
            }

            // Проверяем тип документа.
            if (false == Enum.IsDefined(typeof(SDoc), docType))
            {
                resp.Code = Errors.EDocTypeInvalid;
                resp.Message = string.Format(Msg.EDocTypeInvalid, docType);
                return resp;
            }

            // Создаем подпись нашего шаблона.
            var rsign = Crypto.MakeGovSign(
                mc,
                new GovSignReq
                {
                    Body = tmpl,
                    Cert = req.Cert,
                    Key = req.Key,
                    Token = req.Token,
                    Password = req.Password,
                    CheckVoName = false,
                },
                null,
                false, // OnlySignCerts
                false  // MakeCryptCerts
                );
            if (rsign.Code != Errors.OK)
            {
                resp.Code = rsign.Code;
                resp.Message  = rsign.Message;
                return resp;
            }

            // Шаблон кладем в контейнер.
            byte[] ediMsg;
            using (MemoryStream ms = new MemoryStream())
            {
                // The container holds one TEMPLATE item whose body is the signed template and
                // whose header carries the metadata taken from the template plus the owner name
                // from the request.
                EdiMessage.ToStream(ms, new[]
                {
                    new EdiMessageItem
                    {
                         ItemType = EdiMsgItemType.TEMPLATE,
                         Body = rsign.Body,
                         Header = new Dictionary<string, string>
                         {
                              { "OPERTYPE",   "1" },
                              { "CHARCODE",   charCode },
                              { "GB_NAME",    name },
                              { "OWNER_SH_NAME", req.Name },
                              { "GB_ACCESS",  "2" },
                              { "GB_DOCTYPE", docType.ToString() },
                              { "P_GLOBAL_ID",    guid.ToString()},
                         }
                    }
                });
                ediMsg = ms.ToArray();
            }

            byte[] sdoResp;
            int ret = sdoSvc.SdoPublishGlobalTemplate(ediMsg, out sdoResp);
            // A zero return is success, and resp is returned unchanged.
            if (ret == 0)
                return resp;

            //  на случай ошибок декодируем xml(sdoResp) на наличие ERROR
            resp.Code = Errors.EPublishTmplError;
            // The nonzero code is shown in hexadecimal; a return of 255 gives "0xFF". This message
            // stays unless the service reply carries an ERROR.
            resp.Message = string.Format(Msg.EPublishTmplError, "0x" + ret.ToString("X"));
            if (null != sdoResp)
            {
                XmlDocument xr = new XmlDocument();
                try
                {
                    using (MemoryStream ms = new MemoryStream(sdoResp))
                        xr.Load(ms);
                    // The message is replaced by the text of the first ERROR element under any
                    // TEMPLATE/RESULT. Parse failures are only logged, so the hexadecimal message
                    // remains.
                    XmlNodeList nl = xr.DocumentElement.SelectNodes("//TEMPLATE/RESULT");
                    foreach (XmlNode node in nl)
                    {
                        XmlNode nlOwner = node.SelectSingleNode("ERROR");
                        if (nlOwner != null)
                        {
                            resp.Message = nlOwner.InnerText;
                            break;
                        }
                    }
                }
                catch (Exception exception)
                {
                    EdiLogger.LogException(method_name, exception);
                }
            }

            return resp;
        }

        /// <summary>Создать KVT-документ.</summary>
        public static PtnMakeKvtResp MakeKvt(MeCallCtx mc, PtnMakeKvtReq req, IMeLic meLic, out string kvtText)
        {
            string method_name = "Ptn.MakeKvt";
            EdiLogger.LogEnter(method_name);

            PtnMakeKvtResp resp = new PtnMakeKvtResp();

            // Null request fields become empty strings so the receipt text and XML elements always
            // have a value.
            string fileName = req.FileName ?? string.Empty;
            string edrpou = req.Edrpou ?? string.Empty;
            string dept = req.Dept ?? string.Empty;
            string edrpouName = req.EdrpouName ?? string.Empty;
            string rcvEdrpou = req.RcvEdrpou ?? string.Empty;
            string rcvDept = req.RcvDept ?? string.Empty;
            string rcvEdrpouName = req.RcvEdrpouName ?? string.Empty;
            string userRef = req.KvtText ?? string.Empty;
            string docName = req.DocName ?? string.Empty;
            // Local date and time in the same day.month.year form that GetKvtTextAndDate parses
            // back from CreateDate.
            string nowDate = DateTime.Now.ToString(@"dd\.MM\.yyyy");
            string nowTime = DateTime.Now.ToString(@"HH\:mm\:ss");

            string txt;
            kvtText = string.Empty;

            // Edrpou makes the receipt, RcvEdrpou gets it: a delivery receipt passes RcvEdrpou's
            // fields first, the others Edrpou's; each text places them by their numbers.
            if (req.KvtType == MakeKvtType.Received)
            {
                // A null KvtLang counts as "UK"; any other language, compared case-insensitively,
                // selects the second text variant.
                string str = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                   Msg.PtnKvtDuk : Msg.PtnKvtDru;
                txt = string.Format(str, rcvEdrpou, rcvDept, rcvEdrpouName, edrpou, dept,
                   edrpouName, nowDate, nowTime, docName);
            }
            else if (req.KvtType == MakeKvtType.Accept)
            {
                string str = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                   Msg.PtnKvtAuk : Msg.PtnKvtAru;
                // When the caller gave no reason, a default text in the chosen language is used.
                if (string.IsNullOrEmpty(userRef))
                {
                    userRef = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                    Msg.PtnKvtADefaultuk : Msg.PtnKvtADefaultru;
                }
                txt = string.Format(str, edrpou, dept, rcvEdrpou, rcvDept, nowDate, nowTime, docName, userRef);
            }
            else if (req.KvtType == MakeKvtType.Revoke)
            {
                string str = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                      Msg.PtnKvtRevokeduk : Msg.PtnKvtRevokedru;
                if (string.IsNullOrEmpty(userRef))
                {
                    userRef = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                       Msg.PtnKvtRevokedDefaultuk : Msg.PtnKvtRevokedDefaultru;
                }
                txt = string.Format(str, edrpou, dept, rcvEdrpou, rcvDept, nowDate, nowTime, docName, userRef);
            }
            else
            { // Reject
                string str = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                   Msg.PtnKvtRuk : Msg.PtnKvtRru;
                if (string.IsNullOrEmpty(userRef))
                {
                    userRef = ((req.KvtLang ?? "UK").ToUpper() == "UK") ?
                       Msg.PtnKvtRDefaultuk : Msg.PtnKvtRDefaultru;
                }
                txt = string.Format(str, edrpou, dept, rcvEdrpou, rcvDept, nowDate, nowTime, docName, userRef);
            }
            kvtText = txt;

            // The capacity is only a starting size; the stream grows as needed.
            using (MemoryStream ms = new MemoryStream(txt.Length + 512))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                // Code page 1251 is written into the XML declaration and used for the bytes.
                // CloseOutput false keeps the stream open after the writer is disposed, so ToArray
                // reads the flushed data.
                settings.Encoding = Encoding.GetEncoding(1251);
                settings.CloseOutput = false;
                using (XmlWriter xw = XmlWriter.Create(ms, settings))
                {
                    xw.WriteStartDocument();
                    xw.WriteStartElement(@"UniRpl");
                    xw.WriteElementString(@"FileName", fileName);
                    // Each status letter is the one GetKvtType maps back; a type outside these
                    // four writes no Status element.
                    if (req.KvtType == MakeKvtType.Received)
                    {
                        xw.WriteElementString(@"Status", @"D");
                    }
                    else if (req.KvtType == MakeKvtType.Accept)
                    {
                        xw.WriteElementString(@"Status", @"A");
                    }
                    else if (req.KvtType == MakeKvtType.Reject)
                    {
                        xw.WriteElementString(@"Status", @"R");
                    }
                    else if (req.KvtType == MakeKvtType.Revoke)
                    {
                        xw.WriteElementString(@"Status", @"REVOKED");
                    }
                    // OutId falls back to DocId, and the element is omitted when both are empty.
                    string outId = req.OutId;
                    if (string.IsNullOrEmpty(outId))
                        outId = req.DocId;
                    if (!string.IsNullOrEmpty(outId))
                        xw.WriteElementString(@"OutId", outId);

                    xw.WriteElementString(@"Msg", txt);
                    xw.WriteElementString(@"CreateDate", DateTime.Now.ToString(@"dd\.MM\.yyyy"));
                    // Num and Charcode are skipped only when null; an empty string still writes an
                    // empty element.
                    if (req.DocNum != null)
                        xw.WriteElementString(@"Num", req.DocNum);
                    if (req.DocCharCode != null)
                        xw.WriteElementString(@"Charcode", req.DocCharCode);

                    xw.WriteEndElement();
                    xw.WriteEndDocument();
                }

                resp.Body = ms.ToArray();
            }

            // With SignKvt the signing result replaces code, message and body; otherwise Body is
            // the unsigned XML and Code is untouched.
            if (req.SignKvt)
            {
                // Подписать КВИТАЦИЮ
                PtnSignReq signReq = new PtnSignReq();
                signReq.Body = resp.Body;
                signReq.Cert = req.Cert;
                signReq.Key = req.Key;
                signReq.Token = req.Token;
                signReq.Password = req.Password;
                PtnSignResp signed = Sign(mc, signReq, meLic);
                resp.Code = signed.Code;
                resp.Message = signed.Message;
                resp.Body = signed.Body;
            }

            // LogLeave logs the exit and hands back resp as the method's result.
            return EdiLogger.LogLeave(method_name, resp);
        }

        /// <summary>Получить из KVT-документа текст квитанции и дату.</summary>
        public static ResponseBase GetKvtTextAndDate(byte[] kvt, out DateTime? kvtDate, out string kvtText)
        {
            ResponseBase resp = new ResponseBase();
            kvtDate = null;
            kvtText = null;

            // A null receipt is rejected with EException and no message.
            if (null == kvt)
            {
                resp.Code = Errors.EException;
                return resp;
            }

            // Removes any envelope around the receipt; res.Text holds the inner UniRpl XML that
            // MakeKvt produced.
            ParseMsgResp res = Crypto.ParseBlock(kvt, null, false);
            if (res.Code != Errors.OK)
            {
                resp.Code = res.Code;
                resp.Message = res.Message;
                return resp;
            }
            kvt = res.Text;
            try
            {
                XmlDocument doc = new XmlDocument();
                using (MemoryStream ms = new MemoryStream(kvt))
                    doc.Load(ms);
                XmlNode nCreateDate = doc.SelectSingleNode("UniRpl/CreateDate");
                DateTime dt;
                // CreateDate must match day.month.year exactly; otherwise kvtDate stays null while
                // the call still succeeds.
                if ((null != nCreateDate) && (null != nCreateDate.FirstChild) &&
                    (DateTime.TryParseExact(
                         nCreateDate.FirstChild.Value, @"dd\.MM\.yyyy",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)))
                    kvtDate = dt;

                XmlNode nMsg = doc.SelectSingleNode("UniRpl/Msg");
                if ((null != nMsg) && (null != nMsg.FirstChild))
                    kvtText = nMsg.FirstChild.Value;

                resp.Code = Errors.OK;
            }
            catch
            {
                resp.Code = Errors.EException;
            }
            return resp;
        }

        /// <summary>Получает тип квитанции.</summary>
        internal static MakeKvtType? GetKvtType(byte[] kvt)
        {
            if (null == kvt)
                return null;

            // Any failure to unwrap or load the receipt yields null instead of an error code.
            ParseMsgResp res = Crypto.ParseBlock(kvt, null, false);
            if (res.Code != Errors.OK)
                return null;

            kvt = res.Text;
            XmlDocument doc = new XmlDocument();
            try
            {
                using (MemoryStream ms = new MemoryStream(kvt))
                    doc.Load(ms);
            }
            catch
            {
                return null;
            }
            XmlNode nStatus = doc.SelectSingleNode("UniRpl/Status");
            if ((null == nStatus) || (null == nStatus.FirstChild) || (null == nStatus.FirstChild.Value))
                return null;

            // The match is case-insensitive through ToUpper. D, A, R and REVOKED invert what
            // MakeKvt writes, the href statuses are also recognised, and any other value gives
            // null.
            switch (nStatus.FirstChild.Value.ToUpper())
            {
                case "D": return MakeKvtType.Received;
                case "A": return MakeKvtType.Accept;
                case "R": return MakeKvtType.Reject;
                case "REVOKED": return MakeKvtType.Revoke;
                case "SIGNHREF": return MakeKvtType.SignHref;
                case "SENDHREF": return MakeKvtType.SendHref;
                case "HREFAPPROVED": return MakeKvtType.HrefApproved;
                case "HREFNOTAPPROVED": return MakeKvtType.HrefNotApproved;
                default: return null;
            }
        }
        #endregion
    }
}
