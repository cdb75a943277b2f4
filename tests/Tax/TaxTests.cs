using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using Newtonsoft.Json.Linq;
using Tests.Crypto;
using Tests.Service;
using Xunit;

namespace Tests.Tax
{
    /// <summary>
    /// The service with the tax gateway stand-in run in-process as its dfs and dfsrk addresses, and
    /// the crypto fixture's keys: A (12345678) and B (87654321).
    /// </summary>
    public sealed class TaxFixture : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so the service and keys exist before
        /// the gateway is created and the addresses are repointed.
        /// </summary>
        public readonly ServiceFixture Svc = new ServiceFixture();
        public readonly CryptoFixture Keys = new CryptoFixture();
        public readonly DfsServer.Server Gate;

        public TaxFixture()
        {
            // The gateway addresses are set after the service has started, so they replace
            // whatever ServiceFixture's configuration loaded.
            Gate = new DfsServer.Server(ProcessRun.FreePort(), ProcessRun.FreePort());
            Gate.Start();
            Cfg.DFS.Addr = Gate.GateUrl;
            Cfg.DFSRK.Addr = Gate.RkUrl;
        }

        public void Dispose()
        {
            // Teardown runs in reverse order of creation: gateway, then keys, then service.
            Gate.Dispose();
            Keys.Dispose();
            Svc.Dispose();
        }
    }

    /// <summary>The tax-service jobs through the running service, as a client makes them.</summary>
    public class TaxTests : IClassFixture<TaxFixture>
    {
        const int OK = 0, Exception = 1;
        const string A = "12345678", B = "87654321";
        /// <summary>
        /// Windows-1251 is the encoding named in Declar's XML header, and it is used for every text
        /// that is signed or compared.
        /// </summary>
        static readonly Encoding Enc = Encoding.GetEncoding(1251);
        readonly TaxFixture f;

        public TaxTests(TaxFixture fixture)
        {
            f = fixture;
        }

        /// <summary>
        /// Any code other than A gets the second key pair, B's.
        /// </summary>
        byte[] Cert(string code) => code == A ? f.Keys.Cert1 : f.Keys.Cert2;
        byte[] Key(string code) => code == A ? f.Keys.Key1 : f.Keys.Key2;
        CertKeyList Keys(string code) => new CertKeyList { new CertKeyListItem { Cert = Cert(code), Key = Key(code), Password = CryptoFixture.Password } };

        byte[] Sign(string code, string text)
        {
            // MakeSign returns 0 on success. The assert stops the test at once if signing fails.
            Assert.Equal(0, UniCryptWrapper.MakeSign(Enc.GetBytes(text), out var signed, Key(code), null, Cert(code), CryptoFixture.Password));
            return signed;
        }

        JObject Call(string route, object req = null) => f.Svc.Call(route, req);

        JObject Keyed(string route, string code, object req)
        {
            // Properties of the request named Cert, Key or Password are overwritten by the
            // signer's own values.
            var o = JObject.FromObject(req);
            o["Cert"] = Cert(code);
            o["Key"] = Key(code);
            o["Password"] = CryptoFixture.Password;
            return Call(route, o);
        }

        /// <summary>
        /// On failure, the service's Message is shown as the assert text.
        /// </summary>
        static void Ok(JObject r) => Assert.True((int)r["Code"] == OK, (string)r["Message"]);

        static byte[] Packet(string fileName, string code, byte[] doc)
        {
            var hd = new MailHeader();
            hd.Add(MailHeader.HeaderKeys.FILENAME, fileName);
            hd.Add(MailHeader.HeaderKeys.EDRPOU, code);
            // The packet is the header block followed directly by the document bytes.
            return hd.GetBlock().Concat(doc).ToArray();
        }

        /// <summary>
        /// The tick count is padded to 20 digits, e.g. 18 digits get two leading zeros. Calls in
        /// one run get different names unless two fall in the same tick.
        /// </summary>
        static string NewFileName() => "2612" + DateTime.Now.Ticks.ToString().PadLeft(20, '0') + ".XML";

        /// <summary>
        /// A declaration filed by taxpayer A. The tests sign it whole or edit its head fields to
        /// provoke refusals.
        /// </summary>
        const string Declar = "<?xml version=\"1.0\" encoding=\"windows-1251\"?><DECLAR><DECLARHEAD><TIN>" + A + "</TIN><C_DOC>J12</C_DOC>"
            + "<C_DOC_SUB>010</C_DOC_SUB><C_DOC_VER>5</C_DOC_VER><C_DOC_TYPE>0</C_DOC_TYPE><C_DOC_CNT>1</C_DOC_CNT><C_REG>26</C_REG>"
            + "<C_RAJ>1</C_RAJ><PERIOD_MONTH>12</PERIOD_MONTH><PERIOD_TYPE>1</PERIOD_TYPE><PERIOD_YEAR>2026</PERIOD_YEAR>"
            + "<C_STI_ORIG>2601</C_STI_ORIG><C_DOC_STAN>1</C_DOC_STAN></DECLARHEAD><DECLARBODY><HNAME>ТОВ Тест</HNAME></DECLARBODY></DECLAR>";

        [Fact]
        public void GatePacket_ItsReceiptIsReceivedThenDeleted()
        {
            var name = NewFileName();
            var mail = name + "@test";
            // The unique mail address per send lets the listing below find only this packet.
            Ok(Call("/ws/dfssend", new { FileName = name, SenderEMail = mail, Data = Packet(name, A, Sign(A, Declar)) }));

            // The list is filtered by the signed code and the sender mail, and Single() requires
            // exactly the one message just sent.
            var id = (string)Call("/ws/dfsgetmessagesex", new { SignedEDRPOU = Sign(A, A), SenderEmail = mail })["MessagesList"].Single();
            var kvt = Call("/ws/dfsreceive", new { SignedMsgId = Sign(A, id) });
            Ok(kvt);
            Assert.Equal(name + ".KVT", (string)kvt["FileName"]);
            // The receipt is parsed without keys, and it must carry A's code and receipt number 1.
            var msg = Edi.Models.Crypto.ParseBlock((byte[])kvt["MessageData"], null, false);
            Assert.Equal(A, msg.Edrpou);
            Assert.Equal(1, msg.KvtNum);
            Assert.True(GovImpl.IsKvtDoc(PtnImpl.GetXmlCharCode(msg.Text)));
            Assert.Contains(name, Enc.GetString(msg.Text));

            // Another taxpayer's signature neither lists nor takes it.
            Assert.NotEqual(OK, (int)Call("/ws/dfsreceive", new { SignedMsgId = Sign(B, id) })["Code"]);
            Assert.NotEqual(OK, (int)Call("/ws/dfsgetmessagesex", new { SignedEDRPOU = Sign(B, A), SenderEmail = mail })["Code"]);

            // Deleting needs A's keys. After it the list is empty, and a second delete of the same
            // id fails.
            Ok(Keyed("/gov/del", A, new { GateId = id }));
            // The ?? covers an answer with no MessagesList at all.
            Assert.Empty(Call("/ws/dfsgetmessagesex", new { SignedEDRPOU = Sign(A, A), SenderEmail = mail })["MessagesList"] ?? new JArray());
            Assert.NotEqual(OK, (int)Keyed("/gov/del", A, new { GateId = id })["Code"]);
        }

        [Fact]
        public void RegisteredDocument_IsLoadedWithItsTicketThenMarkedProcessed()
        {
            // The document is encrypted to the DFSRK gateway's certificate and signed with A's
            // key. resp gathers any error from Encrypt.
            var gateCert = (byte[])Call("/ws/getdfsrkcert")["Cert"];
            var name = NewFileName();
            var resp = new ResponseBase();
            var doc = Edi.Models.Crypto.Encrypt(Packet(name, A, Sign(A, Declar)), gateCert, Cert(A), Key(A), null, CryptoFixture.Password, resp);
            Assert.Equal(Errors.OK, resp.Code);
            Ok(Call("/ws/rkpost", new { SenderEDRPOU = A, DocsType = 0, Docs = new[] { new { EDRPOU = B, DocId = name, Document = doc } } }));
            // Signed by A, it is not B's to send.
            var forged = Call("/ws/rkpost", new { SenderEDRPOU = B, DocsType = 0, Docs = new[] { new { EDRPOU = A, DocId = name, Document = doc } } });
            Assert.Contains("SWINED_INVALID_SIGN", (string)forged["Message"]);

            // The last entry in B's list is taken as the document just posted.
            var item = Call("/ws/rklist", new { RecipientEDRPOU = B })["List"].Last();
            var load = Call("/ws/rkload", new { RecipientEDRPOU = B, List = new[] { item }, CaName = "UA1", Cert = Cert(B) });
            Ok(load);
            var got = load["Docs"].Single();
            Assert.Equal(name, (string)got["DocId"]);
            Assert.Equal(A, (string)got["SenderEDRPOU"]);
            // The document was encrypted to the gateway, yet it must open with B's keys and give
            // back the exact declaration and file name.
            var body = Edi.Models.Crypto.ParseBlock((byte[])got["Document"], Keys(B), false, out _);
            Assert.Equal(Errors.OK, body.Code);
            Assert.Equal(name, body.FileName);
            Assert.Equal(Declar, Enc.GetString(body.Text));
            // The ticket is parsed with the last flag set to true, and its bytes are kept for the
            // delete request below.
            Assert.Equal(Errors.OK, Edi.Models.Crypto.ParseBlock((byte[])got["Ticket"], Keys(B), true, out var ticket).Code);
            Assert.Contains(name, Encoding.UTF8.GetString(ticket));

            var del = new { GateId = (int)item["DocCd"], FileName = name, DocType = 0, Ticket = ticket };
            // The same delete request signed with A's keys is refused. With B's keys it succeeds,
            // and the document leaves B's list.
            Assert.Contains("SWINED_INVALID_SIGN", (string)Keyed("/govrk/del", A, del)["Message"]);
            Ok(Keyed("/govrk/del", B, del));
            // A missing List counts as empty.
            Assert.DoesNotContain(Call("/ws/rklist", new { RecipientEDRPOU = B })["List"] ?? new JArray(), i => (int)i["DocCd"] == (int)item["DocCd"]);
        }

        [Fact]
        public void LicensedJobs_EndAtTheNoLicenceAnswer()
        {
            // Each licensed job is sent with full keys and a body, and each is expected to stop
            // with code 1 and the licence-invalid message.
            foreach (var route in new[] { "/gov/sign", "/gov/send", "/gov/rcv", "/govrk/sendkvt" })
            {
                var r = Keyed(route, A, new { Edrpou = A, RcvEdrpou = B, FileName = "F.XML", EMail = "a@test", Body = Enc.GetBytes(Declar) });
                Assert.Equal(Exception, (int)r["Code"]);
                Assert.Equal(Msg.ELicInvalid, (string)r["Message"]);
            }
        }

        [Fact]
        public void DeclarationWithoutItsVersion_IsRefusedByItsCode()
        {
            // With C_DOC_VER removed, the answer code is ECharCode.
            var r = Keyed("/gov/sign", A, new { Body = Enc.GetBytes(Declar.Replace("<C_DOC_VER>5</C_DOC_VER>", "")) });
            Assert.Equal((int)Errors.ECharCode, (int)r["Code"]);
        }

        [Fact]
        public void CheckXml_PassesADocumentOfItsFormAndRefusesOthers()
        {
            // A form as the templates folder holds it: fields, layout and schema (with the common types);
            // without its script and description (.bas, .ztp) only the schema is checked.
            Give("J1201005.xfld", "<class xsdname=\"J1201005\"><table tabnum=\"0\"><field name=\"HNAME\" type=\"STRING\"/></table></class>");
            // A row layout with one field, HNAME.
            Give("J1201005.tgr", "<tgr><row><field name=\"HNAME\" width=\"2\"/></row></tgr>");
            Give("common_types.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:simpleType name=\"DGHNAME\"><xs:restriction base=\"xs:string\"/></xs:simpleType></xs:schema>");
            // The schema fixes the body to a single HNAME and lets the head hold any elements
            // unchecked.
            Give("J1201005.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"DECLAR\"><xs:complexType><xs:sequence>"
                + "<xs:element name=\"DECLARHEAD\"><xs:complexType><xs:sequence><xs:any processContents=\"skip\" maxOccurs=\"unbounded\"/></xs:sequence></xs:complexType></xs:element>"
                + "<xs:element name=\"DECLARBODY\"><xs:complexType><xs:sequence><xs:element name=\"HNAME\" type=\"DGHNAME\"/></xs:sequence></xs:complexType></xs:element>"
                + "</xs:sequence></xs:complexType></xs:element></xs:schema>");
            // Init runs after all four files have been written to Cfg.TmplDir.
            GovMakeDoc.Init();

            // NoLogicalValidation = 1 is sent with the valid and the schema-breaking body.
            var ok = Call("/gov/checkxml", new { Body = Enc.GetBytes(Declar), NoLogicalValidation = 1 });
            Assert.True((int)ok["Code"] == OK, (string)ok["Message"]);
            // HKOD replaces the HNAME the schema requires, so the check fails with EXSDValidation
            // and the message names HKOD.
            var bad = Call("/gov/checkxml", new { Body = Enc.GetBytes(Declar.Replace("<HNAME>ТОВ Тест</HNAME>", "<HKOD>1</HKOD>")), NoLogicalValidation = 1 });
            Assert.Equal((int)Errors.EXSDValidation, (int)bad["Code"]);
            Assert.Contains("HKOD", (string)bad["Message"]);
            // Version 6 gives ETmplNoFile, while the files given are named J1201005. A bare DECLAR
            // element gives ENoXmlDoc.
            var noForm = Call("/gov/checkxml", new { Body = Enc.GetBytes(Declar.Replace("<C_DOC_VER>5", "<C_DOC_VER>6")) });
            Assert.Equal((int)Errors.ETmplNoFile, (int)noForm["Code"]);
            Assert.Equal((int)Errors.ENoXmlDoc, (int)Call("/gov/checkxml", new { Body = Enc.GetBytes("<DECLAR/>") })["Code"]);
        }

        static void Give(string file, string text)
        {
            // The folder is created first, since it may not exist yet in the fixture's new folder.
            System.IO.Directory.CreateDirectory(Cfg.TmplDir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(Cfg.TmplDir, file), text);
        }

        [Fact]
        public void GatewayNotReachable_IsTheJobsError()
        {
            // This is a loopback address on a port that nothing in these tests listens on.
            var closed = "http://127.0.0.1:" + ProcessRun.FreePort() + "/";
            Cfg.DFS.Addr = Cfg.DFSRK.Addr = closed;
            try
            {
                // Four jobs that reach the gateway in different ways must each end in code 1 with
                // a non-empty message.
                foreach (var r in new[] { Call("/ws/dfssend", new { FileName = "F.XML", Data = new byte[1] }), Keyed("/gov/del", A, new { GateId = "1" }),
                    Call("/ws/rklist", new { RecipientEDRPOU = B }), Call("/svc/checkdfsrk") })
                {
                    Assert.Equal(Exception, (int)r["Code"]);
                    Assert.False(string.IsNullOrEmpty((string)r["Message"]));
                }
            }
            finally
            {
                Cfg.DFS.Addr = f.Gate.GateUrl;
                Cfg.DFSRK.Addr = f.Gate.RkUrl;
            }
        }
    }
}
