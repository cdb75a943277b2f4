/*
 * Serves as the handler layer of a local service: each public static method takes a call context
 * plus a request, or the raw HTTP listener context, does one piece of work and returns a response
 * object whose Code and Message carry failures. The work includes unwrapping signed messages and
 * their attached receipts, reporting service and license state, fetching licenses, updates, XSD
 * schemas and certificates from configured web endpoints, and handing client files, templates and
 * root certificates to callers. The only shared state is the static _ClientFiles list, built once
 * by the static constructor and read by GetClientFiles and GetClientFile. The two work as a pair:
 * names that GetClientFiles lists, including the TMPL\ and CERT\ entries, are the names
 * GetClientFile accepts.
 */
using MELVILIA.Document;
using Edi.Models.Xchg;
using ICSharpCode.SharpZipLib.Zip;
using LibEdi;
using LibEdi.Models.Xchg;
using LibEdi.Service.Models.Xchg;
using LibEdi.Service.TmplIndex;
using LibEdi.Xchg;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Edi.Models
{
    public static class ServiceProc
    {
        /// <summary>
        /// Relative paths, with backslash separators, that GetClientFile may serve from the
        /// application base directory; any name not in this list and not under TMPL\ or CERT\ is
        /// refused.
        /// </summary>
        private static List<string> _ClientFiles;

        static ServiceProc()
        {
            _ClientFiles = new List<string>
            {
                "BarcodeLib.dll",
                "MELVILIA.Client.dll",
                "MELVILIA.Common.dll",
                "MELVILIA.Config.dll",
                "MELVILIA.DocEngine.dll",
                "MELVILIA.Document.dll",
                "MELVILIA.Document.Setter.dll",
                "MELVILIA.Report.Convertor.dll",
                "MELVILIA.Report.dll",
                "MELVILIA.Tgr.dll",
                "MELVILIA.WcfChannel.dll",
                "edi.exe.config",
                @"config\UserSettings.cfg",
                "EDITransform.dll",
                @"EDICLIENT\EDICLIENT.exe",
                @"EDICLIENT\EDICLIENT.exe.config",
                "ICSharpCode.SharpZipLib.dll",
                "Infragistics4.Shared.v22.1.dll",
                "Infragistics4.Win.Misc.v22.1.dll",
                "Infragistics4.Win.UltraWinEditors.v22.1.dll",
                "Infragistics4.Win.v22.1.dll",
                "SkiaSharp.dll",
                "ldata.dll",
                "LibEdi.dll",
                "libediclient.dll",
                "Newtonsoft.Json.dll",
                "NPOI.dll",
                "NPOI.OOXML.dll",
                "NPOI.OpenXml4Net.dll",
                "NPOI.OpenXmlFormats.dll",
                "PdfSharp.dll",
                "QRCoder.dll",
                @"x86\Av337CryptokiD.dll",
                @"x86\avcryptokinxt.dll",
                @"x86\CAConnectors.dll",
                @"x86\crypt.ini",
                @"x86\CryptoLib6.dll",
                @"x86\CSPBase.dll",
                @"x86\CSPExtension.dll",
                @"x86\CSPIBase.dll",
                @"x86\CSPLib6.dll",
                @"x86\MELVILIA.Nativep.dll",
                @"x86\MELVILIA.VbScript.dll",
                @"x86\efitkeynxt.dll",
                @"x86\EKeyCr1.dll",
                @"x86\EKeyCr1CCID.dll",
                @"x86\Environ1.dll",
                @"x86\Environ2.dll",
                @"x86\EUSignCP.dll",
                @"x86\libeay32.dll",
                @"x86\libetpan.dll",
                @"x86\liblzma.dll",
                @"x86\NCMGryada301.dll",
                @"x86\PKCS11.EKeyAlmaz1C.dll",
                @"x86\PKCS11.EKeyCrystal1.dll",
                @"x86\PKCS11.NCMGryada301.dll",
                @"x86\PKCS11.Virtual.EKeyAlmaz1C.dll",
                @"x86\PKCS11.Virtual.EKeyCrystal1.dll",
                @"x86\PKCS11.Virtual.NCMGryada301.dll",
                @"x86\PKIFormats.dll",
                @"x86\sasl2.dll",
                @"x86\ssleay32.dll",
                @"x86\UniCryptC.exe",
                @"x86\UniCryptD.dll",
                @"x86\UniCryptD.ini",
                @"x86\UniCrypt_QLB.dll",
                @"x86\UniCrypt_UA1.dll",
                @"x86\UniCrypt_VALREREL.dll",
                @"x86\zlibwapid.dll",
                @"x64\Av337CryptokiD.dll",
                @"x64\avcryptokinxt.dll",
                @"x64\CAConnectors.dll",
                @"x64\crypt.ini",
                @"x64\CryptoLib6.dll",
                @"x64\CSPBase.dll",
                @"x64\CSPExtension.dll",
                @"x64\CSPIBase.dll",
                @"x64\CSPLib6.dll",
                @"x64\MELVILIA.Nativep.dll",
                @"x64\MELVILIA.VbScript.dll",
                @"x64\efitkeynxt.dll",
                @"x64\EKeyCr1.dll",
                @"x64\EKeyCr1CCID.dll",
                @"x64\Environ1.dll",
                @"x64\Environ2.dll",
                @"x64\EUSignCP.dll",
                @"x64\libeay32.dll",
                @"x64\libetpan.dll",
                @"x64\liblzma.dll",
                @"x64\NCMGryada301.dll",
                @"x64\PKCS11.EKeyAlmaz1C.dll",
                @"x64\PKCS11.EKeyCrystal1.dll",
                @"x64\PKCS11.NCMGryada301.dll",
                @"x64\PKCS11.Virtual.EKeyAlmaz1C.dll",
                @"x64\PKCS11.Virtual.EKeyCrystal1.dll",
                @"x64\PKCS11.Virtual.NCMGryada301.dll",
                @"x64\PKIFormats.dll",
                @"x64\sasl2.dll",
                @"x64\ssleay32.dll",
                @"x64\UniCryptC.exe",
                @"x64\UniCryptD.dll",
                @"x64\UniCryptD.ini",
                @"x64\UniCrypt_QLB.dll",
                @"x64\UniCrypt_UA1.dll",
                @"x64\UniCrypt_VALREREL.dll",
                @"x64\zlibwapid.dll",
            };
            // The list is sorted once so that GetClientFiles returns it in a stable order; the
            // case-insensitive lookup in GetClientFile does not depend on this order.
            _ClientFiles.Sort();
        }

        //*******************//
        //** Msg service **//

        public static ParseMsgExResp ParseMessage(MeCallCtx mc, ParseMsgReq req)
        {
            // Unwraps the request body and, if the payload is XML, also unwraps every signed file
            // under /ZVIT/ORG/CARD, each with its newest receipt. Only the first five bytes are
            // compared to this marker.
            const string XmlBegin = "<?xml";
            byte[] p7;
            var rv = new ParseMsgExResp(Crypto.ParseBlock(req.Body, null, true, req.UnpackZip, out p7));
            // The payload must be longer than the marker, so a Text of exactly "<?xml" or shorter,
            // or a null Text, is returned as unwrapped without any XML parsing.
            if ((rv.Text?.Length ?? 0) > XmlBegin.Length)
            {
                try
                {
                    // The comparison ignores case, so a payload starting "<?XML" is also parsed.
                    if (string.Compare(Encoding.UTF8.GetString(rv.Text, 0, XmlBegin.Length), XmlBegin, true) == 0)
                    {
                        XmlDocument xdoc = new XmlDocument();
                        using (MemoryStream ms = new MemoryStream(rv.Text))
                            xdoc.Load(ms);
                        // The try around this block swallows every exception, so malformed XML or
                        // bad Base64 returns rv with whatever AddDoc entries were already added
                        // before the failure.
                        XmlNodeList signCardList = xdoc.SelectNodes(@"/ZVIT/ORG/CARD");
                        if (signCardList != null)
                            foreach (XmlNode sign_url in signCardList)
                            {
                                XmlNode _signfile = sign_url.SelectSingleNode(@"DOCKVT/DOCSIGN/SIGNFILE");
                                ParseMsgExAddDoc addDoc = null;
                                // A CARD without a non-empty SIGNFILE text contributes nothing,
                                // and its receipts are not read either.
                                if (!string.IsNullOrEmpty(_signfile?.FirstChild?.Value))
                                {
                                    addDoc = new ParseMsgExAddDoc
                                    {
                                        Doc = Crypto.ParseBlock(Convert.FromBase64String(_signfile.FirstChild.Value), null, true, false, out p7)
                                    };
                                    // AddDoc stays null unless at least one signed file is found,
                                    // so callers see null rather than an empty list.
                                    if (rv.AddDoc == null)
                                        rv.AddDoc = new List<ParseMsgExAddDoc>();
                                    rv.AddDoc.Add(addDoc);

                                    XmlNodeList kvtList = sign_url.SelectNodes(@"DOCKVT/KVTLIST/KVT");
                                    if (kvtList != null)
                                    {
                                        // tlast starts at DateTime.MinValue, so the first receipt
                                        // that qualifies always wins until a later one replaces
                                        // it.
                                        DateTime tlast = DateTime.MinValue;
                                        string kvtfile = null;
                                        foreach (XmlNode kvt in kvtList)
                                        {
                                            XmlNode kvtType = kvt.SelectSingleNode(@"OPERTYPE");
                                            // Only receipts whose OPERTYPE text, trimmed, is
                                            // exactly "9" are considered; a missing OPERTYPE gives
                                            // a null, which never compares equal.
                                            if (string.Compare(kvtType?.FirstChild?.Value?.Trim(), "9") == 0)
                                            {
                                                kvtType = kvt.SelectSingleNode(@"OPERDATE");
                                                // OPERDATE must parse exactly as day.month.year
                                                // hour:minute:second, for example "05.03.2021
                                                // 14:07:09"; any other form skips that receipt.
                                                if (kvtType != null)
                                                    if (DateTime.TryParseExact(kvtType.FirstChild.Value, @"dd\.MM\.yyyy HH\:mm\:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime kvtDate))
                                                        if (kvtDate > tlast)
                                                        {
                                                            // The comparison is strictly greater, so of two
                                                            // receipts with the same time the first in document
                                                            // order is kept.
                                                            kvtType = kvt.SelectSingleNode(@"DATAFILE");
                                                            if (!string.IsNullOrEmpty(kvtType?.FirstChild?.Value))
                                                            {
                                                                // tlast moves forward only when DATAFILE is present,
                                                                // so a newer receipt without data does not hide an
                                                                // older one that has it.
                                                                tlast = kvtDate;
                                                                kvtfile = kvtType.FirstChild.Value;
                                                            }
                                                        }
                                            }
                                        }
                                        // If no receipt qualified, Kvt stays unset on the AddDoc
                                        // entry.
                                        if (!string.IsNullOrEmpty(kvtfile))
                                            addDoc.Kvt = Crypto.ParseBlock(Convert.FromBase64String(kvtfile), null, true, false, out p7);
                                    }
                                }
                            }
                    }
                }
                catch
                {
                }

            }
            return rv;
        }


        //*******************//


        //*******************//
        //** MAIN service **//

        public static ResponseBase CheckDFS(MeCallCtx mc, HttpListenerContext ctx)
        {
            // Probes the configured address by downloading it and discarding the body; rv is never
            // changed, so a failure can only show up as an exception from the download.
            var rv = new ResponseBase();
            using (ServiceWebClient sc = new ServiceWebClient())
                sc.DownloadData(Cfg.DFS.Addr);
            return rv;
        }

        /// <summary>
        /// Same reachability probe as CheckDFS, against Cfg.DFSRK.Addr.
        /// </summary>
        public static ResponseBase CheckDFSRK(MeCallCtx mc, HttpListenerContext ctx)
        {
            var rv = new ResponseBase();
            using (ServiceWebClient sc = new ServiceWebClient())
                sc.DownloadData(Cfg.DFSRK.Addr);
            return rv;
        }

        /// <summary>
        /// Same reachability probe as CheckDFS, against Cfg.SDO.Addr.
        /// </summary>
        public static ResponseBase CheckSDO(MeCallCtx mc, HttpListenerContext ctx)
        {
            var rv = new ResponseBase();
            using (ServiceWebClient sc = new ServiceWebClient())
                sc.DownloadData(Cfg.SDO.Addr);
            return rv;
        }

        /// <summary>
        /// Reports the service's file version, listening address, base directory and machine name.
        /// </summary>
        public static SvcVerResp GetVersion(MeCallCtx mc, HttpListenerContext ctx)
        {
            var rv = new SvcVerResp();
            var asmbly = typeof(ServiceProc).Assembly;
            // Only the first AssemblyFileVersionAttribute found is used; if there is none, Version
            // stays unset.
            foreach (object attr in asmbly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false))
            {
                AssemblyFileVersionAttribute attr1 = attr as AssemblyFileVersionAttribute;
                if (attr1 != null)
                {
                    rv.Version = attr1.Version;
                    try
                    {
                        var ver = new Version(attr1.Version);
                        rv.Version = ver.ToString(3);
                    }
                    catch
                    {
                    }
                    break;
                }
            }
            try
            {
                // Any failure here, such as a null ctx, falls back to the configured host and
                // port.
                rv.SvcAddr = ctx.Request.LocalEndPoint.ToString();
            }
            catch
            {
                rv.SvcAddr = Cfg.Server.Host + ":" + Cfg.Server.Port.ToString();
            }
            rv.SvcDir = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                rv.MachineName = System.Environment.MachineName;
            }
            catch
            {
                rv.MachineName = null;
            }
            return rv;
        }

        /// <summary>
        /// Reads the version of libediclient.dll next to the service from the file's metadata; if
        /// the file is absent, rv is returned with Version unset.
        /// </summary>
        public static SvcVerResp GetLannoTecVersion(MeCallCtx mc, HttpListenerContext ctx)
        {
            var rv = new SvcVerResp();

            var fn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libediclient.dll");

            if (!File.Exists(fn))
                return rv;

            // GetAssemblyName reads the version without loading the assembly into the current
            // domain, so the file is not locked by this call.
            var an = AssemblyName.GetAssemblyName(fn);
            rv.Version = an.Version.ToString(4);
            return rv;
        }

        public static SvcLicensesResp GetLicenses(MeCallCtx mc, IMeLic meLic)
        {
            return new SvcLicensesResp
            {
                Licenses = meLic.GetLicenses(),
            };
        }

        /// <summary>
        /// meLic fills the two lists supplied to it; the second list is returned as LicensesFly.
        /// </summary>
        public static SvcAllLicensesResp GetAllLicenses(MeCallCtx mc, LibEdi.IMeLic meLic)
        {
            SvcAllLicensesResp rv = new SvcAllLicensesResp();
            List<SvcLicenseItem> api = new List<SvcLicenseItem>();
            List<SvcLicenseItem> edi = new List<SvcLicenseItem>();
            meLic.GetAllLicenses(api, edi);
            rv.LicensesApi = api;
            rv.LicensesFly = edi;
            return rv;
        }

        /// <summary>
        /// Parses req.Key through meLic and returns the parsed license, or whatever meLic returns
        /// for a key it cannot parse.
        /// </summary>
        public static SvcParseLicResp ParceLicense(MeCallCtx mc, SvcParseLicReq req, IMeLic meLic)
        {
            return new SvcParseLicResp
            {
                License = meLic.ParseLicense(req.Key),
            };
        }

        /// <summary>
        /// Fetches the licenses registered for req.Edrpou, keeps those still valid today, registers
        /// them with meLic and returns them.
        /// </summary>
        public static SvcDownloadLicResp DownloadLicense(MeCallCtx mc, SvcDownloadLicReq req, IMeLic meLic)
        {
            var rv = new SvcDownloadLicResp();

            string json = null;
            byte[] responseData = null;

            using (ServiceWebClient sc = new ServiceWebClient())
            {
                sc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded; charset=utf-8";

                // The endpoint depends on the program type: Me1C callers use Lic1C and all others
                // use LicMiveno, and the same choice is used for logging and for the call.
                WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls,
                    mc.PrgType == MePrgType.Me1C ? Cfg.ExternalApi.Lic1C : Cfg.ExternalApi.LicMiveno,
                    () =>
                {
                    // The body is form-encoded with the code URL-escaped, for example
                    // "edrpo=12345678&type=json".
                    responseData = sc.UploadData(
                        mc.PrgType == MePrgType.Me1C ? Cfg.ExternalApi.Lic1C : Cfg.ExternalApi.LicMiveno,
                        Encoding.UTF8.GetBytes("edrpo=" + WebUtility.UrlEncode(req.Edrpou) + "&type=json"));
                });
                // The reply is decoded with the web client's own Encoding, not a fixed UTF-8.
                json = sc.Encoding.GetString(responseData);
            }

            if (!string.IsNullOrEmpty(json))
            {
                SvcLisencePhpItem[] phpLicenses = JsonConvert.DeserializeObject<SvcLisencePhpItem[]>(json);
                if (phpLicenses != null)
                    foreach (var phpLic in phpLicenses)
                    {
                        SvcLicenseItem lic = meLic.ParseLicense(phpLic.LIC_SNumber);
                        // A license is kept if either end date is today or later. For example,
                        // DateEnd yesterday with ETtnDateEnd null is dropped, because comparing a
                        // null date gives false, while the same DateEnd with ETtnDateEnd tomorrow
                        // is kept.
                        if (lic != null && (lic.DateEnd.Date >= DateTime.Today || (lic.ETtnDateEnd?.Date >= DateTime.Today)))
                        {
                            // The display name comes from the first module entry only, and stays
                            // as parsed if no modules are sent.
                            if (phpLic.Lic_TypeR != null)
                                if (phpLic.Lic_TypeR.Length > 0)
                                    lic.Name = phpLic.Lic_TypeR[0].ModuleName;

                            // The raw serial is saved only when meLic reports the license as
                            // added, but the license is returned to the caller either way.
                            bool saveEnb = meLic.AddLicense(lic);

                            if (saveEnb)
                                meLic.SaveLicense(phpLic.LIC_SNumber);

                            // License stays null when nothing qualifies, including an empty or
                            // unparsable reply.
                            if (rv.License == null)
                                rv.License = new List<SvcLicenseItem>();
                            rv.License.Add(lic);
                        }
                    }

            }
            return rv;
        }

        public static SvcConfigResp GetConfig(MeCallCtx mc, HttpListenerContext ctx)
        {
            return new SvcConfigResp
            {
                Config = new Edi.Models.Xchg.SvcConfig(),
            };
        }

        /// <summary>
        /// The contents of req are not read here; the current configuration is saved and then
        /// echoed back as a fresh SvcConfig.
        /// </summary>
        public static SvcConfigResp SetConfig(MeCallCtx mc, SvcConfigReq req)
        {
            Cfg.Save(null);
            return new SvcConfigResp
            {
                Config = new Edi.Models.Xchg.SvcConfig(),
            };
        }

        /// <summary>
        /// Получить сертификаты предприятия из общенациональной ИКС
        /// </summary>
        public static SvcGetCertsResp GetCert(MeCallCtx mc, SvcGetCertsReq req)
        {
            // Downloads the certificates for req.Edrpou, removes byte-identical duplicates and
            // returns them in a fixed order.
            var rv = new SvcGetCertsResp();
            try
            {
                // If this call throws, Edrpou and Certs stay unset and only Code and Message are
                // filled.
                Cert.LoadCertFromInternet(req.Edrpou, out List<byte[]> certs);

                rv.Edrpou = req.Edrpou;
                if (certs != null)
                {
                    // Keys are SHA-256 hashes in hex with dashes, so two copies of the same
                    // certificate collapse into one entry.
                    var sha_diff = new Dictionary<string, byte[]>();
                    SHA256 sha = SHA256.Create();
                    foreach (var cert in certs)
                        sha_diff[BitConverter.ToString(sha.ComputeHash(cert))] = cert;

                    certs.Clear();
                    foreach (var pair in sha_diff)
                        certs.Add(pair.Value);

                    // Sorting by hash string makes the order independent of download order; the
                    // hashes are recomputed for each comparison.
                    certs.Sort((x, y) => BitConverter.ToString(sha.ComputeHash(x)).CompareTo(BitConverter.ToString(sha.ComputeHash(y))));
                }

                rv.Certs = certs;
            }
            catch (Exception ex)
            {
                rv.Message = string.Format(Msg.EHandlerException, "", ex.Message);
                rv.Code = Errors.EException;
            }
            return rv;
        }

        public static UploadCertToInternetResp UploadCertToInternet(MeCallCtx mc, UploadCertToInternetReq req)
        {
            var rv = new UploadCertToInternetResp();
            try
            {
                Cert.UploadCertToInternet(req.Cert);
            }
            catch (Exception ex)
            {
                rv.Message = string.Format(Msg.EHandlerException, "", ex.Message);
                rv.Code = Errors.EException;
            }
            return rv;
        }

        /// <summary>
        /// Gets program IDs for req.Edrpou and the caller's transport program type.
        /// </summary>
        public static GetPrgIdResp GetPrgId(MeCallCtx mc, GetPrgIdReq req, ISdoSvc sdoSvc)
        {
            var rv = new GetPrgIdResp();
            string[] idList = null;
            sdoSvc.SdoGetPrgId(req.Edrpou, mc.TransHdPrgType, out idList);
            // An empty array is turned into null, so callers get a single shape, null, for no IDs.
            if (idList != null)
                if (idList.Length == 0) idList = null;
            rv.IdList = idList;
            return rv;
        }

        /// <summary>
        /// Asks the updates endpoint for releases and news newer than req.Date and maps the reply
        /// into SvcGetUpdatesItem entries.
        /// </summary>
        public static SvcGetUpdatesResp GetUpdates(MeCallCtx mc, SvcGetUpdatesReq req)
        {
            var rv = new SvcGetUpdatesResp();

            using (ServiceWebClient sc = new ServiceWebClient())
            {
                string url = Cfg.ExternalApi.EvrirenUpdates;
                string data = null;
                Version ven = typeof(ServiceProc).Assembly.GetName().Version;
                // The api value packs the assembly version as major, two-digit minor and
                // three-digit build, for example 2.5.17 becomes "205017".
                url += "?lannotec=" + mc.PrgVer + "&api=" + ven.Major + ven.Minor.ToString().PadLeft(2, '0') + ven.Build.ToString().PadLeft(3, '0');
                // This writes the current time into the caller's request object, so the later
                // HasValue check is always true.
                if (!req.Date.HasValue)
                    req.Date = DateTime.Now;
                if (req.Date.HasValue)
                    url += "&time=" + req.Date.Value.ToString(@"dd\.MM\.yyyy HH\:mm\:ss");
                try
                {
                    // A download failure returns ENewsLoad at once; a reply that fails to parse
                    // below is only logged, and rv is returned with no error code and no items.
                    WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, url, () => data = sc.DownloadString(url));
                }
                catch (Exception ex)
                {
                    EdiLogger.LogException("Service.GetUpdates", ex);
                    rv.Code = Errors.ENewsLoad;
                    rv.Message = Msg.ENewsLoad;
                    return rv;
                }
                try
                {
                    if (!string.IsNullOrEmpty(data))
                    {
                        SvcGetUpdatesPHPItem[] phpItems = JsonConvert.DeserializeObject<SvcGetUpdatesPHPItem[]>(data);
                        // Items stays null for a null or empty array.
                        if (phpItems != null)
                            if (phpItems.Length > 0)
                            {
                                rv.Items = new List<SvcGetUpdatesItem>();

                                foreach (SvcGetUpdatesPHPItem item in phpItems)
                                    rv.Items.Add(new SvcGetUpdatesItem
                                    {
                                        Version = item.Version,
                                        ReleaseDate = item.ReleaseDate,
                                        FileLink = item.FileLink,
                                        NewsSubject = item.NewsSubject,
                                        NewsHtml = item.NewsHtml,
                                    });
                            }
                    }
                }
                catch (Exception ex)
                {
                    EdiLogger.LogException("Service.GetUpdates", ex);
                }
            }
            return rv;
        }

        /// <summary>
        /// Asks the actual-form endpoint which template char code applies to the org type and
        /// optional document type, then returns the matching local XSD file.
        /// </summary>
        public static GetXsdResp GetXsd(MeCallCtx mc, GetXsdReq req)
        {
            const string fn = "Service.GetXsd";
            var rv = new GetXsdResp();
            try
            {
                string charCode, xsdFile;
                using (var sc = new ServiceWebClient())
                {
                    string url = Cfg.ExternalApi.ActualForm;
                    string data = null;
                    // A missing SDocType is sent as an empty sdoctype value.
                    url += "?orgtype=" + req.OrgType.ToString() + "&sdoctype=" + (req.SDocType.HasValue ? req.SDocType.Value.ToString() : string.Empty);
                    try
                    {
                        // A download failure returns EException with the raw exception text as
                        // Message.
                        WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, url, () => data = sc.DownloadString(url));
                    }
                    catch (Exception ex)
                    {
                        EdiLogger.LogException(fn, ex);
                        rv.Code = Errors.EException;
                        rv.Message = ex.Message;
                        return rv;
                    }
                    ActualFormPhpItem phpRv = JsonConvert.DeserializeObject<ActualFormPhpItem>(data);
                    charCode = phpRv == null ? null : phpRv.Charcode;
                }
                // With no char code the error message names the requested document type; with a
                // missing file it names the char code.
                if (string.IsNullOrEmpty(charCode))
                {
                    rv.Code = Errors.ETmplNoFile;
                    rv.Message = string.Format(Msg.ETmplNoFile, req.SDocType.HasValue ? req.SDocType.Value.ToString() : string.Empty);
                    return rv;
                }
                xsdFile = Path.Combine(Cfg.TmplDir, charCode + ".xsd");
                if (!File.Exists(xsdFile))
                {
                    rv.Code = Errors.ETmplNoFile;
                    rv.Message = string.Format(Msg.ETmplNoFile, charCode);
                    return rv;
                }
                rv.Charcode = charCode;
                rv.Body = File.ReadAllBytes(xsdFile);
            }
            catch (Exception ex)
            {
                // Any other failure, such as an unparsable reply, is only logged, so rv comes back
                // with no code and no body.
                EdiLogger.LogException(fn, ex);
            }
            return rv;
        }

        /// <summary>
        /// JSON shape of one item from the updates endpoint, mapped by the attribute names; the
        /// release date goes through DateTimePHPApiConverter.
        /// </summary>
        private class SvcGetUpdatesPHPItem
        {
            [JsonProperty(PropertyName = "version")]
            public string Version
            {
                get;
                set;
            }

            [JsonProperty(PropertyName = "release_date"), JsonConverter(typeof(DateTimePHPApiConverter))]
            public DateTime? ReleaseDate
            {
                get;
                set;
            }

            [JsonProperty(PropertyName = "file_link")]
            public string FileLink
            {
                get;
                set;
            }

            [JsonProperty(PropertyName = "news_subject")]
            public string NewsSubject
            {
                get;
                set;
            }

            /// <summary>
            /// The link_news field is carried into NewsHtml unchanged.
            /// </summary>
            [JsonProperty(PropertyName = "link_news")]
            public string NewsHtml
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Lists every file a client may fetch with GetClientFile: the static list, then each
        /// template as TMPL\ followed by its upper-cased name, then CERT\ entries for configured
        /// certificates.
        /// </summary>
        public static GetClientFilesResp GetClientFiles(MeCallCtx mc, HttpListenerContext ctx)
        {
            var rv = new GetClientFilesResp();
            // A copy is returned, so adding template names does not change the shared static list.
            rv.Files = new List<string>(_ClientFiles);
            try
            {
                // If the template folder cannot be listed, the template entries are skipped and
                // the rest is still returned.
                string[] fds = Directory.GetFiles(Cfg.TmplDir);
                if (fds != null)
                {
                    foreach (string fd in fds)
                        rv.Files.Add(@"TMPL\" + Path.GetFileName(fd).ToUpper());
                }
            }
            catch
            {
            }
            try
            {
                // A certificate entry is listed only when its path is configured, which matches
                // the two names GetClientFile maps to Cfg paths.
                if (!string.IsNullOrEmpty(Cfg.DFS.Certificate))
                    rv.Files.Add(@"CERT\DFS.CER");
                if (!string.IsNullOrEmpty(Cfg.DFSRK.Certificate))
                    rv.Files.Add(@"CERT\DFSRK.CER");
            }
            catch
            {
            }
            return rv;
        }

        /// <summary>
        /// Returns the bytes of one file named as GetClientFiles lists it; names are matched
        /// case-insensitively because they are upper-cased first.
        /// </summary>
        public static GetClientFileResp GetClientFile(MeCallCtx mc, GetClientFileReq req)
        {
            var rv = new GetClientFileResp();

            // This upper-cases the name on the caller's request object. A null name fails both
            // prefix tests and no list entry matches null, so it ends in "Access denied".
            req.Name = req.Name?.ToUpper();
            string fn;

            if (req.Name?.StartsWith(@"TMPL\") ?? false)
            {
                // Path.GetFileName keeps only the last segment, so "TMPL\SUB\A.XSD" reads A.XSD
                // directly from Cfg.TmplDir.
                fn = Path.Combine(Cfg.TmplDir, Path.GetFileName(req.Name.Substring(@"TMPL\".Length)));
            }
            else if (req.Name?.StartsWith(@"CERT\") ?? false)
            {
                // Only these two exact names are served under CERT\, and each maps to the
                // configured certificate path rather than a file in a CERT folder.
                if (req.Name == @"CERT\DFS.CER")
                {
                    fn = Cfg.DFS.Certificate;
                }
                else if (req.Name == @"CERT\DFSRK.CER")
                {
                    fn = Cfg.DFSRK.Certificate;
                }
                else
                {
                    rv.Code = Errors.EException;
                    rv.Message = "Access denied";
                    return rv;
                }
            }
            else
            {
                var lo_f = req.Name;
                // The name must equal a _ClientFiles entry apart from case; paths not in the list
                // are refused with "Access denied".
                if (!_ClientFiles.Any(f => string.Compare(f, lo_f, true) == 0))
                {
                    rv.Code = Errors.EException;
                    rv.Message = "Access denied";
                    return rv;
                }
                // Each part of the upper-cased name, folders and file, is found whatever its case.
                fn = AppDomain.CurrentDomain.BaseDirectory;
                // A part that matches no entry is appended as given, so later parts look inside a
                // folder that does not exist, get empty listings, and the read below fails as not
                // found.
                foreach (var part in req.Name.Split('\\'))
                    fn = (Directory.Exists(fn) ? Directory.GetFileSystemEntries(fn) : new string[0])
                        .FirstOrDefault(e => string.Compare(Path.GetFileName(e), part, true) == 0) ?? Path.Combine(fn, part);
            }

            // A missing file is told by the open.
            try
            {
                // Only not-found errors are absorbed, leaving Body null with no error code; other
                // I/O errors, such as denied access, leave the method as exceptions.
                rv.Body = File.ReadAllBytes(fn);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            return rv;
        }

        /// <summary>
        /// Takes the client's list of root certificate names with SHA-1 checksums and returns the
        /// names of files in Cfg.CrtRoot that the client lacks or holds with a different checksum.
        /// </summary>
        public static GetRootCertsResp GetRootCerts(MeCallCtx mc, GetRootCertsReq req)
        {
            var rv = new GetRootCertsResp();
            var reqf = new List<GetRootCertsReqItem>();
            if (req.Items != null)
            {
                reqf.AddRange(req.Items);
                // Matching below uses FindIndex, so with duplicate names in the request the first
                // one after sorting is compared.
                reqf.Sort((x, y) => string.Compare(x.FileName, y.FileName, true));
            }
            string[] files = Directory.GetFiles(Cfg.CrtRoot);
            if (files == null)
                return rv;

            // Entries the client sends that have no file on the server are not reported.
            var locFiles = from f in files select Path.GetFileName(f);
            var sha = SHA1.Create();
            var resFiles = new List<string>();
            foreach (var locName in locFiles)
            {
                int l = reqf.FindIndex(r => string.Compare(r.FileName, locName, true) == 0);
                if (l < 0)
                {   // возвращаем файл так как его нет в списке
                    resFiles.Add(locName);
                    continue;
                }
                // The share flags let other processes write or delete the file while it is being
                // hashed.
                using (var fs = new FileStream(Path.Combine(Cfg.CrtRoot, locName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Write | FileShare.Delete))
                {
                    // The checksum is the SHA-1 in upper-case hex without dashes, for example
                    // "0A1B…", and the comparison ignores case, so a lower-case checksum from the
                    // client also matches.
                    string fileSum = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty);
                    if (string.Compare(reqf[l].CheckSum, fileSum, true) != 0)
                    {   // возвращаем файл так как контрольынй сумы не совпадают
                        resFiles.Add(locName);
                        continue;
                    }
                }

            }
            rv.Files = resFiles;
            return rv;
        }

        /// <summary>
        /// Path.GetFileName drops any folder part of the requested name, so only files directly in
        /// Cfg.CrtRoot are read; a missing file leaves Body null with no error code.
        /// </summary>
        public static GetRootCertResp GetRootCert(MeCallCtx mc, GetRootCertReq req)
        {
            var rv = new GetRootCertResp();
            string fn = Path.Combine(Cfg.CrtRoot, Path.GetFileName(req.FileName));
            if (File.Exists(fn))
                rv.Body = File.ReadAllBytes(fn);
            return rv;
        }
        
        /// <summary>
        /// Returns the temporary period value held by PtnImpl.TmplResolver.
        /// </summary>
        public static RtfTmplTempPeriodResp RtfGetTempPeriod(MeCallCtx mc, HttpListenerContext ctx)
        {
            return new RtfTmplTempPeriodResp
            {
                TempPeriod = PtnImpl.TmplResolver.TempPeriod,
            };
        }

        /// <summary>
        /// The template lookup is passed straight to PtnImpl.TmplResolver by char code and owner
        /// code.
        /// </summary>
        public static GetTmplByCharCodeResp RtfGetTmplByCharCode(MeCallCtx mc, DocTmpl docTmpl)
        {
            return PtnImpl.TmplResolver.GetTmplByCharCode(docTmpl.CharCode, docTmpl.OwnerEdrpou);
        }

        public static GetTmplByVersionResp RtfGetTmplByVersion(MeCallCtx mc, DocTmpl docTmpl)
        {
            return PtnImpl.TmplResolver.GetTmplByVersion(docTmpl.Version);
        }

        public static TmplResp RtfGetTempalte(MeCallCtx mc, DocTmpl docTmpl)
        {
            return PtnImpl.TmplResolver.GetTempalte(docTmpl);
        }

        /// <summary>
        /// Sends a certificate query for req.Edrpou to CertMivenoSync as a form post and returns
        /// the reply split into lines.
        /// </summary>
        public static CallPtnCertsApiResp CallPtnCertsApi(MeCallCtx mc, CallPtnCertsApiReq req)
        {
            var rv = new CallPtnCertsApiResp();
            string url = Cfg.ExternalApi.CertMivenoSync;
            byte[] respBody = null;
            string respStr;
            try
            {
                using (PWebClient webreq = new PWebClient())
                {
                    var rqParams = new NameValueCollection();
                    WebProxy prox;
                    // When the configured proxy applies to this URL, it uses the configured user
                    // if one is set and the default network credentials otherwise; when it does
                    // not apply, an empty WebProxy is set.
                    if (Cfg.WebProxy.ProxyForUrl(url, out string proxyHost, out ushort proxyPort))
                    {
                        prox = new WebProxy(proxyHost, proxyPort);
                        if (!string.IsNullOrEmpty(Cfg.WebProxy.User))
                            prox.Credentials = new NetworkCredential(Cfg.WebProxy.User, Cfg.WebProxy.Password);
                        else
                            prox.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                    else
                    {
                        prox = new WebProxy();
                    }
                    webreq.Proxy = prox;
                    // The query value is the code followed by "/0=0;", for example
                    // "12345678/0=0;".
                    rqParams.Add("str", req.Edrpou + "/0=0;");
                    try
                    {
                        // A failed request is only logged and gives a null reply, so rv comes back
                        // with neither Items nor an error code; only failures outside the request,
                        // such as proxy setup, set EException.
                        WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, url, () => respBody = webreq.UploadValues(url, rqParams));
                        respStr = Encoding.ASCII.GetString(respBody);
                    }
                    catch (Exception ex)
                    {
                        EdiLogger.LogError($"Request {url} failed: {ex.Message}");
                        respStr = null;
                    }
                }
            }
            catch (Exception ex)
            {
                rv.Code = Errors.EException;
                rv.Message = ex.Message;
                return rv;
            }

            if (string.IsNullOrEmpty(respStr))
                return rv;

            // The reply is split on the literal "<BR>" with empty parts kept, for example
            // "a<BR>b<BR>" gives "a", "b" and "".
            rv.Items = respStr.Split(new string[] { "<BR>" }, StringSplitOptions.None);
            return rv;
        }

        /// <summary>
        /// Extracts the certificates and private keys from the key container in req.Key using
        /// req.Password.
        /// </summary>
        public static JksResp ConvertJks(MeCallCtx mc, JksReq req)
        {
            var rv = new JksResp();

            // A null or zero-length key is refused with ENoSk before the crypto library is called.
            if (req.Key == null || !req.Key.Any())
            {
                rv.Code = Errors.ENoSk;
                rv.Message = Msg.MsgNoKeys;
                return rv;
            }

            byte[][] certList; // массив сертификатов
            byte[][] keyList; // массив ключей

            int err = UniCryptWrapper.GetKeysFromPBContainer(req.Key, req.Password, out certList, out keyList);

            // A non-zero result is mapped to a code and message through Crypto.GetCryptoError, and
            // neither list is filled.
            if (err != 0)
            {
                Edi.Models.Xchg.ResponseBase errResp = Edi.Models.Crypto.GetCryptoError(err);
                rv.Code = errResp.Code;
                rv.Message = errResp.Message;
            }
            else
            {
                // Each array becomes a list only when the library returns it, so a null array
                // leaves the matching property null.
                if (certList != null)
                {
                    rv.Certs = new List<byte[]>();
                    foreach (byte[] c in certList)
                        rv.Certs.Add(c);
                }
                if (keyList != null)
                {
                    rv.Keys = new List<byte[]>();
                    foreach (byte[] k in keyList)
                        rv.Keys.Add(k);
                }
            }
            return rv;
        }

        /// <summary>
        /// Has UniCryptWrapper.CadesRemoveBadOCSP rebuild the signed body in req.Body; zero means
        /// success and any other value is turned into ECryptSignErr with the library's error text.
        /// </summary>
        public static SvcCompleteInfoDocResp CompleteInfoDoc(MeCallCtx mc, SvcCompleteInfoDocReq req)
        {
            var rv = new SvcCompleteInfoDocResp();
            byte[] ncpkcs7;
            int cryptRv = UniCryptWrapper.CadesRemoveBadOCSP(req.Body, out ncpkcs7);
            if (cryptRv == 0)
            {
                rv.Body = ncpkcs7;
            }
            else
            {
                rv.Body = null;
                rv.Code = Errors.ECryptSignErr;
                rv.Message = UniCryptWrapper.GetErrorStr(cryptRv);
            }
            return rv;
        }

        #region PHP Types

        /// <summary>
        /// One module entry in a license reply; only ModuleName is read here, in DownloadLicense.
        /// </summary>
        private class SvcLisenceModulePhpItem
        {
            [JsonProperty("module")]
            public string Module { get; set; }

            [JsonProperty("name_module")]
            public string ModuleName { get; set; }

            [JsonProperty("end_date")]
            public string DateEnd { get; set; }
        }

        /// <summary>
        /// One license from the license endpoint. It has no JsonProperty attributes, so Json.NET
        /// maps fields by property name; only LIC_SNumber and Lic_TypeR are read here.
        /// </summary>
        private class SvcLisencePhpItem
        {
            public string LIC_SNumber { get; set; }
            public int? LIC_Type { get; set; }
            public string RegKey { get; set; }
            public string Lic_PriceItem { get; set; }
            public string Lic_PriceList { get; set; }
            public string Quantity { get; set; }
            public string LIC_EndDate { get; set; }
            public SvcLisenceModulePhpItem[] Lic_TypeR { get; set; }
            public string Lic_Discount { get; set; }
            public string LIC_Id { get; set; }
            public string LIC_DealerId { get; set; }
        }

        /// <summary>
        /// Reply of the actual-form endpoint; GetXsd reads only Charcode, and the XSD itself is
        /// taken from the local template folder.
        /// </summary>
        private class ActualFormPhpItem
        {
            [JsonProperty("xsd")]
            public string Xsd { get; set; }

            [JsonProperty("charcode")]
            public string Charcode { get; set; }
        }

        #endregion
    }
}
