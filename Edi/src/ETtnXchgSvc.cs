/*
 * Sends and receives ETtn documents through an exchange service that speaks JSON over HTTP.
 * SendETtn and ReceiveETtn append "send" or "receive" to the base URL, wrap their arguments in a
 * request object and post it through a short-lived XchgClient. XchgClient serializes the request
 * with Newtonsoft.Json as UTF-8 and applies the configured proxy, the user agent and a fixed
 * timeout. It then deserializes the reply into the matching response type. The reply's Result is
 * returned, and its status code, text and command come back through out parameters.
 */
using System.Net;
using System.Text;
using LibEdi;
using Newtonsoft.Json;

namespace Edi
{
    public static class ETtnXchgSvc
    {
        /// <summary>
        /// A WebClient that holds its target URL from construction and adjusts every WebRequest it
        /// creates.
        /// </summary>
        private class XchgClient : WebClient
        {
            /// <summary>
            /// Request timeout in milliseconds; 30000 is 30 seconds.
            /// </summary>
            private const int XCHG_TIMEOUT = 30000;

            private readonly string Url;

            public XchgClient(string url)
            {
                Url = url;
            }

            protected override WebRequest GetWebRequest(System.Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                WebUtils.SetUserAgent(request);
                string hostname;
                ushort port;
                WebProxy proxy;
                // The proxy is chosen for each requested URL. When a user name is configured,
                // those credentials are used; otherwise the process's default network credentials
                // are.
                if (Cfg.WebProxy.ProxyForUrl(uri.ToString(), out hostname, out port))
                {
                    proxy = new WebProxy(hostname, port);
                    if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                        proxy.Credentials = new NetworkCredential(Cfg.WebProxy.User, Cfg.WebProxy.Password);
                    else
                        proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                else
                    proxy = new WebProxy();
                // When no proxy applies, an empty WebProxy is set, so no proxy address is used.
                request.Proxy = proxy;
                request.Timeout = XCHG_TIMEOUT;
                return request;
            }

            /// <summary>
            /// Posts req as JSON to the fixed URL and deserializes the whole reply body into R. A
            /// non-success HTTP status makes UploadData throw a WebException, so resp is assigned
            /// only for successful replies.
            /// </summary>
            public void Post<A, R>(A req, out R resp)
            {
                base.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                byte[] resBytes = this.UploadData(this.Url, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(req)));
                resp = JsonConvert.DeserializeObject<R>(Encoding.UTF8.GetString(resBytes));
            }
        }

        /// <summary>
        /// Request body for the send call; Newtonsoft.Json writes the byte[] properties Header and
        /// Doc as base64 strings.
        /// </summary>
        public class SdoETtnSendReq
        {
            public byte[] Header { get; set; }

            public string CommandIn { get; set; }

            public byte[] Doc { get; set; }

            public string Type { get; set; }

        }

        public class SdoETtnSendResp
        {
            public int Result { get; set; }

            public int HttpStatusCode { get; set; }

            public string TextResult { get; set; }

            public string Command { get; set; }
        }

        public class SdoETtnReceiveReq
        {
            public byte[] Header { get; set; }

            public string Type { get; set; }

            public string Params { get; set; }

            public string Body { get; set; }
        }

        public class SdoETtnReceiveResp
        {
            public int Result { get; set; }

            public int HttpStatusCode { get; set; }

            public string TextResult { get; set; }

            public string Command { get; set; }
        }

        public static int SendETtn(string url, byte[] header, string commandIn, byte[] doc, string type, out int httpStatusCode, out string textResult, out string command)
        {
            // The base URL may end with or without a slash: both "x" and "x/" become "x/send".
            if (!url.EndsWith("/"))
                url += '/';
            url += "send";
            using (XchgClient http = new XchgClient(url))
            {
                SdoETtnSendResp resp;
                http.Post(new SdoETtnSendReq()
                {
                    Header = header,
                    CommandIn = commandIn,
                    Doc = doc,
                    Type = type
                }, out resp);
                // These out values come from the service's JSON reply, not from the HTTP response,
                // so HttpStatusCode is whatever the service reported.
                httpStatusCode = resp.HttpStatusCode;
                textResult = resp.TextResult;
                command = resp.Command;
                return resp.Result;
            }
        }

        public static int ReceiveETtn(string url, byte[] header, string type, string prms, string body, out int httpStatusCode, out string textResult, out string command)
        {
            // Follows the same URL rule as SendETtn but ends in "receive"; params and body are
            // sent as strings rather than bytes.
            if (!url.EndsWith("/"))
                url += '/';
            url += "receive";
            using (XchgClient http = new XchgClient(url))
            {
                SdoETtnReceiveResp resp;
                http.Post(new SdoETtnReceiveReq()
                {
                    Header = header,
                    Type = type,
                    Params = prms,
                    Body = body,
                }, out resp);
                httpStatusCode = resp.HttpStatusCode;
                textResult = resp.TextResult;
                command = resp.Command;
                return resp.Result;
            }
        }
    }
}
