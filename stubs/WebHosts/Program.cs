// Stand-in for the outside web hosts the service calls, which can't be reached here: the news and
// update site, the licence-code service, the certificate service (list, download, upload, partner
// certificate sync), the form and template site and the root-certificate API (Hosts.cs).
//
// It runs on this machine as the web proxy of the service's webProxy setting: a request for an
// outside host (plain, or https through CONNECT, ended here with a certificate of the stand-in's
// own authority) is answered by the stand-in from the files of its data folder and from what it
// was sent; a request for this machine (the other stand-ins) is passed on as it is. Nothing goes
// to an outside address.
//
//   mono WebHosts.exe [port (9081)] [data folder (webhosts-data)] [docflow address (http://127.0.0.1:9082)]
//
// The authority's certificate is written to ca.pem in the data folder, for the trust store of
// the machine that runs the service (cert-sync --user ca.pem).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace WebHosts
{
    /// <summary>One HTTP request as the stand-in reads it.</summary>
    public class Request
    {
        public string Method;
        public string Host;
        public string Path;
        public string Query;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        /// <summary>A parameter of the query or of a form body, URL-decoded; null when absent.</summary>
        public string Param(string name)
        {
            foreach (var src in new[] { Query, Headers.TryGetValue("Content-Type", out var ct) && ct.StartsWith("application/x-www-form-urlencoded") ? Encoding.UTF8.GetString(Body) : null })
                if (!string.IsNullOrEmpty(src))
                    foreach (var pair in src.TrimStart('?').Split('&'))
                    {
                        var i = pair.IndexOf('=');
                        if (i > 0 && WebUtility.UrlDecode(pair.Substring(0, i)) == name)
                            return WebUtility.UrlDecode(pair.Substring(i + 1));
                    }
            return null;
        }
    }

    /// <summary>An answer: status, content type and body.</summary>
    public class Response
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];

        public static Response Text(string text, string contentType = "text/plain; charset=utf-8")
        {
            return new Response { ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }

        public static Response NotFound(string what)
        {
            var r = Text(what + " not found");
            r.Status = 404;
            return r;
        }
    }

    public class Server : IDisposable
    {
        readonly TcpListener _Listener;
        readonly Hosts _Hosts;
        readonly Authority _Authority;
        volatile bool _Stop;

        public int Port { get; }
        /// <summary>Where requests for the docflow.example hosts go: the document-exchange stand-in.</summary>
        public string DocFlow { get; set; } = "http://127.0.0.1:9082";
        /// <summary>The certificate of the authority that issues the stand-in's host certificates.</summary>
        public X509Certificate2 AuthorityCertificate => _Authority.Certificate;

        public Server(int port, string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            _Hosts = new Hosts(dataDir);
            _Authority = new Authority();
            File.WriteAllText(Path.Combine(dataDir, "ca.pem"), _Authority.Pem);
            _Listener = new TcpListener(IPAddress.Loopback, port);
            _Listener.Start();
            Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _Stop = true;
            _Listener.Stop();
        }

        void Accept()
        {
            while (!_Stop)
            {
                TcpClient client;
                try
                {
                    client = _Listener.AcceptTcpClient();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    var req = ReadRequest(stream);
                    if (req == null)
                        return;
                    if (req.Method == "CONNECT")
                    {
                        // host:port of the tunnel; the stand-in ends the TLS itself as that host.
                        var host = req.Path.Split(':')[0];
                        if (IsThisMachine(host))
                        {
                            WriteHead(stream, 502, "Bad Gateway", null, 0);
                            return;
                        }
                        var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(_Authority.For(host), false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                        stream = ssl;
                        req = ReadRequest(stream);
                        if (req == null)
                            return;
                        req.Host = host;
                    }
                    if (req.Host == "docflow.example" || req.Host.EndsWith(".docflow.example"))
                    {
                        // The document-exchange hosts: the SdoServer stand-in on this machine.
                        req.Headers["X-Absolute"] = DocFlow;
                        req.Headers["Host"] = new Uri(DocFlow).Authority;
                        PassOn(stream, req);
                    }
                    else if (IsThisMachine(req.Host) && req.Headers.ContainsKey("X-Absolute"))
                        PassOn(stream, req);
                    else
                        Write(stream, _Hosts.Answer(req));
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("WebHosts: " + ex.Message);
                }
            }
        }

        static bool IsThisMachine(string host)
        {
            return host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
        }

        /// <summary>
        /// Reads the request line, the headers and the body (by Content-Length or in chunks). A
        /// request in absolute form (as to a proxy) is marked X-Absolute with its host taken from
        /// the address.
        /// </summary>
        static Request ReadRequest(Stream s)
        {
            var line = ReadLine(s);
            if (string.IsNullOrEmpty(line))
                return null;
            var parts = line.Split(' ');
            var req = new Request { Method = parts[0] };
            string target = parts.Length > 1 ? parts[1] : "/";
            string l;
            while (!string.IsNullOrEmpty(l = ReadLine(s)))
            {
                var i = l.IndexOf(':');
                if (i > 0)
                    req.Headers[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
            }
            if (req.Method == "CONNECT")
            {
                req.Path = target;
                return req;
            }
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var uri = new Uri(target);
                req.Headers["X-Absolute"] = uri.GetLeftPart(UriPartial.Authority);
                req.Host = uri.Host;
                target = uri.PathAndQuery;
            }
            else
                req.Host = (req.Headers.TryGetValue("Host", out var h) ? h : "localhost").Split(':')[0];
            var q = target.IndexOf('?');
            req.Path = WebUtility.UrlDecode(q < 0 ? target : target.Substring(0, q));
            req.Query = q < 0 ? string.Empty : target.Substring(q + 1);

            if (req.Headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100"))
            {
                var cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                s.Write(cont, 0, cont.Length);
            }
            var body = new MemoryStream();
            if (req.Headers.TryGetValue("Content-Length", out var len))
                CopyBytes(s, body, long.Parse(len, CultureInfo.InvariantCulture));
            else if (req.Headers.TryGetValue("Transfer-Encoding", out var te) && te.Contains("chunked"))
            {
                long size;
                while ((size = long.Parse(ReadLine(s).Split(';')[0], NumberStyles.HexNumber)) > 0)
                {
                    CopyBytes(s, body, size);
                    ReadLine(s);
                }
                while (!string.IsNullOrEmpty(ReadLine(s)))
                {
                }
                req.Headers.Remove("Transfer-Encoding");
            }
            req.Body = body.ToArray();
            return req;
        }

        static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n')
                if (b != '\r')
                    sb.Append((char)b);
            return b < 0 && sb.Length == 0 ? null : sb.ToString();
        }

        static void CopyBytes(Stream from, Stream to, long count)
        {
            var buf = new byte[8192];
            while (count > 0)
            {
                var n = from.Read(buf, 0, (int)Math.Min(buf.Length, count));
                if (n <= 0)
                    throw new EndOfStreamException();
                to.Write(buf, 0, n);
                count -= n;
            }
        }

        static void WriteHead(Stream s, int status, string reason, string contentType, long length)
        {
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            if (contentType != null)
                sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(length).Append("\r\nConnection: close\r\n\r\n");
            var head = Encoding.ASCII.GetBytes(sb.ToString());
            s.Write(head, 0, head.Length);
        }

        static void Write(Stream s, Response resp)
        {
            WriteHead(s, resp.Status, resp.Status == 200 ? "OK" : "Error", resp.ContentType, resp.Body.Length);
            s.Write(resp.Body, 0, resp.Body.Length);
        }

        /// <summary>
        /// Passes a request for this machine on to the server it names and hands its answer back
        /// as it comes.
        /// </summary>
        static void PassOn(Stream client, Request req)
        {
            var target = new Uri(req.Headers["X-Absolute"]);
            using (var tcp = new TcpClient(target.Host, target.Port))
            using (var ns = tcp.GetStream())
            {
                var sb = new StringBuilder();
                sb.Append(req.Method).Append(' ').Append(req.Path.Replace(" ", "%20"));
                if (!string.IsNullOrEmpty(req.Query))
                    sb.Append('?').Append(req.Query);
                sb.Append(" HTTP/1.1\r\n");
                foreach (var h in req.Headers)
                    if (!h.Key.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase) && h.Key != "X-Absolute" && h.Key != "Connection" && h.Key != "Expect" && h.Key != "Content-Length")
                        sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                sb.Append("Content-Length: ").Append(req.Body.Length).Append("\r\nConnection: close\r\n\r\n");
                var head = Encoding.ASCII.GetBytes(sb.ToString());
                ns.Write(head, 0, head.Length);
                ns.Write(req.Body, 0, req.Body.Length);
                ns.CopyTo(client);
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 9081;
            var dataDir = Path.GetFullPath(args.Length > 1 ? args[1] : "webhosts-data");
            using (var server = new Server(port, dataDir))
            {
                if (args.Length > 2)
                    server.DocFlow = args[2];
                Console.WriteLine("WebHosts on 127.0.0.1:{0}, data in {1}; Enter stops", server.Port, dataDir);
                // Without a console (started in the background) it runs until it is ended.
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
