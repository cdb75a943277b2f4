/*
 * Validates, signs, encrypts and sends tax-style XML documents to two remote document services,
 * and fetches, decrypts and sorts what those services return. For outgoing documents, the body is
 * first unwrapped from any signature layers and parsed as XML. It must then pass the form-code
 * check, and a file name is built from its header tags. After the meLic check it is encrypted to a
 * service certificate and sent, prefixed by a MailHeader block. Mailbox calls (list, receive,
 * delete, mark) send an identifier signed with the caller's key through Crypto.MakeGovSign. Every
 * method reports failure through Code and Message, and a nonzero Code stops the flow. The only
 * shared state is the RK-service certificate, cached in static fields for four hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using LibEdi;

namespace Edi.Models
{
    /// <summary>
    /// Static, with no instance state; every method either works on its arguments or reads the
    /// cached certificate held at the end of the class.
    /// </summary>
    public static class GovImpl
    {
        /// <summary>
        /// Strips nested signature envelopes with ClearSigns and loads what remains as XML.
        /// XmlDocument.Load throws on a body that is not well-formed XML, and Sign, SignEx and Send
        /// let that exception escape.
        /// </summary>
        private static XmlDocument GetXmlDocFromBody(byte[] body)
        {
            XmlDocument xmlDoc = new XmlDocument();
            using (MemoryStream strXml = new MemoryStream(ClearSigns(body)))
            {
                xmlDoc.Load(strXml);
            }

            return xmlDoc;
        }

        /// <summary>
        /// Decides whether a document may be processed. Callers read a Code of 0 as allowed and
        /// anything else as refused. A document with an Answer element anywhere is accepted at
        /// once. Otherwise DECLARHEAD must supply C_DOC, C_DOC_SUB and C_DOC_VER, joined into an
        /// eight-character code. Example: C_DOC "J12", C_DOC_SUB "10", C_DOC_VER "5" give "J12" +
        /// "010" + "05" = "J1201005", whose first six characters "J12010" are on the list.
        /// </summary>
        private static Xchg.ResponseBase CanProcForm(XmlDocument xmlDoc)
        {
            StringBuilder strCd = new StringBuilder(8);

            Xchg.ResponseBase res = new Xchg.ResponseBase();

            // Answer documents skip the form-code list entirely; MakeRKAns builds documents with
            // this root.
            if (xmlDoc.SelectSingleNode("//Answer") != null)
                return res;
            
            // When neither Answer nor DECLAR is present, strCd stays empty, fails the length test
            // below and ends in ECharCode.
            if (xmlDoc.SelectSingleNode("//DECLAR") != null)
            {
                XmlNode node = xmlDoc.SelectSingleNode("//DECLAR/DECLARHEAD/C_DOC");
                // A missing or empty C_DOC, C_DOC_SUB or C_DOC_VER yields ECharCode.
                if (node == null || node.FirstChild == null || string.IsNullOrEmpty(node.FirstChild.Value))
                    return new Xchg.ResponseBase() { Code = Errors.ECharCode, Message = Msg.ECharCode };

                strCd.Append(node.FirstChild.Value);
                node = xmlDoc.SelectSingleNode("//DECLAR/DECLARHEAD/C_DOC_SUB");
                if (node == null || node.FirstChild == null || string.IsNullOrEmpty(node.FirstChild.Value))
                    return new Xchg.ResponseBase() { Code = Errors.ECharCode, Message = Msg.ECharCode };

                // PadLeft never truncates. A sub-code longer than three characters, or a C_DOC
                // that is not exactly three characters, therefore gives a length other than 8, and
                // the document is refused.
                strCd.Append(node.FirstChild.Value.PadLeft(3, '0'));
                node = xmlDoc.SelectSingleNode("//DECLAR/DECLARHEAD/C_DOC_VER");
                if (node == null || node.FirstChild == null || string.IsNullOrEmpty(node.FirstChild.Value))
                    return new Xchg.ResponseBase() { Code = Errors.ECharCode, Message = Msg.ECharCode };

                strCd.Append(node.FirstChild.Value.PadLeft(2, '0'));
            }

            if (strCd.Length == 8)
            {
                // Upper-casing lets lower-case letters in C_DOC match. Only the first six
                // characters are compared, so the two version digits never affect acceptance.
                string code = strCd.ToString().ToUpper().Substring(0, 6);
                switch (code)
                {
                    case "J12010":
                    case "F12010":
                    case "J12012":
                    case "F12012":
                    case "J13001":
                    case "F13001":
                    case "J13201":
                    case "F13201":
                    case "J14001":
                    case "F14001":
                    case "J13012":
                    case "F13012":
                    case "J14012":
                    case "F14012":
                    case "J14023":
                    case "F14023":
                    case "J12032":
                    case "F12032":
                    case "J12033":
                    case "F12033":
                    case "J13042":
                    case "F13042":
                    case "J14042":
                    case "F14042":
                    case "J13041":
                    case "F13041":
                    case "J02104":
                    case "F02104":
                    case "J13052":
                    case "F13052":
                    case "J13023":
                    case "F13023":
                    case "J02103":
                    case "F02103":
                    case "J02109":
                        return res;
                } // switch
            }

            // Reached by a code that is not listed, by a wrong length, or by a document with
            // neither root element.
            return new Xchg.ResponseBase() { Code = Errors.ECharCode, Message = Msg.ECharCode };
        }

        /// <summary>
        /// Form-checks the unwrapped body, then signs through Crypto.MakeGovSign with the caller's
        /// meLic. The signer gets the request untouched, with its original possibly signed body,
        /// not the unwrapped copy used for the check.
        /// </summary>
        public static Xchg.GovSignResp Sign(MeCallCtx mc, Xchg.GovSignReq req, IMeLic meLic)
        {
            Xchg.ResponseBase respCanProcForm = CanProcForm(GetXmlDocFromBody(req.Body));
            if (respCanProcForm.Code != 0)
                return new Xchg.GovSignResp() { Code = respCanProcForm.Code, Message = respCanProcForm.Message };

            return Crypto.MakeGovSign(mc, req, meLic);
        }

        /// <summary>
        /// Same check-then-delegate pattern as Sign, handing off to Crypto.MakeGovSignEx and
        /// copying any refusal into a GovSignExResp.
        /// </summary>
        public static Xchg.GovSignExResp SignEx(MeCallCtx mc, Xchg.GovSignExReq req, IMeLic meLic)
        {
            Xchg.ResponseBase respCanProcForm = CanProcForm(GetXmlDocFromBody(req.Body));
            if (respCanProcForm.Code != 0)
                return new Xchg.GovSignExResp() { Code = respCanProcForm.Code, Message = respCanProcForm.Message };

            return Crypto.MakeGovSignEx(mc, req, meLic);
        }

        /// <summary>
        /// Sends a declaration to the mailbox service. The order is parse, form check, file name
        /// and TIN from the header, license, encryption, header plus ciphertext, and DfsSend. A
        /// nonzero Code at any step returns before anything is sent.
        /// </summary>
        public static Xchg.GovSendResp Send(MeCallCtx mc, Xchg.GovSendReq req, IMeLic meLic, IGovDfsSvc dfsSvc)
        {
            Xchg.GovSendResp res = new Xchg.GovSendResp();
            XmlDocument xmlDoc = GetXmlDocFromBody(req.Body);

            Xchg.ResponseBase respCanProcForm = CanProcForm(xmlDoc);
            if (respCanProcForm.Code != 0)
                return new Xchg.GovSendResp() { Code = respCanProcForm.Code, Message = respCanProcForm.Message };

            string edrpou;
            // MakeFileName throws when DECLARHEAD or any required tag is missing; Send does not
            // catch it. The file name is stored in res before any later failure, so an error
            // response can still carry it.
            res.FileName = MakeFileName(xmlDoc, out edrpou);
            // A non-empty Edrpou in the request overrides the TIN from the XML, for both the
            // license check and the mail header.
            if (!string.IsNullOrEmpty(req.Edrpou))
                edrpou = req.Edrpou;

            if (!meLic.CanProc(edrpou, null))
                ModelBase.ThrowInvalidLic();

            // Encrypt receives res and records its own failure there, so the returned bytes are
            // only used after res.Code is checked. The original req.Body is encrypted, not the
            // unwrapped XML.
            byte[] buf = Crypto.Encrypt(req.Body, LibEdi.Cfg.DFS.Cert, req.Cert, req.Key, req.Token, req.Password, res);
            if (res.Code != 0)
                return res;

            // The plain header block goes first and the ciphertext follows it. Example: a 200-byte
            // header and 1000 bytes of ciphertext give a 1200-byte array with the ciphertext
            // starting at offset 200.
            byte[] content = MakeHeader(res.FileName, edrpou).GetBlock();
            int l1 = content.Length;
            Array.Resize(ref content, l1 + buf.Length);
            Buffer.BlockCopy(buf, 0, content, l1, buf.Length);
            // Only a failed send changes res; on success res keeps the Code left by Encrypt
            // together with the file name.
            Xchg.ResponseBase respGfuSend = dfsSvc.DfsSend(res.FileName, req.EMail, content);

            if (respGfuSend.Code != 0)
            {
                res.Code = respGfuSend.Code;
                res.Message = respGfuSend.Message;
            }

            return res;
        }

        /// <summary>
        /// Tells whether an eight-character form code belongs to the listed receipt forms, by its
        /// first six characters. Null or any length other than 8 counts as a receipt. Unlike
        /// CanProcForm, the comparison here is case-sensitive.
        /// </summary>
        public static bool IsKvtDoc(string charcode)
        {
            if (charcode == null || charcode.Length != 8)
                return true;

            switch (charcode.Substring(0, 6))
            {
                case "J14991":
                case "F14991":
                case "S14991":
                case "J14911":
                case "F14911":
                case "J14992":
                case "F14992":
                case "S14992":
                case "S14993":
                case "F14993":
                case "J14993":
                case "J14909":
                case "F14909":
                case "F14994":
                case "J14994":
                    // Listed codes break out of the switch to the common true result; every other
                    // code returns false.
                    break;
                default:
                    return false;
            }

            return true;
        }

        public static Xchg.GovRcvResp Receive(MeCallCtx mc, Xchg.GovRcvReq req, IMeLic meLic, IGovDfsSvc dfsSvc)
        {
            // Получить список документов с ID, отправленных владельцу сертификата
            Xchg.GovRcvResp res = new Xchg.GovRcvResp() { RequestId = req.RequestId };

            // Callers may give a single Cert/Key/Token/Password instead of a group; it is wrapped
            // as a one-item group so the rest of the method only reads CertKeyGroup. This changes
            // the request object itself.
            if (req.CertKeyGroup == null || req.CertKeyGroup.Count == 0)
                req.CertKeyGroup = new Xchg.CertKeyList() { new Xchg.CertKeyListItem()
                {
                    Cert = req.Cert,
                    Key = req.Key,
                    Token = req.Token,
                    Password = req.Password
                } };

            // The first group item decides whose mailbox is read; its certificate must decode, or
            // the method stops with EGetCertInfo.
            int ucr = UniCryptWrapper.UCL_Cert_GetStructB(req.CertKeyGroup[0].Cert, out UACertInfo cInfo);
            if (ucr != 0)
            {
                res.Code = Errors.EGetCertInfo;
                res.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(ucr));
                return res;
            }

            // EDRPOU is preferred and DRFO is used when EDRPOU is empty; the same choice becomes
            // the signed identifier below.
            if (!meLic.CanProc(string.IsNullOrEmpty(cInfo.EDRPOU) ? cInfo.DRFO : cInfo.EDRPOU, null))
                ModelBase.ThrowInvalidLic();

            Encoding enc1251 = Encoding.GetEncoding(1251);
            // The identifier is encoded as code page 1251 and signed with the first group item's
            // key. gsr is reused for every gate id in the loop below, and only its Body changes.
            Xchg.GovSignReq gsr = new Xchg.GovSignReq()
            {
                Body = enc1251.GetBytes(string.IsNullOrEmpty(cInfo.EDRPOU) ? cInfo.DRFO : cInfo.EDRPOU),
                Cert = req.CertKeyGroup[0].Cert,
                Key = req.CertKeyGroup[0].Key,
                Token = req.CertKeyGroup[0].Token,
                Password = req.CertKeyGroup[0].Password
            };

            Xchg.GovSignResp signResp = Crypto.MakeGovSign(mc, gsr, null, false, false);
            if (signResp.Code != 0)
            {
                res.Code = signResp.Code;
                res.Message = signResp.Message;
                return res;
            }

            byte[] edrpouSigned = signResp.Body, content;

            string[] sas = null;
            int l1 = 0;

            // sas receives the gate ids of waiting messages. A null list is treated as an empty
            // mailbox and returns an empty, successful response.
            Xchg.ResponseBase gfuResp = dfsSvc.DfsGetMessagesEx(edrpouSigned, req.EMail, out sas);
            if (gfuResp.Code != 0)
            {
                res.Code = gfuResp.Code;
                res.Message = gfuResp.Message;
                return res;
            }

            if (sas != null)
            {
                // Each gate id is signed separately and exchanged for that message's content.
                // Results accumulate in res.Doc and res.Kvt across all ids.
                foreach (string sa in sas)
                {
                    gsr.Body = enc1251.GetBytes(sa);
                    signResp = Crypto.MakeGovSign(mc, gsr, null, false, false);
                    if (signResp.Code != 0)
                    {
                        res.Code = signResp.Code;
                        res.Message = signResp.Message;
                        return res;
                    }

                    try
                    {
                        // An exception here stops the whole loop with HasMore set, while a nonzero
                        // Code from the service stops it without HasMore. Items gathered before
                        // either stop are still returned.
                        gfuResp = dfsSvc.DfsReceive(signResp.Body, out _, out content);
                    }
                    catch (Exception ex)
                    {
                        res.Code = Errors.EException;
                        res.Message = ex.ToString();
                        res.HasMore = true;
                        break;
                    }

                    if (gfuResp.Code != 0)
                    {
                        res.Code = gfuResp.Code;
                        res.Message = gfuResp.Message;
                        break;
                    }

                    Xchg.ParseMsgResp[] psrs;
                    try
                    {
                        // One received block may yield several parsed messages; the whole group of
                        // keys is passed for parsing. An empty result moves on to the next gate
                        // id.
                        psrs = Crypto.ParseBlockMulti(content, req.CertKeyGroup, false);
                    }
                    catch (Exception ex)
                    {
                        res.Code = Errors.EException;
                        res.Message = ex.ToString();
                        break;
                    }

                    if (psrs == null || psrs.Length == 0)
                        continue;

                    foreach (Xchg.ParseMsgResp psr in psrs)
                    {
                        // Zip-content messages are not returned; the gate id is deleted from the
                        // mailbox instead, and the outcome of that Delete is discarded.
                        if (psr.IsZipContent)
                        {
                            Xchg.GovDelReq delReq = new Xchg.GovDelReq()
                            {
                                GateId = sa,
                                Cert = req.CertKeyGroup[0].Cert,
                                Key = req.CertKeyGroup[0].Key,
                                Token = req.CertKeyGroup[0].Token,
                                Password = req.CertKeyGroup[0].Password
                            };
                            _ = Delete(mc, delReq, dfsSvc);
                        }
                        else
                        {
                            Xchg.GovRcvDocItem doc = new Xchg.GovRcvDocItem
                            {
                                GateId = sa
                            };

                            try
                            {
                                // ProcessBlock copies psr.Code and Message into res, so res
                                // carries the values of the most recently processed message, and
                                // an exception overrides them.
                                ProcessBlock(psr, doc, res);
                            }
                            catch (Exception ex)
                            {
                                res.Code = Errors.EException;
                                res.Message = ex.ToString();
                            }

                            // XML text whose form code is not a receipt goes to Doc with KvtNum
                            // and FinKvt cleared. Everything else goes to Kvt: empty text, non-XML
                            // text and receipt forms. The text is re-encoded as code page 1251
                            // only to read its form code.
                            if (!string.IsNullOrEmpty(doc.Text) && doc.Text.StartsWith("<?xml") && !IsKvtDoc(PtnImpl.GetXmlCharCode(Encoding.GetEncoding(1251).GetBytes(doc.Text))))
                            {
                                if (res.Doc == null)
                                    res.Doc = new List<Xchg.GovRcvDocItem>();

                                doc.KvtNum = null;
                                doc.FinKvt = null;

                                res.Doc.Add(doc);
                            }
                            else
                            {
                                // With ParseKvt set, XML receipts get a readable summary from
                                // GovXmlKvtToText, plain text is copied as is, and any exception
                                // falls back to the raw text.
                                if (req.ParseKvt && !string.IsNullOrEmpty(doc.Text))
                                {
                                    try
                                    {
                                        if (doc.Text.StartsWith("<?xml"))
                                        {
                                            byte[] xmlbody = Encoding.GetEncoding(1251).GetBytes(doc.Text);
                                            if (IsKvtDoc(PtnImpl.GetXmlCharCode(xmlbody)))
                                                doc.Message = GovXmlKvtToText(xmlbody);
                                        }
                                        else
                                        {
                                            doc.Message = doc.Text;
                                        }
                                    }
                                    catch
                                    {
                                        doc.Message = doc.Text;
                                    }
                                }

                                if (res.Kvt == null)
                                    res.Kvt = new List<Xchg.GovRcvDocItem>();

                                res.Kvt.Add(doc);
                            }

                            // l1 is a running byte total over every item from every gate id. Once
                            // it passes 10 * 1024 * 1024 = 10,485,760 bytes, the loop stops with
                            // HasMore. Example: bodies of 6 MiB and then 5 MiB reach 11 MiB; both
                            // are kept and nothing more is read.
                            if (doc.Body != null)
                            {
                                l1 = l1 + doc.Body.Length;
                                if (l1 > 10 * 1024 * 1024)
                                {
                                    res.HasMore = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Carries the inner break out to the gate-id loop so no further ids are signed
                    // or fetched.
                    if (res.HasMore)
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// Builds a short text summary of a receipt: the text of every HRESULT, then T1RXXXXG1S,
        /// then HSENDER child of DECLAR/DECLARBODY, one per line. The XPath is relative to the
        /// document, so DECLAR must be the root. Returns null when the body element is missing or
        /// anything throws.
        /// </summary>
        private static string GovXmlKvtToText(byte[] body)
        {
            try
            {
                StringBuilder res = new StringBuilder();
                XmlDocument xmlDoc = new XmlDocument();
                using (MemoryStream str = new MemoryStream(body))
                {
                    xmlDoc.Load(str);
                }

                XmlNode docNode = xmlDoc.SelectSingleNode("DECLAR/DECLARBODY");
                if (docNode == null)
                    return null;

                foreach (string tag in new string[] { "HRESULT", "T1RXXXXG1S", "HSENDER" })
                {
                    XmlNodeList ns = docNode.SelectNodes(tag);
                    if (ns != null)
                    {
                        foreach (XmlNode n in ns)
                        {
                            if (n.FirstChild != null)
                                res.AppendLine(n.FirstChild.Value);
                        }
                    }
                }

                return res.ToString();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Removes one message from the mailbox: GateId is encoded as code page 1251, signed with
        /// the caller's key and passed to DfsDelete. The response carries only Code and Message.
        /// </summary>
        public static Xchg.GovDelResp Delete(MeCallCtx mc, Xchg.GovDelReq req, IGovDfsSvc dfsSvc)
        {
            // Удаление документа из почтового ящика владельца сертификата по Gate_ID (ответов не требуется - сообщение ответа будет доставлено отправителю)
            Xchg.GovDelResp res = new Xchg.GovDelResp();
            Encoding enc1251 = Encoding.GetEncoding(1251);

            Xchg.GovSignReq gsr = new Xchg.GovSignReq()
            {
                Body = enc1251.GetBytes(req.GateId),
                Cert = req.Cert,
                Key = req.Key,
                Token = req.Token,
                Password = req.Password
            };

            Xchg.GovSignResp signResp = Crypto.MakeGovSign(mc, gsr, null, false, false);
            if (signResp.Code != 0)
            {
                res.Code = signResp.Code;
                res.Message = signResp.Message;
                return res;
            }

            Xchg.ResponseBase gfuResp = dfsSvc.DfsDelete(signResp.Body);
            if (gfuResp.Code != 0)
            {
                res.Code = gfuResp.Code;
                res.Message = gfuResp.Message;
            }

            return res;
        }

        /// <summary>
        /// Posts a document to the RK service. The steps are: the CanUseGovRk gate, the file name
        /// from the unwrapped XML, the license, a fresh signature over the original body, a header
        /// with both file-name keys, encryption to the cached RK certificate, and RkPost as
        /// Original. RcvEdrpou/RcvDept address the receiver, and Edrpou/Dept identify the sender.
        /// </summary>
        public static Xchg.GovRKSendResp SendRK(MeCallCtx mc, Xchg.GovRKSendReq req, IMeLic meLic, IGovDfsRkSvc dfsrkSvc, ISdoSvc sdoSvc)
        {
            Xchg.GovRKSendResp res = new Xchg.GovRKSendResp();
            if (!sdoSvc.CanUseGovRk(req.Edrpou, mc.PrgType))
            {
                EdiLogger.Write(EdiLogLevel.INFO, Msg.ESwinedLocked);
                res.Code = Errors.ESwinedLocked;
                res.Message = Msg.ESwinedLocked;
                return res;
            }

            DfsRkDocumentInData rkDoc = new DfsRkDocumentInData
            {
                EDRPOU = req.RcvEdrpou,
                Dept = req.RcvDept ?? 0
            };

            // doc holds the unwrapped body only long enough to parse it; the same variable is
            // reused below for the signed output and then the header block.
            byte[] doc = ClearSigns(req.Body);
            XmlDocument xmlDoc = new XmlDocument();
            using (MemoryStream str = new MemoryStream(doc))
            {
                xmlDoc.Load(str);
            }
            // The TIN is discarded here because the sender comes from req.Edrpou; MakeFileName
            // still throws if any header tag is missing.
            rkDoc.DocId = MakeFileName(xmlDoc, out _);
            res.FileName = rkDoc.DocId;

            if (!meLic.CanProc(req.Edrpou, null))
                ModelBase.ThrowInvalidLic();

            // On a zero result, req.Body is replaced with the signed bytes, changing the caller's
            // request. On any other result the unsigned body continues unchanged and no error is
            // set.
            if (UniCryptWrapper.MakeSign(req.Body, out doc, req.Key, req.Token?.ToUADongleId(),
                req.Cert, Xchg.CryptoTokenId.MakePass(req.Token, req.Password), PrgInteropMode.PrgNone) == 0)
                req.Body = doc;

            // GOVFILENAME repeats the same DocId that MakeHeader stored under FILENAME.
            MailHeader header = MakeHeader(rkDoc.DocId, req.Edrpou);
            header.SetValue(MailHeader.HeaderKeys.GOVFILENAME, rkDoc.DocId);
            doc = header.GetBlock();
            int l1 = doc.Length;
            Array.Resize(ref doc, l1 + req.Body.Length);
            Buffer.BlockCopy(req.Body, 0, doc, l1, req.Body.Length);

            byte[] dfsRkCert = GetDFSRkCert(dfsrkSvc);
            rkDoc.Document = Crypto.Encrypt(doc, dfsRkCert, req.Cert, req.Key, req.Token, req.Password, res);

            if (res.Code != 0)
                return res;

            // A missing sender Dept is sent as 0, as RcvDept is above.
            Xchg.ResponseBase respRk = dfsrkSvc.RkPost(req.Edrpou, req.Dept ?? 0, DfsRkDocumentType.Original, new DfsRkDocumentInData[] { rkDoc }, out _);
            if (respRk.Code != 0)
            {
                res.Code = respRk.Code;
                res.Message = respRk.Message;
            }

            return res;
        }

        /// <summary>
        /// Builds the Answer XML, encoded as code page 1251, that SendRKAns later sends. The root
        /// gets Imported="true" only when AcceptDoc is nonzero. A Document child names the file,
        /// and a Text child holds a multi-line summary using local date and time. Nothing is signed
        /// or sent here.
        /// </summary>
        public static Xchg.GovRKMakeAnsResp MakeRKAns(MeCallCtx ctx, Xchg.GovRKMakeAnsReq req)
        {
            Xchg.GovRKMakeAnsResp res = new Xchg.GovRKMakeAnsResp();

            using (MemoryStream memStream = new MemoryStream())
            {
                using (XmlWriter xtw = new XmlTextWriter(memStream, Encoding.GetEncoding(1251)))
                {
                    xtw.WriteStartDocument();
                    xtw.WriteStartElement("Answer");

                    if (req.AcceptDoc != 0)
                        xtw.WriteAttributeString("Imported", "true");

                    xtw.WriteStartElement("Document");
                    xtw.WriteAttributeString("Id", req.FileName);
                    xtw.WriteEndElement(); // "Document"

                    string text;
                    // Both branches build the same header lines and differ only in the accepted or
                    // rejected closing line; missing departments print as empty strings.
                    if (req.AcceptDoc != 0)
                        text = Msg.MsgDocresult + Environment.NewLine +
                               Msg.MsgSender + req.RcvEdrpou + "] " + (req.RcvDept.HasValue ? req.RcvDept.Value.ToString() : string.Empty) + Environment.NewLine +
                               Msg.MsgRecipient + req.Edrpou + "] " + (req.Dept.HasValue ? req.Dept.Value.ToString() : string.Empty) + Environment.NewLine +
                               Msg.MsgDateTime + DateTime.Now.ToShortDateString() + Msg.MsgIn + DateTime.Now.ToShortTimeString() + Environment.NewLine +
                               Msg.MsgDoc + req.Charcode + "] " + req.DocName + Environment.NewLine +
                               Environment.NewLine +
                               Msg.MsgDocAcceptedCaps;
                    else
                    {
                        text = Msg.MsgDocresult + Environment.NewLine +
                               Msg.MsgSender + req.RcvEdrpou + "] " + (req.RcvDept.HasValue ? req.RcvDept.Value.ToString() : string.Empty) + Environment.NewLine +
                               Msg.MsgRecipient + req.Edrpou + "] " + (req.Dept.HasValue ? req.Dept.Value.ToString() : string.Empty) + Environment.NewLine +
                               Msg.MsgDateTime + DateTime.Now.ToShortDateString() + Msg.MsgIn + DateTime.Now.ToShortTimeString() + Environment.NewLine +
                               Msg.MsgDoc + req.Charcode + "] " + req.DocName + Environment.NewLine +
                               Environment.NewLine +
                               Msg.MsgDocRejectedCaps;
                        // A refusal reason is appended only for rejections, and only when one is
                        // supplied.
                        if (!string.IsNullOrEmpty(req.Message))
                            text += Environment.NewLine +
                                   Msg.MsgReasonForRefusalCaps + Environment.NewLine +
                                   req.Message;
                    }

                    xtw.WriteElementString("Text", text);
                    xtw.WriteEndElement(); // "Answer"
                    xtw.WriteEndDocument();
                } // using
                // Read after the writer's using block so all buffered output has been flushed;
                // MemoryStream.ToArray still works after the writer closes the stream.
                res.Body = memStream.ToArray();
            }

            return res;
        }

        /// <summary>
        /// Sends an answer as a receipt with number 0 by mapping the request onto SendRKKvt. Only
        /// Code and Message are copied back.
        /// </summary>
        public static Xchg.GovRKSendAnsResp SendRKAns(MeCallCtx mc, Xchg.GovRKSendAnsReq req, IMeLic meLic, IGovDfsRkSvc dfsrkSvc)
        {
            Xchg.GovRKSendAnsResp res = new Xchg.GovRKSendAnsResp();

            Xchg.GovRKSendKvtReq req2 = new Xchg.GovRKSendKvtReq()
            {
                Edrpou = req.Edrpou,
                Dept = req.Dept,
                RcvEdrpou = req.RcvEdrpou,
                RcvDept = req.RcvDept,
                FileName = req.FileName,
                KvtNum = 0,
                Body = req.Body,
                Cert = req.Cert,
                Key = req.Key,
                Token = req.Token,
                Password = req.Password
            };
            var respReq2 = SendRKKvt(mc, req2, meLic, dfsrkSvc);
            res.Code = respReq2.Code;
            res.Message = respReq2.Message;

            return res;
        }

        /// <summary>
        /// Signs the given body with the caller's key (CheckVoName off) and encrypts it to the RK
        /// certificate. It then posts it as a Response, from Edrpou/Dept to RcvEdrpou/RcvDept. The
        /// certificate is fetched before the license check, so the cache may refresh even for a
        /// refused caller.
        /// </summary>
        public static Xchg.GovRKSendKvtResp SendRKKvt(MeCallCtx mc, Xchg.GovRKSendKvtReq req, IMeLic meLic, IGovDfsRkSvc dfsrkSvc)
        {
            Xchg.GovRKSendKvtResp res = new Xchg.GovRKSendKvtResp();

            byte[] dfsRkCert = GetDFSRkCert(dfsrkSvc);

            if (!meLic.CanProc(req.Edrpou, null))
                ModelBase.ThrowInvalidLic();

            Xchg.GovSignReq gsr = new Xchg.GovSignReq()
            {
                Body = req.Body,
                Cert = req.Cert,
                Key = req.Key,
                Token = req.Token,
                Password = req.Password,
                CheckVoName = false
            };

            var signedDoc = Crypto.MakeGovSign(mc, gsr, null, false, false);

            if (signedDoc.Code != 0)
            {
                res.Code = signedDoc.Code;
                res.Message = signedDoc.Message;
                return res;
            }

            DfsRkDocumentInData rkDoc = new DfsRkDocumentInData
            {
                Document = Crypto.Encrypt(signedDoc.Body, dfsRkCert, req.Cert, req.Key, req.Token, req.Password, res)
            };

            if (res.Code != 0)
                return res;

            // The original file name is used both as this item's DocId and as OriginalDocId, and
            // KvtNum travels as Task.
            rkDoc.DocId = req.FileName;
            rkDoc.OriginalDocId = req.FileName;
            rkDoc.Task = req.KvtNum;
            rkDoc.EDRPOU = req.RcvEdrpou;
            rkDoc.Dept = req.RcvDept ?? 0;

            Xchg.ResponseBase respDfs = dfsrkSvc.RkPost(req.Edrpou, req.Dept ?? 0, DfsRkDocumentType.Response, new DfsRkDocumentInData[] { rkDoc }, out _);
            if (respDfs.Code != 0)
            {
                res.Code = respDfs.Code;
                res.Message = respDfs.Message;
            }

            return res;
        }

        /// <summary>
        /// Fetches documents from the RK service. It lists waiting ids, loads them in batches of at
        /// most 100, and stops after 1000 collected documents. It then parses each document and its
        /// ticket into a GovRcvRKItem. Unlike Receive, it does not delete or acknowledge anything;
        /// DeleteRK does that separately.
        /// </summary>
        public static Xchg.GovRKRcvResp ReceiveRK(MeCallCtx mc, Xchg.GovRKRcvReq req, IMeLic meLic, IGovDfsRkSvc dfsrkSvc, ISdoSvc sdoSvc)
        {
            string gn = "Gov.ReceiveRK";
            // Получить очередную группу документов, отправленных ДПС, или квитанций из ЗТКД или из ДПС
            Xchg.GovRKRcvResp res = new Xchg.GovRKRcvResp();
            if (!sdoSvc.CanUseGovRk(req.Edrpou, mc.PrgType))
            {
                EdiLogger.Write(EdiLogLevel.INFO, Msg.ESwinedLocked);
                res.Code = Errors.ESwinedLocked;
                res.Message = Msg.ESwinedLocked;
                return res;
            }

            if (req.CertKeyGroup == null || req.CertKeyGroup.Count == 0)
                req.CertKeyGroup = new Xchg.CertKeyList() { new Xchg.CertKeyListItem()
                {
                    Cert = req.Cert,
                    Key = req.Key,
                    Token = req.Token,
                    Password = req.Password
                } };

            List<DfsRkDocumentOutData> dfsRkDocs = new List<DfsRkDocumentOutData>();
            IEnumerable<DfsRkDocumentId> docIds = null;
            bool hasMore = false;

            // A null Dept becomes an empty string through Nullable.ToString, while the service
            // calls below send it as 0.
            if (!meLic.CanProc(req.Edrpou, req.Dept.ToString()))
                ModelBase.ThrowInvalidLic();

            Xchg.ResponseBase respRkList = dfsrkSvc.RkList(req.Edrpou, req.Dept ?? 0, false, out docIds);
            if (respRkList.Code != 0)
            {
                res.Code = respRkList.Code;
                res.Message = respRkList.Message;
                return res;
            }

            int skip = 0;
            int cnt = docIds != null ? docIds.Count() : 0;
            // Example: 250 ids load as batches of 100, 100 and 50, with skip advancing by the
            // actual batch length each time.
            while (skip < cnt)
            {
                int t = cnt - skip;
                if (t >= 100)
                    t = 100;
                else if (t == 0)
                    break;

                DfsRkDocumentId[] list4Load = docIds.Skip(skip).Take(t).ToArray();
                // hasMore is overwritten by each batch, so without the cap below it reports only
                // the last batch's answer. Any failed batch returns at once and discards the
                // documents already loaded.
                Xchg.ResponseBase respRkLoad = dfsrkSvc.RkLoad(req.Edrpou, list4Load, "UA1",
                    req.CertKeyGroup[0].Cert, out hasMore, out IEnumerable<DfsRkDocumentOutData> dfsRkDocsLocal);
                if (respRkLoad.Code != 0)
                {
                    res.Code = respRkLoad.Code;
                    res.Message = respRkLoad.Message;
                    return res;
                }

                if (dfsRkDocsLocal != null)
                    dfsRkDocs.AddRange(dfsRkDocsLocal);

                skip += list4Load.Length;
                // Reaching 1000 collected documents sets HasMore even when that batch happened to
                // empty the list, so the caller may make one more call that finds nothing.
                if (dfsRkDocs.Count >= 1000)
                {
                    hasMore = true;
                    break;
                }
            }
            res.HasMore = hasMore;

            if (dfsRkDocs != null)
            {
                foreach (DfsRkDocumentOutData drcd in dfsRkDocs)
                {
                    // A document that fails to parse is skipped, but its Code and Message stay in
                    // res. The response can therefore show an error while still carrying the other
                    // documents.
                    Xchg.ParseMsgResp signInfoRes = Crypto.ParseBlock(drcd.Document, req.CertKeyGroup, false, out byte[] outB);

                    if (signInfoRes.Code != 0)
                    {
                        res.Code = signInfoRes.Code;
                        res.Message = signInfoRes.Message;
                        continue;
                    }

                    Xchg.GovRcvRKItem doc = new Xchg.GovRcvRKItem
                    {
                        GateId = drcd.DocCd,
                        MsgDate = signInfoRes.MsgDate,
                        Body = outB,
                        Text = Encoding.GetEncoding(1251).GetString(signInfoRes.Text)
                    };

                    if (req.ParseKvt)
                        doc.Message = doc.Text;

                    if (signInfoRes.Signers != null)
                    {
                        doc.Signers = new List<Xchg.SignIfoItem>();
                        doc.Signers.AddRange(signInfoRes.Signers);
                    }
                    doc.FileName = drcd.DocId;
                    doc.Edrpou = drcd.SenderEDRPOU;
                    // Zero departments from the service are exposed as null.
                    doc.Dept = drcd.SenderDept == 0 ? (int?)null : drcd.SenderDept;
                    doc.RcvEdrpou = drcd.RecipientEDRPOU;
                    doc.RcvDept = drcd.RecipientDept == 0 ? (int?)null : drcd.RecipientDept;
                    doc.DocType = (int)drcd.DocType;

                    // StType is copied only when a transport header was found and it is not
                    // negative; otherwise the item keeps its default.
                    if (signInfoRes.HasTransHeader && signInfoRes.StType >= 0)
                        doc.StType = signInfoRes.StType;

                    doc.DocRegNum = signInfoRes.DocRegNum;
                    doc.DocRegDateTime = signInfoRes.DocRegDateTime;
                    // For responses, Result starts from the transport header and is then
                    // overridden by the XML root. A Ticket root gives 2. An Answer root gives 1,
                    // or 0 when Imported equals "TRUE" in any case. With ParseKvt, Message becomes
                    // the Answer's Text.
                    if (drcd.DocType == DfsRkDocumentType.Response)
                    {
                        if (signInfoRes.HasTransHeader)
                            doc.Result = signInfoRes.Result;

                        try
                        {
                            XmlDocument x2 = new XmlDocument();
                            using (MemoryStream s2 = new MemoryStream(signInfoRes.Text))
                            {
                                x2.Load(s2);
                            }
                            if (x2.SelectSingleNode("/Ticket") != null)
                                doc.Result = 2;
                            else
                            {
                                XmlNode nodeAns = x2.SelectSingleNode("Answer");
                                if (nodeAns != null)
                                {
                                    doc.Result = 1;
                                    if (nodeAns.Attributes != null)
                                    {
                                        XmlAttribute atr = nodeAns.Attributes.GetNamedItem("Imported") as XmlAttribute;
                                        if (atr != null)
                                            doc.Result = (atr.Value ?? string.Empty).ToUpper() == "TRUE" ? 0 : 1;
                                    }

                                    if (req.ParseKvt)
                                    {
                                        XmlNode nodeText = nodeAns.SelectSingleNode("Text");
                                        if (nodeText != null && nodeText.FirstChild != null)
                                            doc.Message = nodeText.FirstChild.Value;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Unparsable response XML is only logged, with the raw text as Base64;
                            // the item is still returned with whatever Result it already had.
                            EdiLogger.LogError(gn, ex.Message + Environment.NewLine
                                + "Xml: " + (signInfoRes.Text == null ? "null" : Convert.ToBase64String(signInfoRes.Text)));
                        }
                    }

                    // The ticket is parsed with the flag set to true, unlike the document. If it
                    // fails, the whole item is dropped even though its document parsed.
                    signInfoRes = Crypto.ParseBlock(drcd.Ticket, req.CertKeyGroup, true, out byte[] outT);
                    if (signInfoRes.Code != 0)
                    {
                        res.Code = signInfoRes.Code;
                        res.Message = signInfoRes.Message;
                        continue;
                    }

                    doc.Ticket = outT;
                    if (res.Docs == null)
                        res.Docs = new List<Xchg.GovRcvRKItem>();
                    res.Docs.Add(doc);
                }
            }

            return res;
        }

        /// <summary>
        /// Acknowledges an RK document: the given ticket is signed with the caller's key and
        /// encrypted to the RK certificate. RkMark then receives it together with GateId, FileName
        /// and DocType, and a missing DocType becomes 0.
        /// </summary>
        public static Xchg.GovRKDelResp DeleteRK(MeCallCtx mc, Xchg.GovRKDelReq req, IGovDfsRkSvc dfsrkSvc)
        {
            Xchg.GovRKDelResp res = new Xchg.GovRKDelResp();

            Xchg.GovSignReq signReq = new Xchg.GovSignReq()
            {
                Body = req.Ticket,
                Cert = req.Cert,
                Key = req.Key,
                Token = req.Token,
                Password = req.Password
            };

            var signResp = Crypto.MakeGovSign(mc, signReq, null, false, false);
            if (signResp.Code != 0)
            {
                res.Code = signResp.Code;
                res.Message = signResp.Message;
                return res;
            }

            byte[] dfsRkCert = GetDFSRkCert(dfsrkSvc);

            byte[] encryptedDoc = Crypto.Encrypt(signResp.Body, dfsRkCert, req.Cert, req.Key, req.Token, req.Password, res);
            if (res.Code != 0)
                return res;

            Xchg.ResponseBase respRk2 = dfsrkSvc.RkMark(new DfsRkProcessedDocument[] { new DfsRkProcessedDocument()
            {
                DocCd = req.GateId,
                DocId = req.FileName,
                DocType = (DfsRkDocumentType)(req.DocType ?? 0),
                Ticket = encryptedDoc
                } }, out _);
            if (respRk2.Code != 0)
            {
                res.Code = respRk2.Code;
                res.Message = respRk2.Message;
            }

            return res;
        }

        /// <summary>
        /// Delegates XML checking to GovMakeDoc.GovCheckXml with the request alone.
        /// </summary>
        public static Xchg.GovCheckXmlResp GovCheckXml(MeCallCtx mc, Xchg.GovCheckXmlReq req)
        {
            return GovMakeDoc.GovCheckXml(req);
        }

        #region Private methods

        /// <summary>
        /// Peels nested signature envelopes off a buffer while it is recognised as BUF_UNI_SIGN,
        /// feeding each extracted payload back into the type test. A buffer with two layers takes
        /// two passes, and an unsigned buffer is returned as given. When a check fails, it logs and
        /// returns the layer that failed, still wrapped.
        /// </summary>
        private static byte[] ClearSigns(byte[] buf)
        {
            string gn = "Gov.ClearSigns";
            byte[] outD = buf;
            for (VALRERELBuffType t = UniCryptWrapper.Buffer_GetType(buf); t == VALRERELBuffType.BUF_UNI_SIGN; t = UniCryptWrapper.Buffer_GetType(buf))
            {
                int r = UniCryptWrapper.SignCheckValid(buf, out outD);
                if (r != 0)
                {
                    EdiLogger.LogError(gn, "SignCheckValid: " + UniCryptWrapper.GetErrorStr(r));
                    outD = buf;
                    break;
                }
                buf = outD;
            }

            return outD;
        }

        /// <summary>
        /// Builds the service file name from direct children of DECLAR/DECLARHEAD, with DECLAR as
        /// root. It also returns TIN through edrpou. An empty element yields "", which then fails
        /// like a missing one, and a repeated tag keeps its last value.
        /// </summary>
        private static string MakeFileName(XmlDocument xmlDoc, out string edrpou)
        {
            Dictionary<string, string> headerTags = new Dictionary<string, string>()
            {
                { "C_REG", null },
                { "C_RAJ", null },
                { "TIN", null },
                { "C_DOC", null },
                { "C_DOC_SUB", null },
                { "C_DOC_VER", null },
                { "C_DOC_STAN", null },
                { "C_DOC_TYPE", null },
                { "C_DOC_CNT", null },
                { "PERIOD_TYPE", null },
                { "PERIOD_MONTH", null },
                { "PERIOD_YEAR", null },
                { "C_STI_ORIG", null }
            };

            XmlNode node = xmlDoc.SelectSingleNode("DECLAR/DECLARHEAD");
            if (node == null)
                throw new Exception(Msg.MsgMissingElementDECLARHEAD);

            if (node.ChildNodes == null)
                throw new Exception(Msg.MsgDECLARHEADElementEmpty);

            foreach (XmlNode n in node.ChildNodes)
            {
                if (headerTags.ContainsKey(n.Name))
                    headerTags[n.Name] = n.FirstChild == null ? string.Empty : n.FirstChild.Value;
            }

            // C_DOC_STAN is the only tag given a default; "1" replaces a missing or empty value
            // before the completeness check.
            if (string.IsNullOrEmpty(headerTags["C_DOC_STAN"]))
                headerTags["C_DOC_STAN"] = "1";

            // Any of the thirteen tags still empty throws, with the tag's name in the message.
            foreach (KeyValuePair<string, string> kv in headerTags)
            {
                if (string.IsNullOrEmpty(kv.Value))
                    throw new Exception(Msg.MsgMissingElement + " " + kv.Key);
            }

            edrpou = headerTags["TIN"];
            // Fields are concatenated with fixed left-zero padding, while C_DOC, C_DOC_SUB,
            // C_DOC_STAN and PERIOD_TYPE are used as they are. Example: C_REG "26", C_RAJ "5" and
            // TIN "12345678" begin the name "26" + "05" + "0012345678".
            return headerTags["C_REG"].PadLeft(2, '0')
                + headerTags["C_RAJ"].PadLeft(2, '0')
                + headerTags["TIN"].PadLeft(10, '0')
                + headerTags["C_DOC"]
                + headerTags["C_DOC_SUB"]
                + headerTags["C_DOC_VER"].PadLeft(2, '0')
                + headerTags["C_DOC_STAN"]
                + headerTags["C_DOC_TYPE"].PadLeft(2, '0')
                + headerTags["C_DOC_CNT"].PadLeft(7, '0')
                + headerTags["PERIOD_TYPE"]
                + headerTags["PERIOD_MONTH"].PadLeft(2, '0')
                + headerTags["PERIOD_YEAR"].PadLeft(4, '0')
                + headerTags["C_STI_ORIG"].PadLeft(4, '0')
                + ".XML";
        }

        /// <summary>
        /// Creates the plain header that precedes encrypted content, carrying the file name and
        /// sender code with HdrStType set to GNAU.
        /// </summary>
        private static MailHeader MakeHeader(string fileName, string edrpou)
        {
            MailHeader hdr = new MailHeader();
            hdr.Add(MailHeader.HeaderKeys.FILENAME, fileName);
            hdr.Add(MailHeader.HeaderKeys.EDRPOU, edrpou);
            hdr.HdrStType = MailHeader.StType.GNAU;

            return hdr;
        }

        /// <summary>
        /// Fills the one-item key group from the single-key fields if needed. It then parses the
        /// block with the flag set to true and copies the result into doc and resp through
        /// ProcessBlock.
        /// </summary>
        private static void ParseBlock(byte[] inBlock, Xchg.GovRcvDocItem doc, Xchg.GovRcvReq req, Xchg.GovRcvResp resp)
        {
            if (req.CertKeyGroup == null || req.CertKeyGroup.Count == 0)
                req.CertKeyGroup = new Xchg.CertKeyList() { new Xchg.CertKeyListItem()
                {
                    Cert = req.Cert,
                    Key = req.Key,
                    Token = req.Token,
                    Password = req.Password
                } };

            Xchg.ParseMsgResp psr = Crypto.ParseBlock(inBlock, req.CertKeyGroup, true);

            ProcessBlock(psr, doc, resp);
        }

        /// <summary>
        /// Copies one parsed message into a document item. Text is decoded from code page 1251, and
        /// the signer list is copied only when present. The response's Code and Message are
        /// overwritten with the message's own values.
        /// </summary>
        private static void ProcessBlock(Xchg.ParseMsgResp psr, Xchg.GovRcvDocItem doc, Xchg.GovRcvResp resp)
        {
            resp.Code = psr.Code;
            resp.Message = psr.Message;
            doc.MsgDate = psr.MsgDate;
            doc.Body = psr.SignedBuf;
            doc.Text = psr.Text == null ? null : Encoding.GetEncoding(1251).GetString(psr.Text);
            if (psr.Signers != null)
            {
                doc.Signers = new List<Xchg.SignIfoItem>();
                doc.Signers.AddRange(psr.Signers);
            }
            doc.FileName = psr.FileName;
            try
            {
                // A file name the parser rejects leaves FormInfo unset without failing the item.
                doc.FormInfo = GNAUFileNameParser.Parse(doc.FileName);
            }
            catch
            {
            }

            doc.Edrpou = psr.Edrpou;
            doc.Dept = psr.Dept;
            doc.RcvEdrpou = psr.RcvEdrpou;
            doc.RcvDept = psr.RcvDept;
            doc.Result = psr.Result;

            doc.KvtNum = psr.KvtNum;
            doc.FinKvt = psr.FinKvt;

            doc.DocRegNum = psr.DocRegNum;
            doc.DocRegDateTime = psr.DocRegDateTime;
        }

        /// <summary>
        /// Cached RK-service certificate and the time it was fetched, shared by every call in the
        /// process and refreshed by GetDFSRkCert.
        /// </summary>
        private static byte[] _DFSRKCert = null;
        private static DateTime _DFSRKCertUpdated = DateTime.MinValue;
        private static byte[] GetDFSRkCert(IGovDfsRkSvc dfsrkSvc)
        {
            // The certificate is fetched again when there is none yet or it is at least 4 hours
            // old. The lock makes each fetch and its timestamp update run one at a time.
            if (_DFSRKCert is null || (DateTime.Now - _DFSRKCertUpdated).TotalHours >= 4)
            {
                lock (typeof(GovImpl))
                {
                    _DFSRKCert = dfsrkSvc.GetDFSRkCert();
                    _DFSRKCertUpdated = DateTime.Now;
                }
            }
            // A null result from the service is returned as it is, and leaves the cache empty so
            // the next call fetches again.
            return _DFSRKCert;
        }

        #endregion
    }
}
