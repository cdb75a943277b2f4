/*
 * WebClient that sets up every request it creates. Each request gets the library's user agent, a
 * proxy chosen per URL from LibEdi.Cfg.WebProxy and a 10-second timeout. When autoDecompress is
 * passed to the constructor, HTTP requests also accept gzip and deflate responses.
 */
using System;
using System.Net;

namespace Edi.Models
{
    public class ServiceWebClient : WebClient
    {
        protected bool _AutoDecompress;

        public ServiceWebClient()
            : base()
        {

        }

        public ServiceWebClient(bool autoDecompress)
            : this()
        {
            _AutoDecompress = autoDecompress;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            LibEdi.WebUtils.SetUserAgent(request);

            string Url; ushort Port;
            WebProxy prox;
            if ((LibEdi.Cfg.WebProxy.ProxyForUrl(address.ToString(), out Url, out Port)))
            {
                prox = new WebProxy(Url, Port);

                // A configured proxy user name selects explicit credentials; otherwise the
                // process's default network credentials are sent to the proxy.
                if (!string.IsNullOrEmpty(LibEdi.Cfg.WebProxy.User))
                {
                    prox.Credentials = new NetworkCredential(LibEdi.Cfg.WebProxy.User, LibEdi.Cfg.WebProxy.Password);
                }
                else
                {
                    prox.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
            }
            else
                prox = new WebProxy();

            // When no proxy is configured for the URL, a WebProxy without an address is set, so
            // the request goes direct instead of using the system default proxy.
            request.Proxy = prox;

            request.Timeout = 10000; //ms

            if (_AutoDecompress)
            {
                var httpRequest = request as HttpWebRequest;
                // Only HttpWebRequest has AutomaticDecompression; other request types are returned
                // without it.
                if (httpRequest != null)
                {
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
            }


            return request;


        }

    }
}
