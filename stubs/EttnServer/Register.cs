// Stand-in for the electronic-waybill register, as the exchange hands it the client's calls
// (LibEdi.Service.Models.ETtn: ETtnDocSend, ETtnAppSend, ETtnReceiver). Every call carries the
// caller's signed transport header; the caller is the header's EDRPOU (the signer's code where the
// header names none), which must be the signer's. A caller registers with a signed register request
// (POST events/ettn) and is given a token for a day; every other call needs that token. Waybills,
// appendices and their documents are kept; each change is an event for the waybill's other actors,
// who list their events (GET events/ettn) and take a document's link and download token
// (POST events/ettn/document/ID).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Loopback;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EttnServer
{
	/// <summary>A refusal of the register: the HTTP status it answers with, and why.</summary>
	class CbdError : Exception
	{
		public readonly int Status;

		public CbdError(int status, string message) : base(message)
		{
			Status = status;
		}
	}

	/// <summary>The answer of the exchange's send and receive methods: the register's status, text and JSON body.</summary>
	public class Answer
	{
		public int Result;
		public int HttpStatusCode;
		public string TextResult;
		public string Command;
	}

	class Document
	{
		public string Id, WaybillId, Type, MimeType;
		public byte[] Data;
	}

	class Waybill
	{
		public string Id, Status;
		public List<KeyValuePair<string, string>> Actors;

		/// <summary>True when code is an actor of the waybill, in one of roles where any are named.</summary>
		public bool Has(string code, params string[] roles) => Actors.Any(a => a.Key == code && (roles.Length == 0 || roles.Contains(a.Value)));
	}

	class Appendix
	{
		public string Id, WaybillId, Sender, DocumentId;
		public JObject Receipt;
	}

	class Event
	{
		public long Seq;
		public string Receiver;
		public JObject Item;
	}

	class Register
	{
		static readonly TimeSpan RegistrationLife = TimeSpan.FromDays(1);
		static readonly TimeSpan DownloadLife = TimeSpan.FromMinutes(10);

		readonly object _Lock = new object();
		readonly TokenHost _Tokens;
		readonly Dictionary<string, string> _Registered = new Dictionary<string, string>();
		readonly Dictionary<string, Waybill> _Waybills = new Dictionary<string, Waybill>();
		readonly Dictionary<string, Appendix> _Appendices = new Dictionary<string, Appendix>();
		readonly Dictionary<string, Document> _Documents = new Dictionary<string, Document>();
		readonly List<Event> _Events = new List<Event>();
		long _LastEvent;

		public Register(TokenHost tokens)
		{
			_Tokens = tokens;
		}

		/// <summary>type TTN or TTNCANCEL: a waybill; REFDOC or REFDOCCANCEL: an appendix. commandIn is the register's request.</summary>
		public Answer Send(byte[] header, string commandIn, byte[] doc, string type, string baseUrl)
		{
			return Answer(() =>
			{
				var caller = Authorized(header);
				var cmd = JObject.Parse(commandIn ?? "");
				switch (type)
				{
					case "TTN":
					case "TTNCANCEL":
						return SendWaybill(caller, cmd, doc, type == "TTNCANCEL", baseUrl);
					case "REFDOC":
						return SendAppendix(caller, cmd, doc, baseUrl);
					case "REFDOCCANCEL":
						return CancelAppendix(caller, cmd, doc);
					default:
						throw new CbdError(400, "Unknown type " + type);
				}
			});
		}

		/// <summary>method and prms (path and query) name the register's resource; body is its JSON request.</summary>
		public Answer Receive(byte[] header, string method, string prms, string body, string baseUrl)
		{
			return Answer(() =>
			{
				var parts = (prms ?? "").Split(new[] { '?' }, 2);
				var path = parts[0].Trim('/');
				var query = Query(parts.Length > 1 ? parts[1] : "");
				if (method == "POST" && path == "events/ettn")
					return Subscribe(header, JObject.Parse(body ?? ""));
				var caller = Authorized(header);
				if (method == "GET" && path == "events/ettn")
					return Events(caller, query);
				if (method == "POST" && path.StartsWith("events/ettn/document/"))
					return DocumentLink(caller, path.Substring("events/ettn/document/".Length), JObject.Parse(body ?? ""), baseUrl);
				throw new CbdError(404, "No resource " + method + " " + path);
			});
		}

		/// <summary>A kept document, for a download token given for it.</summary>
		public Document File(string id, string token)
		{
			lock (_Lock)
			{
				if (!_Documents.TryGetValue(id, out var d))
					throw new CbdError(404, "No document " + id);
				if (!_Tokens.Check(token, null, "download", id))
					throw new CbdError(401, "The ETTN-TOKEN does not open document " + id);
				return d;
			}
		}

		Answer Answer(Func<JToken> call)
		{
			lock (_Lock)
			{
				try
				{
					return new Answer { HttpStatusCode = 200, TextResult = "OK", Command = call().ToString(Formatting.None) };
				}
				catch (Exception e) when (e is CbdError || e is JsonException || e is FormatException)
				{
					int status = (e as CbdError)?.Status ?? 400;
					return new Answer
					{
						HttpStatusCode = status,
						TextResult = e.Message,
						Command = new JObject { ["code"] = status, ["message"] = e.Message }.ToString(Formatting.None),
					};
				}
			}
		}

		/// <summary>The caller: the header's EDRPOU, which must be its signer's, or else the signer's code.</summary>
		static string Caller(byte[] header)
		{
			var s = Signed.Open(header) ?? throw new CbdError(401, "The transport header is not signed or its signature does not hold");
			var hd = TransHeader.Parse(s.Content) ?? throw new CbdError(400, "The signed data is not a transport header");
			hd.TryGetValue("EDRPOU", out var code);
			if (string.IsNullOrEmpty(code))
				code = s.Code;
			else if (!s.IsOf(code))
				throw new CbdError(403, $"The header's EDRPOU {code} is not its signer's ({s.Code})");
			if (string.IsNullOrEmpty(code))
				throw new CbdError(403, "The signer's certificate carries no taxpayer code");
			return code;
		}

		string Authorized(byte[] header)
		{
			var code = Caller(header);
			if (!_Registered.TryGetValue(code, out var token) || !_Tokens.Check(token, code, "ettn"))
				throw new CbdError(401, $"No registration for {code}: register first (POST events/ettn)");
			return code;
		}

		/// <summary>POST events/ettn: the signed register request holds the caller's code, signed by the caller.</summary>
		JToken Subscribe(byte[] header, JObject req)
		{
			var code = Caller(header);
			var signedReq = (string)req["signedRegisterRequest"];
			if (string.IsNullOrEmpty(signedReq))
				throw new CbdError(400, "No signedRegisterRequest");
			var reg = Signed.Open(Convert.FromBase64String(signedReq)) ?? throw new CbdError(401, "The register request is not signed or its signature does not hold");
			var regCode = Encoding.UTF8.GetString(reg.Content).Trim();
			if (regCode != code || !reg.IsOf(regCode))
				throw new CbdError(403, $"The register request names {regCode}; its signer is {reg.Code}, the caller {code}");
			_Registered[code] = _Tokens.Issue(code, "ettn", null, RegistrationLife, out var expires);
			return new JObject { ["expirationDate"] = expires.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture) };
		}

		/// <summary>
		/// A new waybill (status originatorSigned, no id, sent by its ORIGINATOR), a stage of one
		/// (transporterSigned or "" by its TRANSPORTER, recipientSigned by its RECIPIENT or CUSTOMER)
		/// or its cancel (by its ORIGINATOR).
		/// </summary>
		JToken SendWaybill(string caller, JObject cmd, byte[] doc, bool cancel, string baseUrl)
		{
			var status = (string)cmd["status"];
			var id = (string)cmd["id"];
			var docInfo = CheckDocument(cmd, doc);
			Waybill w;
			string eventType;
			if (!cancel && status == "originatorSigned")
			{
				if (!string.IsNullOrEmpty(id))
					throw new CbdError(400, "A new waybill has no id");
				w = new Waybill
				{
					Id = Guid.NewGuid().ToString(),
					Actors = (cmd["payload"]?["actors"] as JArray ?? new JArray())
						.Select(a => new KeyValuePair<string, string>((string)a["edrpou"], (string)a["role"]))
						.Where(a => !string.IsNullOrEmpty(a.Key)).ToList(),
				};
				if (!w.Has(caller, "ORIGINATOR"))
					throw new CbdError(403, caller + " is not the waybill's ORIGINATOR");
				_Waybills[w.Id] = w;
				eventType = "created";
			}
			else
			{
				if (cancel != (status == "canceled"))
					throw new CbdError(400, $"Status {status} does not go with this type");
				string[] roles;
				switch (status)
				{
					case "canceled": roles = new[] { "ORIGINATOR" }; break;
					case "transporterSigned": case "": roles = new[] { "TRANSPORTER" }; break;
					case "recipientSigned": roles = new[] { "RECIPIENT", "CUSTOMER" }; break;
					default: throw new CbdError(400, "Unknown status " + (status ?? "null"));
				}
				if (string.IsNullOrEmpty(id) || !_Waybills.TryGetValue(id, out w))
					throw new CbdError(404, "No waybill " + id);
				if (w.Status == "canceled")
					throw new CbdError(409, $"The waybill {id} is canceled");
				if (!w.Has(caller, roles))
					throw new CbdError(403, $"{caller} is not the waybill's {string.Join(" or ", roles)}");
				eventType = cancel ? "canceled" : "updated";
			}
			w.Status = status;
			var d = Keep(w.Id, docInfo, doc, baseUrl);
			cmd["id"] = w.Id;
			Notify(w, caller, d.Id, eventType, w.Id, status, "ttn");
			return cmd;
		}

		/// <summary>An appendix to a waybill that the caller is an actor of; refused (isCanceled) when the waybill is canceled.</summary>
		JToken SendAppendix(string caller, JObject cmd, byte[] doc, string baseUrl)
		{
			var ettnId = (string)cmd["ettnId"];
			var docInfo = CheckDocument(cmd, doc);
			if (string.IsNullOrEmpty((string)docInfo["type"]))
				throw new CbdError(400, "The document's type names no appendix kind");
			if (string.IsNullOrEmpty(ettnId) || !_Waybills.TryGetValue(ettnId, out var w))
				throw new CbdError(404, "No waybill " + ettnId);
			if (!w.Has(caller))
				throw new CbdError(403, caller + " is not an actor of the waybill " + ettnId);
			var id = (string)cmd["id"];
			if (string.IsNullOrEmpty(id))
				id = Guid.NewGuid().ToString();
			else if (_Appendices.ContainsKey(id))
				throw new CbdError(409, "The appendix " + id + " is registered already");
			cmd["id"] = id;
			cmd["isCanceled"] = w.Status == "canceled";
			if (w.Status == "canceled")
				return cmd;
			var d = Keep(w.Id, docInfo, doc, baseUrl);
			_Appendices[id] = new Appendix { Id = id, WaybillId = w.Id, Sender = caller, DocumentId = d.Id, Receipt = (JObject)cmd.DeepClone() };
			Notify(w, caller, d.Id, "created", id, "registered", "appendix");
			return cmd;
		}

		/// <summary>The withdrawal of an appendix by its sender.</summary>
		JToken CancelAppendix(string caller, JObject cmd, byte[] doc)
		{
			var id = (string)cmd["id"];
			CheckDocument(cmd, doc);
			if (string.IsNullOrEmpty(id) || !_Appendices.TryGetValue(id, out var a))
				throw new CbdError(404, "No appendix " + id);
			if (a.Sender != caller)
				throw new CbdError(403, caller + " did not send the appendix " + id);
			if (!(bool)a.Receipt["isCanceled"])
			{
				a.Receipt["isCanceled"] = true;
				Notify(_Waybills[a.WaybillId], caller, a.DocumentId, "canceled", id, "canceled", "appendix");
			}
			return a.Receipt;
		}

		/// <summary>GET events/ettn?edrpou=&amp;limit=&amp;cursor=: the caller's events after the cursor (an event id).</summary>
		JToken Events(string caller, Dictionary<string, string> query)
		{
			query.TryGetValue("edrpou", out var edrpou);
			if (edrpou != caller)
				throw new CbdError(403, $"The events of {edrpou} are not for {caller}");
			if (!query.TryGetValue("limit", out var l) || !int.TryParse(l, out var limit) || limit < 1 || limit > 1000)
				throw new CbdError(400, "limit must be 1 to 1000");
			long cursor = 0;
			if (query.TryGetValue("cursor", out var c) && c.Length > 0 && !long.TryParse(c, out cursor))
				throw new CbdError(400, "Bad cursor " + c);
			return new JArray(_Events.Where(e => e.Receiver == caller && e.Seq > cursor).Take(limit).Select(e => e.Item));
		}

		/// <summary>POST events/ettn/document/ID: the link of a document of a waybill the caller is an actor of, and a token to download it.</summary>
		JToken DocumentLink(string caller, string id, JObject req, string baseUrl)
		{
			if ((string)req["edrpou"] != caller)
				throw new CbdError(403, $"The request is for {(string)req["edrpou"]}, the caller is {caller}");
			if (!_Documents.TryGetValue(id, out var d))
				throw new CbdError(404, "No document " + id);
			if (!_Waybills[d.WaybillId].Has(caller))
				throw new CbdError(403, caller + " is not an actor of the document's waybill");
			return new JObject
			{
				["document"] = new JObject { ["mimeType"] = d.MimeType, ["type"] = d.Type, ["url"] = baseUrl + "files/" + d.Id },
				["token"] = _Tokens.Issue(caller, "download", d.Id, DownloadLife, out _),
			};
		}

		/// <summary>The request's document block, which must give the size of doc and the Base64 of its lower-case hex SHA-256.</summary>
		static JObject CheckDocument(JObject cmd, byte[] doc)
		{
			var docInfo = cmd["document"] as JObject ?? throw new CbdError(400, "No document block");
			if (doc == null)
				throw new CbdError(400, "No document");
			if ((int?)docInfo["size"] != doc.Length)
				throw new CbdError(400, $"The document's size is {doc.Length}, not {docInfo["size"]}");
			string hash;
			using (var sha = SHA256.Create())
				hash = string.Concat(sha.ComputeHash(doc).Select(b => b.ToString("x2")));
			if ((string)docInfo["signature"] != Convert.ToBase64String(Encoding.UTF8.GetBytes(hash)))
				throw new CbdError(400, "The document's signature is not its hash");
			return docInfo;
		}

		Document Keep(string waybillId, JObject docInfo, byte[] data, string baseUrl)
		{
			var d = new Document { Id = Guid.NewGuid().ToString(), WaybillId = waybillId, Type = (string)docInfo["type"], MimeType = (string)docInfo["mimeType"], Data = data };
			_Documents[d.Id] = d;
			docInfo["id"] = d.Id;
			docInfo["url"] = baseUrl + "files/" + d.Id;
			return d;
		}

		/// <summary>An event for each actor of the waybill but the sender.</summary>
		void Notify(Waybill w, string sender, string documentId, string eventType, string objectId, string state, string objectType)
		{
			foreach (var receiver in w.Actors.Select(a => a.Key).Where(k => k != sender).Distinct())
			{
				var seq = ++_LastEvent;
				_Events.Add(new Event
				{
					Seq = seq,
					Receiver = receiver,
					Item = new JObject
					{
						["id"] = seq.ToString(CultureInfo.InvariantCulture),
						["actorEdrpou"] = sender,
						["documentId"] = documentId,
						["eventType"] = eventType,
						["objectId"] = objectId,
						["objectState"] = state,
						["objectType"] = objectType,
						["timestamp"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
					},
				});
			}
		}

		static Dictionary<string, string> Query(string q)
		{
			var ret = new Dictionary<string, string>();
			foreach (var kv in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2)))
				ret[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
			return ret;
		}
	}
}
