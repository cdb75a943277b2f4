/*
 * Client-side proxy that forwards API operations to a remote main service over HTTP and returns
 * the server's JSON reply as a typed response. Each public method picks a route and a response
 * type and hands off to the private Call helper. Call sets the headers, sends a POST when there is
 * a body and a GET when there is none, and deserializes the reply. The base address comes from a
 * configuration that the static constructor loads once, before any call can run. A few methods
 * change the result locally: the template fetch attaches a resolver, the configuration read
 * overrides local settings, and the configuration write is refused without contacting the server.
 */
namespace TelleTor
{
    using Edi.Models;
    using Edi.Models.Xchg;
    using System.Net;

    /// <summary>
    /// The only shared state is _Cfg. Each call creates and disposes its own WebClient, so requests
    /// share no headers or connection objects.
    /// </summary>
    public static class FdMainApi
    {
        /// <summary>
        /// Generic transport. R is the type the reply JSON is deserialized into, and T is the type
        /// of the request body. A non-null prm sends a JSON POST, and a null prm sends a plain GET
        /// to the same route. Exceptions from WebClient are not caught here and reach the caller,
        /// for example a WebException on a non-success status or an unreachable host. Exceptions
        /// from JSON parsing also reach the caller.
        /// </summary>
        private static R Call<R, T>(Edi.Models.MeCallCtx mc, T prm, string path) where R : class
        {
            // The client is disposed when the using block ends, so the headers added below apply
            // to this one request only.
            using (WebClient cl = new WebClient())
            {
                // загаловок контекста
                cl.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");
                // The context is optional. With a null context, as GetServerVersion and the
                // template resolver pass, only the content type header is sent.
                if (mc != null)
                {
                    // Only 1C callers get the X-PRG-TYPE header. Other program types send the
                    // request without it.
                    if (mc.PrgType == Edi.Models.MePrgType.Me1C)
                    {
                        if (mc.PrgVer.Length < 7)
                            LibEdi.EdiLogger.LogError("Unrecognized 1C version: " + mc.PrgVer);
                        else
                            cl.Headers.Add("X-PRG-TYPE",
                                "1C," + mc.PrgVer.Substring(0, mc.PrgVer.Length - 6) + "." + mc.PrgVer.Substring(mc.PrgVer.Length - 6, 2) + "." + mc.PrgVer.Substring(mc.PrgVer.Length - 4, 2) + "." + mc.PrgVer.Substring(mc.PrgVer.Length - 2, 2));
                    }
                }

                // Holds the reply text for both branches. It is null only when UploadData returns
                // null.
                string strResp;
                // A request body can only be sent on this branch. Any wrapper that is handed a
                // null request therefore falls through to the GET branch below, even when its
                // route normally expects a body.
                if (prm != null)
                {
                    // сформировали строку сообщения
                    string strPrm = Newtonsoft.Json.JsonConvert.SerializeObject(prm);
                    //отправили данные
                    byte[] baPrm = System.Text.Encoding.UTF8.GetBytes(strPrm);
                    // The route is joined to MainService by plain string concatenation, and every
                    // path here starts with "/". MainService must therefore supply the scheme and
                    // host, and a trailing slash on it would produce a double slash. UploadData
                    // sends the bytes with POST.
                    byte[] baResp = cl.UploadData(_Cfg.MainService + path, baPrm);

                    // сформировали строку ответа
                    if (baResp != null)
                        strResp = System.Text.Encoding.UTF8.GetString(baResp);
                    else
                        strResp = null;
                }
                else
                {
                    // Without a body the route is fetched with GET. The reply is decoded by
                    // WebClient using its own Encoding setting, not explicitly as UTF-8 as in the
                    // POST branch.
                    strResp = cl.DownloadString(_Cfg.MainService + path);
                }
                // преобразуем строку ответа

                return Newtonsoft.Json.JsonConvert.DeserializeObject<R>(strResp);
            }
        }

