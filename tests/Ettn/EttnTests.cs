/*
 * Exercises the waybill flow against an in-process register server. EttnFixture starts that server
 * once per test class and loads the shipped configuration into the static Cfg, with the register
 * address pointed at the server. It also prepares keys and certificates. EttnTests builds waybills
 * with ETtnExport and signs them. It registers a party through ETtnReceiver to get a signed
 * header, then sends and receives through exchange clients the fixture creates by reflection.
 * EttnServiceTests instead calls the routes of a running service, where the licence check ends
 * signing and sending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models.ETtn;
using LibEdi.Service.Models.Xchg;
using Tests.Crypto;
using Xunit;

namespace Tests.Ettn
{
    /// <summary>
    /// The waybill register stand-in run in-process, the service's own exchange client
    /// (Edi.SDOSvcManager) pointed at it through the shipped user settings with its ettn-addr
    /// changed to the stand-in's port, and three keys with certificates: the originator
    /// 12345678, the transporter 87654321 (the crypto fixture's) and 33333333, which never
    /// registers.
    /// </summary>
    public class EttnFixture : IDisposable
    {
        /// <summary>
        /// Supplies the originator's pair (Key1/Cert1), the transporter's pair (Key2/Cert2) and the
        /// authority whose URL and certificate are wired into the configuration below.
        /// </summary>
        public readonly CryptoFixture Crypto = new CryptoFixture();
        public readonly EttnServer.Server Server;
        /// <summary>
        /// A third pair, issued in the constructor by the same authority, for a party that no test
        /// registers.
        /// </summary>
        public readonly byte[] Key3, Cert3;
        /// <summary>
        /// Types are looked up by name and created with nonPublic set to true, so the service's
        /// non-public constructors can be called.
        /// </summary>
        static readonly Assembly Edi = Assembly.Load("Edi");

        public EttnFixture()
        {
            // A free port is picked at runtime; Start must run before any exchange client reaches
            // the register.
            Server = new EttnServer.Server(ProcessRun.FreePort());
            Server.Start();

            // The shipped config with the CA stand-in's addresses (timestamps) on the fixture's CA.
            var dir = ProcessRun.NewFolder();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var exeCfg = Path.Combine(dir, "edi.exe.config");
            File.WriteAllText(exeCfg, File.ReadAllText(Path.Combine(baseDir, "edi.exe.config")).Replace("http://127.0.0.1:9380/", Crypto.Ca.Url));
            File.WriteAllText(Path.Combine(dir, "EDICLIENT.exe.config"), "<configuration />");
            Cfg.InitFromFile(exeCfg, dir);
            var user = Path.Combine(dir, "UserSettings.cfg");
            File.Copy(Path.Combine(baseDir, "config", "UserSettings.cfg"), user);
            Cfg.InitFromUserCfg(user);
            // The CA stand-in's certificate in the root store, for the signatures' OCSP and timestamps.
            Cfg.Server.AppData = dir;
            // The folder is created first because WriteAllBytes does not create missing
            // directories.
            Directory.CreateDirectory(Cfg.CrtRoot);
            File.WriteAllBytes(Path.Combine(Cfg.CrtRoot, "ca.cer"), Crypto.Ca.CaCert.GetEncoded());
            // As the service's start sets it: timestamps are asked of the CA's server.
            UniCryptWrapper.CryptSrvReq = (IUniCryptSrvReq)Activator.CreateInstance(Edi.GetType("Edi.UniCryptSrvReq", true), true);
            // The tests rely on EttnUseNew coming from the shipped user settings; this assertion
            // stops the fixture if that changes.
            Assert.True(Cfg.SDO.EttnUseNew);
            // This is set after both configuration loads, so neither can overwrite it; every
            // client made by Sdo() then talks to the in-process server.
            Cfg.SDO.EttnAddr = Server.Url;
            Cfg.WebProxy.Host = "";

            (Key3, Cert3) = Crypto.Issue("Сидоренко Сидір", "33333333", "3333333333");
        }

        /// <summary>The service's exchange client, as its waybill jobs make it.</summary>
        public ISdoSvc Sdo() => (ISdoSvc)Activator.CreateInstance(Edi.GetType("Edi.SDOSvcManager", true), true);

        public void Dispose()
        {
            // Runs once, after the last test of the class, because the fixture is shared through
            // IClassFixture.
            Server.Dispose();
            Crypto.Dispose();
        }
    }

    /// <summary>Waybills made, signed and sent to the register, received by their transporter; appendices; a send before registering.</summary>
    public class EttnTests : IClassFixture<EttnFixture>
    {
        /// <summary>
        /// The recipient is only written into the waybill; it never registers or receives.
        /// </summary>
        const string Originator = "12345678", Transporter = "87654321", Recipient = "44444444";
        readonly EttnFixture f;
        /// <summary>
        /// One call context serves all calls; its TransHdPrgType and TransHdPrgVer also fill the
        /// hand-built header in the appendix test.
        /// </summary>
        readonly MeCallCtx mc = new MeCallCtx();

        public EttnTests(EttnFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Table 0 holds one header row and table 1 one cargo row. The header names the transporter
        /// whose later Receive must find the waybill. The export result is checked before its bytes
        /// are returned.
        /// </summary>
        static byte[] MakeWaybill(string originator, string number)
        {
            var head = new Dictionary<string, string>
            {
                ["HFILL"] = "2025-03-04", ["HNUM"] = number, ["HTIN"] = originator, ["HNAME"] = "ТОВ Тест",
                ["R01G2S"] = "AA1234BB", ["R02G11S"] = Transporter, ["R02G21S"] = Recipient, ["R04G1S"] = Recipient,
                ["R02G3S"] = "Водій", ["R02G31S"] = "Іван", ["R02G32S"] = "Іванович",
                ["R05G21"] = "8000000000", ["R05G41"] = "3200000000", ["R013G1"] = "1.5",
            };
            var cargo = new Dictionary<string, string> { ["T1RXXXXG81S"] = "Цукор", ["T1RXXXXG10"] = "10", ["T1RXXXXG15"] = "1500" };
            var made = new ETtnExport().Export(new ETtnMakeXmlDocReq { Tables = new Dictionary<int, Dictionary<string, string>[]> { [0] = new[] { head }, [1] = new[] { cargo } } });
            Assert.Equal(Errors.OK, made.Code);
            return made.Body;
        }

        ETtnSignResp Sign(byte[] xml, byte[] key, byte[] cert)
        {
            var signed = ETtnSigner.MakeSignWithTSP(xml, key, null, cert, CryptoFixture.Password);
            // Assert.True with the message, rather than Assert.Equal on the code, so a failure
            // shows the signer's own error text.
            Assert.True(signed.Code == Errors.OK, signed.Message);
            return signed;
        }

        /// <summary>The register's registration as ETtn.RegRecv makes it; the signed header for later calls.</summary>
        byte[] Register(string edrpou, byte[] key, byte[] cert)
        {
            var receiver = new ETtnReceiver();
            // One key yields two signed blobs: the id goes to RegRecv, and the header is returned
            // for later Receive calls.
            Assert.Equal(Errors.OK, receiver.MakeSignedId(mc, edrpou, null, cert, key, null, CryptoFixture.Password, out var signedId, out var signedHd).Code);
            var reg = receiver.RegRecv(f.Sdo(), signedId, signedHd);
            Assert.True(reg.Code == Errors.OK, reg.Message);
            // A registration must carry an expiry in the future.
            Assert.True(reg.ExpiresOn > DateTime.Now);
            return signedHd;
        }

        ETtnSendResp Send(byte[] body, byte[] key, byte[] cert)
        {
            // CurrentStage InSender marks the send as the originator's, and each call gets a fresh
            // exchange client.
            return new ETtnDocSend(null).SendDoc(mc, f.Sdo(), new ETtnSendReq { Body = body, CurrentStage = ETtnRouteKind.InSender, Cert = cert, Key = key, Password = CryptoFixture.Password });
        }

        [Fact]
        public void AWaybillMadeSignedAndSentReachesItsTransporter()
        {
            // Registration comes first; the last test shows that a send without it is refused with
            // 401.
            Register(Originator, f.Crypto.Key1, f.Crypto.Cert1);
            var signed = Sign(MakeWaybill(Originator, "TTN-1"), f.Crypto.Key1, f.Crypto.Cert1);
            var doc = new XmlDocument();
            doc.LoadXml(Encoding.UTF8.GetString(signed.Body));
            // The signature sits beside the envelope under DECLAR and is tagged with the signer's
            // role.
            Assert.Equal("ORIGINATOR", doc.SelectSingleNode("/DECLAR/SIGNATURE/@OWNER").Value);
            // The signature is of the envelope in canonical form (C14N), detached.
            var envelope = new XmlDocument();
            // The envelope is reloaded as a document of its own, so the canonical form covers it
            // alone, without DECLAR around it.
            envelope.LoadXml(doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE").OuterXml);
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(envelope);
            var canonical = new MemoryStream();
            ((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(canonical);
            // SignFromP7S joins the detached signature with the canonical bytes, and the joined
            // result is passed to the verify call, which is expected to return 0.
            var joined = Edi.Models.Crypto.SignFromP7S(null, new SignFromP7SReq
            {
                Body = canonical.ToArray(),
                Signs = new List<byte[]> { Convert.FromBase64String(doc.SelectSingleNode("/DECLAR/SIGNATURE").InnerText) },
            });
            Assert.Equal(Errors.OK, joined.Code);
            Assert.Equal(0, UniCryptWrapper.CadesSignVerify(joined.Body));

            // The same bytes that were just verified are sent. The receipt echoes the status, the
            // waybill number as internal id and the tonnage of its single transport.
            var sent = Send(signed.Body, f.Crypto.Key1, f.Crypto.Cert1);
            Assert.True(sent.Code == Errors.OK, sent.Message);
            Assert.Equal("originatorSigned", sent.Kvt.Status);
            Assert.Equal("TTN-1", sent.Kvt.Payload.InternalId);
            Assert.Equal(1500m, sent.Kvt.Payload.Transports.Single().Tonnage.Value);

            // The transporter registers only after the send and still gets the waybill, so
            // delivery does not depend on it being registered at send time.
            var hd = Register(Transporter, f.Crypto.Key2, f.Crypto.Cert2);
            var rcv = new ETtnReceiver().Receive(f.Sdo(), new ETtnRcvReq { Edrpou = Transporter }, hd);
            Assert.True(rcv.Code == Errors.OK, rcv.Message);
            // Matched by object id, because other tests of the class also send waybills to this
            // transporter on the shared server.
            var item = rcv.Items.Single(i => i.ObjectId == sent.Kvt.Id);
            Assert.True(item.Code == Errors.OK, item.Message);
            Assert.Equal(Originator, item.ActorEdrpou);
            Assert.Equal("originatorSigned", item.ObjectState);
            // The body received is byte for byte the signed XML that was sent.
            Assert.Equal(signed.Body, item.Body);
            Assert.False(rcv.HasMore);
        }

        [Fact]
        public void AnAppendixToASentWaybillIsReceivedAndWithdrawn()
        {
            Register(Originator, f.Crypto.Key1, f.Crypto.Cert1);
            var ttn = Send(Sign(MakeWaybill(Originator, "TTN-2"), f.Crypto.Key1, f.Crypto.Cert1).Body, f.Crypto.Key1, f.Crypto.Cert1);
            Assert.True(ttn.Code == Errors.OK, ttn.Message);

            // The header as ETtn.SendApp makes it.
            var hd = new TTransHd { SDO_EDRPOU = Cfg.SDO.EDRPOU, PRG_TYPE = mc.TransHdPrgType, PRG_VER = mc.TransHdPrgVer, EDRPOU = Originator };
            // Any bytes serve as the appendix body; the receive below checks that they come back
            // unchanged.
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 quality certificate");
            var req = new ETtnSendAppReq { Edrpou = Originator, Body = pdf, TtnId = ttn.Kvt.Id, Kind = ETtpAppendixKind.qualityCertificate, Cert = f.Crypto.Cert1, Key = f.Crypto.Key1, Password = CryptoFixture.Password };
            // MakeBlock turns the header into the form ETtnAppSend takes, and a fresh block is
            // made for each send.
            var app = new ETtnAppSend(hd.MakeBlock()).Send(f.Sdo(), req);
            Assert.True(app.Code == Errors.OK, app.Message);
            Assert.Equal(ttn.Kvt.Id, app.Kvt.ETtnId);
            Assert.False(app.Kvt.IsCanceled.Value);

            // The limit is raised so that one page can hold this appendix among everything earlier
            // tests sent to the same transporter.
            var rcv = new ETtnReceiver().Receive(f.Sdo(), new ETtnRcvReq { Edrpou = Transporter, Limit = 1000 }, Register(Transporter, f.Crypto.Key2, f.Crypto.Cert2));
            var item = rcv.Items.Single(i => i.ObjectId == app.Kvt.Id);
            Assert.Equal("qualityCertificate", item.Type);
            Assert.Equal(pdf, item.Body);

            // Withdrawal reuses the same request with the appendix id and Cancel set; the body and
            // kind stay as first sent.
            req.Id = app.Kvt.Id;
            req.Cancel = true;
            var withdrawn = new ETtnAppSend(hd.MakeBlock()).Send(f.Sdo(), req);
            Assert.True(withdrawn.Code == Errors.OK, withdrawn.Message);
            Assert.True(withdrawn.Kvt.IsCanceled.Value);
        }

        [Fact]
        public void AWaybillDeclaredInWindows1251KeepsItsTextWhenSignedAndWrapped()
        {
            // PreserveWhitespace keeps the made text as it is, so only the declaration differs
            // from the original.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(MakeWaybill(Originator, "TTN-4")));
            ((XmlDeclaration)doc.FirstChild).Encoding = "windows-1251";
            // The bytes are really encoded in code page 1251, to match the changed declaration.
            var signed = Sign(Encoding.GetEncoding(1251).GetBytes(doc.InnerXml), f.Crypto.Key1, f.Crypto.Cert1);
            // A body with empty tables makes Export wrap the signed document for the next stage,
            // as the service test shows for makexmldoc.
            var wrapped = new ETtnExport().Export(new ETtnMakeXmlDocReq { Body = signed.Body, Tables = new Dictionary<int, Dictionary<string, string>[]>() });
            Assert.Equal(Errors.OK, wrapped.Code);
            // Both the signed and the wrapped form must still give the Cyrillic name, so neither
            // step may reread the bytes in another encoding.
            foreach (var body in new[] { signed.Body, wrapped.Body })
            {
                doc.Load(new MemoryStream(body));
                Assert.Equal("ТОВ Тест", doc.SelectSingleNode("//HNAME").InnerText);
            }
        }

        [Fact]
        public void TheReceiptsTonnageReadsBackUnderAUkrainianCulture()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under uk-UA the decimal separator is a comma. The JSON must still carry the tonnage
            // as a quoted string with a point, such as "1500.5", and read back to 1500.5.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("uk-UA");
            try
            {
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(new ETtnCbdSendDocTransportsReq { Type = "TRUCK", Tonnage = 1500.5m });
                Assert.Contains("\"1500.5\"", json);
                Assert.Equal(1500.5m, Newtonsoft.Json.JsonConvert.DeserializeObject<ETtnCbdSendDocTransportsReq>(json).Tonnage);
            }
            finally
            {
                // The culture is restored even on failure, because the thread may run other tests.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TheReceiptsDateReadsBack()
        {
            // A date without an offset must read back as the same calendar date, 4 March, with
            // midnight time.
            var payload = Newtonsoft.Json.JsonConvert.DeserializeObject<ETtnCbdSendDocPayloadReq>("{\"internalId\":\"TTN-1\",\"date\":\"2025-03-04T00:00:00\"}");
            Assert.Equal(new DateTime(2025, 3, 4), payload.Date);
        }

        [Fact]
        public void ASendBeforeRegisteringIsRefusedByTheRegister()
        {
            // 33333333 never calls Register, so the register has no record of it.
            var signed = Sign(MakeWaybill("33333333", "TTN-3"), f.Key3, f.Cert3);
            var sent = Send(signed.Body, f.Key3, f.Cert3);
            // The register's 401 comes back as an exception code with the register error prefix.
            // No receipt is parsed, but the raw JSON keeps the register's text.
            Assert.Equal(Errors.EException, sent.Code);
            Assert.StartsWith(Msg.MsgCbdError + " 401", sent.Message);
            Assert.Null(sent.Kvt);
            Assert.Contains("No registration for 33333333", sent.KvtJson);
        }
    }

    /// <summary>The waybill jobs through the running service: making needs no licence, signing and sending end at the licence the signer's certificate lacks.</summary>
    public class EttnServiceTests : IClassFixture<Service.ServiceFixture>, IClassFixture<CryptoFixture>
    {
        /// <summary>
        /// The response code expected when the licence check fails; the message is checked
        /// separately against Msg.ENoEttnLic.
        /// </summary>
        const int SvcEMeLicense = 77;
        readonly Service.ServiceFixture _Svc;
        readonly CryptoFixture _Crypto;

        public EttnServiceTests(Service.ServiceFixture svc, CryptoFixture crypto)
        {
            _Svc = svc;
            _Crypto = crypto;
        }

        [Fact]
        public void MakeXmlDocWritesTheWaybillThenWrapsItForTheNextStage()
        {
            // Only a number, a tax id and one numeric field are given; R013G1 "2.5" comes back
            // formatted as "2.50".
            var tables = new Dictionary<int, Dictionary<string, string>[]> { [0] = new[] { new Dictionary<string, string> { ["HNUM"] = "TTN-7", ["HTIN"] = "12345678", ["R013G1"] = "2.5" } } };
            var first = _Svc.Call("/ettn/makexmldoc", new { Tables = tables });
            Assert.Equal(0, (int)first["Code"]);
            var doc = new XmlDocument();
            doc.Load(new MemoryStream((byte[])first["Body"]));
            Assert.Equal("ORIGINATOR_SIGNED", doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE/@STATE").Value);
            Assert.Equal("T01", doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE/DECLARHEAD/C_DOC").InnerText);
            Assert.Equal("TTN-7", doc.SelectSingleNode("//DECLARBODY/HNUM").InnerText);
            Assert.Equal("2.50", doc.SelectSingleNode("//DECLARBODY/R013G1").InnerText);

            // Passing the first result as Body with empty tables wraps it. The outer envelope gets
            // the next state, and the first envelope sits nested inside with its state unchanged.
            var next = _Svc.Call("/ettn/makexmldoc", new { Body = (byte[])first["Body"], Tables = new Dictionary<int, Dictionary<string, string>[]>() });
            Assert.Equal(0, (int)next["Code"]);
            doc.Load(new MemoryStream((byte[])next["Body"]));
            Assert.Equal("TRANSPORTER_SIGNED_LOADED", doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE/@STATE").Value);
            Assert.Equal("ORIGINATOR_SIGNED", doc.SelectSingleNode("/DECLAR/SIGN_ENVELOPE/SIGN_ENVELOPE/@STATE").Value);
        }

        [Theory]
        [InlineData("/ettn/sign")]
        [InlineData("/ettn/send")]
        public void SigningAndSendingNeedTheSignersLicence(string route)
        {
            // The body is a bare root; the licence check is expected to refuse both routes before
            // the body matters.
            var r = _Svc.Call(route, new { Body = Encoding.UTF8.GetBytes("<DECLAR/>"), Cert = _Crypto.Cert1, Key = _Crypto.Key1, Password = CryptoFixture.Password });
            Assert.Equal(SvcEMeLicense, (int)r["Code"]);
            Assert.Equal(Msg.ENoEttnLic, (string)r["Message"]);
        }
    }
}
