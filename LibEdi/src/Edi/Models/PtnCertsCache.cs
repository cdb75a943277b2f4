/*
 * Fetches certificate records for a given edrpou and decodes their hex certificate field to bytes.
 * The records come from an injectable IPtnCertsCacheProxy when one is set, otherwise from an HTTP
 * form post to Cfg.ExternalApi.CertMivenoSync. The records are filtered by field count, expiry and
 * a numeric field. Each one that passes is decoded and handed to Cert.IsCertValid, and the bytes
 * of the last decoded record are returned. The proxy is a static settable property, so a value set
 * once applies to every later call.
 */
using LibEdi;
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
#nullable enable
namespace Edi.Models
{
    // ReSharper disable InconsistentNaming
    public static class PtnCertsCache
    {
        private const string SOTA_CERT_EDRPOU = "39121103";
        
        private static IPtnCertsCacheProxy? _PtnCertsCacheProxy = null;
        public static IPtnCertsCacheProxy? PtnCertsCacheProxy
        {
            get { return _PtnCertsCacheProxy; }
            set { _PtnCertsCacheProxy = value; }
        }
        
        public static byte[]? GetSotaCert()
        {
            // Requests the records for the fixed SOTA_CERT_EDRPOU value; returns null when the
            // request fails or no records come back.
            return LoadCerts(SOTA_CERT_EDRPOU);
        }
        
        /// <summary>
        /// Выполнить запрос на внешний сервис
        /// </summary>
        /// <param name="edrpou">ЕГРПОУ</param>
        /// <returns>Сертификат</returns>
        private static byte[]? LoadCerts(string edrpou)
        {
            var rqParams = new NameValueCollection();
            var url = Cfg.ExternalApi.CertMivenoSync;
            byte[]? respBody = null;
            string? s;
            string[]? certs;
            // A set proxy supplies the record strings directly, skipping the HTTP request, the
            // proxy setup and the <BR> splitting below.
            if (PtnCertsCacheProxy != null)
            {
                certs = PtnCertsCacheProxy.CallCertsApi(edrpou);
            }
            else
            {
                // ReSharper disable once InconsistentlySynchronizedField
                using (var req = new PWebClient())
                {
                    rqParams = new NameValueCollection();
                    // ProxyForUrl decides whether this URL goes through the configured proxy;
                    // credentials are the configured user and password, or the process's default
                    // network credentials when no user is set.
                    if (Cfg.WebProxy.ProxyForUrl(url, out string host, out ushort port))
                    {
                        var pp = new WebProxy(host, port);
                        if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                        {
                            pp.Credentials = new NetworkCredential(Cfg.WebProxy.User, Cfg.WebProxy.Password);
                        }
                        else
                        {
                            pp.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        req.Proxy = pp;
                    }
                    else
                        req.Proxy = new WebProxy();
                    rqParams.Add("str", edrpou + "/0=0;");
                    try
                    {
                        // UploadValues posts the form and returns the raw response, with the call
                        // wrapped by WAFLogger.InvokeWithLog using LogCalls and the URL; any
                        // exception here, including from decoding, is logged and turns into a null
                        // result.
                        WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, url, () => { respBody = req.UploadValues(url, rqParams); });
                        s = Encoding.ASCII.GetString(respBody);
                    }
                    catch (Exception ex)
                    {
                        EdiLogger.LogError("Request " + url + " failed: " + ex.Message);
                        s = null;
                    }
                }
                if (string.IsNullOrEmpty(s))
                    return null;
                // The response is one string whose records are separated by <BR>; empty pieces are
                // skipped in the loop.
                certs = s.Split(new string[] { "<BR>"}, StringSplitOptions.None);
            }
            if (certs == null)
                return null;
            byte[]? certData = null;
            foreach (var cert in certs)
            {
                if (string.IsNullOrEmpty(cert))
                    continue;
                // RemoveEmptyEntries drops empty fields, so an empty field shifts later indexes
                // down; records with fewer than seven fields are ignored.
                string[]? m = cert.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (m == null || m.Length < 7)
                    continue;
                // Field 3 is the expiry time; a record expiring before today's date is skipped,
                // while an unparseable date does not exclude it.
                if (DateTime.TryParseExact(m[3], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime dtExpire))
                {
                    if (dtExpire < DateTime.Today)
                        continue;
                }
                // Records whose field 2 parses as 2 or 3 are skipped.
                if (int.TryParse(m[2], out var n) && ((n == 2) || (n == 3)))
                    continue;
                var certB = m[5];
                // Field 5 holds the certificate as hex, two characters per byte: "3082" gives
                // {0x30, 0x82}; an odd trailing character is ignored, and a non-hex pair makes
                // Convert.ToByte throw.
                certData = new byte[certB.Length >> 1];
                for (int r = 0, ir = 0; (r + 2) <= certB.Length; ir++, r += 2)
                    certData[ir] = Convert.ToByte(certB.Substring(r, 2), 16);
                // Only bytes that UCL_Cert_GetExtStructB parses with result 0 go on to
                // Cert.IsCertValid.
                if (UniCryptWrapper.UCL_Cert_GetExtStructB(certData, out var ei) == 0)
                    Cert.IsCertValid(ei, false, true, true); // загоняем сертификат в кэш через верификацию
            }
            // certData is replaced for each record that passes the filters, parsed or not, so the
            // result is the last decoded one, or null if none passed.
            return certData;
        }
    }
}
