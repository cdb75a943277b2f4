/*
 * Runs a local HTTP endpoint that routes request paths to typed model functions. Start opens one
 * HttpListener, either on the plain local port or under a per-user path segment, and runs
 * AcceptProc on a dedicated thread. Each accepted context goes to the thread pool, which adds
 * no-cache headers, calls HandleRequest and then flushes and closes the response. HandleRequest
 * normalises the raw URL, strips the per-user segment and looks the path up in the table built by
 * the constructor. The GenericHandler overloads read the request, build a MeCallCtx, optionally
 * pick a license, call the model function and write its response. The volatile _Stop flag is
 * shared by Stop, the accept loop and queued work items.
 */
using System;
using System.Net;
using System.Threading;
using Edi.Models;
using LibEdi;
using System.Linq;
using System.Collections.Generic;
using Edi.Models.Xchg;
using LibEdi.Service.Models.Xchg;

namespace TelleTor
{
	class FdHttpServer
	{
		/// <summary>
		/// Handler shapes accepted by the GenericHandler overloads. Because their parameter counts
		/// differ, C# overload resolution picks the overload from the method group or lambda given
		/// in each route. A model function that also takes an IMeLic therefore gets the
		/// license-validating path.
		/// </summary>
		private delegate TResp GenericHandlerDelegate<TReq, TResp>(MeCallCtx mc, TReq req);
		private delegate TResp GenericHandlerNoReqDelegate<TResp>(MeCallCtx mc);
		private delegate TResp GenericHandlerNoReqWithCtxDelegate<TResp>(MeCallCtx mc, HttpListenerContext ctx);
		private delegate TResp GenericWithLicHandlerDelegate<TReq, TResp>(MeCallCtx mc, TReq req, IMeLic meLic);
		private delegate TResp GenericWithLicHandlerNoReqDelegate<TResp>(MeCallCtx mc, IMeLic meLic);

		/// <summary>
		/// Every route runs through this one signature; the typed work is wrapped in lambdas in the
		/// constructor.
		/// </summary>
		private delegate void ReqHandler(HttpListenerContext ctx);
		/// <summary>
		/// Keys are compared against a lowercased path, so a key with capital letters could never
		/// match.
		/// </summary>
		private readonly Dictionary<string, ReqHandler> _Handlers;

		/// <summary>
		/// Milliseconds Stop waits for each accept thread. With both listeners present, Stop can
		/// wait up to twice this.
		/// </summary>
		private const int STOP_TIMEOUT = 10000;

		/// <summary>
		/// Plain-port listener. Start creates only one of the two listeners, chosen by
		/// AppendUserName.
		/// </summary>
		private HttpListener _Listener1;
		/// <summary>
		/// Listener under the per-user path prefix.
		/// </summary>
		private HttpListener _Listener2;
		/// <summary>
		/// Volatile so the accept threads and pool work items see Stop's write without a stale
		/// cached value.
		/// </summary>
		private volatile bool _Stop;
		private Thread _AcceptThread1;
		private Thread _AcceptThread2;
		/// <summary>
		/// Supplies the two licenses, Lic1C and LicAPI, that GetLicByHeader chooses between for
		/// each call.
		/// </summary>
		private FdLicServer _MeLic;

