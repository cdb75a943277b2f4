/*
 * Runs a local HTTP endpoint that maps request paths to handler delegates, most of which wrap a
 * model call in a shared pipeline of request parsing, validation, optional license selection,
 * invocation and logging. Start creates an HttpListener on the configured local port and a
 * dedicated accept thread. That thread keeps one asynchronous accept outstanding, and each
 * accepted context is processed on a thread-pool worker that calls HandleRequest. HandleRequest
 * looks up the lower-cased raw URL in the table built by the constructor and sets 404 or 200
 * before running the handler. Stop sets the volatile flag read by the accept loop and workers,
 * stops the listener and waits for the accept thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;

namespace TelleTor
{
    internal class FdHttpServer
    {
        /// <summary>
        /// Routing table keyed by exact lower-case path. RawUrl includes the query string, so
        /// "/gov/send?x=1" finds no entry and is answered with 404.
        /// </summary>
        private readonly Dictionary<string, ReqHandler> _Handlers;
        /// <summary>
        /// Milliseconds Stop waits for the accept thread to finish before aborting it.
        /// </summary>
        private const int STOP_TIMEOUT = 10000;
        private HttpListener _Listener;
        /// <summary>
        /// Written by Stop and read by the accept thread and pool workers; volatile keeps those
        /// threads from caching a stale value.
        /// </summary>
        private volatile bool _Stop;
        private Thread _AcceptThread;
        /// <summary>
        /// Holds the two licenses, Lic1C and LicAPI, one of which GetLicByHeader picks per request.
        /// </summary>
        private FdLicServer _MeLic;

        /// <summary>
        /// Each route is a lambda that adapts a model method to ReqHandler by passing it to a
        /// GenericHandler overload. The overload is chosen by the shape of the method. Explicit
        /// lambdas also discard out values the route does not return: keybuf for "/parsemessage"
        /// and fileName for "/ptn/makekvt".
        /// </summary>
        public FdHttpServer(FdLicServer meLic)
        {
            _MeLic = meLic;
            // The three-argument lambda for "/ptn/makekvt" binds to the licensed overload, and the
            // two-argument lambdas for "/parsemessage" and "/svc/getprgid" bind to the unlicensed
            // one. "/svc/getprgid" creates a new SdoSvc on every call.
            _Handlers = new Dictionary<string, ReqHandler>()
            {
                { "/", IndexHandler },
                { "/selectcert", ctx => GenericHandler<SelectCertReq,SelectCertResp>(ctx, Edi.Models.Cert.SelectCert) },
                { "/getcertinfo",ctx => GenericHandler<GetCertInfoReq,GetCertInfoResp>(ctx, Edi.Models.Crypto.GetCertInfo) },
                { "/checkcertkey",ctx=>GenericHandler<CheckCertKeyReq,CheckCertKeyResp>(ctx, Edi.Models.Crypto.CheckCertKey) },
                { "/gettokens", ctx => GenericHandler<CryptoEnumTokensResp>(ctx, Edi.Models.Crypto.EnumTokens) },
                { "/getkeysontoken", ctx => GenericHandler<CryptoTokenId, CryptoEnumTokenKeysResp>(ctx, Edi.Models.Crypto.EnumTokenKeys) },
                { "/parsemessage", ctx => GenericHandler<ParseMsgReq, ParseMsgResp>(ctx, (mc, model) => Edi.Models.Crypto.ParseBlock(model.Body, (CertKeyList)null, true, model.UnpackZip, out byte[] keybuf)) },
                { "/p7sfromsign", ctx => GenericHandler<P7SFromSignReq, P7SFromSignResp>(ctx, Edi.Models.Crypto.P7SFromSign) },
                { "/tmpl", ctx => GenericHandler<TmplReq, TmplResp>(ctx, Edi.Models.PtnImpl.GetTmpl) },
                { "/templates", ctx => GenericHandler<TmplsReq, TmplsResp>(ctx, FdMainApi.GetTmpls) },
                { "/publishtmpl", ctx => GenericHandler<PtnPublishTmplReq, PtnPublishTmplResp>(ctx, FdMainApi.PublishTmpl) },

                { "/gov/sign", ctx => GenericHandler<GovSignReq, GovSignResp>(ctx, Edi.Models.GovImpl.Sign) },
                { "/gov/signex", ctx => GenericHandler<GovSignExReq, GovSignExResp>(ctx, Edi.Models.GovImpl.SignEx) },
                { "/gov/send", ctx => GenericHandler<GovSendReq, GovSendResp>(ctx, Gov.Send) },
                { "/gov/rcv", ctx => GenericHandler<GovRcvReq, GovRcvResp>(ctx, Gov.Receive) },
                { "/gov/del", ctx => GenericHandler<GovDelReq, GovDelResp>(ctx, Gov.Delete) },
                { "/gov/checkxml", ctx => GenericHandler<GovCheckXmlReq, GovCheckXmlResp>(ctx, Edi.Models.GovImpl.GovCheckXml) },

                { "/govrk/send", ctx => GenericHandler<GovRKSendReq,GovRKSendResp>(ctx, Gov.SendRK) },
                { "/govrk/rcv", ctx => GenericHandler<GovRKRcvReq, GovRKRcvResp>(ctx, Gov.ReceiveRK) },
                { "/govrk/del", ctx => GenericHandler<GovRKDelReq, GovRKDelResp>(ctx, Gov.DeleteRK) },
                { "/govrk/makeans", ctx => GenericHandler<GovRKMakeAnsReq, GovRKMakeAnsResp>(ctx, Edi.Models.GovImpl.MakeRKAns) },
                { "/govrk/sendans", ctx => GenericHandler<GovRKSendAnsReq, GovRKSendAnsResp>(ctx, Gov.SendRKAns) },
                { "/govrk/sendkvt", ctx => GenericHandler<GovRKSendKvtReq,GovRKSendKvtResp>(ctx, Gov.SendRKKvt) },

                { "/ptn/sign", ctx => GenericHandler<PtnSignReq, PtnSignResp>(ctx, Edi.Models.PtnImpl.Sign) },
                { "/ptn/signex", ctx => GenericHandler<PtnSignExReq, PtnSignExResp>(ctx, Edi.Models.PtnImpl.SignEx) },
                { "/ptn/send", ctx => GenericHandler<PtnSendReq, PtnSendResp>(ctx, Ptn.Send) },
                {"/ptn/sendfree",ctx=>GenericHandler<PtnSendFreeReq, PtnSendFreeResp>(ctx, Ptn.SendFree)},
                { "/ptn/sendans", ctx => GenericHandler<PtnSendAnsReq, PtnSendAnsResp>(ctx, Ptn.SendAns) },
                {"/ptn/sendansfree", ctx=>GenericHandler<PtnSendAnsExReq, PtnSendAnsExResp>(ctx, Ptn.SendAnsEx)},
                { "/ptn/dochref", ctx => GenericHandler<PtnGetDocHrefReq, PtnGetDocHrefResp>(ctx, Ptn.GetDocHref) },
                { "/ptn/rcv", ctx => GenericHandler<PtnRcvReq, PtnRcvResp>(ctx, Ptn.Receive) },
                { "/ptn/del", ctx => GenericHandler<PtnDelReq, PtnDelResp>(ctx, Ptn.Delete) },
                { "/ptn/makekvt", ctx => GenericHandler<PtnMakeKvtReq, PtnMakeKvtResp>(ctx, (mc, req, lic) => Edi.Models.PtnImpl.MakeKvt(mc, req, lic, out string fileName)) },
                { "/ptn/makeecomkvt", ctx => GenericHandler<PtnMakeKvtReq, PtnMakeECOMKvtResp>(ctx, Edi.Models.PtnImpl.MakeECOMKvt) },
                {"/ptn/rcvdocok", ctx=>GenericHandler<PtnRcvDocOkReq, PtnRcvDocOkResp>(ctx, Ptn.RcvDocOk)},
                {"/ptn/rcvdocerr", ctx=>GenericHandler<PtnRcvDocErrReq, PtnRcvDocErrResp>(ctx, Ptn.RcvDocErr)},
                {"/ptn/rcvkvtok", ctx=>GenericHandler<PtnRcvKvtOkReq, PtnRcvKvtOkResp>(ctx, Ptn.RcvKvtOk)},
                {"/ptn/rcvkvterr", ctx=>GenericHandler<PtnRcvKvtErrReq, PtnRcvKvtErrResp>(ctx, Ptn.RcvKvtErr)},
                {"/ptn/makexmldoc", ctx=>GenericHandler<PtnMakeXmlDocReq, PtnMakeXmlDocResp>(ctx, Edi.Models.PtnImpl.MakeXmlDoc)},
                {"/ptn/parsexmldoc", ctx=>GenericHandler<PtnParseXmlDocReq, PtnParseXmlDocResp>(ctx, Edi.Models.PtnImpl.ParseXmlDoc)},
                {"/ptn/convertxmltoecom", ctx=>GenericHandler<PtnConvertXmlToECOMReq, PtnConvertXmlToECOMResp>(ctx, Edi.Models.PtnImpl.ConvertXmlToECOM)},
                {"/ptn/makexmldocfromecom", ctx=>GenericHandler<PtnMakeXmlDocFromECOMReq, PtnMakeXmlDocFromECOMResp>(ctx, Edi.Models.PtnImpl.PtnMakeXmlDocFromECOM)},
                {"/ptn/getdocrk", ctx=>GenericHandler<PtnGetDocRkReq, PtnGetDocRkResp>(ctx, Edi.Models.PtnImpl.GetDocRk)},
                {"/ptn/print", ctx=>GenericHandler<PtnPrintReq, PtnPrintResp>(ctx, Edi.Models.PtnImpl.Print)},
                {"/ptn/draw", ctx=>GenericHandler<PtnPrintReq, PtnDrawResp>(ctx, Edi.Models.PtnImpl.Draw)},
                {"/ptn/updateinfo", ctx=>GenericHandler<PtnUpdateInfoReq, PtnUpdateInfoResp>(ctx, Ptn.UpdateInfo)},
                {"/ptn/getinfo", ctx=>GenericHandler<PtnGetInfoReq, PtnGetInfoResp>(ctx, Ptn.GetInfo)},

                {"/svc/checkdfs", ctx=>GenericHandler<ResponseBase>(ctx, FdMainApi.CheckDFS)},
                {"/svc/checkdfsrk",ctx=>GenericHandler<ResponseBase>(ctx, FdMainApi.CheckDFSRK)},
                {"/svc/checksdo",ctx=>GenericHandler<ResponseBase>(ctx, FdMainApi.CheckSDO)},
                { "/svc/version", ctx => GenericHandler<SvcVerResp>(ctx, Edi.Models.ServiceProc.GetVersion) },
                { "/svc/licenses", ctx => GenericHandler<SvcLicensesResp>(ctx, Edi.Models.ServiceProc.GetLicenses) },
                
                {"/svc/parselicense", ctx=>GenericHandler<SvcParseLicReq, SvcParseLicResp>(ctx, FdMainApi.ParceLicense)},
                {"/svc/downloadlicense", ctx=>GenericHandler<SvcDownloadLicReq, SvcDownloadLicResp>(ctx, FdMainApi.DownloadLicense)},

                { "/svc/getconfig",ctx=> GenericHandler<SvcConfigResp>(ctx, FdMainApi.GetConfig) },
                {"/svc/setconfig", ctx=>GenericHandler<SvcConfigReq, SvcConfigResp>(ctx, FdMainApi.SetConfig)},
                { "/svc/getcert", ctx => GenericHandler<SvcGetCertsReq, SvcGetCertsResp>(ctx, FdMainApi.GetCert) },
                { "/svc/getprgid", ctx => GenericHandler<GetPrgIdReq, GetPrgIdResp>(ctx, (mc, req) => Edi.Models.ServiceProc.GetPrgId(mc, req, new SdoSvc())) },
                { "/svc/getupdates", ctx => GenericHandler<SvcGetUpdatesReq, SvcGetUpdatesResp>(ctx, FdMainApi.GetUpdates) },
                { "/svc/getxsd", ctx=>GenericHandler<GetXsdReq, GetXsdResp>(ctx, FdMainApi.GetXsd)},
                { "/news/get",ctx=>GenericHandler<NewsGetReq, NewsGetResp>(ctx, FdMainApi.NewsGet)}
            };
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so the caller gets no signal; if the listener
        /// fails to start, no accept thread is created.
        /// </summary>
        public void Start()
        {
            try
            {
                // Process-wide limit on concurrent connections per endpoint for
                // ServicePointManager-based outbound calls, which handlers may make while serving
                // requests.
                ServicePointManager.DefaultConnectionLimit = 1024;

                // Cleared here so the server can be started again after a Stop.
                _Stop = false;
                _Listener = new HttpListener();
                ListenerConfig.ConfigureLocal(_Listener, FdCfg.Get().LocalPort);
                _Listener.Start();

                // A new Thread is a foreground thread by default, so it keeps the process alive
                // until Stop ends the loop.
                _AcceptThread = new Thread(AcceptProc);
                _AcceptThread.Start();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.Start", ex);
            }
        }

        /// <summary>
        /// The flag is set first so the accept loop and any queued worker see it. Stopping the
        /// listener then completes the pending accept, which wakes the loop's wait. The inner empty
        /// catch covers cases such as a failed Start leaving _Listener or _AcceptThread null, so
        /// the fields are still cleared and ClearConfig still runs.
        /// </summary>
        public void Stop()
        {
            try
            {
                _Stop = true;
                try
                {
                    _Listener.Stop();
                    _Listener.Close();
                    // Join returns false after 10000 ms without the thread ending; only then is
                    // the thread aborted.
                    if (!_AcceptThread.Join(STOP_TIMEOUT))
                        _AcceptThread.Abort();
                }
                catch
                {
                    // nop.
                }
                _AcceptThread = null;
                _Listener = null;
                // Undoes the setup done by ListenerConfig.ConfigureLocal in Start.
                ListenerConfig.ClearConfig();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.Stop", ex);
            }
        }

        /// <summary>
        /// Only one BeginGetContext is outstanding at a time; the next begins only after the wait
        /// handle signals that the previous accept completed. Waiting in 2500 ms slices lets the
        /// loop notice _Stop within about 2.5 seconds even when no request arrives. Actual request
        /// work runs on the thread pool, so the loop returns to accepting quickly.
        /// </summary>
        private void AcceptProc()
        {
            try
            {
                while (!_Stop)
                {
                    // The listener is passed as state so OnAccept uses the instance that began the
                    // accept, not the field that Stop later sets to null.
                    var ar = _Listener.BeginGetContext(OnAccept, _Listener);
                    // The body is empty; all the work is in the condition, which exits on stop or
                    // on a completed accept.
                    do
                    {
                    } while (!_Stop && !ar.AsyncWaitHandle.WaitOne(2500));
                }
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.AcceptProc", ex);
            }
        }

        /// <summary>
        /// Also invoked when Stop closes the listener with an accept pending; the IsListening check
        /// returns early in that case without calling EndGetContext.
        /// </summary>
        private void OnAccept(IAsyncResult ar)
        {
            var lsnr = (HttpListener)ar.AsyncState;
            if (!lsnr.IsListening) return;
            HttpListenerContext ctx;
            try
            {
                ctx = lsnr.EndGetContext(ar);
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("MeHttpServer.OnAccept", ex);
                return;
            }
            // Hands the context to the pool as state so this callback returns at once and several
            // requests can run in parallel.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    // A request that reaches a worker after Stop gets no headers, no handler call
                    // and no Close.
                    if (_Stop) return;
                    var lctx = (HttpListenerContext)state;
                    // These headers are written before routing, so every response, including 404
                    // and 500, tells clients and proxies not to cache it.
                    lctx.Response.AppendHeader("Cache-Control", "no-cache, no-store, must-revalidate");
                    lctx.Response.AppendHeader("Pragma", "no-cache"); // Depreacted - HTTP 1.0
                    lctx.Response.AppendHeader("Expires", "0"); // Desctroy cache
                    try
                    {
                        HandleRequest(lctx);
                    }
                    catch
                    {
                        // HandleRequest already catches handler exceptions, so this catch sees
                        // errors escaping its own lookup and status-setting code.
                        lctx.Response.StatusCode = 500;
                    }
                    // Flush and Close run whether or not the request failed; Close sends the
                    // response and releases the connection.
                    lctx.Response.OutputStream.Flush();
                    lctx.Response.Close();
                }
                catch (Exception ex)
                {
                    EdiLogger.LogException("MeHttpServer.OnAccept", ex);
                }
            }, ctx);
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            // The lookup lower-cases the raw URL, so paths match case-insensitively: "/GOV/Send"
            // finds the "/gov/send" entry.
            var rpath = ctx.Request.RawUrl;
            ReqHandler handler;
            // A null raw URL falls back to the index page instead of failing the lookup.
            if (rpath == null)
                handler = IndexHandler;
            else if (!_Handlers.TryGetValue(rpath.ToLower(), out handler))
                handler = null;

            if (handler == null)
            {
                // The 404 response has an empty body; the caller still closes the response.
                ctx.Response.StatusCode = 404;
                return;
            }
            else
                ctx.Response.StatusCode = 200;

            // Обработчики сами формируют ctx.Response
            try
            {
                // Runs with status 200 already set; the GenericHandler overloads report model
                // failures in the body's Code, not in the HTTP status.
                handler(ctx);
            }
            catch (Exception ex)
            {
                try
                {
                    // If the handler already wrote its body, changing the status or writing again
                    // can throw; the empty catch drops that, and the response is closed as is.
                    ctx.Response.StatusCode = 500;
                    WriteString(ctx, ex.Message);
                }
                catch
                {
                }
            }
        }

        private void IndexHandler(HttpListenerContext ctx)
        {
            // The page shown for "/" and for a null raw URL.
            WriteHtmlString(ctx, "<h3>Сервер EDI</h3>");
        }

        /// <summary>
        /// Programs of type C1 get Lic1C and every other program type gets LicAPI. This overload
        /// builds a fresh MeCallCtx from the request to read the type.
        /// </summary>
        private IMeLic GetLicByHeader(HttpListenerContext ctx)
        {
            return MeCallCtx.FromCtx(ctx).PrgType == MePrgType.C1 ? _MeLic.Lic1C : _MeLic.LicAPI;
        }

        /// <summary>
        /// Same choice, taken from an already built call context.
        /// </summary>
        private IMeLic GetLicByHeader(MeCallCtx mc)
        {
            return mc.PrgType == MePrgType.C1 ? _MeLic.Lic1C : _MeLic.LicAPI;
        }

        /// <summary>
        /// Delegate shapes that the constructor's lambdas and method groups convert to; the
        /// GenericHandler overloads accept them and thereby select which pipeline a route uses.
        /// </summary>
        private delegate TResp GenericHandlerDelegate<TReq, TResp>(MeCallCtx mc, TReq req);

        private delegate TResp GenericHandlerNoReqDelegate<TResp>(MeCallCtx mc);

        private delegate TResp GenericHandlerNoReqWithCtxDelegate<TResp>(MeCallCtx mc, HttpListenerContext ctx);

        private delegate TResp GenericWithLicHandlerDelegate<TReq, TResp>(MeCallCtx mc, TReq req, IMeLic meLic);

        private delegate TResp GenericWithLicHandlerNoReqDelegate<TResp>(MeCallCtx mc, IMeLic meLic);

        /// <summary>
        /// Value type of the routing table; receives only the raw context and writes the response
        /// itself.
        /// </summary>
        private delegate void ReqHandler(HttpListenerContext ctx);

        /// <summary>
        /// Handler gets the raw context and no parsed model. The response starts as a new TResp so
        /// that, if the handler throws, the catch has an object to fill with Code Exception and the
        /// message; it is still written with status 200. Failures in LogHeaders, ToCtx or ToLog
        /// reach the outer catch, are logged and rethrown, and HandleRequest turns them into a 500
        /// with the message text. LogLeave runs only when nothing was rethrown.
        /// </summary>
        private void GenericHandler<TResp>(HttpListenerContext ctx, GenericHandlerNoReqWithCtxDelegate<TResp> handler)
            where TResp : ResponseBase, new()
        {
            var rpath = ctx.Request.RawUrl;
            EdiLogger.LogEnter(rpath);
            try
            {
                LogHeaders(rpath, ctx);
                var resp = new TResp();

                try
                {
                    var mc = MeCallCtx.FromCtx(ctx);
                    resp = handler(mc, ctx);
                    if (resp.Code != Errors.Success)
                        EdiLogger.LogError(String.Format(Msg.EModelError, rpath, resp.Code, resp.Message));
                }
                catch (Exception ex)
                {
                    EdiLogger.LogError(String.Format(Msg.EHandlerException, rpath, ex.Message));
                    EdiLogger.LogException(rpath, ex);
                    resp.Code = Errors.Exception;
                    resp.Message = ex.Message;
                }
                resp.ToCtx(ctx);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(rpath, ex);
                throw;
            }
            EdiLogger.LogLeave(rpath);
        }

        /// <summary>
        /// Same flow as the context variant, but the handler gets the license picked from the call
        /// context's program type instead of the raw context.
        /// </summary>
        private void GenericHandler<TResp>(HttpListenerContext ctx, GenericWithLicHandlerNoReqDelegate<TResp> handler)
            where TResp : ResponseBase, new()
        {
            var rpath = ctx.Request.RawUrl;
            EdiLogger.LogEnter(rpath);
            try
            {
                LogHeaders(rpath, ctx);
                var resp = new TResp();

                try
                {
                    var mc = MeCallCtx.FromCtx(ctx);
                    resp = handler(mc, GetLicByHeader(mc));
                    if (resp.Code != Errors.Success)
                        EdiLogger.LogError(String.Format(Msg.EModelError, rpath, resp.Code, resp.Message));
                }
                catch (Exception ex)
                {
                    EdiLogger.LogError(String.Format(Msg.EHandlerException, rpath, ex.Message));
                    EdiLogger.LogException(rpath, ex);
                    resp.Code = Errors.Exception;
                    resp.Message = ex.Message;
                }
                resp.ToCtx(ctx);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(rpath, ex);
                throw;
            }
            EdiLogger.LogLeave(rpath);
        }

        // Реализация для чтения модели из запроса, вызова хэндлера для чтения ответа из модели, модель пишется в lggr и контекст
        private void GenericHandler<TReq, TResp>(HttpListenerContext ctx, GenericHandlerDelegate<TReq, TResp> handler)
            where TReq : ModelBase where TResp : ResponseBase, new()
        {
            var rpath = ctx.Request.RawUrl;
            EdiLogger.LogEnter(rpath);

            try
            {
                LogHeaders(rpath, ctx);
                var resp = new TResp();
                var req = ModelBase.FromCtx<TReq>(ctx);

                try
                {
                    req.ToLog();
                    req.ThowIfInvalid();
                    var mc = MeCallCtx.FromCtx(ctx);
                    resp = handler(mc, req);
                    if (resp.Code != Errors.Success)
                        EdiLogger.LogError(String.Format(Msg.EModelError, rpath, resp.Code, resp.Message));
                }
                catch (Exception ex)
                {
                    EdiLogger.LogError(String.Format(Msg.EHandlerException, rpath, ex.Message));
                    EdiLogger.LogException(rpath, ex);
                    resp.Code = Errors.Exception;
                    resp.Message = ex.Message;
                }
                resp.ToCtx(ctx);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(rpath, ex);
                throw;
            }
            EdiLogger.LogLeave(rpath);
        }

        /// <summary>
        /// The license is chosen first, then the request is logged, structurally validated and
        /// checked against that license. A failure in any step, including ValidateLicense, is
        /// returned as Code Exception without calling the handler. The call context is built twice,
        /// once inside GetLicByHeader and once here for the handler.
        /// </summary>
        private void GenericHandler<TReq, TResp>(HttpListenerContext ctx,
            GenericWithLicHandlerDelegate<TReq, TResp> handler) where TReq : ModelBase where TResp : ResponseBase, new()
        {
            var rpath = ctx.Request.RawUrl;
            EdiLogger.LogEnter(rpath);

            try
            {
                LogHeaders(rpath, ctx);
                var resp = new TResp();
                var req = ModelBase.FromCtx<TReq>(ctx);

                try
                {
                    var meLic = GetLicByHeader(ctx);
                    req.ToLog();
                    req.ThowIfInvalid();
                    req.ValidateLicense(meLic);
                    var mc = MeCallCtx.FromCtx(ctx);
                    resp = handler(mc, req, meLic);
                    if (resp.Code != Errors.Success)
                        EdiLogger.LogError(String.Format(Msg.EModelError, rpath, resp.Code, resp.Message));
                }
                catch (Exception ex)
                {
                    EdiLogger.LogError(String.Format(Msg.EHandlerException, rpath, ex.Message));
                    EdiLogger.LogException(rpath, ex);
                    resp.Code = Errors.Exception;
                    resp.Message = ex.Message;
                }
                resp.ToCtx(ctx);
                resp.ToLog();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(rpath, ex);
                throw;
            }
            EdiLogger.LogLeave(rpath);
        }

        private static void WriteHtmlString(HttpListenerContext ctx, string html)
        {
            // The reply uses the request's content encoding, or UTF-8 when the request has none;
            // the same name goes into the meta tag and the Content-Type header so both agree.
            var enc = ctx.Request.ContentEncoding ?? Encoding.UTF8;
            var sb = new StringBuilder();
            sb.Append("<html><head><title>EDI</title>");
            // Чтобы нормально енкодить вывод, в заголовках нужно указать енкодинг
            sb.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=");
            sb.Append(enc.HeaderName);
            sb.Append("\" />");
            sb.Append("</head><body>");
            sb.Append(html);
            sb.Append("</body></html>");
            html = sb.ToString();

            var buf = enc.GetBytes(html);
            ctx.Response.ContentEncoding = enc;
            ctx.Response.ContentType = "text/html; charset=" + enc.HeaderName;
            // The length is the encoded byte count, not the character count: each Cyrillic letter
            // of the index heading takes two bytes in UTF-8. HttpListener needs headers set before
            // the first write to OutputStream, hence this order.
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Plain-text form of WriteHtmlString, with the same encoding choice and the same
        /// header-before-body order; HandleRequest uses it to return an exception message.
        /// </summary>
        private static void WriteString(HttpListenerContext ctx, string str)
        {
            var enc = ctx.Request.ContentEncoding ?? Encoding.UTF8;
            var buf = enc.GetBytes(str);
            ctx.Response.ContentEncoding = enc;
            ctx.Response.ContentType = "text/plain; charset=" + enc.HeaderName;
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// The method parameter receives the raw URL; the headers are logged at Debug level in one
        /// entry, or "&lt;null&gt;" when the collection is absent.
        /// </summary>
        private void LogHeaders(string method, HttpListenerContext ctx)
        {
            EdiLogger.Write(EdiLogLevel.Debug, "{0}\r\n{1}", method,
                ctx.Request.Headers == null ? "<null>" : ctx.Request.Headers.ToString());
        }
    }
}
