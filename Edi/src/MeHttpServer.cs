/*
 * Runs a local HTTP service that maps each lowercase request path to a handler and answers every
 * call on a thread-pool thread. Start opens an HttpListener prepared by ListenerConfig and runs
 * AcceptProc on its own thread, which keeps at most one BeginGetContext pending at a time.
 * OnAccept takes each accepted context, adds no-cache headers and passes it to HandleRequest,
 * which looks up the route in _Handlers. Most routes go through a GenericHandler overload, which
 * reads the request model, builds a MeCallCtx, picks a license when the target needs one, calls
 * the target and writes its response model back. The store, get and remove routes and the request
 * models share one certificate and key list, kept only as the byte array in
 * _ProtectedCertKeysLists and restored and re-stored on each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Edi.Models;
using Edi.Models.GovPrgSign;
using Edi.Properties;
using Edi.Models.Xchg;
using Newtonsoft.Json;
using Edi.Models.ServerToken;
using Edi.Models.PtnTmpl;
using Edi.Models.Ptn;
using LibEdi;
using LibEdi.Service.Models.CryptSrv;
using LibEdi.Service.SDAPI.DocInfo;
using MELVILIA.Config.Model;
using LibEdi.Service.Models.Xchg;
using LibEdi.Service.Models;
using LibEdi.Service.Models.ServerToken;
using LibEdi.Crypto;
using System.Web.UI;

namespace Edi
{
    /// <summary>
    /// Lifecycle is construct, Start, then Stop; Stop clears the listener and thread fields, and
    /// Start builds new ones and resets the stop flag.
    /// </summary>
    class MeHttpServer
    {
        /// <summary>
        /// Created in Start and set to null in Stop; OnAccept reaches the listener through the
        /// async state rather than this field.
        /// </summary>
        private HttpListener _Listener;
        /// <summary>
        /// Read by the accept thread and by pool threads without a lock; volatile makes the write
        /// in Stop visible at their next check, which for the accept wait is at most about 2.5
        /// seconds later.
        /// </summary>
        private volatile bool _Stop;
        /// <summary>
        /// Runs AcceptProc; Stop joins it and aborts it if it has not ended in time.
        /// </summary>
        private Thread _AcceptThread;
        /// <summary>
        /// Supplies Lic1C and LicAPI, from which GetLicByHeader picks one per call.
        /// </summary>
        private MeLicServer _MeLic;
        /// <summary>
        /// Keyed by lowercase path; HandleRequest lowercases the raw URL before lookup, so a key
        /// holding an uppercase letter can never be matched.
        /// </summary>
        private Dictionary<string, ReqHandler> _Handlers;
        /// <summary>
        /// Milliseconds Stop waits for the accept thread to end before aborting it.
        /// </summary>
        private const int STOP_TIMEOUT = 10000;

        /// <summary>
        /// Holds the whole stored certificate and key list in serialized form; null means nothing
        /// has been stored, and each reader then works on a new empty list. Each change restores
        /// the list, edits it and writes a new array back, so an exception before the write leaves
        /// the previous array in place.
        /// </summary>
        byte[] _ProtectedCertKeysLists = null;

        /// <summary>
        /// Shape every route entry has; the entries adapt it to a GenericHandler overload.
        /// </summary>
        private delegate void ReqHandler(HttpListenerContext ctx);

        /// <summary>
        /// Builds the route table; each lambda picks a GenericHandler overload by the shape of its
        /// target: with no request model the target takes the call context plus either the listener
        /// context or a license, otherwise it takes the call context and the request, with or
        /// without a license. The collection initializer calls Add, so listing one path twice
        /// throws ArgumentException when the server is constructed.
        /// </summary>
        public MeHttpServer(MeLicServer meLic)
        {
            _MeLic = meLic;
            // Two entries wrap their target to fit a delegate shape: /ptn/makekvt drops the out
            // error string from Ptn.MakeKvt, so the response alone carries the result, and
            // /svc/getprgid creates an SDOSvcManager per call and disposes it when GetPrgId
            // returns or throws.
            _Handlers = new Dictionary<string, ReqHandler>
            {
                { "/", new ReqHandler(IndexHandler) },
                { "/selectcert", new ReqHandler(ctx => { GenericHandler<SelectCertReq, SelectCertResp>(ctx, Models.Cert.SelectCert); }) },
                { "/getcertinfo", new ReqHandler(ctx => { GenericHandler<GetCertInfoReq, GetCertInfoResp>(ctx, Crypto.GetCertInfo); }) },
                { "/checkcertkey", new ReqHandler(ctx => { GenericHandler<CheckCertKeyReq, CheckCertKeyResp>(ctx, Crypto.CheckCertKey); }) },
                { "/gettokens", new ReqHandler(ctx => { GenericHandler(ctx, Crypto.EnumTokens); }) },
                { "/getkeysontoken", new ReqHandler(ctx => { GenericHandler<CryptoTokenId, CryptoEnumTokenKeysResp>(ctx, Crypto.EnumTokenKeys); }) },
                { "/namedkeyexists", new ReqHandler(ctx => { GenericHandler<CryptoNamedKeyExistsReq, CryptoNamedKeyExistsResp>(ctx, Crypto.NamedKeyExists); }) },
                { "/parsemessage", new ReqHandler(ctx => { GenericHandler<ParseMsgReq, ParseMsgExResp>(ctx, ServiceProc.ParseMessage); }) },
                { "/p7sfromsign", new ReqHandler(ctx => { GenericHandler<P7SFromSignReq, P7SFromSignResp>(ctx, Crypto.P7SFromSign); }) },
                { "/signfromp7s", new ReqHandler(ctx => { GenericHandler<SignFromP7SReq, SignFromP7SResp>(ctx, Crypto.SignFromP7S); }) },

                { "/tmpl", new ReqHandler(ctx => { GenericHandler<TmplReq, TmplResp>(ctx, Ptn.GetTmpl); }) },
                { "/templates", new ReqHandler(ctx => { GenericHandler<TmplsReq, TmplsResp>(ctx, MeRtfTmplServer.GetTmpls); }) },
                { "/publishtmpl", new ReqHandler(ctx => { GenericHandler<PtnPublishTmplReq, PtnPublishTmplResp>(ctx, Ptn.PublishTmpl); }) },

                { "/jks", new ReqHandler(ctx => { GenericHandler<JksReq, JksResp>(ctx, ServiceProc.ConvertJks); }) },

                { "/gov/sign", new ReqHandler(ctx => { GenericHandler<GovSignReq, GovSignResp>(ctx, Gov.Sign); }) },
                { "/gov/signex", new ReqHandler(ctx => { GenericHandler<GovSignExReq, GovSignExResp>(ctx, Gov.SignEx); }) },
                { "/gov/send", new ReqHandler(ctx => { GenericHandler<GovSendReq, GovSendResp>(ctx, Gov.Send); }) },
                { "/gov/rcv", new ReqHandler(ctx => { GenericHandler<GovRcvReq, GovRcvResp>(ctx, Gov.Receive); }) },
                { "/gov/del", new ReqHandler(ctx => { GenericHandler<GovDelReq, GovDelResp>(ctx, Gov.Delete); }) },
                { "/gov/checkxml", new ReqHandler(ctx => { GenericHandler<GovCheckXmlReq, GovCheckXmlResp>(ctx, Gov.GovCheckXml); }) },

                { "/govrk/send", new ReqHandler(ctx => { GenericHandler<GovRKSendReq, GovRKSendResp>(ctx, Gov.SendRK); }) },
                { "/govrk/rcv", new ReqHandler(ctx => { GenericHandler<GovRKRcvReq, GovRKRcvResp>(ctx, Gov.ReceiveRK); }) },
                { "/govrk/del", new ReqHandler(ctx => { GenericHandler<GovRKDelReq, GovRKDelResp>(ctx, Gov.DeleteRK); }) },
                { "/govrk/makeans", new ReqHandler(ctx => { GenericHandler<GovRKMakeAnsReq, GovRKMakeAnsResp>(ctx, Gov.MakeRKAns); }) },
                { "/govrk/sendans", new ReqHandler(ctx => { GenericHandler<GovRKSendAnsReq, GovRKSendAnsResp>(ctx, Gov.SendRKAns); }) },
                { "/govrk/sendkvt", new ReqHandler(ctx => { GenericHandler<GovRKSendKvtReq, GovRKSendKvtResp>(ctx, Gov.SendRKKvt); }) },

                { "/ptn/sign", new ReqHandler(ctx => { GenericHandler<PtnSignReq, PtnSignResp>(ctx, Ptn.Sign); }) },
                { "/ptn/resign", new ReqHandler(ctx => { GenericHandler<PtnSignReq, PtnSignResp>(ctx, Ptn.ReSign); }) },
                { "/ptn/signex", new ReqHandler(ctx => { GenericHandler<PtnSignExReq, PtnSignExResp>(ctx, Ptn.SignEx); }) },
                { "/ptn/resignex", new ReqHandler(ctx => { GenericHandler<PtnSignExReq, PtnSignExResp>(ctx, Ptn.SignEx); }) },
                { "/ptn/send", new ReqHandler(ctx => { GenericHandler<PtnSendReq, PtnSendResp>(ctx, Ptn.Send); }) },
                { "/ptn/sendfree", new ReqHandler(ctx => { GenericHandler<PtnSendFreeReq, PtnSendFreeResp>(ctx, Ptn.SendFree); }) },
                { "/ptn/sendans", new ReqHandler(ctx => { GenericHandler<PtnSendAnsReq, PtnSendAnsResp>(ctx, Ptn.SendAns); }) },
                { "/ptn/sendansfree", new ReqHandler(ctx => { GenericHandler<PtnSendAnsExReq, PtnSendAnsExResp>(ctx, Ptn.SendAnsEx); }) },
                { "/ptn/dochref", new ReqHandler(ctx => { GenericHandler<PtnGetDocHrefReq, PtnGetDocHrefResp>(ctx, Ptn.GetDocHref); }) },
                { "/ptn/rcv", new ReqHandler(ctx => { GenericHandler<PtnRcvReq, PtnRcvResp>(ctx, Ptn.Receive); }) },
                { "/ptn/del", new ReqHandler(ctx => { GenericHandler<PtnDelReq, PtnDelResp>(ctx, Ptn.Delete); }) },
                { "/ptn/makekvt", new ReqHandler(ctx => { GenericHandler<PtnMakeKvtReq, PtnMakeKvtResp>(ctx, (MeCallCtx mc, PtnMakeKvtReq req, IMeLic lic) => { string error; return Ptn.MakeKvt(mc, req, lic, out error); }); }) },
                { "/ptn/makeecomkvt", new ReqHandler(ctx => { GenericHandler<PtnMakeKvtReq, PtnMakeECOMKvtResp>(ctx, Ptn.MakeECOMKvt); }) },
                { "/ptn/rcvdocok", new ReqHandler(ctx => { GenericHandler<PtnRcvDocOkReq, PtnRcvDocOkResp>(ctx, Ptn.RcvDocOk); }) },
                { "/ptn/rcvdocerr", new ReqHandler(ctx => { GenericHandler<PtnRcvDocErrReq, PtnRcvDocErrResp>(ctx, Ptn.RcvDocErr); }) },
                { "/ptn/rcvkvtok", new ReqHandler(ctx => { GenericHandler<PtnRcvKvtOkReq, PtnRcvKvtOkResp>(ctx, Ptn.RcvKvtOk); }) },
                { "/ptn/rcvkvterr", new ReqHandler(ctx => { GenericHandler<PtnRcvKvtErrReq, PtnRcvKvtErrResp>(ctx, Ptn.RcvKvtErr); }) },
                { "/ptn/makexmldoc", new ReqHandler(ctx => { GenericHandler<PtnMakeXmlDocReq, PtnMakeXmlDocResp>(ctx, Ptn.MakeXmlDoc); }) },
                { "/ptn/parsexmldoc", new ReqHandler(ctx => { GenericHandler<PtnParseXmlDocReq, PtnParseXmlDocResp>(ctx, Ptn.ParseXmlDoc); }) },
                { "/ptn/convertxmltoecom", new ReqHandler(ctx => { GenericHandler<PtnConvertXmlToECOMReq, PtnConvertXmlToECOMResp>(ctx, Ptn.ConvertXmlToECOM); }) },
                { "/ptn/makexmldocfromecom", new ReqHandler(ctx => { GenericHandler<PtnMakeXmlDocFromECOMReq, PtnMakeXmlDocFromECOMResp>(ctx, Ptn.PtnMakeXmlDocFromECOM); }) },
                { "/ptn/getdocrk", new ReqHandler(ctx => { GenericHandler<PtnGetDocRkReq, PtnGetDocRkResp>(ctx, Ptn.GetDocRk); }) },
                { "/ptn/print", new ReqHandler(ctx => { GenericHandler<PtnPrintReq, PtnPrintResp>(ctx, Ptn.Print); }) },
                { "/ptn/draw", new ReqHandler(ctx => { GenericHandler<PtnPrintReq, PtnDrawResp>(ctx, Ptn.Draw); }) },
                { "/ptn/printatt", new ReqHandler(ctx => { GenericHandler<PtnPrintAttReq, PtnPrintAttResp>(ctx, Ptn.PrintAtt); }) },
                { "/ptn/drawatt", new ReqHandler(ctx => { GenericHandler<PtnPrintAttReq, PtnDrawAttResp>(ctx, Ptn.DrawAtt); }) },
                { "/ptn/updateinfo", new ReqHandler(ctx => { GenericHandler<PtnUpdateInfoReq, PtnUpdateInfoResp>(ctx, Ptn.UpdateInfo); }) },
                { "/ptn/getinfo", new ReqHandler(ctx => { GenericHandler<PtnGetInfoReq, PtnGetInfoResp>(ctx, Ptn.GetInfo); }) },
                { "/ptn/signhref", new ReqHandler(ctx => { GenericHandler<SignHRefReq, SignHRefResp>(ctx, Ptn.SignHRef); }) },
                { "/ptn/checkcskdoc", new ReqHandler(ctx => { GenericHandler<PtnCheckcSkDocReq, PtnCheckcSkDocResp>(ctx, Ptn.CheckcSkDoc); }) },

                { "/svc/checkdfs", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.CheckDFS); }) },
                { "/svc/checkdfsrk", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.CheckDFSRK); }) },
                { "/svc/checksdo", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.CheckSDO); }) },
                { "/svc/version", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.GetVersion); }) },
                { "/svc/flydocversion", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.GetLannoTecVersion); }) },

                { "/svc/licenses", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.GetLicenses); }) },
                { "/svc/alllicenses", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.GetAllLicenses); }) },
                { "/svc/parselicense", new ReqHandler(ctx => { GenericHandler<SvcParseLicReq, SvcParseLicResp>(ctx, ServiceProc.ParceLicense); }) },
                { "/svc/downloadlicense", new ReqHandler(ctx => { GenericHandler<SvcDownloadLicReq, SvcDownloadLicResp>(ctx, ServiceProc.DownloadLicense); }) },
                { "/svc/getconfig", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.GetConfig); }) },
                { "/svc/setconfig", new ReqHandler(ctx => { GenericHandler<SvcConfigReq, SvcConfigResp>(ctx, ServiceProc.SetConfig); }) },

                { "/svc/storecertkeys", new ReqHandler(ctx => { GenericHandler<SvcStoreCertKeysListReq, ResponseBase>(ctx, this.StoreCertKeysList); }) },
                { "/svc/getcertkeys", new ReqHandler(ctx => { GenericHandler<SvcGetCertKeysReq, SvcGetCertKeysResp>(ctx, this.GetEdrpouCertKeysList); }) },
                { "/svc/getstoredcert", new ReqHandler(ctx => { GenericHandler<SvcGetStoredCertReq, SvcGetStoredCertResp>(ctx, this.GetStoredCertList); }) },
                { "/svc/getstorededrpous", new ReqHandler(ctx => { GenericHandler(ctx, this.GetStoredEdrpouDist); }) },

                { "/svc/removecertkeys", new ReqHandler(ctx => { GenericHandler<SvcRemoveCertKeysReq, ResponseBase>(ctx, this.RemoveCertKeysList); }) },

                { "/svc/getcert", new ReqHandler(ctx => { GenericHandler<SvcGetCertsReq, SvcGetCertsResp>(ctx, ServiceProc.GetCert); }) },
                { "/svc/uploadcerttointernet", new ReqHandler(ctx => { GenericHandler<UploadCertToInternetReq, UploadCertToInternetResp>(ctx, ServiceProc.UploadCertToInternet); }) },
                { "/svc/getprgid", new ReqHandler(ctx => { GenericHandler(ctx, (MeCallCtx mc, GetPrgIdReq req) => { using (var sdoCall = new SDOSvcManager()) return ServiceProc.GetPrgId(mc, req, sdoCall); }); }) },
                { "/svc/getupdates", new ReqHandler(ctx => { GenericHandler<SvcGetUpdatesReq, SvcGetUpdatesResp>(ctx, ServiceProc.GetUpdates); }) },
                { "/svc/getxsd", new ReqHandler(ctx => { GenericHandler<GetXsdReq, GetXsdResp>(ctx, ServiceProc.GetXsd); }) },
                { "/svc/clientfiles", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.GetClientFiles); }) },
                { "/svc/clientfile", new ReqHandler(ctx => { GenericHandler<LibEdi.Models.Xchg.GetClientFileReq, LibEdi.Models.Xchg.GetClientFileResp>(ctx, ServiceProc.GetClientFile); }) },
                { "/svc/getrootcerts", new ReqHandler(ctx => { GenericHandler<GetRootCertsReq, GetRootCertsResp>(ctx, ServiceProc.GetRootCerts); }) },
                { "/svc/getrootcert", new ReqHandler(ctx => { GenericHandler<GetRootCertReq, GetRootCertResp>(ctx, ServiceProc.GetRootCert); }) },
                { "/svc/rtfgettempperiod", new ReqHandler(ctx => { GenericHandler(ctx, ServiceProc.RtfGetTempPeriod); }) },
                { "/svc/rtfgettmplbycharcode", new ReqHandler(ctx => { GenericHandler<DocTmpl, GetTmplByCharCodeResp>(ctx, ServiceProc.RtfGetTmplByCharCode); }) },
                { "/svc/rtfgettmplbyversion", new ReqHandler(ctx => { GenericHandler<DocTmpl, GetTmplByVersionResp>(ctx, ServiceProc.RtfGetTmplByVersion); }) },
                { "/svc/rtfgettempalte", new ReqHandler(ctx => { GenericHandler<DocTmpl, TmplResp>(ctx, ServiceProc.RtfGetTempalte); }) },
                { "/svc/completeinfodoc", new ReqHandler(ctx => { GenericHandler<SvcCompleteInfoDocReq, SvcCompleteInfoDocResp>(ctx, ServiceProc.CompleteInfoDoc); }) },

                { "/news/get", new ReqHandler(ctx => { GenericHandler<NewsGetReq, NewsGetResp>(ctx, Models.News.Get); }) },

                { "/ettn/regrcv", new ReqHandler(ctx => { GenericHandler<ETtnRegRcvReq, ETtnRegRcvResp>(ctx, ETtn.RegRecv); }) },
                { "/ettn/rcv", new ReqHandler(ctx => { GenericHandler<ETtnRcvReq, ETtnRcvResp>(ctx, ETtn.Rcv); }) },
                { "/ettn/send", new ReqHandler(ctx => { GenericHandler<ETtnSendReq, ETtnSendResp>(ctx, ETtn.SendDoc); }) },
                { "/ettn/sendapp", new ReqHandler(ctx => { GenericHandler<ETtnSendAppReq, ETtnSendAppResp>(ctx, ETtn.SendApp); }) },
                { "/ettn/sign", new ReqHandler(ctx => { GenericHandler<ETtnSignReq, ETtnSignResp>(ctx, ETtn.Sign); }) },
                { "/ettn/makexmldoc", new ReqHandler(ctx => { GenericHandler<ETtnMakeXmlDocReq, ETtnMakeXmlDocResp>(ctx, ETtn.MakeXmlDoc); }) },
                { "/ettn/print", new ReqHandler(ctx => { GenericHandler<PtnPrintReq, PtnPrintResp>(ctx, ETtn.Print); }) },
                { "/ettn/draw", new ReqHandler(ctx => { GenericHandler<PtnPrintReq, PtnDrawResp>(ctx, ETtn.Draw); }) },

                { "/ws/dfssend", new ReqHandler(ctx => { GenericHandler<XWDfsSendReq, ResponseBase>(ctx, XchgWebServicesPxy.DfsSend); }) },
                { "/ws/dfsgetmessagesex", new ReqHandler(ctx => { GenericHandler<XWDfsGetMessagesExReq, XWDfsGetMessagesExResp>(ctx, XchgWebServicesPxy.DfsGetMessagesEx); }) },
                { "/ws/dfsreceive", new ReqHandler(ctx => { GenericHandler<XWDfsReceiveReq, XWDfsReceiveResp>(ctx, XchgWebServicesPxy.DfsReceive); }) },
                { "/ws/dfsdelete", new ReqHandler(ctx => { GenericHandler<XWDfsDeleteReq, ResponseBase>(ctx, XchgWebServicesPxy.DfsDelete); }) },

                { "/ws/rkpost", new ReqHandler(ctx => { GenericHandler<XWRkPostReq, XWRkPostResp>(ctx, XchgWebServicesPxy.RkPost); }) },
                { "/ws/rklist", new ReqHandler(ctx => { GenericHandler<XWRkListReq, XWRkListResp>(ctx, XchgWebServicesPxy.RkList); }) },
                { "/ws/rkload", new ReqHandler(ctx => { GenericHandler<XWRkLoadReq, XWRkLoadResp>(ctx, XchgWebServicesPxy.RkLoad); }) },
                { "/ws/rkmark", new ReqHandler(ctx => { GenericHandler<XWRkMarkReq, XWRkMarkResp>(ctx, XchgWebServicesPxy.RkMark); }) },
                { "/ws/getdfsrkcert", new ReqHandler(ctx => { GenericHandler(ctx, XchgWebServicesPxy.GetDFSRkCert); }) },

                { "/ws/sdoreceivelist", new ReqHandler(ctx => { GenericHandler<XWSdoReceiveListReq, XWSdoReceiveListResp>(ctx, XchgWebServicesPxy.SdoReceiveList); }) },
                { "/ws/sdotransblock", new ReqHandler(ctx => { GenericHandler<XWSdoTransBlockReq, XWSdoTransBlockResp>(ctx, XchgWebServicesPxy.SdoTransBlock); }) },
                { "/ws/sdosendblock", new ReqHandler(ctx => { GenericHandler<XWSdoSendBlockReq, XWSdoSendBlockResp>(ctx, XchgWebServicesPxy.SdoSendBlock); }) },

                { "/ws/sdogettemplates", new ReqHandler(ctx => { GenericHandler<XWSdoGetTemplatesReq, XWSdoGetTemplatesResp>(ctx, XchgWebServicesPxy.SdoGetTemplates); }) },
                { "/ws/sdogettemplatedata", new ReqHandler(ctx => { GenericHandler<XWSdoGetTemplateDataReq, XWSdoGetTemplateDataResp>(ctx, XchgWebServicesPxy.SdoGetTemplateData); }) },

                { "/ws/sdocanusegovrk", new ReqHandler(ctx => { GenericHandler<XWSdoCanUseGovRkReq, XWSdoCanUseGovRkResp>(ctx, XchgWebServicesPxy.SdoCanUseGovRk); }) },
                { "/ws/sdosendurl", new ReqHandler(ctx => { GenericHandler<XWSdoSendUrlReq, XWSdoSendUrlResp>(ctx, XchgWebServicesPxy.SdoSendUrl); }) },

                { "/ws/sdosendwebdoc", new ReqHandler(ctx => { GenericHandler<XWSdoSendWebDocReq, XWSdoSendWebDocResp>(ctx, XchgWebServicesPxy.SdoSendWebDoc); }) },
                { "/ws/sdoreceivewebdoc", new ReqHandler(ctx => { GenericHandler<XWSdoReceiveWebDocReq, XWSdoReceiveWebDocResp>(ctx, XchgWebServicesPxy.SdoReceiveWebDoc); }) },
                { "/ws/sdoreceivewebdockvtsnd", new ReqHandler(ctx => { GenericHandler<XWSdoReceiveWebDocReq, XWSdoReceiveWebDocResp>(ctx, XchgWebServicesPxy.SdoReceiveWebDocKvtSnd); }) },

                { "/ws/sdopublishglobaltemplate", new ReqHandler(ctx => { GenericHandler<XWSdoPublishGlobalTemplateReq, XWSdoPublishGlobalTemplateResp>(ctx, XchgWebServicesPxy.SdoPublishGlobalTemplate); }) },
                { "/ws/sdogetdbid", new ReqHandler(ctx => { GenericHandler(ctx, XchgWebServicesPxy.SdoGetDbId); }) },
                { "/ws/sdogetprgid", new ReqHandler(ctx => { GenericHandler<XWSdoGetPrgIdReq, XWSdoGetPrgIdResp>(ctx, XchgWebServicesPxy.SdoGetPrgId); }) },
                { "/ws/sdosendettn", new ReqHandler(ctx => { GenericHandler<XWSdoSendETtnReq, XWSdoSendETtnResp>(ctx, XchgWebServicesPxy.SdoSendETtn); }) },
                { "/ws/sdoreceiveettn", new ReqHandler(ctx => { GenericHandler<XWSdoReceiveETtnReq, XWSdoReceiveETtnResp>(ctx, XchgWebServicesPxy.SdoReceiveETtn); }) },
                { "/ws/sdodonwloadbyurl", new ReqHandler(ctx => { GenericHandler<XWSdoDonwloadByUrlReq, XWSdoDonwloadByUrlResp>(ctx, XchgWebServicesPxy.SdoDonwloadByUrl); }) },

                { "/ws/callptncertsapi", new ReqHandler(ctx => { GenericHandler<CallPtnCertsApiReq, CallPtnCertsApiResp>(ctx, ServiceProc.CallPtnCertsApi); }) },
                { "/st/cadesdecrypt", new ReqHandler(ctx => { GenericHandler<STCadesDecryptReq, STCadesDecryptResp>(ctx, ServerTokenImpl.CadesDecrypt); }) },
                { "/st/checkskmatchcert", new ReqHandler(ctx => { GenericHandler<STCheckSKMatchCertReq, STCheckSKMatchCertResp>(ctx, ServerTokenImpl.CheckSKMatchCert); }) },
                { "/st/cryptdecrypt", new ReqHandler(ctx => { GenericHandler<STCryptDecryptReq, STCryptDecryptResp>(ctx, ServerTokenImpl.CryptDecrypt); }) },
                { "/st/cryptencrypt", new ReqHandler(ctx => { GenericHandler<STCryptEncryptReq, STCryptEncryptResp>(ctx, ServerTokenImpl.CryptEncrypt); }) },
                { "/st/crypt_multi_encryptstream", new ReqHandler(ctx => { GenericHandler<STCrypt_MULTI_EncryptStreamReq, STCrypt_MULTI_EncryptStreamResp>(ctx, ServerTokenImpl.Crypt_MULTI_EncryptStream); }) },
                { "/st/dongles_enumtokenkeys", new ReqHandler(ctx => { GenericHandler<STDongles_EnumTokenKeysReq, STDongles_EnumTokenKeysResp>(ctx, ServerTokenImpl.Dongles_EnumTokenKeys); }) },
                { "/st/dongles_enumtokens", new ReqHandler(ctx => { GenericHandler(ctx, ServerTokenImpl.Dongles_EnumTokens); }) },
                { "/st/dongles_gettokeninfo", new ReqHandler(ctx => { GenericHandler<STDongles_GetTokenInfoReq, STDongles_GetTokenInfoResp>(ctx, ServerTokenImpl.Dongles_GetTokenInfo); }) },
                { "/st/makesign", new ReqHandler(ctx => { GenericHandler<STMakeSignReq, STMakeSignResp>(ctx, ServerTokenImpl.MakeSign); }) },
                { "/st/makesignext", new ReqHandler(ctx => { GenericHandler<STMakeSignExtReq, STMakeSignExtResp>(ctx, ServerTokenImpl.MakeSignExt); }) },
                { "/st/callnamedkeyexists", new ReqHandler(ctx => { GenericHandler<STNamedKeyExistsReq, STResponseBase>(ctx, ServerTokenImpl.CallNamedKeyExists); }) },

                { "/cs/requestocsp", new ReqHandler(ctx => { GenericHandler<CSRequestOCSPReq, CSRequestOCSPResp>(ctx, UniCryptSrvReq.CTX_RequestOCSP); }) },
                { "/cs/requesttimestampext", new ReqHandler(ctx => { GenericHandler<CSRequestTimestampExtReq, CSRequestTimestampExtResp>(ctx, UniCryptSrvReq.CTX_RequestTimestampExt); }) },
                { "/cs/requestcmp", new ReqHandler(ctx => { GenericHandler<CSRequestCMPReq, CSRequestCMPResp>(ctx, UniCryptSrvReq.RequestCMP); }) },
            };
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so a caller gets no sign that the listener failed
        /// to start; Stop copes with that half-started state.
        /// </summary>
        public void Start()
        {
            try
            {
                // This static setting applies to outgoing connections made through
                // ServicePoint-based HTTP clients in the process, not to the listener; the
                // framework default allows two connections per host for non-ASP.NET applications.
                ServicePointManager.DefaultConnectionLimit = 1024;
                // Reset before the accept thread starts, so a server that was stopped can run
                // again.
                _Stop = false;
                _Listener = new HttpListener();
                // Prepares the listener before it starts; Stop calls ListenerConfig.ClearConfig as
                // the counterpart.
                ListenerConfig.Configure(_Listener);
                _Listener.Start();
                // Only accepting runs on this thread; the work for each request is queued to the
                // thread pool in OnAccept.
                _AcceptThread = new Thread(AcceptProc);
                _AcceptThread.Start();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.Start", ex);
            }
        }

        public void Stop()
        {
            try
            {
                // Set first so that AcceptProc leaves its wait loop and OnAccept does not log the
                // exception EndGetContext raises once the listener is closed.
                _Stop = true;
                // The catch is empty so that a failure here, such as null fields after a failed
                // Start, still lets the fields be cleared and ClearConfig run.
                try
                {
                    _Listener.Stop();
                    _Listener.Close();
                    // Waits up to STOP_TIMEOUT, 10 seconds; the accept loop checks _Stop every 2.5
                    // seconds, so Abort is reached only when the thread does not return in that
                    // time.
                    if (!_AcceptThread.Join(STOP_TIMEOUT))
                    {
                        _AcceptThread.Abort();
                    }
                }
                catch
                {

                }
                // Cleared even when stopping failed, so the next Start builds a fresh listener and
                // thread.
                _AcceptThread = null;
                _Listener = null;
                ListenerConfig.ClearConfig();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.Stop", ex);
            }
        }

        /// <summary>
        /// Keeps at most one accept pending: the inner loop waits on the pending operation in
        /// 2.5-second slices, and only after it completes does the outer loop begin the next. A
        /// stop request is therefore seen without waiting for a client. An exception from
        /// BeginGetContext, as when the listener has already been closed, ends the loop after it is
        /// logged.
        /// </summary>
        private void AcceptProc()
        {
            try
            {
                while (!_Stop)
                {
                    // The listener is passed as async state so OnAccept ends the call on the same
                    // instance even after Stop has set _Listener to null.
                    IAsyncResult ar = _Listener.BeginGetContext(OnAccept, _Listener);
                    while (!_Stop && !ar.AsyncWaitHandle.WaitOne(2500)) ;
                }
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.AcceptProc", ex);
            }
        }

        /// <summary>
        /// Called when an accept completes; it ends the accept and queues the request to the thread
        /// pool so the callback returns at once and the accept loop can begin the next one.
        /// </summary>
        private void OnAccept(IAsyncResult ar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = ((HttpListener)ar.AsyncState).EndGetContext(ar);
            }
            catch (Exception ex)
            {
                // After Stop a failing EndGetContext is expected, so it is logged only while
                // running.
                if (!_Stop)
                    EdiLogger.LogException("MeHttpServer.OnAccept", ex);
                return;
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                HttpListenerContext localCtx = (HttpListenerContext)state;
                try
                {
                    // A request that reaches a pool thread after Stop is closed unanswered; the
                    // finally block still closes the response.
                    if (_Stop)
                    {
                        return;
                    }
                    // Appended before the handler writes the body, because headers can no longer
                    // be changed once output has started.
                    localCtx.Response.AppendHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    localCtx.Response.AppendHeader("Pragma", "no-cache");
                    localCtx.Response.AppendHeader("Expires", "0");
                    try
                    {
                        HandleRequest(localCtx);
                    }
                    catch
                    {
                        // HandleRequest catches exceptions from the route itself, so this covers
                        // failures around that call, such as writing the 404 text; if the body was
                        // already sent, setting the status throws and the exception reaches the
                        // outer catch.
                        localCtx.Response.StatusCode = 500;
                    }
                    // Runs after the handler, also after a 500 set above; a failure here goes to
                    // the outer catch and is logged.
                    localCtx.Response.OutputStream.Flush();
                }
                catch (Exception ex)
                {
                    EdiLogger.LogException("MeHttpServer.OnAccept", ex);
                }
                finally
                {
                    try
                    {
                        // Close is always attempted and its failures are ignored, so every
                        // accepted context is released even after an error.
                        localCtx.Response.Close();
                    }
                    catch
                    {

                    }
                }
            }, ctx);
        }

        /// <summary>
        /// RawUrl keeps the query string, so '/svc/version?x=1' lowercases to a key that is not in
        /// the table and gets 404 with the text '/svc/version?x=1 not found!'. Case is ignored only
        /// because the table keys are lowercase: '/SVC/Version' becomes '/svc/version' and is
        /// found.
        /// </summary>
        private void HandleRequest(HttpListenerContext ctx)
        {
            string url = ctx.Request.RawUrl;
            ReqHandler handler;
            // A request without a raw URL is answered with the index page rather than 404.
            if (url == null)
            {
                handler = new ReqHandler(IndexHandler);
            }
            else if (!_Handlers.TryGetValue(url.ToLower(), out handler))
            {
                handler = null;
            }
            if (handler == null)
            {
                ctx.Response.StatusCode = 404;
                WriteString(ctx, url + " not found!");
                return;
            }
            // Set before the route runs, so a handler that reports an error inside its response
            // model still answers with 200; only exceptions that escape the route become 500.
            ctx.Response.StatusCode = 200;
            try
            {
                handler(ctx);
            }
            catch (Exception ex)
            {
                try
                {
                    ctx.Response.StatusCode = 500;
                    // The exception text is sent as plain text; if the body had already begun,
                    // setting the status or writing fails and is ignored here.
                    WriteString(ctx, ex.Message);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Answers the root path and a missing URL with a fixed heading inside the page built by
        /// WriteHtmlString.
        /// </summary>
        private void IndexHandler(HttpListenerContext ctx)
        {
            WriteHtmlString(ctx, "<h3>API.ПТАХ</h3>");
        }

        // 0 = 1C
        // 1 = API
        private IMeLic GetLicByHeader(HttpListenerContext ctx)
        {
            // Parses the call context from the request again; any program type other than Me1C
            // gets the API license.
            return MeCallCtx.FromCtx(ctx).PrgType == MePrgType.Me1C ? _MeLic.Lic1C : _MeLic.LicAPI;
        }

        // 0 = 1C
        // 1 = API
        private IMeLic GetLicByHeader(MeCallCtx mc)
        {
            // Same choice for an already built context; used by the license overload without a
            // request model.
            return mc.PrgType == MePrgType.Me1C ? _MeLic.Lic1C : _MeLic.LicAPI;
        }

        private delegate TResp GenericHandlerNoReqDelegate<TResp>(MeCallCtx mc);
        private delegate TResp GenericHandlerNoReqWithCtxDelegate<TResp>(MeCallCtx mc, HttpListenerContext ctx);
        /// <summary>
        /// Serves routes that read no request model; the target gets the listener context and reads
        /// the request itself. Exceptions from the target become Code = Errors.Exception with the
        /// exception message in a normal response, while exceptions while logging or writing are
        /// logged and rethrown to HandleRequest, which answers 500. LogLeave is skipped on that
        /// rethrow path.
        /// </summary>
        void GenericHandler<TResp>(HttpListenerContext ctx, GenericHandlerNoReqWithCtxDelegate<TResp> handler) where TResp : ResponseBase, new()
        {
            string url = ctx.Request.RawUrl;
            EdiLogger.LogEnter(url);
            try
            {
                LogHeaders(url, ctx);
                // True only when Content-Type starts with 'application/xml', so 'application/xml;
                // charset=utf-8' gives true while 'application/json', 'text/xml' or a missing
                // header give false. The same flag is passed to ToCtx for the reply.
                bool innerXml = ctx.Request.ContentType?.StartsWith("application/xml") ?? false;
                // A default response exists before the call so the catch below has an object to
                // fill when the target throws.
                var resp = new TResp();
                try
                {
                    MeCallCtx mc = MeCallCtx.FromCtx(ctx);
                    // Set before the target is called so the context is in place for the whole
                    // call; it is set anew for each request on whichever pool thread runs it.
                    TORVITO.Ctx = mc;
                    resp = handler(mc, ctx);
                    // A non-OK code from the target is only logged; the response is still written
                    // as returned.
                    if (resp.Code != Errors.OK)
                    {
                        EdiLogger.LogError(string.Format(Msg.EModelError, url, resp.Code, resp.Message));
                    }
                }
                catch (Exception e)
                {
                    EdiLogger.LogError(string.Format(Msg.EHandlerException, url, e.Message));
                    EdiLogger.LogException(url, e);
                    // Only Code and Message are set on the default response; its other fields keep
                    // their defaults.
                    resp.Code = Errors.Exception;
                    resp.Message = e.Message;
                }
                // Written whether the target returned or threw, so the client gets a response
                // model in both cases.
                resp.ToCtx(ctx, innerXml);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(url, ex);
                throw;
            }
            EdiLogger.LogLeave(url);
        }

        private delegate TResp GenericWithLicHandlerNoReqDelegate<TResp>(MeCallCtx mc, IMeLic meLic);
        /// <summary>
        /// Same flow as the listener-context overload, except that the target receives a license
        /// chosen by program type instead of the listener context.
        /// </summary>
        void GenericHandler<TResp>(HttpListenerContext ctx, GenericWithLicHandlerNoReqDelegate<TResp> handler) where TResp : ResponseBase, new()
        {
            string url = ctx.Request.RawUrl;
            EdiLogger.LogEnter(url);
            try
            {
                LogHeaders(url, ctx);
                bool innerXml = ctx.Request.ContentType?.StartsWith("application/xml") ?? false;
                
                var resp = new TResp();
                try
                {
                    MeCallCtx mc = MeCallCtx.FromCtx(ctx);
                    TORVITO.Ctx = mc;
                    resp = handler(mc, GetLicByHeader(mc));
                    if (resp.Code != Errors.OK)
                    {
                        EdiLogger.LogError(string.Format(Msg.EModelError, url, resp.Code, resp.Message));
                    }
                }
                catch (Exception e)
                {
                    EdiLogger.LogError(string.Format(Msg.EHandlerException, url, e.Message));
                    EdiLogger.LogException(url, e);
                    resp.Code = Errors.Exception;
                    resp.Message = e.Message;
                }
                resp.ToCtx(ctx, innerXml);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(url, ex);
                throw;
            }
            EdiLogger.LogLeave(url);
        }

        private delegate TResp GenericHandlerDelegate<TReq, TResp>(MeCallCtx mc, TReq req);
        /// <summary>
        /// Reads the request model before the inner try, so a body that cannot be parsed skips the
        /// response model and ends as HTTP 500 with the exception text through HandleRequest. After
        /// parsing, the request is logged, filled from the stored certificate keys and validated,
        /// and only then is the target called.
        /// </summary>
        void GenericHandler<TReq, TResp>(HttpListenerContext ctx, GenericHandlerDelegate<TReq, TResp> handler) where TReq : ModelBase where TResp : ResponseBase, new()
        {
            string url = ctx.Request.RawUrl;
            EdiLogger.LogEnter(url);
            try
            {
                LogHeaders(url, ctx);
                bool innerXml = ctx.Request.ContentType?.StartsWith("application/xml") ?? false;
                var resp = new TResp();
                var req = ModelBase.FromCtx<TReq>(ctx, innerXml);
                try
                {
                    req.ToLog();
                    // Gives the model GetStoredCertKeys, which looks up the stored list by Edrpou
                    // and Dept; this runs before ThowIfInvalid.
                    req.FillStoredData(GetStoredCertKeys);
                    // An exception from validation is caught below and returned as
                    // Errors.Exception with its message, and the target is not called.
                    req.ThowIfInvalid();

                    MeCallCtx mc = MeCallCtx.FromCtx(ctx);
                    TORVITO.Ctx = mc;
                    resp = handler(mc, req);
                    if (resp.Code != Errors.OK)
                    {
                        EdiLogger.LogError(string.Format(Msg.EModelError, url, resp.Code, resp.Message));
                    }
                }
                catch (SdoSvcException ex)
                {
                    EdiLogger.LogError(string.Format(Msg.EHandlerException, url, ex.Message));
                    EdiLogger.LogException(url, ex);
                    // The sum equals the right side only when ex.Code is 53 (-2146505998 + 53 =
                    // -2146505945); that code alone is reported as Errors.ETicketExpired, every
                    // other SdoSvcException as Errors.Exception. Only this overload has this
                    // branch, so the license overload reports such exceptions as Errors.Exception.
                    if (-2146505998 + ex.Code == -2146505945)
                    {
                        resp.Code = Errors.ETicketExpired;
                    }
                    else
                    {
                        resp.Code = Errors.Exception;
                    }
                    resp.Message = ex.Message;
                }
                catch (Exception e)
                {
                    EdiLogger.LogError(string.Format(Msg.EHandlerException, url, e.Message));
                    EdiLogger.LogException(url, e);
                    resp.Code = Errors.Exception;
                    resp.Message = e.Message;
                }
                resp.ToCtx(ctx, innerXml);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(url, ex);
                throw;
            }
            EdiLogger.LogLeave(url);
        }

        private delegate TResp GenericWithLicHandlerDelegate<TReq, TResp>(MeCallCtx mc, TReq req, IMeLic meLic);
        /// <summary>
        /// License overload: the license is chosen before the request is logged and filled, and
        /// ValidateLicense runs after ThowIfInvalid, so a malformed request is rejected before its
        /// license is checked; a failure in either returns Errors.Exception without calling the
        /// target.
        /// </summary>
        void GenericHandler<TReq, TResp>(HttpListenerContext ctx, GenericWithLicHandlerDelegate<TReq, TResp> handler) where TReq : ModelBase where TResp : ResponseBase, new()
        {
            string url = ctx.Request.RawUrl;
            EdiLogger.LogEnter(url);
            try
            {
                LogHeaders(url, ctx);
                bool innerXml = ctx.Request.ContentType?.StartsWith("application/xml") ?? false;
                var resp = new TResp();
                var req = ModelBase.FromCtx<TReq>(ctx, innerXml);
                try
                {
                    // Builds a call context from the request only to choose the license; another
                    // one is built below for the target.
                    IMeLic lic = GetLicByHeader(ctx);
                    req.ToLog();
                    req.FillStoredData(GetStoredCertKeys);
                    req.ThowIfInvalid();
                    req.ValidateLicense(lic);

                    MeCallCtx mc = MeCallCtx.FromCtx(ctx);
                    TORVITO.Ctx = mc;
                    resp = handler(mc, req, lic);
                    if (resp.Code != Errors.OK)
                    {
                        EdiLogger.LogError(string.Format(Msg.EModelError, url, resp.Code, resp.Message));
                    }
                }
                catch(Exception e)
                {
                    EdiLogger.LogError(string.Format(Msg.EHandlerException, url, e.Message));
                    EdiLogger.LogException(url, e);
                    resp.Code = Errors.Exception;
                    resp.Message = e.Message;
                }
                resp.ToCtx(ctx, innerXml);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(url, ex);
                throw;
            }
            EdiLogger.LogLeave(url);
        }

        /// <summary>
        /// Wraps the fragment in a page whose meta charset, Content-Type and byte encoding all use
        /// one encoding, UTF-8 when the request gives none.
        /// </summary>
        static void WriteHtmlString(HttpListenerContext ctx, string html)
        {
            Encoding enc = ctx.Request.ContentEncoding ?? Encoding.UTF8;
            StringBuilder sb = new StringBuilder();
            sb.Append("<html><head><title>EDI</title>");
            sb.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=");
            sb.Append(enc.HeaderName);
            sb.Append("\" />");
            sb.Append("</head><body>");
            sb.Append(html);
            sb.Append("</body></html>");
            html = sb.ToString();
            byte[] buf = enc.GetBytes(html);
            ctx.Response.ContentEncoding = enc;
            ctx.Response.ContentType = "text/html; charset=" + enc.HeaderName;
            // The length is the byte count of the encoded text, not its character count; in UTF-8
            // each non-ASCII letter takes two or more bytes, so using the string length would cut
            // the body short.
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Plain-text counterpart used for the 404 and exception replies; the encoding is chosen
        /// the same way and the length comes from the encoded bytes.
        /// </summary>
        static void WriteString(HttpListenerContext ctx, string str)
        {
            Encoding enc = ctx.Request.ContentEncoding ?? Encoding.UTF8;
            byte[] buf = enc.GetBytes(str);
            ctx.Response.ContentEncoding = enc;
            ctx.Response.ContentType = "text/plain; charset=" + enc.HeaderName;
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
        }

        void LogHeaders(string method, HttpListenerContext ctx)
        {
            // The method parameter receives the request URL; headers are logged at DEBUG level, as
            // '<null>' when the collection is missing.
            EdiLogger.Write(EdiLogLevel.DEBUG, "{0}\r\n{1}", method, ctx.Request.Headers == null ? "<null>" : ctx.Request.Headers.ToString());
        }

        /// <summary>
        /// Merges each item of the request into the stored list with LoadOrUpdate and sums what it
        /// returns into qty. Example: GetCertKeyQty 5 and qty 3 give the loaded-pairs message for 3
        /// followed by the loaded-previously message for 2; qty 0 gives only
        /// MsgAllSelectedCertsLoaded, which is also the result for an empty CertKeysArray.
        /// </summary>
        private ResponseBase StoreCertKeysList(MeCallCtx mc, SvcStoreCertKeysListReq req)
        {
            ResponseBase resp = new ResponseBase();
            try
            {
                // Starts from a new empty list when nothing is stored, otherwise from a list
                // restored from the bytes, and edits that list until it is written back.
                SvcStoreCertKeysListReq certKeyLists = this._ProtectedCertKeysLists == null ? new SvcStoreCertKeysListReq() : SvcListCertKeysDoProtect.RestoreFromByteArray(this._ProtectedCertKeysLists);
                int qty = 0;
                foreach (SvcStoreCertKeysItem i in req.CertKeysArray)
                {
                    qty += certKeyLists.LoadOrUpdate(i);
                }
                if (qty > 0)
                {
                    resp.Message = string.Format(Properties.Messages.MsgLoadedCertPairs, qty);
                    if (req.GetCertKeyQty > qty)
                    {
                        resp.Message += string.Format(Messages.MsgLoadedPreviously, req.GetCertKeyQty - qty);
                    }
                }
                else
                {
                    resp.Message = Messages.MsgAllSelectedCertsLoaded;
                }
                // Written back only after every item has merged; an exception on any item leaves
                // the stored array as it was, dropping the items merged before it.
                this._ProtectedCertKeysLists = SvcListCertKeysDoProtect.StoreToByteArray(certKeyLists);
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
                resp.Code = Errors.Exception;
            }
            return resp;
        }

        /// <summary>
        /// The result list is created before the try, so even an error reply carries an empty,
        /// non-null CertKeysArray. Entries come from GetEdrpou with the requested Edrpou alone,
        /// without a Dept argument.
        /// </summary>
        private SvcGetCertKeysResp GetEdrpouCertKeysList(MeCallCtx mc, SvcGetCertKeysReq req)
        {
            SvcGetCertKeysResp resp = new SvcGetCertKeysResp();
            resp.CertKeysResp = new SvcStoreCertKeysListReq();
            resp.CertKeysResp.CertKeysArray = new List<SvcStoreCertKeysItem>();
            try
            {
                SvcStoreCertKeysListReq certKeyLists = this._ProtectedCertKeysLists == null ? new SvcStoreCertKeysListReq() : SvcListCertKeysDoProtect.RestoreFromByteArray(this._ProtectedCertKeysLists);
                resp.CertKeysResp.CertKeysArray.AddRange(certKeyLists.GetEdrpou(req.Edrpou));

            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
                resp.Code = Errors.Exception;
            }
            return resp;
        }

        /// <summary>
        /// Takes the first group whose Edrpou matches and whose Dept matches with null treated as
        /// empty, so a stored Dept of null and a requested Dept of '' count as the same. Only Cert
        /// and Token of each entry are copied out. With no matching group FirstOrDefault gives
        /// null, the ?. skips the copy, and the reply has an empty list and the default code.
        /// </summary>
        private SvcGetStoredCertResp GetStoredCertList(MeCallCtx mc, SvcGetStoredCertReq req)
        {
            SvcGetStoredCertResp resp = new SvcGetStoredCertResp();
            resp.CertKeyArray = new List<StoredCertListItem>();
            try
            {
                SvcStoreCertKeysListReq certKeyLists = this._ProtectedCertKeysLists == null ? new SvcStoreCertKeysListReq() : SvcListCertKeysDoProtect.RestoreFromByteArray(this._ProtectedCertKeysLists);
                certKeyLists.CertKeysArray.Where(x => x.Edrpou == req.Edrpou && (x.Dept ?? "") == (req.Dept ?? "")).Select(x => x.CertKeyList).FirstOrDefault()?.ForEach(x => { resp.CertKeyArray.Add(new StoredCertListItem() { Cert = x.Cert, Token = x.Token }); });

            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
                resp.Code = Errors.Exception;
            }
            return resp;
        }

        /// <summary>
        /// Returns each Edrpou once, even when it is stored under several Dept values; with nothing
        /// stored the list is empty.
        /// </summary>
        private SvcGetStoredEdrpousResp GetStoredEdrpouDist(MeCallCtx mc, HttpListenerContext ctx)
        {
            SvcGetStoredEdrpousResp resp = new SvcGetStoredEdrpousResp();
            try
            {
                SvcStoreCertKeysListReq certKeyLists = this._ProtectedCertKeysLists == null ? new SvcStoreCertKeysListReq() : SvcListCertKeysDoProtect.RestoreFromByteArray(this._ProtectedCertKeysLists);
                resp.EdrpouArray = certKeyLists.CertKeysArray.Select(x => x.Edrpou).Distinct().ToList();

            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
                resp.Code = Errors.Exception;
            }
            return resp;
        }

        /// <summary>
        /// Processes each requested item against every group and entry; messages for all items are
        /// appended into one Message, a deleted one or a not-found one per item. Groups emptied by
        /// the removals are dropped before the list is written back.
        /// </summary>
        private ResponseBase RemoveCertKeysList(MeCallCtx mc, SvcRemoveCertKeysReq req)
        {
            ResponseBase resp = new ResponseBase();
            try
            {
                SvcStoreCertKeysListReq certKeyLists = this._ProtectedCertKeysLists == null ? new SvcStoreCertKeysListReq() : SvcListCertKeysDoProtect.RestoreFromByteArray(this._ProtectedCertKeysLists);
                foreach (RemoveCertKeysListItem i in req.RemoveCertKeysArray)
                {
                    bool isFound = false;
                    for (int j = 0; j < certKeyLists.CertKeysArray.Count; j++)
                    {
                        for (int k = 0; k < certKeyLists.CertKeysArray[j].CertKeyList.Count; k++)
                        {
                            if (certKeyLists.CertKeysArray[j].Edrpou == i.Edrpou)
                            {
                                if ((certKeyLists.CertKeysArray[j].Dept ?? "") == (i.Dept ?? "")
                                    && certKeyLists.CertKeysArray[j].CertKeyList[k].CertFileName == i.CertFileName
                                    && (certKeyLists.CertKeysArray[j].CertKeyList[k].KeyFileName ?? "") == (i.KeyFileName ?? ""))
                                {
                                    // An entry that matches Edrpou, Dept and the file names (null
                                    // Dept and KeyFileName treated as empty) is removed only when
                                    // IsForceDelete is set or it lacks a Cert, Key or Password; a
                                    // match with all three and no force flag stays and is reported
                                    // with MsgNotFound.
                                    if (i.IsForceDelete || certKeyLists.CertKeysArray[j].CertKeyList[k].Cert == null || certKeyLists.CertKeysArray[j].CertKeyList[k].Key == null || string.IsNullOrEmpty(certKeyLists.CertKeysArray[j].CertKeyList[k].Password))
                                    {
                                        certKeyLists.CertKeysArray[j].CertKeyList.RemoveAt(k);
                                        resp.Message += string.Format(Properties.Messages.MsgDeleted, i.CertFileName);
                                        isFound = true;
                                        // Leaves only the k loop after RemoveAt, which shifts the
                                        // next entry into slot k; the j loop continues, so a
                                        // matching entry in another group with the same Edrpou and
                                        // Dept can be removed too.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (!isFound)
                    {
                        resp.Message += string.Format(Properties.Messages.MsgNotFound, i.CertFileName);
                    }
                }
                // j-- after RemoveAt keeps the loop on the group that moved into slot j. Example:
                // entry counts [0, 0, 2] remove the first group at j 0, j goes to -1 and back to
                // 0, and the second empty group, now at 0, is removed as well.
                for (int j = 0; j < certKeyLists.CertKeysArray.Count; j++)
                {
                    if (certKeyLists.CertKeysArray[j].CertKeyList.Count == 0)
                    {
                        certKeyLists.CertKeysArray.RemoveAt(j--);
                    }
                }
                this._ProtectedCertKeysLists = SvcListCertKeysDoProtect.StoreToByteArray(certKeyLists);

            }
            catch (Exception ex)
            {
                // += keeps the per-item messages built before the failure; the array is not
                // rewritten, so removals done in this call are lost.
                resp.Message += ex.Message;
                resp.Code = Errors.Exception;
            }
            return resp;
        }

        /// <summary>
        /// Lookup handed to each request model through FillStoredData. On success Code is OK and
        /// the array holds every entry of the group GetEdrpouDept returns; an empty group yields
        /// null and Errors.MissingCertKeys, and any exception, including one while reading that
        /// group, yields Errors.Exception with the array left null.
        /// </summary>
        public ResponseBase GetStoredCertKeys(string Edrpou, string Dept, out CertKeyListItemEx[] certKeyListItem)
        {
            ResponseBase resp = new ResponseBase();
            certKeyListItem = null;
            try
            {
                SvcStoreCertKeysListReq certKeyLists = this._ProtectedCertKeysLists == null ? new SvcStoreCertKeysListReq() : SvcListCertKeysDoProtect.RestoreFromByteArray(this._ProtectedCertKeysLists);
                certKeyListItem = certKeyLists.GetEdrpouDept(Edrpou, Dept).CertKeyList.ToArray();
                if (certKeyListItem.Count() > 0)
                {
                    resp.Code = Errors.OK;
                }
                else
                {
                    certKeyListItem = null;
                    resp.Code = Errors.MissingCertKeys;
                }
            }
            catch (Exception ex)
            {
                resp.Message = ex.Message;
                resp.Code = Errors.Exception;
            }
            return resp;
        }

    }
}