		public FdHttpServer(FdLicServer meLic)
		{
			_MeLic = meLic;
			// A duplicate key in this initializer would throw from Dictionary.Add when the server
			// is constructed.
			_Handlers = new Dictionary<string, ReqHandler>()
			{
				{ "/", IndexHandler },
				{ "/selectcert", ctx => GenericHandler<SelectCertReq, SelectCertResp>(ctx, Edi.Models.Cert.SelectCert) },
				{ "/getcertinfo", ctx => GenericHandler<GetCertInfoReq, GetCertInfoResp>(ctx, Edi.Models.Crypto.GetCertInfo) },
				{ "/checkcertkey", ctx => GenericHandler<CheckCertKeyReq, CheckCertKeyResp>(ctx, Edi.Models.Crypto.CheckCertKey) },
				{ "/gettokens", ctx => GenericHandler<CryptoEnumTokensResp>(ctx, Edi.Models.Crypto.EnumTokens) },
				{ "/getkeysontoken", ctx => GenericHandler<CryptoTokenId, CryptoEnumTokenKeysResp>(ctx, Edi.Models.Crypto.EnumTokenKeys) },
				{ "/namedkeyexists", ctx => GenericHandler<CryptoNamedKeyExistsReq, CryptoNamedKeyExistsResp>(ctx, Edi.Models.Crypto.NamedKeyExists) },
				{ "/parsemessage", ctx => GenericHandler<ParseMsgReq, ParseMsgExResp>(ctx, Edi.Models.ServiceProc.ParseMessage) },
				{ "/p7sfromsign", ctx => GenericHandler<P7SFromSignReq, P7SFromSignResp>(ctx, Edi.Models.Crypto.P7SFromSign) },
				{ "/signfromp7s", ctx => GenericHandler<SignFromP7SReq, SignFromP7SResp>(ctx, Edi.Models.Crypto.SignFromP7S) },
				{ "/tmpl", ctx => GenericHandler<TmplReq, TmplResp>(ctx, Edi.Models.PtnImpl.GetTmpl) },
				{ "/templates", ctx => GenericHandler<TmplsReq, TmplsResp>(ctx, FdMainApi.GetTmpls) },
				{ "/publishtmpl", ctx => GenericHandler<PtnPublishTmplReq, PtnPublishTmplResp>(ctx, FdMainApi.PublishTmpl) },
				{ "/jks", ctx => GenericHandler<JksReq, JksResp>(ctx, Edi.Models.ServiceProc.ConvertJks) },

				{ "/gov/sign", ctx => GenericHandler<GovSignReq, GovSignResp>(ctx, Edi.Models.GovImpl.Sign) },
				{ "/gov/signex", ctx => GenericHandler<GovSignExReq, GovSignExResp>(ctx, Edi.Models.GovImpl.SignEx) },
				{ "/gov/send", ctx => GenericHandler<GovSendReq, GovSendResp>(ctx, Gov.Send) },
				{ "/gov/rcv", ctx => GenericHandler<GovRcvReq, GovRcvResp>(ctx, Gov.Receive) },
				{ "/gov/del", ctx => GenericHandler<GovDelReq, GovDelResp>(ctx, Gov.Delete) },
				{ "/gov/checkxml", ctx => GenericHandler<GovCheckXmlReq, GovCheckXmlResp>(ctx, Edi.Models.GovImpl.GovCheckXml) },

				{ "/govrk/send", ctx => GenericHandler<GovRKSendReq, GovRKSendResp>(ctx, Gov.SendRK) },
				{ "/govrk/rcv", ctx => GenericHandler<GovRKRcvReq, GovRKRcvResp>(ctx, Gov.ReceiveRK) },
				{ "/govrk/del", ctx => GenericHandler<GovRKDelReq, GovRKDelResp>(ctx, Gov.DeleteRK) },
				{ "/govrk/makeans", ctx => GenericHandler<GovRKMakeAnsReq, GovRKMakeAnsResp>(ctx, Edi.Models.GovImpl.MakeRKAns) },
				{ "/govrk/sendans", ctx => GenericHandler<GovRKSendAnsReq, GovRKSendAnsResp>(ctx, Gov.SendRKAns) },
				{ "/govrk/sendkvt", ctx => GenericHandler<GovRKSendKvtReq, GovRKSendKvtResp>(ctx, Gov.SendRKKvt) },

				{ "/ptn/sign", ctx => GenericHandler<PtnSignReq, PtnSignResp>(ctx, Edi.Models.PtnImpl.Sign) },
				{ "/ptn/signex", ctx => GenericHandler<PtnSignExReq, PtnSignExResp>(ctx, Edi.Models.PtnImpl.SignEx) },
				{ "/ptn/send", ctx => GenericHandler<PtnSendReq, PtnSendResp>(ctx, Ptn.Send) },
				{ "/ptn/sendfree", ctx => GenericHandler<PtnSendFreeReq, PtnSendFreeResp>(ctx, Ptn.SendFree) },
				{ "/ptn/sendans", ctx => GenericHandler<PtnSendAnsReq, PtnSendAnsResp>(ctx, Ptn.SendAns) },
				{ "/ptn/sendansfree", ctx => GenericHandler<PtnSendAnsExReq, PtnSendAnsExResp>(ctx, Ptn.SendAnsEx) },
				{ "/ptn/dochref", ctx => GenericHandler<PtnGetDocHrefReq, PtnGetDocHrefResp>(ctx, Ptn.GetDocHref) },
				{ "/ptn/rcv", ctx => GenericHandler<PtnRcvReq, PtnRcvResp>(ctx, Ptn.Receive) },
				{ "/ptn/del", ctx => GenericHandler<PtnDelReq, PtnDelResp>(ctx, Ptn.Delete) },
				{ "/ptn/makexmldoc", ctx => GenericHandler<PtnMakeXmlDocReq, PtnMakeXmlDocResp>(ctx, Edi.Models.PtnImpl.MakeXmlDoc) },
				{ "/ptn/parsexmldoc", ctx => GenericHandler<PtnParseXmlDocReq, PtnParseXmlDocResp>(ctx, Edi.Models.PtnImpl.ParseXmlDoc) },
				{ "/ptn/convertxmltoecom", ctx => GenericHandler<PtnConvertXmlToECOMReq, PtnConvertXmlToECOMResp>(ctx, Edi.Models.PtnImpl.ConvertXmlToECOM) },
				{ "/ptn/makexmldocfromecom", ctx => GenericHandler<PtnMakeXmlDocFromECOMReq, PtnMakeXmlDocFromECOMResp>(ctx, Edi.Models.PtnImpl.PtnMakeXmlDocFromECOM) },
				{ "/ptn/makekvt", ctx => GenericHandler<PtnMakeKvtReq, PtnMakeKvtResp>(ctx, (mc, req, lic) => { string diag; return Edi.Models.PtnImpl.MakeKvt(mc, req, lic, out diag); }) },
				{ "/ptn/makeecomkvt", ctx => GenericHandler<PtnMakeKvtReq, PtnMakeECOMKvtResp>(ctx, Edi.Models.PtnImpl.MakeECOMKvt) },
				{ "/ptn/rcvdocok", ctx => GenericHandler<PtnRcvDocOkReq, PtnRcvDocOkResp>(ctx, Ptn.RcvDocOk) },
				{ "/ptn/rcvdocerr", ctx => GenericHandler<PtnRcvDocErrReq, PtnRcvDocErrResp>(ctx, Ptn.RcvDocErr) },
				{ "/ptn/rcvkvtok", ctx => GenericHandler<PtnRcvKvtOkReq, PtnRcvKvtOkResp>(ctx, Ptn.RcvKvtOk) },
				{ "/ptn/rcvkvterr", ctx => GenericHandler<PtnRcvKvtErrReq, PtnRcvKvtErrResp>(ctx, Ptn.RcvKvtErr) },
				{ "/ptn/getdocrk", ctx => GenericHandler<PtnGetDocRkReq, PtnGetDocRkResp>(ctx, Edi.Models.PtnImpl.GetDocRk) },
				{ "/ptn/print", ctx => GenericHandler<PtnPrintReq, PtnPrintResp>(ctx, Edi.Models.PtnImpl.Print) },
				{ "/ptn/draw", ctx => GenericHandler<PtnPrintReq, PtnDrawResp>(ctx, Edi.Models.PtnImpl.Draw) },
				{ "/ptn/updateinfo", ctx => GenericHandler<PtnUpdateInfoReq, PtnUpdateInfoResp>(ctx, Ptn.UpdateInfo) },
				{ "/ptn/getinfo", ctx => GenericHandler<PtnGetInfoReq, PtnGetInfoResp>(ctx, Ptn.GetInfo) },

				{ "/ptn/signhref", ctx => GenericHandler<SignHRefReq, SignHRefResp>(ctx, Ptn.SignHRef) },

				{ "/svc/checkdfs", ctx => GenericHandler<ResponseBase>(ctx, FdMainApi.CheckDFS) },
				{ "/svc/checkdfsrk", ctx => GenericHandler<ResponseBase>(ctx, FdMainApi.CheckDFSRK) },
				{ "/svc/checksdo", ctx => GenericHandler<ResponseBase>(ctx, FdMainApi.CheckSDO) },
				{ "/svc/version", ctx => GenericHandler<SvcVerResp>(ctx, Edi.Models.ServiceProc.GetVersion) },
				{ "/svc/licenses", ctx => GenericHandler<SvcLicensesResp>(ctx, Edi.Models.ServiceProc.GetLicenses) },
				{ "/svc/parselicense", ctx => GenericHandler<SvcParseLicReq, SvcParseLicResp>(ctx, FdMainApi.ParceLicense) },
				{ "/svc/downloadlicense", ctx => GenericHandler<SvcDownloadLicReq, SvcDownloadLicResp>(ctx, FdMainApi.DownloadLicense) },
				{ "/svc/getconfig", ctx => GenericHandler<FdSvcConfigResp>(ctx, FdMainApi.GetConfig) },
				{ "/svc/setconfig", ctx => GenericHandler<FdSvcConfigReq, FdSvcConfigResp>(ctx, FdMainApi.SetConfig) },
				{ "/svc/getcert", ctx => GenericHandler<SvcGetCertsReq, SvcGetCertsResp>(ctx, FdMainApi.GetCert) },
				{ "/svc/getprgid", ctx => GenericHandler<GetPrgIdReq, GetPrgIdResp>(ctx, (mc, req) => { var sdoSvc = new SdoSvc(); return ServiceProc.GetPrgId(mc, req, sdoSvc); }) },
				{ "/svc/getupdates", ctx => GenericHandler<SvcGetUpdatesReq, SvcGetUpdatesResp>(ctx, FdMainApi.GetUpdates) },
				{ "/svc/getxsd", ctx => GenericHandler<GetXsdReq, GetXsdResp>(ctx, FdMainApi.GetXsd) },
				
				{ "/news/get", ctx => GenericHandler<NewsGetReq, NewsGetResp>(ctx, FdMainApi.NewsGet) },
				
				{ "/ettn/regrcv", ctx => GenericHandler<ETtnRegRcvReq, ETtnRegRcvResp>(ctx, ETtn.RegRecv) },
				{ "/ettn/rcv", ctx => GenericHandler<ETtnRcvReq, ETtnRcvResp>(ctx, ETtn.Rcv) },
				{ "/ettn/send", ctx => GenericHandler<ETtnSendReq, ETtnSendResp>(ctx, ETtn.SendDoc) },
				{ "/ettn/sendapp", ctx => GenericHandler<ETtnSendAppReq, ETtnSendAppResp>(ctx, ETtn.SendApp) },
				{ "/ettn/sign", ctx => GenericHandler<ETtnSignReq, ETtnSignResp>(ctx, ETtn.Sign) },
				{ "/ettn/makexmldoc", ctx => GenericHandler<ETtnMakeXmlDocReq, ETtnMakeXmlDocResp>(ctx, ETtn.MakeXmlDoc) },
				{ "/ettn/print", ctx => GenericHandler<PtnPrintReq, PtnPrintResp>(ctx, ETtn.Print) },
				{ "/ettn/draw", ctx => GenericHandler<PtnPrintReq, PtnDrawResp>(ctx, ETtn.Draw) }
			};
		}

