/*
 * Each public method here wraps one JSON endpoint of the main service and returns the deserialized
 * reply. The static constructor reads the configuration once, and Call prefixes every path with
 * its MainService address. Call serializes a request object into a POST body when one is given and
 * issues a plain GET when it is null. Methods that pass null, such as GetAllLicenses and the check
 * calls, therefore send no body. When the call context marks a Type1C program, Call adds a version
 * header built from that context. Network and JSON errors are not caught here and reach the
 * caller.
 */
using LibEdi;
using LibEdi.Service.Models;
using LibEdi.Service.Models.CryptSrv;
using LibEdi.Service.Models.ServerToken;
using LibEdi.Service.Models.Xchg;
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace TelleTor
{
    public static class FdMainApi
    {
        /// <summary>
        /// Shared by all calls; MainService is the prefix for every endpoint path.
        /// </summary>
        static readonly FdCfg _Cfg;

        static FdMainApi()
        {
            // Runs once before first use; if FdCfg.Get throws, the type fails to initialize and
            // every later call into this class throws TypeInitializationException.
            _Cfg = FdCfg.Get(null);
        }

        #region Хелперы ПТН

        /// <summary>
        /// Generic transport for every endpoint: R is deserialized from the reply, T is serialized
        /// into the body, and path is appended to MainService. A new WebClient per call means no
        /// headers carry over between requests. The using block disposes the client even when the
        /// request throws.
        /// </summary>
        static R Call<R, T>(Edi.Models.MeCallCtx mc, T prm, string path) where R : class
        {
            using (WebClient wc = new WebClient())
            {
                // UTF-8 applies both to the encoded JSON body and to decoding the reply text.
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");

                // Only contexts with PrgType Type1C get the header; a null context, as the license
                // and template helpers pass, sends none.
                if (mc != null && mc.PrgType == Edi.Models.MePrgType.Type1C)
                {
					//проверяем версию 
					if (mc.PrgVer.Length < 7)
					{
						// This only logs, and the header below is still built from the same value.
						EdiLogger.LogError("Unrecognized 1C version: " + mc.PrgVer);
					}

                    #region Добавили заголовок
                    wc.Headers.Add("X-PRG-TYPE",
                       "1C," + mc.PrgVer.Substring(0, mc.PrgVer.Length - 6) + "."
                       + mc.PrgVer.Substring(mc.PrgVer.Length - 6, 2) + "."
                       + mc.PrgVer.Substring(mc.PrgVer.Length - 4, 2) + "."
                       + mc.PrgVer.Substring(mc.PrgVer.Length - 2, 2));
                    #endregion
                }

                string json;
                // A request object selects a body upload; null selects a body-less download.
                if (prm != null)
                {
                    // UploadString without a method argument sends POST; WebClient throws
                    // WebException on a failed connection or an error status, and that reaches the
                    // caller.
                    json = wc.UploadString(_Cfg.MainService + path, JsonConvert.SerializeObject(prm));
                }
                else
                {
                    // Plain GET for endpoints that take no parameters.
                    json = wc.DownloadString(_Cfg.MainService + path);
                }
                // Json.NET default settings are used, so reply fields absent from R are ignored
                // and properties missing from the reply keep their defaults.
                R resp = JsonConvert.DeserializeObject<R>(json);

                return resp;
            }
        }

        #endregion

        #region API system

        #region Версия сервера

        /// <summary>
        /// Получение версии сервера ПТН
        /// </summary>
        public static Edi.Models.Xchg.SvcVerResp GetServerVersion()
        {
            // No context and no request, so this is a GET of /svc/version without the version
            // header.
            return Call<Edi.Models.Xchg.SvcVerResp, object>(null, null, "/svc/version");
        }

        #endregion

        #region Ключи

        /// <summary>
        /// Парсинг серийных номеров
        /// </summary>
        public static Edi.Models.Xchg.SvcParseLicResp ParceLicense(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.SvcParseLicReq req)
        {
            // FdLicImpl.ParseLicense calls this with a null context and then checks the returned
            // Code itself.
            return Call<Edi.Models.Xchg.SvcParseLicResp, Edi.Models.Xchg.SvcParseLicReq>(mc, req, "/svc/parselicense");
        }

        /// <summary>
        /// Получение всех ключей
        /// </summary>
        public static SvcAllLicensesResp GetAllLicenses(Edi.Models.MeCallCtx mc)
        {
            // GET with no body; the refresh thread in FdLicServer calls it with a null context and
            // reads LicensesApi and LicensesFly from the result.
            return Call<SvcAllLicensesResp, object>(mc, null, "/svc/alllicenses");
        }

		#endregion

		#region Корневые сертификаты

		/// <summary>
		/// Получение кореневых сертификатов
		/// </summary>
		public static GetRootCertsResp GetRootCerts(Edi.Models.MeCallCtx mc, GetRootCertsReq req)
		{
			// The request is posted as is and the reply is returned unchanged; the same holds for
			// the single-certificate call below.
			return Call<GetRootCertsResp, GetRootCertsReq>(mc, req, "/svc/getrootcerts");
		}

		/// <summary>
		/// Получение кореневого сертификата
		/// </summary>
		public static GetRootCertResp GetRootCert(Edi.Models.MeCallCtx mc, GetRootCertReq req)
		{
			return Call<GetRootCertResp, GetRootCertReq>(mc, req, "/svc/getrootcert");
		}

		#endregion

		#endregion

		#region API Шаблоны

		#region Через сайт

		/// <summary>
		/// получение периода обновления шаблонов
		/// </summary>
		public static RtfTmplTempPeriodResp RtfGetTempPeriod(Edi.Models.MeCallCtx mc)
        {
            // GET with no body; FdRtfTmplServer calls this on every read of its TempPeriod
            // property.
            return Call<RtfTmplTempPeriodResp, object>(mc, null, "/svc/rtfgettempperiod");
        }

        /// <summary>
        /// получение шаблона
        /// </summary>
        public static Edi.Models.GetTmplByCharCodeResp RtfGetTmplByCharCode(Edi.Models.MeCallCtx mc, Edi.Models.DocTmpl docTmpl)
        {
            // FdRtfTmplServer fills only CharCode and OwnerEdrpou of the descriptor for this
            // route, and only Version for the next one.
            return Call<Edi.Models.GetTmplByCharCodeResp, Edi.Models.DocTmpl>(mc, docTmpl, "/svc/rtfgettmplbycharcode");
        }

        /// <summary>
        /// получение шаблона
        /// </summary>
        public static Edi.Models.GetTmplByVersionResp RtfGetTmplByVersion(Edi.Models.MeCallCtx mc, Edi.Models.DocTmpl docTmpl)
        {
            return Call<Edi.Models.GetTmplByVersionResp, Edi.Models.DocTmpl>(mc, docTmpl, "/svc/rtfgettmplbyversion");
        }

        /// <summary>
        /// получение шаблона
        /// </summary>
        public static Edi.Models.Xchg.TmplResp RtfGetTempalte(Edi.Models.MeCallCtx mc, Edi.Models.DocTmpl docTmpl)
        {
            Edi.Models.Xchg.TmplResp resp = Call<Edi.Models.Xchg.TmplResp, Edi.Models.DocTmpl>(mc, docTmpl, "/svc/rtfgettempalte");
			// The resolver is not part of the JSON reply, so it is attached after deserialization
			// and every caller receives the response with it set.
			resp.TmplRespDataResolver = new TmplRespDataResolver();
			return resp;
        }

        #endregion

        #region Шаблоны 2.0

        /// <summary>
        /// получение всех шаблонов
        /// </summary>
        public static Edi.Models.Xchg.TmplsResp GetTmpls(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.TmplsReq req)
        {
            // Unlike the /svc routes, the template 2.0 routes sit directly under MainService.
            return Call<Edi.Models.Xchg.TmplsResp, Edi.Models.Xchg.TmplsReq>(mc, req, "/templates");
        }

        /// <summary>
        /// публикация шаблона
        /// </summary>
        public static Edi.Models.Xchg.PtnPublishTmplResp PublishTmpl(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.PtnPublishTmplReq req, IMeLic meLic)
        {

            // Posted with the caller's context, so a Type1C caller's version header travels with
            // the publish request.
            return Call<Edi.Models.Xchg.PtnPublishTmplResp, Edi.Models.Xchg.PtnPublishTmplReq>(mc, req, "/publishtmpl");
        }

		#endregion

		#endregion

		#region API Веб-сервисы

		#region ДФС

		/// <summary>
		/// отправка пакетов
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase DfsSend(Edi.Models.MeCallCtx mc, XWDfsSendReq req)
		{
			// Web-service routes live under /ws; the send and delete calls return only the common
			// ResponseBase outcome.
			return Call<Edi.Models.Xchg.ResponseBase, XWDfsSendReq>(mc, req, "/ws/dfssend");
		}

		/// <summary>
		/// получение сообщений по реестру
		/// </summary>
		public static XWDfsGetMessagesExResp DfsGetMessagesEx(Edi.Models.MeCallCtx mc, XWDfsGetMessagesExReq req)
		{
			return Call<XWDfsGetMessagesExResp, XWDfsGetMessagesExReq>(mc, req, "/ws/dfsgetmessagesex");
		}

		/// <summary>
		/// получение пакетов
		/// </summary>
		public static XWDfsReceiveResp DfsReceive(Edi.Models.MeCallCtx mc, XWDfsReceiveReq req)
		{
			return Call<XWDfsReceiveResp, XWDfsReceiveReq>(mc, req, "/ws/dfsreceive");
		}

		/// <summary>
		/// удаление файлов с сервера
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase DfsDelete(Edi.Models.MeCallCtx mc, XWDfsDeleteReq req)
		{
			return Call<Edi.Models.Xchg.ResponseBase, XWDfsDeleteReq>(mc, req, "/ws/dfsdelete");
		}

		#endregion

		#region ДФС реестры

		/// <summary>
		/// отправка пакетов
		/// </summary>
		public static XWRkPostResp RkPost(Edi.Models.MeCallCtx mc, XWRkPostReq req)
		{
			// Registry operations use their own /ws/rk routes, each with a typed request and reply
			// passed through without inspection.
			return Call<XWRkPostResp, XWRkPostReq>(mc, req, "/ws/rkpost");
		}

		/// <summary>
		/// получение реестров
		/// </summary>
		public static XWRkListResp RkList(Edi.Models.MeCallCtx mc, XWRkListReq req)
		{
			return Call<XWRkListResp, XWRkListReq>(mc, req, "/ws/rklist");
		}

		/// <summary>
		/// получение одного реестра
		/// </summary>
		public static XWRkLoadResp RkLoad(Edi.Models.MeCallCtx mc, XWRkLoadReq req)
		{
			return Call<XWRkLoadResp, XWRkLoadReq>(mc, req, "/ws/rkload");
		}

		/// <summary>
		/// подтверждение получения
		/// </summary>
		public static XWRkMarkResp RkMark(Edi.Models.MeCallCtx mc, XWRkMarkReq req)
		{
			return Call<XWRkMarkResp, XWRkMarkReq>(mc, req, "/ws/rkmark");
		}

		/// <summary>
		/// получение сертификата ключа получателя реестров
		/// </summary>
		public static XWGetDFSRkCertResp GetDFSRkCert(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			// No request body is passed, so Call issues a GET of this route.
			return Call<XWGetDFSRkCertResp, object>(mc, null, "/ws/GetDFSRkCert");
		}


		#endregion

		#region СЭДО

		/// <summary>
		/// Формирование списка заголовков полученных по СЭДО транзакций
		/// </summary>
		public static XWSdoReceiveListResp SdoReceiveList(Edi.Models.MeCallCtx mc, XWSdoReceiveListReq req)
		{
			// The SDO calls follow the same pattern: a typed request posted to a /ws/sdo route and
			// a typed reply returned as received.
			return Call<XWSdoReceiveListResp, XWSdoReceiveListReq>(mc, req, "/ws/sdoreceivelist");
		}

		/// <summary>
		/// Получение полной информации по ранее полученной транзакции.
		/// </summary>
		public static XWSdoTransBlockResp SdoTransBlock(Edi.Models.MeCallCtx mc, XWSdoTransBlockReq req)
		{
			return Call<XWSdoTransBlockResp, XWSdoTransBlockReq>(mc, req, "/ws/sdotransblock");
		}

		/// <summary>
		/// Отправка транзакции по СЕДО
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase SdoSendBlock(Edi.Models.MeCallCtx mc, XWSdoSendBlockReq req)
		{
			return Call<Edi.Models.Xchg.ResponseBase, XWSdoSendBlockReq>(mc, req, "/ws/sdosendblock");
		}

		/// <summary>
		/// Получение перечня шаблонов, доступных абоненту СЭДО
		/// </summary>
		public static XWSdoGetTemplatesResp SdoGetTemplates(Edi.Models.MeCallCtx mc, XWSdoGetTemplatesReq req)
		{
			return Call<XWSdoGetTemplatesResp, XWSdoGetTemplatesReq>(mc, req, "/ws/sdogettemplates");
		}

		/// <summary>
		/// Получение данных шаблонов.
		/// </summary>
		public static XWSdoGetTemplateDataResp SdoGetTemplateData(Edi.Models.MeCallCtx mc, XWSdoGetTemplateDataReq req)
		{
			return Call<XWSdoGetTemplateDataResp, XWSdoGetTemplateDataReq>(mc, req, "/ws/sdogettemplatedata");
		}

		/// <summary>
		/// Получение информации о возможности использования в Транзакциях шаблонов, посланных от Госреестра
		/// </summary>
		public static XWSdoCanUseGovRkResp SdoCanUseGovRk(Edi.Models.MeCallCtx mc, XWSdoCanUseGovRkReq req)
		{
			return Call<XWSdoCanUseGovRkResp, XWSdoCanUseGovRkReq>(mc, req, "/ws/sdocanusegovrk");
		}

		/// <summary>
		/// Отправка ссылки на документы
		/// </summary>
		public static XWSdoSendUrlResp SdoSendUrl(Edi.Models.MeCallCtx mc, XWSdoSendUrlReq req)
		{
			return Call<XWSdoSendUrlResp, XWSdoSendUrlReq>(mc, req, "/ws/sdosendurl");
		}

		/// <summary>
		/// Отправка веб-документов
		/// </summary>
		public static XWSdoSendWebDocResp SdoSendWebDoc(Edi.Models.MeCallCtx mc, XWSdoSendWebDocReq req)
		{
			return Call<XWSdoSendWebDocResp, XWSdoSendWebDocReq>(mc, req, "/ws/sdosendwebdoc");
		}

		/// <summary>
		/// Получение веб-документов
		/// </summary>
		public static XWSdoReceiveWebDocResp SdoReceiveWebDoc(Edi.Models.MeCallCtx mc, XWSdoReceiveWebDocReq req)
		{
			return Call<XWSdoReceiveWebDocResp, XWSdoReceiveWebDocReq>(mc, req, "/ws/sdoreceivewebdoc");
		}

		/// <summary>
		/// Публикация глобального шаблона
		/// </summary>
		public static XWSdoPublishGlobalTemplateResp SdoPublishGlobalTemplate(Edi.Models.MeCallCtx mc, XWSdoPublishGlobalTemplateReq req)
		{
			return Call<XWSdoPublishGlobalTemplateResp, XWSdoPublishGlobalTemplateReq>(mc, req, "/ws/sdopublishglobaltemplate");
		}

		/// <summary>
		/// Получение идентификатора БД
		/// </summary>
		public static XWSdoGetDbIdResp SdoGetDbId(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			// GET without a body; apart from the route, only the context's version header, if any,
			// reaches the server.
			return Call<XWSdoGetDbIdResp, object>(mc, null, "/ws/sdogetdbid");
		}

        /// <summary>
		/// Получение идентификатора программы
		/// </summary>
        public static XWSdoGetPrgIdResp SdoGetPrgId(Edi.Models.MeCallCtx mc, XWSdoGetPrgIdReq req)
        {
            return Call<XWSdoGetPrgIdResp, XWSdoGetPrgIdReq>(mc, req, "/ws/sdogetprgid");
        }

		#endregion

		#endregion

		#region API service

		/// <summary>
		/// Проверка ДФС
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase CheckDFS(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			// The three check calls are body-less GETs that return only the common ResponseBase
			// outcome.
			return Call<Edi.Models.Xchg.ResponseBase, object>(mc, null, "/svc/checkdfs");
		}

		/// <summary>
		/// Проверка ДФС реестров
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase CheckDFSRK(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			return Call<Edi.Models.Xchg.ResponseBase, object>(mc, null, "/svc/checkdfsrk");
		}

		/// <summary>
		/// Проверка СЭДО
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase CheckSDO(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			return Call<Edi.Models.Xchg.ResponseBase, object>(mc, null, "/svc/checksdo");
		}

		/// <summary>
		/// Загрузка серийного номера
		/// </summary>
		public static Edi.Models.Xchg.SvcDownloadLicResp DownloadLicense(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.SvcDownloadLicReq req, IMeLic meLic)
		{
			// The request is posted to /svc/downloadlicense and the reply is returned; no local
			// license set is changed by this call.
			return Call<Edi.Models.Xchg.SvcDownloadLicResp, Edi.Models.Xchg.SvcDownloadLicReq>(mc, req, "/svc/downloadlicense");
		}

		/// <summary>
		/// Конфигурация сервера
		/// </summary>
		public static Edi.Models.Xchg.SvcConfigResp GetConfig(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			// GetConfig reads with a GET, while SetConfig below posts the new configuration; both
			// return SvcConfigResp.
			return Call<Edi.Models.Xchg.SvcConfigResp, object>(mc, null, "/svc/getconfig");
		}

		/// <summary>
		/// Конфигурация сервера
		/// </summary>
		public static Edi.Models.Xchg.SvcConfigResp SetConfig(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.SvcConfigReq req)
		{
			return Call<Edi.Models.Xchg.SvcConfigResp, Edi.Models.Xchg.SvcConfigReq>(mc, req, "/svc/setconfig");
		}

		/// <summary>
		/// Сертификаты
		/// </summary>
		public static Edi.Models.Xchg.SvcGetCertsResp GetCert(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.SvcGetCertsReq req)
		{
			// The certificate, update and XSD calls each post their typed request to a /svc route
			// and return the reply unchanged.
			return Call<Edi.Models.Xchg.SvcGetCertsResp, Edi.Models.Xchg.SvcGetCertsReq>(mc, req, "/svc/getcert");
		}

		/// <summary>
		/// Ссылки на обновление системы
		/// </summary>
		public static Edi.Models.Xchg.SvcGetUpdatesResp GetUpdates(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.SvcGetUpdatesReq req)
		{
			return Call<Edi.Models.Xchg.SvcGetUpdatesResp, Edi.Models.Xchg.SvcGetUpdatesReq>(mc, req, "/svc/getupdates");
		}

		/// <summary>
		/// XSD с сервера
		/// </summary>
		public static Edi.Models.Xchg.GetXsdResp GetXsd(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.GetXsdReq req)
		{
			return Call<Edi.Models.Xchg.GetXsdResp, Edi.Models.Xchg.GetXsdReq>(mc, req, "/svc/getxsd");
		}

		#endregion

		#region API news

		/// <summary>
		/// Новости системы
		/// </summary>
		public static Edi.Models.Xchg.NewsGetResp NewsGet(Edi.Models.MeCallCtx mc, Edi.Models.Xchg.NewsGetReq req)
		{
			// News is read with a POST of the request to /news/get.
			return Call<Edi.Models.Xchg.NewsGetResp, Edi.Models.Xchg.NewsGetReq>(mc, req, "/news/get");
		}

		#endregion

		#region API Server side crypto methods

		/// <summary>
		/// Расшифровка подписанных сообщений.
		/// </summary>
		public static STCadesDecryptResp CadesDecrypt(Edi.Models.MeCallCtx mc, STCadesDecryptReq req)
		{
			// Server-side crypto calls go under /st; each forwards its typed request and returns
			// the typed reply without checking it.
			return Call<STCadesDecryptResp, STCadesDecryptReq>(mc, req, "/st/cadesdecrypt");
		}

		/// <summary>
		/// Проверяет соответствие ключа сертификату.
		/// </summary>
		public static STCheckSKMatchCertResp CheckSKMatchCert(Edi.Models.MeCallCtx mc, STCheckSKMatchCertReq req)
		{
			return Call<STCheckSKMatchCertResp, STCheckSKMatchCertReq>(mc, req, "/st/checkskmatchcert");
		}

		/// <summary>
		/// Расшифровка зашифрованных сообщений.
		/// </summary>
		public static STCryptDecryptResp CryptDecrypt(Edi.Models.MeCallCtx mc, STCryptDecryptReq req)
		{
			return Call<STCryptDecryptResp, STCryptDecryptReq>(mc, req, "/st/cryptdecrypt");
		}

		/// <summary>
		/// Зашифрует сообщение.
		/// </summary>
		public static STCryptEncryptResp CryptEncrypt(Edi.Models.MeCallCtx mc, STCryptEncryptReq req)
		{
			return Call<STCryptEncryptResp, STCryptEncryptReq>(mc, req, "/st/cryptencrypt");
		}

		/// <summary>
		/// Зашифрует сообщение для нескольких получателей.
		/// </summary>
		public static STCrypt_MULTI_EncryptStreamResp Crypt_MULTI_EncryptStream(Edi.Models.MeCallCtx mc, STCrypt_MULTI_EncryptStreamReq req)
		{
			return Call<STCrypt_MULTI_EncryptStreamResp, STCrypt_MULTI_EncryptStreamReq>(mc, req, "/st/crypt_multi_encryptstream");
		}

		/// <summary>
		/// Возвращает информацию по ключам токенов.
		/// </summary>
		public static STDongles_EnumTokenKeysResp Dongles_EnumTokenKeys(Edi.Models.MeCallCtx mc, STDongles_EnumTokenKeysReq req)
		{
			return Call<STDongles_EnumTokenKeysResp, STDongles_EnumTokenKeysReq>(mc, req, "/st/dongles_enumtokenkeys");
		}

		/// <summary>
		/// Возвращает информацию по токенам.
		/// </summary>
		public static STDongles_EnumTokensResp Dongles_EnumTokens(Edi.Models.MeCallCtx mc, HttpListenerContext ctx)
		{
			// The only /st call without a request object, so it is sent as a GET.
			return Call<STDongles_EnumTokensResp, object>(mc, null, "/st/dongles_enumtokens");
		}

		/// <summary>
		/// Данные токена.
		/// </summary>
		public static STDongles_GetTokenInfoResp Dongles_GetTokenInfo(Edi.Models.MeCallCtx mc, STDongles_GetTokenInfoReq req)
		{
			return Call<STDongles_GetTokenInfoResp, STDongles_GetTokenInfoReq>(mc, req, "/st/dongles_gettokeninfo");
		}

		/// <summary>
		/// Подписание данных
		/// </summary>
		public static STMakeSignResp MakeSign(Edi.Models.MeCallCtx mc, STMakeSignReq req)
		{
			return Call<STMakeSignResp, STMakeSignReq>(mc, req, "/st/makesign");
		}

		/// <summary>
		/// Расширенное подписание данных
		/// </summary>
		public static STMakeSignExtResp MakeSignExt(Edi.Models.MeCallCtx mc, STMakeSignExtReq req)
		{
			return Call<STMakeSignExtResp, STMakeSignExtReq>(mc, req, "/st/makesignext");
		}

		#endregion

		#region API Crypt Service methods

		/// <summary>
		/// Запрос OCSP-ответа для сертификата
		/// </summary>
		public static CSRequestOCSPResp CTX_RequestOCSP(Edi.Models.MeCallCtx mc, CSRequestOCSPReq req)
		{
			// Crypt service calls use the /cs prefix; as elsewhere, failures surface as exceptions
			// from Call.
			return Call<CSRequestOCSPResp, CSRequestOCSPReq>(mc, req, "/cs/requestocsp");
		}

		/// <summary>
		/// Получение метки времени
		/// </summary>
		public static CSRequestTimestampExtResp CTX_RequestTimestampExt(Edi.Models.MeCallCtx mc, CSRequestTimestampExtReq req)
		{
			return Call<CSRequestTimestampExtResp, CSRequestTimestampExtReq>(mc, req, "/cs/requesttimestampext");
		}

		#endregion
	}
}
