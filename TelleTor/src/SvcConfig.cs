/*
 * Data models for a service configuration query. The request has no fields and always passes
 * validation. The response is a ResponseBase that carries an FdSvcConfigDataResp with log,
 * licence, server, proxy, SDO, DFS and client settings.
 */
using Edi.Models;
using Edi.Models.Xchg;

namespace TelleTor
{
    public class FdSvcConfigReq: ModelBase
    {
        /// <summary>
        /// Validation always succeeds and sets errStr to null, because the request carries no data
        /// to check.
        /// </summary>
        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }

    public class FdSvcConfigDataResp
    {
        public string LogDir { get; set; }

        public string LogLevel { get; set; }

        public string LogPrefix { get; set; }

        public string LicenseDir { get; set; }

        public string ServerHost { get; set; }

        /// <summary>
        /// The server and proxy ports are ushort, limited to 0 to 65535, while ClientLocalPort is
        /// an int.
        /// </summary>
        public ushort ServerPort { get; set; }

        public string ServerCertificate { get; set; }

        public bool WebProxyUseDefault { get; set; }

        public string WebProxyHost { get; set; }

        public ushort WebProxyPort { get; set; }

        public string WebProxyUser { get; set; }

        public string WebProxyPassword { get; set; }

        public string SdoEdrpou { get; set; }

        public string SdoAddr { get; set; }

        /// <summary>
        /// Besides settings, the data carries flags such as UseDocsSync and IsClient, which
        /// describe how the service is running.
        /// </summary>
        public bool UseDocsSync { get; set; }

        public string DfsAddr { get; set; }

        public string DfsCertificate { get; set; }

        public string DfsEmail { get; set; }

        public string DfsrkAddr { get; set; }

        public string DfsrkCertificate { get; set; }

        public string ClientMainService { get; set; }

        public int ClientLocalPort { get; set; }

        public int ClientMainTimeout { get; set; }

        public bool ClientUseTerminal { get; set; }

        public bool IsClient { get; set; }
    }

    public class FdSvcConfigResp: ResponseBase
    {
        public FdSvcConfigDataResp Config { get; set; }
    }
}