		/// <summary>
		/// A failure to open the listener is logged and not thrown, so the caller cannot tell from
		/// the return whether requests will be accepted.
		/// </summary>
		public void Start()
		{
			try
			{
				// Raises the per-host limit on outbound connections made through
				// ServicePointManager. It does not affect the listener.
				ServicePointManager.DefaultConnectionLimit = 1024;
				// Cleared here so Start after Stop runs a fresh accept loop.
				_Stop = false;
				if (FdCfg.Get().AppendUserName)
				{
					// The per-user path defaults to the URL-encoded OS user name only when none is
					// set yet. Because it stays on FdCfg, a later Start reuses it.
					if (string.IsNullOrEmpty(FdCfg.LocalHttpPath))
						FdCfg.LocalHttpPath = WebUtility.UrlEncode(Environment.UserName);
					try
					{
						_Listener2 = new HttpListener();
						ListenerConfig.ConfigureLocal(_Listener2, FdCfg.Get().LocalPort, FdCfg.LocalHttpPath);
						_Listener2.Start();
						// The listener is passed as the thread parameter, so one AcceptProc serves
						// whichever listener was opened.
						_AcceptThread2 = new Thread(AcceptProc);
						_AcceptThread2.Start(_Listener2);
						EdiLogger.Write(EdiLogLevel.INFO, Properties.Msg.MsgAcceptanceComStarted);
					}
					catch (Exception ex)
					{
						// Failure is logged at INFO with the exception at DEBUG. The field is then
						// cleared so Stop skips this listener.
						EdiLogger.Write(EdiLogLevel.INFO, Properties.Msg.MsgAcceptanceComNotStarted);
						EdiLogger.Write(EdiLogLevel.DEBUG, ex.ToString());
						_Listener2.Close();
						_Listener2 = null;
					}
				}
				else
				{
					try
					{
						_Listener1 = new HttpListener();
						ListenerConfig.ConfigureLocal(_Listener1, FdCfg.Get().LocalPort);
						_Listener1.Start();
						_AcceptThread1 = new Thread(AcceptProc);
						_AcceptThread1.Start(_Listener1);
						EdiLogger.Write(EdiLogLevel.INFO, Properties.Msg.MsgAcceptanceComStarted);
					}
					catch (Exception ex)
					{
						EdiLogger.Write(EdiLogLevel.INFO, Properties.Msg.MsgAcceptanceComNotStarted);
						EdiLogger.Write(EdiLogLevel.DEBUG, ex.ToString());
						_Listener1.Close();
						_Listener1 = null;
					}
				}
			}
			catch (Exception ex)
			{
				// Catches failures outside the per-listener blocks, such as reading FdCfg.
				EdiLogger.LogException("MeHttpServer.Start", ex);
			}
		}

