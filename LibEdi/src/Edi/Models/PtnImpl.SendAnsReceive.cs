/*
 * Sends answer receipts for documents through the document exchange service and receives documents
 * from it. SendAns checks the request and merges notification contacts with those found in the
 * document body. It also checks the route position and the attachment signatures, then wraps a
 * mail header and the packed message into a transport block, signs an identifier and passes both
 * to ISdoSvc.SdoSendUrl. SendAnsEx first signs the bodies and receipts with each listed signer in
 * turn, then delegates to SendAns with the encryption credentials. GetDocHref asks the service for
 * a browser link, and Receive fetches messages by sync version or by file name and parses them on
 * parallel tasks.
 */
using MELVILIA.DocEngine;
using MELVILIA.Tgr;
using Microsoft.SqlServer.Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.Pkcs;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using LibEdi;
using Newtonsoft.Json;
using Conf = LibEdi.Cfg;
using XmlMsgType = LibEdi.TZPMsgType;
using MELVILIA.Document;
using DocMsgType = LibEdi.TZPMsgType;
using MELVILIA.Config;
using Edi.Models.Xchg;
using MELVILIA.Report.Convertor;
using LibEdi.Models;

namespace Edi.Models
{
    /// <summary>
    /// Робота з РРО, ПН, ПТН
    /// </summary>
    public partial class PtnImpl
    {
        /// <summary>
        /// Формування та відправка квитку
        /// </summary>
        /// <param name="mc">Контекст</param>
        /// <param name="req">Запит</param>
        /// <param name="sdoSvc">Сервіс документообігу</param>
        /// <returns>Відповідь</returns>
        public static PtnSendAnsResp SendAns(MeCallCtx mc,
                                             PtnSendAnsReq req,
                                             ISdoSvc sdoSvc)
        {
            string logTitle = "Ptn.SendAns";
            EdiLogger.LogEnter(logTitle);

            var resp = new PtnSendAnsResp();

            // A receipt body is required unless the answer is only forwarded to the next hop; for
            // example, a null or zero-length MedocKvt with ToNextHop false fails with
            // EMedocKvtNull.
            if ((req.MedocKvt?.Length ?? 0) == 0 &&
                !req.ToNextHop)
            {
                resp.Code = Errors.EMedocKvtNull;
                resp.Message = Msg.EMedocKvtNullMsg;

                return resp;
            }

            // When forwarding, any supplied receipt is dropped, so it is neither packed into the
            // message nor used to pick the receipt type below.
            if (req.ToNextHop)
            {
                req.MedocKvt = null;
            }

            // A failed database-id check stops the call only when document sync is enabled;
            // otherwise its result is ignored and sending continues.
            var dbIdResp = CheckDbId(sdoSvc);
            if (dbIdResp.Code != Errors.OK &&
                Cfg.SDO.UseDocsSync)
            {
                resp.Code = dbIdResp.Code;
                resp.Message = dbIdResp.Message;

                return resp;
            }

            // With sync enabled the caller must pass the document version it answers; that version
            // later goes into th.VER_DATA and the VER_DATA header.
            if (Cfg.SDO.UseDocsSync &&
                req.DocVer is null)
            {
                resp.Code = Errors.ESyncNoDocVer;
                resp.Message = Msg.ESyncNoDocVer;

                return resp;
            }

            // Обробка контакту та маршруту
            if (req.MedocBody != null)
            {
                // Contacts and route are read from the document body itself, so this whole block
                // runs only when a body is supplied.
                var sendInfo = GetXmlSendInfo(req.MedocBody);

                if (req?.NotifyContacts?.Any() == true)
                {
                    // Two contacts count as the same when both e-mail and phone match, ignoring
                    // case, with null treated as empty. For example, {A@x, null} in the request
                    // and {a@x, ""} in the document match, so the request copy is dropped and the
                    // document copy kept. If the document has no contacts, the request list is
                    // left as it is.
                    if (sendInfo?.DocContacts?.Any() == true)
                    {
                        // Прибираємо контакти, що повторюються
                        Func<PtnSendNotifyContact, PtnSendNotifyContact, bool>
                            contFinder = (x, y) =>
            string.Compare(x.EMail ?? string.Empty, y.EMail ?? string.Empty,
                          true) == 0 &&
            string.Compare(x.Phone ?? string.Empty, y.Phone ?? string.Empty,
                          true) == 0;

                        // Вибираємо контакти з запиту, яких немає в документі
                        req.NotifyContacts = req.NotifyContacts
                            .Where(c =>
                                   !sendInfo.DocContacts
                                            .Any(d => contFinder(c, d)))
                            .ToList();

                        // Та додаємо контакти з документу
                        req.NotifyContacts.AddRange(
                                                   sendInfo.DocContacts);
                    }
                }
                else
                {
                    // With no contacts in the request, the document's contacts are taken as they
                    // are; the list stays null when sendInfo or its contacts are null.
                    req.NotifyContacts = sendInfo?.DocContacts;
                }

                if (req.RoutePosition != null)
                {
                    // The route must contain the given position: a route of 3 entries accepts
                    // positions 0 to 2, and position 3 fails with ESendRouteSmall.
                    if ((sendInfo?.Route?.Count ?? 0) <= req.RoutePosition)
                    {
                        resp.Code = Errors.ESendRouteSmall;
                        resp.Message = Msg.ESendRouteSmall;

                        return resp;
                    }

                    // The route entry at that position must name the sender. Its Edrpou and Dept
                    // must equal the request's, compared case-sensitively, with a null Dept
                    // treated as empty.
                    if (string.Compare(sendInfo?.Route[(int)req.RoutePosition]?.Edrpou,
                                       req.Edrpou) != 0 ||
                        string.Compare(sendInfo?.Route[(int)req.RoutePosition]?.Dept ??
                                           string.Empty,
                                       req.Dept??string.Empty) != 0)
                    {
                        resp.Code = Errors.ESendRouteSender;
                        resp.Message = Msg.ESendRouteSender;

                        return resp;
                    }
                }
            }

            // Перевірка підписів вкладень
            if (req.AttachmentBody != null)
            {
                // Each attachment must be a parsable signed block with at least one signature of
                // the sender; the first attachment that fails ends the call.
                foreach (var attach in req.AttachmentBody)
                {
                    // A file name ending in ".zip", in any letter case, is parsed as an attachment
                    // container with signature verification off; any other file goes through
                    // ParseBlock.
                    var checkSignResp =
                        attach.FileName.ToLower().EndsWith(".zip") ?
                            Crypto.ParseBlockAttachment(attach.Body, null,
                                                        Crypto.VerifySignsKind.NoVerify,
                                                        false) :
                            Crypto.ParseBlock(attach.Body, null,
                                                        false);

                    if (checkSignResp.Code != Errors.OK)
                    {
                        resp.Code = Errors.ECryptCheckSign;
                        resp.Message = Msg.ECryptCheckSign;

                        return resp;
                    }

                    if (checkSignResp?.Signers == null ||
                        checkSignResp.Signers.Count == 0)
                    {
                        resp.Code = Errors.ENoSign;
                        resp.Message = $"{Msg.ENoSign} відправником.";

                        return resp;
                    }

                    // The attachment is accepted when any signer certificate carries req.Edrpou as
                    // either its EDRPOU or its DRFO value; signers without certificate info are
                    // skipped.
                    var isSignOk = false;

                    foreach (var sig in checkSignResp.Signers)
                    {
                        if (sig.CertInfo != null)
                        {
                            if (sig.CertInfo.Value.EDRPOU == req.Edrpou ||
                                sig.CertInfo.Value.DRFO == req.Edrpou)
                            {
                                isSignOk = true;

                                break;
                            }
                        }
                    }

                    if (!isSignOk)
                    {
                        resp.Code = Errors.ENoSign;
                        resp.Message = $"{Msg.ENoSignAttachment} відправником.";

                        return resp;
                    }
                }
            }

            var ptnMsg = new PtnMessage();
            // The transport header uses message type DH_ADV_KVT when there is no route position or
            // it is 0 or below, and DH_ADV_KVT_EX for a later position such as 2. Both aliases
            // name the same enum type.
            var th = LibEdi.TTransHd.GetDefault(mc.TransHdPrgType,
                                       mc.TransHdPrgVer,
                                       mc.TransHdApiPrgType,
                                       mc.TransHdApiPrgVer,
                                       req.RoutePosition == null || req.RoutePosition <= 0 ?
                                           DocMsgType.DH_ADV_KVT :
                                           XmlMsgType.DH_ADV_KVT_EX);

            string subject = null;
            MailKvtType kvtType = MailKvtType.Send;

            // The receipt type sets both the mail receipt type and the subject. If GetKvtType
            // returns null, kvtType stays Send and subject stays null.
            MakeKvtType? mkType = GetKvtType(req.MedocKvt);

            if (mkType != null)
            {
                switch (mkType.Value)
                {
                    case MakeKvtType.Received:
                        kvtType = MailKvtType.Received;
                        subject = Msg.MsgDocDelivered;
                        break;
                    case MakeKvtType.Accept:
                        kvtType = MailKvtType.Accepted;
                        subject = Msg.MsgDocAccepted;
                        break;
                    case MakeKvtType.Reject:
                        kvtType = MailKvtType.NotAccepted;
                        subject = Msg.MsgDocRejected;
                        break;
                    case MakeKvtType.Revoke:
                        kvtType = MailKvtType.Blocked;
                        subject = Msg.MsgDocBloced;
                        break;
                }
            }

            // The answer name is a fresh GUID in "N" format, that is 32 hex digits without
            // hyphens, upper-cased with ".XML" appended. It is put into the message, into the
            // transport header ANSWERID and into the response.
            resp.AnsFileName = $"{Guid.NewGuid().ToString("N").ToUpper()}.XML";
            ptnMsg.DocType = PtnDocType.Ans;
            ptnMsg.FileName = req.FileName;
            ptnMsg.AnsFileName = resp.AnsFileName;
            ptnMsg.Edrpou = req.Edrpou;
            ptnMsg.Dept = req.Dept;
            ptnMsg.RcvEdrpou = req.RcvEdrpou;
            ptnMsg.RcvDept = req.RcvDept;
            ptnMsg.EdiBody = req.EdiBody;
            ptnMsg.EdiKvt = req.EdiKvt;
            ptnMsg.MedocBody = req.MedocBody;
            ptnMsg.ImageBody = req.ImageBody;
            ptnMsg.AttachmentBody = req.AttachmentBody;
            ptnMsg.MedocKvt = req.MedocKvt;
            ptnMsg.OtherKvtBody = req.OtherKvt;
            ptnMsg.SignImages = req.SignImages;     

            th.FILENAME = req.FileName;
            th.ANSWERID = resp.AnsFileName;
            th.ANSW_STT = 1;
            th.EDRPOU = req.Edrpou;
            th.DEPT = req.Dept;
            th.SND_NAME = req.Name;
            th.PRG_ID = req.PrgId;
            th.RCV_EDRPOU = req.RcvEdrpou;
            th.RCV_DEPT = req.RcvDept;
            th.RCV_NAME = req.RcvName;
            th.PortalCode = req.PortalEdrpou;
            th.SUBJECT = subject;
            th.ANSW_STT = (short)(req.ToNextHop ? 2 : 0);
            th.VER_DATA = req.DocVer;
            // In this method th.ONLYHREF is only ever raised to 1, here and in the contact check
            // below; it is not cleared.
            if (req.OnlyHref)
            {
                th.ONLYHREF = 1;
            }

            var hdr = new MailHeader();

            // The header file name prefers OriginalFileName and falls back to FileName when that
            // is null or empty, while the document type is still taken from FileName.
            hdr[MailHeader.HeaderKeys.FILENAME.ToString()] =
                string.IsNullOrEmpty(req.OriginalFileName) ? req.FileName :
                req.OriginalFileName;
            hdr.HdrKvtDocType = GetDocTypeByFileName(req.FileName);
            hdr[MailHeader.HeaderKeys.RCV_EDRPOU.ToString()] = req.RcvEdrpou;
            hdr[MailHeader.HeaderKeys.RCV_DEPT.ToString()] = req.RcvDept;
            hdr[MailHeader.HeaderKeys.SND_EDRPOU.ToString()] = req.Edrpou;
            hdr[MailHeader.HeaderKeys.SND_DEPT.ToString()] = req.Dept;
            hdr[MailHeader.HeaderKeys.SUBJECT.ToString()] = subject;
            hdr[MailHeader.HeaderKeys.SIDESIGN.ToString()] = req.SideSign.ToString();

            if (req.RoutePosition != null)
            {
                hdr[MailHeader.HeaderKeys.ROUTEPOSITION.ToString()] =
                                                   req.RoutePosition.Value.ToString();
            }

            // DBID and VER_DATA go into the header only when set; a DBID of 0 or a null version
            // leaves the key out.
            if (th.DBID != 0)
            {
                hdr[MailHeader.HeaderKeys.DBID.ToString()] = th.DBID.ToString();
            }

            if (th.VER_DATA.HasValue)
            {
                hdr[MailHeader.HeaderKeys.VER_DATA.ToString()] =
                                              th.VER_DATA.Value.ToString();
            }

            // The receipt type is written as the numeric value of MailKvtType.
            hdr[MailHeader.HeaderKeys.KVTTYPE.ToString()] = ((int)kvtType).ToString();

            // ptnMsg is serialized here; afterwards only th and req.NotifyContacts still change,
            // and th is read later by MakeBlock.
            var msgBody = ptnMsg.ToBlock();

            var unData = new UnitData(mc);
            // A recipient that CheckFriendOrFoe rejects can only be sent a link, which needs at
            // least one e-mail address to deliver it.
            if (!req.OnlyHref &&
                !unData.CheckFriendOrFoe(req.RcvEdrpou, req.RcvDept, req.RcvName,
                                         req.NotifyContacts))
            {
                // When the caller gave no contacts, the organization's stored addresses are used;
                // each tuple gives the encrypted e-mail in Item1 and its guid in Item2.
                if ((req.NotifyContacts?.Count ?? 0) == 0)
                {
                    var orgEmails = unData.GetOrgEmailsGuid(req.RcvEdrpou,
                                                            req.RcvDept);

                    if (orgEmails?.Count > 0)
                    {
                        if (req.NotifyContacts == null)
                        {
                            req.NotifyContacts =
                                new List<PtnSendNotifyContact>();
                        }

                        foreach (var creds in orgEmails)
                        {
                            req.NotifyContacts.Add(
                                    new PtnSendNotifyContact()
                                    {
                                        EmailGuid = creds.Item2,
                                        EmailEncr = creds.Item1
                                    });
                        }
                    }
                }


                // A list with only phones is not enough here: at least one contact needs EMail or
                // EmailGuid, or EUnitDataNoEmail is returned. The message names the recipient as,
                // for example, "12345678 (RcvDept: 2)", or just "12345678" when RcvDept is empty.
                if (!(req.NotifyContacts?.Any(p => !string.IsNullOrEmpty(p.EMail) ||
                                                   !string.IsNullOrEmpty(p.EmailGuid))
                                      ??
                      false))
                {
                    resp.Code = Errors.EUnitDataNoEmail;
                    resp.Message = string.Format(Msg.EUnitDataNoEmailMsg,
                                    $"{req.RcvEdrpou}{(!string.IsNullOrEmpty(req.RcvDept) ?
                                    $" (RcvDept: {req.RcvDept})" : "")}");

                    return resp;
                }

                // The switch to link-only has to happen before MakeBlock, which receives th with
                // ONLYHREF set.
                req.OnlyHref = true;
                th.ONLYHREF = 1;
            }