        // контроллер /svc
        public static SvcVerResp GetServerVersion()
        {
            // The null context means this version probe sends no X-PRG-TYPE header. The
            // object/null pair selects a GET.
            return Call<SvcVerResp, object>(null, null, "/svc/version");
        }

        /// <summary>
        /// From here on, each wrapper maps one route to its request and response types. The typed
        /// request becomes the JSON body of a POST.
        /// </summary>
        public static SvcParseLicResp ParceLicense(Edi.Models.MeCallCtx mc, SvcParseLicReq req)
        {
            return Call<SvcParseLicResp, SvcParseLicReq>(mc, req, "/svc/parselicense");
        }

        /// <summary>
        /// Sent as a GET. The context still decides whether the program-type header is added.
        /// </summary>
        public static LibEdi.Service.Models.Xchg.SvcAllLicensesResp GetAllLicenses(Edi.Models.MeCallCtx mc)
        {
            return Call<LibEdi.Service.Models.Xchg.SvcAllLicensesResp, object>(mc, null, "/svc/alllicenses");
        }

        /// <summary>
        /// Fetches the set of root certificates. GetRootCert below fetches a single one on its own
        /// route.
        /// </summary>
        public static LibEdi.Service.Models.Xchg.GetRootCertsResp GetRootCerts(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.Xchg.GetRootCertsReq req)
        {
            return Call<LibEdi.Service.Models.Xchg.GetRootCertsResp, LibEdi.Service.Models.Xchg.GetRootCertsReq>(mc, req, "/svc/getrootcerts");
        }

        public static LibEdi.Service.Models.Xchg.GetRootCertResp GetRootCert(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.Xchg.GetRootCertReq req)
        {
            return Call<LibEdi.Service.Models.Xchg.GetRootCertResp, LibEdi.Service.Models.Xchg.GetRootCertReq>(mc, req, "/svc/getrootcert");
        }

        /// <summary>
        /// Sent as a GET. The template resolver in FdRtfTmplServer calls this on every read of its
        /// TempPeriod property.
        /// </summary>
        public static LibEdi.Service.Models.Xchg.RtfTmplTempPeriodResp RtfGetTempPeriod(Edi.Models.MeCallCtx mc)
        {
            return Call<LibEdi.Service.Models.Xchg.RtfTmplTempPeriodResp, object>(mc, null, "/svc/rtfgettempperiod");
        }

        /// <summary>
        /// The DocTmpl body carries the lookup keys. The resolver fills only CharCode and
        /// OwnerEdrpou for this route.
        /// </summary>
        public static GetTmplByCharCodeResp RtfGetTmplByCharCode(Edi.Models.MeCallCtx mc, DocTmpl docTmpl)
        {
            return Call<GetTmplByCharCodeResp, DocTmpl>(mc, docTmpl, "/svc/rtfgettmplbycharcode");
        }

        /// <summary>
        /// The resolver fills only Version in the DocTmpl it sends here.
        /// </summary>
        public static GetTmplByVersionResp RtfGetTmplByVersion(Edi.Models.MeCallCtx mc, DocTmpl docTmpl)
        {
            return Call<GetTmplByVersionResp, DocTmpl>(mc, docTmpl, "/svc/rtfgettmplbyversion");
        }

        public static TmplResp RtfGetTempalte(Edi.Models.MeCallCtx mc, DocTmpl docTmpl)
        {
            // The route spelling must match the server's endpoint exactly, because the path is
            // sent as written.
            TmplResp resp = Call<TmplResp, DocTmpl>(mc, docTmpl, "/svc/rtfgettempalte");

            // The resolver object is created on the client and is not read from the JSON. This
            // assignment expects the server to have returned a body, since a null result cannot
            // take the property.
            resp.TmplRespDataResolver = new TmplRespDataResolver();
            return resp;
        }