		/// <summary>
		/// Shuts down whichever listener Start opened and releases the local listener configuration
		/// for the port.
		/// </summary>
		public void Stop()
		{
			try
			{
				// Set first so the accept loop and any queued work items stop picking up new work
				// before the listeners close.
				_Stop = true;
				if (_Listener1 != null)
				{
					try
					{
						_Listener1.Stop();
						_Listener1.Close();
						// Waits up to STOP_TIMEOUT for the accept loop to notice _Stop, which can
						// take one 2.5-second wait slice, then aborts it.
						if (!_AcceptThread1.Join(STOP_TIMEOUT))
							_AcceptThread1.Abort();
					}
					catch { }
				}
				if (_Listener2 != null)
				{
					try
					{
						_Listener2.Stop();
						_Listener2.Close();
						if (!_AcceptThread2.Join(STOP_TIMEOUT))
							_AcceptThread2.Abort();
					}
					catch { }
				}
				// The references are cleared even if stopping threw, so a later Start begins from
				// empty state.
				_AcceptThread1 = null;
				_Listener1 = null;
				_AcceptThread2 = null;
				_Listener2 = null;
				ListenerConfig.ClearLocalConfig(FdCfg.Get().LocalPort);
			}
			catch (Exception ex)
			{
				EdiLogger.LogException("MeHttpServer.Stop", ex);
			}
		}

