// Stand-in for the tax authority's gateway, which can't be reached here: its document gate
// (Edi.DFSGate.Gate: Send, GetMessagesEx, Receive, Delete; Gate.cs) and its registration gate
// (Edi.DFSRKGate.SWinED: Post, List, Load, Mark, GetCertificate; Registry.cs), SOAP 1.1
// document/literal wrapped in namespace http://localhost, each on its own loopback port. A GET
// answers that the gate is there (what /svc/checkdfs asks). It keeps what it is sent in memory.
//
//   mono DfsServer.exe [gate port (9083)] [registration gate port (9084)]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Loopback;
using static Loopback.Soap;

namespace DfsServer
{
	public class Server : IDisposable
	{
		readonly HttpListener _Listener = new HttpListener();
		readonly Gate _Gate = new Gate();
		readonly Registry _Registry = new Registry();
		public readonly int GatePort, RkPort;

		public string GateUrl => "http://127.0.0.1:" + GatePort + "/";
		public string RkUrl => "http://127.0.0.1:" + RkPort + "/";

		public static void Main(string[] args)
		{
			var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 9083, args.Length > 1 ? int.Parse(args[1]) : 9084);
			server.Start();
			Console.WriteLine("DfsServer listening on " + server.GateUrl + " (gate) and " + server.RkUrl + " (registration gate)");
			new ManualResetEvent(false).WaitOne();
		}

		public Server(int gatePort, int rkPort)
		{
			GatePort = gatePort;
			RkPort = rkPort;
			_Listener.Prefixes.Add(GateUrl);
			_Listener.Prefixes.Add(RkUrl);
		}

		public void Start()
		{
			_Listener.Start();
			new Thread(() => Http.Serve(_Listener, Handle)) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_Listener.Close();
		}

		void Handle(HttpListenerContext ctx)
		{
			bool rk = ctx.Request.Url.Port == RkPort;
			try
			{
				if (ctx.Request.HttpMethod != "POST")
				{
					Http.Reply(ctx, 200, Encoding.UTF8.GetBytes(rk ? "SWinED" : "Gate"), "text/plain; charset=utf-8");
					return;
				}
				var req = new XmlDocument { XmlResolver = null };
				req.Load(ctx.Request.InputStream);
				var op = req.GetElementsByTagName("Body", SoapNs).OfType<XmlElement>().First().ChildNodes.OfType<XmlElement>().First();
				var outs = new List<KeyValuePair<string, object>>();
				var result = rk ? CallRk(op, outs) : CallGate(op, outs);
				Http.Reply(ctx, 200, Envelope(w =>
				{
					w.WriteStartElement(op.LocalName + "Response", Ns);
					w.WriteElementString(op.LocalName + "Result", Ns, result);
					foreach (var o in outs)
						Write(w, o.Key, o.Value);
					w.WriteEndElement();
				}), "text/xml; charset=utf-8");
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

		static XmlElement Arg(XmlElement e, string name) => e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == name);
		static string Str(XmlElement e, string name) => Arg(e, name)?.InnerText;
		static byte[] Bytes(XmlElement e, string name) => Arg(e, name) == null ? null : Convert.FromBase64String(Str(e, name));
		static int Int(XmlElement e, string name) => int.Parse(Str(e, name) ?? "0", CultureInfo.InvariantCulture);
		static List<XmlElement> Items(XmlElement e, string name) => Arg(e, name)?.ChildNodes.OfType<XmlElement>().ToList() ?? new List<XmlElement>();

		string CallGate(XmlElement op, List<KeyValuePair<string, object>> outs)
		{
			switch (op.LocalName)
			{
				case "Send":
					return _Gate.Send(Str(op, "fileName"), Str(op, "senderEMail"), Bytes(op, "data"));
				case "GetMessagesEx":
					{
						var r = _Gate.GetMessagesEx(Bytes(op, "signedEDRPOU"), Str(op, "senderEmail"), out var list);
						outs.Add(Out("messagesList", list));
						return r;
					}
				case "Receive":
					{
						var r = _Gate.Receive(Bytes(op, "signedMsgId"), out var fileName, out var data);
						outs.Add(Out("fileName", fileName));
						outs.Add(Out("messageData", data));
						return r;
					}
				case "Delete":
					return _Gate.Delete(Bytes(op, "signedMsgId"));
				default:
					throw new InvalidOperationException("Unknown operation " + op.LocalName);
			}
		}

		string CallRk(XmlElement op, List<KeyValuePair<string, object>> outs)
		{
			string r;
			switch (op.LocalName)
			{
				case "Post":
					r = _Registry.Post(Str(op, "EDRPOU"), Int(op, "dept"), Str(op, "docsType"), Items(op, "docs").Select(d => new Registry.InDoc
					{
						EDRPOU = Str(d, "EDRPOU"), Dept = Int(d, "dept"), DocId = Str(d, "docId"), Document = Bytes(d, "document"),
						OriginalDocId = Str(d, "originalDocId"), Task = Int(d, "task"),
					}).ToList(), out var postIdx);
					outs.Add(Out("errorDocIdx", postIdx));
					return r;
				case "List":
					r = _Registry.List(Str(op, "EDRPOU"), Int(op, "dept"), Str(op, "procAllDepts") == "true", out var list);
					outs.Add(Out("list", list.Select(d => Rec("DocumentId", Out("docCd", d.DocCd), Out("docType", d.DocType))).ToArray()));
					return r;
				case "Load":
					r = _Registry.Load(Str(op, "EDRPOU"), Items(op, "list").Select(i => new KeyValuePair<int, string>(Int(i, "docCd"), Str(i, "docType"))).ToList(),
						Bytes(op, "cert"), out var portion);
					outs.Add(Out("hasMore", false));
					outs.Add(Out("portion", portion?.Select(d => Rec("DocumentOutData", Out("deliver", d.Deliver), Out("docCd", d.DocCd), Out("docId", d.DocId),
						Out("docType", d.DocType), Out("document", d.Plain), Out("income", d.Income), Out("originalDocId", d.OriginalDocId),
						Out("recipientDept", d.RecipientDept), Out("recipientEDRPOU", d.RecipientEDRPOU), Out("senderDept", d.SenderDept),
						Out("senderEDRPOU", d.SenderEDRPOU), Out("task", d.Task), Out("ticket", d.Ticket))).ToArray()));
					return r;
				case "Mark":
					r = _Registry.Mark(Items(op, "docs").Select(d => new Registry.Doc
					{
						DocCd = Int(d, "docCd"), DocId = Str(d, "docId"), DocType = Str(d, "docType"), Ticket = Bytes(d, "ticket"),
					}).ToList(), out var markIdx);
					outs.Add(Out("errorDocIdx", markIdx));
					return r;
				case "GetCertificate":
					outs.Add(Out("certs", new[] { Rec("Certificate", Out("cert", _Registry.Cert.GetEncoded())) }));
					return Registry.OK;
				default:
					throw new InvalidOperationException("Unknown operation " + op.LocalName);
			}
		}
	}
}