        // контроллер /templates
        public static TmplsResp GetTmpls(Edi.Models.MeCallCtx mc, TmplsReq req)
        {
            // The single route of the /templates controller. The request is posted to the
            // controller root.
            return Call<TmplsResp, TmplsReq>(mc, req, "/templates");
        }

        // контроллер /publishtmpl
        public static PtnPublishTmplResp PublishTmpl(Edi.Models.MeCallCtx mc, PtnPublishTmplReq req, LibEdi.IMeLic meLic)
        {
            // Posts the publish request. The license object parameter is not forwarded to the
            // server.
            return Call<PtnPublishTmplResp, PtnPublishTmplReq>(mc, req, "/publishtmpl");
        }

        // контроллер /ws
        public static ResponseBase DfsSend(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWDfsSendReq req)
        {
            // Only the shared ResponseBase type is deserialized from the reply, so any extra reply
            // fields are not mapped.
            return Call<ResponseBase, LibEdi.Service.Models.XWDfsSendReq>(mc, req, "/ws/dfssend");
        }

        /// <summary>
        /// The extended message listing for DFS, posted with the caller's request.
        /// </summary>
        public static LibEdi.Service.Models.XWDfsGetMessagesExResp DfsGetMessagesEx(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWDfsGetMessagesExReq req)
        {
            return Call<LibEdi.Service.Models.XWDfsGetMessagesExResp, LibEdi.Service.Models.XWDfsGetMessagesExReq>(mc, req, "/ws/dfsgetmessagesex");
        }

        /// <summary>
        /// Fetches received DFS data described by the request.
        /// </summary>
        public static LibEdi.Service.Models.XWDfsReceiveResp DfsReceive(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWDfsReceiveReq req)
        {
            return Call<LibEdi.Service.Models.XWDfsReceiveResp, LibEdi.Service.Models.XWDfsReceiveReq>(mc, req, "/ws/dfsreceive");
        }

        /// <summary>
        /// As with DfsSend, the reply is read as ResponseBase.
        /// </summary>
        public static ResponseBase DfsDelete(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWDfsDeleteReq req)
        {
            return Call<ResponseBase, LibEdi.Service.Models.XWDfsDeleteReq>(mc, req, "/ws/dfsdelete");
        }

        /// <summary>
        /// The RK routes below (post, list, load, mark) each take their own request and response
        /// pair.
        /// </summary>
        public static LibEdi.Service.Models.XWRkPostResp RkPost(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWRkPostReq req)
        {

            return Call<LibEdi.Service.Models.XWRkPostResp, LibEdi.Service.Models.XWRkPostReq>(mc, req, "/ws/rkpost");
        }

        public static LibEdi.Service.Models.XWRkListResp RkList(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWRkListReq req)
        {
            return Call<LibEdi.Service.Models.XWRkListResp, LibEdi.Service.Models.XWRkListReq>(mc, req, "/ws/rklist");
        }

        public static LibEdi.Service.Models.XWRkLoadResp RkLoad(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWRkLoadReq req)
        {
            return Call<LibEdi.Service.Models.XWRkLoadResp, LibEdi.Service.Models.XWRkLoadReq>(mc, req, "/ws/rkload");
        }

        public static LibEdi.Service.Models.XWRkMarkResp RkMark(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWRkMarkReq req)
        {

            return Call<LibEdi.Service.Models.XWRkMarkResp, LibEdi.Service.Models.XWRkMarkReq>(mc, req, "/ws/rkmark");
        }

        /// <summary>
        /// Sent as a GET with no body. Only the context affects the request.
        /// </summary>
        public static LibEdi.Service.Models.XWGetDFSRkCertResp GetDFSRkCert(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            return Call<LibEdi.Service.Models.XWGetDFSRkCertResp, object>(mc, null, "/ws/GetDFSRkCert");
        }

