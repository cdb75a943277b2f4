// Stand-in for the outside web hosts the service calls (see Program.cs): their answers, computed
// from the files of the stand-in's data folder and from what it was sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;

namespace WebHosts
{
    /// <summary>
    /// The answers of the outside hosts, by the path the service calls, from the data folder:
    /// <list type="bullet">
    /// <item>news.php, update.php: the items of news/*.json and updates/*.json (one item a file, as
    /// the site gives it) dated after the time asked;</item>
    /// <item>get_code_server.php, get_code_client.php: the licence keys of licences/server or
    /// licences/client, file &lt;taxpayer code&gt;.txt, one a line;</item>
    /// <item>add_other_cert.php stores the certificate sent in certs/; cert_list.php,
    /// download.php and cert_sync2.php list and hand out the stored certificates of a taxpayer code
    /// (its organization identifier UA-code, or its serial number for a person);</item>
    /// <item>form.php: the form code of a document type, file forms/&lt;type&gt;.txt;</item>
    /// <item>TMPL/: the files of TMPL/, with hash_sum_tmpl.txt computed from them;</item>
    /// <item>certificates/: the root certificates of ROOT/ and the tax authority's of GOV/ (each
    /// given as the authority's, code 43005393), their list and versions computed from them.</item>
    /// </list>
    /// </summary>
    public class Hosts
    {
        const string DateFormat = "yyyy-MM-dd HH:mm:ss";
        static readonly DerObjectIdentifier OidOrgIdentifier = new DerObjectIdentifier("2.5.4.97");

        readonly string _Dir;

        public Hosts(string dataDir)
        {
            _Dir = dataDir;
        }

        string Dir(string name)
        {
            var d = Path.Combine(_Dir, name);
            Directory.CreateDirectory(d);
            return d;
        }

        public Response Answer(Request req)
        {
            var p = req.Path;
            if (p.EndsWith("/news.php"))
                return Dated(req, "news", "date", "time");
            if (p.EndsWith("/update.php"))
                return Dated(req, "updates", "release_date", "time");
            if (p.EndsWith("/get_code_server.php"))
                return LicenceCodes(req, "server");
            if (p.EndsWith("/get_code_client.php"))
                return LicenceCodes(req, "client");
            if (p.EndsWith("/add_other_cert.php"))
                return StoreCert(req);
            if (p.EndsWith("/cert_list.php"))
                return Response.Text(string.Join("\n", CertsOf(req.Param("edrpo")).Select(Path.GetFileName)));
            if (p.EndsWith("/download.php"))
                return CertFile(req.Param("file"));
            if (p.EndsWith("/cert_sync2.php"))
                return Response.Text(string.Join("<BR>", CertsOf((req.Param("str") ?? "").Split('/')[0]).Select(f => Convert.ToBase64String(File.ReadAllBytes(f)))));
            if (p.EndsWith("/form.php"))
                return Form(req);
            if (p.StartsWith("/TMPL/", StringComparison.OrdinalIgnoreCase))
                return Templates(p.Substring("/TMPL/".Length));
            if (p.StartsWith("/certificates/"))
                return RootCerts(req, p.Substring("/certificates/".Length));
            return Response.NotFound(req.Host + p);
        }

        static Response Json(object o)
        {
            return Response.Text(JsonConvert.SerializeObject(o), "application/json; charset=utf-8");
        }

