using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Edi.Models;
using Edi.Models.Xchg;
using Edi.Properties;
using LibEdi;

namespace Edi
{
	internal class TemplatesList
	{
		private List<DocTmpl> _AllTemplates;
		private Dictionary<string, List<DocTmpl>> _ActualTmplByCharCode;
		private Dictionary<string, DocTmpl> _TmplByVersion;

		public TemplatesList ()
		{
			_AllTemplates = new List<DocTmpl> ();
			_ActualTmplByCharCode = new Dictionary<string, List<DocTmpl>> ();
			_TmplByVersion = new Dictionary<string, DocTmpl> ();
		}

		/// <summary>
		/// Загрузка полного списка шаблонов и преобразование в структуры для 
		/// быстрого поиска по характеристикам
		/// </summary>
		/// <param name="allTemplates"></param>
		public void Load (List<DocTmpl> allTemplates)
		{
			var actualTmplByCharCode = new Dictionary<string, List<DocTmpl>> (allTemplates.Count);
			var tmplByVersion = new Dictionary<string, DocTmpl> (allTemplates.Count);
			foreach (var tmpl in allTemplates) {
				if (!tmpl.Archived) {
					List<DocTmpl> lst;
					if (!actualTmplByCharCode.TryGetValue (tmpl.CharCode, out lst)) {
						lst = new List<DocTmpl> ();
						actualTmplByCharCode.Add (tmpl.CharCode, lst);
					}
					lst.Add (tmpl);
				}
				if (!string.IsNullOrEmpty (tmpl.Version))
					tmplByVersion[tmpl.Version] = tmpl;
			}
			_AllTemplates = allTemplates;
			// Под переключатель
			_ActualTmplByCharCode = actualTmplByCharCode;
			_TmplByVersion = tmplByVersion;
		}

		/// <summary>
		/// Поиск шаблона по его коду и владельцу (организации)
		/// Если ownerEdrpou не задано, то ищем сначала глобальный, потом локальный. Если есть глобальный - его и возвращаем.
		/// 1 локальный - его
		/// 2 и более локальных - ошибка "Не однозначный код шаблона"
		/// </summary>
		/// <param name="charCode"></param>
		/// <param name="ownerEdrpou"></param>
		/// <returns></returns>
		public GetTmplByCharCodeResp GetTmplByCharCode (string charCode, string ownerEdrpou)
		{
			var ret = new GetTmplByCharCodeResp ();
			List<DocTmpl> lst;
			if (!_ActualTmplByCharCode.TryGetValue (charCode ?? string.Empty, out lst) || lst.Count == 0) {
				ret.Code = Errors.EERR_TEMPLATE_NOT_FOUND;
				ret.Message = string.Format (Msg.ETmplNoFile, ownerEdrpou + " - " + charCode);
				return ret;
			}

			// With no owner, a Global template wins wherever it sits in the list; otherwise
			// exactly one Local is required. For example, two Locals give the not-unique error,
			// while Local, Local, Global returns the Global.
			if (string.IsNullOrEmpty (ownerEdrpou)) {
				int clocal = 0; // Кол-во локальных шаблонов
				foreach (var tmpl in lst) {
					// Если это первый на который наткнулись - запоминаем
					if (ret.Tmpl == null)
						ret.Tmpl = tmpl;
					// Если нашли глобальный , а ранее был локальный
					// Запоминаем глобальный
					else if (ret.Tmpl.Access == TmplGlobalAccess.Owner && tmpl.Access == TmplGlobalAccess.Everyone) {
						ret.Tmpl = tmpl;
						break; // Начиная с первого глобального остальные добавлять не имеет смысла
					}
					if (ret.Tmpl.Access == TmplGlobalAccess.Everyone)
						break;
					if (tmpl.Access == TmplGlobalAccess.Owner)
						clocal++;
				}
				if (ret.Tmpl == null) {
					ret.Code = Errors.EERR_TEMPLATE_NOT_FOUND;
					ret.Message = string.Format (Msg.ETmplNoFile, ownerEdrpou + " - " + charCode);
				}
				else if (ret.Tmpl.Access == TmplGlobalAccess.Owner && clocal > 1) {
					ret.Code = Errors.EERR_TEMPLATE_NOT_UNIQ_CODE;
					ret.Message = Msg.ETmplNotUniqCharCode + ": " + charCode;
				}
			}
			else {
				// With an owner given, the first case-insensitive owner match wins, whatever its
				// access.
				foreach (var tmpl in lst) {
					if (string.Compare (tmpl.OwnerEdrpou, ownerEdrpou, true) == 0) {
						ret.Tmpl = tmpl;
						break;
					}
				}
				if (ret.Tmpl == null) {
					ret.Code = Errors.EERR_TEMPLATE_NOT_FOUND;
					ret.Message = string.Format (Msg.ETmplNoFile, ownerEdrpou + " - " + charCode);
				}
			}

			return ret;
		}

		/// <summary>
		/// Возврат шаблона по его версии (GlobalId)
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public GetTmplByVersionResp GetTmplByVersion (string version)
		{
			var ret = new GetTmplByVersionResp ();
			DocTmpl tmpl;
			// A null version makes the dictionary lookup throw.
			if (!_TmplByVersion.TryGetValue (version, out tmpl)) {
				ret.Code = Errors.EERR_TEMPLATE_NOT_FOUND;
				ret.Message = string.Format (Msg.ETmplNoFile, version);
			}
			else
				ret.Tmpl = tmpl;
			return ret;
		}

		public TmplsResp GetTmpls (TmplsReq req)
		{
			var ret = new TmplsResp ();
			bool ownerCodeSet = !string.IsNullOrEmpty (req.TmplOwnerCode);
			var all = _AllTemplates;
			// Переносим список в структуру сгруппированную по орг-владельцу
			var d = new Dictionary<string, TmplsRespOrg> ();
			foreach (var docTmpl in all) {
				// With an owner set, that owner's templates plus every Global one are returned.
				// The owner compare here is case-sensitive, unlike GetTmplByCharCode.
				if (!ownerCodeSet || string.Compare (req.TmplOwnerCode, docTmpl.OwnerEdrpou) == 0 || docTmpl.Access == TmplGlobalAccess.Everyone)
					if (!docTmpl.Archived || req.IncludeArchived) {
						TmplsRespOrg tmplsRespOrg;
						if (!d.TryGetValue (docTmpl.OwnerEdrpou, out tmplsRespOrg)) {
							tmplsRespOrg = new TmplsRespOrg ();
							tmplsRespOrg.Code = docTmpl.OwnerEdrpou;
							tmplsRespOrg.Name = docTmpl.OwnerName;
							tmplsRespOrg.Templates = new List<TmplsRespTmpl> ();
							d.Add (docTmpl.OwnerEdrpou, tmplsRespOrg);
						}
						var tmplsRespTmpl = new TmplsRespTmpl () {
							Code = docTmpl.CharCode,
							Name = docTmpl.Name,
							SDocType = docTmpl.DocType,
							Version = docTmpl.Version,
							Access = docTmpl.Access,
							ModDate = docTmpl.ModDate.ToString(@"dd\.MM\.yyyy", CultureInfo.InvariantCulture),
							Archived = docTmpl.Archived ? 1 : 0
						};
						tmplsRespOrg.Templates.Add (tmplsRespTmpl);
					}
			}
			// Заполнение результата
			if (d.Count > 0) {
				ret.Orgs = new List<TmplsRespOrg> ();
				foreach (var r in d) {
					ret.Orgs.Add (r.Value);
				}
			}
			return ret;
		}
	}
}