        //SDO
        public static LibEdi.Service.Models.XWSdoReceiveListResp SdoReceiveList(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoReceiveListReq req)
        {
            // SDO routes under the /ws controller. Each is posted with its own typed request.
            return Call<LibEdi.Service.Models.XWSdoReceiveListResp, LibEdi.Service.Models.XWSdoReceiveListReq>(mc, req, "/ws/sdoreceivelist");
        }


        public static LibEdi.Service.Models.XWSdoTransBlockResp SdoTransBlock(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoTransBlockReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoTransBlockResp, LibEdi.Service.Models.XWSdoTransBlockReq>(mc, req, "/ws/sdotransblock");
        }

        public static LibEdi.Service.Models.XWSdoSendBlockResp SdoSendBlock(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoSendBlockReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoSendBlockResp, LibEdi.Service.Models.XWSdoSendBlockReq>(mc, req, "/ws/sdosendblock");
        }

        public static LibEdi.Service.Models.XWSdoGetTemplatesResp SdoGetTemplates(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoGetTemplatesReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoGetTemplatesResp, LibEdi.Service.Models.XWSdoGetTemplatesReq>(mc, req, "/ws/sdogettemplates");
        }

        public static LibEdi.Service.Models.XWSdoGetTemplateDataResp SdoGetTemplateData(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoGetTemplateDataReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoGetTemplateDataResp, LibEdi.Service.Models.XWSdoGetTemplateDataReq>(mc, req, "/ws/sdogettemplatedata");
        }

        public static LibEdi.Service.Models.XWSdoCanUseGovRkResp SdoCanUseGovRk(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoCanUseGovRkReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoCanUseGovRkResp, LibEdi.Service.Models.XWSdoCanUseGovRkReq>(mc, req, "/ws/sdocanusegovrk");
        }

        public static LibEdi.Service.Models.XWSdoSendUrlResp SdoSendUrl(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoSendUrlReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoSendUrlResp, LibEdi.Service.Models.XWSdoSendUrlReq>(mc, req, "/ws/sdosendurl");
        }

        public static LibEdi.Service.Models.XWSdoSendWebDocResp SdoSendWebDoc(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoSendWebDocReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoSendWebDocResp, LibEdi.Service.Models.XWSdoSendWebDocReq>(mc, req, "/ws/sdosendwebdoc");
        }

        public static LibEdi.Service.Models.XWSdoReceiveWebDocResp SdoReceiveWebDoc(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoReceiveWebDocReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoReceiveWebDocResp, LibEdi.Service.Models.XWSdoReceiveWebDocReq>(mc, req, "/ws/sdoreceivewebdoc");
        }

        /// <summary>
        /// Uses the same request and response types as SdoReceiveWebDoc. Only the route differs.
        /// </summary>
        public static LibEdi.Service.Models.XWSdoReceiveWebDocResp SdoReceiveWebDocKvtSnd(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoReceiveWebDocReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoReceiveWebDocResp, LibEdi.Service.Models.XWSdoReceiveWebDocReq>(mc, req, "/ws/sdoreceivewebdockvtsnd");
        }

        public static LibEdi.Service.Models.XWSdoPublishGlobalTemplateResp SdoPublishGlobalTemplate(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoPublishGlobalTemplateReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoPublishGlobalTemplateResp, LibEdi.Service.Models.XWSdoPublishGlobalTemplateReq>(mc, req, "/ws/sdopublishglobaltemplate");
        }

        /// <summary>
        /// Sent as a GET. The reply type carries the identifier, and nothing is sent besides
        /// headers.
        /// </summary>
        public static LibEdi.Service.Models.XWSdoGetDbIdResp SdoGetDbId(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            return Call<LibEdi.Service.Models.XWSdoGetDbIdResp, object>(mc, null, "/ws/sdogetdbid");
        }