		/// <summary>
		/// Keeps exactly one BeginGetContext outstanding at a time. It waits on that call in
		/// 2.5-second slices so that _Stop is noticed within about 2.5 seconds even when no request
		/// arrives. When a request completes the wait, the inner loop breaks and the next
		/// BeginGetContext is issued. The actual processing happens in OnAccept. An exception ends
		/// the loop after logging.
		/// </summary>
		void AcceptProc(object prm)
		{
			try
			{
				var http = prm as HttpListener;
				while (!_Stop)
				{
					var ar = http.BeginGetContext(OnAccept, http);
					while (!_Stop)
						if (ar.AsyncWaitHandle.WaitOne(2500))
							break;
				}
			}
			catch (Exception ex)
			{
				EdiLogger.LogException("MeHttpServer.AcceptProc", ex);
			}
		}

		/// <summary>
		/// Completion callback for BeginGetContext. It ends the async accept and hands the context
		/// to the thread pool so the callback returns quickly.
		/// </summary>
		void OnAccept(IAsyncResult ar)
		{
			var http = (HttpListener)ar.AsyncState;
			// Stopping the listener still fires the pending callback. Returning here skips
			// EndGetContext on a closed listener.
			if (!http.IsListening)
				return;
			HttpListenerContext ctx;
			try
			{
				ctx = http.EndGetContext(ar);
			}
			catch (Exception ex)
			{
				EdiLogger.LogException("MeHttpServer.OnAccept", ex);
				return;
			}
			ThreadPool.QueueUserWorkItem((state) =>
			{
				try
				{
					// A request queued before Stop returns here without a response being written
					// or closed.
					if (_Stop)
						return;
					var ctx2 = (HttpListenerContext)state;
					// These three headers keep browsers and proxies from caching any API response.
					ctx2.Response.AppendHeader("Cache-Control", "no-cache, no-store, must-revalidate");
					ctx2.Response.AppendHeader("Pragma", "no-cache");
					ctx2.Response.AppendHeader("Expires", "0");
					try
					{
						HandleRequest(ctx2);
					}
					catch
					{
						// Reached only for exceptions HandleRequest does not catch itself, such as
						// a failure while writing the 404 text.
						ctx2.Response.StatusCode = 500;
					}
					// The response is flushed and closed after every handled request, including
					// the 500 case.
					ctx2.Response.OutputStream.Flush();
					ctx2.Response.Close();
				}
				catch (Exception ex)
				{
					EdiLogger.LogException("MeHttpServer.OnAccept", ex);
				}
			}, ctx);
		}

