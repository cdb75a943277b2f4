/*
 * Gov forwards each government-exchange request to GovImpl, first creating the gateway clients the
 * operation needs in using blocks so they are disposed when GovImpl returns. RK send and receive
 * get both a GovDfsRkSvc and an SDOSvcManager. GovDfsRkSvc and GovDfsSvc subclass two gateway
 * proxies, point them at configured addresses and apply the configured proxy, user agent and
 * timeout to every request. Their wrapper methods run most gateway calls through
 * WAFLogger.InvokeWithLog and convert between gateway types and application types. They report a
 * non-OK process result as a ResponseBase carrying an error code and a formatted message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;

namespace Edi
{
    static class Gov
    {
        public static GovSignResp Sign(MeCallCtx mc, GovSignReq req, IMeLic meLic)
        {
            return GovImpl.Sign(mc, req, meLic);
        }

        public static GovSignExResp SignEx(MeCallCtx mc, GovSignExReq req, IMeLic meLic)
        {
            return GovImpl.SignEx(mc, req, meLic);
        }

        public static GovSendResp Send(MeCallCtx mc, GovSendReq req, IMeLic meLic)
        {
            using (var dfsSvc = new GovDfsSvc())
                return GovImpl.Send(mc, req, meLic, dfsSvc);
        }

        public static GovRcvResp Receive(MeCallCtx mc, GovRcvReq req, IMeLic meLic)
        {
            using (var dfsSvc = new GovDfsSvc())
                return GovImpl.Receive(mc, req, meLic, dfsSvc);
        }

        public static GovDelResp Delete(MeCallCtx mc, GovDelReq req)
        {
            using (var dfsSvc = new GovDfsSvc())
                return GovImpl.Delete(mc, req, dfsSvc);
        }

        /// <summary>
        /// Checking XML needs no gateway, so no client is created.
        /// </summary>
        public static GovCheckXmlResp GovCheckXml(MeCallCtx mc, GovCheckXmlReq req)
        {
            return GovImpl.GovCheckXml(mc, req);
        }

        public static GovRKSendResp SendRK(MeCallCtx mc, GovRKSendReq req, IMeLic meLic)
        {
            // The two clients are disposed in reverse order of creation after GovImpl.SendRK
            // returns.
            using (var dfsSvc = new GovDfsRkSvc())
                using (var sdoSvc = new SDOSvcManager())
                    return GovImpl.SendRK(mc, req, meLic, dfsSvc, sdoSvc);
        }

        public static GovRKRcvResp ReceiveRK(MeCallCtx mc, GovRKRcvReq req, IMeLic meLic)
        {
            using (var dfsSvc = new GovDfsRkSvc())
                using (var sdoSvc = new SDOSvcManager())
                    return GovImpl.ReceiveRK(mc, req, meLic, dfsSvc, sdoSvc);
        }

        public static GovRKDelResp DeleteRK(MeCallCtx mc, GovRKDelReq req)
        {
            using (var dfsSvc = new GovDfsRkSvc())
                return GovImpl.DeleteRK(mc, req, dfsSvc);
        }

        /// <summary>
        /// Making an RK answer opens no gateway client; only sending it does.
        /// </summary>
        public static GovRKMakeAnsResp MakeRKAns(MeCallCtx mc, GovRKMakeAnsReq req)
        {
            return GovImpl.MakeRKAns(mc, req);
        }

        public static GovRKSendAnsResp SendRKAns(MeCallCtx mc, GovRKSendAnsReq req, IMeLic meLic)
        {
            using (var dfsSvc = new GovDfsRkSvc())
                return GovImpl.SendRKAns(mc, req, meLic, dfsSvc);
        }

        public static GovRKSendKvtResp SendRKKvt(MeCallCtx mc, GovRKSendKvtReq req, IMeLic meLic)
        {
            using (var dfsSvc = new GovDfsRkSvc())
                return GovImpl.SendRKKvt(mc, req, meLic, dfsSvc);
        }
    }

    /// <summary>
    /// Client for the RK gateway. Each Rk method maps its arguments to the gateway's own types,
    /// calls the inherited method and reports a non-OK ProcessResult as SvcEGov with EGovSendErr.
    /// </summary>
    class GovDfsRkSvc : DFSRKGate.SWinED, IGovDfsRkSvc
    {
        /// <summary>
        /// Timeout in milliseconds, derived from a configured value in seconds.
        /// </summary>
        private int XCHG_TIMEOUT;

        public GovDfsRkSvc()
        {
            this.Url = Cfg.DFSRK.Addr;
            // A configured timeout of 60, for example, gives 60000 ms; the value is fixed when the
            // client is created.
            this.XCHG_TIMEOUT = Cfg.DFSRK.Timeout * 1000;
        }
        
        protected override WebRequest GetWebRequest(System.Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            WebUtils.SetUserAgent(request);
            string hostname;
            ushort port;
            WebProxy proxy;
            // The proxy is looked up for the configured gateway address rather than the
            // per-request uri, so every request from this client shares one proxy decision.
            if (Cfg.WebProxy.ProxyForUrl(this.Url, out hostname, out port))
            {
                proxy = new WebProxy(hostname, port);
                if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                    proxy.Credentials = new NetworkCredential(Cfg.WebProxy.User, Cfg.WebProxy.Password);
                else
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
                proxy = new WebProxy();
            // When no proxy applies, an empty WebProxy is set, so no proxy address is used.
            request.Proxy = proxy;
            request.Timeout = this.XCHG_TIMEOUT;
            return request;
        }

        /// <summary>
        /// Загружает транспортные сообщения с документами в DFSGate.
        /// </summary>
        /// <param name="senderEDRPOU">EDRPOU-код организации, от имен которой отсылаются сообщения.</param>
        /// <param name="senderDept">Код юридического лица/филиала - отправителя документов.</param>
        /// <param name="docsType">Тип пересылаемых документов (оригиналы/квитанции).</param>
        /// <param name="docs">Список отсылаемых документов.</param>
        /// <param name="errorDocIdx">Здесь возвращается индекс документа, при отправке которого возникла ошибка</param>
        public ResponseBase RkPost(string senderEDRPOU, int senderDept, DfsRkDocumentType docsType,             	
            IEnumerable<DfsRkDocumentInData> docs, out int errorDocIdx)
        {
            // resp starts as a default ResponseBase and changes only when the gateway reports an
            // error.
            var resp = new ResponseBase();
            var pr = DFSRKGate.ProcessResult.SWINED_OK;
            int errIdx = 0;

            // docs is enumerated once, inside the logged call, and each item becomes a gateway
            // DocumentInData. The log label is the URL followed by "?Post".
            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?Post", () => pr = base.Post(senderEDRPOU, senderDept, ConvertDocType(docsType),
                docs.Select(d => new DFSRKGate.DocumentInData() { EDRPOU = d.EDRPOU, dept = d.Dept, docId = d.DocId, 
                        document = d.Document, originalDocId = d.OriginalDocId, task = d.Task }).ToArray(), out errIdx));

            if (pr != DFSRKGate.ProcessResult.SWINED_OK)
            {
                resp.Code = Errors.SvcEGov;
                resp.Message = string.Format(Msg.EGovSendErr, pr);
            }

            // errorDocIdx is copied from the gateway's out value whatever the result.
            errorDocIdx = errIdx;
            return resp;
        }

        public ResponseBase RkList(string recipientEDRPOU, int recipientDept, bool procAllDepts,
            out IEnumerable<DfsRkDocumentId> list)
        {
            var resp = new ResponseBase();
            var pr = DFSRKGate.ProcessResult.SWINED_OK;
            DFSRKGate.DocumentId[] rkIdList = null;
            // list stays null both on error and when the gateway returns no ids, so callers
            // receive null rather than an empty sequence.
            list = null;

            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?List", () => pr = base.List(recipientEDRPOU, recipientDept, procAllDepts, out rkIdList));

            if (pr != DFSRKGate.ProcessResult.SWINED_OK)
            {
                resp.Code = Errors.SvcEGov;
                resp.Message = string.Format(Msg.EGovSendErr, pr);
            }
            else if (rkIdList?.Any() == true)
                list = rkIdList.Select(i =>
                    new DfsRkDocumentId() { DocCd = i.docCd, DocType = ConvertDocType(i.docType)});

            return resp;
        }

        public ResponseBase RkLoad(string recipientEDRPOU, IEnumerable<DfsRkDocumentId> list, string caName,
            byte[] cert, out bool restPreset, out IEnumerable<DfsRkDocumentOutData> docs)
        {
            var resp = new ResponseBase();
            var pr = DFSRKGate.ProcessResult.SWINED_OK;
            DFSRKGate.DocumentOutData[] portion = null;
            bool hasMore = false;
            docs = null;

            // The ids are converted eagerly with ToArray before the call, so an unknown type
            // throws here. The fixed string "UA1" is passed along with cert.
            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?List", () => pr = base.Load(recipientEDRPOU, 
                list.Select(i => new DFSRKGate.DocumentId() { docCd = i.DocCd, docType = ConvertDocType(i.DocType) }).ToArray(), 
                "UA1", cert, out hasMore, out portion));

            // restPreset is copied before the result check, so it holds the gateway's out value
            // even when the call failed.
            restPreset = hasMore;

            if (pr != DFSRKGate.ProcessResult.SWINED_OK)
            {
                resp.Code = Errors.SvcEGov;
                resp.Message = string.Format(Msg.EGovSendErr, pr);
            }
            else
                docs = portion?.Select(d => new DfsRkDocumentOutData() { Deliver = d.deliver, DocCd = d.docCd, DocId = d.docId,
                    DocType = ConvertDocType(d.docType), Document = d.document, Income = d.income, OriginalDocId = d.originalDocId,
                    RecipientDept = d.recipientDept, RecipientEDRPOU = d.recipientEDRPOU, SenderDept = d.senderDept, SenderEDRPOU = d.senderEDRPOU,
                    Task = d.task, Ticket = d.ticket});

            return resp;
        }

        public ResponseBase RkMark(IEnumerable<DfsRkProcessedDocument> docs, out int errorDocIdx)
        {
            var pr = DFSRKGate.ProcessResult.SWINED_OK;
            var resp = new ResponseBase();
            int errIdx = 0;

            // A null docs is passed on as a null array, not an empty one, because the
            // null-conditional operator skips the whole chain.
            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?Mark", () => pr = base.Mark(
                docs?.Select(d => new DFSRKGate.ProcessedDocument() { docCd = d.DocCd, docId = d.DocId,
                    docType = ConvertDocType(d.DocType), ticket = d.Ticket }).ToArray(), out errIdx));
            // errorDocIdx is set before the result check, as in RkPost.
            errorDocIdx = errIdx;

            if (pr != DFSRKGate.ProcessResult.SWINED_OK)
            {
                resp.Code = Errors.SvcEGov;
                resp.Message = string.Format(Msg.EGovSendErr, pr);
            }

            return resp;
        }

        /// <summary>
        /// Fetches the gateway's certificates for "UA1" and returns the bytes of the first one.
        /// Unlike the Rk methods, it throws on a non-OK result or an empty list instead of
        /// returning a ResponseBase.
        /// </summary>
        public byte[] GetDFSRkCert()
        {
            DFSRKGate.Certificate[] certs = null;
            DFSRKGate.ProcessResult pr = DFSRKGate.ProcessResult.SWINED_OK;

            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?GetCertificate", () => pr = base.GetCertificate("UA1", out certs));

            if (pr != DFSRKGate.ProcessResult.SWINED_OK)
                throw new Exception(Properties.Messages.MsgExchangeDod2 + pr.ToString());
            if (certs == null || certs.Length == 0)
                throw new Exception(Properties.Messages.MsgRespNotContainCerts);
            return certs[0].cert;
        }

        /// <summary>
        /// These two overloads map Original and Response between the gateway's enum and
        /// DfsRkDocumentType; any other value throws.
        /// </summary>
        private static DfsRkDocumentType ConvertDocType(DFSRKGate.DocumentType dt)
        {
            switch(dt)
            {
                case DFSRKGate.DocumentType.Original:
                    return DfsRkDocumentType.Original;
                case DFSRKGate.DocumentType.Response:
                    return DfsRkDocumentType.Response;
                default:
                    throw new Exception("Unknown doc type");
            }
        }

        private static DFSRKGate.DocumentType ConvertDocType(DfsRkDocumentType dt)
        {
            switch (dt)
            {
                case DfsRkDocumentType.Original:
                    return DFSRKGate.DocumentType.Original;
                case DfsRkDocumentType.Response:
                    return DFSRKGate.DocumentType.Response;
                default:
                    throw new Exception("Unknown doc type");
            }
        }
    }

    /// <summary>
    /// Client for the DFS gateway, set up like GovDfsRkSvc but from the DFS settings. Send and
    /// delete errors use SvcEGov with EGovSendErr; read errors use SvcEGovRead with EGovRcvErr.
    /// </summary>
    class GovDfsSvc : DFSGate.Gate, IGovDfsSvc
    {
        private int XCHG_TIMEOUT;

        public GovDfsSvc()
        {
            this.Url = Cfg.DFS.Addr;
            this.XCHG_TIMEOUT = Cfg.DFS.Timeout * 1000;
        }
        
        protected override WebRequest GetWebRequest(System.Uri uri)
        {
            WebRequest request = base.GetWebRequest(uri);
            WebUtils.SetUserAgent(request);
            string hostname;
            ushort port;
            WebProxy proxy;
            if (Cfg.WebProxy.ProxyForUrl(this.Url, out hostname, out port))
            {
                proxy = new WebProxy(hostname, port);
                if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                    proxy.Credentials = new NetworkCredential(Cfg.WebProxy.User, Cfg.WebProxy.Password);
                else
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
                proxy = new WebProxy();
            request.Proxy = proxy;
            request.Timeout = this.XCHG_TIMEOUT;
            return request;
        }
        
        /// <summary>
        /// The data is sent under the given file name together with the sender's e-mail; any result
        /// other than GATE_OK becomes an error response.
        /// </summary>
        public ResponseBase DfsSend(string fileName, string senderEMail, byte[] data)
        {
            ResponseBase resp = new ResponseBase();
            DFSGate.ProcessResult pr = DFSGate.ProcessResult.GATE_OK;
            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?Send", () => pr = base.Send(fileName, senderEMail, data));
            if (pr != DFSGate.ProcessResult.GATE_OK)
            {
                resp.Code = Errors.SvcEGov;
                resp.Message = string.Format(Msg.EGovSendErr, pr);
            }
            return resp;
        }

        public ResponseBase DfsGetMessagesEx(byte[] signedEDRPOU, string senderEmail, out string[] messagesList)
        {
            DFSGate.ProcessResult pr = DFSGate.ProcessResult.GATE_OK;
            ResponseBase resp = new ResponseBase();
            string[] ml = null;
            // messagesList is copied out whatever the result, so it can be set even when resp
            // reports an error.
            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?GetMessagesEx", () => pr = base.GetMessagesEx(signedEDRPOU, senderEmail, out ml));
            messagesList = ml;
            if (pr != DFSGate.ProcessResult.GATE_OK)
            {
                resp.Code = Errors.SvcEGovRead;
                resp.Message = string.Format(Msg.EGovRcvErr, pr);
            }
            return resp;
        }

        public ResponseBase DfsReceive(byte[] signedMsgId, out string fileName, out byte[] messageData)
        {
            ResponseBase resp = new ResponseBase();
            // Receive is called directly rather than through WAFLogger.InvokeWithLog, so this call
            // is not logged by that wrapper. The file name and data are the gateway's own out
            // values.
            DFSGate.ProcessResult pr = base.Receive(signedMsgId, out fileName, out messageData);
            if (pr != DFSGate.ProcessResult.GATE_OK)
            {
                resp.Code = Errors.SvcEGovRead;
                resp.Message = string.Format(Msg.EGovRcvErr, pr);
            }
            return resp;
        }

        /// <summary>
        /// Deleting takes the same kind of signed message id that DfsReceive takes.
        /// </summary>
        public ResponseBase DfsDelete(byte[] signedMsgId)
        {
            ResponseBase resp = new ResponseBase();
            DFSGate.ProcessResult pr = DFSGate.ProcessResult.GATE_OK;
            WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, Url + "?Delete", () => pr = base.Delete(signedMsgId));
            if (pr != DFSGate.ProcessResult.GATE_OK)
            {
                resp.Code = Errors.SvcEGov;
                resp.Message = string.Format(Msg.EGovSendErr, pr);
            }
            return resp;
        }
    }
}
