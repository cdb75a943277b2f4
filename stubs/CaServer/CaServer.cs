// Stand-in for the certificate authority's servers, which can't be had here: one HTTP server on
// loopback that answers each request from its content, told apart by content type:
//   application/timestamp-query  RFC 3161 timestamp over the hash the request gives
//   application/ocsp-request     OCSP status of each certificate the request names
//   application/pkixcmp          CMP: the certificates issued for a key identifier
//   application/pkcs10           the registration desk: issues a certificate for the request
// Its CA and TSA keys and the certificates it issued are kept in its data folder; a certificate
// is revoked by a line "<serial in hex>" (optionally followed by a CRL reason code) in
// revoked.txt there. Certificates it issues name its own OCSP, CMP and timestamp addresses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.X509.Store;
using Loopback;
using UniCryptD;

namespace CaServer
{
	public class Server
	{
		static readonly SecureRandom Random = new SecureRandom();
		readonly HttpListener _Listener = new HttpListener();
		readonly string _Dir;
		public string Dir => _Dir;
		readonly object _Lock = new object();
		AsymmetricKeyParameter _CaKey, _TsaKey;
		X509Certificate _CaCert, _TsaCert;

		public string Url { get; }
		public string OcspUrl => Url + "services/ocsp/";
		public string TspUrl => Url + "services/tsp/";
		public string CmpUrl => Url + "services/cmp/";
		public X509Certificate CaCert => _CaCert;

		public Server(int port, string dir)
		{
			Url = "http://127.0.0.1:" + port + "/";
			_Dir = dir;
			_Listener.Prefixes.Add(Url);
		}

		public void Start()
		{
			Directory.CreateDirectory(Path.Combine(_Dir, "issued"));
			LoadKeys();
			_Listener.Start();
			new Thread(() => Http.Serve(_Listener, Handle)) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			_Listener.Close();
		}

		void Handle(HttpListenerContext ctx)
		{
			try
			{
				byte[] body;
				using (var ms = new MemoryStream())
				{
					ctx.Request.InputStream.CopyTo(ms);
					body = ms.ToArray();
				}
				var type = (ctx.Request.ContentType ?? string.Empty).Split(';')[0].Trim().ToLowerInvariant();
				string answerType;
				byte[] answer;
				if (CloudKey.Handles(ctx.Request.Url.AbsolutePath))
					answer = CloudKey.Answer(ctx.Request.Url.AbsolutePath, ctx.Request.Headers["Content-Encoding"], body, _CaCert, out answerType);
				else
				{
					switch (type)
					{
						case "application/timestamp-query": answer = Timestamp(body); answerType = "application/timestamp-reply"; break;
						case "application/ocsp-request": answer = Ocsp(body); answerType = "application/ocsp-response"; break;
						case "application/pkixcmp": answer = Cmp(body); answerType = "application/pkixcmp"; break;
						// Any request whose signature verifies gets a certificate here with the
						// subject it asks for, whereas a real registration desk checks the
						// applicant before issuing.
						case "application/pkcs10": answer = Issue(body).GetEncoded(); answerType = "application/pkix-cert"; break;
						default: answer = null; answerType = null; break;
					}
				}
				if (answer == null)
					ctx.Response.StatusCode = CloudKey.Handles(ctx.Request.Url.AbsolutePath) ? 403 : 400;
				else
				{
					ctx.Response.ContentType = answerType;
					ctx.Response.ContentLength64 = answer.Length;
					ctx.Response.OutputStream.Write(answer, 0, answer.Length);
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
				// A request that fails to parse or process gets a bare HTTP 400 here. A real OCSP
				// responder or timestamp authority instead answers with a protocol error status in
				// its own response structure.
				ctx.Response.StatusCode = 400;
			}
			ctx.Response.Close();
		}

		#region Keys and certificates

		static AsymmetricCipherKeyPair NewKeyPair()
		{
			var gen = GeneratorUtilities.GetKeyPairGenerator("EC");
			gen.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, Random));
			return gen.GenerateKeyPair();
		}

