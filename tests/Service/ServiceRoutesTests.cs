using System;
using System.IO;
using System.Linq;
using System.Xml;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Tests.Service
{
    /// <summary>The /svc jobs through the running service, one request each as a client makes it.</summary>
    public class ServiceRoutesTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// These are the values of the answer's Code field that the tests compare against.
        /// </summary>
        const int OK = 0, Exception = 1, SvcEMeLicense = 77;
        readonly ServiceFixture _Svc;

        public ServiceRoutesTests(ServiceFixture svc)
        {
            _Svc = svc;
        }

        [Fact]
        public void VersionNamesTheServiceAddressAndFolder()
        {
            var r = _Svc.Call("/svc/version");
            Assert.Equal(OK, (int)r["Code"]);
            Assert.Equal(new Uri(_Svc.Url("/")).Port.ToString(), ((string)r["SvcAddr"]).Split(':').Last());
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, (string)r["SvcDir"]);
            // The build gives all its assemblies, these tests too, one version.
            Assert.Equal(GetType().Assembly.GetName().Version.ToString(3), (string)r["Version"]);
            // The client's version is that of the libediclient.dll beside the service.
            var client = System.Reflection.AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libediclient.dll"));
            // ToString(4) compares all four version parts, where the service version check above
            // used three.
            Assert.Equal(client.Version.ToString(4), (string)_Svc.Call("/svc/flydocversion")["Version"]);
        }

        [Fact]
        public void SetConfigIsWrittenToTheUserSettingsAndReadBack()
        {
            // The config is read from the service, edited and sent back whole, so the fields that
            // are not changed are round-tripped too.
            var cfg = (JObject)_Svc.Call("/svc/getconfig")["Config"];
            cfg["LogPrefix"] = "roundtrip";
            cfg["LogLevel"] = "TRACE";
            Assert.Equal(OK, (int)_Svc.Call("/svc/setconfig", new { Config = cfg })["Code"]);

            var back = (JObject)_Svc.Call("/svc/getconfig")["Config"];
            Assert.Equal("roundtrip", (string)back["LogPrefix"]);
            Assert.Equal("TRACE", (string)back["LogLevel"]);
            var user = new XmlDocument();
            // The shared UserCfgFileName points at the fixture's copied file, so the saved value
            // can be checked on disk as the prefix attribute of the log element.
            user.Load(LibEdi.Cfg.UserCfgFileName);
            Assert.Equal("roundtrip", user.SelectSingleNode("/configuration/log/@prefix").Value);
        }

        [Fact]
        public void NoLicenceIsReadSoLicensedJobsAreRefused()
        {
            // Two keys are offered for this code, yet every licence query below is expected to
            // return null or an empty list.
            _Svc.Give("licences/server/30000002.txt", "KEY-A\nKEY-B\n");
            var dl = _Svc.Call("/svc/downloadlicense", new { Edrpou = "30000002" });
            Assert.Equal(OK, (int)dl["Code"]);
            Assert.True(IsNull(dl["License"]));
            Assert.True(IsNull(_Svc.Call("/svc/parselicense", new { Key = "KEY-A" })["License"]));
            Assert.Empty(_Svc.Call("/svc/licenses")["Licenses"]);
            Assert.Empty(_Svc.Call("/svc/alllicenses")["LicensesFly"]);

            // A licensed job for the same code is refused with code 77 and the no-ETTN-licence
            // message.
            var reg = _Svc.Call("/ettn/regrcv", new { Edrpou = "30000002" });
            Assert.Equal(SvcEMeLicense, (int)reg["Code"]);
            Assert.Equal(LibEdi.Msg.ENoEttnLic, (string)reg["Message"]);
        }

        [Fact]
        public void NewsAndUpdatesAreThoseAfterTheTimeAsked()
        {
            // The stored dates are in yyyy-MM-dd form, while FromTime is in dd.MM.yyyy form. Only
            // item 2 (2025-03-04) falls after 01.01.2025, and Single() requires exactly one item.
            _Svc.Give("news/1.json", "{\"id\":1,\"subject\":\"old\",\"date\":\"2024-01-02 10:00:00\"}");
            _Svc.Give("news/2.json", "{\"id\":2,\"subject\":\"new\",\"date\":\"2025-03-04 10:00:00\"}");
            var news = _Svc.Call("/news/get", new { FromTime = "01.01.2025 00:00:00" });
            Assert.Equal(OK, (int)news["Code"]);
            Assert.Equal("new", (string)news["Items"].Single()["subject"]);

            _Svc.Give("updates/1.json", "{\"version\":\"2.1.0\",\"release_date\":\"2025-05-01 00:00:00\",\"file_link\":\"f\"}");
            // The update dated 2025-05-01 is after the asked date. The answer exposes it with the
            // key Version, not the stored key version.
            var upd = _Svc.Call("/svc/getupdates", new { Date = "01.01.2025 00:00:00" });
            Assert.Equal(OK, (int)upd["Code"]);
            Assert.Equal("2.1.0", (string)upd["Items"].Single()["Version"]);
        }

        [Fact]
        public void AnUploadedCertificateIsFoundByItsTaxpayerCode()
        {
            var cert = MakeCert("30000003");
            Assert.Equal(OK, (int)_Svc.Call("/svc/uploadcerttointernet", new { Cert = cert })["Code"]);

            var got = _Svc.Call("/svc/getcert", new { Edrpou = "30000003" });
            Assert.Equal(OK, (int)got["Code"]);
            // Newtonsoft writes byte arrays as base64, so the uploaded DER bytes are compared in
            // that form.
            Assert.Equal(Convert.ToBase64String(cert), (string)got["Certs"].Single());
            Assert.Equal(Convert.ToBase64String(cert), (string)_Svc.Call("/ws/callptncertsapi", new { Edrpou = "30000003" })["Items"].Single());
            // A code with no uploaded certificate gives an empty list, not an error.
            Assert.Empty(_Svc.Call("/svc/getcert", new { Edrpou = "30000004" })["Certs"]);
        }

        [Fact]
        public void ClientFilesAreListedAndOnlyThoseAreHandedOut()
        {
            Assert.Contains("edi.exe.config", _Svc.Call("/svc/clientfiles")["Files"].Select(f => (string)f));
            var file = _Svc.Call("/svc/clientfile", new { Name = "edi.exe.config" });
            // The base64 Body converts back to byte[] and must equal the file in the build output
            // byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "edi.exe.config")), (byte[])file["Body"]);
            // Tests.dll is not in the listed client files, so asking for it ends in code 1.
            Assert.Equal(Exception, (int)_Svc.Call("/svc/clientfile", new { Name = "Tests.dll" })["Code"]);
        }

        [Fact]
        public void ChecksTellWhetherTheGatewaysAnswer()
        {
            using (var gate = new DfsServer.Server(ProcessRun.FreePort(), ProcessRun.FreePort()))
            using (var sdo = new Partners.SdoFixture())
            {
                gate.Start();
                LibEdi.Cfg.DFS.Addr = gate.GateUrl;
                LibEdi.Cfg.DFSRK.Addr = gate.RkUrl;
                LibEdi.Cfg.SDO.Addr = sdo.Url + "SdoWebServices.asmx";
                foreach (var route in new[] { "/svc/checkdfs", "/svc/checkdfsrk", "/svc/checksdo" })
                    Assert.Equal(OK, (int)_Svc.Call(route)["Code"]);
            }
            // These addresses stay set after the test. The checks are expected to fail against
            // them with code 1.
            LibEdi.Cfg.DFS.Addr = LibEdi.Cfg.DFSRK.Addr = LibEdi.Cfg.SDO.Addr = "http://127.0.0.1:1/";
            foreach (var route in new[] { "/svc/checkdfs", "/svc/checkdfsrk", "/svc/checksdo" })
                Assert.Equal(Exception, (int)_Svc.Call(route)["Code"]);
        }

        [Fact]
        public void StoredCertificatesOfACodeWithNoneStoredAreAnEmptyList()
        {
            var got = _Svc.Call("/svc/getstoredcert", new { Edrpou = "30000005", Dept = "" });
            Assert.Equal(OK, (int)got["Code"]);
            Assert.Empty(got["CertKeyArray"]);
        }

        [Fact]
        public void ARequestThatCannotBeReadIsAnsweredWithAServerError()
        {
            using (var wc = new System.Net.WebClient())
            {
                wc.Proxy = null;
                wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                // The body is cut off after the colon, so it cannot be parsed as JSON. WebClient
                // throws WebException on the 500 answer, and its Response holds the status.
                var e = Assert.Throws<System.Net.WebException>(() => wc.UploadString(_Svc.Url("/svc/getstoredcert"), "{\"Edrpou\":"));
                Assert.Equal(System.Net.HttpStatusCode.InternalServerError, ((System.Net.HttpWebResponse)e.Response).StatusCode);
            }
        }

        /// <summary>
        /// This covers both an absent property (a null token) and an explicit JSON null.
        /// </summary>
        static bool IsNull(JToken t) => t == null || t.Type == JTokenType.Null;

        /// <summary>A self-signed certificate of a taxpayer code (organization identifier UA-code).</summary>
        static byte[] MakeCert(string edrpou)
        {
            var random = new SecureRandom();
            var gen = new RsaKeyPairGenerator();
            // A 1024-bit RSA key is generated, and the certificate is signed with SHA-256 by that
            // same key.
            gen.Init(new KeyGenerationParameters(random, 1024));
            var key = gen.GenerateKeyPair();
            var name = new X509Name(new[] { X509Name.CN, new DerObjectIdentifier("2.5.4.97") }, new[] { "Test " + edrpou, "UA-" + edrpou });
            var cg = new X509V3CertificateGenerator();
            // The serial is a random 64-bit probable prime, so repeated calls give different
            // serials.
            cg.SetSerialNumber(BigInteger.ProbablePrime(64, random));
            // Issuer and subject are the same name, which makes the certificate self-signed.
            cg.SetIssuerDN(name);
            cg.SetSubjectDN(name);
            // The validity runs from one day before now to one year after, so the certificate is
            // current when it is sent.
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cg.SetPublicKey(key.Public);
            return cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private, random)).GetEncoded();
        }
    }
}
