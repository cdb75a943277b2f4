/*
 * Turns a signed XML transport waybill with form code T0100102 into a filled visual document for
 * printing, and also pulls a fixed set of header values for sending. Import looks up the form
 * template and loads the XML, then calls Preload. Preload walks the nested SIGN_ENVELOPE wrappers
 * from the innermost out and flattens DECLARBODY children, ACT elements and DECLAREXT extensions
 * into InValue records. CreateDocument then routes each record through the four field maps, either
 * to the main document or to tables TAB1–TAB3, converting the text by the FdDesc subclass.
 * GetSendData reads DECLARBODY elements directly, and aborts only when one of its first three
 * required values is missing.
 */
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Report;
using Edi.Models.Xchg;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using static Edi.Models.GovMakeDoc;
using Errors = Edi.Models.Errors;

namespace LibEdi.Service.Models.ETtn
{
	/// <summary>
	/// Імпорт ТТН з XML в часткове VD для подальшого друку
	/// </summary>
	internal static class ETtnImport
	{
		/// <summary>
		/// Конвертація документу
		/// </summary>
		/// <param name="body">Тіло медок-документу</param>
		/// <param name="objectId">Код обєкту</param>
		/// <param name="vDoc">Результуючий VD</param>
		/// <returns>Статус виконання</returns>
		public static ResponseBase Import(byte[] body, string objectId, out VisualDocument vDoc)
		{
			var ret = new ResponseBase();
			var doc = new XmlDocument();
			// vDoc stays null on every error return, so callers must check Code before using it;
			// malformed XML makes Load throw instead of returning a code.
			vDoc = null;
			//Завантажуємо формт
			if (!Forms.TryGetValue("T0100102", out var ttnform))
			{
				ret.Code = Errors.ETmplNoFile;
				ret.Message = string.Format(Msg.ETmplNoFile, "T0100102");
				return ret;
			}
			//Загружаємо XML
			using (var ms = new MemoryStream(body))
				doc.Load(ms);
			// Preload's response replaces the one built above, so a successful import returns
			// Preload's response object.
			ret = Preload(doc, out var inV, out var topStat, out var hasSign);
			if (ret.Code != 0)
				return ret;
			// The template is checked only after the XML parses, so format and document-code
			// errors are reported before a missing template.
			if (string.IsNullOrEmpty(ttnform.Template))
			{
				ret.Code = Errors.EException;
				ret.Message = Msg.MsgFormNotFound + "T0100102!";
				return ret;
			}
			// objectId may be null, as on the print path; it is written only if the template has
			// an OBJECTID property.
			vDoc = CreateDocument(objectId, inV, ttnform.Template);
			return ret;
		}

