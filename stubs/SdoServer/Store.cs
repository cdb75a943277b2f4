// Stand-in for the document-exchange service: its store. What one taxpayer code sends is kept
// and handed to the code it is sent to; answers, delete receipts and rejects change the stored
// state. Everything lives in memory for as long as the server runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Loopback;

namespace SdoServer
{
	/// <summary>A refusal of the service: its result code and text.</summary>
	class SdoError : Exception
	{
		// Codes the client tells apart (SDOSvcManager): the addressee is no subscriber, the caller
		// is not registered, the document version is older than the stored one.
		public const int Abonent = unchecked((int)0x8300001D);
		public const int NotRegistered = unchecked((int)0x83000035);
		public const int OlderVersion = unchecked((int)0x83000050);
		// Other refusals: no such document or message, a request the service cannot read.
		public const int NotFound = unchecked((int)0x8300002A);
		public const int BadRequest = unchecked((int)0x83000001);

		public readonly int Code;

		public SdoError(int code, string message) : base(message)
		{
			Code = code;
		}
	}

	/// <summary>Who calls: the code and branch of the signed id, "code@branch@time".</summary>
	class Caller
	{
		public string Code;
		public string Dept;
		public string Key => Store.Key(Code, Dept);
	}

	class Contact
	{
		public string EMail, EmailGuid, Phone;
	}

	/// <summary>A document: its sender's header and payload, its parties and the answers to it.</summary>
	class Doc
	{
		public string FileName;
		public string WebId;
		public TransHeader Header;
		public byte[] Payload;
		public string Sender;
		public long Ver;
		public DateTime Time;
		public HashSet<string> Parties = new HashSet<string>();
		public List<Item> Answers = new List<Item>();
		public List<Contact> Contacts = new List<Contact>();
	}

	/// <summary>One message in one mailbox: a document or an answer to it.</summary>
	class Item
	{
		public Doc Doc;
		public string AnsFileName;
		public string Owner;
		public string From;
		public TransHeader Header;
		public byte[] Payload;
		public long Ver;
		public bool Deleted;
		public bool Rejected;

		public string FileName => AnsFileName ?? Doc.FileName;

		/// <summary>The block the addressee gets: the service's header with the item's version, then the payload.</summary>
		public byte[] Block()
		{
			var hd = new TransHeader(Header);
			hd["VER_DATA"] = Ver.ToString();
			return hd.ToBlock(Payload);
		}
	}

	class Store
	{
		// Message types of the transport header (LibEdi.TZPMsgType).
		const int MsgDoc = 1, MsgKvt = 2, MsgAns = 3, MsgMultiSided = 33, CmdLst = 100, OrgPrt = 120, UniPtnRefBook = 121, RejectToSender = 123;
		const int PageSize = 100;
		const int StoreDays = 90;

		readonly object _Lock = new object();
		long _Ver;
		readonly HashSet<string> _Known = new HashSet<string>();
		readonly Dictionary<string, Doc> _Docs = new Dictionary<string, Doc>();
		readonly List<Item> _Items = new List<Item>();
		readonly Dictionary<string, List<XmlElement>> _Cards = new Dictionary<string, List<XmlElement>>();
		readonly Dictionary<string, SortedSet<string>> _PrgIds = new Dictionary<string, SortedSet<string>>();
		readonly Dictionary<string, string> _DocConf = new Dictionary<string, string>();

		/// <summary>The id of this store's database; a new store is a new database.</summary>
		public readonly long DbId = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;

		public static string Key(string code, string dept) => (code ?? string.Empty) + "@" + (dept ?? string.Empty);

		#region Callers

		/// <summary>
		/// Reads the signed id: a signature that holds, over "code@branch@time", by a certificate of
		/// that code. The code is registered from then on.
		/// </summary>
		public Caller SignIn(byte[] signedId)
		{
			var s = signedId == null ? null : Signed.Open(signedId);
			if (s == null)
				throw new SdoError(SdoError.NotRegistered, "Ідентифікатор не прийнято: підпис не перевірено");
			var parts = Encoding.UTF8.GetString(s.Content).Split('@');
			if (parts.Length != 3 || !s.IsOf(parts[0]))
				throw new SdoError(SdoError.NotRegistered, "Ідентифікатор не прийнято: код не належить підписувачу");
			lock (_Lock)
				_Known.Add(parts[0]);
			return new Caller { Code = parts[0], Dept = parts[1] };
		}

		bool IsKnown(string code)
		{
			return !string.IsNullOrEmpty(code) && _Known.Contains(code);
		}

