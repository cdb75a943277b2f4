/*
 * Wraps a remote signing and encryption service behind three static calls, Sign, Encrypt and
 * Decrypt, each returning an int result code. Each call gets a bearer token, which is cached in
 * static fields for half its lifetime. It then opens a server operation under a fresh client id
 * and uploads the data or hashes. Next it sends the key owner's request, encrypted for the
 * server's certificate, and then collects the result. The server certificate and a self-signed
 * certificate and key, used to encrypt that request, are static and shared by all three calls. Ctx
 * must be assigned first, and LibEdi.Cfg supplies the endpoints and the proxy.
 */
using MELVILIA.Config;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Edi.Models;
using LibEdi;
using Newtonsoft.Json;

namespace Edi.Models
{
    public class TORVITO
    {
        /// <summary>
        /// Used when LibEdi.Cfg.Torvito is null. Every endpoint path is appended to this base as
        /// is, so it must end with a slash.
        /// </summary>
        private static string DEFAULT_TORVITO_API = "https://apiext.torvito.ua/";
        private static string DEFAULT_AUTH_TORVITO_API = "https://auth-service.example/Api/Service/GetTorvitoJWT";

        /// <summary>
        /// Passed both to CreateSelfSignedCertificate and to EncryptDataSSCForRecipients. The pair
        /// created with it is the one later used to encrypt, so both calls must see the same value.
        /// </summary>
        private static readonly string _EncryptPass = null;
        /// <summary>
        /// Token shared by all three calls. It is read only while _authRespPUMBlt lies in the
        /// future.
        /// </summary>
        private static AuthRespTORVITO _authRespTORVITO = null;
        /// <summary>
        /// Deadline for reusing _authRespTORVITO. It starts at MinValue, so the first call in a
        /// process always fetches a token.
        /// </summary>
        private static DateTime _authRespPUMBlt = DateTime.MinValue;
        /// <summary>
        /// Certificate taken from index 1 of the get-certificates answer. It is the only recipient
        /// of each encrypted key request.
        /// </summary>
        private static byte[] _ServerCert = null;
        /// <summary>
        /// End of validity of _ServerCert. Once fewer than seven days remain, the next call fetches
        /// the certificate list again.
        /// </summary>
        private static DateTime _ServerCertDateEnd = DateTime.MinValue;
        /// <summary>
        /// This field and _EncryptKey form the self-signed pair used as sender when the key request
        /// is encrypted. The pair is created once, on the first certificate refresh, and kept for
        /// the life of the process.
        /// </summary>
        private static byte[] _EncryptCert = null;
        private static byte[] _EncryptKey = null;

        /// <summary>
        /// Read for the token request body, the client id and the originator description. If it is
        /// unassigned, the NullReferenceException is caught by the general handler and the call
        /// returns TORVITO_ERROR.
        /// </summary>
        public static MeCallCtx Ctx { get; set; } = null;
        /// <summary>
        /// Adds a seed query holding DateTime.Now.Ticks, so the token URL differs on each read. The
        /// configured value replaces the default only when a Torvito section exists.
        /// </summary>
        public static string AUTH_TORVITO_APIUrl 
        {
            get {

                return $"{((LibEdi.Cfg.Torvito == null) ? DEFAULT_AUTH_TORVITO_API : LibEdi.Cfg.Torvito.AUTH_TORVITO_API)}?seed={DateTime.Now.Ticks}";
            }
        }
        /// <summary>
        /// Base for every service path except the token request.
        /// </summary>
        public static string TORVITO_APIUrl
        {
            get
            {

                return (LibEdi.Cfg.Torvito == null) ? DEFAULT_TORVITO_API : LibEdi.Cfg.Torvito.TORVITO_API;
            }
        }

