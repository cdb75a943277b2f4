// Stand-in for UniCryptD (see Exports.cs): CAdES signed data and CMS envelopes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using CmsAttributes = Org.BouncyCastle.Asn1.Cms.CmsAttributes;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using CmsTime = Org.BouncyCastle.Asn1.Cms.Time;
using RevocationValues = Org.BouncyCastle.Asn1.Esf.RevocationValues;

namespace UniCryptD
{
	public static partial class Exports
	{
		static readonly DerObjectIdentifier OidContentTS = PkcsObjectIdentifiers.IdAAEtsContentTimestamp;
		static readonly DerObjectIdentifier OidSignatureTS = PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
		static readonly DerObjectIdentifier OidCertValues = PkcsObjectIdentifiers.IdAAEtsCertValues;
		static readonly DerObjectIdentifier OidRevocationValues = PkcsObjectIdentifiers.IdAAEtsRevocationValues;
		static readonly byte[] cUA1Sign = Encoding.ASCII.GetBytes("UA1_SIGN\0");
		static readonly byte[] cUA1Crypt = Encoding.ASCII.GetBytes("UA1_CRYPT\0");
		static readonly byte[] cCertCrypt = Encoding.ASCII.GetBytes("CERTCRYPT\0");

		static CmsSignedData ReadSigned(byte[] buf, int len)
		{
			try
			{
				var b = Take(buf, len);
				var ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(b));
				return ci.ContentType.Equals(CmsObjectIdentifiers.SignedData) ? new CmsSignedData(b) : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		static byte[] Content(CmsSignedData sd)
		{
			return sd.SignedContent == null ? null : (byte[])sd.SignedContent.GetContent();
		}

		static List<SignerInformation> Signers(CmsSignedData sd)
		{
			return sd.GetSignerInfos().GetSigners().Cast<SignerInformation>().ToList();
		}

		static X509Certificate SignerCert(CmsSignedData sd, SignerInformation si)
		{
			return sd.GetCertificates("Collection").GetMatches(si.SignerID).Cast<X509Certificate>().FirstOrDefault();
		}

		/// <summary>
		/// Signs data; writeFields bit 1 puts the given signing time into the signed attributes,
		/// bit 16 the content timestamp held in contentTS.
		/// </summary>
		static CmsSignedData Sign(byte[] data, X509Certificate cert, AsymmetricKeyParameter key, UACADESInfo pars, bool attach)
		{
			var attrs = new Dictionary<DerObjectIdentifier, object>();
			if ((pars.writeFields & 1u) != 0 && pars.signingTime.year != 0)
				attrs[CmsAttributes.SigningTime] = new Attribute(CmsAttributes.SigningTime, new DerSet(new CmsTime(pars.GetSigningTime.ToUniversalTime())));
			if ((pars.writeFields & 16u) != 0 && pars.contentTS.data != IntPtr.Zero && pars.contentTS.datalen > 0)
				attrs[OidContentTS] = new Attribute(OidContentTS, new DerSet(Asn1Object.FromByteArray(Read(pars.contentTS.data, pars.contentTS.datalen))));
			var gen = new CmsSignedDataGenerator();
			gen.AddSigner(key, cert, CmsSignedGenerator.DigestSha256, new AttributeTable(attrs), null);
			gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
			return gen.Generate(new CmsProcessableByteArray(data), attach);
		}

		/// <summary>
		/// The signed data of a with the signers and certificates of b added.
		/// </summary>
		static CmsSignedData Merge(CmsSignedData a, CmsSignedData b)
		{
			var signers = Signers(a).Concat(Signers(b)).ToList();
			var certs = a.GetCertificates("Collection").GetMatches(null).Cast<X509Certificate>().ToList();
			foreach (X509Certificate c in b.GetCertificates("Collection").GetMatches(null))
				if (!certs.Contains(c))
					certs.Add(c);
			var res = CmsSignedData.ReplaceSigners(a, new SignerInformationStore(signers));
			return CmsSignedData.ReplaceCertificatesAndCrls(res, X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(certs)), a.GetCrls("Collection"), null);
		}

		/// <summary>
		/// A signature made once for the size call and the call that fills it: an ECDSA signature
		/// (and the signing time) changes its length from one signing to the next. inputs name
		/// the signing.
		/// </summary>
		static int PutSigned(byte[] outBuf, ref int outLen, Func<byte[]> sign, params byte[][] inputs)
		{
			var key = Key("SIGN", null, inputs);
			if (!Answered(key, out var res))
				res = sign();
			return Deliver(key, res, outBuf, ref outLen);
		}

