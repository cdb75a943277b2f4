// A shared part of the loopback stand-ins (stubs/DfsServer, EttnServer, SdoServer), compiled into
// each: the signed buffers they are sent, as the client's crypto library makes them (an attached CMS
// signature, bare or after "UA1_SIGN\0" and its length, behind any "TRANSPORTABLE\0" headers).
using System;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace Loopback
{
	/// <summary>A signed buffer: the signed data, the signer's certificate and its taxpayer codes.</summary>
	class Signed
	{
		static readonly byte[] UA1Sign = Encoding.ASCII.GetBytes("UA1_SIGN\0");
		static readonly byte[] Transportable = Encoding.ASCII.GetBytes("TRANSPORTABLE\0");
		static readonly DerObjectIdentifier OidOrgIdentifier = new DerObjectIdentifier("2.5.4.97");

		public byte[] Content;
		public X509Certificate Cert;
		/// <summary>The signer's taxpayer codes from its certificate: EDRPOU ("UA-" organisation identifier) and DRFO ("TINUA-" serial number).</summary>
		public string Edrpou, Drfo;

		public bool IsOf(string code) => !string.IsNullOrEmpty(code) && (code == Edrpou || code == Drfo);

		public string Code => string.IsNullOrEmpty(Edrpou) ? Drfo : Edrpou;

		/// <summary>
		/// Opens an attached signature, skipping the headers before it, and checks it with the
		/// certificate it carries. Null when buf is not a signature that holds.
		/// </summary>
		public static Signed Open(byte[] buf)
		{
			while (Label.Unwrap(Transportable, buf, out var rest) != null)
				buf = rest;
			buf = Label.Unwrap(UA1Sign, buf, out _) ?? buf;
			try
			{
				var sd = new CmsSignedData(buf);
				var si = sd.GetSignerInfos().GetSigners().Cast<SignerInformation>().FirstOrDefault();
				var cert = si == null ? null : sd.GetCertificates("Collection").GetMatches(si.SignerID).Cast<X509Certificate>().FirstOrDefault();
				if (cert == null || sd.SignedContent == null || !si.Verify(cert))
					return null;
				return new Signed
				{
					Content = (byte[])sd.SignedContent.GetContent(),
					Cert = cert,
					Edrpou = Name(cert.SubjectDN, OidOrgIdentifier, "UA-"),
					Drfo = Name(cert.SubjectDN, X509Name.SerialNumber, "TINUA-"),
				};
			}
			catch (Exception)
			{
				return null;
			}
		}

		static string Name(X509Name name, DerObjectIdentifier oid, string prefix)
		{
			var v = name.GetValueList(oid);
			var s = v.Count == 0 ? "" : (string)v[0];
			return s.StartsWith(prefix) ? s.Substring(prefix.Length) : s;
		}
	}

	/// <summary>The crypto library's labelled buffers: "LABEL\0", a 4-byte length, the body.</summary>
	static class Label
	{
		public static bool StartsWith(byte[] buf, byte[] mark) => buf != null && buf.Length >= mark.Length && !mark.Where((b, i) => buf[i] != b).Any();

		/// <summary>The body behind a label and its length, with what follows it in rest; null when buf has no such label.</summary>
		public static byte[] Unwrap(byte[] label, byte[] buf, out byte[] rest)
		{
			rest = null;
			if (!StartsWith(buf, label) || buf.Length < label.Length + 4)
				return null;
			int len = BitConverter.ToInt32(buf, label.Length);
			if (len < 0 || len > buf.Length - label.Length - 4)
				return null;
			rest = buf.Skip(label.Length + 4 + len).ToArray();
			return buf.Skip(label.Length + 4).Take(len).ToArray();
		}
	}
}