        /// <summary>
        /// Token answer. Only AccessToken and ExpiresIn are read; ExpiresIn, in seconds, sets the
        /// cache deadline.
        /// </summary>
        public class AuthRespTORVITO
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }
            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }
            [JsonProperty("refresh_expires_in")]
            public int RefreshExpiresIn { get; set; }
            [JsonProperty("refresh_token")]
            public string RefreshToken { get; set; }
            [JsonProperty("token_type")]
            public string TokenType { get; set; }
            [JsonProperty("not-before-policy")]
            public int NotBeforePolicy { get; set; }
            [JsonProperty("session_state")]
            public string SessionState { get; set; }
            [JsonProperty("scope")]
            public string Scope { get; set; }
        }
        /// <summary>
        /// Body that opens a signing operation. The returned operation id then ties together every
        /// later request of that operation.
        /// </summary>
        public class OperationIdReqTORVITO
        {
            [JsonProperty("client_id")]
            public string ClientId { get; set; }
        }
        public class OperationIdRespTORVITO
        {
            [JsonProperty("operation_id")]
            public string OperationId { get; set; }
        }
        /// <summary>
        /// Signing request. Sign fills in the hashes as given, together with a fixed algorithm,
        /// format and signature type.
        /// </summary>
        public class InitSignReqTORVITO
        {
            [JsonProperty("client_id")]
            public string ClientId { get; set; }
            [JsonProperty("operation_id")]
            public string OperationId { get; set; }
            [JsonProperty("time")]
            public string Time { get; set; }
            [JsonProperty("originator_description")]
            public string OriginatorDescription { get; set; }
            [JsonProperty("hashes")]
            public IList<string> Hashes { get; set; }
            [JsonProperty("signature_algorithm_name")]
            public string SignatureAlgorithmName { get; set; }
            [JsonProperty("signature_format")]
            public string SignatureFormat { get; set; }
            [JsonProperty("signature_type")]
            public string SignatureType { get; set; }
        }
        /// <summary>
        /// Sent to poll the signing status. Sign's finally block also sends it to delete the
        /// operation.
        /// </summary>
        public class StatusReqTORVITO
        {
            [JsonProperty("client_id")]
            public string ClientId { get; set; }
            [JsonProperty("operation_id")]
            public string OperationId { get; set; }
        }
        public class Signatures
        {
            [JsonProperty("signature")]
            public string Signature { get; set; }
            [JsonProperty("hash")]
            public string Hash { get; set; }
        }
        /// <summary>
        /// In Sign, status 1 means poll again. Only status 2 with a non-null Signatures list counts
        /// as success; each entry pairs a hash with its signature.
        /// </summary>
        public class StatusRespTORVITO
        {
            [JsonProperty("status")]
            public int Status { get; set; }
            [JsonProperty("signature")]
            public string Signature { get; set; }
            [JsonProperty("signatures")]
            public IList<Signatures> Signatures { get; set; }
        }
        public class KeyInfoRespTORVITO
        {
            [JsonProperty("key_id")]
            public string KeyId { get; set; }
            [JsonProperty("create_date")]
            public DateTime CreateDate { get; set; }
            [JsonProperty("start_date")]
            public string StartDate { get; set; }
            [JsonProperty("expire_date")]
            public DateTime ExpireDate { get; set; }
            [JsonProperty("key_login")]
            public string KeyLogin { get; set; }
            [JsonProperty("device_id")]
            public string DeviceId { get; set; }
            [JsonProperty("key_status")]
            public string KeyStatus { get; set; }
            [JsonProperty("ekb_client_id")]
            public object EkbClientId { get; set; }
        }
        /// <summary>
        /// Key owner's request. It is serialized to JSON and encrypted for the server certificate
        /// before it is sent, and it reaches the log only through KeyInfoForLog.
        /// </summary>
        public class KeyInfoReqTORVITO
        {
            [JsonProperty("client_id")]
            public string ClientId { get; set; }
            [JsonProperty("operation_id")]
            public string OperationId { get; set; }
            [JsonProperty("client_type")]
            public string ClientType { get; set; }
            [JsonProperty("key_id")]
            public string KeyId { get; set; }
            [JsonProperty("private_key_password")]
            public string PrivateKeyPassword { get; set; }
        }

        /// <summary>
        /// Nested error part of a failed answer. A Code of "GVR001" maps to
        /// TORVITO_EDS_FILE_NO_LOCATED_IN_STORAGE.
        /// </summary>
        public class ErrorTORVITO
        {
            [JsonProperty("code")]
            public string Code { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
        }
        /// <summary>
        /// Error body read from a WebException response. Besides Error.Code, only Detail is
        /// checked, for "Entity was not found".
        /// </summary>
        public class RespTORVITO
        {
            [JsonProperty("title")]
            public string Title { get; set; }
            [JsonProperty("status")]
            public string Status { get; set; }
            [JsonProperty("detail")]
            public string Detail { get; set; }
            [JsonProperty("path")]
            public string Path { get; set; }
            [JsonProperty("error")]
            public ErrorTORVITO Error { get; set; }
        }
        /// <summary>
        /// Json.NET reads each certificate from a base64 string. The calls use only the entry at
        /// index 1, so a list shorter than two throws.
        /// </summary>
        public class CertificatesTORVITO
        {
            [JsonProperty("certificates")]
            public IList<byte[]> Certificates { get; set; }
        }
        /// <summary>
        /// Carrier for the encrypted key request. Json.NET writes the byte array as a base64
        /// string.
        /// </summary>
        public class DataTORVITO
        {
            [JsonProperty("data")]
            public byte[] Data { get; set; }
        }
        /// <summary>
        /// Signs each hash with the cloud key named by subjectKeyIdentifier. The steps are: get a
        /// token, open an operation, submit the hashes, send the encrypted key request, then poll.
        /// Returns 0 and fills p7s with hash to signature, or a library or TORVITO error code. p7s is
        /// always non-null and stays empty on failure.
        /// </summary>
        public static int Sign(string subjectKeyIdentifier, List<string> hashes, string edrpou, string drfo, string password, out Dictionary<string, string> p7s)
        {
            p7s = new Dictionary<string, string>();
            int res;
            // One client serves the whole call, including the delete in finally. Its proxy is
            // chosen once, from the token URL, and kept for every later request.
            using (PWebClient webClient = new PWebClient())
            {
                AuthRespTORVITO authRespTORVITO = null;
                // Stays null until an operation id exists. The finally block deletes the operation
                // only when this is set.
                StatusReqTORVITO statusReqTORVITO = null;
                try
                {
                    string url = AUTH_TORVITO_APIUrl;
                    SetProxy(webClient, url);
                    // With ExpiresIn 300, a fetched token is reused for 150 seconds. Integer
                    // division makes ExpiresIn 1 a zero-second window, so every call fetches a new
                    // token.
                    if (_authRespPUMBlt > DateTime.Now)
                        authRespTORVITO = _authRespTORVITO;
                    else
                    {
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        // The token request carries only the program type from Ctx and sends no
                        // Authorization header.
                        var body = "{\"prg_type\": \"" + Ctx.TransHdPrgType + "\"} ";
                        authRespTORVITO = JsonConvert.DeserializeObject<AuthRespTORVITO>(webClient.UploadString(url, "POST", body));
                        _authRespTORVITO = authRespTORVITO;
                        // The cache is updated before the token is used, so a later failure in
                        // this call leaves the new token cached.
                        _authRespPUMBlt = DateTime.Now.AddSeconds(authRespTORVITO.ExpiresIn / 2);
                    }
                    // Step 1
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;

                    // Built from Ctx.TransHdPrgType and Ctx.ApiPrgVer, then a space and a
                    // 32-hex-digit GUID. The same id goes into the operation, the signing request,
                    // the key request, polling and deletion.
                    string clientId = Ctx.TransHdPrgType + Ctx.ApiPrgVer + " " + Guid.NewGuid().ToString("N");
                    OperationIdReqTORVITO operationIdReqTORVITO = new OperationIdReqTORVITO { ClientId = clientId };
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/signs/operations";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // An empty answer deserializes to null and the OperationId access throws. That
                    // ends as TORVITO_ERROR, with no operation to delete.
                    string operationId = JsonConvert.DeserializeObject<OperationIdRespTORVITO>(webClient.UploadString(url, "POST", JsonConvert.SerializeObject(operationIdReqTORVITO))).OperationId;

                    // Built as soon as the operation id arrives, so any later failure still
                    // triggers the delete in finally.
                    statusReqTORVITO = new StatusReqTORVITO()
                    {
                        ClientId = clientId,
                        OperationId = operationId
                    };

                    // Step 2
                    InitSignReqTORVITO initSignReqTORVITO = new InitSignReqTORVITO()
                    {
                        ClientId = clientId,
                        OperationId = operationId,
                        Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        OriginatorDescription = Ctx.PrgType == MePrgType.LannoTec ? "LANNOTEC" : "API",
                        Hashes = hashes,
                        SignatureAlgorithmName = "DSTU4145",
                        SignatureFormat = "PKCS7",
                        SignatureType = "CAdES_X_LONG"
                    };
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/signs";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // PUT sends the hashes. The status it returns is the starting point of the
                    // polling loop in step 4.
                    var statusRespTORVITO = JsonConvert.DeserializeObject<StatusRespTORVITO>(webClient.UploadString(url, "PUT", JsonConvert.SerializeObject(initSignReqTORVITO)));

                    // Step 3
                    if (_ServerCert == null || (_ServerCertDateEnd - DateTime.Today).TotalDays < 7)
                    {
                        // Entered when no server certificate is cached or when it ends within
                        // seven days. For example, an end date five days after today gives 5 < 7
                        // and a refetch; the gap is measured from midnight today.
                        url = TORVITO_APIUrl + "hogsmeade/striga/v1/get-certificates";
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/binary";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        var certificatesTORVITO = JsonConvert.DeserializeObject<CertificatesTORVITO>(webClient.DownloadString(url));

                        // Only the second certificate in the list is used. A response with fewer
                        // than two entries throws here, and the call ends as TORVITO_ERROR.
                        res = LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(certificatesTORVITO.Certificates[1], out UAExtCertInfo serverCertInfo);
                        // A parse failure returns the library code at once and leaves the caches
                        // unchanged. The finally block still deletes the operation.
                        if (res != 0)
                            return res;

                        // The self-signed pair is created only once; later refreshes replace just
                        // the server certificate.
                        if (_EncryptCert == null)
                        {
                            res = LibEdi.UniCryptWrapper.CreateSelfSignedCertificate(_EncryptPass, out var encryptKeyBuf, out var encryptCertBuf);
                            if (res != 0)
                                return res;
                            _EncryptCert = encryptCertBuf;
                            _EncryptKey = encryptKeyBuf;
                        }
                        // Assigned only after the pair exists. A failure above therefore leaves
                        // _ServerCert null, and the next call repeats the whole refresh.
                        _ServerCert = certificatesTORVITO.Certificates[1];
                        _ServerCertDateEnd = serverCertInfo.GetDateEnd;
                    }

                    // The caller's password appears only in this request, which is logged masked
                    // and sent encrypted.
                    KeyInfoReqTORVITO keyInfoReqTORVITO = new KeyInfoReqTORVITO()
                    {
                        ClientId = clientId,
                        OperationId = operationId,
                        ClientType = edrpou == "14282829" ? "EMP" : "CB",
                        KeyId = subjectKeyIdentifier,
                        PrivateKeyPassword = password
                    };


                    // Logs the masked copy from KeyInfoForLog, never the request itself.
                    EdiLogger.Write(EdiLogLevel.INFO, "KeyInfoReqTORVITO {0}", KeyInfoForLog(keyInfoReqTORVITO));
                    byte[] rawReqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keyInfoReqTORVITO));
                    var pubKeys = new List<byte[]>
                    {
                        _ServerCert
                    };
                    // Uses the self-signed pair as sender and the cached server certificate as the
                    // single recipient. A non-zero result is returned unchanged, after the delete
                    // in finally.
                    res = LibEdi.UniCryptWrapper.EncryptDataSSCForRecipients(rawReqData, _EncryptCert, _EncryptKey, _EncryptPass, pubKeys, out var encRawReqData);
                    if (res != 0)
                        return res;
                    rawReqData = encRawReqData;
                    DataTORVITO dataTORVITO = new DataTORVITO()
                    {
                        Data = rawReqData
                    };
                    url = TORVITO_APIUrl + "ext-oic/graveir/v2/smart-signatures";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // The answer body is not read here; only an exception from this call counts as
                    // failure.
                    webClient.UploadString(url, "POST", JsonConvert.SerializeObject(dataTORVITO));

                    // Step 4
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/signs/statuses";
                    // Re-posts the status request as long as the server reports 1. Any other
                    // status ends the loop, and only status 2 is accepted below.
                    while (statusRespTORVITO.Status == 1)
                    {
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        statusRespTORVITO = JsonConvert.DeserializeObject<StatusRespTORVITO>(webClient.UploadString(url, "POST", JsonConvert.SerializeObject(statusReqTORVITO)));
                    }

                    // Only status 2 with a signature list counts as success. Any other status
                    // falls through to TORVITO_ERROR.
                    if (statusRespTORVITO.Status == 2 && statusRespTORVITO.Signatures != null)
                    {
                        // For a repeated hash, the first signature is kept and later ones are
                        // dropped.
                        foreach (var s in statusRespTORVITO.Signatures)
                        {
                            if (!p7s.ContainsKey(s.Hash))
                                p7s.Add(s.Hash, s.Signature);
                        }
                        // Returning from inside try still runs the finally block, so the operation
                        // is deleted after success as well.
                        return 0;
                    }
                }
                catch (WebException ex)
                {
                    // Stays empty when no response body can be read. Logging then falls back to
                    // the status number and the message.
                    string errResp = string.Empty;
                    try
                    {
                        // ex.Response is null when no HTTP answer arrived. The resulting
                        // NullReferenceException, like a body that is not JSON, is swallowed by
                        // the empty catch below.
                        using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            errResp = sr.ReadToEnd();
                            var r = JsonConvert.DeserializeObject<RespTORVITO>(errResp);
                            // Two server answers become distinct codes: GVR001 means the key file
                            // is not in storage, and "Entity was not found" means the key does not
                            // exist. Every other failure is logged and returns TORVITO_ERROR.
                            if (r?.Error?.Code == "GVR001")
                                return (int)UAError.TORVITOError.TORVITO_EDS_FILE_NO_LOCATED_IN_STORAGE;
                            else
                            if (r?.Detail == "Entity was not found")
                                return (int)UAError.TORVITOError.TORVITO_KEY_NOT_FOUND;
                        }
                    }
                    catch { }
                    // For example, a WebExceptionStatus of ConnectFailure is logged as 2 followed
                    // by the exception message.
                    if (string.IsNullOrEmpty(errResp))
                        errResp = $"{(int)ex.Status} {ex.Message}";
                    // Bodies that match neither mapped code are logged in full.
                    EdiLogger.LogError("SignTORVITO", errResp);
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged and end as TORVITO_ERROR below, for example a
                    // certificate list shorter than two or a null hash in the signatures.
                    EdiLogger.LogException("SignTORVITO", ex);
                }
                finally
                {
                    // Cleanup errors are swallowed, so they never replace the result already
                    // chosen.
                    try
                    {
                        // authRespTORVITO is non-null whenever statusReqTORVITO is set, because
                        // the token is obtained before the operation opens.
                        if (statusReqTORVITO != null)
                        {
                            string url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/signs/operations";
                            webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                            webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                            webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                            webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                            // Step 5
                            webClient.UploadString(url, "DELETE", JsonConvert.SerializeObject(statusReqTORVITO));
                        }
                    }
                    catch { }
                }
            }

            // Reached after any caught exception, and when polling ends on a status other than 2
            // or with no signature list.
            return (int)UAError.TORVITOError.TORVITO_ERROR;
        }

        /// <summary>
        /// Encrypts inBuf for each certificate in RcpCerts through the service, acting with the
        /// cloud key named by senderCertBuf. Returns OK with outBuf set, or a library or TORVITO
        /// code; outBuf stays null on failures before step 5. When cadesCrypt is false, the result
        /// is wrapped together with the sender certificate.
        /// </summary>
        public static int Encrypt(long userId, byte[] inBuf, out byte[] outBuf, List<byte[]> RcpCerts, byte[] senderCertBuf, string senderPwd, bool cadesCrypt)
        {
            int res;
            outBuf = null;

            using (PWebClient webClient = new PWebClient())
            {
                AuthRespTORVITO authRespTORVITO = null;
                try
                {
                    string url = AUTH_TORVITO_APIUrl;

                    SetProxy(webClient, url);

                    // Same token cache and half-lifetime rule as Sign.
                    if (_authRespPUMBlt > DateTime.Now)
                        authRespTORVITO = _authRespTORVITO;
                    else
                    {
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        var body = "{\"prg_type\": \"" + Ctx.TransHdPrgType + "\"} ";
                        authRespTORVITO = JsonConvert.DeserializeObject<AuthRespTORVITO>(webClient.UploadString(url, "POST", body));
                        _authRespTORVITO = authRespTORVITO;
                        _authRespPUMBlt = DateTime.Now.AddSeconds(authRespTORVITO.ExpiresIn / 2);
                    }

                    // Step 1
                    string clientId = Ctx.TransHdPrgType + Ctx.ApiPrgVer + " " + Guid.NewGuid().ToString("N");
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/encryptions";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // Opening an encryption operation sends an empty body. The returned id becomes
                    // part of every later path.
                    string operationId = JsonConvert.DeserializeObject<OperationIdRespTORVITO>(webClient.UploadString(url, "POST", string.Empty)).OperationId;
                    // Step 2
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/encryptions/" + operationId + "/documents";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // The document goes up as raw bytes.
                    webClient.UploadData(url, "POST", inBuf);

                    // Each recipient certificate is uploaded in its own request. An empty list
                    // uploads none, and a null list throws and ends as TORVITO_ERROR.
                    foreach (var RcpCert in RcpCerts)
                    {
                        // Step 3
                        url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/encryptions/" + operationId + "/certificates";
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        webClient.UploadData(url, "POST", RcpCert);
                    }

                    // Same shared refresh as in Sign: the server certificate is refetched when
                    // missing or within seven days of its end, and the pair is created once.
                    if (_ServerCert == null || (_ServerCertDateEnd - DateTime.Today).TotalDays < 7)
                    {
                        url = TORVITO_APIUrl + "hogsmeade/striga/v1/get-certificates";
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/binary";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        var certificatesTORVITO = JsonConvert.DeserializeObject<CertificatesTORVITO>(webClient.DownloadString(url));

                        res = LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(certificatesTORVITO.Certificates[1], out UAExtCertInfo serverCertInfo);
                        if (res != 0)
                            return res;
                        if (_EncryptCert == null)
                        {
                            res = LibEdi.UniCryptWrapper.CreateSelfSignedCertificate(_EncryptPass, out var encryptKeyBuf, out var encryptCertBuf);
                            if (res != 0)
                                return res;
                            _EncryptCert = encryptCertBuf;
                            _EncryptKey = encryptKeyBuf;
                        }
                        _ServerCert = certificatesTORVITO.Certificates[1];
                        _ServerCertDateEnd = serverCertInfo.GetDateEnd;
                    }

                    // Step 4
                    res = LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(senderCertBuf, out UAExtCertInfo senderCertInfo);
                    // The key id and EDRPOU come from the sender certificate rather than from
                    // parameters. A parse failure returns the library code.
                    if (res != 0)
                        return res;
                    // ClientType follows the same single-value rule as in Sign, here applied to
                    // the certificate's EDRPOU.
                    KeyInfoReqTORVITO keyInfoReqTORVITO = new KeyInfoReqTORVITO()
                    {
                        ClientId = clientId,
                        OperationId = operationId,
                        ClientType = senderCertInfo.EDRPOU == "14282829" ? "EMP" : "CB",
                        KeyId = senderCertInfo.subjectKeyIdentifier,
                        PrivateKeyPassword = senderPwd
                    };
                    EdiLogger.Write(EdiLogLevel.INFO, "KeyInfoReqTORVITO {0}", KeyInfoForLog(keyInfoReqTORVITO));
                    byte[] rawReqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keyInfoReqTORVITO));
                    var pubKeys = new List<byte[]>
                    {
                        _ServerCert
                    };
                    // Encrypts the key request exactly as Sign does: self-signed pair as sender,
                    // cached server certificate as the only recipient.
                    res = LibEdi.UniCryptWrapper.EncryptDataSSCForRecipients(rawReqData, _EncryptCert, _EncryptKey, _EncryptPass, pubKeys, out var encRawReqData);
                    if (res != 0)
                        return res;
                    rawReqData = encRawReqData;
                    DataTORVITO dataTORVITO = new DataTORVITO()
                    {
                        Data = rawReqData
                    };

                    url = TORVITO_APIUrl + "ext-oic/graveir/v2/encryptions";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;

                    // There is no status polling here; the result is fetched by the retrying
                    // download in step 5.
                    webClient.UploadString(url, "POST", JsonConvert.SerializeObject(dataTORVITO));

                    // Step 5
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/encryptions/" + operationId + "/documents/0";
                    // Up to 10 guarded tries, with a 300 ms pause after each failed one. Ten
                    // failures wait about 3 seconds in total.
                    int nTry = 0;
                    while (nTry < 10)
                    {
                        nTry++;
                        try
                        {
                            webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                            webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                            webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                            webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                            outBuf = webClient.DownloadData(url);
                            break;
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(300);
                        }
                    }
                    // When the counter has reached 10, one more download runs outside the guard.
                    // Its failure goes to the handlers below.
                    if (nTry == 10)
                    {
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        outBuf = webClient.DownloadData(url);
                    }

                    // Without CAdES, the output becomes two blocks, each laid out as tag, one zero
                    // byte, a 4-byte length in machine byte order, then the payload. A 100-byte
                    // result gives a 114-byte UA1_CRYPT block, with the length at offset 10 and
                    // the data at offset 14.
                    if (!cadesCrypt)
                    {
                        byte[] ekpCryptEx = outBuf;
                        var tmp = Encoding.ASCII.GetBytes("UA1_CRYPT");
                        var lenBuf = BitConverter.GetBytes((uint)ekpCryptEx.Length);
                        var abEx1_CRYPT = new byte[tmp.Length + 1 + lenBuf.Length + ekpCryptEx.Length];
                        tmp.CopyTo(abEx1_CRYPT, 0);
                        // Writing at tmp.Length + 1 leaves one byte after the 9-byte tag, which
                        // stays zero because new arrays are zero-filled.
                        lenBuf.CopyTo(abEx1_CRYPT, tmp.Length + 1);
                        ekpCryptEx.CopyTo(abEx1_CRYPT, tmp.Length + 1 + lenBuf.Length);

                        // The second block carries the sender certificate in the same layout,
                        // tagged CERTCRYPT.
                        ekpCryptEx = senderCertBuf;
                        tmp = Encoding.ASCII.GetBytes("CERTCRYPT");
                        lenBuf = BitConverter.GetBytes((uint)ekpCryptEx.Length);
                        var abExCERTCRYPT = new byte[tmp.Length + 1 + lenBuf.Length + ekpCryptEx.Length];
                        tmp.CopyTo(abExCERTCRYPT, 0);
                        lenBuf.CopyTo(abExCERTCRYPT, tmp.Length + 1);
                        ekpCryptEx.CopyTo(abExCERTCRYPT, tmp.Length + 1 + lenBuf.Length);

                        // The CERTCRYPT block comes first, then UA1_CRYPT. For example, a 900-byte
                        // certificate and a 100-byte result give 914 + 114 = 1028 bytes.
                        outBuf = new byte[abExCERTCRYPT.Length + abEx1_CRYPT.Length];
                        abExCERTCRYPT.CopyTo(outBuf, 0);
                        abEx1_CRYPT.CopyTo(outBuf, abExCERTCRYPT.Length);
                    }

                    return (int)UAError.Result.OK;
                }
                catch (WebException ex)
                {
                    // Same error handling as Sign: GVR001 and "Entity was not found" become their
                    // own codes, and all other failures are logged and end as TORVITO_ERROR.
                    string errResp = string.Empty;
                    try
                    {
                        using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            errResp = sr.ReadToEnd();
                            var r = JsonConvert.DeserializeObject<RespTORVITO>(errResp);
                            if (r?.Error?.Code == "GVR001")
                                return (int)UAError.TORVITOError.TORVITO_EDS_FILE_NO_LOCATED_IN_STORAGE;
                            else
                            if (r?.Detail == "Entity was not found")
                                return (int)UAError.TORVITOError.TORVITO_KEY_NOT_FOUND;
                        }
                    }
                    catch { }
                    if (string.IsNullOrEmpty(errResp))
                        errResp = $"{(int)ex.Status} {ex.Message}";
                    EdiLogger.LogError("EncryptTORVITO", errResp);
                }
                catch (Exception ex)
                {
                    EdiLogger.LogException("EncryptTORVITO", ex);
                }
            }

            return (int)UAError.TORVITOError.TORVITO_ERROR;
        }

        /// <summary>
        /// Decrypts inBuf with the cloud key named by certBuf. A tagged block is unwrapped first
        /// when the buffer is neither pure data nor CAdES crypt. Returns OK with outBuf as
        /// downloaded, or an error code.
        /// </summary>
        public static int Decrypt(long userId, byte[] inBuf, out byte[] outBuf, byte[] certBuf, string pwd, byte[] senderCertBuf)
        {
            int iRes;
            outBuf = null;

            if (LibEdi.UniCryptWrapper.Buffer_GetType(inBuf) != LibEdi.VALRERELBuffType.BUF_PURE_DATA && LibEdi.UniCryptWrapper.Buffer_GetType(inBuf) != LibEdi.VALRERELBuffType.BUF_CADES_CRYPT)
            {
                byte[] b = inBuf;
                // A block needs at least 14 bytes: 10 for the tag and its zero byte, then 4 length
                // bytes. Shorter input returns 10 before any network call.
                if (14 > b.Length)
                    return 10;
                // The length is read at offset 10. For example, a 114-byte buffer holding 100
                // there yields the 100 bytes from offset 14, while 101 would need 115 bytes and
                // returns 10. Only this first block is taken; any bytes after it are ignored.
                iRes = BitConverter.ToInt32(b, 10);
                if (iRes < 0 || iRes + 14 > b.Length)
                    return 10;
                inBuf = new byte[iRes];
                Buffer.BlockCopy(b, 14, inBuf, 0, iRes);
            }

            using (PWebClient webClient = new PWebClient())
            {
                AuthRespTORVITO authRespTORVITO = null;
                try
                {
                    string url = AUTH_TORVITO_APIUrl;

                    // The proxy is chosen from the token URL, as in the other calls.
                    SetProxy(webClient, url);

                    if (_authRespPUMBlt > DateTime.Now)
                        authRespTORVITO = _authRespTORVITO;
                    else
                    {
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        var body = "{\"prg_type\": \"" + Ctx.TransHdPrgType + "\"} ";
                        authRespTORVITO = JsonConvert.DeserializeObject<AuthRespTORVITO>(webClient.UploadString(url, "POST", body));
                        _authRespTORVITO = authRespTORVITO;
                        _authRespPUMBlt = DateTime.Now.AddSeconds(authRespTORVITO.ExpiresIn / 2);
                    }

                    // Step 1
                    string clientId = Ctx.TransHdPrgType + Ctx.ApiPrgVer + " " + Guid.NewGuid().ToString("N");
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/decryptions";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // Opens a decryption operation with an empty body. The id is then built into
                    // the document, certificate and result paths.
                    string operationId = JsonConvert.DeserializeObject<OperationIdRespTORVITO>(webClient.UploadString(url, "POST", string.Empty)).OperationId;
                    // Step 2
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/decryptions/" + operationId + "/documents";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    webClient.UploadData(url, "POST", inBuf);

                    // Step 3
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/decryptions/" + operationId + "/certificates";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    // Exactly one certificate is uploaded: senderCertBuf when it is given,
                    // otherwise certBuf.
                    if (senderCertBuf != null)
                        webClient.UploadData(url, "POST", senderCertBuf);
                    else
                        webClient.UploadData(url, "POST", certBuf);

                    // Same shared server-certificate refresh as in Sign and Encrypt.
                    if (_ServerCert == null || (_ServerCertDateEnd - DateTime.Today).TotalDays < 7)
                    {
                        url = TORVITO_APIUrl + "hogsmeade/striga/v1/get-certificates";
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/binary";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        var certificatesTORVITO = JsonConvert.DeserializeObject<CertificatesTORVITO>(webClient.DownloadString(url));

                        iRes = LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(certificatesTORVITO.Certificates[1], out UAExtCertInfo serverCertInfo);
                        if (iRes != 0)
                            return iRes;

                        if (_EncryptCert == null)
                        {
                            iRes = LibEdi.UniCryptWrapper.CreateSelfSignedCertificate(_EncryptPass, out var encryptKeyBuf, out var encryptCertBuf);
                            if (iRes != 0)
                                return iRes;
                            _EncryptCert = encryptCertBuf;
                            _EncryptKey = encryptKeyBuf;
                        }
                        _ServerCert = certificatesTORVITO.Certificates[1];
                        _ServerCertDateEnd = serverCertInfo.GetDateEnd;
                    }

                    // Step 4
                    iRes = LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(certBuf, out UAExtCertInfo cert);
                    // The key id and EDRPOU always come from certBuf, even when senderCertBuf was
                    // the certificate uploaded in step 3.
                    if (iRes != 0)
                        return iRes;
                    KeyInfoReqTORVITO keyInfoReqTORVITO = new KeyInfoReqTORVITO()
                    {
                        ClientId = clientId,
                        OperationId = operationId,
                        ClientType = cert.EDRPOU == "14282829" ? "EMP" : "CB",
                        KeyId = cert.subjectKeyIdentifier,
                        PrivateKeyPassword = pwd
                    };
                    EdiLogger.Write(EdiLogLevel.INFO, "KeyInfoReqTORVITO {0}", KeyInfoForLog(keyInfoReqTORVITO));
                    byte[] rawReqData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keyInfoReqTORVITO));
                    var pubKeys = new List<byte[]>
                    {
                        _ServerCert
                    };
                    // The key request is encrypted the same way as in Sign, with the server
                    // certificate as the only recipient.
                    iRes = LibEdi.UniCryptWrapper.EncryptDataSSCForRecipients(rawReqData, _EncryptCert, _EncryptKey, _EncryptPass, pubKeys, out var encRawReqData);
                    if (iRes != 0)
                        return iRes;
                    rawReqData = encRawReqData;
                    DataTORVITO dataTORVITO = new DataTORVITO()
                    {
                        Data = rawReqData
                    };
                    url = TORVITO_APIUrl + "ext-oic/graveir/v2/decryptions";
                    webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                    webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                    webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                    webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                    webClient.UploadString(url, "POST", JsonConvert.SerializeObject(dataTORVITO));

                    // Step 5
                    url = TORVITO_APIUrl + "hogsmeade/striga/v1/clouds/decryptions/" + operationId + "/documents/0";
                    // Same retry as Encrypt: 10 guarded tries with 300 ms pauses, then one
                    // unguarded try when the counter reached 10.
                    int nTry = 0;
                    while (nTry < 10)
                    {
                        nTry++;
                        try
                        {
                            webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                            webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                            webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                            webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                            outBuf = webClient.DownloadData(url);
                            break;
                        }
                        catch
                        {
                            System.Threading.Thread.Sleep(300);
                        }
                    }
                    if (nTry == 10)
                    {
                        webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                        webClient.Headers["X-SYSTEMCODE"] = "EXT_OIC";
                        webClient.Headers["X-Flow-Id"] = Guid.NewGuid().ToString("N");
                        webClient.Headers["Authorization"] = "Bearer " + authRespTORVITO.AccessToken;
                        outBuf = webClient.DownloadData(url);
                    }

                    // The downloaded bytes are returned unchanged; no block wrapping is added or
                    // removed here.
                    return (int)UAError.Result.OK;
                }
                catch (WebException ex)
                {
                    string errResp = string.Empty;
                    try
                    {
                        using (StreamReader sr = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            errResp = sr.ReadToEnd();
                            var r = JsonConvert.DeserializeObject<RespTORVITO>(errResp);
                            if (r?.Error?.Code == "GVR001")
                                return (int)UAError.TORVITOError.TORVITO_EDS_FILE_NO_LOCATED_IN_STORAGE;
                            else
                            if (r?.Detail == "Entity was not found")
                                return (int)UAError.TORVITOError.TORVITO_KEY_NOT_FOUND;
                        }
                    }
                    catch { }
                    if (string.IsNullOrEmpty(errResp))
                        errResp = $"{(int)ex.Status} {ex.Message}";
                    EdiLogger.LogError("DecryptTORVITO", errResp);
                }
                catch (Exception ex)
                {
                    EdiLogger.LogException("DecryptTORVITO", ex);
                }
            }

            return (int)UAError.TORVITOError.TORVITO_ERROR;
        }

        /// <summary>
        /// Serializes a copy of the request with the password replaced by "***". The client id and
        /// operation id are kept, so log lines can be matched to operations.
        /// </summary>
        private static string KeyInfoForLog(KeyInfoReqTORVITO keyInfoReqTORVITO)
        {
            return JsonConvert.SerializeObject(new KeyInfoReqTORVITO()
            {
                ClientId = keyInfoReqTORVITO.ClientId,
                OperationId = keyInfoReqTORVITO.OperationId,
                ClientType = keyInfoReqTORVITO.ClientType,
                KeyId = keyInfoReqTORVITO.KeyId,
                PrivateKeyPassword = "***"
            });
        }
        
        /// <summary>
        /// When ProxyForUrl matches the URL, a proxy with the configured host and port is set.
        /// Otherwise a WebProxy without an address is set, so requests go directly.
        /// </summary>
        private static void SetProxy(PWebClient webclient, string url)
        {
            if (LibEdi.Cfg.WebProxy.ProxyForUrl(url, out string proxy_host, out UInt16 proxy_port))
            {
                webclient.Proxy = new System.Net.WebProxy(proxy_host, (int)proxy_port);

                // A configured user gets explicit credentials with the configured password.
                // Otherwise the process's default network credentials are offered to the proxy.
                if (!string.IsNullOrEmpty(LibEdi.Cfg.WebProxy.User))
                    webclient.Proxy.Credentials = new NetworkCredential(LibEdi.Cfg.WebProxy.User, LibEdi.Cfg.WebProxy.Password);
                else
                    webclient.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }
            else
                webclient.Proxy = new System.Net.WebProxy();
        }
    }
}
