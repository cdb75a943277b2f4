/*
 * Tests the crypto layer by direct calls, with no HTTP service in between. The class fixture
 * initializes UniCryptWrapper from x64/crypt.ini with a fresh root folder. It then makes two keys,
 * posts their PKCS#10 requests to the shared authority, and keeps the returned certificates. The
 * tests cover signing and verification, splitting and rejoining signatures, encryption and
 * decryption, certificate fields, key checks, keys on a carrier, a signer-name check, and parsing
 * a container that has no XML item. Issue is public so other tests can get further certificates,
 * optionally from another authority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;
using LibEdi.Service.Models.Xchg;
using Xunit;

namespace Tests.Crypto
{
    /// <summary>
    /// The crypto library (the stand-in UniCryptD from x64/ beside the tests) loaded by
    /// UniCryptWrapper.Init, and two keys with certificates made for the tests: each key and its
    /// request by the wrapper, the certificate by the CA stand-in run in-process.
    /// </summary>
    public class CryptoFixture : IDisposable
    {
        public const string Password = "test-password";
        public readonly CaServer.Server Ca;
        public readonly byte[] Key1, Cert1, Key2, Cert2;

        // One CA for the whole run: the crypto library keeps the first root store it reads and the
        // OCSP and timestamp hosts it has used, so every fixture's certificates come from one CA.
        static readonly Lazy<CaServer.Server> SharedCa = new Lazy<CaServer.Server>(() =>
        {
            // Lazy starts the authority on the first Value and returns that same instance
            // afterward.
            var ca = new CaServer.Server(ProcessRun.FreePort(), Path.Combine(ProcessRun.NewFolder(), "ca"));
            ca.Start();
            return ca;
        });

        public CryptoFixture()
        {
            // A new folder whose "root" subfolder is handed to Init as the root store.
            var dir = ProcessRun.NewFolder();
            Ca = SharedCa.Value;
            var cryptDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");
            // Init must succeed, otherwise every test in the class fails here.
            Assert.True(UniCryptWrapper.Init(Path.Combine(cryptDir, "crypt.ini"), cryptDir, Path.Combine(dir, "root"), false));
            (Key1, Cert1) = Issue("Петренко Петро", "12345678", "1234567890");
            (Key2, Cert2) = Issue("Іваненко Іван", "87654321", "0987654321");
        }

        /// <summary>A key and its certificate, issued by the given CA (the shared one by default).</summary>
        public (byte[], byte[]) Issue(string name, string edrpou, string drfo, CaServer.Server ca = null)
        {
            var info = new UAReqInfo { Name = name, OrganizationName = "ТОВ Тест", EDRPOU = edrpou, DRFO = drfo, Email = "test@example.com", Obl = "Київська" };
            // Zero means success. The new key and its request come back through out parameters;
            // the other outputs are ignored.
            Assert.Equal(0, UniCryptWrapper.CreateSimpleCertRequest(9, info, Password, out var key, out var request, out _, out _, out _, false, false));
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/pkcs10";
                // The request is posted as application/pkcs10, and the response body is the issued
                // certificate. With no authority given, the shared one issues it.
                return (key, wc.UploadData((ca ?? Ca).Url, request));
            }
        }

        public void Dispose()
        {
        }
    }

    public class CryptoTests : IClassFixture<CryptoFixture>
    {
        readonly CryptoFixture f;
        static readonly byte[] Data = Encoding.UTF8.GetBytes("<DECLAR>документ</DECLAR>");

        public CryptoTests(CryptoFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void SignedDataVerifiesAndAChangedOneDoesNot()
        {
            // An attached signature: Data is embedded in the result, which is why IndexOf can find
            // it.
            Assert.Equal(0, UniCryptWrapper.MakeSign(Data, out var signed, f.Key1, null, f.Cert1, CryptoFixture.Password, false, 0L, null, false, true, PrgInteropMode.PrgNone, true));
            Assert.Equal(0, UniCryptWrapper.CadesSignVerify(signed));

            // Flipping the lowest bit of the first embedded data byte must make verification fail.
            var i = IndexOf(signed, Data);
            signed[i] ^= 1;
            Assert.NotEqual(0, UniCryptWrapper.CadesSignVerify(signed));
        }

        [Fact]
        public void SignaturesSplitOffAndPutBack()
        {
            UniCryptWrapper.MakeSign(Data, out var signed, f.Key1, null, f.Cert1, CryptoFixture.Password, false, 0L, null, false, true, PrgInteropMode.PrgNone, true);
            // Splits the signed message into the data (Body) and its signatures (Signs).
            var split = Edi.Models.Crypto.P7SFromSign(null, new P7SFromSignReq { Body = signed });
            Assert.Equal(Data, split.Body);

            // Joining the same parts again gives a message that verifies.
            var joined = Edi.Models.Crypto.SignFromP7S(null, new SignFromP7SReq { Body = split.Body, Signs = split.Signs });
            Assert.Equal(Errors.OK, joined.Code);
            Assert.Equal(0, UniCryptWrapper.CadesSignVerify(joined.Body));
            // Plain data has no signature to split off, so the result is ENoSign.
            Assert.Equal(Errors.ENoSign, Edi.Models.Crypto.P7SFromSign(null, new P7SFromSignReq { Body = Data }).Code);
        }

        [Fact]
        public void EncryptedDataDecryptsForTheRecipientOnly()
        {
            var resp = new ResponseBase();
            // Encrypts from Cert1's key for the holder of Cert2. Errors are reported through resp
            // rather than thrown.
            var envelope = Edi.Models.Crypto.Encrypt(Data, f.Cert2, f.Cert1, f.Key1, null, CryptoFixture.Password, resp);
            Assert.True(resp.Code == Errors.OK, resp.Code + " " + resp.Message);

            // The recipient's certificate, key and password open the envelope. resp is reused, so
            // each assertion reads the code of the call just before it.
            var data = Edi.Models.Crypto.Decrypt(envelope, f.Cert1, new CertKeyList { new CertKeyListItem { Cert = f.Cert2, Key = f.Key2, Password = CryptoFixture.Password } }, resp);
            Assert.True(resp.Code == Errors.OK, resp.Message);
            Assert.Equal(Data, data);

            // Cert1's own key is not a recipient's key, so the same envelope fails to open.
            Edi.Models.Crypto.Decrypt(envelope, f.Cert1, new CertKeyList { new CertKeyListItem { Cert = f.Cert1, Key = f.Key1, Password = CryptoFixture.Password } }, resp);
            Assert.NotEqual(Errors.OK, resp.Code);
        }

        [Fact]
        public void CertificateFieldsReadBack()
        {
            // Info is a nullable value; .Value fails the test if no certificate info came back.
            var info = Edi.Models.Crypto.GetCertInfo(null, new GetCertInfoReq { Cert = f.Cert1 }).Info.Value;
            Assert.Equal("Петренко Петро", info.subjectCN);
            Assert.Equal("ТОВ Тест", info.subjectO);
            Assert.Equal("12345678", info.EDRPOU);
            Assert.Equal("1234567890", info.DRFO);
            Assert.Equal("Київська", info.Obl);
            // Issued certificates name the authority's OCSP URL, which the OCSP checks rely on.
            Assert.Equal(f.Ca.OcspUrl, info.accessOCSP);
            Assert.True(Edi.Models.Crypto.IsSertForSign(info) && Edi.Models.Crypto.IsSertForCrypt(info));
        }

        [Fact]
        public void CertificateRequestNamesBothRequestsByTheKeyOfTheCertificate()
        {
            var info = new UAReqInfo { Name = "Петренко Петро", OrganizationName = "ТОВ Тест", EDRPOU = "12345678", DRFO = "1234567890" };
            // Both key identifier outputs must equal the subject key identifier of the certificate
            // issued for this request.
            Assert.Equal(0, UniCryptWrapper.CreateSimpleCertRequest(9, info, CryptoFixture.Password, out _, out var request, out var keyId1, out _, out var keyId2, true, false));
            byte[] cert;
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/pkcs10";
                cert = wc.UploadData(f.Ca.Url, request);
            }
            var keyId = Edi.Models.Crypto.GetCertInfo(null, new GetCertInfoReq { Cert = cert }).Info.Value.subjectKeyIdentifier;
            Assert.Equal(keyId, keyId1);
            Assert.Equal(keyId, keyId2);
        }

        /// <summary>
        /// Right password and key give OK. A wrong password gives ECryptBadPassword. A key that
        /// belongs to the other certificate gives ECryptSkNotMatch.
        /// </summary>
        [Theory]
        [InlineData(CryptoFixture.Password, false, Errors.OK)]
        [InlineData("wrong", false, Errors.ECryptBadPassword)]
        [InlineData(CryptoFixture.Password, true, Errors.ECryptSkNotMatch)]
        public void KeyCheckMapsPasswordAndMismatch(string password, bool otherKey, Errors expected)
        {
            var resp = Edi.Models.Crypto.CheckCertKey(null, new CheckCertKeyReq { Cert = f.Cert1, Key = otherKey ? f.Key2 : f.Key1, Password = password });
            Assert.Equal(expected, resp.Code);
        }

        [Fact]
        public void KeyOnACarrierIsListedFoundAndChecked()
        {
            // The folder under x64/tokens acts as a carrier. Its name becomes the token serial
            // number.
            var carrier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64", "tokens", "TEST" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carrier);
            try
            {
                var keyId = Edi.Models.Crypto.GetCertInfo(null, new GetCertInfoReq { Cert = f.Cert1 }).Info.Value.subjectKeyIdentifier;
                File.WriteAllBytes(Path.Combine(carrier, keyId + ".key"), f.Key1);
                // Single fails the test unless exactly one listed token carries this folder's
                // name.
                var t = Edi.Models.Crypto.EnumTokens(null, null).Tokens.Single(x => x.TokenSerialNumber == Path.GetFileName(carrier));
                // The token id is rebuilt from the listed provider, slot and serial.
                var token = new CryptoTokenId { ProviderName = t.ProviderName, SlotId = t.SlotId, TokenSerialNumber = t.TokenSerialNumber };

                // The carrier lists exactly one key, and its id is the key identifier used for the
                // file name.
                Assert.Equal(keyId, Edi.Models.Crypto.EnumTokenKeys(null, token).Keys.Single().KeyId);
                Assert.Equal(Errors.OK, Edi.Models.Crypto.NamedKeyExists(null, new CryptoNamedKeyExistsReq { Token = token, Cert = f.Cert1 }).Code);
                Assert.Equal(Errors.EKeyAbsent, Edi.Models.Crypto.NamedKeyExists(null, new CryptoNamedKeyExistsReq { Token = token, Cert = f.Cert2 }).Code);
                Assert.Equal(Errors.OK, Edi.Models.Crypto.CheckCertKey(null, new CheckCertKeyReq { Cert = f.Cert1, Token = token, Password = CryptoFixture.Password }).Code);
                // A key not on the carrier is the carrier's error, not a signing one.
                Assert.Equal(Errors.ECryptBadPassword, Edi.Models.Crypto.CheckCertKey(null, new CheckCertKeyReq { Cert = f.Cert2, Token = token, Password = CryptoFixture.Password }).Code);
            }
            finally
            {
                Directory.Delete(carrier, true);
            }
        }

        [Fact]
        public void PersonsCertificateWithoutEdrpouIsCheckedByName()
        {
            // A certificate issued with empty EDRPOU and DRFO values.
            var (_, cert) = f.Issue("Петренко Петро", "", "");
            // A minimal report whose VO_NAME row takes the name through {0}.
            var doc = "<ZVIT><ORG><CARD><DOCUMENT><ROW NAME=\"VO_NAME\" LINE=\"0\" TAB=\"0\"><VALUE>{0}</VALUE></ROW></DOCUMENT></CARD></ORG></ZVIT>";
            // A name matching the certificate's subject passes; a different name gives
            // ESignNoVoCert.
            Assert.Equal(Errors.OK, Edi.Models.Crypto.CheckVoName(cert, Encoding.UTF8.GetBytes(string.Format(doc, "Петренко Петро"))).Code);
            Assert.Equal(Errors.ESignNoVoCert, Edi.Models.Crypto.CheckVoName(cert, Encoding.UTF8.GetBytes(string.Format(doc, "Іваненко Іван"))).Code);
        }

        [Fact]
        public void ExchangeContainerWithoutAnXmlItemEndsTheParse()
        {
            byte[] block;
            using (var ms = new MemoryStream())
            {
                // A container with a single attachment item and no XML item.
                EdiMessage.ToStream(ms, new[] { new EdiMessageItem { ItemType = EdiMsgItemType.DOC_ATTACHMENT, Body = Data, Header = new Dictionary<string, string>() } });
                block = ms.ToArray();
            }

            // Run on a task with a 20-second wait, so a parse that never ends fails the test
            // instead of hanging it. WaitAny returns 0 when the task finished and -1 on timeout.
            var parse = Task.Run(() => Edi.Models.Crypto.ParseBlock(block, null, false));
            Assert.True(Task.WaitAny(new Task[] { parse }, TimeSpan.FromSeconds(20)) == 0, "ParseBlock did not end");
            // The parse must end with an exception.
            Assert.True(parse.IsFaulted);
            // With no XML item to check, the OCSP check ends with ENoSign.
            var check = Task.Run(() => Edi.Models.Crypto.CheckSignsByOcsp(block));
            Assert.True(Task.WaitAny(new Task[] { check }, TimeSpan.FromSeconds(20)) == 0, "CheckSignsByOcsp did not end");
            Assert.Equal(Errors.ENoSign, check.Result.Code);
        }

        /// <summary>
        /// Returns the first offset where part occurs in buf. It tries offsets 0 to buf.Length −
        /// part.Length; for a 10-byte buf and a 3-byte part that is 0 to 7. First throws if part
        /// does not occur.
        /// </summary>
        static int IndexOf(byte[] buf, byte[] part)
        {
            return Enumerable.Range(0, buf.Length - part.Length + 1).First(i => buf.Skip(i).Take(part.Length).SequenceEqual(part));
        }
    }
}