        public static LibEdi.Service.Models.XWSdoGetPrgIdResp SdoGetPrgId(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoGetPrgIdReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoGetPrgIdResp, LibEdi.Service.Models.XWSdoGetPrgIdReq>(mc, req, "/ws/sdogetprgid");
        }

        public static LibEdi.Service.Models.XWSdoSendETtnResp SdoSendETtn(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoSendETtnReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoSendETtnResp, LibEdi.Service.Models.XWSdoSendETtnReq>(mc, req, "/ws/sdosendettn");
        }

        public static LibEdi.Service.Models.XWSdoReceiveETtnResp SdoReceiveETtn(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoReceiveETtnReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoReceiveETtnResp, LibEdi.Service.Models.XWSdoReceiveETtnReq>(mc, req, "/ws/sdoreceiveettn");
        }

        /// <summary>
        /// The route is spelled as on the server, with the same letters as the method name.
        /// </summary>
        public static LibEdi.Service.Models.XWSdoDonwloadByUrlResp SdoDonwloadByUrl(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.XWSdoDonwloadByUrlReq req)
        {
            return Call<LibEdi.Service.Models.XWSdoDonwloadByUrlResp, LibEdi.Service.Models.XWSdoDonwloadByUrlReq>(mc, req, "/ws/sdodonwloadbyurl");
        }

        /// <summary>
        /// The three check methods send GETs to /svc and read only ResponseBase.
        /// </summary>
        public static ResponseBase CheckDFS(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            return Call<ResponseBase, object>(mc, null, "/svc/checkdfs");
        }

        public static ResponseBase CheckDFSRK(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            return Call<ResponseBase, object>(mc, null, "/svc/checkdfsrk");
        }

        public static ResponseBase CheckSDO(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            return Call<ResponseBase, object>(mc, null, "/svc/checksdo");
        }

        /// <summary>
        /// Posts the download request. The license object parameter is not forwarded.
        /// </summary>
        public static SvcDownloadLicResp DownloadLicense(Edi.Models.MeCallCtx mc, SvcDownloadLicReq req, LibEdi.IMeLic meLic)
        {

            return Call<SvcDownloadLicResp, SvcDownloadLicReq>(mc, req, "/svc/downloadlicense");
        }

        /// <summary>
        /// Base address holder. Being readonly, it is assigned only in the static constructor.
        /// </summary>
        private static readonly FdCfg _Cfg;

        /// <summary>
        /// Fetches the server configuration by GET and then replaces some fields with local values.
        /// </summary>
        public static FdSvcConfigResp GetConfig(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            FdSvcConfigResp resp = Call<FdSvcConfigResp, object>(mc, null, "/svc/getconfig");
            // переопределим
            resp.Config.LogDir = LibEdi.Cfg.LogDir;
            // The log directory, license directory and both certificate settings come from the
            // local LibEdi.Cfg, so whatever the server sent for them is discarded.
            resp.Config.LicenseDir = LibEdi.Cfg.License.Dir;
            resp.Config.DfsCertificate = LibEdi.Cfg.DFS.Certificate;
            resp.Config.DfsrkCertificate = LibEdi.Cfg.DFSRK.Certificate;
            // The result is marked as client-side whatever the server reported.
            resp.Config.IsClient = true;

            return resp;
        }

        // записать с клиента нельзя
        public static FdSvcConfigResp SetConfig(Edi.Models.MeCallCtx mc, FdSvcConfigReq req)
        {
            // No request is made. Every call returns a fresh response carrying the save-config
            // error code and the client message.
            var r = new FdSvcConfigResp();
            r.Code = Errors.ERR_SAVE_CONFIG;
            r.Message = LibEdi.Msg.ErrSaveConfigClient;
            return r;
        }

        /// <summary>
        /// Runs once, before the first access to any member of the class, so _Cfg is set before any
        /// Call. If FdCfg.Get throws, the type fails to initialize and every later use throws a
        /// TypeInitializationException.
        /// </summary>
        static FdMainApi()
        {
            _Cfg = FdCfg.Get();
        }