        static DateTime? ParseDate(string s)
        {
            if (DateTime.TryParseExact(s, new[] { DateFormat, "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
            return null;
        }

        /// <summary>
        /// The items of a folder dated after the time parameter (all when it is empty), oldest
        /// first; an item with a program type answers only that program type.
        /// </summary>
        Response Dated(Request req, string folder, string dateField, string timeParam)
        {
            var from = ParseDate(req.Param(timeParam) ?? "");
            var prgType = req.Param("prgtype");
            var items = new List<JObject>();
            foreach (var f in Directory.GetFiles(Dir(folder), "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                var item = JObject.Parse(File.ReadAllText(f));
                var date = ParseDate((string)item[dateField] ?? "");
                if (from.HasValue && (!date.HasValue || date.Value <= from.Value))
                    continue;
                if (prgType != null && item["prgtype"] != null && (string)item["prgtype"] != prgType)
                    continue;
                items.Add(item);
            }
            return Json(items.OrderBy(i => ParseDate((string)i[dateField] ?? "") ?? DateTime.MinValue));
        }

        Response LicenceCodes(Request req, string kind)
        {
            var edrpou = req.Param("edrpo") ?? "";
            var file = Path.Combine(Dir(Path.Combine("licences", kind)), Path.GetFileName(edrpou) + ".txt");
            var keys = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0) : Enumerable.Empty<string>();
            return Json(keys.Select(k => new { LIC_SNumber = k }));
        }

        /// <summary>Stores the certificate sent under its SHA-1; a body that is no certificate is refused.</summary>
        Response StoreCert(Request req)
        {
            X509Certificate cert;
            try
            {
                cert = new X509CertificateParser().ReadCertificate(req.Body);
            }
            catch
            {
                cert = null;
            }
            if (cert == null)
            {
                var r = Response.Text("not a certificate");
                r.Status = 400;
                return r;
            }
            using (var sha = SHA1.Create())
            {
                var name = BitConverter.ToString(sha.ComputeHash(req.Body)).Replace("-", "").ToLowerInvariant() + ".cer";
                File.WriteAllBytes(Path.Combine(Dir("certs"), name), req.Body);
                return Response.Text(name);
            }
        }

        /// <summary>The stored certificates whose organization identifier or serial number is the code.</summary>
        IEnumerable<string> CertsOf(string code)
        {
            if (string.IsNullOrEmpty(code))
                yield break;
            foreach (var f in Directory.GetFiles(Dir("certs"), "*.cer").OrderBy(f => f, StringComparer.Ordinal))
            {
                var cert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(f));
                var org = cert.SubjectDN.GetValueList(OidOrgIdentifier).Cast<string>().FirstOrDefault() ?? "";
                var serial = cert.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.SerialNumber).Cast<string>().FirstOrDefault() ?? "";
                if (org == "UA-" + code || serial == code)
                    yield return f;
            }
        }

        Response CertFile(string name)
        {
            var f = Path.Combine(Dir("certs"), Path.GetFileName(name ?? ""));
            if (!File.Exists(f))
                return Response.NotFound(name);
            return new Response { ContentType = "application/octet-stream", Body = File.ReadAllBytes(f) };
        }

        Response Form(Request req)
        {
            var f = Path.Combine(Dir("forms"), Path.GetFileName(req.Param("sdoctype") ?? "") + ".txt");
            return Json(new { charcode = File.Exists(f) ? File.ReadAllText(f).Trim() : null });
        }

        static string Sha1Hex(byte[] data)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The root certificates' hash as the service compares it with its own files.</summary>
        static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        Response Templates(string name)
        {
            var dir = Dir("TMPL");
            if (string.Equals(name, "hash_sum_tmpl.txt", StringComparison.OrdinalIgnoreCase))
                return Json(Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal)
                    .Select(f => new { filename = Path.GetFileName(f), hash = Sha1Hex(File.ReadAllBytes(f)) }));
            var file = Path.Combine(dir, Path.GetFileName(name));
            if (!File.Exists(file))
                return Response.NotFound(name);
            return new Response { ContentType = "application/octet-stream", Body = File.ReadAllBytes(file) };
        }

        /// <summary>
        /// getcrtver: the catalogues' versions (a hash of each list: Ver of ROOT/, GovVer of GOV/);
        /// getcrtlist: the list, of type ROOT and GOV; getcrt&lt;type&gt;?Hash=: one certificate with its
        /// data, a GOV one as the tax authority's (its code, ISGOV, the dates of its validity).
        /// </summary>
        Response RootCerts(Request req, string call)
        {
            var list = Listed("ROOT").Concat(Listed("GOV")).ToList();
            if (call == "getcrtver")
                return Json(new { Ver = Version(list, "ROOT"), GovVer = Version(list, "GOV") });
            if (call == "getcrtlist")
                return Json(list);
            var hash = req.Param("Hash");
            var item = list.FirstOrDefault(c => call == "getcrt" + c.Type.ToLowerInvariant() && c.Hash == hash);
            if (item == null)
                return Response.NotFound(call + " " + hash);
            item.Data = File.ReadAllBytes(Path.Combine(Dir(item.Type), item.FileName));
            if (item.Type == "GOV")
            {
                var cert = new X509CertificateParser().ReadCertificate(item.Data);
                item.EDRPOU = "43005393";
                item.ISGOV = "1";
                item.DTFROM = cert.NotBefore.ToString("dd.MM.yyyy");
                item.DTEND = cert.NotAfter.ToString("dd.MM.yyyy");
            }
            return Json(item);
        }

        List<RootCert> Listed(string type)
        {
            return Directory.GetFiles(Dir(type)).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new RootCert { Type = type, FileName = Path.GetFileName(f), Hash = Sha256Hex(File.ReadAllBytes(f)) }).ToList();
        }

        static string Version(IEnumerable<RootCert> list, string type)
        {
            return Sha1Hex(Encoding.UTF8.GetBytes(string.Join(";", list.Where(c => c.Type == type).Select(c => c.FileName + "=" + c.Hash))));
        }

        [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
        class RootCert
        {
            public string Type { get; set; }
            public string FileName { get; set; }
            public string Hash { get; set; }
            public byte[] Data { get; set; }
            public string EDRPOU { get; set; }
            public string ISGOV { get; set; }
            public string DTFROM { get; set; }
            public string DTEND { get; set; }
        }
    }
}