		/// <summary>
		/// RawUrl includes any query string, so "/ptn/send?x=1" is not found. Example with
		/// LocalHttpPath "user1": "/User1/PTN/Send" decodes and lowercases to "/user1/ptn/send".
		/// The prefix "/user1" is followed by '/', so the path becomes "/ptn/send". "/user10/x"
		/// keeps its prefix because the next character is '0'. A bare "/user1" has nothing after
		/// the prefix, stays unchanged and gets 404.
		/// </summary>
		void HandleRequest(HttpListenerContext ctx)
		{
			var method = ctx.Request.RawUrl;
			ReqHandler handler;
			// A null RawUrl falls back to the index page rather than a 404.
			if (method == null)
				handler = IndexHandler;
			else
			{
				method = WebUtility.UrlDecode(method).ToLower();
				if (!string.IsNullOrEmpty(FdCfg.LocalHttpPath))
				{
					// LocalHttpPath is stored URL-encoded, so it is decoded before comparing with
					// the decoded request path.
					var prefix = "/" + WebUtility.UrlDecode(FdCfg.LocalHttpPath).ToLower();
					if (method.StartsWith(prefix))
					{
						if (method.Length > prefix.Length && method[prefix.Length] == '/')
							method = method.Substring(prefix.Length);
					}
				}
				if (!_Handlers.TryGetValue(method.ToLower(), out handler))
					handler = null;
			}
			if (handler == null)
			{
				ctx.Response.StatusCode = 404;
				// The 404 body echoes the decoded, lowercased path.
				WriteString(ctx, method + " not found!");
				return;
			}
			// Set before the handler runs so its output goes out as 200 unless the handler changes
			// the status.
			ctx.Response.StatusCode = 200;
			try
			{
				handler(ctx);
			}
			catch (Exception ex)
			{
				// Setting StatusCode after the handler has already sent headers throws. The inner
				// catch swallows that, leaving the original status.
				try
				{
					ctx.Response.StatusCode = 500;
					WriteString(ctx, ex.Message);
				}
				catch { }
			}
		}

		/// <summary>
		/// Answers "/" and a null URL with a small HTML page.
		/// </summary>
		private void IndexHandler(HttpListenerContext ctx)
		{
			WriteHtmlString(ctx, "<h3>API.ПТАХ</h3>");
		}

		/// <summary>
		/// A call whose MeCallCtx reports MePrgType.Me1C gets Lic1C; every other program type gets
		/// LicAPI.
		/// </summary>
		private IMeLic GetLicByHeader(HttpListenerContext ctx)
		{
			var meCall = MeCallCtx.FromCtx(ctx);
			if (meCall.PrgType == MePrgType.Me1C)
				return _MeLic.Lic1C;
			return _MeLic.LicAPI;
		}

		/// <summary>
		/// Same choice as the overload above, but from an already built MeCallCtx so the context is
		/// not parsed twice.
		/// </summary>
		private IMeLic GetLicByHeader(MeCallCtx mc)
		{
			if (mc.PrgType == MePrgType.Me1C)
				return _MeLic.Lic1C;
			return _MeLic.LicAPI;
		}