        /// <summary>
        /// Certificate lookup on the /svc controller. The request is posted as JSON.
        /// </summary>
        public static SvcGetCertsResp GetCert(Edi.Models.MeCallCtx mc, SvcGetCertsReq req)
        {
            return Call<SvcGetCertsResp, SvcGetCertsReq>(mc, req, "/svc/getcert");
        }

        /// <summary>
        /// Posts the upload request as given and returns the server's reply type.
        /// </summary>
        public static LibEdi.Service.Models.Xchg.UploadCertToInternetResp UploadCertToInternet(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.Xchg.UploadCertToInternetReq req)
        {
            return Call<LibEdi.Service.Models.Xchg.UploadCertToInternetResp, LibEdi.Service.Models.Xchg.UploadCertToInternetReq>(mc, req, "/svc/uploadcerttointernet");
        }

        /// <summary>
        /// Update query, posted with the caller's request.
        /// </summary>
        public static SvcGetUpdatesResp GetUpdates(Edi.Models.MeCallCtx mc, SvcGetUpdatesReq req)
        {

            return Call<SvcGetUpdatesResp, SvcGetUpdatesReq>(mc, req, "/svc/getupdates");
        }

        public static GetXsdResp GetXsd(Edi.Models.MeCallCtx mc, GetXsdReq req)
        {
            // Schema fetch by request body.
            return Call<GetXsdResp, GetXsdReq>(mc, req, "/svc/getxsd");
        }

        public static NewsGetResp NewsGet(Edi.Models.MeCallCtx mc, NewsGetReq req)
        {
            // The only route on the /news controller.
            return Call<NewsGetResp, NewsGetReq>(mc, req, "/news/get");
        }

        // методы контроллера /st

        public static LibEdi.Service.Models.ServerToken.STCadesDecryptResp CadesDecrypt(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STCadesDecryptReq req)
        {
            // Server-token routes on /st. Each wrapper posts its typed request and returns the
            // matching reply type.
            return Call<LibEdi.Service.Models.ServerToken.STCadesDecryptResp, LibEdi.Service.Models.ServerToken.STCadesDecryptReq>(mc, req, "/st/cadesdecrypt");
        }

        public static LibEdi.Service.Models.ServerToken.STCheckSKMatchCertResp CheckSKMatchCert(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STCheckSKMatchCertReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STCheckSKMatchCertResp, LibEdi.Service.Models.ServerToken.STCheckSKMatchCertReq>(mc, req, "/st/checkskmatchcert");
        }

        public static LibEdi.Service.Models.ServerToken.STCryptDecryptResp CryptDecrypt(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STCryptDecryptReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STCryptDecryptResp, LibEdi.Service.Models.ServerToken.STCryptDecryptReq>(mc, req, "/st/cryptdecrypt");
        }

        public static LibEdi.Service.Models.ServerToken.STCryptEncryptResp CryptEncrypt(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STCryptEncryptReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STCryptEncryptResp, LibEdi.Service.Models.ServerToken.STCryptEncryptReq>(mc, req, "/st/cryptencrypt");
        }

        /// <summary>
        /// The route is the method name in lower case, underscores included.
        /// </summary>
        public static LibEdi.Service.Models.ServerToken.STCrypt_MULTI_EncryptStreamResp Crypt_MULTI_EncryptStream(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STCrypt_MULTI_EncryptStreamReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STCrypt_MULTI_EncryptStreamResp, LibEdi.Service.Models.ServerToken.STCrypt_MULTI_EncryptStreamReq>(mc, req, "/st/crypt_multi_encryptstream");
        }

        public static LibEdi.Service.Models.ServerToken.STDongles_EnumTokenKeysResp Dongles_EnumTokenKeys(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STDongles_EnumTokenKeysReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STDongles_EnumTokenKeysResp, LibEdi.Service.Models.ServerToken.STDongles_EnumTokenKeysReq>(mc, req, "/st/dongles_enumtokenkeys");
        }