            // The mail header block is written in front of the packed message; the extra 256 bytes
            // only presize the stream.
            using (var ms = new MemoryStream(msgBody.Length + 256))
            {
                byte[] bArr = hdr.GetBlock();
                ms.Write(bArr, 0, bArr.Length);
                ms.Write(msgBody, 0, msgBody.Length);

                msgBody = ms.ToArray();
            }

            // MakeBlock and MakeSignedId report failure through resp.Code, which is checked after
            // each call.
            MakeBlock(th, msgBody, out byte[] trans, resp);

            if (resp.Code != Errors.OK)
            {
                return EdiLogger.LogLeave(logTitle, resp);
            }

            // The identifier is signed with the request's Cert, Key, Token and Password; SendAnsEx
            // fills these from its encryption credentials.
            var id = MakeSignedId(req.Edrpou, req.Dept,
                                  req.Cert, req.Key, req.Token, req.Password,
                                  resp);

            if (resp.Code != Errors.OK)
            {
                return EdiLogger.LogLeave(logTitle, resp);
            }

            long docVer = 0;
            string sdoUrl = string.Empty, docHref = string.Empty;

            // A contact's plain e-mail is sent only when it has no EmailGuid; a null contact list
            // is passed on as null.
            var sendResp =
                sdoSvc.SdoSendUrl(id, trans,
                                  req.NotifyContacts?.Select(
                                     c => new SdoContact
                                     {
                                         EMail = string.IsNullOrEmpty(
                                                        c.EmailGuid) ?
                                                     c.EMail : null,
                                         EmailGuid = c.EmailGuid,
                                         Phone = c.Phone
                                     }),
                                  out sdoUrl, out docVer, out docHref);