		/// <summary>Reads the header of a message, signed or not; a signed one must be signed by its sender.</summary>
		TransHeader Open(Caller who, byte[] message, out byte[] payload)
		{
			var hd = TransHeader.Parse(message, out payload);
			if (hd == null)
			{
				var s = Signed.Open(message);
				hd = s == null ? null : TransHeader.Parse(s.Content, out payload);
				if (hd != null && !s.IsOf(hd.Get("EDRPOU")))
					throw new SdoError(SdoError.NotRegistered, "Повідомлення підписано не відправником");
			}
			if (hd == null)
				throw new SdoError(SdoError.BadRequest, "Повідомлення без транспортного заголовка");
			if (hd.Get("EDRPOU") != who.Code)
				throw new SdoError(SdoError.NotRegistered, "Відправник повідомлення не відповідає ідентифікатору");
			var prgId = hd.Get("PRG_ID");
			if (prgId != null)
			{
				var key = who.Code + "|" + hd.Get("PRG_TYPE");
				if (!_PrgIds.TryGetValue(key, out var ids))
					_PrgIds[key] = ids = new SortedSet<string>();
				ids.Add(prgId);
			}
			return hd;
		}

		static int Type(TransHeader hd) => int.TryParse(hd.Get("DOC_TYPE"), out var t) ? t : 0;

		#endregion

		#region Messages

		/// <summary>
		/// Takes a message from the caller: a document, an answer to one, a delete receipt, a reject,
		/// or the caller's organisation card. Gives the document's version and, for documents and
		/// answers, the document's web id.
		/// </summary>
		public long Accept(Caller who, byte[] message, IEnumerable<Contact> contacts, out string webId)
		{
			webId = null;
			lock (_Lock)
			{
				var hd = Open(who, message, out var payload);
				switch (Type(hd))
				{
					case MsgDoc:
						return SendDoc(who, hd, payload, contacts, out webId);
					// A receipt without content the caller sends to itself deletes; any other is an answer.
					case MsgKvt when payload.Length == 0:
						return Delete(who, hd, false);
					case MsgKvt:
					case MsgAns:
					case MsgMultiSided:
						return SendAns(who, hd, payload, contacts, out webId);
					case RejectToSender:
						return Delete(who, hd, true);
					case OrgPrt:
						return PutCard(who, hd, payload);
					default:
						throw new SdoError(SdoError.BadRequest, "Невідомий тип повідомлення " + hd.Get("DOC_TYPE"));
				}
			}
		}

		long SendDoc(Caller who, TransHeader hd, byte[] payload, IEnumerable<Contact> contacts, out string webId)
		{
			var fileName = hd.Get("FILENAME");
			var rcv = hd.Get("RCV_EDRPOU");
			if (fileName == null)
				throw new SdoError(SdoError.BadRequest, "Не вказано ім'я файлу");
			if (!IsKnown(rcv))
				throw new SdoError(SdoError.Abonent, "Абонента " + rcv + " не зареєстровано в сервісі");
			if (_Docs.ContainsKey(fileName))
				throw new SdoError(SdoError.BadRequest, "Документ " + fileName + " вже надіслано");

			var doc = new Doc
			{
				FileName = fileName,
				WebId = Guid.NewGuid().ToString("N").ToUpper(),
				Header = new TransHeader(hd),
				Payload = payload,
				Sender = who.Key,
				Ver = ++_Ver,
				Time = DateTime.Now,
			};
			doc.Header["REQ_DCTP"] = "1";
			doc.Parties.Add(who.Key);
			doc.Parties.Add(Key(rcv, hd.Get("RCV_DEPT")));
			if (contacts != null)
				doc.Contacts.AddRange(contacts);
			_Docs.Add(fileName, doc);
			// A document sent only as a link goes to no mailbox.
			if (hd.Get("ONLYHREF") == null)
				_Items.Add(new Item { Doc = doc, Owner = Key(rcv, hd.Get("RCV_DEPT")), From = who.Code, Header = doc.Header, Payload = payload, Ver = doc.Ver });
			webId = doc.WebId;
			return doc.Ver;
		}

