// Stand-in for the document-exchange SOAP service (SdoWebServices, namespace http://localhost,
// document/literal wrapped) and its global-template service (Template): a console server that
// answers the operations the client calls, from its own store. Start:
//   mono SdoServer.exe [--prefix http://HOST:PORT/ ...] [--ettn URL]
// --prefix may be given more than once (default http://127.0.0.1:9082/); any path under a prefix
// takes SOAP posts, and GET doc/ID gives a document by the web id of its link. --ettn hands the
// waybill operations on to a waybill exchange at URL (its send and receive JSON methods).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Loopback;
using Newtonsoft.Json;
using static Loopback.Soap;

namespace SdoServer
{
	public class Program
	{
		readonly Store _Store = new Store();
		readonly Templates _Templates = new Templates();
		readonly HttpListener _Listener = new HttpListener();
		readonly string _Ettn;

		public static void Main(string[] args)
		{
			var prefixes = new List<string>();
			string ettn = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--prefix")
					prefixes.Add(args[i + 1]);
				else if (args[i] == "--ettn")
					ettn = args[i + 1];
			}
			if (prefixes.Count == 0)
				prefixes.Add("http://127.0.0.1:9082/");
			var server = new Program(prefixes, ettn);
			Console.WriteLine("SdoServer listening on " + string.Join(" ", prefixes));
			server.Run();
		}

		public Program(IEnumerable<string> prefixes, string ettn)
		{
			foreach (var p in prefixes)
				_Listener.Prefixes.Add(p.EndsWith("/") ? p : p + "/");
			_Ettn = ettn;
			_Listener.Start();
		}

		public void Run()
		{
			Http.Serve(_Listener, Handle);
		}

		public void Stop()
		{
			_Listener.Stop();
		}

		void Handle(HttpListenerContext ctx)
		{
			try
			{
				if (ctx.Request.HttpMethod == "GET")
					GetDoc(ctx);
				else
					Soap(ctx);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				try
				{
					Http.Reply(ctx, 500, Fault(e.Message), "text/xml; charset=utf-8");
				}
				catch (Exception)
				{
				}
			}
		}

