// Stand-in for the tax authority's gateway (see Program.cs): the formats it reads and writes, as
// the service's code writes and reads them: the transport header of LibEdi.MailHeader, envelopes
// of the crypto library (CMS, bare or behind "UA1_CRYPT\0" and a 4-byte length; its signed buffers
// are opened by ../Loopback/Signed.cs), and the gateway's own key and certificate for its envelopes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Loopback;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;

namespace DfsServer
{
	static class Wire
	{
		public static readonly Encoding Enc = Encoding.GetEncoding(1251);
		static readonly byte[] Transportable = Encoding.ASCII.GetBytes("TRANSPORTABLE\0");
		static readonly byte[] UA1Crypt = Encoding.ASCII.GetBytes("UA1_CRYPT\0");
		static readonly DerObjectIdentifier OidOrgIdentifier = new DerObjectIdentifier("2.5.4.97");
		static readonly SecureRandom Random = new SecureRandom();

		static byte[] Wrap(byte[] label, byte[] body)
		{
			return label.Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
		}

		/// <summary>The "KEY=VALUE" lines of a transport header at the start of block; null without one.</summary>
		public static Dictionary<string, string> Header(byte[] block, out byte[] payload)
		{
			var text = Label.Unwrap(Transportable, block, out payload);
			if (text == null)
				return null;
			return Enc.GetString(text).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
				.Where(l => l.IndexOf('=') > 0).GroupBy(l => l.Substring(0, l.IndexOf('=')))
				.ToDictionary(g => g.Key, g => g.Last().Substring(g.Key.Length + 1));
		}

		public static byte[] Header(IEnumerable<KeyValuePair<string, string>> values, byte[] payload)
		{
			return Wrap(Transportable, Enc.GetBytes(string.Concat(values.Select(kv => kv.Key + "=" + kv.Value + "\r\n")))).Concat(payload).ToArray();
		}

		/// <summary>Whether the certificate is a taxpayer's of that code (organization identifier or personal code).</summary>
		public static bool Holds(X509Certificate cert, string code)
		{
			if (cert == null || string.IsNullOrEmpty(code))
				return false;
			var subject = cert.SubjectDN;
			return subject.GetValueList(OidOrgIdentifier).Cast<string>().Any(v => v == "UA-" + code || v == code)
				|| subject.GetValueList(X509Name.SerialNumber).Cast<string>().Any(v => v == "TINUA-" + code || v == code);
		}

		/// <summary>A new EC P-256 key and a certificate for it, signed by itself, for key agreement.</summary>
		public static X509Certificate NewIdentity(string name, out AsymmetricKeyParameter key)
		{
			var gen = GeneratorUtilities.GetKeyPairGenerator("EC");
			gen.Init(new KeyGenerationParameters(Random, 256));
			var kp = gen.GenerateKeyPair();
			var dn = new X509Name("CN=" + name + ",O=" + name + ",C=UA");
			var cg = new X509V3CertificateGenerator();
			cg.SetSerialNumber(new BigInteger(64, Random));
			cg.SetIssuerDN(dn);
			cg.SetSubjectDN(dn);
			cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			cg.SetNotAfter(DateTime.UtcNow.AddYears(5));
			cg.SetPublicKey(kp.Public);
			cg.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyAgreement));
			key = kp.Private;
			return cg.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", kp.Private, Random));
		}

		/// <summary>Opens an envelope for the certificate with its key; null when it can't.</summary>
		public static byte[] Decrypt(byte[] buf, X509Certificate cert, AsymmetricKeyParameter key)
		{
			try
			{
				var ed = new CmsEnvelopedData(Label.Unwrap(UA1Crypt, buf, out _) ?? buf);
				var ri = ed.GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().FirstOrDefault(r => r.RecipientID.Match(cert));
				return ri?.GetContent(key);
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// An envelope of data for the recipient, by ECDH key agreement of the sender's key with
		/// the recipient's certificate and AES-256, with the sender's certificate in the originator
		/// info, as the crypto library writes it.
		/// </summary>
		public static byte[] Encrypt(byte[] data, X509Certificate sender, AsymmetricKeyParameter key, X509Certificate recipient)
		{
			var gen = new CmsEnvelopedDataGenerator();
			gen.AddKeyAgreementRecipient(CmsEnvelopedGenerator.ECDHSha1Kdf, key, sender.GetPublicKey(), recipient, CmsEnvelopedGenerator.Aes256Wrap);
			var e = EnvelopedData.GetInstance(gen.Generate(new CmsProcessableByteArray(data), CmsEnvelopedGenerator.Aes256Cbc).ContentInfo.Content);
			var certs = new DerSet(sender.CertificateStructure, recipient.CertificateStructure);
			var env = new EnvelopedData(new OriginatorInfo(certs, null), e.RecipientInfos, e.EncryptedContentInfo, e.UnprotectedAttrs);
			return Wrap(UA1Crypt, new ContentInfo(CmsObjectIdentifiers.EnvelopedData, env).GetEncoded(Asn1Encodable.Der));
		}

		public static X509Certificate ReadCert(byte[] buf)
		{
			try
			{
				return buf == null ? null : new X509CertificateParser().ReadCertificate(buf);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