            EdiLogger.LogTrace(logTitle, $"{Msg.MsgSendingRespResult}",
                               sendResp.Code, sdoUrl, docVer, docHref);

            resp.Message = sendResp.Message;
            resp.Code = sendResp.Code;

            // The free-message codes are handled like success: the answer name is kept and the
            // service code is still returned. Any other error clears AnsFileName.
            if (resp.Code != Errors.OK &&
                resp.Code != Errors.ESdoFreeMsgActivated &&
                resp.Code != Errors.ESdoFreeMsgLeft &&
                resp.Code != Errors.ESdoFreeLastMsgActive)
            {
                resp.AnsFileName = null;
            }

            resp.DocVer = docVer;
            resp.DocHref = docHref;
            resp.OnlyHref = th.ONLYHREF;
            // SendHrefTo is built from the final contact list, including addresses added by the
            // contact check above.
            resp.SendHrefTo = RetEmails(mc, req.RcvEdrpou, req.RcvDept, req.NotifyContacts);

            return EdiLogger.LogLeave(logTitle, resp);
        }

        private static MailHeader.KvtDocType GetDocTypeByFileName(string fileName)
        {
            // Unless the name passes the 43-character check below with a listed code, the document
            // is treated as a unified container.
            var hdrKvtDocType = MailHeader.KvtDocType.UnifiedContainer;

            var name = Path.GetFileNameWithoutExtension(fileName);

            // For a name of 43 characters without extension, the 8 characters starting at index 14
            // of fileName are looked up in GovCharCodeLst; a match makes it UnifiedContainerNakl.
            if (name.Length == 43)
            {
                var charCode = fileName.Substring(14, 8);

                if (GovCharCodeLst.Contains(charCode))
                {
                    hdrKvtDocType = MailHeader.KvtDocType.UnifiedContainerNakl;
                }
            }

            return hdrKvtDocType;
        }

