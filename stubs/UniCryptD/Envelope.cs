// Stand-in for UniCryptD (see Exports.cs): CMS envelopes, ECDH key agreement between the
// sender's key and each recipient's certificate, AES-256 content encryption. The sender's
// certificate travels in the envelope's originator info.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace UniCryptD
{
	public static partial class Exports
	{
		static EnvelopedData ReadEnveloped(byte[] buf, int len)
		{
			try
			{
				var ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(Take(buf, len)));
				return ci.ContentType.Equals(CmsObjectIdentifiers.EnvelopedData) ? EnvelopedData.GetInstance(ci.Content) : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// The certificates in the originator info: the sender's and the recipients'.
		/// </summary>
		static List<X509Certificate> EnvelopeCerts(EnvelopedData env)
		{
			var certs = env.OriginatorInfo?.Certificates;
			return certs == null ? new List<X509Certificate>() : certs.Cast<Asn1Encodable>().Select(c => new X509CertificateParser().ReadCertificate(c.ToAsn1Object().GetEncoded())).ToList();
		}

		/// <summary>
		/// The sender's certificate: the one with the originator key of the key agreement.
		/// </summary>
		static X509Certificate Originator(EnvelopedData env)
		{
			var certs = EnvelopeCerts(env);
			foreach (Asn1Encodable ri in env.RecipientInfos)
			{
				var key = (RecipientInfo.GetInstance(ri).Info as KeyAgreeRecipientInfo)?.Originator?.OriginatorKey?.PublicKey;
				if (key != null)
					return certs.FirstOrDefault(c => c.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.Equals(key));
			}
			return certs.FirstOrDefault();
		}

		static int Encrypt(byte[] data, X509Certificate sender, AsymmetricKeyParameter key, IEnumerable<byte[]> recipients, out byte[] envelope)
		{
			envelope = null;
			var gen = new CmsEnvelopedDataGenerator();
			foreach (var r in recipients)
			{
				var rc = ReadCert(r, -1);
				if (rc == null)
					return Fail(E_CERT, "Recipient certificate cannot be read");
				gen.AddKeyAgreementRecipient(CmsEnvelopedGenerator.ECDHSha1Kdf, key, sender.GetPublicKey(), rc, CmsEnvelopedGenerator.Aes256Wrap);
			}
			CmsEnvelopedData ed;
			try
			{
				ed = gen.Generate(new CmsProcessableByteArray(data), CmsEnvelopedGenerator.Aes256Cbc);
			}
			catch (Exception ex)
			{
				return Fail(E_KEY, "Encryption failed: " + ex.Message);
			}
			var e = EnvelopedData.GetInstance(ed.ContentInfo.Content);
			var certs = new[] { sender.CertificateStructure }.Concat(recipients.Select(r => ReadCert(r, -1).CertificateStructure)).ToArray();
			var withSender = new EnvelopedData(new OriginatorInfo(new DerSet(certs), null), e.RecipientInfos, e.EncryptedContentInfo, e.UnprotectedAttrs);
			envelope = new ContentInfo(CmsObjectIdentifiers.EnvelopedData, withSender).GetEncoded(Asn1Encodable.Der);
			return OK;
		}

		static int Decrypt(byte[] envelope, int envelopeLen, X509Certificate recipient, AsymmetricKeyParameter key, out byte[] data)
		{
			data = null;
			CmsEnvelopedData ed;
			try
			{
				ed = new CmsEnvelopedData(Take(envelope, envelopeLen));
			}
			catch (Exception)
			{
				return Fail(E_FORMAT, "Not an envelope");
			}
			foreach (RecipientInformation ri in ed.GetRecipientInfos().GetRecipients())
			{
				if (!ri.RecipientID.Match(recipient))
					continue;
				try
				{
					data = ri.GetContent(key);
					return OK;
				}
				catch (Exception)
				{
					return Fail(E_NOT_MATCH, "The envelope cannot be opened with this key");
				}
			}
			return Fail(E_NOT_FOUND, "The envelope is not for this certificate");
		}

		static List<byte[]> Records(UARecord[] recs, int num)
		{
			var res = new List<byte[]>();
			for (var i = 0; i < num; i++)
				res.Add(Read(recs[i].data, recs[i].datalen));
			return res;
		}

		public static int UCLCTX_EncryptDataForRecipients(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, UARecord[] recipientCerts, int recipientCertsNum, byte[] envelope, ref int envelopeLen)
		{
			var res = GetKey(cert, certLen, privateKey, privateKeyLen, password, out var c, out var key);
			if (res != OK)
				return res;
			res = Encrypt(Take(data, dataLen), c, key, Records(recipientCerts, recipientCertsNum), out var env);
			return res != OK ? res : Put(env, envelope, ref envelopeLen);
		}

		public static int UCLCTX_EncryptDataSSCForRecipients(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, UARecord[] recipientCerts, int recipientCertsNum, byte[] envelope, ref int envelopeLen)
		{
			return UCLCTX_EncryptDataForRecipients(data, dataLen, cert, certLen, privateKey, privateKeyLen, password, recipientCerts, recipientCertsNum, envelope, ref envelopeLen);
		}

		public static int UCLCTX_DecryptData(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certOriginator, int certOriginatorLen, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen)
		{
			var res = GetKey(certRecipient, certRecipientLen, privateKey, privateKeyLen, password, out var c, out var key);
			if (res != OK)
				return res;
			res = Decrypt(envelope, envelopeLen, c, key, out var plain);
			return res != OK ? res : Put(plain, data, ref dataLen);
		}

		public static int UCLCTX_DecryptDataSSC(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certOriginator, int certOriginatorLen, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen)
		{
			return UCLCTX_DecryptData(envelope, envelopeLen, privateKey, privateKeyLen, password, certOriginator, certOriginatorLen, certRecipient, certRecipientLen, data, ref dataLen);
		}

		public static int UCLCTX_GetOriginatorCertificate(byte[] envelope, int envelopeLen, int certIndex, byte[] cert, ref int certLen)
		{
			var env = ReadEnveloped(envelope, envelopeLen);
			var c = env == null ? null : Originator(env);
			return c == null ? Fail(E_CERT, "The envelope names no sender") : Put(c.GetEncoded(), cert, ref certLen);
		}

		/// <summary>
		/// Recipients as UAExtCertInfo records (issuer and serial number), at the stride the
		/// wrapper reads them.
		/// </summary>
		public static int UCLCTX_EnumerateRecipients(byte[] envelope, int envelopeLen, IntPtr recipients, ref int recipientsCount)
		{
			CmsEnvelopedData ed;
			try
			{
				ed = new CmsEnvelopedData(Take(envelope, envelopeLen));
			}
			catch (Exception)
			{
				return Fail(E_FORMAT, "Not an envelope");
			}
			var ids = ed.GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().Select(r => r.RecipientID).ToList();
			if (recipients != IntPtr.Zero)
			{
				var stride = Marshal.SizeOf(typeof(UAExtCertInfo)) - Marshal.SizeOf(typeof(bool));
				for (var i = 0; i < ids.Count && i < recipientsCount; i++)
				{
					var info = new UAExtCertInfo
					{
						issuer = ids[i].Issuer?.ToString(),
						issuerID = ids[i].Issuer == null ? string.Empty : Name(ids[i].Issuer, OidOrgIdentifier),
						serialNumber = ids[i].SerialNumber == null ? null : Hex(ids[i].SerialNumber.ToByteArrayUnsigned()),
						subjectKeyIdentifier = Hex(ids[i].SubjectKeyIdentifier)
					};
					Marshal.StructureToPtr(info, new IntPtr(recipients.ToInt64() + (long)i * stride), false);
				}
			}
			recipientsCount = ids.Count;
			return OK;
		}

		public static int UCLD_Crypt_EnumRecipients(IntPtr lib, byte[] inBuf, int inLen, IntPtr recipients, ref int recipientsCount)
		{
			var body = Unwrap(cUA1Crypt, inBuf, inLen);
			return body == null ? Fail(E_FORMAT, "Not an envelope") : UCLCTX_EnumerateRecipients(body, body.Length, recipients, ref recipientsCount);
		}

		/// <summary>
		/// The recipients' certificates of an envelope of the older format.
		/// </summary>
		public static int UCLD_Crypt_MULTI_GetCerts(IntPtr lib, byte[] inBuf, int inLen, UARecord[] certs, ref int certsCount)
		{
			var body = Unwrap(cUA1Crypt, inBuf, inLen);
			var env = body == null ? null : ReadEnveloped(body, -1);
			if (env == null)
				return Fail(E_FORMAT, "Not an envelope");
			var ids = new CmsEnvelopedData(body).GetRecipientInfos().GetRecipients().Cast<RecipientInformation>().Select(r => r.RecipientID).ToList();
			var found = EnvelopeCerts(env).Where(c => ids.Any(id => id.Match(c))).Select(c => c.GetEncoded()).ToList();
			if (certs != null)
			{
				for (var i = 0; i < found.Count && i < certs.Length; i++)
				{
					if (certs[i].data != IntPtr.Zero && certs[i].datalen >= found[i].Length)
						Marshal.Copy(found[i], 0, certs[i].data, found[i].Length);
					certs[i].datalen = found[i].Length;
				}
			}
			certsCount = certs == null ? found.Count : Math.Min(found.Count, certs.Length);
			return OK;
		}

		public static int UCLDUA1_Encrypt(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] certRecipient, int certRecipientLen, byte[] envelope, ref int envelopeLen)
		{
			// Without a key file the key identifier stands in the key's place; the key comes from
			// the connected carrier then.
			var res = GetKey(cert, certLen, IsKeyId(privateKey, cert, certLen) ? null : privateKey, privateKeyLen, password, out var c, out var key);
			if (res != OK)
				return res;
			res = Encrypt(Take(data, dataLen), c, key, new[] { Take(certRecipient, certRecipientLen) }, out var env);
			return res != OK ? res : Put(Wrap(cUA1Crypt, env), envelope, ref envelopeLen);
		}

		public static int UCLDUA1_Decrypt(byte[] envelope, int envelopeLen, byte[] privateKey, int privateKeyLen, string password, byte[] certRecipient, int certRecipientLen, byte[] data, ref int dataLen)
		{
			// The sender's certificate may go before the envelope: "CERTCRYPT\0", its length, the certificate.
			var buf = Take(envelope, envelopeLen);
			var sender = Unwrap(cCertCrypt, buf, buf.Length);
			if (sender != null)
				buf = buf.Skip(cCertCrypt.Length + 4 + sender.Length).ToArray();
			var body = Unwrap(cUA1Crypt, buf, buf.Length);
			if (body == null)
				return Fail(E_FORMAT, "Not an envelope");
			return UCLCTX_DecryptData(body, body.Length, IsKeyId(privateKey, certRecipient, certRecipientLen) ? null : privateKey, privateKeyLen, password, null, 0, certRecipient, certRecipientLen, data, ref dataLen);
		}

		static bool IsKeyId(byte[] key, byte[] cert, int certLen)
		{
			var c = ReadCert(cert, certLen);
			return key != null && c != null && System.Text.Encoding.ASCII.GetString(key) == SubjectKeyId(c);
		}
	}
}