		void GetDoc(HttpListenerContext ctx)
		{
			var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
			// GET of the service address itself gives its page, as an ASMX service does (/svc/checksdo).
			if (path.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase))
			{
				// The page holds only the path and ignores the query, so "?wsdl" gets the same
				// bare page here, unlike an ASMX service, whose page lists its operations and
				// which answers "?wsdl" with the service description.
				Http.Reply(ctx, 200, Encoding.UTF8.GetBytes("<html><body>" + WebUtility.HtmlEncode(path) + "</body></html>"), "text/html; charset=utf-8");
				return;
			}
			int i = path.LastIndexOf("/doc/", StringComparison.OrdinalIgnoreCase);
			byte[] body = null;
			if (i >= 0)
			{
				try
				{
					body = _Store.WebDoc(path.Substring(i + 5), null, out _, out _, out _);
				}
				catch (SdoError)
				{
				}
			}
			Http.Reply(ctx, body == null ? 404 : 200, body ?? new byte[0], "application/octet-stream");
		}

		#region SOAP

		void Soap(HttpListenerContext ctx)
		{
			var req = new XmlDocument { XmlResolver = null };
			req.Load(ctx.Request.InputStream);
			var op = req.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body")
				.ChildNodes.OfType<XmlElement>().First();
			var args = op.ChildNodes.OfType<XmlElement>().GroupBy(e => e.LocalName).ToDictionary(g => g.Key, g => g.First());
			var links = ctx.Request.Url.GetLeftPart(UriPartial.Authority) + "/doc/";
			var outs = new List<KeyValuePair<string, object>>();
			object result = Call(op.LocalName, new Args(args), outs, links);
			outs.Insert(0, new KeyValuePair<string, object>(op.LocalName + "Result", result));
			Http.Reply(ctx, 200, Envelope(w =>
			{
				w.WriteStartElement(op.LocalName + "Response", Ns);
				foreach (var o in outs)
					Write(w, o.Key, o.Value);
				w.WriteEndElement();
			}), "text/xml; charset=utf-8");
		}

		class Args
		{
			readonly Dictionary<string, XmlElement> _A;
			public Args(Dictionary<string, XmlElement> a) { _A = a; }

			public string Str(string name) => _A.TryGetValue(name, out var e) ? e.InnerText : null;
			public byte[] Bytes(string name) => _A.ContainsKey(name) ? Convert.FromBase64String(Str(name)) : null;
			public long Long(string name) => long.Parse(Str(name) ?? "0", CultureInfo.InvariantCulture);

			public List<XmlElement> Items(string name) =>
				_A.TryGetValue(name, out var e) ? e.ChildNodes.OfType<XmlElement>().ToList() : null;

			public List<Contact> Contacts(string name) => Items(name)?.Select(c => new Contact
			{
				EMail = c["EMail", Ns]?.InnerText,
				EmailGuid = c["EmailGuid", Ns]?.InnerText,
				Phone = c["Phone", Ns]?.InnerText,
			}).ToList();
		}

		/// <summary>Runs an operation: its result, with its out values added to outs.</summary>
		object Call(string op, Args a, List<KeyValuePair<string, object>> outs, string links)
		{
			switch (op)
			{
				case "Send":
				case "SendVerDt":
				case "SendUrl":
					{
						string url = null, err = null;
						long ver = 0;
						int ret = Guard(() =>
						{
							var who = _Store.SignIn(a.Bytes("signedId"));
							ver = _Store.Accept(who, a.Bytes("messageOut"), a.Contacts("contactList"), out var webId);
							url = webId == null ? null : links + webId;
						}, out err);
						outs.Add(Out("textError", err));
						if (op != "Send")
							outs.Add(Out("verData", ver));
						if (op == "SendUrl")
							outs.Add(Out("urlDoc", url));
						return ret;
					}
				case "Receive":
					{
						byte[] block = null;
						int ret = Guard(() => block = _Store.Transfer(_Store.SignIn(a.Bytes("signedId")), a.Bytes("messageOut")), out var err);
						outs.Add(Out("messageIn", block));
						outs.Add(Out("textError", err));
						return ret;
					}
				case "ReceiveAll":
				case "ReceiveAllVer":
				case "ReceiveAllVerDt":
					{
						List<Item> items = null;
						bool more = false;
						long last = 0;
						int ret = Guard(() => items = _Store.List(_Store.SignIn(a.Bytes("signedId")), a.Bytes("messageOut"), out more, out last), out var err);
						outs.Add(Out("messagesIn", items?.Select(i => Rec("Message", Out("FileName", i.FileName), Out("Body", i.Block()))).ToArray()));
						outs.Add(Out("isExtMes", more));
						if (op != "ReceiveAll")
							outs.Add(Out("verPrg", null));
						outs.Add(Out("textError", err));
						if (op == "ReceiveAllVerDt")
							outs.Add(Out("verData", last));
						return ret;
					}
				case "GetDbId":
					return _Store.DbId;
				case "SendDocConf":
					return Guard(() => _Store.SetDocConf(_Store.SignIn(a.Bytes("signedId")), a.Str("prgType"), a.Str("charCode"), a.Str("prgId")), out _);
				case "RcvDocConf":
					{
						string charCode = null;
						int ret = Guard(() =>
						{
							var who = _Store.SignIn(a.Bytes("signedId"));
							charCode = _Store.DocConf(who.Code, null).FirstOrDefault(c => c.Value == a.Str("prgType")).Key;
						}, out _);
						outs.Add(Out("charCode", charCode));
						outs.Add(Out("rcvDefault", 0));
						outs.Add(Out("sendClient", null));
						return ret;
					}
				case "RcvDocConfCH":
					outs.Add(Out("listCh", _Store.DocConf(a.Str("edrpou") ?? string.Empty, a.Items("charCode")?.Select(e => e.InnerText))
						.Select(c => Rec("DocsConfig", Out("PrgType", c.Value))).ToArray()));
					return 0;
				case "PublishGlobalTemplate":
					{
						int ret = _Templates.Publish(a.Bytes("ediMessage"), out var xmlRes);
						outs.Add(Out("xmlRes", xmlRes));
						return ret;
					}
				case "SynchListTemplate":
				case "SynchListTemplateArh":
					outs.Add(Out("xml", _Templates.List(a.Long("TmplVer"))));
					return 0;
				case "GetTemplate":
					{
						var t = _Templates.Get(a.Str("pGlobalId"));
						outs.Add(Out("ediMessage", t));
						return t == null ? SdoError.NotFound : 0;
					}
				case "GetPrgId":
					outs.Add(Out("prgId", _Store.PrgIds(a.Str("edrpou"), a.Str("prgType"))));
					return 0;
				case "SendWebDoc":
					{
						string url = null;
						int ret = Guard(() => url = links + _Store.WebLink(a.Str("docId"), a.Contacts("mailList")), out _);
						outs.Add(Out("urlLink", url));
						return ret;
					}
				case "ReceiveWebDoc":
				case "ReceiveWebDocKvtSnd":
					{
						byte[] data = null;
						byte[][] kvts = null;
						DateTime time = DateTime.MinValue;
						long ver = 0;
						int ret = Guard(() => data = _Store.WebDoc(a.Str("docId"), op == "ReceiveWebDoc" ? null : a.Str("edrpou"), out kvts, out time, out ver), out _);
						outs.Add(Out("docData", data));
						outs.Add(Out("docDataKvtList", kvts));
						outs.Add(Out("timeToStore", time));
						outs.Add(Out("verData", ver));
						return ret;
					}
				case "SendETTN":
					return Ettn("send", new { Header = a.Bytes("Header"), CommandIn = a.Str("CommandIn"), Doc = a.Bytes("Doc"), Type = a.Str("Type") }, outs);
				case "ReceiveETTN":
					return Ettn("receive", new { Header = a.Bytes("Header"), Type = a.Str("Type"), Params = a.Str("Params"), Body = a.Str("Body") }, outs);
				default:
					throw new InvalidOperationException("Unknown operation " + op);
			}
		}

		/// <summary>Runs an action of the store: 0, or the code and text of its refusal.</summary>
		static int Guard(Action action, out string error)
		{
			error = null;
			try
			{
				action();
				return 0;
			}
			catch (SdoError e)
			{
				error = e.Message;
				return e.Code;
			}
		}

		class EttnResp
		{
			public int Result { get; set; }
			public int HttpStatusCode { get; set; }
			public string TextResult { get; set; }
			public string Command { get; set; }
		}

		/// <summary>Hands a waybill call on to the waybill exchange given by --ettn.</summary>
		int Ettn(string method, object req, List<KeyValuePair<string, object>> outs)
		{
			EttnResp resp;
			if (_Ettn == null)
				resp = new EttnResp { HttpStatusCode = 503, TextResult = "No waybill exchange is set (--ettn)" };
			else
				using (var wc = new WebClient())
				{
					wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
					var url = _Ettn.TrimEnd('/') + "/" + method;
					resp = JsonConvert.DeserializeObject<EttnResp>(Encoding.UTF8.GetString(wc.UploadData(url, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req)))));
				}
			outs.Add(Out("HttpStatusCode", resp.HttpStatusCode));
			outs.Add(Out("TextResult", resp.TextResult));
			outs.Add(Out("Command", resp.Command));
			return resp.Result;
		}

		#endregion
	}
}