        /// <summary>
        /// Відправка документу розширеним методом
        /// </summary>
        /// <param name="mc">Контекст</param>
        /// <param name="req">Запит</param>
        /// <param name="sdoSvc">Сервіс документообігу</param>
        /// <returns>Відповідь</returns>
        public static PtnSendAnsExResp SendAnsEx(MeCallCtx mc,
                                                 PtnSendAnsExReq req,
                                                 ISdoSvc sdoSvc)
        {
            var resp = new PtnSendAnsExResp();

            // The receipt check runs before any signing, so a missing receipt fails without doing
            // any signing work.
            if ((req.MedocKvt?.Length ?? 0) == 0 &&
                !req.ToNextHop)
            {
                resp.Code = Errors.EMedocKvtNull;
                resp.Message = Msg.EMedocKvtNullMsg;

                return resp;
            }

            if (req.ToNextHop)
            {
                req.MedocKvt = null;
            }

            // Each signer signs the output of the previous one: with two signers, MedocBody passes
            // through MakePtnSign twice, and the second signature goes onto the already signed
            // block. The first error stops the loop and returns that signer's code and message.
            if (req.Signers?.Any() == true)
            {
                var signReq = new PtnSignReq()
                {
                    CheckSignerEdrpou = false
                };

                foreach (var csp in req.Signers)
                {
                    signReq.Cert = csp.Cert;
                    signReq.Key = csp.Key;
                    signReq.Token = csp.Token;
                    signReq.Password = csp.Password;

                    signReq.Body = req.MedocBody;
                    signReq.ImageBody = req.ImageBody;

                    // The attachment list is rebuilt from the current bodies on every pass, so
                    // each signer receives what the previous one produced.
                    if (req.AttachmentBody != null)
                    {
                        signReq.Attachments = new List<byte[]>();
                        for (int i = 0; i < req.AttachmentBody.Count; i++)
                        {
                            signReq.Attachments.Add(req.AttachmentBody[i].Body);
                        }
                    }

                    var signResp = Crypto.MakePtnSign(signReq);

                    if (signResp.Code != Errors.OK)
                    {
                        resp.Code = signResp.Code;
                        resp.Message = signResp.Message;

                        return resp;
                    }

                    req.MedocBody = signResp.Body;
                    req.ImageBody = signResp.ImageBody;

                    if (req.AttachmentBody != null)
                    {
                        signReq.Attachments = new List<byte[]>();
                        for (int i = 0; i < req.AttachmentBody.Count; i++)
                        {
                            // Signed attachments are written back by index, which relies on
                            // MakePtnSign returning them in the order they were passed.
                            req.AttachmentBody[i].Body =
                                signResp.Attachments[i];
                        }
                    }

                    // The Medoc receipt and the other receipt are signed separately with the same
                    // credentials; when ToNextHop is set, MedocKvt is already null and is skipped.
                    if (req.MedocKvt != null)
                    {
                        Crypto.DoMakePtnSign(req.MedocKvt,
                                             csp.Cert, csp.Key,
                                             csp.Token, csp.Password,
                                             out Errors error,
                                             out string errMsg,
                                             out byte[] signedBody);
                        if (error != Errors.OK)
                        {
                            resp.Code = error;
                            resp.Message = errMsg;

                            return resp;
                        }

                        req.MedocKvt = signedBody;
                    }

                    if (req.OtherKvt != null)
                    {
                        Crypto.DoMakePtnSign(req.OtherKvt,
                                             csp.Cert, csp.Key,
                                             csp.Token, csp.Password,
                                             out Errors error,
                                             out string errMsg,
                                             out byte[] signedBody);
                        if (error != Errors.OK)
                        {
                            resp.Code = error;
                            resp.Message = errMsg;

                            return resp;
                        }

                        req.OtherKvt = signedBody;
                    }
                }
            }

            // The signed content is handed to SendAns, whose Cert, Key, Token and Password come
            // from the Encrypt* fields and are used there to sign the identifier.
            var trans = new PtnSendAnsReq()
            {
                Edrpou = req.Edrpou,
                Dept = req.Dept,
                Name = req.Name,
                PrgId = req.PrgId,
                RcvEdrpou = req.RcvEdrpou,
                RcvDept = req.RcvDept,
                RcvName = req.RcvName,
                FileName = req.FileName,
                OriginalFileName = req.OriginalFileName,
                MedocBody = req.MedocBody,
                MedocKvt = req.MedocKvt,
                EdiBody = req.EdiBody,
                ImageBody = req.ImageBody,
                AttachmentBody = req.AttachmentBody,
                EdiKvt = req.EdiKvt,
                OtherKvt = req.OtherKvt,
                SignImages = req.SignImages,
                PortalEdrpou = req.PortalEdrpou,
                IsMultiChange = req.IsMultiChange,
                ToNextHop = req.ToNextHop,
                RoutePosition = req.RoutePosition,
                DocVer = req.DocVer,
                NotifyContacts = req.NotifyContacts,
                Cert = req.EncryptCert,
                Key = req.EncryptKey,
                Token = req.EncryptToken,
                Password = req.EncryptPassword,
                OnlyHref = req.OnlyHref
            };

            var sendResp = SendAns(mc, trans, sdoSvc);

            resp.Code = sendResp.Code;
            resp.Message = sendResp.Message;
            // Signed bodies and receipts are returned only on success or a free-message code, so
            // on other errors the caller gets none of the signed data.
            if (resp.Code == Errors.OK ||
                resp.Code == Errors.ESdoFreeMsgActivated ||
                resp.Code == Errors.ESdoFreeMsgLeft ||
                resp.Code == Errors.ESdoFreeLastMsgActive)
            {
                resp.MedocBody = trans.MedocBody;
                resp.MedocKvt = trans.MedocKvt;

                resp.ImageBody = trans.ImageBody;
                resp.AttachmentBody = trans.AttachmentBody;
                resp.OtherKvt = trans.OtherKvt;
                resp.DocVer = sendResp.DocVer;
                resp.AnsFileName = sendResp.AnsFileName;
                resp.DocHref = sendResp.DocHref;
                resp.OnlyHref = sendResp.OnlyHref;
                resp.SendHrefTo = sendResp.SendHrefTo;
            }

            return resp;
        }

