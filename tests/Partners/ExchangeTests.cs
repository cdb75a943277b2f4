using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Edi.SDOService;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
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
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            _Server = new SdoServer.Program(new[] { Url }, null);
            new Thread(_Server.Run) { IsBackground = true }.Start();
        }

        public SdoWebServices Client() => new SdoWebServices { Url = Url + "SdoWebServices.asmx" };

        public void Dispose() => _Server.Stop();
    }

    /// <summary>A taxpayer with its certificate (organization identifier UA-code) and key.</summary>
    class Party
    {
        public readonly string Code;
        readonly X509Certificate _Cert;
        readonly AsymmetricKeyParameter _Key;

        public Party(string code)
        {
            Code = code;
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var kp = g.GenerateKeyPair();
            _Key = kp.Private;
            var name = new X509Name(new System.Collections.ArrayList { X509Name.CN, new DerObjectIdentifier("2.5.4.97") }, new System.Collections.ArrayList { "Org " + code, "UA-" + code });
            var cg = new X509V3CertificateGenerator();
            cg.SetSerialNumber(BigInteger.One);
            cg.SetIssuerDN(name);
            cg.SetSubjectDN(name);
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            cg.SetNotAfter(DateTime.UtcNow.AddDays(1));
            cg.SetPublicKey(kp.Public);
            _Cert = cg.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", _Key));
        }

        /// <summary>An attached signature in the crypto library's older wrapping ("UA1_SIGN\0", length).</summary>
        public byte[] Sign(byte[] data)
        {
            var g = new CmsSignedDataGenerator();
            g.AddSigner(_Key, _Cert, CmsSignedGenerator.DigestSha256);
            g.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { _Cert })));
            var der = g.Generate(new CmsProcessableByteArray(data), true).GetEncoded();
            return Encoding.ASCII.GetBytes("UA1_SIGN\0").Concat(BitConverter.GetBytes(der.Length)).Concat(der).ToArray();
        }

        public byte[] Id() => Sign(Encoding.UTF8.GetBytes(Code + "@@" + DateTime.UtcNow.ToString("s") + "Z"));
    }

    /// <summary>
    /// The exchange as the service's SOAP proxy sees it: documents one code sends reach the code
    /// they go to, answers go back, deletes and refusals change what is stored.
    /// </summary>
    public class ExchangeTests : IClassFixture<SdoFixture>
    {
        readonly SdoFixture _Sdo;
        readonly Party _A = new Party("11111111"), _B = new Party("22222222");

        public ExchangeTests(SdoFixture sdo)
        {
            _Sdo = sdo;
            List(_B);
        }

        /// <summary>A transport header with its payload, as PtnImpl.MakeBlock writes it.</summary>
        static byte[] Block(string header, byte[] payload = null)
        {
            var enc = Encoding.GetEncoding(1251);
            var h = enc.GetBytes(header.Replace(";", "\r\n"));
            return enc.GetBytes("ZPOSTTRANSPORTABLE\0").Concat(BitConverter.GetBytes(h.Length + 1)).Concat(h).Concat(new byte[1]).Concat(payload ?? new byte[0]).ToArray();
        }

        static string Header(byte[] block)
        {
            return Encoding.GetEncoding(1251).GetString(block, 23, BitConverter.ToInt32(block, 19)).Replace("\r\n", ";");
        }

        Message[] List(Party who)
        {
            int r = _Sdo.Client().ReceiveAllVerDt(who.Id(), Block("DOC_TYPE=100;EDRPOU=" + who.Code + ";VER_DATA=-1"), out var msgs, out _, out _, out var err, out _);
            Assert.True(r == 0, err);
            return msgs ?? new Message[0];
        }

        int Send(Party from, string header, byte[] payload, out string err, out long ver)
        {
            return _Sdo.Client().SendUrl(from.Id(), Block(header, payload), null, out err, out ver, out _);
        }

        string SendDoc()
        {
            var file = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
            Assert.Equal(0, Send(_A, "DOC_TYPE=1;FILENAME=" + file + ";EDRPOU=11111111;RCV_EDRPOU=22222222", new byte[] { 1, 2, 3 }, out _, out _));
            return file;
        }

        [Fact]
        public void Document_ReachesTheAddressee_AndItsReceiptGoesBack()
        {
            var file = SendDoc();
            var doc = List(_B).Single(m => m.FileName == file);
            Assert.Contains("EDRPOU=11111111;RCV_EDRPOU=22222222;REQ_DCTP=1;", Header(doc.Body));
            Assert.Equal(new byte[] { 1, 2, 3 }, doc.Body.Skip(doc.Body.Length - 3));
            var ver = Header(doc.Body).Split(';').First(f => f.StartsWith("VER_DATA=")).Substring(9);

            Assert.Equal(0, Send(_B, "DOC_TYPE=2;FILENAME=" + file + ";ANSWERID=K" + file + ";EDRPOU=22222222;RCV_EDRPOU=11111111;VER_DATA=" + ver, new byte[] { 9 }, out _, out _));
            var kvt = List(_A).Single(m => m.FileName == "K" + file);
            // The answer's header names the document's sender and receiver, as the document's does.
            Assert.Contains("FILENAME=" + file + ";ANSWERID=K" + file + ";EDRPOU=11111111;RCV_EDRPOU=22222222;", Header(kvt.Body));

            Assert.Equal(0, _Sdo.Client().SendWebDoc(file, new Contact[0], out var url));
            Assert.Equal(0, _Sdo.Client().ReceiveWebDoc(url.Substring(url.LastIndexOf('/') + 1), out var data, out var kvts, out _, out _));
            Assert.Equal(kvt.Body.Length, Assert.Single(kvts).Length);
        }

        [Fact]
        public void Answer_ToAChangedDocument_OrFromNoParty_IsRefused()
        {
            var file = SendDoc();
            Assert.Equal(0, Send(_B, "DOC_TYPE=3;FILENAME=" + file + ";ANSWERID=K1" + file + ";EDRPOU=22222222;RCV_EDRPOU=11111111", null, out _, out var ver));
            Assert.Equal(unchecked((int)0x83000050), Send(_B, "DOC_TYPE=3;FILENAME=" + file + ";ANSWERID=K2" + file + ";EDRPOU=22222222;RCV_EDRPOU=11111111;VER_DATA=" + (ver - 1), null, out _, out _));
            var c = new Party("33333333");
            List(c);
            Assert.Equal(unchecked((int)0x8300002A), Send(c, "DOC_TYPE=3;FILENAME=" + file + ";ANSWERID=K3" + file + ";EDRPOU=33333333;RCV_EDRPOU=11111111", null, out _, out _));
        }

        [Fact]
        public void Delete_TakesTheDocumentOutOfTheCallersMailbox_Once()
        {
            var file = SendDoc();
            var del = "DOC_TYPE=2;FILENAME=" + file + ";EDRPOU=22222222;RCV_EDRPOU=22222222";
            // The receipt must come from the owner of the identity that sends it.
            Assert.Equal(unchecked((int)0x83000035), _Sdo.Client().Send(_A.Id(), _B.Sign(Block(del)), out _));
            Assert.Equal(0, _Sdo.Client().Send(_B.Id(), _B.Sign(Block(del)), out _));
            Assert.DoesNotContain(List(_B), m => m.FileName == file);
            Assert.Equal(unchecked((int)0x8300002A), _Sdo.Client().Send(_B.Id(), _B.Sign(Block(del)), out var err));
            Assert.Contains(file, err);
        }

        [Fact]
        public void Document_ForACodeThatIsNotRegistered_IsRefused()
        {
            Assert.Equal(unchecked((int)0x8300001D), Send(_A, "DOC_TYPE=1;FILENAME=X.XML;EDRPOU=11111111;RCV_EDRPOU=99999999", new byte[1], out var err, out _));
            Assert.Contains("99999999", err);
        }
    }
}
