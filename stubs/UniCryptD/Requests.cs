// Stand-in for UniCryptD (see Exports.cs): certificate requests. A new EC P-256 key and a
// PKCS#10 request for it with the subject and key usage the caller gives; the key goes into a
// key file, or onto the connected key carrier.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using LibEdi;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509.Extension;

namespace UniCryptD
{
	public static partial class Exports
	{
		static X509Name Subject(UAReqInfo info)
		{
			var oids = new ArrayList();
			var values = new ArrayList();
			void Add(DerObjectIdentifier oid, string value)
			{
				if (string.IsNullOrEmpty(value))
					return;
				oids.Add(oid);
				values.Add(value);
			}
			Add(X509Name.C, "UA");
			Add(X509Name.O, info.OrganizationName);
			Add(X509Name.OU, info.OrganizationalUnitName);
			Add(X509Name.T, info.Title);
			Add(X509Name.CN, info.Name);
			Add(X509Name.Surname, info.Surname);
			Add(X509Name.GivenName, info.GivenName);
			Add(X509Name.SerialNumber, string.IsNullOrEmpty(info.DRFO) ? info.SerialNumber : "TINUA-" + info.DRFO);
			Add(OidOrgIdentifier, string.IsNullOrEmpty(info.EDRPOU) ? null : "UA-" + info.EDRPOU);
			Add(X509Name.EmailAddress, info.Email);
			Add(X509Name.TelephoneNumber, info.Tel);
			Add(X509Name.Street, info.Adres);
			Add(X509Name.ST, info.Obl);
			Add(X509Name.L, info.Rayon);
			Add(X509Name.PostalCode, info.PostalCode);
			return new X509Name(oids, values);
		}

		static byte[] Request(UAReqInfo info, Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair kp)
		{
			var ext = new X509Extensions(new Hashtable { { X509Extensions.KeyUsage, new X509Extension(true, new DerOctetString(new KeyUsage(info.KeyUsage == 0 ? KeyUsage.DigitalSignature | KeyUsage.NonRepudiation | KeyUsage.KeyAgreement : info.KeyUsage))) } });
			var attrs = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(ext)));
			return new Pkcs10CertificationRequest("SHA256WITHECDSA", Subject(info), kp.Public, attrs, kp.Private).GetEncoded();
		}

		/// <summary>
		/// The key identifier as the info's subjectKeyIdentifier holds it: ASCII, zero-padded.
		/// </summary>
		static byte[] KeyIdField(string keyId)
		{
			var field = new byte[65];
			var b = Encoding.ASCII.GetBytes(keyId);
			Buffer.BlockCopy(b, 0, field, 0, Math.Min(b.Length, field.Length - 1));
			return field;
		}

		/// <summary>
		/// One key, and a request for it with request1Info (and, given request2Info, a second
		/// request for the same key with that subject and key usage). Without a key buffer in the
		/// call that fills, the key is written to the carrier connected as privateKeyLen. The
		/// key identifier goes into each info's subjectKeyIdentifier.
		/// </summary>
		public static int UCLCTX_CreateSimpleCertRequest(ref UAReqInfo request1Info, IntPtr request2Info, string password, byte[] privateKey, ref int privateKeyLen, byte[] request1, ref int request1Len, byte[] request2, ref int request2Len)
		{
			if (request1 == null)
			{
				// Size query: a P-256 key file and request stay well below these.
				privateKeyLen = 1024;
				request1Len = 2048;
				request2Len = request2Info == IntPtr.Zero ? 0 : 2048;
				return OK;
			}
			string dir = null;
			if (privateKey == null && (dir = Connected(privateKeyLen)) == null)
				return Fail(E_PARAM, "No key buffer and no key carrier connected");
			var kp = NewKeyPair();
			var keyId = Hex(new SubjectKeyIdentifierStructure(kp.Public).GetKeyIdentifier());
			var key = WriteKey(kp.Private, password);
			var res = dir != null ? OK : Put(key, privateKey, ref privateKeyLen);
			if (res == OK)
				res = Put(Request(request1Info, kp), request1, ref request1Len);
			if (res == OK && request2Info != IntPtr.Zero)
			{
				var info2 = (UAReqInfo)Marshal.PtrToStructure(request2Info, typeof(UAReqInfo));
				res = Put(Request(info2, kp), request2, ref request2Len);
				info2.subjectKeyIdentifier = KeyIdField(keyId);
				Marshal.StructureToPtr(info2, request2Info, true);
			}
			if (res != OK)
				return res;
			if (dir != null)
				File.WriteAllBytes(Path.Combine(dir, keyId + ".key"), key);
			request1Info.subjectKeyIdentifier = KeyIdField(keyId);
			return OK;
		}
	}
}