        public static LibEdi.Service.Models.ServerToken.STDongles_EnumTokensResp Dongles_EnumTokens(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
        {
            // The only /st call sent as a GET. Only the context affects the request.
            return Call<LibEdi.Service.Models.ServerToken.STDongles_EnumTokensResp, object>(mc, null, "/st/dongles_enumtokens");
        }

        public static LibEdi.Service.Models.ServerToken.STDongles_GetTokenInfoResp Dongles_GetTokenInfo(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STDongles_GetTokenInfoReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STDongles_GetTokenInfoResp, LibEdi.Service.Models.ServerToken.STDongles_GetTokenInfoReq>(mc, req, "/st/dongles_gettokeninfo");
        }

        public static LibEdi.Service.Models.ServerToken.STMakeSignResp MakeSign(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STMakeSignReq req)
        {
            // MakeSign and MakeSignExt use separate routes and separate request types.
            return Call<LibEdi.Service.Models.ServerToken.STMakeSignResp, LibEdi.Service.Models.ServerToken.STMakeSignReq>(mc, req, "/st/makesign");
        }

        public static LibEdi.Service.Models.ServerToken.STMakeSignExtResp MakeSignExt(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STMakeSignExtReq req)
        {
            return Call<LibEdi.Service.Models.ServerToken.STMakeSignExtResp, LibEdi.Service.Models.ServerToken.STMakeSignExtReq>(mc, req, "/st/makesignext");
        }

        // методы контроллера /cs

        public static LibEdi.Service.Models.CryptSrv.CSRequestOCSPResp CTX_RequestOCSP(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.CryptSrv.CSRequestOCSPReq req)
        {
            // Crypto-service routes on /cs: OCSP, timestamp and CMP requests.
            return Call<LibEdi.Service.Models.CryptSrv.CSRequestOCSPResp, LibEdi.Service.Models.CryptSrv.CSRequestOCSPReq>(mc, req, "/cs/requestocsp");
        }

        public static LibEdi.Service.Models.CryptSrv.CSRequestTimestampExtResp CTX_RequestTimestampExt(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.CryptSrv.CSRequestTimestampExtReq req)
        {
            return Call<LibEdi.Service.Models.CryptSrv.CSRequestTimestampExtResp, LibEdi.Service.Models.CryptSrv.CSRequestTimestampExtReq>(mc, req, "/cs/requesttimestampext");
        }

        public static LibEdi.Service.Models.CryptSrv.CSRequestCMPResp RequestCMP(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.CryptSrv.CSRequestCMPReq req)
        {
            return Call<LibEdi.Service.Models.CryptSrv.CSRequestCMPResp, LibEdi.Service.Models.CryptSrv.CSRequestCMPReq>(mc, req, "/cs/requestcmp");
        }

        public static LibEdi.Service.Models.Xchg.CallPtnCertsApiResp CallPtnCertsApi(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.Xchg.CallPtnCertsApiReq req)
        {
            // Although it sits among the /cs methods, this call goes to the /ws controller.
            return Call<LibEdi.Service.Models.Xchg.CallPtnCertsApiResp, LibEdi.Service.Models.Xchg.CallPtnCertsApiReq>(mc, req, "/ws/callptncertsapi");
        }

        public static LibEdi.Service.Models.ServerToken.STResponseBase CallNamedKeyExists(Edi.Models.MeCallCtx mc, LibEdi.Service.Models.ServerToken.STNamedKeyExistsReq req)
        {
            // The reply is read as the base STResponseBase type, so only its fields are mapped.
            return Call<LibEdi.Service.Models.ServerToken.STResponseBase, LibEdi.Service.Models.ServerToken.STNamedKeyExistsReq>(mc, req, "/st/callnamedkeyexists");
        }
    }
}
