// Stand-in for UniCryptD (see Exports.cs): the certificate authority's services as the library
// calls them over HTTP at the address the caller gives: RFC 3161 timestamps, OCSP (RFC 6960) and
// certificates by key identifier over CMP (RFC 4210); and reading timestamp tokens, OCSP
// responses and CRLs. Answers are checked against the request and their signatures.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace UniCryptD
{
	public static partial class Exports
	{
		#region HTTP

		/// <summary>
		/// Posts body to the address the wrapper built: "host[:port][/path]" followed by optional
		/// ",proxy=host[:port]", ",user=", ",pass=" parts; port is used when the address has none.
		/// Returns E_CONNECT with the socket error in wsa when no answer comes, E_ANSWER when the
		/// server answers with an HTTP error.
		/// </summary>
		static int Post(string host, int port, int timeout, string contentType, byte[] body, out byte[] answer, out int wsa)
		{
			answer = null;
			wsa = -1;
			if (string.IsNullOrEmpty(host))
				return Fail(E_PARAM, "No server address");
			var parts = host.Split(',');
			var addr = parts[0].Trim();
			var url = addr.Contains("://") ? addr : "http://" + addr;
			var uri = new UriBuilder(url);
			if (!url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 3).Split('/')[0].Contains(":") && port > 0)
				uri.Port = port;
			WebProxy proxy = null;
			string user = null, pass = null;
			foreach (var p in parts.Skip(1))
			{
				var i = p.IndexOf('=');
				if (i < 0)
					continue;
				var v = p.Substring(i + 1);
				switch (p.Substring(0, i).Trim())
				{
					case "proxy": proxy = new WebProxy("http://" + v); break;
					case "user": user = v; break;
					case "pass": pass = v; break;
				}
			}
			if (proxy != null && user != null)
				proxy.Credentials = new NetworkCredential(user, pass);

			var req = (HttpWebRequest)WebRequest.Create(uri.Uri);
			req.Proxy = proxy ?? new WebProxy();
			req.Method = "POST";
			req.ContentType = contentType;
			req.Timeout = req.ReadWriteTimeout = (timeout > 0 ? timeout : 10) * 1000;
			try
			{
				using (var s = req.GetRequestStream())
					s.Write(body, 0, body.Length);
				using (var resp = (HttpWebResponse)req.GetResponse())
				using (var rs = resp.GetResponseStream())
				using (var ms = new MemoryStream())
				{
					rs.CopyTo(ms);
					answer = ms.ToArray();
					wsa = 0;
					return OK;
				}
			}
			catch (WebException ex)
			{
				if (ex.Response is HttpWebResponse r)
				{
					wsa = 0;
					return Fail(E_ANSWER, "The server at " + uri.Uri + " answered " + (int)r.StatusCode);
				}
				Exception e = ex;
				while (e != null && !(e is SocketException))
					e = e.InnerException;
				wsa = e != null ? ((SocketException)e).ErrorCode : ex.Status == WebExceptionStatus.Timeout ? 10060 : 0;
				return Fail(E_CONNECT, "No answer from " + uri.Uri + ": " + ex.Message);
			}
		}

		static readonly Dictionary<string, byte[]> _Answers = new Dictionary<string, byte[]>();

		/// <summary>
		/// The answer a size call got, kept for the call that fetches it, so a request goes to the
		/// server once for the two calls.
		/// </summary>
		static bool Answered(string key, out byte[] answer)
		{
			lock (_Answers)
				return _Answers.TryGetValue(key, out answer);
		}

		static int Deliver(string key, byte[] answer, byte[] outBuf, ref int outLen)
		{
			lock (_Answers)
			{
				if (outBuf == null)
				{
					if (_Answers.Count > 100)
						_Answers.Clear();
					_Answers[key] = answer;
				}
				else
					_Answers.Remove(key);
			}
			return Put(answer, outBuf, ref outLen);
		}

		static string Key(string kind, string host, params byte[][] parts)
		{
			return kind + " " + host + " " + Hex(DigestUtilities.CalculateDigest("SHA-256", parts.SelectMany(p => p ?? new byte[0]).ToArray()));
		}

		#endregion

		#region Timestamps

		/// <summary>
		/// A timestamp request over the SHA-256 of data, asking for the TSA's certificate, with a
		/// random nonce of fixed length (so the size call and the call that fills agree).
		/// </summary>
		public static int UCLCTX_CreateRequestTimestamp(byte[] data, int dataLen, byte[] cert, int certLen, byte[] request, ref int requestLen)
		{
			if (data == null)
				return Fail(E_PARAM, "No data to stamp");
			var gen = new TimeStampRequestGenerator();
			gen.SetCertReq(true);
			var nonce = new byte[8];
			Random.NextBytes(nonce);
			nonce[0] = (byte)(0x40 | (nonce[0] & 0x3F));
			var req = gen.Generate(TspAlgorithms.Sha256, DigestUtilities.CalculateDigest("SHA-256", Take(data, dataLen)), new BigInteger(1, nonce));
			return Put(req.GetEncoded(), request, ref requestLen);
		}

		/// <summary>
		/// Sends the request to the timestamp server and gives back its token, once the answer is
		/// checked: granted, over the requested imprint with the same nonce, signed by its TSA.
		/// </summary>
		public static int UCLCTX_RequestTimestampExt(byte[] request, int requestLen, byte[] timestamp, ref int timestampLen, IntPtr info, out int WSAResponse, string host, int port, int timeout)
		{
			WSAResponse = -1;
			var req = Take(request, requestLen);
			var key = Key("TSP", host, req);
			if (!Answered(key, out var token))
			{
				TimeStampRequest tsq;
				try
				{
					tsq = new TimeStampRequest(req);
				}
				catch (Exception)
				{
					return Fail(E_FORMAT, "Not a timestamp request");
				}
				var res = Post(host, port, timeout, "application/timestamp-query", req, out var answer, out WSAResponse);
				if (res != OK)
					return res;
				try
				{
					var tsr = new TimeStampResponse(answer);
					if (tsr.TimeStampToken == null)
						return Fail(E_ANSWER, "Timestamp refused: " + tsr.GetStatusString());
					tsr.Validate(tsq);
					var t = tsr.TimeStampToken;
					t.Validate(TsaCert(t));
					token = t.GetEncoded();
				}
				catch (Exception ex)
				{
					return Fail(E_ANSWER, "Timestamp answer not valid: " + ex.Message);
				}
			}
			WSAResponse = 0;
			return Deliver(key, token, timestamp, ref timestampLen);
		}

		static X509Certificate TsaCert(TimeStampToken t)
		{
			return t.GetCertificates("Collection").GetMatches(t.SignerID).Cast<X509Certificate>().FirstOrDefault();
		}

		/// <summary>
		/// A token's fields, after its signature is checked against the TSA certificate it holds.
		/// </summary>
		static int TsInfo(byte[] token, ref UATSInfo info)
		{
			TimeStampToken t;
			try
			{
				t = new TimeStampToken(new CmsSignedData(token));
			}
			catch (Exception)
			{
				return Fail(E_FORMAT, "Not a timestamp token");
			}
			var tsa = TsaCert(t);
			if (tsa == null)
				return Fail(E_CERT, "The timestamp holds no TSA certificate");
			try
			{
				t.Validate(tsa);
			}
			catch (Exception)
			{
				return Fail(E_SIGN, "The timestamp signature is not valid");
			}
			var ti = t.TimeStampInfo;
			info.status = 0;
			info.genTime = Time(ti.GenTime);
			info.SigningTime = ti.GenTime.ToLocalTime();
			info.serialNumber = Hex(ti.SerialNumber.ToByteArrayUnsigned());
			info.tsaName = ti.Tsa != null ? ti.Tsa.Name.ToString() : tsa.SubjectDN.ToString();
			info.messageImprint = Hex(ti.GetMessageImprintDigest());
			return OK;
		}

		public static int UCLCTX_GetTimestampInfoPtr(IntPtr timestamp, int timestampLen, ref UATSInfo info)
		{
			if (timestamp == IntPtr.Zero || timestampLen <= 0)
				return Fail(E_NO_DATA, "No timestamp");
			return TsInfo(Read(timestamp, timestampLen), ref info);
		}

		/// <summary>
		/// Puts the token on the signature of a signed buffer of the older format.
		/// </summary>
		public static int UCLUA1_AddTimestampExt(byte[] origEnvelope, int origEnvelopeLen, byte[] timestamp, int timestampLen, byte[] envelope, ref int envelopeLen)
		{
			var body = Unwrap(cUA1Sign, origEnvelope, origEnvelopeLen);
			var sd = body == null ? null : ReadSigned(body, -1);
			if (sd == null || Signers(sd).Count == 0)
				return Fail(E_FORMAT, "Not a signed buffer");
			Asn1Object ts;
			try
			{
				ts = Asn1Object.FromByteArray(Take(timestamp, timestampLen));
			}
			catch (Exception)
			{
				return Fail(E_FORMAT, "Not a timestamp token");
			}
			return Put(Wrap(cUA1Sign, SetUnsigned(sd, 0, OidSignatureTS, ts).GetEncoded()), envelope, ref envelopeLen);
		}

		public static int UCLUA1_GetTimestampInfo(byte[] envelope, int envelopeLen, ref UATSInfo info)
		{
			var body = Unwrap(cUA1Sign, envelope, envelopeLen);
			var sd = body == null ? null : ReadSigned(body, -1);
			if (sd == null || Signers(sd).Count == 0)
				return Fail(E_FORMAT, "Not a signed buffer");
			var ts = Unsigned(Signers(sd)[0], OidSignatureTS);
			return ts == null ? Fail(E_NO_DATA, "The signature has no timestamp") : TsInfo(ts.GetEncoded(), ref info);
		}

		#endregion

		#region OCSP

		/// <summary>
		/// The OCSP identifier of cert. Without the issuer's certificate its name comes from cert
		/// and its key hash from cert's authority key identifier (the SHA-1 of the issuer's key).
		/// </summary>
		static CertificateID CertId(X509Certificate cert, X509Certificate issuer)
		{
			if (issuer != null)
				return new CertificateID(CertificateID.HashSha1, issuer, cert.SerialNumber);
			var aki = cert.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
			var keyHash = aki != null
				? AuthorityKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(aki)).GetKeyIdentifier()
				: DigestUtilities.CalculateDigest("SHA-1", cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes());
			var nameHash = DigestUtilities.CalculateDigest("SHA-1", cert.IssuerDN.GetEncoded());
			return new CertificateID(new CertID(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance),
				new DerOctetString(nameHash), new DerOctetString(keyHash), new DerInteger(cert.SerialNumber)));
		}

		static BasicOcspResp ReadOcsp(byte[] buf)
		{
			try
			{
				var r = new OcspResp(buf);
				return r.Status == OcspRespStatus.Successful ? r.GetResponseObject() as BasicOcspResp : null;
			}
			catch (Exception)
			{
			}
			try
			{
				return new BasicOcspResp(BasicOcspResponse.GetInstance(Asn1Object.FromByteArray(buf)));
			}
			catch (Exception)
			{
				return null;
			}
		}

		static byte[] Nonce(BasicOcspResp b)
		{
			var n = b.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
			return n == null ? null : Asn1OctetString.GetInstance(X509ExtensionUtilities.FromExtensionValue(n)).GetOctets();
		}

		static byte[] Pad32(byte[] b)
		{
			var res = new byte[32];
			Buffer.BlockCopy(b, 0, res, 0, Math.Min(b.Length, 32));
			return res;
		}

		static void BasicInfo(BasicOcspResp b, ref UAOCSPBasicResponseInfo info)
		{
			var signer = b.GetCerts().FirstOrDefault();
			info.status = (int)OcspRespStatus.Successful;
			info.producedAt = Time(b.ProducedAt);
			info.nonce = Hex(Nonce(b));
			info.signerKeyIdentifier = signer != null ? SubjectKeyId(signer) : string.Empty;
			if (signer != null)
			{
				Codes(signer, out var edrpou, out var drfo);
				info.signerSubject = new UASubjectInfo { commonName = Name(signer.SubjectDN, X509Name.CN), organization = Name(signer.SubjectDN, X509Name.O), EDRPOU = edrpou, DRFO = drfo };
			}
		}

		static UAOCSPCertInfo CertInfo(SingleResp s)
		{
			var id = s.GetCertID();
			var info = new UAOCSPCertInfo
			{
				certStatus = (int)TCertStatus.good, thisUpdate = Time(s.ThisUpdate), certID = Hex(id.SerialNumber.ToByteArrayUnsigned()),
				issuerNameHash = Pad32(id.GetIssuerNameHash()), issuerKeyHash = Pad32(id.GetIssuerKeyHash())
			};
			var st = s.GetCertStatus();
			if (st is RevokedStatus r)
			{
				info.certStatus = (int)TCertStatus.revoked;
				info.revocationDate = Time(r.RevocationTime);
				info.crlReason = r.HasRevocationReason ? r.RevocationReason : 0;
			}
			else if (st != null)
				info.certStatus = (int)TCertStatus.unknown;
			return info;
		}

		/// <summary>
		/// Asks the OCSP server for the status of certs; responseInfo and certInfo (for the first
		/// certificate) are filled from the answer once its nonce and its signature are checked.
		/// </summary>
		public static int UCLCTX_RequestOCSP(UARecord[] certs, int certsNum, byte[] issuerCert, int issuerCertLen, byte[] signerCert, int signerCertLen, byte[] nonce, byte[] response, ref int responseLen, ref UAOCSPBasicResponseInfo responseInfo, ref UAOCSPCertInfo certInfo, ref int WSAResponse, string host, int port, int timeout)
		{
			if (certs == null || certsNum < 1)
				return Fail(E_PARAM, "No certificate to check");
			var issuer = issuerCert == null ? null : ReadCert(issuerCert, issuerCertLen);
			var ids = new List<CertificateID>();
			var bufs = new List<byte[]>();
			for (var i = 0; i < certsNum; i++)
			{
				var buf = Read(certs[i].data, certs[i].datalen);
				var c = ReadCert(buf, -1);
				if (c == null)
					return Fail(E_CERT, "Certificate cannot be read");
				ids.Add(CertId(c, issuer));
				bufs.Add(buf);
			}
			var key = Key("OCSP", host, bufs.ToArray());
			if (!Answered(key, out var answer))
			{
				var n = nonce;
				if (n == null)
				{
					n = new byte[16];
					Random.NextBytes(n);
				}
				var gen = new OcspReqGenerator();
				foreach (var id in ids)
					gen.AddRequest(id);
				gen.SetRequestExtensions(new X509Extensions(new Hashtable { { OcspObjectIdentifiers.PkixOcspNonce, new X509Extension(false, new DerOctetString(new DerOctetString(n).GetEncoded())) } }));
				var res = Post(host, port, timeout, "application/ocsp-request", gen.Generate().GetEncoded(), out answer, out WSAResponse);
				if (res != OK)
					return res;
				var b = ReadOcsp(answer);
				if (b == null)
					return Fail(E_ANSWER, "The OCSP server gave no successful answer");
				var signer = b.GetCerts().FirstOrDefault() ?? issuer;
				try
				{
					if (signer == null || !b.Verify(signer.GetPublicKey()))
						return Fail(E_SIGN, "The OCSP answer's signature is not valid");
				}
				catch (Exception)
				{
					return Fail(E_SIGN, "The OCSP answer's signature is not valid");
				}
				var rn = Nonce(b);
				if (rn == null || !rn.SequenceEqual(n))
					return Fail(E_ANSWER, "The OCSP answer is not for this request");
			}
			var basic = ReadOcsp(answer);
			BasicInfo(basic, ref responseInfo);
			var single = basic.Responses.FirstOrDefault(s => s.GetCertID().Equals(ids[0]));
			if (single == null)
				return Fail(E_ANSWER, "The OCSP answer does not name the certificate");
			certInfo = CertInfo(single);
			return Deliver(key, answer, response, ref responseLen);
		}

		public static int UCLCTX_GetOCSPResponseInfo(IntPtr response, int responseLen, ref UAOCSPBasicResponseInfo responseInfo, UAOCSPCertInfo[] certInfo, ref int certCount)
		{
			if (response == IntPtr.Zero || responseLen <= 0)
				return Fail(E_NO_DATA, "No OCSP response");
			var b = ReadOcsp(Read(response, responseLen));
			if (b == null)
				return Fail(E_FORMAT, "Not an OCSP response");
			BasicInfo(b, ref responseInfo);
			var singles = b.Responses;
			if (certInfo != null)
				for (var i = 0; i < singles.Length && i < certInfo.Length; i++)
					certInfo[i] = CertInfo(singles[i]);
			certCount = certInfo == null ? singles.Length : Math.Min(singles.Length, certInfo.Length);
			return OK;
		}

		#endregion

		#region CMP

		/// <summary>
		/// Fetches from the CA's CMP server the certificates issued for the key keyId (the
		/// subject key identifier in hex), by a general message; each goes into the caller's
		/// buffer in certs that holds it, the others count as declined.
		/// </summary>
		public static int UCLCTX_RequestCMP(string keyId, string token, int tokenLen, UARecord[] certs, ref int certsCount, ref int declinedCerts, string host, int port, int timeout)
		{
			if (string.IsNullOrEmpty(keyId) || certs == null)
				return Fail(E_PARAM, "No key identifier");
			var res = Post(host, port, timeout, "application/pkixcmp", CmpKeyId.Request(keyId).GetEncoded(), out var answer, out _);
			if (res != OK)
				return res;
			IList<byte[]> found;
			string error;
			try
			{
				found = CmpKeyId.Certificates(PkiMessage.GetInstance(Asn1Object.FromByteArray(answer)), out error);
			}
			catch (Exception)
			{
				return Fail(E_ANSWER, "Not a CMP answer");
			}
			if (found == null)
				return Fail(E_NOT_FOUND, error);
			var n = 0;
			declinedCerts = 0;
			foreach (var der in found)
			{
				if (n < certsCount && n < certs.Length && certs[n].data != IntPtr.Zero && certs[n].datalen >= der.Length)
				{
					Marshal.Copy(der, 0, certs[n].data, der.Length);
					certs[n].datalen = der.Length;
					n++;
				}
				else
					declinedCerts++;
			}
			certsCount = n;
			return n == 0 ? Fail(E_NOT_FOUND, "The CA has no certificate for this key") : OK;
		}

		#endregion

		#region CRL

		public static int UCLD_CRL_GetInfo(IntPtr lib, int nmr, byte[] crl, int crlLen, ref UACRLinfo info, UARevCert[] revoked, ref int revokedCount)
		{
			X509Crl c;
			try
			{
				c = new X509CrlParser().ReadCrl(Take(crl, crlLen));
			}
			catch (Exception)
			{
				c = null;
			}
			if (c == null)
				return Fail(E_FORMAT, "Not a CRL");
			var aki = c.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
			var num = c.GetExtensionValue(X509Extensions.CrlNumber);
			info.issuer = c.IssuerDN.ToString();
			info.authorityKeyIdentifier = aki == null ? string.Empty : Hex(AuthorityKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(aki)).GetKeyIdentifier());
			info.crlNumber = num == null ? string.Empty : Hex(DerInteger.GetInstance(X509ExtensionUtilities.FromExtensionValue(num)).PositiveValue.ToByteArrayUnsigned());
			info.thisUpdate = Time(c.ThisUpdate);
			info.nextUpdate = c.NextUpdate == null ? new UASystemTime() : Time(c.NextUpdate.Value);
			var set = c.GetRevokedCertificates();
			var entries = set == null ? new List<X509CrlEntry>() : set.Cast<X509CrlEntry>().ToList();
			if (revoked != null)
			{
				for (var i = 0; i < entries.Count && i < revoked.Length; i++)
				{
					var e = entries[i];
					var reason = e.GetExtensionValue(X509Extensions.ReasonCode);
					revoked[i] = new UARevCert
					{
						serialNumber = Hex(e.SerialNumber.ToByteArrayUnsigned()), revocationDate = Time(e.RevocationDate),
						crlReason = reason == null ? 0 : DerEnumerated.GetInstance(X509ExtensionUtilities.FromExtensionValue(reason)).Value.IntValue
					};
				}
			}
			revokedCount = revoked == null ? entries.Count : Math.Min(entries.Count, revoked.Length);
			return OK;
		}

		#endregion
	}
}
