/*
 * Keeps a local folder of root certificates and one tax-service certificate in step with a remote
 * certificate API, on a background loop. Start launches Worker, which first settles where the
 * tax-service certificate lives and hashes any copy already on disk. Every cycle then asks for
 * catalogue versions and, when either differs from what was last recorded, fetches the full list.
 * SyncCertsAsync mirrors the non-GOV entries into the root folder and reloads the root cache, and
 * SyncGovCertsAsync replaces the single GOV file. All of these share the static token source, the
 * two recorded versions and the stored GOV hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LibEdi;
using Newtonsoft.Json;

namespace Edi
{
    /// <summary>
    /// All state is static, so there is only one sync loop per process, and the recorded versions
    /// reset on restart.
    /// </summary>
    static class MeRootCrtServer
    {
        /// <summary>
        /// Two hours gives 7,200,000 ms, the wait after each cycle, whether it succeeded, was
        /// skipped or failed.
        /// </summary>
        static int _getCrtVerPeriod = (int)TimeSpan.FromHours(2).TotalMilliseconds; //період опитування сервера для отримання версії каталогу кор/сертифікатів
        /// <summary>
        /// 30 seconds gives 30,000 ms, applied as the whole-request timeout of every HttpClient
        /// created here.
        /// </summary>
        static int _httpTimeout = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
        static string _getCrtApiUrl = "https://api.certificates.example";
        static string _getCrtVerUrl = "/certificates/getcrtver";
        static string _getCrtListUrl = "/certificates/getcrtlist";
        static string _getCrtUrlHashsumFirstPart = "/certificates/getcrt";
        /// <summary>
        /// Full path of the tax-service certificate file, fixed once at the start of Worker.
        /// </summary>
        static string _govCrtDpsFullName = null;
        /// <summary>
        /// Lowercase hex SHA-256 of the file at _govCrtDpsFullName, or null when no file has been
        /// seen yet; it is compared against list hashes to skip a download.
        /// </summary>
        static string _govCrtDpsHash = null;
        /// <summary>
        /// Created by Start; every request, every delay and the loop condition read this field, so
        /// Stop cancels all of them at once.
        /// </summary>
        static CancellationTokenSource _cts;
        /// <summary>
        /// Both versions stay null until a sync succeeds, so the first cycle after start always
        /// fetches the full list.
        /// </summary>
        static string _currentCertVersion;
        static string _currentGovCertVersion;

        /// <summary>
        /// JSON shape of the version endpoint; only Ver and GovVer are read here.
        /// </summary>
        [Serializable]
        private class CertVersion
        {
            public string Ver { get; set; }
            public string GovVer { get; set; }
            public string GovVerAddr { get; set; }
        }
        /// <summary>
        /// One entry of the list endpoint, also reused to parse a single downloaded root
        /// certificate, whose Data holds the file bytes.
        /// </summary>
        [Serializable]
        private class CertFromApiItem
        {
            public string Type { get; set; }
            public string FileName { get; set; }
            public string Hash { get; set; }
            public string Serial { get; set; }
            public byte[] Data { get; set; }
            public string UserSerialNumber { get; set; }
            public string Name { get; set; }
            public DateTime DTFROM { get; set; }
            public DateTime DTEND { get; set; }
            public DateTime DTIMP { get; set; }
            public int ID { get; set; }
        }
        /// <summary>
        /// JSON shape of a downloaded GOV certificate; only EDRPOU, ISGOV, the validity dates and
        /// Data are checked before it is saved.
        /// </summary>
        [Serializable]
        private class DownloadedGovCert
        {
            public string Type { get; set; }
            public string SERIAL { get; set; }
            public string SN { get; set; }
            public byte[] Data { get; set; }
            public string ID { get; set; }
            public string ISNAME { get; set; }
            public string ISSUERNAME { get; set; }
            public DateTime DTFROM { get; set; }
            public DateTime DTEND { get; set; }
            public string EMAIL { get; set; }
            public string EDRPOU { get; set; }
            public string CERTTYPE { get; set; }
            public string CERTBLOCK { get; set; }
            public string DRFO { get; set; }
            public DateTime DTIMP { get; set; }
            public string SIGNLEVEL { get; set; }
            public string ISGOV { get; set; }
            public string FORSIGN { get; set; }
            public string FORCRYPT { get; set; }
            public string NEEDSEND { get; set; }
            public string ISKEYINDEVICE { get; set; }
            public string ISSMARTID { get; set; }
        }
        /// <summary>
        /// Returns at once; the loop runs on a thread-pool task that nothing keeps a reference to.
        /// </summary>
        public static void Start()
        {
            _cts = new CancellationTokenSource();
            Task.Run(() => Worker());
        }
        /// <summary>
        /// Requires a prior Start, since it cancels the source Start created.
        /// </summary>
        public static void Stop()
        {
            _cts.Cancel();
        }
        /// <summary>
        /// Runs until cancelled; every error inside a cycle is logged and the next cycle follows
        /// after the delay.
        /// </summary>
        private static async Task Worker()
        {
            var METHOD = "MeRootCrtServer.Worker";
            try
            {
                // With no configured path, the default CrtRoot/GOV/dps.cer is used and written
                // back into the configuration so other code sees the same file.
                if (String.IsNullOrEmpty(LibEdi.Cfg.DFS.Certificate))
                {
                    LibEdi.EdiLogger.LogError(METHOD, "Не вказано шлях для збереження сертифіката ДПС у налаштуваннях");
                    _govCrtDpsFullName = Path.Combine(LibEdi.Cfg.CrtRoot, "GOV", "dps.cer");
                    LibEdi.Cfg.DFS.Certificate = _govCrtDpsFullName;
                }
                else
                    _govCrtDpsFullName = LibEdi.Cfg.DFS.Certificate;

                // The folder is created up front, so the later File.WriteAllBytes for the GOV
                // certificate does not fail on a missing directory.
                if (!Directory.Exists(Path.GetDirectoryName(_govCrtDpsFullName)))
                    Directory.CreateDirectory(Path.GetDirectoryName(_govCrtDpsFullName));

                // Hashing an existing file lets LoadGovCertList skip the download when the server
                // still lists the same certificate.
                if (File.Exists(_govCrtDpsFullName))
                {
                    // The hash is formatted as lowercase hex with no dashes, the same format
                    // CompareWithFolder builds, so it can be compared with list hashes as plain
                    // strings.
                    using (var sha256 = SHA256.Create())
                        _govCrtDpsHash = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(_govCrtDpsFullName))).Replace("-", String.Empty).ToLower();
                }
            }
            catch (Exception ex)
            {
                // A setup failure is only logged; the loop still starts, possibly with a null path
                // or hash.
                LibEdi.EdiLogger.LogException(METHOD, ex.GetBaseException());
            }

            // The flag is checked only between cycles; a cancel during a request or the wait ends
            // the loop through the exceptions it raises.
            while (!_cts.Token.IsCancellationRequested)
            {
                LibEdi.EdiLogger.LogTrace(METHOD, "Begin sync");
                try
                {
                    // Network errors and timeouts from sending propagate here; HTTP status and
                    // JSON errors come back as null.
                    var certVersion = await GetCertVersionAsync();
                    if (certVersion == null)
                    {
                        LibEdi.EdiLogger.LogError(METHOD, "Отримано невірну інформацію GetCertVersionAsync");
                        continue;
                    }

                    // Skipped only when both versions were recorded before and both match; a
                    // change in either catalogue triggers a full list fetch.
                    if (_currentCertVersion != null && certVersion.Ver == _currentCertVersion && _currentGovCertVersion != null && certVersion.GovVer == _currentGovCertVersion)
                    {
                        LibEdi.EdiLogger.LogTrace(METHOD, $"Отримано версію каталогу кореневих сертифікатів - {certVersion.Ver}, каталогу сертифікатів ДПС - {certVersion.GovVer}. Каталог сертифікатів не потребує оновлення.");
                        continue;
                    }

                    // The list is fetched once and handed to both sync steps, which filter out
                    // their own entries.
                    var certList = await GetCertListAsync();
                    if (certList == null)
                    {
                        LibEdi.EdiLogger.LogError(METHOD, "Отримано невірну інформацію GetCertListAsync");
                        continue;
                    }

                    // Roots go first; the GOV step runs afterwards even if root downloads failed,
                    // because each step records its own version.
                    await SyncCertsAsync(certVersion, certList);

                    await SyncGovCertsAsync(certVersion, certList);
                }
                catch (TaskCanceledException) when (_cts.Token.IsCancellationRequested)
                {
                    // Only a cancellation caused by Stop leaves the loop here; a timeout also
                    // raises TaskCanceledException but falls to the general catch and is logged.
                    break;
                }
                catch (Exception ex)
                {
                    // The base exception is logged so the inner network or IO cause shows up
                    // instead of a wrapper.
                    LibEdi.EdiLogger.LogException(METHOD, ex.GetBaseException());
                    continue;
                }
                finally
                {
                    LibEdi.EdiLogger.LogTrace(METHOD, "End sync");
                    // The continue statements above still pass through this wait; if Stop is
                    // called during it, the delay throws from the finally block and the worker
                    // ends.
                    await Task.Delay(_getCrtVerPeriod, _cts.Token);
                }
            }
        }
        /// <summary>
        /// Returns null when the server answers with a failing status or unreadable JSON; failures
        /// to send are thrown to the caller instead.
        /// </summary>
        private static async Task<CertVersion> GetCertVersionAsync()
        {
            var METHOD = "MeRootCrtServer.GetCertVersionAsync";
            CertVersion ret = null;
            var url = _getCrtApiUrl + _getCrtVerUrl;
            // Passing true to HttpClient makes it dispose this handler, so a new client and proxy
            // are built for each call.
            var httpHandler = new HttpClientHandler() { Proxy = SetProxy(url) };
            using (var client = new HttpClient(httpHandler, true))
            {
                client.Timeout = TimeSpan.FromMilliseconds(_httpTimeout);
                client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The send sits outside the try below, so connection errors and timeouts are not
                // caught in this method.
                using (var resp = await client.SendAsync(request, _cts.Token))
                {
                    try
                    {
                        // A non-2xx status throws here and is caught below, making the method
                        // return null.
                        resp.EnsureSuccessStatusCode();
                        var json = await resp.Content.ReadAsStringAsync();

                        // A body of literal null also yields null, which Worker treats like a
                        // failed request.
                        ret = JsonConvert.DeserializeObject<CertVersion>(json);
                    }
                    catch (Exception ex)
                    {
                        LibEdi.EdiLogger.LogException(METHOD, ex.GetBaseException());
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Same request pattern as GetCertVersionAsync, returning the whole catalogue list or null.
        /// </summary>
        private static async Task<List<CertFromApiItem>> GetCertListAsync()
        {
            var METHOD = "MeRootCrtServer.GetCertListAsync";
            List<CertFromApiItem> ret = null;
            var url = _getCrtApiUrl + _getCrtListUrl;
            var httpHandler = new HttpClientHandler() { Proxy = SetProxy(url) };
            using (var client = new HttpClient(httpHandler, true))
            {
                client.Timeout = TimeSpan.FromMilliseconds(_httpTimeout);
                client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                using (var resp = await client.SendAsync(request, _cts.Token))
                {
                    try
                    {
                        resp.EnsureSuccessStatusCode();
                        var json = await resp.Content.ReadAsStringAsync();

                        // The list holds both root and GOV entries; the two sync steps each select
                        // their own by Type.
                        ret = JsonConvert.DeserializeObject<List<CertFromApiItem>>(json);
                    }
                    catch (Exception ex)
                    {
                        LibEdi.EdiLogger.LogException(METHOD, ex.GetBaseException());
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes the root folder match the server list, deleting extra files and downloading new or
        /// changed ones.
        /// </summary>
        private static async Task SyncCertsAsync(CertVersion certVersion, List<CertFromApiItem> certListFromApi)
        {
            var METHOD = "MeRootCrtServer.SyncCertsAsync";
            LibEdi.EdiLogger.LogTrace(METHOD, $"Отримано версію каталогу кореневих сертифікатів - {certVersion.Ver}");
            // This repeats the Worker check per catalogue, since Worker goes on to sync whenever
            // either version changed.
            if (_currentCertVersion != null && certVersion.Ver == _currentCertVersion)
            {
                LibEdi.EdiLogger.LogTrace(METHOD, "Каталог сертифікатів не потребує оновлення.");
                return;
            }
            // The version is recorded only after every needed file was downloaded. A download
            // that fails in this cycle is retried in the next cycle.
            var certListToDownload = CompareWithFolder(certListFromApi);
            // An empty result means every listed root file exists with a matching hash, so the
            // version can be recorded without any download.
            if (certListToDownload == null || certListToDownload.Count == 0)
            {
                LibEdi.EdiLogger.LogTrace(METHOD, "Каталог сертифікатів не потребує оновлення.");
                _currentCertVersion = certVersion.Ver;
                return;
            }
            // A failure to send ends DownloadListAsync early with an exception, and then the cache
            // reload below is not reached in this cycle.
            var downloadRes = await DownloadListAsync(certListToDownload, LibEdi.Cfg.CrtRoot);
            if (downloadRes)
                _currentCertVersion = certVersion.Ver;
            // Signatures are checked against the new roots from now on, not after a restart.
            LibEdi.Service.Models.CertsRootCache.Reload();
        }
        /// <summary>
        /// Returns the entries whose file is missing or whose local SHA-256 differs; entries with
        /// an unsafe file name or unreadable file are left out.
        /// </summary>
        private static List<CertFromApiItem> CompareWithFolder(List<CertFromApiItem> listFromApi)
        {
            var METHOD = "MeRootCrtServer.CompareWithFolder";
            var certDir = LibEdi.Cfg.CrtRoot;
            var ret = new List<CertFromApiItem>(); //for downloading
            if (!Directory.Exists(certDir))
                Directory.CreateDirectory(certDir);

            // Deletion runs before the hash checks, so a file the server no longer lists is
            // removed even when nothing needs downloading.
            DeleteOldCerts(listFromApi, certDir);

            using (var sha256 = SHA256.Create())
            {
                foreach (var item in listFromApi)
                {
                    // GOV entries are handled by SyncGovCertsAsync, and entries without a name or
                    // hash cannot be placed or checked.
                    if (item.Type.Equals("GOV", StringComparison.OrdinalIgnoreCase)
                        || String.IsNullOrEmpty(item.FileName)
                        || String.IsNullOrEmpty(item.Hash)) //GOV cert not here
                        continue;
                    try
                    {
                        var fileNameToCheck = Path.Combine(certDir, item.FileName);
                        // A name such as "..\x.cer" resolves outside certDir and is refused here
                        // rather than read.
                        if (!IsPathInsideDir(certDir, fileNameToCheck))
                        {
                            LibEdi.EdiLogger.LogError(METHOD, $"Неприпустиме ім'я файлу сертифіката - {item.FileName}");
                            continue;
                        }
                        if (!File.Exists(fileNameToCheck))
                        {
                            ret.Add(item);
                        }
                        else
                        {
                            // Example: a file whose SHA-256 starts with AB-CD becomes "abcd…", and
                            // the string must equal item.Hash exactly, case included, or the file
                            // is queued again.
                            var localFileHash = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(fileNameToCheck))).Replace("-", String.Empty).ToLower();
                            if (localFileHash != item.Hash)
                                ret.Add(item);
                        }
                    }
                    catch (Exception ex)
                    {
                        EdiLogger.LogException(METHOD, ex.GetBaseException());
                        continue;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Returns false if any download threw after sending; skipped names and empty Data leave
        /// the result true.
        /// </summary>
        private static async Task<bool> DownloadListAsync(List<CertFromApiItem> certListToDownload, string targetDir)
        {
            var METHOD = "MeRootCrtServer.DownloadListAsync";
            var ok = true;
            if (!Directory.Exists(targetDir))
                Directory.CreateDirectory(targetDir);

            // The proxy is chosen for the API base address and shared by every file request in
            // this loop.
            var httpHandler = new HttpClientHandler() { Proxy = SetProxy(_getCrtApiUrl) };
            using (var client = new HttpClient(httpHandler, true))
            {
                client.Timeout = TimeSpan.FromMilliseconds(_httpTimeout);
                client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
                foreach (var item in certListToDownload)
                {
                    // The target name is checked again here, because this method writes whatever
                    // list it is given.
                    var targetPath = Path.Combine(targetDir, item.FileName);
                    if (!IsPathInsideDir(targetDir, targetPath))
                    {
                        LibEdi.EdiLogger.LogError(METHOD, $"Неприпустиме ім'я файлу сертифіката - {item.FileName}");
                        continue;
                    }
                    // For Type "ROOT" and hash "h" this builds the base address +
                    // "/certificates/getcrtroot?Hash=h", the type lowercased and appended straight
                    // after the fixed path.
                    var url = _getCrtApiUrl + _getCrtUrlHashsumFirstPart + item.Type.ToLower() + "?Hash=" + item.Hash;
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    using (var resp = await client.SendAsync(request, _cts.Token))
                    {
                        try
                        {
                            resp.EnsureSuccessStatusCode();
                            var json = await resp.Content.ReadAsStringAsync();

                            // Dates in this response are parsed as day.month.year, for example
                            // "05.03.2024".
                            var downloaditem = JsonConvert.DeserializeObject<CertFromApiItem>(json, new JsonSerializerSettings()
                            {
                                DateFormatString = "dd.MM.yyyy"
                            });

                            // An answer without bytes writes nothing and leaves any old file in
                            // place.
                            if (downloaditem.Data != null && downloaditem.Data.Length > 0)
                                File.WriteAllBytes(targetPath, downloaditem.Data);
                        }
                        catch (Exception ex)
                        {
                            // The failure is recorded but the loop goes on, so the other files in
                            // the list are still attempted.
                            LibEdi.EdiLogger.LogException(METHOD, ex.GetBaseException());
                            ok = false;
                            continue;
                        }
                    }
                }
            }
            return ok;
        }
        /// <summary>
        /// Removes top-level files in certDir whose name, ignoring case, matches no FileName in the
        /// list; subfolders such as the default GOV folder are not touched.
        /// </summary>
        private static void DeleteOldCerts(List<CertFromApiItem> listFromApi, string certDir)
        {
            var METHOD = "MeRootCrtServer.DeleteOldCerts";
            if (!Directory.Exists(certDir))
                return;

            try
            {
                // Directory.GetFiles without a search option lists only the files directly in
                // certDir.
                var files = Directory.GetFiles(certDir);
                foreach (var file in files)
                {
                    try
                    {
                        var fileName = Path.GetFileName(file);
                        // The match counts entries of any Type, so a file named by a GOV entry is
                        // kept too.
                        if (!listFromApi.Any(i => !String.IsNullOrEmpty(i.FileName) && i.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                            File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        EdiLogger.LogException(METHOD, ex.GetBaseException());
                    }
                }
            }
            catch (Exception ex)
            {
                EdiLogger.LogException(METHOD, ex.GetBaseException());
            }
        }

        /// <summary>
        /// Replaces the single tax-service certificate file, recording GovVer only when a valid
        /// certificate was saved or none was needed.
        /// </summary>
        private static async Task SyncGovCertsAsync(CertVersion certVersion, List<CertFromApiItem> certListFromApi)
        {
            var METHOD = "MeRootCrtServer.SyncGovCertsAsync";
            LibEdi.EdiLogger.LogTrace(METHOD, $"Отримано версію каталогу сертифікатів ДПС - {certVersion.GovVer}");
            if (_currentGovCertVersion != null && certVersion.GovVer == _currentGovCertVersion)
            {
                LibEdi.EdiLogger.LogTrace(METHOD, "Сертифікат ДПС не потребує оновлення.");
                return;
            }
            // A null result means the certificate on disk already matches a listed GOV hash.
            var certListToDownload = LoadGovCertList(certListFromApi);
            if (certListToDownload == null || certListToDownload.Count == 0)
            {
                LibEdi.EdiLogger.LogTrace(METHOD, "Сертифікат ДПС не потребує оновлення.");
                _currentGovCertVersion = certVersion.GovVer;
                return;
            }

            var downloadRes = await DownloadGovCertAsync(certListToDownload);
            if (downloadRes)
                _currentGovCertVersion = certVersion.GovVer;
        }
        /// <summary>
        /// Collects GOV entries with a name and hash, or returns null when the current file is
        /// still listed.
        /// </summary>
        private static List<CertFromApiItem> LoadGovCertList(List<CertFromApiItem> listFromApi)
        {
            var ret = new List<CertFromApiItem>();
            foreach (var item in listFromApi)
            {
                if (item.Type.Equals("GOV", StringComparison.OrdinalIgnoreCase)
                    && !String.IsNullOrEmpty(item.FileName)
                    && !String.IsNullOrEmpty(item.Hash))
                {
                    ret.Add(item);
                }
            }
            // With no stored hash, every GOV entry is returned, so the first sync always downloads
            // even if a file exists.
            if (!String.IsNullOrEmpty(_govCrtDpsHash))
            {
                if (ret.Any(i => i.Hash == _govCrtDpsHash) && File.Exists(_govCrtDpsFullName))
                    ret = null;
            }
            // An empty list, when the server lists no GOV entry, makes the caller record the
            // version without downloading.
            return ret;
        }
        /// <summary>
        /// Tries the entries in order and stops at the first certificate that passes the checks; it
        /// returns false when none passes.
        /// </summary>
        private static async Task<bool> DownloadGovCertAsync(List<CertFromApiItem> certListToDownload)
        {
            var METHOD = "MeRootCrtServer.DownloadGovCertAsync";
            var httpHandler = new HttpClientHandler() { Proxy = SetProxy(_getCrtApiUrl) };
            using (var client = new HttpClient(httpHandler, true))
            {
                client.Timeout = TimeSpan.FromMilliseconds(_httpTimeout);
                client.DefaultRequestHeaders.Add("User-Agent", GetUserAgent());
                // Entries that fail any check are skipped without error, so the next listed entry
                // is tried.
                foreach (var item in certListToDownload)
                {
                    var url = _getCrtApiUrl + _getCrtUrlHashsumFirstPart + item.Type.ToLower() + "?Hash=" + item.Hash;
                    var request = new HttpRequestMessage(HttpMethod.Get, url);
                    using (var resp = await client.SendAsync(request, _cts.Token))
                    {
                        try
                        {
                            resp.EnsureSuccessStatusCode();
                            var json = await resp.Content.ReadAsStringAsync();
                            // Entries from LoadGovCertList are all GOV, so this branch always
                            // applies on the path shown.
                            if (item.Type.Equals("GOV", StringComparison.OrdinalIgnoreCase))
                            {
                                var downloaditem = JsonConvert.DeserializeObject<DownloadedGovCert>(json, new JsonSerializerSettings()
                                {
                                    DateFormatString = "dd.MM.yyyy"
                                });

                                // The certificate must belong to the expected organisation code,
                                // be flagged as governmental, be valid today at both ends of its
                                // range and carry bytes.
                                if (downloaditem != null
                                    && downloaditem.EDRPOU == "43005393" //ДПС
                                    && downloaditem.ISGOV == "1"
                                    && downloaditem.DTFROM <= DateTime.Today && downloaditem.DTEND >= DateTime.Today
                                    && downloaditem.Data != null
                                    && downloaditem.Data.Length > 0)
                                {
                                    // The file at the fixed path is overwritten, and the hash from
                                    // the list is stored so the next LoadGovCertList can skip it.
                                    File.WriteAllBytes(_govCrtDpsFullName, downloaditem.Data);
                                    _govCrtDpsHash = item.Hash;
                                    return true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LibEdi.EdiLogger.LogException(METHOD, ex.GetBaseException());
                            continue;
                        }
                    }
                }
            }
            // Reaching here leaves _currentGovCertVersion unchanged, so the next cycle tries
            // again.
            return false;
        }

        //COMMON
        private static bool IsPathInsideDir(string dir, string path)
        {
            // The trailing separator stops "C:\crt2\a.cer" from counting as inside "C:\crt"; an
            // empty dir means the current directory.
            var baseDir = Path.GetFullPath(String.IsNullOrEmpty(dir) ? "." : dir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." first, so "C:\crt\..\x.cer" becomes "C:\x.cer" and is
            // rejected; the prefix test ignores case.
            return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// The same fixed value is sent as User-Agent on every request to the API.
        /// </summary>
        private static string GetUserAgent()
        {
            return "miveno1102201";
        }
        /// <summary>
        /// Returns a proxy for every url; the HttpClientHandler above always receives a WebProxy,
        /// never null.
        /// </summary>
        private static WebProxy SetProxy(string url)
        {
            WebProxy proxy = null;
            string host;
            ushort port;
            // When the configuration gives a host and port for this url, the configured user is
            // used, or the process's default network credentials if none is set; otherwise an
            // empty WebProxy with no address is returned.
            if (LibEdi.Cfg.WebProxy.ProxyForUrl(url, out host, out port))
            {
                proxy = new WebProxy(host, port);
                if (!String.IsNullOrEmpty(LibEdi.Cfg.WebProxy.User))
                    proxy.Credentials = new NetworkCredential(LibEdi.Cfg.WebProxy.User, LibEdi.Cfg.WebProxy.Password);
                else
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
                proxy = new WebProxy();

            return proxy;
        }
    }
}
