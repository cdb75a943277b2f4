// Stand-in for the outside web hosts (see Program.cs): the certificate authority of its own that
// issues the certificates it shows as those hosts over https, in place of theirs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace WebHosts
{
    /// <summary>
    /// The stand-in's own certificate authority, made at start: it issues the certificate of each
    /// host the stand-in answers for over https.
    /// </summary>
    class Authority
    {
        readonly SecureRandom _Random = new SecureRandom();
        readonly AsymmetricCipherKeyPair _Key;
        readonly X509Certificate _Cert;
        readonly Dictionary<string, X509Certificate2> _Hosts = new Dictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);

        public X509Certificate2 Certificate { get; }
        public string Pem { get; }

        public Authority()
        {
            _Key = NewKey();
            // Named by its start: Mono's trust store files a root under its subject's hash, so a
            // new authority of the old name takes the old one's file, which cert-sync then deletes.
            _Cert = Issue("CN=WebHosts stand-in authority " + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), _Key.Public, true, null);
            Certificate = new X509Certificate2(_Cert.GetEncoded());
            using (var sw = new StringWriter())
            {
                new PemWriter(sw).WriteObject(_Cert);
                Pem = sw.ToString();
            }
        }

        /// <summary>The certificate, with its private key, the stand-in shows as this host.</summary>
        public X509Certificate2 For(string host)
        {
            lock (_Hosts)
            {
                if (_Hosts.TryGetValue(host, out var c))
                    return c;
                var key = NewKey();
                var cert = Issue("CN=" + host, key.Public, false, host);
                var store = new Pkcs12StoreBuilder().Build();
                store.SetKeyEntry(host, new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(cert), new X509CertificateEntry(_Cert) });
                using (var ms = new MemoryStream())
                {
                    store.Save(ms, "webhosts".ToCharArray(), _Random);
                    c = new X509Certificate2(ms.ToArray(), "webhosts", X509KeyStorageFlags.Exportable);
                }
                _Hosts[host] = c;
                return c;
            }
        }

        AsymmetricCipherKeyPair NewKey()
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(_Random, 2048));
            return gen.GenerateKeyPair();
        }

        X509Certificate Issue(string subject, AsymmetricKeyParameter publicKey, bool ca, string host)
        {
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ProbablePrime(64, _Random));
            gen.SetIssuerDN(new X509Name(ca ? subject : _Cert.SubjectDN.ToString()));
            gen.SetSubjectDN(new X509Name(subject));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(publicKey);
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            if (host != null)
            {
                gen.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, host)));
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
            }
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", _Key.Private, _Random));
        }
    }
}