		/// <summary>
		/// Routes with no request body whose function needs the raw HttpListenerContext. The
		/// response instance is created before the call, so a handler exception still produces a
		/// TResp carrying GeneralExceptionError and the exception message.
		/// </summary>
		private void GenericHandler<TResp>(HttpListenerContext ctx,
			GenericHandlerNoReqWithCtxDelegate<TResp> handler)
			where TResp : ResponseBase
		{
			var method = ctx.Request.RawUrl;
			EdiLogger.LogEnter(method);
			try
			{
				LogHeaders(method, ctx);
				var resp = Activator.CreateInstance<TResp>();
				// Content-Type starting with application/xml selects XML for writing the response.
				// Any other type, or none, uses the ResponseBase default format.
				var asXml = ctx.Request.ContentType?.StartsWith("application/xml") == true;
				try
				{
					var mc = MeCallCtx.FromCtx(ctx);
					resp = handler(mc, ctx);
					// A non-zero Code is only logged. The response is still written with HTTP 200.
					if (resp.Code != Errors.NoError)
						EdiLogger.LogError(string.Format(LibEdi.Msg.EModelError, method, resp.Code, resp.Message));
				}
				catch (Exception ex)
				{
					EdiLogger.LogError(string.Format(LibEdi.Msg.EHandlerException, method, ex.Message));
					EdiLogger.LogException(method, ex);
					resp.Code = Errors.GeneralExceptionError;
					resp.Message = ex.Message;
				}
				// The response is written before it is logged. A failure in either goes to the
				// outer catch.
				resp.ToCtx(ctx, asXml);
				resp.ToLog();
			}
			catch (Exception ex)
			{
				// Rethrown so HandleRequest turns it into a 500 with the exception text. LogLeave
				// is skipped on this path.
				EdiLogger.LogException(method, ex);
				throw;
			}
			EdiLogger.LogLeave(method);
		}

		/// <summary>
		/// Routes with no request body whose function takes the license chosen from the caller's
		/// program type.
		/// </summary>
		private void GenericHandler<TResp>(
			HttpListenerContext ctx,
			GenericWithLicHandlerNoReqDelegate<TResp> handler)
			where TResp : ResponseBase
		{
			var method = ctx.Request.RawUrl;
			EdiLogger.LogEnter(method);
			try
			{
				LogHeaders(method, ctx);
				var resp = Activator.CreateInstance<TResp>();
				var asXml = ctx.Request.ContentType?.StartsWith("application/xml") == true;
				try
				{
					var mc = MeCallCtx.FromCtx(ctx);
					resp = handler(mc, GetLicByHeader(mc));
					if (resp.Code != Errors.NoError)
						EdiLogger.LogError(string.Format(LibEdi.Msg.EModelError, method, resp.Code, resp.Message));
				}
				catch (Exception ex)
				{
					EdiLogger.LogError(string.Format(LibEdi.Msg.EHandlerException, method, ex.Message));
					EdiLogger.LogException(method, ex);
					resp.Code = Errors.GeneralExceptionError;
					resp.Message = ex.Message;
				}
				resp.ToCtx(ctx, asXml);
				resp.ToLog();
			}
			catch (Exception ex)
			{
				EdiLogger.LogException(method, ex);
				throw;
			}
			EdiLogger.LogLeave(method);
		}

		/// <summary>
		/// Routes that read a typed request body. Parsing happens outside the inner try, so an
		/// unreadable body does not become a typed error response. It reaches the outer catch and
		/// ends as a plain-text 500.
		/// </summary>
		private void GenericHandler<TReq, TResp>(
			HttpListenerContext ctx,
			GenericHandlerDelegate<TReq, TResp> handler)
			where TReq : ModelBase
			where TResp : ResponseBase
		{
			var method = ctx.Request.RawUrl;
			EdiLogger.LogEnter(method);
			try
			{
				LogHeaders(method, ctx);
				var asXml = ctx.Request.ContentType?.StartsWith("application/xml") == true;
				var resp = Activator.CreateInstance<TResp>();
				var req = ModelBase.FromCtx<TReq>(ctx, asXml);
				try
				{
					req.ToLog();
					// A request rejected here never reaches the handler. Its response carries
					// GeneralExceptionError and the validation message.
					req.ThowIfInvalid();
					var mc = MeCallCtx.FromCtx(ctx);
					resp = handler(mc, req);
					if (resp.Code != Errors.NoError)
						EdiLogger.LogError(string.Format(LibEdi.Msg.EModelError, method, resp.Code, resp.Message));
				}
				catch (Exception ex)
				{
					EdiLogger.LogError(string.Format(LibEdi.Msg.EHandlerException, method, ex.Message));
					EdiLogger.LogException(method, ex);
					resp.Code = Errors.GeneralExceptionError;
					resp.Message = ex.Message;
				}
				resp.ToCtx(ctx, asXml);
				resp.ToLog();
			}
			catch (Exception ex)
			{
				EdiLogger.LogException(method, ex);
				throw;
			}
			EdiLogger.LogLeave(method);
		}