		static byte[] Password(string password, int keyTag)
		{
			return Encoding.UTF8.GetBytes(keyTag + "/" + password);
		}

		static byte[] Fields(UACADESInfo pars)
		{
			var ts = pars.contentTS.data != IntPtr.Zero && pars.contentTS.datalen > 0 ? Read(pars.contentTS.data, pars.contentTS.datalen) : new byte[0];
			return BitConverter.GetBytes(pars.writeFields).Concat(BitConverter.GetBytes(pars.GetSigningTime.Ticks)).Concat(ts).ToArray();
		}

		public static int UCLCTX_CreateContainer(byte[] data, int dataLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] container, ref int containerLen, ref UACADESInfo additionalFields)
		{
			var res = GetKey(cert, certLen, privateKey, privateKeyLen, password, out var c, out var key);
			if (res != OK)
				return res;
			var pars = additionalFields;
			return PutSigned(container, ref containerLen, () => Sign(Take(data, dataLen), c, key, pars, true).GetEncoded(), Fields(pars), data, cert, privateKey, Password(password, privateKeyLen));
		}

		public static int UCLCTX_AddSignature(byte[] origContainer, int origContainerLen, byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password, byte[] container, ref int containerLen, ref UACADESInfo additionalFields)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null || Content(sd) == null)
				return Fail(E_FORMAT, "No signed data with content");
			var res = GetKey(cert, certLen, privateKey, privateKeyLen, password, out var c, out var key);
			if (res != OK)
				return res;
			var pars = additionalFields;
			return PutSigned(container, ref containerLen, () => Merge(sd, Sign(Content(sd), c, key, pars, true)).GetEncoded(), Fields(pars), origContainer, cert, privateKey, Password(password, privateKeyLen));
		}

		public static int UCLCTX_GetEnvelopeType(byte[] envelope, int envelopeLen, out int envelopeType)
		{
			envelopeType = 0;
			try
			{
				var ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(Take(envelope, envelopeLen)));
				if (ci.ContentType.Equals(CmsObjectIdentifiers.SignedData))
					envelopeType = (int)CryptEnvelopType.MessageCAdES;
				else if (ci.ContentType.Equals(CmsObjectIdentifiers.EnvelopedData))
					envelopeType = (int)CryptEnvelopType.MessageEnvelopedCAdES;
				else
					return Fail(E_FORMAT, "Not a CMS message");
				return OK;
			}
			catch (Exception)
			{
				return Fail(E_FORMAT, "Not a CMS message");
			}
		}

		static Asn1Encodable Unsigned(SignerInformation si, DerObjectIdentifier oid)
		{
			var a = si.UnsignedAttributes?[oid];
			return a == null ? null : a.AttrValues[0];
		}

		/// <summary>
		/// One signer's records, written into the scratch area.
		/// </summary>
		static int FillInfo(CmsSignedData sd, int index, Scratch scratch, ref UACADESInfo info, byte[] content)
		{
			var signers = Signers(sd);
			if (index < 0 || index >= signers.Count)
				return Fail(E_NOT_FOUND, "No signer at this index");
			var si = signers[index];
			var cert = SignerCert(sd, si);
			var ok = scratch.Put(content, out info.content);
			ok &= scratch.Put(cert?.GetEncoded(), out info.signerCert);
			ok &= scratch.Put(si.GetSignature(), out info.signature);
			var cts = si.SignedAttributes?[OidContentTS];
			ok &= scratch.Put(cts?.AttrValues[0].GetEncoded(), out info.contentTS);
			ok &= scratch.Put(Unsigned(si, OidSignatureTS)?.GetEncoded(), out info.signatureTS);
			var st = si.SignedAttributes?[CmsAttributes.SigningTime];
			info.signingTime = st == null ? new UASystemTime() : Time(CmsTime.GetInstance(st.AttrValues[0]).Date);
			info.ocsps = new UARecord[10];
			var rv = Unsigned(si, OidRevocationValues);
			if (rv != null)
			{
				var n = 0;
				foreach (var o in RevocationValues.GetInstance(rv).GetOcspVals())
					if (n < 10)
						ok &= scratch.Put(o.GetEncoded(), out info.ocsps[n++]);
			}
			return ok ? OK : Fail(E_PARAM, "Scratch buffer too small");
		}

		public static int UCLCTX_GetContainerInfo(byte[] container, int containerLen, int signIndex, ref UACADESInfo info)
		{
			var sd = ReadSigned(container, containerLen);
			if (sd == null)
				return Fail(E_FORMAT, "No signed data");
			return FillInfo(sd, signIndex, new Scratch(info.commonBuffer.data, info.commonBuffer.datalen), ref info, Content(sd));
		}

		public static int UCLCTX_GetContainerInfoPtr(IntPtr container, int containerLen, int signIndex, ref UACADESInfo info)
		{
			var buf = Read(container, containerLen);
			return UCLCTX_GetContainerInfo(buf, buf.Length, signIndex, ref info);
		}

		public static int UCLCTX_GetContainerInfos(byte[] container, int containerLen, UACADESInfo[] info, ref int signerCount, UARecordP commonBuffer)
		{
			var sd = ReadSigned(container, containerLen);
			if (sd == null)
				return Fail(E_FORMAT, "No signed data");
			var count = Signers(sd).Count;
			if (info == null)
			{
				signerCount = count;
				return OK;
			}
			var scratch = new Scratch(commonBuffer?.data ?? IntPtr.Zero, commonBuffer?.datalen ?? 0);
			var content = Content(sd);
			UARecord shared;
			if (!scratch.Put(content, out shared))
				return Fail(E_PARAM, "Scratch buffer too small");
			for (var i = 0; i < count && i < info.Length; i++)
			{
				var res = FillInfo(sd, i, scratch, ref info[i], null);
				if (res != OK)
					return res;
				info[i].content = shared;
			}
			signerCount = Math.Min(count, info.Length);
			return OK;
		}

		/// <summary>
		/// Checks every signature; results gets one VR code per signer, and a signature that does not
		/// hold fails the call.
		/// </summary>
		public static int UCLCTX_Verify(byte[] container, int containerLen, int[] results, ref int resultsCount)
		{
			var sd = ReadSigned(container, containerLen);
			if (sd == null)
				return Fail(E_FORMAT, "No signed data");
			if (Content(sd) == null)
				return Fail(E_NO_DATA, "The signed data has no content");
			var signers = Signers(sd);
			var n = 0;
			foreach (var si in signers)
			{
				if (n >= results.Length)
					break;
				var cert = SignerCert(sd, si);
				int vr;
				if (cert == null)
					vr = UACADESConst.VR_CERT_MISSING;
				else
				{
					try
					{
						vr = si.Verify(cert) ? UACADESConst.VR_OK : UACADESConst.VR_SIGNATURE_INVALID;
					}
					catch (CmsException)
					{
						vr = UACADESConst.VR_DIGEST_MISMATCH;
					}
				}
				results[n++] = vr;
			}
			resultsCount = n;
			return results.Take(n).All(r => r == UACADESConst.VR_OK) ? OK : Fail(E_SIGN, "A signature is not valid");
		}

		public static int UCLCTX_RemoveContent(byte[] origContainer, int origContainerLen, byte[] container, ref int containerLen)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null)
				return Fail(E_FORMAT, "No signed data");
			var s = SignedData.GetInstance(sd.ContentInfo.Content);
			var detached = new SignedData(s.DigestAlgorithms, new ContentInfo(s.EncapContentInfo.ContentType, null), s.Certificates, s.CRLs, s.SignerInfos);
			return Put(new ContentInfo(CmsObjectIdentifiers.SignedData, detached).GetEncoded(Asn1Encodable.Der), container, ref containerLen);
		}

		public static int UCLCTX_AddContent(byte[] origContainer, int origContainerLen, byte[] data, int dataLen, byte[] container, ref int containerLen)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null)
				return Fail(E_FORMAT, "No signed data");
			var s = SignedData.GetInstance(sd.ContentInfo.Content);
			var attached = new SignedData(s.DigestAlgorithms, new ContentInfo(s.EncapContentInfo.ContentType, new DerOctetString(Take(data, dataLen))), s.Certificates, s.CRLs, s.SignerInfos);
			return Put(new ContentInfo(CmsObjectIdentifiers.SignedData, attached).GetEncoded(Asn1Encodable.Der), container, ref containerLen);
		}

		/// <summary>
		/// options bit 1 removes the signer's certificate along with the signer.
		/// </summary>
		public static int UCLCTX_RemoveSignature(byte[] origContainer, int origContainerLen, int signIndex, int options, byte[] container, ref int containerLen)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null)
				return Fail(E_FORMAT, "No signed data");
			var signers = Signers(sd);
			if (signIndex < 0 || signIndex >= signers.Count)
				return Fail(E_NOT_FOUND, "No signer at this index");
			var removed = signers[signIndex];
			signers.RemoveAt(signIndex);
			var res = CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(signers));
			if ((options & 1) != 0)
			{
				var certs = sd.GetCertificates("Collection").GetMatches(null).Cast<X509Certificate>().Where(c => !removed.SignerID.Match(c)).ToList();
				res = CmsSignedData.ReplaceCertificatesAndCrls(res, X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(certs)), sd.GetCrls("Collection"), null);
			}
			return Put(res.GetEncoded(), container, ref containerLen);
		}

		public static int UCLCTX_MergeSignedData(UARecord[] signedDatas, int signedDatasNum, bool checkGostHash, byte[] container, ref int containerLen)
		{
			CmsSignedData res = null;
			for (var i = 0; i < signedDatasNum; i++)
			{
				var sd = ReadSigned(Read(signedDatas[i].data, signedDatas[i].datalen), -1);
				if (sd == null)
					return Fail(E_FORMAT, "No signed data");
				res = res == null ? sd : Merge(res, sd);
			}
			return res == null ? Fail(E_NO_DATA, "Nothing to merge") : Put(res.GetEncoded(), container, ref containerLen);
		}

		/// <summary>
		/// The hash the certificate's signatures use: SHA-256 here.
		/// </summary>
		public static int UCLCTX_HashData(byte[] data, int dataLen, byte[] cert, int certLen, byte[] hash, ref int hashLen)
		{
			if (ReadCert(cert, certLen) == null)
				return Fail(E_CERT, "Certificate cannot be read");
			return Put(DigestUtilities.CalculateDigest("SHA-256", Take(data, dataLen)), hash, ref hashLen);
		}

		/// <summary>
		/// A signer's unsigned attribute replaced (value null removes it).
		/// </summary>
		static CmsSignedData SetUnsigned(CmsSignedData sd, int index, DerObjectIdentifier oid, Asn1Encodable value)
		{
			var signers = Signers(sd);
			var si = signers[index];
			var table = si.UnsignedAttributes ?? new AttributeTable(new Asn1EncodableVector());
			table = table.Remove(oid);
			if (value != null)
				table = table.Add(oid, value);
			signers[index] = SignerInformation.ReplaceUnsignedAttributes(si, table);
			return CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(signers));
		}

		public static int UCLCTX_AddTimestampExt(byte[] origContainer, int origContainerLen, int signIndex, byte[] timestamp, int timestampLen, byte[] container, ref int containerLen)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null || signIndex < 0 || signIndex >= Signers(sd).Count)
				return Fail(E_FORMAT, "No signer to stamp");
			var ts = Asn1Object.FromByteArray(Take(timestamp, timestampLen));
			return Put(SetUnsigned(sd, signIndex, OidSignatureTS, ts).GetEncoded(), container, ref containerLen);
		}

		/// <summary>
		/// Puts the OCSP responses and certificates of completeInfo into the signer's revocation
		/// and certificate values.
		/// </summary>
		public static int UCLCTX_SetCompleteInfo(byte[] origContainer, int origContainerLen, int signIndex, UACADESCompleteCertInfo[] completeInfo, int completeInfoNum, byte[] container, ref int containerLen)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null || signIndex < 0 || signIndex >= Signers(sd).Count)
				return Fail(E_FORMAT, "No signer to complete");
			var certs = new List<X509CertificateStructure>();
			var ocsps = new List<Org.BouncyCastle.Asn1.Ocsp.BasicOcspResponse>();
			for (var i = 0; i < completeInfoNum; i++)
			{
				var ci = completeInfo[i];
				if (ci.cert.data != IntPtr.Zero && ci.cert.datalen > 0)
					certs.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(Read(ci.cert.data, ci.cert.datalen))));
				foreach (var o in ci.ocsps ?? new UARecord[0])
				{
					if (o.data == IntPtr.Zero || o.datalen == 0)
						continue;
					var resp = Org.BouncyCastle.Asn1.Ocsp.OcspResponse.GetInstance(Asn1Object.FromByteArray(Read(o.data, o.datalen)));
					ocsps.Add(Org.BouncyCastle.Asn1.Ocsp.BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(resp.ResponseBytes.Response.GetOctets())));
				}
			}
			sd = SetUnsigned(sd, signIndex, OidCertValues, new DerSequence(certs.ToArray()));
			sd = SetUnsigned(sd, signIndex, OidRevocationValues, new RevocationValues(null, ocsps.ToArray(), null));
			return Put(sd.GetEncoded(), container, ref containerLen);
		}

		public static int UCLCTX_RemoveCompleteInfo(byte[] origContainer, int origContainerLen, int signIndex, byte[] container, ref int containerLen)
		{
			var sd = ReadSigned(origContainer, origContainerLen);
			if (sd == null || signIndex < 0 || signIndex >= Signers(sd).Count)
				return Fail(E_FORMAT, "No signer");
			sd = SetUnsigned(sd, signIndex, OidCertValues, null);
			sd = SetUnsigned(sd, signIndex, OidRevocationValues, null);
			sd = SetUnsigned(sd, signIndex, OidSignatureTS, null);
			return Put(sd.GetEncoded(), container, ref containerLen);
		}

		#region Signatures of the older format: the label, a 4-byte length and the signed data

		static byte[] Wrap(byte[] label, byte[] body)
		{
			var res = new byte[label.Length + 4 + body.Length];
			Buffer.BlockCopy(label, 0, res, 0, label.Length);
			Buffer.BlockCopy(BitConverter.GetBytes(body.Length), 0, res, label.Length, 4);
			Buffer.BlockCopy(body, 0, res, label.Length + 4, body.Length);
			return res;
		}

		static byte[] Unwrap(byte[] label, byte[] buf, int len)
		{
			buf = Take(buf, len);
			if (buf == null || buf.Length < label.Length + 4 || !buf.Take(label.Length).SequenceEqual(label))
				return null;
			var n = BitConverter.ToInt32(buf, label.Length);
			if (n < 0 || label.Length + 4 + n > buf.Length)
				return null;
			return buf.Skip(label.Length + 4).Take(n).ToArray();
		}

		public static int UCLD_Sign_MakeP(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] sk, int skLen, byte[] cert, int certLen, string password)
		{
			var res = GetKey(cert, certLen, sk, skLen, password, out var c, out var key);
			if (res != OK)
				return res;
			return PutSigned(outBuf, ref outLen, () => Wrap(cUA1Sign, Sign(Take(inBuf, inLen), c, key, new UACADESInfo(), true).GetEncoded()), cUA1Sign, inBuf, cert, sk, Password(password, skLen));
		}

		/// <summary>
		/// Checks a signature of the older format and gives back the data and the signer's
		/// certificate.
		/// </summary>
		public static int UCLD_Sign_CheckValidP(IntPtr lib, byte[] inBuf, int inLen, byte[] outBuf, ref int outLen, byte[] cert, ref int certLen, out int libIdx, int chkRoot)
		{
			libIdx = -1;
			var body = Unwrap(cUA1Sign, inBuf, inLen);
			var sd = body == null ? null : ReadSigned(body, -1);
			if (sd == null)
				return Fail(E_FORMAT, "Not a signed buffer");
			var si = Signers(sd).FirstOrDefault();
			var c = si == null ? null : SignerCert(sd, si);
			if (c == null)
				return Fail(E_CERT, "No signer certificate");
			if (!si.Verify(c))
				return Fail(E_SIGN, "Signature is not valid");
			libIdx = 0;
			var res = Put(Content(sd), outBuf, ref outLen);
			return res != OK ? res : Put(c.GetEncoded(), cert, ref certLen);
		}

		public static int UCLD_Sign_MakeExt(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] signBuf, ref int signLen, byte[] sk, int skLen, byte[] cert, int certLen, string password)
		{
			var res = GetKey(cert, certLen, sk, skLen, password, out var c, out var key);
			if (res != OK)
				return res;
			return PutSigned(signBuf, ref signLen, () => Sign(Take(inBuf, inLen), c, key, new UACADESInfo(), false).GetEncoded(), new byte[] { 0 }, inBuf, cert, sk, Password(password, skLen));
		}

		public static int UCLD_Sign_CheckValidExt(IntPtr lib, int nmr, byte[] inBuf, int inLen, byte[] signBuf, int signLen, byte[] cert, ref int certLen, int chkRoot)
		{
			CmsSignedData sd;
			try
			{
				sd = new CmsSignedData(new CmsProcessableByteArray(Take(inBuf, inLen)), Take(signBuf, signLen));
			}
			catch (Exception)
			{
				return Fail(E_FORMAT, "Not a detached signature");
			}
			var si = Signers(sd).FirstOrDefault();
			var c = si == null ? null : SignerCert(sd, si);
			if (c == null)
				return Fail(E_CERT, "No signer certificate");
			try
			{
				if (!si.Verify(c))
					return Fail(E_SIGN, "Signature is not valid");
			}
			catch (CmsException)
			{
				return Fail(E_SIGN, "Signature is not valid");
			}
			return Put(c.GetEncoded(), cert, ref certLen);
		}

		#endregion
	}
}