		X509Certificate MakeCert(X509Name subject, AsymmetricKeyParameter pub, int keyUsage, bool ca, KeyPurposeID purpose, AsymmetricKeyParameter signKey, X509Certificate issuer)
		{
			var gen = new X509V3CertificateGenerator();
			var serial = new byte[8];
			Random.NextBytes(serial);
			gen.SetSerialNumber(new BigInteger(1, serial));
			gen.SetIssuerDN(issuer?.SubjectDN ?? subject);
			gen.SetSubjectDN(subject);
			gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			gen.SetNotAfter(DateTime.UtcNow.AddYears(ca ? 10 : 2));
			gen.SetPublicKey(pub);
			gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(pub));
			gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(issuer?.GetPublicKey() ?? pub));
			gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
			if (ca)
				gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
			if (purpose != null)
				gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(purpose));
			{
				gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new DerSequence(
					new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, OcspUrl)),
					new AccessDescription(AccessDescription.IdADCAIssuers, new GeneralName(GeneralName.UniformResourceIdentifier, CmpUrl))));
				gen.AddExtension(X509Extensions.SubjectInfoAccess, false, new DerSequence(
					new AccessDescription(new DerObjectIdentifier("1.3.6.1.5.5.7.48.3"), new GeneralName(GeneralName.UniformResourceIdentifier, TspUrl))));
			}
			return gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", signKey, Random));
		}

		/// <summary>
		/// The organization identifier of the CA stand-in: the id of its crypt/CA entry in the config.
		/// </summary>
		public const string OrgId = "UA-00000001";

		static X509Name Name(string cn)
		{
			return new X509Name(new ArrayList { X509Name.C, X509Name.O, new DerObjectIdentifier("2.5.4.97"), X509Name.CN }, new ArrayList { "UA", "CA stand-in", OrgId, cn });
		}

		/// <summary>
		/// The CA and TSA keys from the data folder, made there on the first start.
		/// </summary>
		void LoadKeys()
		{
			var caKey = Path.Combine(_Dir, "ca.key");
			if (!File.Exists(caKey))
			{
				var ca = NewKeyPair();
				var caCert = MakeCert(Name("CA stand-in"), ca.Public, KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature, true, null, ca.Private, null);
				var tsa = NewKeyPair();
				var tsaCert = MakeCert(Name("TSA stand-in"), tsa.Public, KeyUsage.DigitalSignature, false, KeyPurposeID.IdKPTimeStamping, ca.Private, caCert);
				File.WriteAllBytes(Path.Combine(_Dir, "ca.cer"), caCert.GetEncoded());
				File.WriteAllBytes(Path.Combine(_Dir, "tsa.cer"), tsaCert.GetEncoded());
				File.WriteAllBytes(Path.Combine(_Dir, "tsa.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(tsa.Private).GetEncoded());
				File.WriteAllBytes(caKey, PrivateKeyInfoFactory.CreatePrivateKeyInfo(ca.Private).GetEncoded());
			}
			_CaKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(caKey));
			_TsaKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(_Dir, "tsa.key")));
			_CaCert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(_Dir, "ca.cer")));
			_TsaCert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(_Dir, "tsa.cer")));
		}

		/// <summary>
		/// A certificate for a PKCS#10 request whose signature holds, with its subject and the
		/// key usage it asks for; kept under its key identifier.
		/// </summary>
		public X509Certificate Issue(byte[] request)
		{
			var req = new Pkcs10CertificationRequest(request);
			if (!req.Verify())
				throw new ArgumentException("The request's signature is not valid");
			var info = req.GetCertificationRequestInfo();
			var ku = req.GetRequestedExtensions()?.GetExtension(X509Extensions.KeyUsage);
			var usage = ku == null ? KeyUsage.DigitalSignature | KeyUsage.NonRepudiation : KeyUsage.GetInstance(ku.GetParsedValue()).IntValue;
			X509Certificate cert;
			lock (_Lock)
				cert = MakeCert(info.Subject, req.GetPublicKey(), usage, false, null, _CaKey, _CaCert);
			var keyId = Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(new SubjectKeyIdentifierStructure(cert.GetPublicKey()).GetKeyIdentifier()).ToUpperInvariant();
			File.WriteAllBytes(Path.Combine(_Dir, "issued", keyId + "-" + cert.SerialNumber.ToString(16) + ".cer"), cert.GetEncoded());
			return cert;
		}

		IEnumerable<X509Certificate> Issued()
		{
			yield return _CaCert;
			yield return _TsaCert;
			foreach (var f in Directory.GetFiles(Path.Combine(_Dir, "issued"), "*.cer"))
				yield return new X509CertificateParser().ReadCertificate(File.ReadAllBytes(f));
		}

		#endregion

		#region Services

		byte[] Timestamp(byte[] body)
		{
			var req = new TimeStampRequest(body);
			var tokenGen = new TimeStampTokenGenerator(_TsaKey, _TsaCert, TspAlgorithms.Sha256, "1.2.3.4.1");
			tokenGen.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { _TsaCert })));
			var gen = new TimeStampResponseGenerator(tokenGen, new ArrayList { TspAlgorithms.Sha1, TspAlgorithms.Sha256, TspAlgorithms.Sha384, TspAlgorithms.Sha512 });
			var serial = new byte[8];
			Random.NextBytes(serial);
			return gen.Generate(req, new BigInteger(1, serial), DateTime.UtcNow).GetEncoded();
		}

		/// <summary>
		/// Revoked serials (hex) with their CRL reason, from revoked.txt.
		/// </summary>
		Dictionary<BigInteger, int> Revoked()
		{
			var res = new Dictionary<BigInteger, int>();
			var file = Path.Combine(_Dir, "revoked.txt");
			if (File.Exists(file))
				foreach (var line in File.ReadAllLines(file))
				{
					var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (p.Length > 0)
						res[new BigInteger(p[0], 16)] = p.Length > 1 ? int.Parse(p[1]) : CrlReason.Unspecified;
				}
			return res;
		}

		byte[] Ocsp(byte[] body)
		{
			var req = new OcspReq(body);
			var issued = Issued().ToList();
			var revoked = Revoked();
			var gen = new BasicOcspRespGenerator(_CaCert.GetPublicKey());
			foreach (var r in req.GetRequestList())
			{
				var id = r.GetCertID();
				CertificateStatus status = new UnknownStatus();
				if (id.MatchesIssuer(_CaCert) && issued.Any(c => c.SerialNumber.Equals(id.SerialNumber)))
					status = revoked.TryGetValue(id.SerialNumber, out var reason)
						? new RevokedStatus(File.GetLastWriteTimeUtc(Path.Combine(_Dir, "revoked.txt")), reason)
						: CertificateStatus.Good;
				gen.AddResponse(id, status);
			}
			var nonce = req.GetExtensionValue(OcspObjectIdentifiers.PkixOcspNonce);
			if (nonce != null)
				gen.SetResponseExtensions(new X509Extensions(new Hashtable { { OcspObjectIdentifiers.PkixOcspNonce, new X509Extension(false, nonce) } }));
			var basic = gen.Generate("SHA256WITHECDSA", _CaKey, new[] { _CaCert }, DateTime.UtcNow);
			return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
		}

		byte[] Cmp(byte[] body)
		{
			var keyId = CmpKeyId.KeyIdOf(PkiMessage.GetInstance(Asn1Object.FromByteArray(body)));
			// Only lookups by key identifier are answered here, while real CMP servers also handle
			// requests such as certificate issuance and key update.
			if (keyId == null)
				return CmpKeyId.Error("Only certificates by key identifier are given here").GetEncoded();
			var certs = Issued().Where(c => string.Equals(Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(new SubjectKeyIdentifierStructure(c.GetPublicKey()).GetKeyIdentifier()), keyId, StringComparison.OrdinalIgnoreCase)).ToList();
			return (certs.Count == 0 ? CmpKeyId.Error("No certificate for the key " + keyId) : CmpKeyId.Answer(certs.Select(c => c.CertificateStructure))).GetEncoded();
		}

		#endregion
	}
}