		/// <summary>
		/// Like the overload above, but the license is chosen by program type and validated against
		/// the request before the model function runs.
		/// </summary>
		private void GenericHandler<TReq, TResp>(
			HttpListenerContext ctx,
			GenericWithLicHandlerDelegate<TReq, TResp> handler)
			where TReq : ModelBase
			where TResp : ResponseBase
		{
			var method = ctx.Request.RawUrl;
			EdiLogger.LogEnter(method);
			try
			{
				LogHeaders(method, ctx);
				var asXml = ctx.Request.ContentType?.StartsWith("application/xml") == true;
				var resp = Activator.CreateInstance<TResp>();
				var req = ModelBase.FromCtx<TReq>(ctx, asXml);
				try
				{
					var metSdoLic = GetLicByHeader(ctx);
					req.ToLog();
					req.ThowIfInvalid();
					// Runs after ThowIfInvalid and before the handler. If it throws, the handler
					// is not called and the response carries GeneralExceptionError.
					req.ValidateLicense(metSdoLic);
					var mc = MeCallCtx.FromCtx(ctx);
					resp = handler(mc, req, metSdoLic);
					if (resp.Code != Errors.NoError)
						EdiLogger.LogError(string.Format(LibEdi.Msg.EModelError, method, resp.Code, resp.Message));
				}
				catch (Exception ex)
				{
					EdiLogger.LogError(string.Format(LibEdi.Msg.EHandlerException, method, ex.Message));
					EdiLogger.LogException(method, ex);
					resp.Code = Errors.GeneralExceptionError;
					resp.Message = ex.Message;
				}
				resp.ToCtx(ctx, asXml);
				resp.ToLog();
			}
			catch (Exception ex)
			{
				EdiLogger.LogException(method, ex);
				throw;
			}
			EdiLogger.LogLeave(method);
		}

		/// <summary>
		/// Wraps the fragment in a minimal page. The same encoding, the request's or UTF-8 when
		/// none is given, is named in the meta tag, the Content-Type header and used for the bytes,
		/// so a browser decodes them correctly.
		/// </summary>
		static void WriteHtmlString(HttpListenerContext ctx, string html)
		{
			var enc = ctx.Request.ContentEncoding ?? System.Text.Encoding.UTF8;
			var sb = new System.Text.StringBuilder();
			sb.Append("<html><head><title>EDI</title>");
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
			// HttpListener needs the length set before the first write to the output stream.
			ctx.Response.ContentLength64 = buf.Length;
			ctx.Response.OutputStream.Write(buf, 0, buf.Length);
		}

		/// <summary>
		/// Plain-text counterpart of WriteHtmlString, used for 404 and 500 bodies, with the same
		/// encoding choice and length rule.
		/// </summary>
		static void WriteString(HttpListenerContext ctx, string str)
		{
			var enc = ctx.Request.ContentEncoding ?? System.Text.Encoding.UTF8;
			var buf = enc.GetBytes(str);
			ctx.Response.ContentEncoding = enc;
			ctx.Response.ContentType = "text/plain; charset=" + enc.HeaderName;
			ctx.Response.ContentLength64 = buf.Length;
			ctx.Response.OutputStream.Write(buf, 0, buf.Length);
		}

		/// <summary>
		/// Logs the path and all request headers at DEBUG. A null header collection is printed as
		/// "&lt;null&gt;".
		/// </summary>
		void LogHeaders(string method, HttpListenerContext ctx)
		{
			EdiLogger.Write(EdiLogLevel.DEBUG, "{0}\r\n{1}", method, ctx.Request.Headers == null ? "<null>" : ctx.Request.Headers.ToString());
		}
	}
}
