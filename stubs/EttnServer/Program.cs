// Stand-in for the electronic-waybill exchange, which can't be reached here: the waybill
// register's API (Register.cs) and the host that gives out its tokens (TokenHost.cs), in one
// console server on loopback. The service reaches it as the exchange's JSON methods that
// Edi.ETtnXchgSvc calls (POST send, POST receive; the sdo setting's ettn-addr, with
// ettn-use-new="true", or the SDO stand-in's --ettn), and fetches documents from the links it
// gives (GET files/ID with the ETTN-TOKEN header). It keeps what it is sent in memory.
//
//   mono EttnServer.exe [port (9085)]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Loopback;
using Newtonsoft.Json;

namespace EttnServer
{
	public class Server : IDisposable
	{
		readonly HttpListener _Listener = new HttpListener();
		readonly Register _Register = new Register(new TokenHost());
		public readonly int Port;

		public string Url => "http://127.0.0.1:" + Port + "/";

		public static void Main(string[] args)
		{
			var server = new Server(args.Length > 0 ? int.Parse(args[0]) : 9085);
			server.Start();
			Console.WriteLine("EttnServer listening on " + server.Url);
			new ManualResetEvent(false).WaitOne();
		}

		public Server(int port)
		{
			Port = port;
			_Listener.Prefixes.Add(Url);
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

		/// <summary>The exchange's request of its send method (ETtnXchgSvc.SdoETtnSendReq).</summary>
		class SendReq
		{
			public byte[] Header;
			public string CommandIn;
			public byte[] Doc;
			public string Type;
		}

		/// <summary>The exchange's request of its receive method (ETtnXchgSvc.SdoETtnReceiveReq).</summary>
		class ReceiveReq
		{
			public byte[] Header;
			public string Type;
			public string Params;
			public string Body;
		}

		void Handle(HttpListenerContext ctx)
		{
			try
			{
				var req = ctx.Request;
				var path = req.Url.AbsolutePath.Trim('/');
				var baseUrl = req.Url.GetLeftPart(UriPartial.Authority) + "/";
				if (req.HttpMethod == "POST" && path == "send")
				{
					var r = JsonConvert.DeserializeObject<SendReq>(Read(req));
					Http.Reply(ctx, 200, Json(_Register.Send(r.Header, r.CommandIn, r.Doc, r.Type, baseUrl)), "application/json");
				}
				else if (req.HttpMethod == "POST" && path == "receive")
				{
					var r = JsonConvert.DeserializeObject<ReceiveReq>(Read(req));
					Http.Reply(ctx, 200, Json(_Register.Receive(r.Header, r.Type, r.Params, r.Body, baseUrl)), "application/json");
				}
				else if (req.HttpMethod == "GET" && path.StartsWith("files/"))
				{
					try
					{
						var doc = _Register.File(path.Substring(6), req.Headers["ETTN-TOKEN"]);
						Http.Reply(ctx, 200, doc.Data, doc.MimeType);
					}
					catch (CbdError e)
					{
						Http.Reply(ctx, e.Status, Encoding.UTF8.GetBytes(e.Message), "text/plain; charset=utf-8");
					}
				}
				else
					Http.Reply(ctx, 404, Encoding.UTF8.GetBytes("Not found: " + path), "text/plain; charset=utf-8");
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				try
				{
					Http.Reply(ctx, 400, Encoding.UTF8.GetBytes(e.Message), "text/plain; charset=utf-8");
				}
				catch (Exception)
				{
				}
			}
		}

		static string Read(HttpListenerRequest req)
		{
			using (var sr = new StreamReader(req.InputStream, Encoding.UTF8))
				return sr.ReadToEnd();
		}

		static byte[] Json(object o) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o));
	}
}
