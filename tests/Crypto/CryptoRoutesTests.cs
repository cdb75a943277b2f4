/*
 * Exercises the service's crypto routes over HTTP, using a class fixture that joins a running
 * ServiceFixture to CryptoFixture's keys and shared authority. The fixture replaces
 * UniCryptWrapper's server-request hook with the service's own implementation, loaded by
 * reflection. It also writes the authority certificate into the root folder and reloads the root
 * cache, so the service accepts certificates from that authority. Each test posts JSON through
 * Call and compares the Result or Code field of the reply with 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Tests.Service;
using Xunit;

namespace Tests.Crypto
{
    /// <summary>
    /// The running service with the crypto as its start sets it up: the certificate authority's
    /// requests through the service's own UniCryptSrvReq, the CA's certificate in the root store.
    /// </summary>
    public sealed class CryptoRoutesFixture : IDisposable
    {
        public readonly ServiceFixture Svc = new ServiceFixture();
        public readonly CryptoFixture Keys = new CryptoFixture();

        public CryptoRoutesFixture()
        {
            // The type is found by name in the Edi assembly. Passing true lets Activator use a
            // non-public constructor.
            LibEdi.UniCryptWrapper.CryptSrvReq = (LibEdi.IUniCryptSrvReq)Activator.CreateInstance(Assembly.Load("Edi").GetType("Edi.UniCryptSrvReq", true), true);
            Directory.CreateDirectory(LibEdi.Cfg.CrtRoot);
            File.WriteAllBytes(Path.Combine(LibEdi.Cfg.CrtRoot, "ca.cer"), Keys.Ca.CaCert.GetEncoded());
            // The cache is reloaded after the file is written, so the new root is in it before any
            // route runs.
            LibEdi.Service.Models.CertsRootCache.Reload();
        }

        public void Dispose()
        {
            Keys.Dispose();
            Svc.Dispose();
        }
    }

    /// <summary>The server-token (/st/*) and certificate-authority (/cs/*) jobs through the running service.</summary>
    public class CryptoRoutesTests : IClassFixture<CryptoRoutesFixture>
    {
        const int OK = 0;
        /// <summary>
        /// UTF-8 XML with non-ASCII text. The signing test searches the signed bytes for this exact
        /// sequence.
        /// </summary>
        static readonly byte[] Data = Encoding.UTF8.GetBytes("<DECLAR>документ</DECLAR>");
        readonly CryptoRoutesFixture f;

        public CryptoRoutesTests(CryptoRoutesFixture fixture)
        {
            f = fixture;
        }

        JObject Call(string route, object req = null) => f.Svc.Call(route, req);

        /// <summary>
        /// The subject key identifier reported by /getcertinfo. It names the key file on a carrier
        /// and the KeyId sent in requests.
        /// </summary>
        string KeyId(byte[] cert) => (string)Call("/getcertinfo", new { Cert = cert })["Info"]["subjectKeyIdentifier"];

        [Fact]
        public void ServerTokenSignsAndEncryptsWithTheKeyOnACarrier()
        {
            // A unique folder under x64/tokens acts as a carrier. Its folder name is what the
            // token list reports as the serial number.
            var carrier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64", "tokens", "ST" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(carrier);
            try
            {
                // The key file is named "<key identifier>.key", which lets a named-key lookup find
                // it.
                File.WriteAllBytes(Path.Combine(carrier, KeyId(f.Keys.Cert1) + ".key"), f.Keys.Key1);
                // Single fails the test unless exactly one listed token has this folder's name.
                var t = Call("/st/dongles_enumtokens")["Tokens"].Single(x => (string)x["TokenSerialNumber"] == Path.GetFileName(carrier));
                // As a client sends the service's carrier (listed as remote): its keys found by name.
                var token = new { ProviderName = (string)t["ProviderName"], SlotId = (int)t["SlotId"], TokenSerialNumber = (string)t["TokenSerialNumber"], UseNamedKeys = true, RemoteSlot = true };
                // The key for Cert1 is on the carrier and the key for Cert2 is not. Matching the
                // secret key against a certificate succeeds only for Cert1.
                Assert.Equal(OK, (int)Call("/st/callnamedkeyexists", new { Token = token, KeyId = KeyId(f.Keys.Cert1) })["Code"]);
                Assert.NotEqual(OK, (int)Call("/st/callnamedkeyexists", new { Token = token, KeyId = KeyId(f.Keys.Cert2) })["Code"]);
                Assert.Equal(OK, (int)Call("/st/checkskmatchcert", new { Token = token, CertBuf = f.Keys.Cert1, Pwd = CryptoFixture.Password })["Result"]);
                Assert.NotEqual(OK, (int)Call("/st/checkskmatchcert", new { Token = token, CertBuf = f.Keys.Cert2, Pwd = CryptoFixture.Password })["Result"]);

                // Signed on the carrier, read back by the service with its signer; a changed byte fails the check.
                var sign = Call("/st/makesign", new { InBuf = Data, Token = token, CertBuf = f.Keys.Cert1, Password = CryptoFixture.Password, CadesSign = true });
                Assert.Equal(OK, (int)sign["Result"]);
                var signed = (byte[])sign["OutBuf"];
                var parsed = Call("/parsemessage", new { Body = signed });
                Assert.Equal(Data, (byte[])parsed["Text"]);
                Assert.Equal("Петренко Петро", (string)parsed["Signers"].Single()["CertInfo"]["subjectCN"]);
                // Finds the first offset where the plain data appears inside the attached
                // signature and flips its lowest bit.
                signed[Enumerable.Range(0, signed.Length).First(i => signed.Skip(i).Take(Data.Length).SequenceEqual(Data))] ^= 1;
                Assert.NotEqual(OK, (int)Call("/parsemessage", new { Body = signed })["Code"]);

                // Encrypted by the carrier's key for two recipients; the second opens it with its key file.
                var enc = Call("/st/crypt_multi_encryptstream", new { InBuf = Data, RcpCerts = new[] { f.Keys.Cert2, f.Keys.Cert1 }, CertSignerBuf = f.Keys.Cert1, Token = token, Pwd = CryptoFixture.Password, CadesCrypt = true });
                Assert.Equal(OK, (int)enc["Result"]);
                // Cert2's holder decrypts with its key file. The reply also names Cert1 as the
                // sender.
                var dec = Call("/st/cadesdecrypt", new { InBuf = (byte[])enc["OutBuf"], CertBuf = f.Keys.Cert2, SKBuf = f.Keys.Key2, Pwd = CryptoFixture.Password });
                Assert.Equal(Data, (byte[])dec["OutBuf"]);
                Assert.Equal(f.Keys.Cert1, (byte[])dec["SenderCertBuf"]);
                // The reverse direction: Cert2's key file encrypts for Cert1, and the carrier key
                // opens the result.
                enc = Call("/st/cryptencrypt", new { InBuf = Data, RcvCertBuf = f.Keys.Cert1, SenderCertBuf = f.Keys.Cert2, SenderSKBuf = f.Keys.Key2, SenderPwd = CryptoFixture.Password });
                dec = Call("/st/cryptdecrypt", new { InBuf = (byte[])enc["OutBuf"], CertBuf = f.Keys.Cert1, Token = token, Pwd = CryptoFixture.Password, SenderCertBuf = f.Keys.Cert2 });
                Assert.Equal(Data, (byte[])dec["OutBuf"]);
            }
            finally
            {
                // The carrier folder is removed even if an assertion fails.
                Directory.Delete(carrier, true);
            }
        }

        [Fact]
        public void CertificateAuthorityRequestsAreAnsweredForTheGivenCertificateAndHash()
        {
            // An OCSP request for Cert1 to the authority's OCSP URL.
            var ocsp = Call("/cs/requestocsp", new { TargetCert = f.Keys.Cert1, Host = f.Keys.Ca.OcspUrl, Timeout = 10 });
            Assert.Equal(OK, (int)ocsp["Result"]);
            Assert.Equal(0, (int)ocsp["CertInfo"]["CertStatus"]);
            // The CertID in the reply equals the serial number that /getcertinfo gives for the
            // same certificate.
            Assert.Equal((string)Call("/getcertinfo", new { Cert = f.Keys.Cert1 })["Info"]["serialNumber"], (string)ocsp["CertInfo"]["CertID"]);

            // Builds a timestamp request over the SHA-256 digest of Data with BouncyCastle.
            // SetCertReq(true) asks the authority to include its certificate.
            var hash = DigestUtilities.CalculateDigest("SHA-256", Data);
            var gen = new TimeStampRequestGenerator();
            gen.SetCertReq(true);
            var tsq = gen.Generate(TspAlgorithms.Sha256, hash);
            var ts = Call("/cs/requesttimestampext", new { Request = tsq.GetEncoded(), Host = f.Keys.Ca.TspUrl, Timeout = 10 });
            Assert.Equal(OK, (int)ts["Result"]);
            Assert.Equal(0, (int)ts["WSAResponse"]);
            // The returned token is parsed as CMS signed data, and its message imprint must equal
            // the digest that was sent.
            Assert.Equal(hash, new TimeStampToken(new Org.BouncyCastle.Cms.CmsSignedData((byte[])ts["Timestamp"])).TimeStampInfo.GetMessageImprintDigest());

            // A CMP request by Cert2's key identifier. The port is taken from the authority's base
            // URL, and the reply must be Cert2 byte for byte.
            var cmp = Call("/cs/requestcmp", new { KeyId = KeyId(f.Keys.Cert2), CmpHost = f.Keys.Ca.CmpUrl, CmpPort = new Uri(f.Keys.Ca.Url).Port });
            Assert.Equal(OK, (int)cmp["Result"]);
            Assert.Equal(f.Keys.Cert2, (byte[])cmp["Cert"]);
            // A key identifier the authority never issued gives a non-zero result.
            Assert.NotEqual(OK, (int)Call("/cs/requestcmp", new { KeyId = "00FF", CmpHost = f.Keys.Ca.CmpUrl, CmpPort = new Uri(f.Keys.Ca.Url).Port })["Result"]);
        }

        [Fact]
        public void CertificateCheckByOcspGivesTheStatusOfTheCertificate()
        {
            // A certificate of another authority is unknown to this one's OCSP server.
            var other = new CaServer.Server(ProcessRun.FreePort(), Path.Combine(ProcessRun.NewFolder(), "ca"));
            other.Start();
            try
            {
                // Only the certificate is kept; the key is discarded.
                var (_, otherCert) = f.Keys.Issue("Сидоренко Сидір", "11111111", "1111111111", other);
                var url = new Uri(f.Keys.Ca.OcspUrl);
                Assert.Equal(OK, LibEdi.UniCryptWrapper.OCSP_CheckUnsigned(f.Keys.Cert1, url.Host + url.AbsolutePath, (ushort)url.Port, 10, out var info));
                Assert.Equal(LibEdi.OcspCertStatus.Good, info.Status);
                // The check itself succeeds for a foreign certificate; the status in the info
                // carries the answer.
                Assert.Equal(OK, LibEdi.UniCryptWrapper.OCSP_CheckUnsigned(otherCert, url.Host + url.AbsolutePath, (ushort)url.Port, 10, out info));
                Assert.Equal(LibEdi.OcspCertStatus.Unknown, info.Status);
            }
            finally
            {
                // The second authority is stopped even when an assertion fails.
                other.Stop();
            }
        }
    }
}