		/// <summary>
		/// An answer goes from a party of the document to the code in its header; the header the
		/// addressee gets names the answer's addressee as EDRPOU and its sender as RCV_EDRPOU, as
		/// the document's own header does.
		/// </summary>
		long SendAns(Caller who, TransHeader hd, byte[] payload, IEnumerable<Contact> contacts, out string webId)
		{
			var fileName = hd.Get("FILENAME");
			var ansFileName = hd.Get("ANSWERID");
			var rcv = hd.Get("RCV_EDRPOU");
			if (fileName == null || !_Docs.TryGetValue(fileName, out var doc) || !doc.Parties.Contains(who.Key))
				throw new SdoError(SdoError.NotFound, "Документ " + fileName + " не знайдено");
			if (ansFileName == null)
				throw new SdoError(SdoError.BadRequest, "Не вказано ім'я файлу відповіді");
			if (!IsKnown(rcv))
				throw new SdoError(SdoError.Abonent, "Абонента " + rcv + " не зареєстровано в сервісі");
			var ver = hd.GetLong("VER_DATA");
			if (ver != null && ver < doc.Ver)
				throw new SdoError(SdoError.OlderVersion, "Версія документа застаріла");

			var delivered = new TransHeader(hd);
			delivered.Set("EDRPOU", rcv);
			delivered.Set("DEPT", hd.Get("RCV_DEPT"));
			delivered.Set("SND_NAME", hd.Get("RCV_NAME"));
			delivered.Set("RCV_EDRPOU", who.Code);
			delivered.Set("RCV_DEPT", who.Dept);
			delivered.Set("RCV_NAME", hd.Get("SND_NAME"));
			delivered.Remove("REQ_DCTP");

			doc.Ver = ++_Ver;
			var item = new Item { Doc = doc, AnsFileName = ansFileName, Owner = Key(rcv, hd.Get("RCV_DEPT")), From = who.Code, Header = delivered, Payload = payload, Ver = doc.Ver };
			doc.Answers.Add(item);
			doc.Parties.Add(item.Owner);
			if (contacts != null)
				doc.Contacts.AddRange(contacts);
			if (hd.Get("ONLYHREF") == null)
				_Items.Add(item);
			webId = doc.WebId;
			return doc.Ver;
		}

		/// <summary>
		/// A delete receipt (or a reject) the caller sends to itself: the document, or with ANSWERID
		/// the answer, leaves the caller's mailbox.
		/// </summary>
		long Delete(Caller who, TransHeader hd, bool reject)
		{
			var fileName = hd.Get("FILENAME");
			var ansFileName = hd.Get("ANSWERID");
			var found = _Items.Where(i => !i.Deleted && i.Owner == who.Key && i.Doc.FileName == fileName && i.AnsFileName == ansFileName).ToList();
			if (found.Count == 0)
				throw new SdoError(SdoError.NotFound, "Повідомлення " + (ansFileName ?? fileName) + " не знайдено");
			foreach (var item in found)
			{
				item.Deleted = true;
				item.Rejected = reject;
			}
			return found[0].Doc.Ver;
		}

		/// <summary>The mailbox of the caller from a version on, a page at a time.</summary>
		public List<Item> List(Caller who, byte[] cmd, out bool more, out long lastVer)
		{
			lock (_Lock)
			{
				var hd = Open(who, cmd, out _);
				if (Type(hd) != CmdLst)
					throw new SdoError(SdoError.BadRequest, "Невідома команда " + hd.Get("DOC_TYPE"));
				var from = hd.GetLong("VER_DATA") ?? -1;
				var fileName = hd.Get("GET_KVT_FILENAME");
				var key = Key(who.Code, hd.Get("DEPT"));
				var all = _Items.Where(i => !i.Deleted && i.Owner == key && i.Ver > from && (fileName == null || i.Doc.FileName == fileName))
					.OrderBy(i => i.Ver).ToList();
				more = all.Count > PageSize;
				var page = all.Take(PageSize).ToList();
				lastVer = page.Count > 0 ? page[page.Count - 1].Ver : Math.Max(from, 0);
				return page;
			}
		}

		#endregion

		#region Web documents

		public string WebLink(string fileName, IEnumerable<Contact> contacts)
		{
			lock (_Lock)
			{
				if (fileName == null || !_Docs.TryGetValue(fileName, out var doc))
					throw new SdoError(SdoError.NotFound, "Документ " + fileName + " не знайдено");
				if (contacts != null)
					doc.Contacts.AddRange(contacts);
				return doc.WebId;
			}
		}

		/// <summary>The document by its web id, with the answers to it (only those of kvtSender when given).</summary>
		public byte[] WebDoc(string webId, string kvtSender, out byte[][] kvts, out DateTime timeToStore, out long ver)
		{
			lock (_Lock)
			{
				var doc = _Docs.Values.FirstOrDefault(d => string.Equals(d.WebId, webId, StringComparison.OrdinalIgnoreCase));
				if (doc == null)
					throw new SdoError(SdoError.NotFound, "Документ " + webId + " не знайдено");
				kvts = doc.Answers.Where(a => kvtSender == null || a.From == kvtSender).Select(a => a.Block()).ToArray();
				timeToStore = doc.Time.AddDays(StoreDays);
				ver = doc.Ver;
				return new Item { Doc = doc, Header = doc.Header, Payload = doc.Payload, Ver = doc.Ver }.Block();
			}
		}

