/*
 * Starts the Edi assembly's MeRootCrtServer and MeRtfTmplServer by reflection next to a running
 * service, then checks through the service's routes what those servers fetched. Root certificates
 * are synced into Cfg.CrtRoot, and templates and schemas are synced from the service's hosts.
 * Files to fetch are placed under Svc.HostsData or given with Svc.Give before a server starts,
 * Wait polls until the result appears, and each test stops the server it started in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Edi.Models;
using LibEdi;
using LibEdi.Service.Models;
using Newtonsoft.Json.Linq;
using Tests.Crypto;
using Tests.Partners;
using Xunit;

namespace Tests.Service
{
    /// <summary>
    /// The service with its root-certificate and template servers started as Edi.exe starts them,
    /// the outside sites served by the web-hosts stand-in and the template service by the
    /// document-exchange stand-in.
    /// </summary>
    public sealed class BackgroundServersFixture : IDisposable
    {
        public readonly ServiceFixture Svc = new ServiceFixture();
        public readonly CryptoFixture Keys = new CryptoFixture();
        public readonly SdoFixture Sdo = new SdoFixture();

        public BackgroundServersFixture()
        {
            Svc.Hosts.DocFlow = Sdo.Url;
        }

        /// <summary>
        /// Invokes a public static parameterless method of the named Edi type; GetType with true
        /// throws if the type cannot be found.
        /// </summary>
        public static void Run(string server, string method) => Assembly.Load("Edi").GetType("Edi." + server, true).GetMethod(method).Invoke(null, null);

        public void Dispose()
        {
            Sdo.Dispose();
            Keys.Dispose();
            Svc.Dispose();
        }
    }

    /// <summary>What MeRootCrtServer and MeRtfTmplServer fetch, as the service's routes hand it out.</summary>
    public class BackgroundServersTests : IClassFixture<BackgroundServersFixture>
    {
        const int OK = 0;
        readonly BackgroundServersFixture f;

        public BackgroundServersTests(BackgroundServersFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Polls every 200 ms and fails the test after 30 seconds, so a server that never syncs
        /// ends in an assertion rather than a hang.
        /// </summary>
        static void Wait(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(sw.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void RootCertificatesAreSyncedCheckedAndHandedOut()
        {
            // ROOT gets the CA certificate and GOV gets Cert2 as the tax authority's certificate,
            // while old.cer in CrtRoot is expected to go once the sync runs.
            var ca = f.Keys.Ca.CaCert.GetEncoded();
            Directory.CreateDirectory(Path.Combine(f.Svc.HostsData, "ROOT"));
            File.WriteAllBytes(Path.Combine(f.Svc.HostsData, "ROOT", "ca.cer"), ca);
            var dps = f.Keys.Cert2;
            Directory.CreateDirectory(Path.Combine(f.Svc.HostsData, "GOV"));
            File.WriteAllBytes(Path.Combine(f.Svc.HostsData, "GOV", "dps.cer"), dps);
            Directory.CreateDirectory(Cfg.CrtRoot);
            File.WriteAllBytes(Path.Combine(Cfg.CrtRoot, "old.cer"), f.Keys.Cert2);
            CertsRootCache.Reload();
            // Before the sync, the root cache lacks the CA, so Cert1 fails verification with a
            // non-zero result.
            Assert.NotEqual(0, CertsRootCache.Verify(f.Keys.Cert1));

            // The server fetches the site's list and files, the tax authority's certificate among
            // them; their issuer checks at once.
            // HttpClient under Mono trusts https only from the machine's store (cert-sync), which
            // the tests leave alone: the site is asked over plain http, through the same stand-in.
            Assembly.Load("Edi").GetType("Edi.MeRootCrtServer", true).GetField("_getCrtApiUrl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "http://api.certificates.example");
            // The private static _getCrtApiUrl is replaced by reflection before Start.
            BackgroundServersFixture.Run("MeRootCrtServer", "Start");
            try
            {
                // Done once Cert1 verifies against the refreshed cache and the GOV certificate has
                // been copied into CrtRoot.
                Wait(() => CertsRootCache.Verify(f.Keys.Cert1) == 0 && File.Exists(Path.Combine(Cfg.CrtRoot, "GOV", "dps.cer")));
            }
            finally
            {
                BackgroundServersFixture.Run("MeRootCrtServer", "Stop");
            }
            // The sync removed old.cer, which the site's files do not include.
            Assert.False(File.Exists(Path.Combine(Cfg.CrtRoot, "old.cer")));

            string sum;
            using (var sha = SHA1.Create())
                sum = BitConverter.ToString(sha.ComputeHash(ca)).Replace("-", "");
            Assert.Equal("ca.cer", (string)f.Svc.Call("/svc/getrootcerts", new { })["Files"].Single());
            // A client that already holds ca.cer with a matching checksum gets no files, and the
            // name CA.CER matching ca.cer shows the comparison ignores case.
            Assert.Empty(f.Svc.Call("/svc/getrootcerts", new { Items = new[] { new { FileName = "CA.CER", CheckSum = sum } } })["Files"]);
            Assert.Equal(ca, (byte[])f.Svc.Call("/svc/getrootcert", new { FileName = "ca.cer" })["Body"]);
            // The client path CERT\DFS.CER returns the GOV certificate.
            Assert.Equal(dps, (byte[])f.Svc.Call("/svc/clientfile", new { Name = @"CERT\DFS.CER" })["Body"]);
        }

        [Fact]
        public void TemplatesOfTheSitesAreSyncedAndServed()
        {
            // A form's schema on the tax forms site, and a template its owner published.
            f.Svc.Give("TMPL/J1201010.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"/>");
            f.Svc.Give("forms/10.txt", "J1201010");
            var id = Guid.NewGuid().ToString();
            var rtf = Encoding.UTF8.GetBytes("{\\rtf1 [NAME]}");
            // The RTF body is signed with A's key before it is wrapped in the container.
            Assert.Equal(0, UniCryptWrapper.MakeSign(rtf, out var signed, f.Keys.Key1, null, f.Keys.Cert1, CryptoFixture.Password, false, 0L, null, false, true, PrgInteropMode.PrgNone, true));
            byte[] msg;
            using (var ms = new MemoryStream())
            {
                // One TEMPLATE item whose header carries char code, name, access, doc type and
                // global id, built through EdiMessage rather than by hand.
                EdiMessage.ToStream(ms, new[] { new EdiMessageItem { ItemType = EdiMsgItemType.TEMPLATE, Body = signed, Header = new Dictionary<string, string> { { "CHARCODE", "TST1" }, { "GB_NAME", "Тест" }, { "GB_ACCESS", "2" }, { "GB_DOCTYPE", "1" }, { "P_GLOBAL_ID", id } } } });
                msg = ms.ToArray();
            }
            Assert.Equal(OK, (int)f.Svc.Call("/ws/sdopublishglobaltemplate", new { EdiMessage = msg })["Result"]);

            BackgroundServersFixture.Run("MeRtfTmplServer", "Start");
            try
            {
                // PtnImpl.TmplResolver is taken from the running server's GetTmplResolver before
                // any template route is called.
                PtnImpl.TmplResolver = (Edi.Models.Xchg.ITmplResolver)Assembly.Load("Edi").GetType("Edi.MeRtfTmplServer", true).GetMethod("GetTmplResolver").Invoke(null, null);
                // The sync is done once the templates route lists at least one org.
                Wait(() => f.Svc.Call("/templates", new { })["Orgs"].HasValues);
                var tmpl = f.Svc.Call("/templates", new { })["Orgs"].Single();
                Assert.Equal("12345678", (string)tmpl["Code"]);
                Assert.Equal(id, (string)tmpl["Templates"].Single()["Version"]);
                Assert.Equal(id, (string)f.Svc.Call("/svc/rtfgettmplbycharcode", new { CharCode = "TST1", OwnerEdrpou = "12345678" })["Tmpl"]["Version"]);
                Assert.Equal("TST1", (string)f.Svc.Call("/svc/rtfgettmplbyversion", new { Version = id })["Tmpl"]["CharCode"]);
                Assert.Equal(OK, (int)f.Svc.Call("/svc/rtfgettempalte", new { Version = id, CharCode = "TST1" })["Code"]);
                var t = f.Svc.Call("/tmpl", new { TmplCode = "TST1", TmplOwnerCode = "12345678" });
                Assert.Equal(id, (string)t["TmplVersion"]);
                // The /tmpl body is raw LZMA over ASCII Base64 of the RTF, so unpacking and then
                // decoding gives back the original bytes.
                Assert.Equal(rtf, Convert.FromBase64String(Encoding.ASCII.GetString(Packed.UnpackRawLZMA((byte[])t["Body"]))));
                // rtfgettempperiod is called without a request body and must answer true.
                Assert.True((bool)f.Svc.Call("/svc/rtfgettempperiod")["TempPeriod"]);

                var xsd = f.Svc.Call("/svc/getxsd", new { OrgType = 1, SDocType = 10 });
                Assert.Equal("J1201010", (string)xsd["Charcode"]);
                // getxsd returns the schema file's bytes exactly as they were placed under TMPL.
                Assert.Equal(File.ReadAllBytes(Path.Combine(f.Svc.HostsData, "TMPL", "J1201010.xsd")), (byte[])xsd["Body"]);
            }
            finally
            {
                BackgroundServersFixture.Run("MeRtfTmplServer", "Stop");
            }
        }
    }
}
