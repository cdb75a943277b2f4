/*
 * Keeps an in-memory list of document templates and a cache of their bodies, and refreshes both
 * from remote services on a one-shot timer that re-arms itself. Start builds the shared static
 * state and fires the first load after 100 ms. Every load, timed or forced, runs under one lock:
 * it first syncs government template files into the template directory, then fetches an XML list
 * that must pass Crypto.ParseBlock and reloads TemplatesList from it. Lookups by code or version
 * read that list, while GetTempalte downloads template bodies on demand and keeps them in
 * TmplDataCache by version. Two nested adapters expose these static methods through the resolver
 * interfaces.
 */
using Edi.Models;
using Edi.Models.Xchg;
using Edi.Properties;
using LibEdi;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace Edi
{
	/// <summary>
	/// Провайдер шаблонов для RTF-документов
	/// Получение списка РТФ-шаблонов с ЦСК
	/// </summary>
	internal static class MeRtfTmplServer
	{
		/// <summary>
		/// Периодичность обновления списка с сервера
		/// </summary>
		private static System.Threading.Timer _SyncTimer;

		/// <summary>
		/// TTL - период обновления списка ртф-шаблонов (мин)
		/// </summary>
		private static int _SyncPeriod;

		/// <summary>
		/// Версия списка с которой были полуены рту шаблоны
		/// </summary>
		private static long _TemplatesListVersion;

		/// <summary>
		/// 0 - Работать в промежуточном периоде 
		/// 1 - Работать с обычным периодом
		/// </summary>
		private static bool _TempPeriod;

		/// <summary>
		/// Список ртф-шабонов
		/// </summary>
		private static TmplResolver _TmplResolver;

		/// <summary>
		/// Searchable list that each successful list download reloads; every lookup method here
		/// delegates to it.
		/// </summary>
		private static TemplatesList _AllTemplates;

		/// <summary>
		/// Template bodies keyed by template version, filled by GetTempalte and read back through
		/// the body resolver.
		/// </summary>
		private static TmplDataCache _TmplCache;

		/// <summary>
		/// A single instance is handed to every TmplResp built here, so the response can pull its
		/// body from the cache later.
		/// </summary>
		private static TmplRespDataResolver _TmplRespDataResolver;

		/// <summary>
		/// Serializes list loads, so a forced load and a timer tick never run the two download
		/// steps at the same time.
		/// </summary>
		private static object _ProcLock = new object();

		/// <summary>
		/// Shape of one entry in the JSON hash list of government template files: a file name
		/// relative to the template directory and its expected SHA-1 hex digest.
		/// </summary>
		private class GovFileItem
		{
			[JsonProperty (PropertyName = "filename")]
			public string FileName { get; set; }

			[JsonProperty (PropertyName = "hash")]
			public string Hash { get; set; }
		}

		/// <summary>
		/// Инициализация провайдера
		/// </summary>
		/// <returns></returns>
		public static void Start ()
		{
			const string logref = "MeRtfTmplServer.Start";
			// The list version starts at 0 and is sent with the first request; the 10-minute
			// period holds until a downloaded list supplies its own TTL.
			_TemplatesListVersion = 0;
			_SyncPeriod = 10;
			_AllTemplates = new TemplatesList ();
			// A configured value wins; without one the flag starts true and may later be set from
			// the downloaded list.
			_TempPeriod = Cfg.Server.RtfTempPeriod ?? true;
			// Начитка списка РТФ-ФД 
			_TmplResolver = new TmplResolver ();
			_TmplCache = new TmplDataCache ();
			_TmplRespDataResolver = new TmplRespDataResolver ();
			// Инициализация Таймера
			_SyncTimer = new System.Threading.Timer (OnTimer, null, 100, Timeout.Infinite);
			EdiLogger.LogTrace (logref, Messages.MsgUpdateInterval + _SyncPeriod.ToString ());
		}

		/// <summary>
		/// Остановка провайдера
		/// </summary>
		public static void Stop ()
		{
			const string logref = "MeRtfTmplServer.Stop";
			// Disposing the timer stops further scheduled loads; the cache is then closed, and
			// closing its streams deletes its temporary files.
			if (_SyncTimer != null) {
				_SyncTimer.Dispose ();
				_SyncTimer = null;
			}
			_TmplCache.Close ();
			EdiLogger.LogTrace (logref, string.Empty);
		}

		/// <summary>
		/// Получение списка шаблонов сгруппированного по организациям-владельцам
		/// </summary>
		/// <param name="mc"></param>
		/// <param name="req"></param>
		/// <returns></returns>
		public static TmplsResp GetTmpls (MeCallCtx mc, TmplsReq req)
		{
			return _AllTemplates.GetTmpls (req);
		}

		public static ITmplResolver GetTmplResolver ()
		{
			return _TmplResolver;
		}

		/// <summary>
		/// Возврат шаблона по коду и владельцу шаблона (обычному или глобальному)
		/// </summary>
		/// <param name="charCode"></param>
		/// <param name="ownerEdrpou"></param>
		/// <returns></returns>
		public static GetTmplByCharCodeResp GetTmplByCharCode (string charCode, string ownerEdrpou)
		{
			return _AllTemplates.GetTmplByCharCode (charCode, ownerEdrpou);
		}

		/// <summary>
		/// Возврат шаблона по его версии
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public static GetTmplByVersionResp GetTmplByVersion (string version)
		{
			return _AllTemplates.GetTmplByVersion (version);
		}

		public static string GetPackedBody (TmplResp tmplResp)
		{
			return _TmplCache.GetPacked (tmplResp.TmplVersion);
		}

		public static byte [] GetUnpackedBody (TmplResp tmplResp)
		{
			return _TmplCache.GetUnpacked (tmplResp.TmplVersion);
		}

		public static TmplResp GetTempalte (DocTmpl docTmpl)
		{
			const string logref = "MeRtfTmplServer.GetTempalteBody";

			// The response is filled from the list metadata first, so a version already in the
			// cache returns at once without any download.
			TmplResp ret = new TmplResp (_TmplRespDataResolver);
			byte [] body = null;

			ret.TmplCode = docTmpl.CharCode;
			ret.Name = docTmpl.Name;
			ret.SDocType = docTmpl.DocType;
			ret.TmplOwnerCode = docTmpl.OwnerEdrpou;
			ret.TmplOwnerName = docTmpl.OwnerName;
			ret.TmplVersion = docTmpl.Version;
			ret.Access = docTmpl.Access;
			ret.ModDate = docTmpl.ModDate;
			ret.Archived = docTmpl.Archived;

			if (_TmplCache.ContainsKey (docTmpl.Version))
				return ret;

			try {
				// Downloads the raw body for this version; any failure is logged and treated like
				// a missing body.
				using (var svc = new SDOSvcManager ()) {
					WAFLogger.InvokeWithLog (Cfg.ExternalApi.LogCalls, $"{svc.GbTmplUrl}?GetTemplateData",
									() => {
										svc.GetTemplateData (docTmpl.Version, out body);
									});
				}
			}
			catch (Exception ex) {
				EdiLogger.LogException (logref, ex);
				body = null;
			}

			if (body == null) {
				ret.Code = Errors.EERR_TEMPLATE_NOT_FOUND;
				ret.Message = string.Format (Msg.ETmplNoFile, docTmpl.Version);
				return ret;
			}

			// The downloaded block is unwrapped as a PtnMessage; a template part wins over a
			// document package, and if neither is present the version counts as not found.
			PtnMessage ptnM = new PtnMessage ();
			ptnM.FromBlock (body);

			if (ptnM.Template != null) {
				body = ptnM.Template;
				var h = ptnM.TemplateHeader;
			}
			else if (ptnM.DocPackage != null) {
				body = ptnM.DocPackage;
				var h = ptnM.DocPackageHeader;
			}
			else
				body = null;

			if (body == null) {
				ret.Code = Errors.EERR_TEMPLATE_NOT_FOUND;
				ret.Message = string.Format (Msg.ETmplNoFile, docTmpl.Version);
				return ret;
			}

			// Stored under the version key, so later GetTempalte calls and both body getters find
			// it.
			_TmplCache.Set (docTmpl.Version, body);

			return ret;
		}

		/// <summary>
		/// Принудительная загрузка списка шаблонов
		/// </summary>
		public static void ForceLoadTemplates ()
		{
			// Runs the same locked load as the timer, so Start must have created the timer first.
			LoadTemplatesFromSrv ();
		}

		/// <summary>
		/// Начитать список с сервера
		/// TTL - период обновления списка ртф-шаблонов (мин)
		/// </summary>
		private static void LoadTemplatesFromSrv ()
		{
			const string logref = "MeRtfTmplServer.LoadTemplatesFromSrv";

			lock (_ProcLock) {
				// Disarms the timer during the load so a tick cannot queue behind the lock; each
				// step has its own catch, so a failure in the government sync still lets the
				// template list load.
				_SyncTimer.Change (Timeout.Infinite, Timeout.Infinite);
				EdiLogger.LogTrace (logref, "Begin");
				try {
					EdiLogger.LogTrace (logref, "Load gov templates");
					LoadGovTemplatesFromSrv ();
				}
				catch (Exception e1) {
					EdiLogger.LogTrace (logref, e1.ToString ());
				}
				try {
					EdiLogger.LogTrace (logref, "Load ptn templates");
					LoadPtnTemplatesFromSrv ();
				}
				catch (Exception e) {
					EdiLogger.LogException (logref, e);
				}
				// Re-arms a single tick after the current period in minutes, e.g. 10 gives
				// 10*60*1000 = 600000 ms; a TTL taken from a new list takes effect here.
				_SyncTimer.Change (_SyncPeriod * 60 * 1000, Timeout.Infinite);
				EdiLogger.LogTrace (logref, "End");
			}
		}

		private static void LoadPtnTemplatesFromSrv ()
		{
			const string logref = "MeRtfTmplServer.LoadPtnTemplatesFromSrv";
			try {
				byte [] xmlData = null;
				try {
					using (var svc = new SDOSvcManager ()) {
						WAFLogger.InvokeWithLog (Cfg.ExternalApi.LogCalls, $"{svc.GbTmplUrl}?GetTemplates",
										() => {
											// Sends the version of the list held now, which is 0
											// before the first successful load.
											svc.GetTemplates (_TemplatesListVersion, out xmlData);
										});
					}
				}
				catch (Exception ex) {
					EdiLogger.LogError (string.Format (Msg.ETmplSyncError, ex.Message));
					return;
				}

				if (xmlData == null) {
					EdiLogger.LogTrace (logref, "No data");
					return;
				}

				// The reply must pass Crypto.ParseBlock; its Text is the XML that gets parsed.
				var wsRes = Crypto.ParseBlock (xmlData, null, false);
				if (wsRes.Code != Errors.EDI_ERR_SUCCESS) {
					EdiLogger.LogError (logref, string.Format (Msg.ECryptCheckSign, wsRes.Message));
					return;
				}

				long ver;
				List<DocTmpl> templates;
				// The out values start from the current state, so a list without LIST attributes
				// keeps the version, TTL and period.
				ParseTemplatesXml (wsRes.Text, out ver, out int ttl, out int tempperiod, out templates);
				// An empty result leaves the previous list, version and period untouched; only a
				// non-empty one replaces them.
				if (templates.Count > 0) {
					_TemplatesListVersion = ver;
					_SyncPeriod = ttl;
					// ?? binds looser than ==, so a configured value wins; otherwise a tempperiod
					// of 0 means true.
					_TempPeriod = Cfg.Server.RtfTempPeriod ?? tempperiod == 0;
					_AllTemplates.Load (templates);
				}
			}
			finally {
				EdiLogger.LogTrace (logref, "Ptn templates loaded, sync period: " + _SyncPeriod.ToString ());
				GC.Collect ();
				GC.WaitForPendingFinalizers ();
				GC.Collect ();
			}
		}

		private static void LoadGovTemplatesFromSrv ()
		{
			const string logref = "MeRtfTmplServer.LoadGovTemplatesFromSrv";

			try {
				// The base URL gets a trailing slash unless it already ends in either kind of
				// slash, so file names can be appended directly.
				var url = Cfg.ExternalApi.GovTmpl;
				string data = null;
				if (!url.EndsWith ("/") && !url.EndsWith ("\\")) {
					url += "/";
				}
				if (!Directory.Exists (Cfg.TmplDir)) {
					Directory.CreateDirectory (Cfg.TmplDir);
				}

				GovFileItem [] govFiles;
				bool changesFound = false;

				using (var sc = new ServiceWebClient ()) {
					WAFLogger.InvokeWithLog (Cfg.ExternalApi.LogCalls, url,
									() => {
										data = sc.DownloadString (url + "hash_sum_tmpl.txt");
									});
					// The index file is a JSON array of GovFileItem; a null result ends the sync
					// with no changes.
					govFiles = JsonConvert.DeserializeObject<GovFileItem [ ]> (data);
					if (govFiles == null)
						return;

					using (SHA1 sha1 = SHA1.Create ()) {
						foreach (var item in govFiles) {
							var hashStr = "";
							var fileName = System.IO.Path.Combine (Cfg.TmplDir, item.FileName);
							// Rejects entries whose name would resolve outside the template
							// directory, such as one with .. segments, and goes on with the rest.
							if (!IsInsideDir (Cfg.TmplDir, fileName)) {
								EdiLogger.LogError (logref, "Invalid file name: " + item.FileName);
								continue;
							}
							if (File.Exists (fileName)) {
								byte [] hash;
								using (FileStream fs = new FileStream (fileName, FileMode.Open, FileAccess.Read)) {
									hash = sha1.ComputeHash (fs);
								}
								hashStr = "";
								// Each of the 20 digest bytes becomes two lowercase hex digits, 40
								// characters in all, compared with the listed hash ignoring case;
								// a match means the local file is current and is skipped.
								Array.ForEach (hash, (b) => hashStr += b.ToString ("x2"));
								if (string.Compare (hashStr, item.Hash, true) == 0)
									continue;
							}
							// Загружаем файл с сайта
							byte [] data_content = null;
							WAFLogger.InvokeWithLog (Cfg.ExternalApi.LogCalls, url,
									() => {
										data_content = sc.DownloadData (url + item.FileName);
									});
							// Missing or changed files are overwritten with the downloaded bytes,
							// and any such write makes GovMakeDoc.Init run after the loop.
							File.WriteAllBytes (fileName, data_content);
							changesFound = true;
							EdiLogger.LogTrace (logref, Messages.MsgFileLoaded + item.FileName);
						}
					}
				}

				if (changesFound) {
					GovMakeDoc.Init ();
				}

				if (PtnImpl.GovCharCodeLst == null)
					PtnImpl.GovCharCodeLst = new List<string> ();
				// Every .xfld file in the directory, new or old, registers its name without
				// extension as a code, e.g. ABC.xfld adds ABC, and a code already present is not
				// added again.
				foreach (var file in Directory.GetFiles (Cfg.TmplDir, "*.xfld")) {
					var charCode = Path.GetFileNameWithoutExtension (file);
					if (!PtnImpl.GovCharCodeLst.Contains (charCode))
						PtnImpl.GovCharCodeLst.Add (charCode);
				}
			}
			catch (Exception exp) {
				EdiLogger.LogException (logref, exp);
				// Ошибки не пробрасываем наверх, чтобы отработал код загрузки из ЦСК
			}
			finally {
				GC.Collect ();
				GC.WaitForPendingFinalizers ();
				GC.Collect ();
			}
		}

		private static bool IsInsideDir (string baseDir, string path)
		{
			// Both sides are made absolute; an empty base means the current directory, and a
			// trailing separator is added so a sibling such as tmpl2 does not match tmpl.
			var baseFull = string.IsNullOrEmpty (baseDir) ? Directory.GetCurrentDirectory () : Path.GetFullPath (baseDir);
			if (!baseFull.EndsWith (Path.DirectorySeparatorChar.ToString ()))
				baseFull += Path.DirectorySeparatorChar;
			var full = Path.GetFullPath (path);
			// The prefix test ignores case and the length test rejects the base directory itself;
			// e.g. base C:\t with path C:\t\..\x.txt resolves to C:\x.txt, which fails.
			return full.StartsWith (baseFull, StringComparison.OrdinalIgnoreCase) && full.Length > baseFull.Length;
		}

		private static void OnTimer (object state)
		{
			const string logref = "MeRtfTmplServer.OnTimer";
			try {
				// Timer callback; errors are logged here so they do not escape the callback.
				LoadTemplatesFromSrv ();
			}
			catch (Exception e) {
				EdiLogger.LogException (logref, e);
			}
		}

		private static void ParseTemplatesXml (byte [] xml,
						 out long listver,
						 out int ttl,
						 out int tempperiod,
						 out List<DocTmpl> templates)
		{
			templates = new List<DocTmpl> ();
			listver = _TemplatesListVersion;
			ttl = _SyncPeriod;
			tempperiod = _TempPeriod ? 0 : 1;

			using (MemoryStream ms = new MemoryStream (xml)) {
				string ownerEdrpou = string.Empty;
				string ownerName = string.Empty;
				XmlReaderSettings xset = new XmlReaderSettings ();
				xset.IgnoreWhitespace = true;
				using (var reader = XmlReader.Create (ms, xset)) {
					while (reader.Read ()) {
						if (reader.IsStartElement ()) {
							switch (reader.Name) {
							// LIST attributes are read by position, not by name: version, then TTL
							// in minutes, then the period flag.
							case "LIST":
								if (reader.HasAttributes) {
									reader.MoveToFirstAttribute ();
									listver = reader.ReadContentAsLong ();
									reader.MoveToNextAttribute ();
									ttl = reader.ReadContentAsInt ();
									reader.MoveToNextAttribute ();
									tempperiod = reader.ReadContentAsInt ();
								}
								break;
							// ORG sets the owner for the GLOBAL_ID elements that follow it; an ORG
							// without attributes clears the owner, so later templates do not
							// inherit the previous one.
							case "ORG":
								if (reader.HasAttributes) {
									reader.MoveToFirstAttribute ();
									ownerEdrpou = reader.ReadContentAsString ();
									reader.MoveToNextAttribute ();
									ownerName = reader.ReadContentAsString ();
								}
								else {
									ownerEdrpou = string.Empty;
									ownerName = string.Empty;
								}
								break;
							case "GLOBAL_ID":
								if (reader.HasAttributes) {
									var doctmpl = new DocTmpl ();

									// The first attribute of GLOBAL_ID is the template version;
									// MoveToElement returns to the element because ReadSubtree
									// must start on an element node.
									reader.MoveToFirstAttribute ();
									doctmpl.Version = reader.ReadContentAsString ();
									doctmpl.OwnerEdrpou = ownerEdrpou;
									doctmpl.OwnerName = ownerName;
									reader.MoveToElement ();

									using (var sr = reader.ReadSubtree ()) {
										sr.ReadStartElement ("GLOBAL_ID");
										// Each ReadElementContentAs call consumes a child and
										// moves to the next node, so the loop ends at the closing
										// GLOBAL_ID tag; unknown children are read and dropped.
										while (sr.NodeType == XmlNodeType.Element) {
											switch (sr.Name) {
											case "GB_NAME":
												doctmpl.Name = sr.ReadElementContentAsString ();
												break;
											case "CHARCODE":
												doctmpl.CharCode = sr.ReadElementContentAsString ();
												break;
											case "GB_ACCESS":
												doctmpl.Access = (TmplGlobalAccess)sr.ReadElementContentAsInt ();
												break;
											case "GB_DOCTYPE":
												doctmpl.DocType = sr.ReadElementContentAsInt ();
												break;
											case "MD_DATE":
												DateTime dt;
												// Dates are month.day.year; a date that does not
												// parse leaves DateTime.MinValue.
												DateTime.TryParseExact (sr.ReadElementContentAsString (), "MM.dd.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
												doctmpl.ModDate = dt;
												break;
											case "ARCH_VER":
												doctmpl.Archived = sr.ReadElementContentAsInt () != 0;
												break;
											default:
												sr.ReadElementContentAsString (); // Неизвестный элемент
												break;
											}
										}
									}
									templates.Add (doctmpl);
								}
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Провайдер шаблонов для рту-файлов (формы ПТН)
		/// </summary>
		private class TmplResolver : ITmplResolver
		{
			/// <summary>
			/// Reads the shared flag on every call, so a list reload is visible at once.
			/// </summary>
			public bool TempPeriod {
				get { return _TempPeriod; }
			}

			public TmplResp GetTempalte (DocTmpl docTmpl)
			{
				return MeRtfTmplServer.GetTempalte (docTmpl);
			}

			public GetTmplByCharCodeResp GetTmplByCharCode (string charCode, string ownerEdrpou)
			{
				return MeRtfTmplServer.GetTmplByCharCode (charCode, ownerEdrpou);
			}

			public GetTmplByVersionResp GetTmplByVersion (string version)
			{
				return MeRtfTmplServer.GetTmplByVersion (version);
			}
		}

		/// <summary>
		/// Passed into every TmplResp, so the response fetches its body from the cache by
		/// TmplVersion.
		/// </summary>
		private class TmplRespDataResolver : ITmplRespDataResolver
		{
			public string GetPackedBody (TmplResp tmplResp)
			{
				return MeRtfTmplServer.GetPackedBody (tmplResp);
			}

			public byte [ ] GetUnpackedBody (TmplResp tmplResp)
			{
				return MeRtfTmplServer.GetUnpackedBody (tmplResp);
			}
		}
	}
}
