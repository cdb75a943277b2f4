/*
 * Calls the remote service through ISdoSvc on behalf of an organisation identified by EDRPOU.
 * MakeSignedId must run first: it produces the signed identifier and the signed transport header
 * that the other calls send. RegRecv posts a signed registration request and returns when it
 * expires. Receive fetches one page of events with GetRcvList, then downloads each event's
 * document with ReceiveDoc. Transport and HTTP failures come back as codes and messages on the
 * response objects rather than as exceptions.
 */
using MELVILIA.Common;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi.Service.Models.Xchg;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace LibEdi.Service.Models.ETtn
{
	public class ETtnReceiver
	{
		/// <summary>
		/// Posts the signed identifier, base64 encoded, to events/ettn. A non-OK transport result,
		/// a non-2xx status or an expiration date that does not parse each yield EException with a
		/// message.
		/// </summary>
		public ETtnRegRcvResp RegRecv(ISdoSvc sdo, byte[] signedId, byte[] signedTransHd)
		{
			ETtnRegRcvResp ret = new ETtnRegRcvResp();

			ETtnCbdRegRecvReq req = new ETtnCbdRegRecvReq()
			{
				SignedId = Convert.ToBase64String(signedId),
			};

			int httpStatus;
			string protoMsg;
			string body;

			// відправка
			if (sdo.SdoReceiveETTN(signedTransHd, "POST", "events/ettn", JsonConvert.SerializeObject(req),
					out httpStatus, out protoMsg, out body) != (int)Errors.EOK)
			{
				ret.Code = Errors.EException;
				ret.Message = string.Join(" ", Msg.MsgServerError, protoMsg);
				return ret;
			}

			if (httpStatus < 200 || httpStatus > 299)
			{
				ret.Code = Errors.EException;
				ret.Message = string.Join(" ", Msg.MsgCbdError, httpStatus.ToString(), protoMsg);
				return ret;
			}

			ETtnCbdRegRecvResp regRes = JsonConvert.DeserializeObject<ETtnCbdRegRecvResp>(body);

			if (string.IsNullOrEmpty(regRes.ExpiresOn) ||
				!DateTime.TryParse(regRes.ExpiresOn, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime outDT))
			{
				ret.Code = Errors.EException;
				ret.Message = "Invalid responce, date: " + regRes.ExpiresOn;
				return ret;
			}

			ret.ExpiresOn = outDT;

			return ret;
		}

		/// <summary>
		/// receiving docs from server
		/// </summary>
		public ETtnRcvResp Receive(ISdoSvc sdo, ETtnRcvReq req, byte[] signedTransHd)
		{
			ETtnRcvResp ret = new ETtnRcvResp();

			// The page size is clamped: 0 or a negative value becomes 50, 5000 becomes 1000, and
			// 200 is kept.
			int checkedLimit = req.Limit;

			if (checkedLimit < 1)
			{
				checkedLimit = 50;
			}
			else if (checkedLimit > 1000)
			{
				checkedLimit = 1000;
			}

			// отримання списку ттн
			ETtnCbdRcvList list = GetRcvList(sdo, req.Edrpou, req.Cursor, checkedLimit, signedTransHd);

			if (!list.Result)
			{
				ret.Code = Errors.EException;
				ret.Message = list.Message;
				return ret;
			}

			// An empty page leaves Items null and HasMore false.
			if (list.Items == null || !list.Items.Any())
			{
				ret.HasMore = false;
				return ret;
			}

			foreach (ETtnCbdRcvListItem item in list.Items)
			{
				// Each document is fetched on its own. A failed download is recorded as EException
				// on that item and does not stop the loop or fail the whole response.
				ETtnCbdRcvDoc doc = ReceiveDoc(sdo, req.Edrpou, item.DocumentId, signedTransHd);

				if (ret.Items == null)
				{
					ret.Items = new List<ETtnRcvListItem>();
				}

				ret.Items.Add(new ETtnRcvListItem()
				{
					Code = doc.Result ? Errors.EOK : Errors.EException,
					Message = doc.Message,
					ActorEdrpou = item.ActorEdrpou,
					DocumentId = item.DocumentId,
					EventType = item.EventType,
					Id = item.Id,
					ObjectId = item.ObjectId,
					ObjectState = item.ObjectState,
					ObjectType = item.ObjectType,
					Timestamp = item.Timestamp,
					MimeType = doc.MimeType,
					Type = doc.Type,
					Url = doc.Url,
					Body = doc.Data,
				});
			}

			// A full page signals more events: with limit 50, 50 items give HasMore true and 37
			// give false.
			ret.HasMore = list.Items.Count() == checkedLimit;

			return ret;
		}

		/// <summary>
		/// making header node for cbd call
		/// </summary>
		public ResponseBase MakeSignedId(
			MeCallCtx mc, 
			string edrpou, 
			string dept, 
			byte[] cert, 
			byte[] key, 
			CryptoTokenId token, 
			string password,
			out byte[] signedId, 
			out byte[] signedTransHd)
		{
			ResponseBase ret = new ResponseBase();
			TTransHd transHd;

			// The header takes its program identifiers from the call context and carries the
			// organisation's EDRPOU and department.
			transHd = TTransHd.GetDefault(
				mc.TransHdPrgType,
				mc.TransHdPrgVer,
				mc.TransHdApiPrgType,
				mc.TransHdApiPrgVer,
				TZPMsgType.enZPMsgNot);
			transHd.EDRPOU = edrpou;
			transHd.DEPT = dept;

			// Both outputs start null. A failure in the first signature leaves both null, and a
			// failure in the second leaves signedId set but signedTransHd null.
			signedId = null;
			signedTransHd = null;

			// підписання id
			PtnSignResp signPOCID = Crypto.MakePtnSign(new PtnSignReq()
			{
				Body = Encoding.UTF8.GetBytes(edrpou),
				Cert = cert,
				Key = key,
				Token = token,
				Password = password,
				CheckSignerEdrpou = false,
			});

			if (signPOCID.Code != Errors.EOK)
			{
				ret.Code = signPOCID.Code;
				ret.Message = signPOCID.Message;
				return ret;
			}
			else
			{
				signedId = signPOCID.Body;
			}

			// підпис трансп заголовка
			GovSignResp signedBlock = Crypto.MakeGovSign(null, new GovSignReq()
			{
				Body = transHd.MakeBlock(),
				Cert = cert,
				Key = key,
				Token = token,
				Password = password,
				OCSP = false, // без ОЦСП
				TSP = false // без мітки часу
			}, null);

			if (signedBlock.Code != Errors.EOK)
			{
				ret.Code = signedBlock.Code;
				ret.Message = signedBlock.Message;
				return ret;
			}
			else
			{
				signedTransHd = signedBlock.Body;
			}
		
			return ret;
		}
	

		/// <summary>
		/// отримання списку ттн
		/// </summary>
		private ETtnCbdRcvList GetRcvList(ISdoSvc sdo, string orgEdrpou, string cbdCursor, int limit, byte[] signedTransHd)
		{
			// Lists events with GET. Values are appended to the query as they are, and a null
			// cursor gives an empty cursor parameter.
			ETtnCbdRcvList ret = new ETtnCbdRcvList();
			int httpStatus;
			string protoMsg;
			string body;

			// відправка
			if (sdo.SdoReceiveETTN(
				signedTransHd, 
				"GET", 
				"events/ettn" + "?edrpou=" + orgEdrpou + "&limit=" + limit.ToString() + "&cursor=" + cbdCursor, 
				null,
				out httpStatus, 
				out protoMsg, 
				out body) != (int)Errors.EOK)
			{
				ret.Result = false;
				ret.Message = string.Join(" ", Msg.MsgServerError, protoMsg);
				return ret;
			}

			if (httpStatus < 200 || httpStatus > 299)
			{
				ret.Result = false;
				ret.Message = string.Join(" ", Msg.MsgCbdError, httpStatus.ToString(), protoMsg);
				return ret;
			}

			ret.Result = true;

			// An empty body still counts as success, with Items left null, which Receive treats as
			// an empty page.
			if (!string.IsNullOrEmpty(body))
			{
				ret.Items = JsonConvert.DeserializeObject<List<ETtnCbdRcvListItem>>(body);
			}

			return ret;
		}

		/// <summary>
		/// Отримання ттн
		/// </summary>
		public ETtnCbdRcvDoc ReceiveDoc(ISdoSvc sdo, string orgEdrpou, string documentId, byte[] signedTransHd)
		{
			// Works in two steps: a POST to events/ettn/document/{id} returns the document's URL
			// and a token, then DonwloadByUrl fetches the bytes with that token. Every exception
			// is caught, so the caller always gets a result with Result and Message set.
			ETtnCbdRcvDoc ret = new ETtnCbdRcvDoc();

			try
			{
				ETtnCbdRcvDocReq req = new ETtnCbdRcvDocReq()
				{
					Edrpou = orgEdrpou
				};

				int httpStatus;
				string protoMsg;
				string resp;

				// відправка
				if (sdo.SdoReceiveETTN(
					signedTransHd,
					"POST",
					"events/ettn" + "/document/" + documentId,
					JsonConvert.SerializeObject(req),
					out httpStatus,
					out protoMsg,
					out resp) != (int)Errors.EOK)
				{
					ret.Result = false;
					ret.Message = string.Join(" ", Msg.MsgServerError, protoMsg);
					return ret;
				}

				if (httpStatus < 200 || httpStatus > 299)
				{
					ret.Result = false;
					ret.Message = string.Join(" ", Msg.MsgCbdError, httpStatus.ToString(), protoMsg);
					return ret;
				}

				// десеріалізація відповіді
				ETtnCbdRcvDocResp result = JsonConvert.DeserializeObject<ETtnCbdRcvDocResp>(resp);
				
				// отримання doc
				ResponseBase downloadResp = sdo.DonwloadByUrl(result.Doc.Url, result.Token, out byte[] docResp);

				if (downloadResp.Code != Errors.EOK)
				{
					ret.Result = false;
					ret.Message = downloadResp.Message;
					return ret;
				}

				ret.MimeType = result.Doc.MimeType;
				ret.Type = result.Doc.Type;
				ret.Url = result.Doc.Url;
				ret.Data = docResp;

				ret.Result = true;
			}
			catch (WebException webEx)
			{
				ret.Result = false;

				try
				{
					// The server's error body is preferred as the message. Reading it may fail,
					// for example when there is no response; that failure is ignored so the status
					// fallback below applies.
					using (StreamReader sr = new StreamReader(webEx.Response.GetResponseStream(), Encoding.UTF8))
					{
						ret.Message = sr.ReadToEnd();
					}
				}
				catch
				{
					// ignored
				}

				if (string.IsNullOrEmpty(ret.Message))
				{
					ret.Message = string.Join(" ", ((int)webEx.Status).ToString(), webEx.Message);
				}
			}
			catch (Exception ex)
			{
				ret.Result = false;
				ret.Message = ex.Message;
			}

			return ret;
		}
	}

	#region HTTP

	/// <summary>
	/// Request body for RegRecv; the signed identifier goes under signedRegisterRequest.
	/// </summary>
	class ETtnCbdRegRecvReq
	{
		[JsonProperty("signedRegisterRequest")]
		public string SignedId { get; set; }
	}
	
	// Тіло відповіді {"expirationDate":"2021-10-30T15:17:06+02:00"}
	class ETtnCbdRegRecvResp
	{
		/// <summary>
		/// Строк действия токена
		/// </summary>
		[JsonProperty("expirationDate")]
		public string ExpiresOn { get; set; }
	}

	#endregion
}
