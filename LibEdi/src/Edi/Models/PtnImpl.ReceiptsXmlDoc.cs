/*
 * Builds and consumes exchange documents: receipts for received documents, clean-up of processed
 * items, ZVIT XML documents built from tables, and parsing of such documents back into tables.
 * RcvDocOk and RcvDocErr chain three steps in a fixed order: build a receipt with MakeKvt, send it
 * with SendAns, then remove the original with Delete. Each step's non-OK Code and Message are
 * copied into the response, and the later steps are skipped. MakeXmlDoc resolves a template with
 * GetTmpl, writes the XML, and can then run the template script checks and a PDF conversion.
 * ParseXmlDoc unwraps the signed block and chooses among three XML layouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using LibEdi;
using EdRpt = MELVILIA.Report;
using MedRpt = MELVILIA.Report.Convertor;
using System.Xml.Serialization;
using Edi.Models;
using System.Diagnostics;
using Edi.Models.Xchg;
using MELVILIA.Report.Convertor;
using Edi.Models.PdfCnv;
using System.Collections.Concurrent;
using Err = Edi.Models.Errors;

namespace Edi.Models
{
	public partial class PtnImpl
	{
		#region making responses //-------------------------------------------

		/// <summary>
		/// Builds the usual receipt through MakeKvt and, only when that succeeds, also a UTF-8
		/// "Status" XML in ECOMBody. Body still carries the MakeKvt receipt unchanged, and meLic is
		/// used only by MakeKvt.
		/// </summary>
		public static PtnMakeECOMKvtResp MakeECOMKvt(MeCallCtx mc, PtnMakeKvtReq req, IMeLic meLic)
		{
			PtnMakeECOMKvtResp resp = new PtnMakeECOMKvtResp();
			// The description returned here is the text later written into the Description
			// element.
			PtnMakeKvtResp kvtResp = MakeKvt(mc, req, meLic, out string description);
			// если квитовка сформирована с ошибкой, ничего не формируем, просто вернем ее.
			if (kvtResp.Code != (int)(Err.OK))
			{
				resp.Code = kvtResp.Code;
				resp.Message = kvtResp.Message;
				return resp;
			}

			using (MemoryStream _outStream = new MemoryStream())
			{
				var xws = new XmlWriterSettings();
				// The backslashes make the colons literal: an unescaped ':' in a custom format is
				// replaced by the current culture's time separator.
				var DateStr = DateTime.Now.ToString(@"yyyy\-MM\-dd");
				var TimeStr = DateTime.Now.ToString(@"HH\:mm\:ss");
				xws.Encoding = Encoding.UTF8;
				// CloseOutput = false leaves the MemoryStream to its own using block, so disposing
				// the writer only flushes it.
				xws.CloseOutput = false;
				using (XmlWriter x = XmlWriter.Create(_outStream, xws))
				{
					x.WriteStartDocument();
					x.WriteStartElement("Status");	
					x.WriteElementString("EXiteICID", req.FileName);
					x.WriteElementString("From", req.Edrpou);
					x.WriteElementString("To", req.RcvEdrpou);
					x.WriteElementString("Date", DateStr);

					// Received maps to "1", Accept to "3", and both Reject and Revoke to "4". Any
					// other KvtType writes no inner Status element, which is nested inside the
					// root element of the same name.
					if (req.KvtType == MakeKvtType.Received)
					{
						x.WriteElementString("Status", "1");
					}
					else if (req.KvtType == MakeKvtType.Accept)
					{
						x.WriteElementString("Status", "3");
					}
					else if (req.KvtType == MakeKvtType.Reject)
					{
						x.WriteElementString("Status", "4");
					}
					else if (req.KvtType == MakeKvtType.Revoke)
					{
						x.WriteElementString("Status", "4");
					}
					// DocNumber and MessageClass are written only when non-empty. The Date, DateIn
					// and DateOut elements all share DateStr.
					if (!String.IsNullOrEmpty(req.DocNum))
					{
						x.WriteElementString("DocNumber", req.DocNum);
					}
					x.WriteElementString("Description", description);
					x.WriteElementString("DateIn", DateStr);
					x.WriteElementString("TimeIn", TimeStr);
					x.WriteElementString("DateOut", DateStr);
					x.WriteElementString("TimeOut", TimeStr);

					if (!string.IsNullOrEmpty(req.DocCharCode))
					{
						x.WriteElementString("MessageClass", req.DocCharCode);
					}
					// StatusOnFileName repeats the FileName already written as EXiteICID.
					x.WriteElementString("StatusOnFileName", req.FileName);
					x.WriteEndElement();

					x.WriteEndDocument();
				}
				resp.ECOMBody = _outStream.ToArray();
			}
			resp.Body = kvtResp.Body;

			return resp;
		}

		/// <summary>
		/// Acknowledges a received document: an unsigned "Received" receipt is built, sent back as
		/// an answer, and the incoming file is then deleted. The first failing step ends the call
		/// with its code.
		/// </summary>
		public static PtnRcvDocOkResp RcvDocOk(MeCallCtx mc, PtnRcvDocOkReq req, ISdoSvc sdoSvc)
		{
			PtnRcvDocOkResp resp = new PtnRcvDocOkResp();

			PtnMakeKvtResp kvtResp;
			PtnMakeKvtReq kvtReq = new PtnMakeKvtReq();
			PtnDelResp delResp;
			PtnDelReq delReq = new PtnDelReq();
			PtnSendAnsResp ansResp;
			PtnSendAnsReq sndAnsReq = new PtnSendAnsReq();

			// Квитовка
			kvtReq.FileName = req.FileName;
			kvtReq.Edrpou = req.Edrpou;
			kvtReq.Dept = req.Dept;
			kvtReq.EdrpouName = req.Name;
			kvtReq.RcvEdrpou = req.RcvEdrpou;
			kvtReq.RcvDept = req.RcvDept;
			kvtReq.RcvEdrpouName = req.RcvName;
			kvtReq.KvtLang = req.KvtLang;
			kvtReq.KvtType = MakeKvtType.Received;
			kvtReq.DocId = req.DocId;
			kvtReq.OutId = req.OutId;
			kvtReq.DocCharCode = req.DocCharCode;
			kvtReq.DocName = req.DocName;
			kvtReq.DocNum = req.DocNum;
			// SignKvt is false and MakeKvt gets a null licence, so this receipt goes out unsigned.
			kvtReq.SignKvt = false;

			kvtResp = MakeKvt(mc, kvtReq, null, out string description);
			if (kvtResp.Code != (int)(Err.OK))
			{
				resp.Code = kvtResp.Code;
				resp.Message = kvtResp.Message;
				return resp;
			}

			// Отправка ответа
			sndAnsReq.Cert = req.Cert;
			sndAnsReq.Key = req.Key;
			sndAnsReq.Token = req.Token;
			sndAnsReq.Password = req.Password;
			sndAnsReq.Edrpou = req.Edrpou;
			sndAnsReq.Dept = req.Dept;
			sndAnsReq.Name = req.Name;
			sndAnsReq.PrgId = req.PrgId;
			sndAnsReq.RcvEdrpou = req.RcvEdrpou;
			sndAnsReq.RcvDept = req.RcvDept;
			sndAnsReq.RcvName = req.RcvName;
			sndAnsReq.FileName = req.FileName;
			// The receipt bytes just built travel to SendAns as MedocKvt.
			sndAnsReq.MedocKvt = kvtResp.Body;
			sndAnsReq.PortalEdrpou = req.PortalEdrpou;
			sndAnsReq.IsMultiChange = req.IsMultiChange;
			sndAnsReq.ToNextHop = req.ToNextHop;
			sndAnsReq.RoutePosition = req.RoutePosition;
			sndAnsReq.DocVer = req.DocVer;
			ansResp = SendAns(mc, sndAnsReq, sdoSvc);
			// DocVer is copied before the code check, so a failed send still reports the version
			// SendAns returned.
			resp.DocVer = ansResp.DocVer;
			if (ansResp.Code != (int)(Err.OK))
			{
				resp.Code = ansResp.Code;
				resp.Message = ansResp.Message;
				return resp;
			}

			// Body and AnsFileName are filled before Delete runs, so a Delete failure still
			// returns them alongside the error code.
			resp.Body = kvtResp.Body;
			resp.AnsFileName = ansResp.AnsFileName;

			// Удаление
			delReq.Edrpou = req.Edrpou;
			delReq.Dept = req.Dept;
			delReq.PrgId = req.PrgId;
			// Only FileName is given to Delete here; AnsFileName is left unset, unlike in
			// RcvKvtOk.
			delReq.FileName = req.FileName;
			delReq.Cert = req.Cert;
			delReq.Key = req.Key;
			delReq.Token = req.Token;
			delReq.Password = req.Password;

			delResp = Delete(mc, delReq, sdoSvc);
			if (delResp.Code != (int)(Err.OK))
			{
				resp.Code = delResp.Code;
				resp.Message = delResp.Message;
				return resp;
			}

			return resp;
		}

		/// <summary>
		/// Same three steps as RcvDocOk, but with a Reject receipt that carries req.Text. The call
		/// is wrapped in EdiLogger.LogEnter and LogLeave, so every exit passes through LogLeave.
		/// Sender and receiver names are not copied into the receipt request.
		/// </summary>
		public static PtnRcvDocErrResp RcvDocErr(MeCallCtx mc, PtnRcvDocErrReq req, ISdoSvc sdoSvc)
		{
			String methodName = "Ptn.RcvDocErr";
			LibEdi.EdiLogger.LogEnter(methodName);
			PtnRcvDocErrResp resp = new PtnRcvDocErrResp();

			PtnMakeKvtResp kvtResp;
			PtnMakeKvtReq kvtReq = new PtnMakeKvtReq();
			PtnDelResp delResp;
			PtnDelReq delReq = new PtnDelReq();
			PtnSendAnsResp ansResp;
			PtnSendAnsReq sndAnsReq = new PtnSendAnsReq();

			// Квитовка
			kvtReq.FileName = req.FileName;
			kvtReq.Edrpou = req.Edrpou;
			kvtReq.Dept = req.Dept;
			kvtReq.RcvEdrpou = req.RcvEdrpou;
			kvtReq.RcvDept = req.RcvDept;
			kvtReq.KvtLang = req.KvtLang;

			kvtReq.KvtType = MakeKvtType.Reject;
			
			kvtReq.DocId = req.DocId;
			kvtReq.OutId = req.OutId;
			kvtReq.DocName = req.DocName;
			kvtReq.DocNum = req.DocNum;
			kvtReq.DocCharCode = req.DocCharCode;
			// The caller's text becomes the receipt text sent to the counterparty.
			kvtReq.KvtText = req.Text;
			kvtReq.SignKvt = false;
			
			
			kvtResp = MakeKvt(mc, kvtReq, null, out string description);
			if (kvtResp.Code != (int)(Err.OK))
			{
				resp.Code = kvtResp.Code;
				resp.Message = kvtResp.Message;
				return LibEdi.EdiLogger.LogLeave(methodName, resp);
			}

			// Отправка ответа
			sndAnsReq.Cert = req.Cert;
			sndAnsReq.Key = req.Key;
			sndAnsReq.Token = req.Token;
			sndAnsReq.Password = req.Password;
			sndAnsReq.Edrpou = req.Edrpou;
			sndAnsReq.Dept = req.Dept;
			sndAnsReq.Name = req.Name;
			sndAnsReq.PrgId = req.PrgId;
			sndAnsReq.RcvEdrpou = req.RcvEdrpou;
			sndAnsReq.RcvDept = req.RcvDept;
			sndAnsReq.RcvName = req.RcvName;
			sndAnsReq.FileName = req.FileName;
			sndAnsReq.MedocKvt = kvtResp.Body;
			sndAnsReq.PortalEdrpou = req.PortalEdrpou;
			sndAnsReq.IsMultiChange = req.IsMultiChange;
			sndAnsReq.ToNextHop = req.ToNextHop;
			sndAnsReq.RoutePosition = req.RoutePosition;
			sndAnsReq.DocVer = req.DocVer;
			ansResp = SendAns(mc, sndAnsReq, sdoSvc);
			resp.DocVer = ansResp.DocVer;
			if (ansResp.Code != (int)(Err.OK))
			{
				resp.Code = ansResp.Code;
				resp.Message = ansResp.Message;
				return LibEdi.EdiLogger.LogLeave(methodName, resp);
			}

			// Set before deletion so a failed Delete still returns the receipt and answer file
			// name.
			resp.Body = kvtResp.Body;
			resp.AnsFileName = ansResp.AnsFileName;

			// Удаление
			delReq.Edrpou = req.Edrpou;
			delReq.Dept = req.Dept;
			delReq.PrgId = req.PrgId;
			delReq.FileName = req.FileName;
			delReq.Cert = req.Cert;
			delReq.Key = req.Key;
			delReq.Token = req.Token;
			delReq.Password = req.Password;

			delResp = Delete(mc, delReq, sdoSvc);
			if (delResp.Code != (int)(Err.OK))
			{
				resp.Code = delResp.Code;
				resp.Message = delResp.Message;
				return LibEdi.EdiLogger.LogLeave(methodName, resp);
			}

			return LibEdi.EdiLogger.LogLeave(methodName, resp);
		}

		/// <summary>
		/// Handles an incoming positive receipt by deleting both the document file and its answer
		/// file (FileName and AnsFileName). The response keeps its default values unless Delete
		/// fails.
		/// </summary>
		public static PtnRcvKvtOkResp RcvKvtOk(MeCallCtx mc, PtnRcvKvtOkReq req, ISdoSvc sdoSvc)
		{
			PtnRcvKvtOkResp resp = new PtnRcvKvtOkResp();

			PtnDelResp delResp;
			PtnDelReq delReq = new PtnDelReq();

			//Удаление
			delReq.Edrpou = req.Edrpou;
			delReq.Dept = req.Dept;
			delReq.PrgId = req.PrgId;
			delReq.FileName = req.FileName;
			delReq.AnsFileName = req.AnsFileName;
			delReq.Cert = req.Cert;
			delReq.Key = req.Key;
			delReq.Token = req.Token;
			delReq.Password = req.Password;

			delResp = Delete(mc, delReq, sdoSvc);
			if (delResp.Code != (int)(Err.OK))
			{
				resp.Code = delResp.Code;
				resp.Message = delResp.Message;
				return resp;
			}

			return resp;
		}

		/// <summary>
		/// Same body as RcvKvtOk; the two differ only in their request and response types.
		/// </summary>
		public static PtnRcvKvtErrResp RcvKvtErr(MeCallCtx mc, PtnRcvKvtErrReq req, ISdoSvc sdoSvc)
		{
			PtnRcvKvtErrResp resp = new PtnRcvKvtErrResp();

			PtnDelResp delResp;
			PtnDelReq delReq = new PtnDelReq();

			//Удаление
			delReq.Edrpou = req.Edrpou;
			delReq.Dept = req.Dept;
			delReq.PrgId = req.PrgId;
			delReq.FileName = req.FileName;
			delReq.AnsFileName = req.AnsFileName;
			delReq.Cert = req.Cert;
			delReq.Key = req.Key;
			delReq.Token = req.Token;
			delReq.Password = req.Password;

			delResp = Delete(mc, delReq, sdoSvc);
			if (delResp.Code != (int)(Err.OK))
			{
				resp.Code = delResp.Code;
				resp.Message = delResp.Message;
				return resp;
			}

			return resp;
		}
		#endregion

		#region xml docs //---------------------------------------------------

		/// <summary>
		/// Produces a ZVIT XML from req.Tables. Documents recognised by GovMakeDoc are handed to
		/// it; all others are written against the template from GetTmpl, then optionally checked by
		/// the template script and converted to PDF. The finally block logs the elapsed time on
		/// every exit, including early returns and exceptions.
		/// </summary>
		public static PtnMakeXmlDocResp MakeXmlDoc(MeCallCtx mc, PtnMakeXmlDocReq req)
		{
			Stopwatch stopwatch = new Stopwatch();
			stopwatch.Start();
			try
			{
				PtnMakeXmlDocResp resp = new PtnMakeXmlDocResp();

				// A null DocId counts as length 0; anything over 38 characters is rejected before
				// any other work.
				if ((req.DocId ?? String.Empty).Length > 38)
				{
					resp.Code = Errors.EDocIdMaxLen;
					resp.Message = String.Format(Msg.EDocIdMaxLen, req.Edrpou + " - " + req.CharCode + ": DocID=\"" + req.DocId + "\"");
					return resp;
				}

				if (string.IsNullOrEmpty(req.CharCode))
				{
					// When CharCode is missing it is derived from the tables. The two EDRPOU
					// outputs are not used.
					req.CharCode = GetDocObjCharCode(req.Tables, out string consignorEdrpou, out string receiverEdrpou);
				}

				//обработка гос отчётности
				if (!String.IsNullOrEmpty(req.CharCode) && GovMakeDoc.IsGovDoc(req.CharCode))
				{
					return GovMakeDoc.MakeXmlDoc(req);
				}

				Xchg.TmplReq tr = new Xchg.TmplReq();
				tr.TmplCode = req.CharCode;
				tr.TmplOwnerCode = req.TmplOwnerCode;
				tr.TmplVersion = req.TmplVersion;
				// A failed template lookup ends the call; the response then carries only GetTmpl's
				// code and message.
				Xchg.TmplResp tmplResp = GetTmpl(mc, tr);
				if (tmplResp.Code != (int)(Err.OK))
				{
					resp.Code = tmplResp.Code;
					resp.Message = tmplResp.Message;
					return resp;
				}

				resp.Signers = tmplResp.Signers;

				using (MemoryStream _outStream = new MemoryStream())
				{
					XmlWriterSettings xws = new XmlWriterSettings();
					// The body is written in code page 1251 with indentation.
					xws.Encoding = Encoding.GetEncoding(1251);
					xws.CloseOutput = false;
					xws.Indent = true;

					using (XmlWriter x = XmlWriter.Create(_outStream, xws))
					{
						x.WriteStartDocument();
						// The layout is ZVIT/TRANSPORT, then ORG with FIELDS and CARD[RTFDOC=1]
						// containing FIELDS, an optional TEMPLATE and DOCUMENT. ParseXmlDoc looks
						// for exactly ORG/FIELDS and CARD[@RTFDOC="1"].
						x.WriteStartElement("ZVIT");
						x.WriteStartElement("TRANSPORT");
						x.WriteElementString("VERSION", "4.1");
						x.WriteElementString("CREATEDATE", DateTime.Now.ToString("dd.MM.yyyy"));
						x.WriteEndElement();

						x.WriteStartElement("ORG");
						x.WriteStartElement("FIELDS");
						x.WriteElementString("EDRPOU", req.Edrpou);
						x.WriteEndElement();

						x.WriteStartElement("CARD");
						x.WriteAttributeString("RTFDOC", "1");
						x.WriteStartElement("FIELDS");
						if (!String.IsNullOrEmpty(req.DocId))
						{
							x.WriteElementString("DOCID", req.DocId);
						}

						if (!String.IsNullOrEmpty(req.OutId))
						{
							x.WriteElementString("OUTID", req.OutId);
						}

						// An explicit DocName wins; otherwise the template's Name is used.
						if (!String.IsNullOrEmpty(req.DocName))
						{
							x.WriteElementString("DOCNAME", req.DocName);
						}
						else if (tmplResp != null)
						{
							x.WriteElementString("DOCNAME", tmplResp.Name);
						}

						if (tmplResp != null)
						{
							x.WriteElementString("CHARCODE", tmplResp.TmplCode);
							// PARTCODE is a fixed "7", and SDOCTYPE is the numeric value of the
							// enum.
							x.WriteElementString("PARTCODE", "7");
							x.WriteElementString("SDOCTYPE", ((int)tmplResp.SDocType).ToString());
							x.WriteElementString("GLOBALTMPLID", tmplResp.TmplVersion);
							x.WriteElementString("TMPLEDRPOUOWNER", tmplResp.TmplOwnerCode);
						}
						else
						{
							if (!String.IsNullOrEmpty(req.CharCode))
							{
								x.WriteElementString("CHARCODE", req.CharCode);
							}
							if (req.SDocType != 0)
							{
								x.WriteElementString("SDOCTYPE", ((int)req.SDocType).ToString());
							}
						}

						// GRPID is written even when GrpId is empty.
						x.WriteElementString("GRPID", req.GrpId);

						if (!string.IsNullOrEmpty(req.Notation))
						{
							x.WriteElementString("NOTATION", req.Notation);
						}
						x.WriteEndElement();

						if (tmplResp != null)
						{
							// The compressed template body is embedded only when
							// TmplResolver.TempPeriod is set or the template has no version.
							if (TmplResolver.TempPeriod || string.IsNullOrEmpty(tmplResp.TmplVersion))
							{
								x.WriteStartElement("TEMPLATE");
								x.WriteAttributeString("COMPRESSED", "true");
								x.WriteString(tmplResp.PackedBody);
								x.WriteEndElement();
							}
						}

						x.WriteStartElement("DOCUMENT");

						// Table 9000 is removed from the caller's dictionary first. A
						// caller-supplied route table therefore never reaches the output; it is
						// rebuilt below only for multi-sided templates.
						req.Tables.Remove(9000);
						if (tmplResp.IsMultisided)
						{
							List<Dictionary<string, string>> lstRoute = new List<Dictionary<string, string>>();
							// With AutoFillRoute, each template route entry names header fields
							// whose values are read from row 0 of table 0. For example, if an
							// entry's Edrpou is "A" and row 0 holds A = "123", the row gets
							// DOCROUTE_EDRPOU "123". A missing field gives null.
							if (req.AutoFillRoute)
							{
								if (tmplResp.Route?.Any() == true && req.Tables.TryGetValue(0, out Dictionary<string, string>[] table) && table?.Length > 0)
								{
									Dictionary<string, string> hdr = table[0];

									int position = 0;
									foreach (RtfDocRouteDesc indent in tmplResp.Route)
									{
										if (string.IsNullOrEmpty(indent.Edrpou) || !hdr.TryGetValue(indent.Edrpou, out string edrpou))
										{
											edrpou = null;
										}
										if (string.IsNullOrEmpty(indent.Dept) || !hdr.TryGetValue(indent.Dept, out string dept))
										{
											dept = null;
										}

										Dictionary<string, string> values = new Dictionary<string, string>();
										values.Add("DOCROUTE_EDRPOU", edrpou);
										values.Add("DOCROUTE_DEPT", dept);
										values.Add("DOCROUTE_POSITION", position.ToString());
										lstRoute.Add(values);
										position++;
									}
								}
							}
							else if (req.Route?.Any() == true)
							{
								// An explicit route needs at least two entries, and the first must
								// be the sender. Edrpou is compared exactly; for Dept, null is
								// treated as empty.
								if (req.Route.Count < 2)
								{
									resp.Code = Errors.ESendRouteSmall;
									resp.Message = Msg.ESendRouteSmall;
									return resp;
								}

								if (string.Compare(req.Route[0].Edrpou, req.Edrpou) != 0 || string.Compare(req.Route[0].Dept ?? string.Empty, req.Dept ?? string.Empty) != 0)
								{
									resp.Code = Errors.ESendRouteSender;
									resp.Message = Msg.ESendRouteSender;
									return resp;
								}

								// Positions count from 0 in list order, so the sender is always
								// position 0.
								int position = 0;
								foreach (RtfDocRouteRecord item in req.Route)
								{
									Dictionary<string, string> values = new Dictionary<string, string>();
									values.Add("DOCROUTE_EDRPOU", item.Edrpou);
									values.Add("DOCROUTE_DEPT", item.Dept);
									values.Add("DOCROUTE_INN", item.Inn);
									values.Add("DOCROUTE_NAME", item.Name);
									values.Add("DOCROUTE_POSITION", position.ToString());
									lstRoute.Add(values);
									position++;
								}
							}

							// Table 9000 is added only if some route rows were produced. If the
							// template has no route, or table 0 is empty, no route table is
							// written.
							if (lstRoute.Any())
							{
								req.Tables.Add(9000, lstRoute.ToArray());
							}
						}

						// OutId overwrites any OUTID in the first row of table 0, changing the
						// caller's dictionary.
						if (!string.IsNullOrEmpty(req.OutId) && req.Tables.ContainsKey(0))
						{
							Dictionary<string, string>[] table = req.Tables[0];
							if (table != null && table.Length > 0)
							{
								table[0]["OUTID"] = req.OutId;
							}
						}

						// Each cell becomes one ROW: LINE is the row index within its table, TAB
						// is the table key, and NAME is the upper-cased key. For example, table 0,
						// row 1, key "sum" gives ROW LINE="1" TAB="0" NAME="SUM" with a VALUE
						// child.
						foreach (KeyValuePair<int, Dictionary<string, string>[]> tableKvp in req.Tables)
						{
							// This counter is the row index; it restarts at 0 for every table.
							int indent = 0;
							foreach (Dictionary<string, string> lineValues in tableKvp.Value)
							{
								foreach (KeyValuePair<string, string> itemKvp in lineValues)
								{
									x.WriteStartElement("ROW");
									x.WriteAttributeString("LINE", indent.ToString());
									x.WriteAttributeString("TAB", tableKvp.Key.ToString());
									x.WriteAttributeString("NAME", itemKvp.Key.ToUpper());
									x.WriteElementString("VALUE", itemKvp.Value);
									x.WriteEndElement();
								}

								indent++;
							}
						}

						// The four calls close DOCUMENT, CARD, ORG and ZVIT, in that order.
						x.WriteEndElement();
						x.WriteEndElement();
						x.WriteEndElement();
						x.WriteEndElement();

						x.WriteEndDocument();
					}

					resp.Body = _outStream.ToArray();
				}

				// When NoLogicalValidation is 0, the generated body is loaded into the template
				// document and its script is run. Any errors are joined one per line, Body is
				// cleared, and ELogicalValidation is returned.
				if (req.NoLogicalValidation == 0)
				{
					PRtfDoc rtfDoc = null;
					Initialize(ref rtfDoc, tmplResp, resp.Body);
					MELVILIA.Document.Document doc = (MELVILIA.Document.Document)rtfDoc.Doc;

					if (doc.Script != null)
					{
						doc.Script.isScriptAllow = true;
						doc.Script.Check();
						if (doc.Script.ErrorFormatted != null && doc.Script.ErrorFormatted.Count > 0)
						{
							StringBuilder sbMessage = new StringBuilder();
							foreach (var item in doc.Script.ErrorFormatted)
							{
								sbMessage.AppendLine(item.errorMessage);
							}

							resp.Code = Errors.ELogicalValidation;
							resp.Message = sbMessage.ToString();
							resp.Body = null;
							return resp;
						}
					}
				}

				// PDF is made only when NoPdf is 0 and no error is set. A non-OK conversion
				// returns its code, while an exception sets EMakePdfError but keeps the XML Body
				// in the response.
				if (req.NoPdf == 0 && resp.Code == (int)(Err.OK))
				{
					try
					{
						var cnvResp = Models.PdfCnv.PdfCnv.Convert(tmplResp, resp.Body, null, null, false, DocStatusImageKind.Unknown);
						if (cnvResp.Code != (int)Err.OK)
						{
							resp.Code = cnvResp.Code;
							resp.Message = cnvResp.Message;
							return resp;
						}
						resp.Pdf = cnvResp.Pdf;

					}
					catch (Exception ex)
					{
						resp.Code = Errors.EMakePdfError;
						resp.Message = String.Format(Msg.EMakePdfError, ex.Message);
					}
				}
				return resp;
			}
			finally
			{
				stopwatch.Stop();
				TimeSpan ts = stopwatch.Elapsed;
				// Only the Hours, Minutes and Seconds parts are logged, so 1.8 s appears as "0h 0m
				// 1s".
				EdiLogger.LogTrace("ptn/makexmldoc", String.Format("execution time: {0}h {1}m {2}s", ts.Hours, ts.Minutes, ts.Seconds));
			}
		}

		/// <summary>
		/// Parses a received block into XmlDocData. An empty body, or an empty unwrapped text,
		/// returns a response without Doc. A ZVIT with an RTFDOC card is read generically, a DECLAR
		/// goes to GovMakeDoc, and a UniRpl becomes a one-row status table; anything else yields
		/// ENoXmlDoc.
		/// </summary>
		public static PtnParseXmlDocResp ParseXmlDoc(MeCallCtx mc, PtnParseXmlDocReq req)
		{
			PtnParseXmlDocResp resp = new PtnParseXmlDocResp();
			if (req.Body == null || req.Body.Length == 0) return resp;

			//достаем тело из блока
			ParseMsgResp respParse = Crypto.ParseBlock(req.Body, null, false, out byte[] _);
			if (respParse.Code != (int)(Err.OK))
			{
				resp.Code = respParse.Code;
				resp.Message = respParse.Message;
				return resp;
			}
			if (respParse.Text == null || respParse.Text.Length == 0) return resp;

			XmlDocument xDoc = new XmlDocument();
			// With a null XmlResolver, external DTDs and entities are not fetched while loading.
			xDoc.XmlResolver = null;
			using (MemoryStream ms = new MemoryStream(respParse.Text))
			{
				xDoc.Load(ms);
			}

			// проверка на гос.отчетность
			XmlNode xNode = xDoc.SelectSingleNode("//ZVIT/ORG/FIELDS");
			XmlNode xDoc1 = xDoc.SelectSingleNode("//ZVIT/ORG/CARD[@RTFDOC=\"1\"]");
			// The generic path needs both ORG/FIELDS and the RTFDOC card; if either is missing,
			// the other layouts are tried.
			if (xNode == null || xDoc1 == null)
			{
				//если это декларация
				xDoc1 = xDoc.SelectSingleNode("//DECLAR/DECLARBODY");
				if (xDoc1 != null)
				{
					// req.Body is replaced with the unwrapped text before it is handed to
					// GovMakeDoc.
					req.Body = respParse.Text;
					return GovMakeDoc.ParseXmlDoc(req);
				}

				//если это статус экспортера
				xDoc1 = xDoc.SelectSingleNode("//UniRpl");
				if (xDoc1 != null)
				{
					// The status result has CharCode "STATUS" and a single row in table 0, with
					// any of the keys FileName, Status, Msg and OutId that were found.
					Dictionary<string, string> status = new Dictionary<string, string>();
					resp.Doc = new XmlDocData();
					resp.Doc.CharCode = "STATUS";
					resp.Doc.Tables = new Dictionary<int, Dictionary<string, string>[]>();

					xDoc1 = xDoc.SelectSingleNode("//UniRpl/FileName");
					if (xDoc1 != null && xDoc1.FirstChild != null)
					{
						status["FileName"] = xDoc1.FirstChild.Value;
					}

					xDoc1 = xDoc.SelectSingleNode("//UniRpl/Status");
					if (xDoc1 != null && xDoc1.FirstChild != null)
					{
						// Codes are matched after ToUpper, so "d" and "D" map alike. An unknown
						// code leaves Status out of the row.
						switch (xDoc1.FirstChild.Value?.ToUpper())
						{
							case "D":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnSent).ToString();
								break;

							case "A":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnReceived).ToString();
								break;

							case "R":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnRefused).ToString();
								break;

							case "REVOKED":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnRevoked).ToString();
								break;

							case "SIGNHREF":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnSigned).ToString();
								break;

							case "SENDHREF":
								// KvtType 100 marks the SENDHREF reply as processed; any other
								// value reports it as received.
								if (req.KvtType == 100) //100=квитанция с выполнение всяких прочих действий
								{
									status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnProcessed).ToString();
								}
								else
								{
									status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnReceived).ToString();
								}

								xDoc1 = xDoc.SelectSingleNode("//UniRpl/Msg");
								if (xDoc1 != null && xDoc1.FirstChild != null)
								{
									status["Msg"] = xDoc1.FirstChild.Value;
								}

								break;
							case "HREFAPPROVED":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnHrefOk).ToString();
								break;

							case "HREFNOTAPPROVED":
								status["Status"] = ((int)PtnHlpHref.StatusHrefCode.SgnHrefErr).ToString();
								break;

						}
					}

					// Msg is read here for every status, so for SENDHREF the same node is read
					// twice with the same result.
					xDoc1 = xDoc.SelectSingleNode("//UniRpl/Msg");
					if (xDoc1 != null && xDoc1.FirstChild != null)
					{
						status["Msg"] = xDoc1.FirstChild.Value;
					}

					xDoc1 = xDoc.SelectSingleNode("//UniRpl/OutId");
					if (xDoc1 != null && xDoc1.FirstChild != null)
					{
						status["OutId"] = xDoc1.FirstChild.Value;
					}

					resp.Doc.Tables.Add(0, new Dictionary<string, string>[] { status });
					return resp;
				}

				resp.Code = Errors.ENoXmlDoc;
				resp.Message = Msg.ENoXmlDoc;
				return resp;
			}

			resp.Doc = new XmlDocData();
			// ORG/FIELDS is loaded first, then the card's FIELDS and DOCUMENT elements in document
			// order. Element names are matched case-insensitively, and other children are ignored.
			LoadXmlDocFields(resp.Doc, xNode.ChildNodes);
			if (xDoc1.ChildNodes != null)
			{
				foreach (XmlNode child in xDoc1.ChildNodes)
				{
					if (child.NodeType != XmlNodeType.Element) continue;
					switch (child.Name.ToUpper())
					{
						case "FIELDS":
							LoadXmlDocFields(resp.Doc, child.ChildNodes);
							break;
						case "DOCUMENT":
							LoadXmlDocDocument(resp.Doc, child.ChildNodes);
							// Runs after the DOCUMENT rows are loaded, so it sees the complete
							// tables.
							Table900ToRoute(resp.Doc);
							break;
					}
				}
			}

			//получаем параметры шаблона
			Xchg.TmplReq tr;
			Xchg.TmplResp trResp;

			tr = new Xchg.TmplReq();
			// A failed template lookup is ignored: AutoEdition and ForbidEdition keep their
			// defaults, and the response stays successful.
			tr.NoSigners = 1;
			tr.TmplCode = resp.Doc.CharCode;
			tr.TmplOwnerCode = resp.Doc.TmplOwnerCode;
			tr.TmplVersion = resp.Doc.TmplVersion;
			trResp = GetTmpl(mc, tr);
			if (trResp.Code == (int)Err.OK)
			{
				resp.Doc.AutoEdition = trResp.AutoEdition;
				resp.Doc.ForbidEdition = trResp.ForbidEdition;
			}

			return resp;
		}
		#endregion
	}
}
