// A shared part of the loopback stand-ins (stubs/CaServer, DfsServer, EttnServer, SdoServer), compiled
// into each: the HttpListener's accept loop and the writing of an answer.
using System;
using System.Net;
using System.Threading;

namespace Loopback
{
	static class Http
	{
		/// <summary>Takes the listener's requests until it stops, each handled on the thread pool.</summary>
		public static void Serve(HttpListener listener, Action<HttpListenerContext> handle)
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try
				{
					ctx = listener.GetContext();
				}
				catch (Exception)
				{
					break;
				}
				ThreadPool.QueueUserWorkItem(_ => handle(ctx));
			}
		}

		/// <summary>Answers with the status and the body of that content type, and ends the answer.</summary>
		public static void Reply(HttpListenerContext ctx, int status, byte[] body, string contentType)
		{
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = contentType;
			ctx.Response.ContentLength64 = body.Length;
			ctx.Response.OutputStream.Write(body, 0, body.Length);
			ctx.Response.OutputStream.Close();
		}
	}
}