		#endregion

		#region Organisation cards

		long PutCard(Caller who, TransHeader hd, byte[] payload)
		{
			var xml = new XmlDocument { XmlResolver = null };
			try
			{
				xml.Load(new MemoryStream(payload));
			}
			catch (XmlException e)
			{
				throw new SdoError(SdoError.BadRequest, e.Message);
			}
			var card = xml.DocumentElement;
			if (card?.Name != "CONTRINFO" || card["EDRPOU"]?.InnerText != who.Code)
				throw new SdoError(SdoError.BadRequest, "Картка організації не відповідає відправнику");
			var key = Key(who.Code, card["DEPT"]?.InnerText);
			if (!_Cards.TryGetValue(key, out var cards))
				_Cards[key] = cards = new List<XmlElement>();
			cards.Insert(0, card);
			return ++_Ver;
		}

		/// <summary>
		/// Answers a request block: for the partner reference book, the cards asked for (by code and
		/// branch, or by individual tax number), each with its earlier versions when HISTORY is 1.
		/// </summary>
		public byte[] Transfer(Caller who, byte[] block)
		{
			lock (_Lock)
			{
				var hd = Open(who, block, out var payload);
				if (Type(hd) != UniPtnRefBook)
					throw new SdoError(SdoError.BadRequest, "Невідома команда " + hd.Get("DOC_TYPE"));
				var req = new XmlDocument { XmlResolver = null };
				req.Load(new MemoryStream(payload));
				var res = new XmlDocument();
				res.AppendChild(res.CreateXmlDeclaration("1.0", "windows-1251", null));
				var root = res.AppendChild(res.CreateElement("CONTRINFORESPONSE"));
				foreach (XmlElement contr in req.SelectNodes("/CONTRINFOREQUEST/CONTR"))
				{
					var edrpou = contr["EDRPOU"]?.InnerText;
					var tax = contr["INDTAXNUM"]?.InnerText;
					var cards = edrpou != null
						? (_Cards.TryGetValue(Key(edrpou, contr["DEPT"]?.InnerText), out var c) ? c : null)
						: _Cards.Values.FirstOrDefault(l => l[0]["INDTAXNUM"]?.InnerText == tax);
					if (cards == null)
						continue;
					var info = (XmlElement)root.AppendChild(res.ImportNode(cards[0], true));
					if (contr["HISTORY"]?.InnerText == "1" && cards.Count > 1)
					{
						var hist = info.AppendChild(res.CreateElement("HISTORY"));
						foreach (var old in cards.Skip(1))
						{
							var h = hist.AppendChild(res.CreateElement("CONTRINFOHST"));
							foreach (XmlNode n in old.ChildNodes)
								h.AppendChild(res.ImportNode(n, true));
						}
					}
				}
				var ms = new MemoryStream();
				using (var w = new XmlTextWriter(ms, TransHeader.Enc))
					res.Save(w);
				var ret = new TransHeader();
				ret["DOC_TYPE"] = UniPtnRefBook.ToString();
				ret.Set("FILENAME", hd.Get("FILENAME"));
				ret["EDRPOU"] = who.Code;
				return ret.ToBlock(ms.ToArray());
			}
		}

		#endregion

		#region Program ids and document settings

		/// <summary>The program ids that came in the headers of a code's messages for a program type.</summary>
		public string[] PrgIds(string edrpou, string prgType)
		{
			lock (_Lock)
				return _PrgIds.TryGetValue(edrpou + "|" + prgType, out var ids) ? ids.ToArray() : new string[0];
		}

		/// <summary>The program type a code handles a form with (charCode), set by the code itself.</summary>
		public void SetDocConf(Caller who, string prgType, string charCode, string prgId)
		{
			lock (_Lock)
			{
				_DocConf[who.Code + "|" + charCode] = prgType;
				if (!string.IsNullOrEmpty(prgId))
				{
					if (!_PrgIds.TryGetValue(who.Code + "|" + prgType, out var ids))
						_PrgIds[who.Code + "|" + prgType] = ids = new SortedSet<string>();
					ids.Add(prgId);
				}
			}
		}

		public List<KeyValuePair<string, string>> DocConf(string edrpou, IEnumerable<string> charCodes)
		{
			lock (_Lock)
				return (charCodes ?? _DocConf.Keys.Where(k => k.StartsWith(edrpou + "|")).Select(k => k.Substring(edrpou.Length + 1)).ToList())
					.Where(c => _DocConf.ContainsKey(edrpou + "|" + c))
					.Select(c => new KeyValuePair<string, string>(c, _DocConf[edrpou + "|" + c])).ToList();
		}

		#endregion
	}
}