		/// <summary>
		/// Зчитування вхідної інформації
		/// </summary>
		/// <param name="doc">Завантажений документ</param>
		/// <param name="topStatus">Статус документу</param>
		/// <param name="hasSign">Чи наявний підпис</param>
		private static ResponseBase Preload(XmlDocument doc, out List<InValue> ret, out string topStatus, out bool hasSign)
		{
			var r = new ResponseBase();
			var nodes = new List<XmlNode>();
			ret = new List<InValue>();
			topStatus = null;
			hasSign = false;

			//Збираємо всі обгортки
			for (var node = doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE"); node != null; node = node.SelectSingleNode("SIGN_ENVELOPE"))
			{
				// Status and signature flag come from the outermost envelope that has a STATE
				// attribute; if the outermost lacks STATE, topStatus is still null and the next
				// envelope sets both values again.
				if (topStatus == null)
				{
					topStatus = node.Attributes?.GetNamedItem("STATE")?.Value;
					// The signature counts as present only when the element right after the
					// envelope is named SIGNATURE.
					hasSign = node.NextSibling?.Name == "SIGNATURE";
				}
				// nodes ends up outermost first, each entry nested inside the previous one.
				nodes.Add(node);
			}
			// A document without /DECLAR/SIGN_ENVELOPE is rejected as an unknown format.
			if (!nodes.Any())
			{
				r.Code = Errors.ENoXmlDoc;
				r.Message = Msg.MsgUnknownTtnFormat;
				return r;
			}

			// The header comes from the innermost envelope that has DECLARHEAD. The row counters
			// are shared across envelopes, so acts and extensions from several envelopes append
			// rows instead of restarting at 1.
			XmlNode head = null;
			int actRowNum = 1;
			int extRowNum = 1;

			// The loop runs innermost first, so inner values are added to the list first. When an
			// outer envelope repeats a main field, CreateDocument applies it later and it
			// overwrites the inner value.
			for (var i = nodes.Count - 1; i >= 0; i--)
			{
				var node = nodes[i];
				if (head == null)
					head = node.SelectSingleNode("DECLARHEAD"); //Заголовок

				var body = node.SelectSingleNode("DECLARBODY");
				if (body != null && body.ChildNodes != null)
				{
					//Дочерние именованые узлы - основная инфа
					foreach (XmlNode dech in body.ChildNodes)
					{
						// Text, whitespace and comment nodes are skipped.
						if (dech.NodeType != XmlNodeType.Element)
							continue;
						if (dech.Name == "ACT")
						{
							//Атрибуты акту ///////////////////////
							foreach (var aName in new[] { "DATE", "TYPE", "NUMBER", "ID" })
							{
								var an = dech.Attributes?.GetNamedItem(aName)?.Value;
								if (string.IsNullOrEmpty(an))
									continue;
								// Each ACT gives up to four attribute records plus one text
								// record, all sharing one row number; empty attributes produce no
								// record.
								ret.Add(new InValue() { Field = $"ACT_{aName}", Value = an, RowNum = actRowNum });
							}
							// The post-increment gives the first ACT row 1. ACT_TEXT is added even
							// when the act has no text, so every act creates a TAB3 row.
							ret.Add(new InValue() { Field = "ACT_TEXT", Value = dech.FirstChild?.Value, RowNum = actRowNum++ });
						}
						else if (dech.Name == "DECLARBODY_ORIGINATOR_SECURITY" && dech.ChildNodes != null)
						{
							// Children of this security block are flattened exactly like top-level
							// DECLARBODY fields, keyed by their own element names.
							foreach (XmlNode item in dech.ChildNodes)
							{
								if (item.NodeType != XmlNodeType.Element)
									continue;
								var value = item.FirstChild?.Value;
								// The lookup is by qualified name, so nil is recognised only when
								// the prefix is literally xsi.
								var isnull = item.Attributes.GetNamedItem("xsi:nil")?.Value;
								var rownum = item.Attributes.GetNamedItem("ROWNUM")?.Value;
								// A missing ROWNUM becomes 0; a non-numeric ROWNUM makes int.Parse
								// throw.
								ret.Add(new InValue() { Field = item.Name, Value = value, Null = isnull == "true", RowNum = string.IsNullOrEmpty(rownum) ? 0 : int.Parse(rownum) });
							}
						}
						else
						{
							var value = dech.FirstChild?.Value;
							var isnull = dech.Attributes.GetNamedItem("xsi:nil")?.Value;
							var rownum = dech.Attributes.GetNamedItem("ROWNUM")?.Value;
							// Plain fields such as HNUM, and table cells such as T1RXXXXG81S with
							// ROWNUM="2", are stored under their element name with that row
							// number.
							ret.Add(new InValue() { Field = dech.Name, Value = value, Null = isnull == "true", RowNum = string.IsNullOrEmpty(rownum) ? 0 : int.Parse(rownum) });
						}
					}
				}
				//Доп данные
				var extl = node.SelectNodes("DECLAREXT/EXTENSION");
				if (extl != null)
				{
					foreach (XmlNode extn in extl)
					{
						foreach (var aName in new[] { "STAKE", "TYPE", "VISIBLE", "CARGO_ROWNUM" })
						{
							var an = extn.Attributes?.GetNamedItem(aName)?.Value;
							if (string.IsNullOrEmpty(an))
								continue;
							// EXTENSION_VISIBLE records are produced, but no map holds that key,
							// so CreateDocument drops them.
							ret.Add(new InValue() { Field = $"EXTENSION_{aName}", Value = an, RowNum = extRowNum });
						}
						// As with acts, each extension gets a text record and then advances the
						// shared extension row counter.
						ret.Add(new InValue() { Field = "EXTENSION_TEXT", Value = extn.FirstChild?.Value, RowNum = extRowNum++ });
					}
				}
			}

			// Example: C_DOC "T01", C_DOC_SUB "1" padded to "001", C_DOC_VER "2" padded to "02"
			// gives "T0100102". Without a header the code is "00000" and fails the check below.
			var docCode = (head?.SelectSingleNode("C_DOC")?.FirstChild?.Value ?? string.Empty) + (head?.SelectSingleNode("C_DOC_SUB")?.FirstChild?.Value ?? string.Empty).PadLeft(3, '0') + (head?.SelectSingleNode("C_DOC_VER")?.FirstChild?.Value ?? string.Empty).PadLeft(2, '0');
			// The comparison ignores case.
			if (string.Compare(docCode, "T0100102", true) != 0)
			{
				r.Code = Errors.EException;
				r.Message = Msg.MsgUnknownTtnCode + docCode;
				return r;
			}

			return r;
		}

		/// <summary>
		/// Заповнення документів
		/// </summary>
		/// <param name="objectId">Код обєкту</param>
		/// <param name="inVals">Вхідні значення</param>
		/// <param name="visualDocSchema">Текст схеми візуального документу</param>
		private static VisualDocument CreateDocument(string objectId, List<InValue> inVals, string visualDocSchema)
		{
			// Each call builds a fresh document from the stored template string, so results never
			// share state.
			var doc = VisualDocument.FromBinaryStrig(visualDocSchema);
			doc.Script.isScriptAllow = false;
			var tab1 = doc.GetTable("TAB1");
			var tab2 = doc.GetTable("TAB2");
			var tab3 = doc.GetTable("TAB3");

			var objectKeyField = doc.GetPropertyInfo("OBJECTID");
			if (objectKeyField != null)
				doc.SetValue(objectKeyField, objectId);
			//Видаляємо строки динамічних таблиць
			tab1.Clear();
			tab2.Clear();
			tab3.Clear();
			foreach (var value in inVals)
			{
				FdDesc fdDesc;
				IDocumentRow row;
				PropertyInfo prop;
				// The main map is checked first, then tables 1 to 3; a field found in none of them
				// is skipped.
				if (_MainFields.TryGetValue(value.Field, out fdDesc))
				{
					row = doc;
					prop = doc.GetPropertyInfoByName(fdDesc.PropName);
				}
				else if (_Tab1Fields.TryGetValue(value.Field, out fdDesc))
				{
					// A row number larger than the total record count is skipped, which caps table
					// growth. For example, ROWNUM 1000 among 50 records is dropped.
					if (value.RowNum > inVals.Count)
						continue;
					// Rows are appended until the table reaches RowNum. For example, RowNum 3 on
					// an empty table creates three rows and fills index 2.
					while (tab1.GetRowCount() < value.RowNum)
						tab1.NewRow();
					row = tab1.GetRow(value.RowNum - 1);
					prop = tab1.GetPropertyByName(fdDesc.PropName);
				}
				else if (_Tab2Fields.TryGetValue(value.Field, out fdDesc))
				{
					if (value.RowNum > inVals.Count)
						continue;
					while (tab2.GetRowCount() < value.RowNum)
						tab2.NewRow();
					row = tab2.GetRow(value.RowNum - 1);
					prop = tab2.GetPropertyByName(fdDesc.PropName);
				}
				else if (_Tab3Fields.TryGetValue(value.Field, out fdDesc))
				{
					if (value.RowNum > inVals.Count)
						continue;
					while (tab3.GetRowCount() < value.RowNum)
						tab3.NewRow();
					row = tab3.GetRow(value.RowNum - 1);
					prop = tab3.GetPropertyByName(fdDesc.PropName);
				}
				else
					continue;
				// When the template lacks the property, the value is silently dropped.
				if (prop != null)
				{
					// xsi:nil writes null without calling the converter. Otherwise the converter
					// may throw on a bad number or date, which aborts the whole document.
					if (value.Null)
						row.SetValue(prop, null);
					else
						row.SetValue(prop, fdDesc.ConvertValue(value.Value));
				}
			}
			return doc;
		}

		/// <summary>
		/// Отримання данних реєстратора ТТН для GetSendData
		/// </summary>
		/// <param name="body">Данні документу</param>
		public static ETtnImportResp GetSendData(byte[] body)
		{
			var r = new ETtnImportResp();
			var doc = new XmlDocument();
			//Загружаємо XML
			using (var ms = new MemoryStream(body))
				doc.Load(ms);
			// This takes the first DECLARBODY in document order anywhere in the XML, without
			// walking the envelopes as Preload does.
			var supRoot = doc.SelectSingleNode("//DECLARBODY");
			if (supRoot == null)
			{
				r.Code = Errors.ENoXmlElementName;
				r.Message = string.Format(Msg.ENoXmlElementName, "DECLARBODY");
				return r;
			}
			r.SendData = new ETtnDocSendData();
			// Only HTIN, R02G11S and R04G1S are required. A missing one returns GetValue's new
			// response, which carries the error but no SendData.
			var vr = GetValue(supRoot, "HTIN", out var val);
			if (vr.Code != 0)
				return vr;
			r.SendData.FIRM_EDRPOU = val;

			vr = GetValue(supRoot, "R02G11S", out val);
			if (vr.Code != 0)
				return vr;
			r.SendData.N14 = val;

			vr = GetValue(supRoot, "R04G1S", out val);
			if (vr.Code != 0)
				return vr;
			r.SendData.EDR_POK = val;

			// From here on the error response is ignored; a missing element simply leaves the
			// target null or unset.
			GetValue(supRoot, "R013G1", out val);
			// A comma is replaced by a dot, so "12,5" parses as 12.5; text that cannot be parsed
			// leaves N25 unset.
			if (!string.IsNullOrEmpty(val) && decimal.TryParse(val.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var dval))
				r.SendData.N25 = dval;

			GetValue(supRoot, "R01G2S", out val);
			r.SendData.N3 = val;

			GetValue(supRoot, "R01G5S", out val);
			r.SendData.N6 = val;

			GetValue(supRoot, "R01G6S", out val);
			r.SendData.N7 = val;

			GetValue(supRoot, "R01G8S", out val);
			r.SendData.N9 = val;

			GetValue(supRoot, "R01G9S", out val);
			r.SendData.N10 = val;

			GetValue(supRoot, "R02G21S", out val);
			r.SendData.N18 = val;

			GetValue(supRoot, "R05G21", out val);
			r.SendData.N20 = val;

			GetValue(supRoot, "R05G41", out val);
			r.SendData.N22 = val;

			GetValue(supRoot, "R02G3S", out val);
			r.SendData.N16_1 = val;

			GetValue(supRoot, "R02G31S", out val);
			r.SendData.N16_2 = val;

			GetValue(supRoot, "R02G32S", out val);
			r.SendData.N16_3 = val;

			GetValue(supRoot, "R02G4S", out val);
			r.SendData.N17 = val;

			GetValue(supRoot, "HFILL", out val);
			// Only the yyyy-MM-dd format is accepted; any other format leaves CRDATE unset.
			if (!string.IsNullOrEmpty(val) && DateTime.TryParseExact(val, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dtval))
				r.SendData.CRDATE = dtval;

			GetValue(supRoot, "HNUM", out val);
			r.SendData.HNUM = val;

			return r;
		}

		/// <summary>
		/// Reads the first child's text of a direct child element. The value is null when the
		/// element is absent, and a missing or empty value yields an error response while val is
		/// still returned.
		/// </summary>
		private static ETtnImportResp GetValue(XmlNode root, string name, out string val)
		{
			var r = new ETtnImportResp();
			var node = root.SelectSingleNode(name);
			val = node != null ? node.FirstChild?.Value : null;
			if (string.IsNullOrEmpty(val))
			{
				r.Code = Errors.ENoXmlElementName;
				r.Message = string.Format(Msg.ENoXmlElementName, name);
			}
			return r;
		}

		/// <summary>
		/// Maps XML element names to template property names; the FdDesc subclass chosen decides
		/// whether the text is stored as a string, a decimal or a date.
		/// </summary>
		private static readonly Dictionary<string, FdDesc> _MainFields = new Dictionary<string, FdDesc>
		{
			{ "HFILL", new FdDescDate("CRDATE") },
			{ "HNUM", new FdDesc("PNUM") },
			{ "DOCUMENT_PLACE", new FdDesc("N1") },
			{ "R01G1S", new FdDesc("N2") },
			{ "R01G11S", new FdDesc("N2_1") },
			{ "R01G2S", new FdDesc("N3") },
			{ "R01G3S", new FdDesc("N4") },
			{ "R01G4S", new FdDesc("N5") },
			{ "R01G12S", new FdDesc("N5_1") },
			{ "R01G5S", new FdDesc("N6") },
			{ "R01G6S", new FdDesc("N7") },
			{ "R01G7S", new FdDesc("N8") },
			{ "R01G13S", new FdDesc("N8_1") },
			{ "R01G8S", new FdDesc("N9") },
			{ "R01G9S", new FdDesc("N10") },
			{ "R01G10S", new FdDesc("N11") },
			{ "R02G11S", new FdDescDec("N14") },
			{ "R02G1S", new FdDesc("N15") },
			{ "R02G21S", new FdDescDec("N18") },
			{ "R02G2S", new FdDesc("N19") },
			{ "R02G3S", new FdDesc("N16_1") },
			{ "R02G31S", new FdDesc("N16_2") },
			{ "R02G32S", new FdDesc("N16_3") },
			{ "R02G4S", new FdDesc("N17") },
			{ "HTIN", new FdDescDec("FIRM_EDRPOU") },
			{ "HNAME", new FdDesc("FIRM_NAME") },
			{ "HLOC", new FdDesc("FIRM_ADR") },
			{ "R04G1S", new FdDescDec("EDR_POK") },
			{ "R04G2S", new FdDesc("NAME_POK") },
			{ "R04G3S", new FdDesc("ADR_POK") },
			{ "R05G21", new FdDescDec("N20") },
			{ "R05G2S", new FdDesc("N21") },
			{ "R05G41", new FdDescDec("N22") },
			{ "R05G4S", new FdDesc("N23") },
			{ "R012G3S", new FdDesc("N24") },
			{ "R013G1", new FdDescDec("N25") },
			{ "R013G2S", new FdDesc("N26") },
			{ "R010G3S", new FdDesc("N27") },
			{ "R011G1", new FdDescDec("N28") },
			{ "R014G1S", new FdDesc("N29") },
			{ "SEAL_NO", new FdDesc("N12") },
			{ "TEMPERATURE", new FdDesc("N13") },
			{ "R001G10", new FdDescDec("A1_10") },
			{ "R001G12", new FdDescDec("A1_12") },
			{ "R08G2", new FdDescDec("A1_2") },
			{ "R08G31", new FdDescDec("A1_31") },
			{ "R08G32", new FdDescDec("A1_32") },
			{ "DATE_ARRIVAL_LOAD", new FdDescDate("A1_33") },
			{ "R08G41", new FdDescDec("A1_41") },
			{ "R08G42", new FdDescDec("A1_42") },
			{ "DATE_DEPARTURE_LOAD", new FdDescDate("A1_43") },
			{ "R08G51", new FdDescDec("A1_51") },
			{ "R08G52", new FdDescDec("A1_52") },
			{ "R017G11S", new FdDesc("N33") },
			{ "R017G1S", new FdDesc("N34") },
			{ "R017G2S", new FdDesc("N35") },
			{ "R017G3S", new FdDesc("N36") },
			{ "R017G21S", new FdDesc("N37") },
			{ "R017G31S", new FdDesc("N38") },
			{ "R09G2", new FdDescDec("A2_2") },
			{ "R09G31", new FdDescDec("A2_31") },
			{ "R09G32", new FdDescDec("A2_32") },
			{ "DATE_ARRIVAL_UNLOAD", new FdDescDate("A2_33") },
			{ "R09G41", new FdDescDec("A2_41") },
			{ "R09G42", new FdDescDec("A2_42") },
			{ "DATE_DEPARTURE_UNLOAD", new FdDescDate("A2_43") },
			{ "R09G51", new FdDescDec("A2_51") },
			{ "R09G52", new FdDescDec("A2_52") },
			{ "R017G61S", new FdDesc("N43") },
			{ "R017G6S", new FdDesc("N44") },
			{ "R017G4S", new FdDesc("N39") },
			{ "R017G5S", new FdDesc("N40") },
			{ "R017G41S", new FdDesc("N41") },
			{ "FIRST_NAME", new FdDesc("N31_FNM") },
			{ "LAST_NAME", new FdDesc("N31_LNM") },
			{ "FATHERS_NAME", new FdDesc("N31_FATNM") },
			{ "DOCUMENT_TYPE", new FdDesc("N31_DOCTP") },
			{ "DOCUMENT_ID", new FdDesc("N31_DOCID") },
			{ "DOCUMENT_DATE", new FdDescDate("N31_DOCDT") },
		};

		/// <summary>
		/// Goods table cells; their row comes from each element's ROWNUM attribute.
		/// </summary>
		private static readonly Dictionary<string, FdDesc> _Tab1Fields = new Dictionary<string, FdDesc>
		{
			{ "T1RXXXXG81S", new FdDesc("TAB1_A81", 1) },
			{ "T1RXXXXG82", new FdDescDec("TAB1_A82", 1) },
			{ "T1RXXXXG9S", new FdDesc("TAB1_A9", 1) },
			{ "T1RXXXXG10", new FdDescDec("TAB1_A10", 1) },
			{ "T1RXXXXG11", new FdDescDec("TAB1_A11", 1) },
			{ "T1RXXXXG12", new FdDescDec("TAB1_A12", 1) },
			{ "T1RXXXXG13S", new FdDesc("TAB1_A13", 1) },
			{ "T1RXXXXG14S", new FdDesc("TAB1_A14", 1) },
			{ "T1RXXXXG15", new FdDescDec("TAB1_A15", 1) },
	};

		/// <summary>
		/// Keys are the synthetic EXTENSION_ names that Preload builds from DECLAREXT attributes
		/// and text.
		/// </summary>
		private static readonly Dictionary<string, FdDesc> _Tab2Fields = new Dictionary<string, FdDesc>
		{
			{ "EXTENSION_TYPE", new FdDesc("TAB2_TYPE", 2) },
			{ "EXTENSION_STAKE", new FdDesc("TAB2_STAKE", 2) },
			{ "EXTENSION_CARGO_ROWNUM", new FdDescDec("TAB2_ROWNM", 2) },
			{ "EXTENSION_TEXT", new FdDesc("TAB2_VAL", 2) },
		};

		/// <summary>
		/// Keys are the synthetic ACT_ names that Preload builds from ACT elements.
		/// </summary>
		private static readonly Dictionary<string, FdDesc> _Tab3Fields = new Dictionary<string, FdDesc>
		{
			{ "ACT_DATE", new FdDescDate("TAB3_DATE", 3) },
			{ "ACT_TYPE", new FdDesc("TAB3_TYPE", 3) },
			{ "ACT_NUMBER", new FdDesc("TAB3_NUM", 3) },
			{ "ACT_ID", new FdDesc("TAB3_ID", 3) },
			{ "ACT_TEXT", new FdDesc("TAB3_TEXT", 3) },
		};

		/// <summary>
		/// One flattened XML value: a field key, its raw text, the nil flag, and a 1-based row
		/// number for table fields, or 0.
		/// </summary>
		private class InValue
		{
			public string Field { get; set; }
			public string Value { get; set; }
			public bool Null { get; set; }
			public int RowNum { get; set; }
		}

		private class FdDesc
		{
			public string PropName { get; set; }
			public int TabNum { get; set; }
			public FdDesc(string propName, int tabNum = 0)
			{
				PropName = propName;
				TabNum = tabNum;
			}
			/// <summary>
			/// The base conversion returns the text unchanged and passes null through.
			/// </summary>
			public virtual object ConvertValue(string inVal)
			{
				if (inVal == null)
					return null;
				return inVal.ToString();
			}
		}
		private class FdDescDec : FdDesc
		{
			public FdDescDec(string propName, int tabNum = 0)
				: base(propName, tabNum)
			{ }
			public override object ConvertValue(string inVal)
			{
				if (string.IsNullOrEmpty(inVal))
					return null;
				// Empty text gives null; any other text that decimal.Parse with the invariant
				// culture rejects throws.
				return decimal.Parse(inVal, CultureInfo.InvariantCulture);
			}
		}
		private class FdDescDate : FdDesc
		{
			public FdDescDate(string propName, int tabNum = 0)
				: base(propName, tabNum)
			{ }
			public override object ConvertValue(string inVal)
			{
				if (string.IsNullOrEmpty(inVal))
					return null;
				// Empty text gives null; any format other than exactly yyyy-MM-dd throws.
				return DateTime.ParseExact(inVal, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			}
		}
	}
}