        /// <summary>
        /// Запит посилання на документ 
        /// </summary>
        /// <param name="mc">Контекст</param>
        /// <param name="req">Запит</param>
        /// <param name="sdoSvc">Сервіс документообігу</param>
        /// <returns>Відповідь</returns>
        public static PtnGetDocHrefResp GetDocHref(MeCallCtx mc,
                                                   PtnGetDocHrefReq req,
                                                   ISdoSvc sdoSvc)
        {
            string logTitle = "Ptn.GetDocHref";

            var resp = new PtnGetDocHrefResp();

            // A null contact list is sent as an empty array, and a plain e-mail goes only with
            // contacts that have no EmailGuid.
            EdiLogger.LogEnter(logTitle);

            // Отримання браузерного посилання на документ в сервісу документообігу
            ResponseBase sendResp =
                sdoSvc.SdoSendWebDoc(
                    req.FileName,
                    req.NotifyContacts?.Select(
                        c => new SdoContact
                        {
                            EMail = string.IsNullOrEmpty(c.EmailGuid) ?
                                    c.EMail : null,
                            EmailGuid = c.EmailGuid,
                            Phone = c.Phone
                        }) ?? new SdoContact[0],
                    out string docHref);

            // Code, message and link are copied from the service unchanged; docHref is always
            // assigned by the out parameter, even when the code is an error.
            resp.Code = sendResp.Code;
            resp.Message = sendResp.Message;
            resp.DocHref = docHref;

            return EdiLogger.LogLeave(logTitle, resp);
        }

