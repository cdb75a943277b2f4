// Stand-in for UniCryptD (see Exports.cs): certificate fields, key files and key pair checks.
using System;
using System.Linq;
using System.Text;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace UniCryptD
{
	public static partial class Exports
	{
		/// <summary>
		/// Subject attribute for the taxpayer codes: EDRPOU as "UA-" plus 8 digits in the
		/// organization identifier, DRFO (10 digits) in the serial number.
		/// </summary>
		static readonly DerObjectIdentifier OidOrgIdentifier = new DerObjectIdentifier("2.5.4.97");
		/// <summary>The person's record number in the demographic register (subject directory attribute).</summary>
		const string OidEddr = "1.2.804.2.1.1.1.11.1.4.7.1";

		static X509Certificate ReadCert(byte[] cert, int certLen)
		{
			try
			{
				var c = Take(cert, certLen);
				return c == null || c.Length == 0 ? null : new X509CertificateParser().ReadCertificate(c);
			}
			catch (Exception)
			{
				return null;
			}
		}

		static string Hex(byte[] b)
		{
			return b == null ? string.Empty : Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(b).ToUpperInvariant();
		}

		public static string SubjectKeyId(X509Certificate cert)
		{
			var ext = cert.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
			if (ext != null)
				return Hex(SubjectKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext)).GetKeyIdentifier());
			return Hex(new SubjectKeyIdentifierStructure(cert.GetPublicKey()).GetKeyIdentifier());
		}

		static string AuthorityKeyId(X509Certificate cert)
		{
			var ext = cert.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
			return ext == null ? string.Empty : Hex(AuthorityKeyIdentifier.GetInstance(X509ExtensionUtilities.FromExtensionValue(ext)).GetKeyIdentifier());
		}

		static string Name(X509Name name, DerObjectIdentifier oid)
		{
			var v = name.GetValueList(oid);
			return v.Count == 0 ? string.Empty : (string)v[0];
		}

		static string Access(X509Certificate cert, DerObjectIdentifier ext, DerObjectIdentifier method)
		{
			var v = cert.GetExtensionValue(ext);
			if (v == null)
				return string.Empty;
			var seq = Asn1Sequence.GetInstance(X509ExtensionUtilities.FromExtensionValue(v));
			foreach (var e in seq)
			{
				var ad = AccessDescription.GetInstance(e);
				if (ad.AccessMethod.Equals(method) && ad.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
					return DerIA5String.GetInstance(ad.AccessLocation.Name).GetString();
			}
			return string.Empty;
		}

		static void Codes(X509Certificate cert, out string edrpou, out string drfo)
		{
			edrpou = Name(cert.SubjectDN, OidOrgIdentifier);
			if (edrpou.StartsWith("UA-"))
				edrpou = edrpou.Substring(3);
			drfo = Name(cert.SubjectDN, X509Name.SerialNumber);
			if (drfo.StartsWith("TINUA-"))
				drfo = drfo.Substring(6);
		}

		static UASystemTime Time(DateTime dt)
		{
			return UASystemTime.FromDateTime(dt.ToLocalTime());
		}

		static int CertType(X509Certificate cert)
		{
			if (cert.GetBasicConstraints() < 0)
				return (int)CertTypes.CT_USER;
			return cert.IssuerDN.Equivalent(cert.SubjectDN) ? (int)CertTypes.CT_ROOT_CA : (int)CertTypes.CT_ROOT_UNKNOWN;
		}

		public static int UCLD_Cert_GetStructB(IntPtr lib, int nmr, byte[] cert, int certLen, ref UACertInfo info)
		{
			var c = ReadCert(cert, certLen);
			if (c == null)
				return Fail(E_CERT, "Certificate cannot be read");
			Codes(c, out var edrpou, out var drfo);
			info.Type = CertType(c);
			info.SN = Hex(c.SerialNumber.ToByteArrayUnsigned());
			info.Serial = SubjectKeyId(c);
			info.SerialVALREREL = info.Serial;
			info.Issuer = c.IssuerDN.ToString();
			info.IssuerSN = AuthorityKeyId(c);
			info.Subject = c.SubjectDN.ToString();
			info.Name = Name(c.SubjectDN, X509Name.CN);
			info.OrgName = Name(c.SubjectDN, X509Name.O);
			info.EDRPOU = edrpou;
			info.DRFO = drfo;
			info.dateBeg = Time(c.NotBefore);
			info.dateEnd = Time(c.NotAfter);
			info.Title = Name(c.SubjectDN, X509Name.T);
			info.Email = Name(c.SubjectDN, X509Name.EmailAddress);
			info.Tel = Name(c.SubjectDN, X509Name.TelephoneNumber);
			info.Adres = Name(c.SubjectDN, X509Name.Street);
			info.Obl = Name(c.SubjectDN, X509Name.ST);
			info.Rayon = Name(c.SubjectDN, X509Name.L);
			info.PostalCode = Name(c.SubjectDN, X509Name.PostalCode);
			info.UnitName = Name(c.SubjectDN, X509Name.OU);
			info.EDDRU = string.Empty;
			var sda = c.GetExtensionValue(X509Extensions.SubjectDirectoryAttributes);
			if (sda != null)
				foreach (AttributeX509 a in SubjectDirectoryAttributes.GetInstance(X509ExtensionUtilities.FromExtensionValue(sda)).Attributes)
					if (a.AttrType.Id == OidEddr && a.AttrValues.Count > 0)
						info.EDDRU = a.AttrValues[0].ToString();
			info.PKAlg = c.GetPublicKey() is RsaKeyParameters ? TenPublicKeyAlgorithm.enRSA_ALG : TenPublicKeyAlgorithm.enOTHER_ALG;
			return OK;
		}

		public static int UCLD_Cert_GetExtStructB(IntPtr lib, int nmr, byte[] cert, int certLen, ref UAExtCertInfo info)
		{
			var c = ReadCert(cert, certLen);
			if (c == null)
				return Fail(E_CERT, "Certificate cannot be read");
			Codes(c, out var edrpou, out var drfo);
			info.Type = CertType(c);
			info.serialNumber = Hex(c.SerialNumber.ToByteArrayUnsigned());
			info.issuer = c.IssuerDN.ToString();
			info.issuerID = Name(c.IssuerDN, OidOrgIdentifier);
			info.subject = c.SubjectDN.ToString();
			info.subjectCN = Name(c.SubjectDN, X509Name.CN);
			info.subjectO = Name(c.SubjectDN, X509Name.O);
			info.subjectTitle = Name(c.SubjectDN, X509Name.T);
			info.Name = info.subjectCN;
			info.Surname = Name(c.SubjectDN, X509Name.Surname);
			info.GivenName = Name(c.SubjectDN, X509Name.GivenName);
			info.Title = info.subjectTitle;
			info.Email = Name(c.SubjectDN, X509Name.EmailAddress);
			info.Tel = Name(c.SubjectDN, X509Name.TelephoneNumber);
			info.Adres = Name(c.SubjectDN, X509Name.Street);
			info.Obl = Name(c.SubjectDN, X509Name.ST);
			info.Rayon = Name(c.SubjectDN, X509Name.L);
			info.PostalCode = Name(c.SubjectDN, X509Name.PostalCode);
			info.EDRPOU = edrpou;
			info.DRFO = drfo;
			info.subjectKeyIdentifier = SubjectKeyId(c);
			info.authorityKeyIdentifier = AuthorityKeyId(c);
			info.accessOCSP = Access(c, X509Extensions.AuthorityInfoAccess, AccessDescription.IdADOcsp);
			info.accessTimeStamping = Access(c, X509Extensions.SubjectInfoAccess, new DerObjectIdentifier("1.3.6.1.5.5.7.48.3"));
			info.accessCMP = Access(c, X509Extensions.AuthorityInfoAccess, AccessDescription.IdADCAIssuers);
			info.dateBeg = Time(c.NotBefore);
			info.dateEnd = Time(c.NotAfter);
			var ku = c.GetKeyUsage();
			var bits = 0;
			if (ku != null)
				for (var i = 0; i < ku.Length && i < 9; i++)
					if (ku[i])
						bits |= i < 8 ? 0x80 >> i : 0x8000;
			info.KeyUsage = (TenKeyUsage)bits;
			var eku = c.GetExtendedKeyUsage();
			if (eku != null && info.ExtKeyUsageExt != IntPtr.Zero)
			{
				var oids = Encoding.ASCII.GetBytes(string.Join("\n", eku.Cast<string>()) + "\0");
				System.Runtime.InteropServices.Marshal.Copy(oids, 0, info.ExtKeyUsageExt, Math.Min(oids.Length, info.ExtKeyUsageExtLen));
			}
			info.IsKeyOnSmartId = false;
			return OK;
		}

		public static int UCLCTX_GetCertInfo(byte[] cert, int certLen, out UAExtCertInfo info)
		{
			info = new UAExtCertInfo();
			return UCLD_Cert_GetExtStructB(IntPtr.Zero, NmrDefault, cert, certLen, ref info);
		}

		/// <summary>
		/// A key file is a PKCS#8 EncryptedPrivateKeyInfo; a wrong password fails its decryption.
		/// </summary>
		static int ReadKey(byte[] key, int keyLen, string password, out AsymmetricKeyParameter priv)
		{
			priv = null;
			EncryptedPrivateKeyInfo epki;
			try
			{
				epki = EncryptedPrivateKeyInfo.GetInstance(Asn1Object.FromByteArray(Take(key, keyLen)));
			}
			catch (Exception)
			{
				return Fail(E_KEY, "Key file cannot be read");
			}
			try
			{
				priv = PrivateKeyFactory.DecryptKey((password ?? string.Empty).ToCharArray(), epki);
				return OK;
			}
			catch (Exception)
			{
				return Fail(E_PASSW, "Wrong key password");
			}
		}

		public static byte[] WriteKey(AsymmetricKeyParameter priv, string password)
		{
			var salt = new byte[16];
			Random.NextBytes(salt);
			return PrivateKeyFactory.EncryptKey(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id, (password ?? string.Empty).ToCharArray(), salt, 2048, priv);
		}

		/// <summary>
		/// The private key for a certificate: from the key file, or (key null) from the key
		/// carrier connected as keyTag, found there by the certificate's key identifier.
		/// </summary>
		static int GetKey(byte[] cert, int certLen, byte[] key, int keyLen, string password, out X509Certificate c, out AsymmetricKeyParameter priv)
		{
			priv = null;
			c = ReadCert(cert, certLen);
			if (c == null)
				return Fail(E_CERT, "Certificate cannot be read");
			int res;
			if (key == null)
			{
				res = TokenKey(keyLen, SubjectKeyId(c), out key);
				if (res != OK)
					return res;
				keyLen = key.Length;
				var i = password == null ? -1 : password.IndexOf("\r\n", StringComparison.Ordinal);
				if (i >= 0)
					password = password.Substring(i + 2);
			}
			res = ReadKey(key, keyLen, password, out priv);
			if (res != OK)
				return res;
			return KeyMatches(c, priv) ? OK : Fail(E_NOT_MATCH, "Key does not match the certificate");
		}

		static bool KeyMatches(X509Certificate c, AsymmetricKeyParameter priv)
		{
			var pub = c.GetPublicKey();
			if (priv is ECPrivateKeyParameters ec && pub is ECPublicKeyParameters ecp)
				return ecp.Q.Equals(ec.Parameters.G.Multiply(ec.D).Normalize());
			if (priv is RsaPrivateCrtKeyParameters rsa && pub is RsaKeyParameters rsap)
				return rsa.Modulus.Equals(rsap.Modulus) && rsa.PublicExponent.Equals(rsap.Exponent);
			return false;
		}

		public static int UCLCTX_CheckKeyPair(byte[] cert, int certLen, byte[] privateKey, int privateKeyLen, string password)
		{
			return GetKey(cert, certLen, privateKey, privateKeyLen, password, out _, out _);
		}

		public static int UCLD_Cert_CheckSKMatchB(IntPtr lib, int nmr, byte[] sk, int skLen, byte[] cert, int certLen, string password)
		{
			return GetKey(cert, certLen, sk, skLen, password, out _, out _);
		}

		public static int UCLCTX_CheckSignatureCertificate(byte[] cert, int certLen, byte[] certIssuer, int certIssuerLen)
		{
			var c = ReadCert(cert, certLen);
			var i = ReadCert(certIssuer, certIssuerLen);
			if (c == null || i == null)
				return Fail(E_CERT, "Certificate cannot be read");
			try
			{
				c.Verify(i.GetPublicKey());
				return OK;
			}
			catch (Exception)
			{
				return Fail(E_SIGN, "Certificate is not signed by the issuer");
			}
		}

		public static int UCLD_ChangeKeyPassword(IntPtr lib, int nmr, string oldPassword, byte[] oldKey, int oldKeyLen, string newPassword, byte[] newKey, ref int newKeyLen)
		{
			var res = ReadKey(oldKey, oldKeyLen, oldPassword, out var priv);
			if (res != OK)
				return res;
			return Put(WriteKey(priv, newPassword), newKey, ref newKeyLen);
		}

		/// <summary>
		/// A new EC P-256 key and a self-signed certificate for it, valid one year.
		/// </summary>
		public static int UCLCTX_CreateSelfSignedCertificate(IntPtr certInfo, TenSigningScheme paramsId, string password, byte[] privateKey, ref int privateKeyLen, byte[] certNew, ref int certNewLen)
		{
			if (privateKey == null || certNew == null)
			{
				// Size query: a P-256 key file and certificate stay well below these.
				privateKeyLen = 1024;
				certNewLen = 2048;
				return OK;
			}
			var kp = NewKeyPair();
			var name = new X509Name("CN=Self-signed " + Hex(BitConverter.GetBytes(DateTime.UtcNow.Ticks)));
			var cert = MakeCert(name, kp.Public, name, kp.Private, kp.Public, DateTime.UtcNow.AddYears(1), false);
			var res = Put(WriteKey(kp.Private, password), privateKey, ref privateKeyLen);
			return res != OK ? res : Put(cert.GetEncoded(), certNew, ref certNewLen);
		}

		static AsymmetricCipherKeyPair NewKeyPair()
		{
			var gen = GeneratorUtilities.GetKeyPairGenerator("EC");
			gen.Init(new ECKeyGenerationParameters(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1, Random));
			return gen.GenerateKeyPair();
		}

		static X509Certificate MakeCert(X509Name subject, AsymmetricKeyParameter pub, X509Name issuer, AsymmetricKeyParameter issuerKey, AsymmetricKeyParameter issuerPub, DateTime notAfter, bool ca)
		{
			var gen = new X509V3CertificateGenerator();
			var serial = new byte[8];
			Random.NextBytes(serial);
			gen.SetSerialNumber(new Org.BouncyCastle.Math.BigInteger(1, serial));
			gen.SetIssuerDN(issuer);
			gen.SetSubjectDN(subject);
			gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
			gen.SetNotAfter(notAfter);
			gen.SetPublicKey(pub);
			gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, new SubjectKeyIdentifierStructure(pub));
			gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(issuerPub));
			gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign | KeyUsage.CrlSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyAgreement));
			return gen.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory(issuerKey is ECPrivateKeyParameters ? "SHA256WITHECDSA" : "SHA256WITHRSA", issuerKey, Random));
		}
	}
}
