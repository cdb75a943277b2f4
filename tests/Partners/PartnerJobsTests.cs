/*
 * Drives the partner-document routes of a running service end to end with two keys, A and B:
 * sending, receiving, receipts, replies, deletion, refusal of an unregistered recipient, checks of
 * a signature's authority, and template publishing. SdoFixture runs an in-process SdoServer on a
 * loopback port. PartnerJobsFixture points the library's static SDO address and the service's
 * DocFlow host at that server, installs a crypt request handler loaded by reflection, and writes
 * the CA certificate into the root store. All tests share one fixture, and Keys merges each code's
 * certificate, key and password into a request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Tests.Crypto;
using Tests.Service;
using Xunit;

namespace Tests.Partners
{
    /// <summary>The document-exchange stand-in on a free loopback port.</summary>
    public sealed class SdoFixture : IDisposable
    {
        readonly SdoServer.Program _Server;
        public readonly string Url;

        public SdoFixture()
        {
            // The URL ends with a slash, so routes are appended by plain concatenation, as the
            // service address SdoWebServices.asmx is.
            Url = "http://127.0.0.1:" + ProcessRun.FreePort() + "/";
            _Server = new SdoServer.Program(new[] { Url }, null);
            // Run is given its own background thread, which does not keep the test process alive;
            // Dispose calls Stop.
            new Thread(_Server.Run) { IsBackground = true }.Start();
        }

        public void Dispose() => _Server.Stop();
    }

    /// <summary>
    /// The service with the document-exchange stand-in as its sdo address, the crypto set up as the
    /// service starts it (certificate-service requests, the CA's certificate in the root store) and
    /// two keys: A (12345678) and B (87654321).
    /// </summary>
    public sealed class PartnerJobsFixture : IDisposable
    {
        /// <summary>
        /// Field initialisers start the service, the crypto keys and the exchange server before the
        /// constructor body wires them together.
        /// </summary>
        public readonly ServiceFixture Svc = new ServiceFixture();
        public readonly CryptoFixture Keys = new CryptoFixture();
        public readonly SdoFixture Sdo = new SdoFixture();

        public PartnerJobsFixture()
        {
            LibEdi.Cfg.SDO.Addr = Sdo.Url + "SdoWebServices.asmx";
            Svc.Hosts.DocFlow = Sdo.Url;
            // Edi.UniCryptSrvReq is created by reflection, with the true argument allowing a
            // non-public constructor.
            LibEdi.UniCryptWrapper.CryptSrvReq = (LibEdi.IUniCryptSrvReq)Activator.CreateInstance(Assembly.Load("Edi").GetType("Edi.UniCryptSrvReq", true), true);
            Directory.CreateDirectory(LibEdi.Cfg.CrtRoot);
            // Cfg.CrtRoot is created first because WriteAllBytes does not create folders.
            File.WriteAllBytes(Path.Combine(LibEdi.Cfg.CrtRoot, "ca.cer"), Keys.Ca.CaCert.GetEncoded());
        }

        public void Dispose()
        {
            // Disposal runs in reverse order of creation, so the exchange server stops before the
            // service does.
            Sdo.Dispose();
            Keys.Dispose();
            Svc.Dispose();
        }
    }

    /// <summary>The partner jobs through the running service, one request each as a client makes it.</summary>
    public class PartnerJobsTests : IClassFixture<PartnerJobsFixture>
    {
        /// <summary>
        /// Abonent (2) is the code the service answers for a recipient with no registered key, as
        /// the refusal test shows.
        /// </summary>
        const int OK = 0, Abonent = 2;
        const string A = "12345678", B = "87654321";
        readonly PartnerJobsFixture f;

        public PartnerJobsTests(PartnerJobsFixture fixture)
        {
            f = fixture;
            // Each test starts with a receive call for B, which also asserts that the service
            // answers OK for B's keys.
            Rcv(B);
        }

        object Keys(string code, object req)
        {
            // The request becomes a JObject, and the code, certificate, key and password are set
            // on it, overwriting any properties with the same names; A maps to the first key pair
            // and any other code to the second.
            var o = JObject.FromObject(req);
            o["Edrpou"] = code;
            o["Cert"] = code == A ? f.Keys.Cert1 : f.Keys.Cert2;
            o["Key"] = code == A ? f.Keys.Key1 : f.Keys.Key2;
            o["Password"] = CryptoFixture.Password;
            return o;
        }

        JObject Call(string route, string code, object req)
        {
            return f.Svc.Call(route, Keys(code, req));
        }

        JArray Rcv(string code)
        {
            var r = Call("/ptn/rcv", code, new { });
            Assert.True((int)r["Code"] == OK, (string)r["Message"]);
            // A null or non-array Docs gives an empty array.
            return r["Docs"] as JArray ?? new JArray();
        }

        JObject SendFree(string to)
        {
            // Unlike Keys, this passes keys as Signers and separate Encrypt fields, and always
            // sends from A, using A's key for both signing and encryption.
            var key = JObject.FromObject(new { Cert = f.Keys.Cert1, Key = f.Keys.Key1, Password = CryptoFixture.Password });
            return f.Svc.Call("/ptn/sendfree", new
            {
                Edrpou = A,
                RcvEdrpou = to,
                OtherBody = Encoding.UTF8.GetBytes("<doc>рахунок</doc>"),
                Signers = new[] { key },
                EncryptCert = f.Keys.Cert1,
                EncryptKey = f.Keys.Key1,
                EncryptPassword = CryptoFixture.Password,
            });
        }

        string Sent()
        {
            var r = SendFree(B);
            Assert.True((int)r["Code"] == OK, (string)r["Message"]);
            // The returned file name identifies the document in later receive, receipt and delete
            // calls.
            return (string)r["FileName"];
        }

        [Fact]
        public void DocumentGoesToItsAddressee_AndItsReceiptComesBack()
        {
            var file = Sent();
            // Single fails if the document is absent from B's mailbox or listed there twice.
            var doc = Rcv(B).Single(d => (string)d["FileName"] == file);
            Assert.Equal(A, (string)doc["Edrpou"]);
            Assert.Equal(B, (string)doc["RcvEdrpou"]);
            // The sent document is listed with DocType 1; the receipt A gets back below has
            // DocType 2.
            Assert.Equal(1, (int)doc["DocType"]);

            // The receipt is sent and the document leaves B's mailbox; it names B as the receiver
            // and A as the sender.
            var ok = Call("/ptn/rcvdocok", B, new { Name = "ТОВ Бета", RcvEdrpou = A, RcvName = "ТОВ Альфа", FileName = file });
            Assert.True((int)ok["Code"] == OK, (string)ok["Message"]);
            var receipt = new System.Xml.XmlDocument();
            receipt.Load(new MemoryStream((byte[])ok["Body"]));
            // The receipt's /UniRpl/Msg text must start with a fixed sentence built from both
            // names and codes, with an empty quoted document title and empty branch fields.
            Assert.StartsWith("Отримувач ТОВ Бета (ЄДРПОУ " + B + ", філія ) отримав документ \"\" від відправника ТОВ Альфа (ЄДРПОУ " + A + ", філія )", receipt.SelectSingleNode("/UniRpl/Msg").InnerText);
            Assert.DoesNotContain(Rcv(B), d => (string)d["FileName"] == file);

            // The receipt reaches A's mailbox under the original file name, with B as its Edrpou
            // and the AnsFileName that rcvdocok returned.
            var kvt = Rcv(A).Single(d => (string)d["FileName"] == file);
            Assert.Equal(2, (int)kvt["DocType"]);
            Assert.Equal(B, (string)kvt["Edrpou"]);
            Assert.Equal((string)ok["AnsFileName"], (string)kvt["AnsFileName"]);

            // Confirming the receipt with rcvkvtok removes it from A's mailbox.
            var done = Call("/ptn/rcvkvtok", A, new { FileName = file, AnsFileName = (string)kvt["AnsFileName"] });
            Assert.True((int)done["Code"] == OK, (string)done["Message"]);
            Assert.DoesNotContain(Rcv(A), d => (string)d["FileName"] == file);
        }

        [Fact]
        public void FreeMessageAttachment_KeepsItsBatchAndType()
        {
            var key = JObject.FromObject(new { Cert = f.Keys.Cert1, Key = f.Keys.Key1, Password = CryptoFixture.Password });
            var r = f.Svc.Call("/ptn/sendfree", new
            {
                Edrpou = A,
                RcvEdrpou = B,
                OtherBody = Encoding.UTF8.GetBytes("<doc>рахунок</doc>"),
                AttachmentBody = new[] { new { FileName = "note.txt", Body = Encoding.UTF8.GetBytes("Оплата"), GroupId = 7L, Type = 3L } },
                Signers = new[] { key },
                EncryptCert = f.Keys.Cert1,
                EncryptKey = f.Keys.Key1,
                EncryptPassword = CryptoFixture.Password,
            });
            Assert.True((int)r["Code"] == OK, (string)r["Message"]);
            // The attachment comes back inside the received document, and its GroupId and Type
            // come back as the long values sent.
            var att = Rcv(B).Single(d => (string)d["FileName"] == (string)r["FileName"])["AttachmentBody"].Single();
            Assert.Equal("note.txt", (string)att["FileName"]);
            Assert.Equal(7L, (long)att["GroupId"]);
            Assert.Equal(3L, (long)att["Type"]);
        }

        [Fact]
        public void Reply_ReachesTheSender()
        {
            var file = Sent();
            // B replies through sendans with a MedocKvt body, and the reply is found in A's
            // mailbox by AnsFileName and sender B.
            var ans = Call("/ptn/sendans", B, new { RcvEdrpou = A, FileName = file, MedocKvt = Encoding.UTF8.GetBytes("<UniRpl><Status>A</Status></UniRpl>") });
            Assert.True((int)ans["Code"] == OK, (string)ans["Message"]);
            Assert.Contains(Rcv(A), d => (string)d["AnsFileName"] == (string)ans["AnsFileName"] && (string)d["Edrpou"] == B);
        }

        [Fact]
        public void ReplyWithoutItsKeyOrSigners_AnswersWhatIsMissing()
        {
            // Edrpou and Cert are passed directly without Key, bypassing Keys, and the answer is
            // MsgNoKeys; sendansfree with only EncryptCert and no Signers answers MsgNoCert.
            var noKey = f.Svc.Call("/ptn/sendans", new { Edrpou = B, RcvEdrpou = A, FileName = "x", MedocKvt = Encoding.UTF8.GetBytes("<UniRpl/>"), Cert = f.Keys.Cert2 });
            Assert.Equal(LibEdi.Msg.MsgNoKeys, (string)noKey["Message"]);
            var noSigners = f.Svc.Call("/ptn/sendansfree", new { Edrpou = B, RcvEdrpou = A, FileName = "x", EncryptCert = f.Keys.Cert2 });
            Assert.Equal(LibEdi.Msg.MsgNoCert, (string)noSigners["Message"]);
        }

        [Fact]
        public void AuthorityCheck_FlagsTheConfiguredAuthoritysSignatureAfterTheCutOff_NotAnothers()
        {
            var data = Encoding.UTF8.GetBytes("<doc>акт</doc>");
            // check signs the data with the given key, adds a timestamp through CadesAddSignsTS,
            // and returns checkcskdoc's IsBodyValid for the stamped body.
            Func<byte[], byte[], JToken> check = (key, cert) =>
            {
                // Signed and timestamped now (after the cut-off).
                Assert.Equal(0, LibEdi.UniCryptWrapper.MakeSign(data, out var signed, key, null, cert, CryptoFixture.Password, false, 0L, null, false, true, LibEdi.PrgInteropMode.PrgNone, true));
                Assert.Equal(0, LibEdi.UniCryptWrapper.CadesAddSignsTS(0, signed, A, out var stamped));
                return f.Svc.Call("/ptn/checkcskdoc", new { MedocBody = stamped })["IsBodyValid"];
            };
            // Another authority, and a certificate of its own for A.
            var other = new CaServer.Server(ProcessRun.FreePort(), Path.Combine(ProcessRun.NewFolder(), "ca"));
            other.Start();
            // Issue gives A a key and certificate from the second CA, so both signers carry A's
            // code but have different issuers.
            var (otherKey, otherCert) = f.Keys.Issue("Сидоренко Сидір", A, "1111111111", other);
            // The setting: the stand-in CA's key identifier, as its certificates name it.
            LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(f.Keys.Cert1, out var info);
            // The identifier is read from Cert1's extensions into static configuration; the
            // finally block resets it to empty and stops the second CA, so later tests see
            // neither.
            LibEdi.Cfg.Crypt.AuthorityKeyIdentifier = info.authorityKeyIdentifier;
            try
            {
                // Expected: 0 for the signature under the configured authority and 1 for the one
                // from the other CA.
                Assert.Equal(0, (int)check(f.Keys.Key1, f.Keys.Cert1));
                Assert.Equal(1, (int)check(otherKey, otherCert));
            }
            finally
            {
                LibEdi.Cfg.Crypt.AuthorityKeyIdentifier = "";
                other.Stop();
            }
        }

        [Fact]
        public void Delete_TakesTheDocumentOutOfTheMailbox_Once()
        {
            var file = Sent();
            Assert.Equal(OK, (int)Call("/ptn/del", B, new { FileName = file })["Code"]);
            Assert.DoesNotContain(Rcv(B), d => (string)d["FileName"] == file);
            // A second delete of the same file answers with a code other than OK.
            Assert.NotEqual(OK, (int)Call("/ptn/del", B, new { FileName = file })["Code"]);
        }

        [Fact]
        public void DocumentForACodeThatIsNotRegistered_IsRefused()
        {
            // 99999999 has no registered key, so the send is refused with Abonent, a message
            // naming the code, and no file name.
            var r = SendFree("99999999");
            Assert.Equal(Abonent, (int)r["Code"]);
            Assert.Contains("99999999", (string)r["Message"]);
            Assert.Null((string)r["FileName"]);
        }

        [Fact]
        public void PublishedTemplate_IsListedAndHandedOut()
        {
            var id = Guid.NewGuid().ToString();
            Assert.Equal(0, LibEdi.UniCryptWrapper.MakeSign(Encoding.UTF8.GetBytes("<TEMPLATE/>"), out var body, f.Keys.Key1, null, f.Keys.Cert1, CryptoFixture.Password));
            // An exchange container of one template item (Edi.Models.EdiMessage).
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // str writes a string as a 4-byte little-endian length followed by its UTF-8 bytes,
            // and every header key and value goes through it.
            Action<string> str = s => { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); };
            // The signature is written as raw ASCII bytes including its trailing zero; then come
            // 4-byte ints: 1 item, its type, and 3 header pairs.
            w.Write(Encoding.ASCII.GetBytes("MEDOC_XCHG\0"));
            w.Write(1);
            w.Write((int)Edi.Models.EdiMsgItemType.TEMPLATE);
            w.Write(3);
            str("P_GLOBAL_ID"); str(id);
            str("CHARCODE"); str("J1201010");
            str("GB_NAME"); str("Рахунок");
            w.Write(body.Length);
            w.Write(body);

            // Publishing reports its outcome in Result rather than Code.
            var pub = f.Svc.Call("/ws/sdopublishglobaltemplate", new { EdiMessage = ms.ToArray() });
            Assert.Equal(OK, (int)pub["Result"]);
            // The template list comes back as UTF-8 XML bytes in Xml.
            var list = Encoding.UTF8.GetString((byte[])f.Svc.Call("/ws/sdogettemplates", new { TmplVer = 0 })["Xml"]);
            Assert.Contains("<ORG edrpou=\"" + A + "\"", list);
            // The list names A's code even though no header gave it, with the template under its
            // global id, carrying the header's name and char code.
            Assert.Contains("<GLOBAL_ID version=\"" + id + "\"><GB_NAME>Рахунок</GB_NAME><CHARCODE>J1201010</CHARCODE>", list);
            var data = (byte[])f.Svc.Call("/ws/sdogettemplatedata", new { GlobalId = id })["Xml"];
            var tmpl = new Edi.Models.PtnMessage();
            tmpl.FromBlock(data);
            // The handed-out data parses as a PtnMessage whose Template is the signed body, byte
            // for byte.
            Assert.Equal(body, tmpl.Template);
        }
    }
}
