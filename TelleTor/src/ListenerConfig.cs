using System.Net;

namespace TelleTor
{
    /// <summary>
    /// Prefixes of the client's local listener: only this machine (localhost) on the configured
    /// port, under the local HTTP path when one is given. The path comes URL-encoded; the listener
    /// matches the decoded request path, so the prefix takes it decoded ("a+b" serves "/a b/").
    /// </summary>
    internal static class ListenerConfig
    {
        public static void ConfigureLocal(HttpListener listener, int port, string httpPath = null)
        {
            string prefix = "http://localhost:" + port + "/";
            if (!string.IsNullOrEmpty(httpPath))
            {
                prefix += WebUtility.UrlDecode(httpPath) + "/";
            }
            listener.Prefixes.Add(prefix);
        }

        /// <summary>
        /// Nothing is reserved for the port outside the listener itself here, so closing the
        /// listener has already freed it.
        /// </summary>
        public static void ClearLocalConfig(int port)
        {
        }
    }
}