        /// <summary>
        /// Зчитування документа/документів
        /// </summary>
        /// <param name="mc">Контекст</param>
        /// <param name="req">Запит</param>
        /// <param name="sdoSvc">Сервіс документообігу</param>
        /// <returns>Відповідь</returns>
        public static PtnRcvResp Receive(MeCallCtx mc,
                                         PtnRcvReq req,
                                         ISdoSvc sdoSvc)
        {
            var resp = new PtnRcvResp();
            byte[] id = null;
            IEnumerable<SdoMessage> retMessages = null;
            bool hasMore = false;
            long lastVer;

            // Перевірка вмісту поля отримувача в сертифікаті ЕЦП
            var crtDbIdRes = CheckDbId(sdoSvc);
            // As in SendAns, a database-id failure stops the call only with document sync enabled.
            if (crtDbIdRes.Code != 0 &&
                LibEdi.Cfg.SDO.UseDocsSync)
            {
                resp.Code = crtDbIdRes.Code;
                resp.Message = crtDbIdRes.Message;

                return resp;
            }

            // A sync read without a file name needs the last version received; for a read by file
            // name, or without sync, the version is cleared and plays no part.
            if (Conf.SDO.UseDocsSync && string.IsNullOrEmpty(req.FileName))
            {
                if (req.LastDocVer is null)
                {
                    resp.Code = Errors.ESyncNoLastVer;
                    resp.Message = Msg.ESyncNoLastVer;

                    return resp;
                }
            }
            else
            {
                req.LastDocVer = null;
            }

            // Without a certificate group, the single Cert, Key, Token and Password become its
            // only entry; entry 0 alone signs the identifier below.
            if (req.CertKeyGroup == null ||
                req.CertKeyGroup.Count == 0)
            {
                req.CertKeyGroup = new CertKeyList()
                {
                    new CertKeyListItem()
                    {
                        Cert = req.Cert,
                        Key = req.Key,
                        Token = req.Token,
                        Password = req.Password
                    }
                };
            }

            // Without a file name, messages are read in bulk by signed identifier and version.
            // With a file name, a single document is fetched, and id stays null when passed to the
            // parsers.
            if (string.IsNullOrEmpty(req.FileName))
            {
                // Сформувати ідентифікатор
                id = MakeSignedId(req.Edrpou, req.Dept,
                                  req.CertKeyGroup[0].Cert,
                                  req.CertKeyGroup[0].Key,
                                  req.CertKeyGroup[0].Token,
                                  req.CertKeyGroup[0].Password,
                                  resp);

                if (resp.Code != Errors.OK)
                {
                    return resp;
                }

                // Зчитати документ/и
                ReceiveMessages(mc, req.Edrpou, req.Dept, req.PrgId, id,
                                req.GetKvtFileName,
                                req.LastDocVer,
                                out retMessages, out hasMore, out lastVer,
                                resp, sdoSvc);
                // LastDocVer and HasMore are set only for the bulk read.
                resp.LastDocVer = lastVer;
                resp.HasMore = hasMore;
            }
            else if (req.FileName != null)
            {
                ReceiveSingleDoc(req.FileName, req.RcvEdrpou,
                                 out retMessages, out lastVer, sdoSvc);
            }

            if (retMessages != null && retMessages.Any())
            {
                int total = retMessages.Count();

                // Максимальна кількість потоків, що може бути зараз створено
                int threadCount = Math.Min(Environment.ProcessorCount, total);

                // Задачі парсингу документів
                Task<PtnRcvResp>[] tasks = new Task<PtnRcvResp>[threadCount];

                // Messages are split into threadCount parts of c items each, with the last part
                // taking the remainder. For 10 messages on 4 processors, c is 2 and the parts hold
                // 2, 2, 2 and 4; with fewer messages than processors, each part holds one.
                int c = total / threadCount;

                // Обробка отриманих документів
                for (int i = 0; i < threadCount; ++i)
                {
                    IEnumerable<SdoMessage> msgPart;
                    if (i == threadCount - 1) { msgPart = retMessages.Skip(i * c).Take(total - (i * c)); }
                    else { msgPart = retMessages.Skip(i * c).Take(c); }

                    // msgPart is declared inside the loop, so each task captures its own part and
                    // not the last one.
                    tasks[i] = Task.Run(() =>
                    {
                        return ParseMessageList(msgPart, id, mc, req, sdoSvc);
                    });
                }

                // Склеїти результуючий список
                for (int i = 0; i < threadCount; ++i)
                {
                    // Reading Result waits for each task in turn and appends its documents in task
                    // order; an exception in a task surfaces here as an AggregateException.
                    var makeResp = tasks[i].Result;
                    if (resp.Docs == null)
                    {
                        resp.Docs = new List<PtnRcvMessage>();
                    }

                    resp.Docs.AddRange(makeResp.Docs);
                }
            }

            // Sorting and the optional CharCode filter run on the merged list, also when no
            // messages were received.
            SortReceivedDocs(resp);

            if (!string.IsNullOrEmpty(req.CharCode))
            {
                ApplyFilterByCharcode(req.CharCode, resp);
            }

            return resp;
        }
    }
}
