/*
 * Signs, packs and sends ../п-documents through the SDO service. Sign and SignEx resolve each
 * signer's certificate, check the licence against its EDRPOU and apply a signature through
 * Crypto.MakePtnSign. SignEx chains several signers, so each one signs the output of the previous
 * one. Send validates the request, builds a PtnMessage, a transport header and a MailHeader, puts
 * the header bytes in front of the message block, packs it with MakeBlock and MakeSignedId, and
 * hands it to ISdoSvc.SdoSendUrl. SendFree first signs every part through SignEx and
 * GovImpl.SignEx, then passes the signed parts to Send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DevRpt = MELVILIA.Report;
using RptConv = MELVILIA.Report.Convertor;
using LibEdi;
using MeL.ClassWrappers;
using Emy = MeL.ClassWrap;
using MELVILIA.Tgr;
using MELVILIA.Document;
using Edi.Models.Xchg;

namespace Edi.Models
{
    /// <summary>
    /// Представляет реализацию функций для работы с документами ПУТН.
    /// </summary>
    public partial class PtnImpl
    {
        #region Fields
        private const int DEF_SIGNIMG_WIDTH = 95;
        #endregion

        #region Properties
        /// <summary>
        /// Представляет список значимых для системы символов кодировки.
        /// </summary>
        public static List<string> GovCharCodeLst { get; set; }

        /// <summary>
        /// Делегат обработки таблицы в ПУТН документе
        /// </summary>
        public static ITmplResolver TmplResolver { get; set; }
        #endregion

        #region Methods

        #region API - методы для вызова

        #region Sign
        /// <summary>
        /// Устанавливает ЭП на заданные данные используя заданный сертификат, ключ и пароль.
        /// </summary>
        /// <param name="mc">MeCallCtx объект с информцией вызывающем методе.</param>
        /// <param name="req">Объект запроса.</param>
        /// <returns>Объект ответа - подписанный.</returns>
        public static PtnSignResp Sign(MeCallCtx mc, PtnSignReq req, IMeLic meLic)
        {
            // The certificate is resolved first. A lookup failure is returned as the response code
            // and message, and no signing is attempted.
            PtnSignResp ret;
            GetCertInfoReq certInfoReq = new GetCertInfoReq() { Cert = req.Cert };
            GetCertInfoResp resp = Crypto.GetCertInfo(mc, certInfoReq);
            if (resp.Code != Errors.EOK)
            {
                ret = new PtnSignResp() { Code = resp.Code, Message = resp.Message };
            }
            else
            {
                // The licence is checked only when the certificate carries an EDRPOU and a licence
                // object was passed, so certificates with only a DRFO, or a null meLic, skip the
                // check. A failed check throws from ModelBase.ThrowInvalidLic; it does not return
                // an error code.
                if (!String.IsNullOrEmpty(resp.Info.Value.EDRPOU))
                {
                    if (meLic != null)
                    {
                        if (!meLic.CanProc(String.IsNullOrEmpty(resp.Info.Value.EDRPOU) ? resp.Info.Value.DRFO: resp.Info.Value.EDRPOU, null)) {
                            ModelBase.ThrowInvalidLic();
                        }
                    }
                }
                // UniCryptWrapper.PtnRecheckTSHosts runs against the request certificate before
                // Crypto.MakePtnSign builds the signed response.
                if(req?.Cert != null)
                {
                    UniCryptWrapper.PtnRecheckTSHosts(req.Cert);
                }
                ret = Crypto.MakePtnSign(req);
            }
            return ret;
        }
        #endregion  // Sign

        #region SignEx
        /// <summary>
        /// Applies every signer in req.Signers in order, feeding each signer's Body, ImageBody and
        /// Attachments into the next signature, so the result carries all signatures. It stops at
        /// the first failing signer. A certificate lookup failure returns a fresh response with no
        /// bodies, and a signing failure clears Body, ImageBody and Attachments before returning.
        /// </summary>
        public static PtnSignExResp SignEx(MeCallCtx mc, PtnSignExReq req, IMeLic meLic)
        {
            PtnSignExResp ret = new PtnSignExResp();
            PtnSignReq ptnReq = new PtnSignReq();            
            // lastCheckedEdrpou avoids repeated licence calls for consecutive signers of one
            // organisation. For signers with EDRPOUs A, A, B, CanProc runs for A and then for B.
            // Only the previous signer is remembered, so the sequence A, B, A checks A twice.
            string lastCheckedEdrpou = null;
            string edrpou = null;
            // ret starts out holding the unsigned inputs and is overwritten after each successful
            // signer, so it also serves as the input of the next iteration.
            ret.Body = req.Body;
            ret.ImageBody = req.ImageBody;
            ret.Attachments = req.Attachments;
            // Timestamp hosts are rechecked once, using only the first signer's certificate.
            if (req?.Signers?.Count > 0)
            {
                UniCryptWrapper.PtnRecheckTSHosts(req.Signers[0].Cert);
            }
            foreach (var signer in req.Signers)
            {
                GetCertInfoReq certInfoReq = new GetCertInfoReq() { Cert = signer.Cert };
                GetCertInfoResp resp = Crypto.GetCertInfo(mc, certInfoReq);
                if (resp.Code != Errors.EOK)
                {
                    ret = new PtnSignExResp() { Code = resp.Code, Message = resp.Message };
                    break;
                }
                // The identity code is the EDRPOU, or the DRFO when the EDRPOU is empty. It is
                // stored as lastCheckedEdrpou even when no licence check ran.
                edrpou = String.IsNullOrEmpty(resp.Info.Value.EDRPOU) ? resp.Info.Value.DRFO : resp.Info.Value.EDRPOU;
                if (!String.IsNullOrEmpty(resp.Info.Value.EDRPOU))
                {
                    if (meLic != null)
                    {
                        if (lastCheckedEdrpou == null || 
                            edrpou != lastCheckedEdrpou) {
                            if (!meLic.CanProc(edrpou, null)) {
                                ModelBase.ThrowInvalidLic();
                            }
                        }
                    }
                }
                lastCheckedEdrpou = edrpou;
                // A single PtnSignReq is reused across iterations. Every field is reassigned here,
                // so the previous signer's credentials never carry over; only the signed bodies
                // do.
                ptnReq.Body = ret.Body;
                ptnReq.ImageBody = ret.ImageBody;
                ptnReq.Attachments = ret.Attachments;
                ptnReq.Cert = signer.Cert;
                ptnReq.Key = signer.Key;
                ptnReq.Token = signer.Token;
                ptnReq.Password = signer.Password;
                ptnReq.CheckSignerEdrpou = req.CheckSignerEdrpou;
                // Any non-zero code counts as a signing failure and ends the loop.
                PtnSignResp ok = Crypto.MakePtnSign(ptnReq);
                if (ok.Code != 0)
                {
                    ret.Code = ok.Code;
                    ret.Message = ok.Message;
                    ret.Body = null;
                    ret.ImageBody = null;
                    ret.Attachments = null;
                    break;
                }
                // The signed output becomes the input for the next signer.
                ret.Body = ok.Body;
                ret.ImageBody = ok.ImageBody;
                ret.Attachments = ok.Attachments;
            }
            return ret;
        }
        #endregion  // SignEx

        #region Send

        /// <summary>
        /// Отправляет ответственному адресату заданный исходящий ../п-документ между Отправителем и Получателем на сервер.
        /// </summary>
        /// <param name="mc">MeCallCtx объект с информцией вызывающем методе.</param>
        /// <param name="req">Объект запроса отправки ../п-документа на сервер.</param>
        /// <returns>Объект ответа.</returns>
        public static PtnSendResp Send(MeCallCtx mc, PtnSendReq req, IMeLic meLic, ISdoSvc sdoSvc)
        {
            // A failed database identity check blocks sending only when Cfg.SDO.UseDocsSync is on;
            // otherwise the CheckDbId result is ignored.
            PtnSendResp ret = new PtnSendResp();
            ResponseBase res = CheckDbId(sdoSvc);
            if(res.Code != Errors.EOK &&  Cfg.SDO.UseDocsSync)
            {
                ret.Code = res.Code;
                ret.Message = res.Message;
                return ret;
            }
            PtnMessage msg = new PtnMessage();
            // trans is the transport header later passed to MakeBlock. It takes the caller's
            // program type and version fields and a document message type.
            TTransHd trans = TTransHd.GetDefault(mc.TransHdPrgType, mc.TransHdPrgVer, mc.TransHdApiPrgType, mc.TransHdApiPrgVer, TZPMsgType.enZPMsgDoc);
            ParseMsgResp pResp = null;
            // A non-empty MedocBody requires a non-empty ImageBody. Without one, the request fails
            // with EMedocNoImg before any parsing.
            if (req.MedocBody != null && req.MedocBody.Length > 0)  // PDF-ka check
            {
                if(req.ImageBody == null || req.ImageBody.Body == null || req.ImageBody.Body.Length == 0)
                {
                    ret.Code = Errors.EMedocNoImg;
                    ret.Message = Msg.EMedocNoImg;
                    return ret;
                }
            }
            // When no file name is given, one is generated as the upper-case 32-character hex form
            // of a new GUID followed by ".XML". The same name goes into the message, the transport
            // header and the mail header.
            ret.FileName = String.IsNullOrEmpty(req.FileName) ? Guid.NewGuid().ToString("N").ToUpper() + ".XML" : req.FileName;
            if (req.MedocBody != null && req.MedocBody.Count() > 0)
            {
                // MedocBody is parsed to obtain its signers, which AddDefaultImages merges into
                // req.SignImages. A parse failure aborts the send with the parser's code.
                ParseMsgResp pr = Crypto.ParseBlock(req.MedocBody, (CertKeyList)null, false, out byte[] content);
                if (pr.Code != Errors.EOK)
                {
                    ret.Code = pr.Code;
                    ret.Message = pr.Message;
                    return ret;
                }
                try
                {
                    if (req.SignImages == null) req.SignImages = new List<PtnSignImage>();
                    // Errors while building default signature images are reported as
                    // EMakePdfError, with the exception text formatted into the message.
                    req.SignImages = AddDefaultImages(pr.Signers, req.SignImages);
                }

                catch (Exception e)
                {
                    ret.Code = Errors.EMakePdfError;
                    ret.Message = String.Format(Msg.EMakePdfError, e.Message);
                    return ret;
                }

                // Each attachment is parsed with signature verification off, and its signers are
                // added to the same SignImages list. Images therefore accumulate across the main
                // body and all attachments. The first attachment that fails to parse aborts the
                // send.
                if (req.AttachmentBody?.Count > 0)
                {
                    foreach (var item in req.AttachmentBody)
                    {
                        pResp = Crypto.ParseBlockAttachment(item.Body, null, Crypto.VerifySignsKind.NoVerify, false);
                        if (pResp.Code != Errors.EOK)
                        {
                            ret.Code = pResp.Code;
                            ret.Message = pResp.Message;
                            return ret;
                        }
                        try
                        {
                            if (req.SignImages == null) req.SignImages = new List<PtnSignImage>();
                            req.SignImages = AddDefaultImages(pResp.Signers, req.SignImages);
                        }

                        catch (Exception e)
                        {
                            ret.Code = Errors.EMakePdfError;
                            ret.Message = String.Format(Msg.EMakePdfError, e.Message);
                            return ret;
                        }
                    }

                }
            }



            // The payload message copies the request bodies as given; only SignImages may have
            // been extended above.
            msg.DocType = PtnDocType.Doc;
            msg.FileName = ret.FileName;
            msg.Edrpou = req.Edrpou;
            msg.Dept = req.Dept;
            msg.RcvEdrpou = req.RcvEdrpou;
            msg.RcvDept = req.RcvDept;
            msg.GovBody = req.GovBody;
            msg.MedocBody = req.MedocBody;
            msg.EdiBody = req.EdiBody;
            msg.ImageBody = req.ImageBody;
            msg.AttachmentBody = req.AttachmentBody;
            msg.GovKvt = req.GovKvt;
            msg.OtherDocBody = req.OtherBody;
            msg.SignImages = req.SignImages;

            // In a multi-sided send, signature images without a side are assigned side 0 before
            // the message is serialized.
            if(req.IsMultisided && msg.SignImages != null)
            {
                foreach (PtnSignImage sign in msg.SignImages)
                {
                    if(sign.Side == null)
                    {
                        sign.Side = 0;
                    }
                }
            }

            // The transport header gets the sender, receiver and program data; document details
            // from the XML are added below when MedocBody is present.
            trans.FILENAME = ret.FileName;
            trans.EDRPOU = req.Edrpou;
            trans.DEPT = req.Dept;
            trans.SND_NAME = req.Name;
            trans.PRG_ID = req.PrgId;
            trans.RCV_EDRPOU = req.RcvEdrpou;
            trans.RCV_DEPT = req.RcvDept;
            trans.RCV_NAME = req.RcvName;
            trans.PortalCode = req.PortalEdrpou;
            // XmlSendInfo is read from MedocBody only. A request that has just a GovBody gets only
            // the character code in the transport header.
            if (req.MedocBody != null && req.MedocBody.Length > 0)
            {
                XmlSendInfo xmlSendInfo;
                xmlSendInfo = GetXmlSendInfo(req.MedocBody);
                if (xmlSendInfo != null)
                {
                    trans.CharCode = xmlSendInfo.CharCode;
                    trans.DOC_NAME = xmlSendInfo.DocName;
                    trans.DOC_DATE = xmlSendInfo.DocDate;
                    trans.DOC_NUMBER = xmlSendInfo.DocNumber;
                    trans.CONTACT_EMAIL = xmlSendInfo.ContactEmail;
                    trans.EXPRESS_NOTIF = xmlSendInfo.ExpressNotif;
                    trans.GLOBALTMPLID = xmlSendInfo.GlobalTmplId;
                    // When the caller supplied contacts and the document also lists contacts,
                    // caller entries that duplicate a document contact are dropped and the
                    // document contacts are appended. Email and phone are compared
                    // case-insensitively, with null treated as empty. Example: caller {a@x, 1},
                    // {b@x, 2} and document {A@X, 1} give {b@x, 2}, {A@X, 1}.
                    if (req?.NotifyContacts?.Any() == true)
                    {
                        if (xmlSendInfo?.DocContacts?.Any() == true)
                        {
                            Func<PtnSendNotifyContact, PtnSendNotifyContact, bool> isEq = (x, y) =>
                                String.Compare(x.EMail ?? String.Empty, y.EMail ?? String.Empty, true) == 0 &&
                                String.Compare(x.Phone ?? String.Empty, y.Phone ?? String.Empty, true) == 0;
                            req.NotifyContacts = req.NotifyContacts.Where(c => !xmlSendInfo.DocContacts.Any(d => isEq(c, d))).ToList();
                            req.NotifyContacts.AddRange(xmlSendInfo.DocContacts);
                        }
                    }
                    else
                    {
                        // Without caller contacts, the document's contacts replace the list, which
                        // may leave it null.
                        req.NotifyContacts = xmlSendInfo?.DocContacts;
                    }
                }
                // A multi-sided document needs a route of at least two entries; a missing route
                // counts as zero and fails with ESendRouteSmall.
                if (req.IsMultisided == true)
                {
                    if((xmlSendInfo?.Route?.Count ?? 0) < 2)
                    {
                        ret.Code = Errors.ESendRouteSmall;
                        ret.Message = Msg.ESendRouteSmall;
                        return ret;
                    }

                }
                // The first route entry must be the sender. The EDRPOU is compared exactly and
                // case-sensitively; for the department, null is treated as empty.
                if(xmlSendInfo?.Route?.Any() == true)
                {
                    if(String.Compare(xmlSendInfo.Route[0].Edrpou, req.Edrpou) != 0 ||
                       String.Compare(xmlSendInfo.Route[0].Dept ?? String.Empty, req.Dept ?? String.Empty) != 0)
                    {
                        ret.Code = Errors.ESendRouteSender;
                        ret.Message = Msg.ESendRouteSender;
                        return ret;
                    }
                }
            }
            else if (req.GovBody != null && req.GovBody.Length > 0)
            {
                trans.CharCode = GetXmlCharCode(req.GovBody);
            }
            // An explicit DocName overrides the name taken from the XML, for both the transport
            // and mail headers.
            if (!String.IsNullOrEmpty(req.DocName))
            {
                trans.DOC_NAME = req.DocName;
            }
            if (req.OnlyHref)
            {
                trans.ONLYHREF = 1;
            }

            // The MailHeader is serialized in front of the message block below. It repeats the
            // file, sender and receiver data and marks the content as a unified container.
            MailHeader hdr;
            hdr = new MailHeader();
            hdr[MailHeader.HeaderKeys.FILENAME.ToString()] = ret.FileName;
            if (!String.IsNullOrEmpty(req.GovFileName))
            {
                hdr[MailHeader.HeaderKeys.GOVFILENAME.ToString()] = req.GovFileName;
            }
            hdr.HdrKvtDocType = MailHeader.KvtDocType.UnifiedContainer;
            hdr[MailHeader.HeaderKeys.RCV_EDRPOU.ToString()] = req.RcvEdrpou;
            hdr[MailHeader.HeaderKeys.RCV_DEPT.ToString()] = req.RcvDept;
            hdr[MailHeader.HeaderKeys.RCV_NAME.ToString()] = req.RcvName;
            hdr[MailHeader.HeaderKeys.EDRPOU.ToString()] = req.Edrpou;
            hdr[MailHeader.HeaderKeys.SND_EDRPOU.ToString()] = req.Edrpou;
            hdr[MailHeader.HeaderKeys.SND_DEPT.ToString()] = req.Dept;
            hdr[MailHeader.HeaderKeys.SND_NAME.ToString()] = req.Name;
            hdr[MailHeader.HeaderKeys.SIDESIGN.ToString()] = req.SideSign.ToString();
            hdr[MailHeader.HeaderKeys.KVTTYPE.ToString()] = 100.ToString();
            if (!String.IsNullOrEmpty(trans.DOC_NAME))
                hdr[MailHeader.HeaderKeys.DOC_NAME.ToString()] = trans.DOC_NAME;
            // The send date uses local time in 14-digit year-to-second form.
            hdr[MailHeader.HeaderKeys.SND_DATE.ToString()] = DateTime.Now.ToString("yyyyMMddHHmmss");
            // A multi-sided send starts at route position 0, which the route check above ties to
            // the sender.
            if (req.IsMultisided)
            {
                hdr[MailHeader.HeaderKeys.ROUTEPOSITION.ToString()] = "0";
            }
            // DBID is written to the header only when the transport header holds a non-zero value.
            if (trans.DBID != 0) {
                hdr[MailHeader.HeaderKeys.DBID.ToString()] = trans.DBID.ToString();
            }
            byte[] b = msg.ToBlock();
            UnitData unitData = new UnitData(mc);
            // Receivers not recognised by CheckFriendOrFoe can only get a link. The send then
            // needs at least one contact with an email or email GUID, and OnlyHref is forced on.
            // The check is skipped when the caller already asked for OnlyHref.
            if (!req.OnlyHref && !unitData.CheckFriendOrFoe(req.RcvEdrpou, req.RcvDept, req.RcvName, req.NotifyContacts))
            {
                // Organisation email GUIDs are fetched only when no contacts were given. Each
                // tuple becomes a contact with Item2 as the GUID and Item1 as the encrypted email.
                if ((req.NotifyContacts?.Count ?? 0) == 0)
                {
                    var emails = unitData.GetOrgEmailsGuid(req.RcvEdrpou, req.RcvDept);
                    if (emails?.Count > 0)
                    {
                        if(req.NotifyContacts == null)
                        {
                            req.NotifyContacts = new List<PtnSendNotifyContact>();
                        }
                        foreach (var item in emails)
                        {
                            req.NotifyContacts.Add(new PtnSendNotifyContact() { EmailGuid = item.Item2, EmailEncr = item.Item1 });
                        }
                    }
                }
                if (req.NotifyContacts?.Any(p => !String.IsNullOrEmpty(p.EMail) || !String.IsNullOrEmpty(p.EmailGuid)) != true)
                { // Unit does not have email
                    ret.Code = Errors.EUnitDataNoEmail;
                    ret.Message = String.Format(Msg.EUnitDataNoEmailMsg, req.RcvEdrpou + (!String.IsNullOrEmpty(req.RcvDept) ? " (RcvDept: " + req.RcvDept + ")" : ""));
                    return ret;
                }
                req.OnlyHref = true;
                trans.ONLYHREF = 1;
            }

            // The final payload is the header bytes followed by the message bytes; the 256 extra
            // bytes of initial capacity leave room for the header.
            using (MemoryStream stream2 = new MemoryStream(b.Length + 256))
            {
                var hbytes = hdr.GetBlock();
                stream2.Write(hbytes, 0, hbytes.Length);
                stream2.Write(b, 0, b.Length);
                b = stream2.ToArray();
            }

            byte[] block;
            // MakeBlock and MakeSignedId report failures by writing Code and Message into ret, so
            // ret is checked after each call.
            MakeBlock(trans, b, out block, ret);
            if (ret.Code != Errors.EOK)
                return ret;
            byte[] sigId = MakeSignedId(req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, ret);
            if (ret.Code != Errors.EOK)
            {
                return ret;
            }

            try
            {
                long docVer = 0;
                string docHref;
                // When a contact has an email GUID, its plain email is withheld and only the GUID
                // is sent.
                ResponseBase sendRes = sdoSvc.SdoSendUrl(sigId, block, 
                    req.NotifyContacts?.Select(c => new SdoContact { 
                        EMail = String.IsNullOrEmpty(c.EmailGuid) ? c.EMail : null, 
                        EmailGuid = c.EmailGuid, 
                        Phone = c.Phone, 
                    }),
                    out string hash,
                    out docVer,
                    out docHref);
                ret.Code = sendRes.Code;
                ret.Message = sendRes.Message;
                ret.DocHref = docHref;
                ret.DocVer = docVer;
                ret.OnlyHref = trans.ONLYHREF;
                ret.SendHrefTo = RetEmails(mc, req.RcvEdrpou, req.RcvDept, req.NotifyContacts);
                // The free-message codes count as successful sends. The file name is kept for them
                // and for EOK, and cleared for every other code.
                if (ret.Code != Errors.EOK && ret.Code != Errors.ESdoFreeMsgActivated && 
                    ret.Code != Errors.ESdoFreeMsgLeft && ret.Code != Errors.ESdoFreeLastMsgActive)
                {
                    ret.FileName = null;
                }
            }
            catch (Exception e)
            {
                // Only failures from the SDO call and the result mapping are caught here.
                // Exceptions thrown earlier in the method, outside a try block, propagate to the
                // caller.
                ret.Code = Errors.EException;
                ret.Message = e.Message;
            }
            return ret;
        }

        /// <summary>
        /// Lists where the link was sent. For each contact it takes the encrypted email when the
        /// contact has an email GUID, otherwise the plain email, which may be null. It returns
        /// null, not an empty list, when there are no contacts.
        /// </summary>
        private static List<string> RetEmails(MeCallCtx mc, string rcvEdrpou, string rcvDept, List<PtnSendNotifyContact> notifyContacts)
        {
            List<string> sendHrefTo = null;
            if (notifyContacts?.Count > 0)
            {
                sendHrefTo = new List<string>();
                foreach (var ntf in notifyContacts)
                {
                    if (!String.IsNullOrEmpty(ntf.EmailGuid))
                    {
                        sendHrefTo.Add(ntf.EmailEncr);
                    }
                    else
                    {
                        sendHrefTo.Add(ntf.EMail);
                    }
                }
            }
            return sendHrefTo;
        }
        #endregion  // Send

        #region SendFree
        /// <summary>
        /// Signs all parts with req.Signers, then sends them through Send using the separate
        /// encryption credentials. SignEx signs ImageBody, the attachments and one main body,
        /// chosen as MedocBody, else EdiBody, else OtherBody. GovBody is signed separately through
        /// GovImpl.SignEx. A null licence object is passed to SignEx and Send, so neither of them
        /// runs CanProc.
        /// </summary>
        public static PtnSendFreeResp SendFree(MeCallCtx mc, PtnSendFreeReq req, ISdoSvc sdoSvc)
        {
            PtnSendFreeResp ret = new PtnSendFreeResp();
            // This is the same gate as in Send, which repeats the check when it is called below.
            ResponseBase res = CheckDbId(sdoSvc);
            if (res.Code != Errors.EOK && Cfg.SDO.UseDocsSync)
            {
                ret.Code = res.Code;
                ret.Message = res.Message;
                return ret;
            }
            try
            {
                PtnSignExReq signExReq = new PtnSignExReq();
                signExReq.ImageBody = req.ImageBody;
                if (req.AttachmentBody?.Count > 0)
                {
                    signExReq.Attachments = new List<byte[]>();
                    foreach (var att in req.AttachmentBody)
                    {
                        signExReq.Attachments.Add(att.Body);
                    }

                }
                signExReq.Signers = req.Signers;
                signExReq.CheckSignerEdrpou = false;
                // Only one main body is signed and sent. With both EdiBody and OtherBody set,
                // EdiBody is used and OtherBody is dropped from the send.
                if (req.MedocBody?.Length > 0)
                {
                    signExReq.Body = req.MedocBody;
                }
                else if (req.EdiBody?.Length > 0)
                {
                    signExReq.Body = req.EdiBody;
                }
                else if (req.OtherBody?.Length > 0)
                {
                    signExReq.Body = req.OtherBody;
                }
                else if (req.GovBody?.Length > 0)
                {
                    // A GovBody-only request leaves Body null, so SignEx signs just the image and
                    // the attachments.
                    signExReq.Body = null;
                }
                PtnSignExResp ptnSignExResp = PtnImpl.SignEx(mc, signExReq, null);
                if (ptnSignExResp.Code != Errors.EOK)
                {
                    ret.Code = ptnSignExResp.Code;
                    ret.Message = ptnSignExResp.Message;
                    return ret;
                }
                byte[] govSignedBody = null;
                if (req.GovBody?.Length > 0)
                {
                    // Each signer is mapped to a GovImpl signer with TSP and OCSP on and VO name
                    // checking off.
                    GovSignExReq govSignExReq = new GovSignExReq()
                    {
                        Body = req.GovBody,
                        Signers = req.Signers.Select(gs => new GovSignExCertKeyPair()
                        {
                            Cert = gs.Cert,
                            Key = gs.Key,
                            Token = gs.Token,
                            Password = gs.Password,
                            CheckVoName = false,
                            TSP = true,
                            OCSP = true,
                        }).ToList(),
                    };
                    GovSignExResp resp1 = GovImpl.SignEx(mc, govSignExReq, null);
                    if (resp1.Code != Errors.EOK)
                    {
                        ret.Code = resp1.Code;
                        ret.Message = resp1.Message;
                        return ret;
                    }
                    // The state body signed by GovImpl is kept apart from the body signed by SignEx.
                    govSignedBody = resp1.Body;
                }
                // Signed attachments are written back into req.AttachmentBody by index, so the
                // caller's attachment objects end up holding signed bytes. This relies on SignEx
                // returning the attachments in the same order and count.
                if (req.AttachmentBody?.Count > 0)
                {
                    for (int i = 0; i < req.AttachmentBody.Count; i++)
                    {
                        req.AttachmentBody[i].Body = ptnSignExResp.Attachments[i];
                    }
                }
                PtnSendReq sendReq = new PtnSendReq();
                sendReq.FileName = req.FileName;
                sendReq.GovFileName = req.GovFileName;
                sendReq.DocName = req.DocName;
                // The Encrypt* credentials become the Send credentials that MakeSignedId uses; the
                // document signers play no further part after signing.
                sendReq.Cert = req.EncryptCert;
                sendReq.Key = req.EncryptKey;
                sendReq.Token = req.EncryptToken;
                sendReq.Password = req.EncryptPassword;
                sendReq.Edrpou = req.Edrpou;
                sendReq.Dept = req.Dept;
                sendReq.Name = req.Name;
                sendReq.PrgId = req.PrgId;
                sendReq.RcvEdrpou = req.RcvEdrpou;
                sendReq.RcvDept = req.RcvDept;
                sendReq.RcvName = req.RcvName;
                if (req.MedocBody?.Length > 0)
                {
                    sendReq.MedocBody = ptnSignExResp.Body;
                }
                else if (req.EdiBody?.Length > 0)
                {
                    sendReq.EdiBody = ptnSignExResp.Body;
                }
                else if (req.OtherBody?.Length > 0)
                {
                    sendReq.OtherBody = ptnSignExResp.Body;
                }
                if (req.GovBody?.Length > 0)
                {
                    sendReq.GovBody = govSignedBody;
                }
                sendReq.ImageBody = ptnSignExResp.ImageBody;
                sendReq.AttachmentBody = req.AttachmentBody;
                sendReq.GovKvt = req.GovKvt;
                sendReq.SignImages = req.SignImages;
                sendReq.PortalEdrpou = req.PortalEdrpou;
                sendReq.NotifyContacts = req.NotifyContacts;
                sendReq.IsMultisided = req.IsMultisided;
                sendReq.OnlyHref = req.OnlyHref;
                sendReq.SideSign = req.SideSign;
                // Send re-runs all validation, including the image, route and contact checks, on
                // the signed bodies.
                PtnSendResp sendResp = PtnImpl.Send(mc, sendReq, null, sdoSvc);
                ret.Code = sendResp.Code;
                ret.Message = sendResp.Message;
                // Signed bodies and send details are copied back only for EOK and the free-message
                // codes; otherwise the response carries just the code and message.
                if (ret.Code == Errors.EOK || ret.Code == Errors.ESdoFreeMsgActivated ||
                    ret.Code == Errors.ESdoFreeMsgLeft || ret.Code == Errors.ESdoFreeLastMsgActive) {
                    ret.GovBody = sendReq.GovBody;
                    ret.MedocBody = sendReq.MedocBody;
                    ret.EdiBody = sendReq.EdiBody;
                    ret.OtherBody = sendReq.OtherBody;
                    ret.ImageBody = sendReq.ImageBody;
                    ret.AttachmentBody = req.AttachmentBody;
                    ret.FileName = sendResp.FileName;
                    ret.DocHref = sendResp.DocHref;
                    ret.DocVer = sendResp.DocVer;
                    ret.OnlyHref = sendResp.OnlyHref;
                    ret.SendHrefTo = sendResp.SendHrefTo;
                }
            }
            catch (Exception e)
            {
                ret.Code = Errors.EException;
                ret.Message = e.Message;
            }
            return ret;
        }
        #endregion  // SendFree
        #endregion  // API - методы для вызова
        #endregion  // Methods
    }
}
