// Stand-in for the waybill exchange: the signed buffers it is sent, as the client's crypto
// library makes them (an attached CMS signature, bare or after "UA1_SIGN\0" and its length), and
// the transport header inside (LibEdi.TTransHd.MakeBlock: "ZPOSTTRANSPORTABLE\0", the length,
// "KEY=VALUE" lines in Windows-1251).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace EttnServer
{
	class Signed
	{
		static readonly byte[] UA1Sign = Encoding.ASCII.GetBytes("UA1_SIGN\0");
		static readonly DerObjectIdentifier OidOrgIdentifier = new DerObjectIdentifier("2.5.4.97");

		public byte[] Content;
		/// <summary>The signer's taxpayer codes from its certificate: EDRPOU ("UA-" organisation identifier) and DRFO ("TINUA-" serial number).</summary>
		public string Edrpou, Drfo;

		public bool IsOf(string code) => !string.IsNullOrEmpty(code) && (code == Edrpou || code == Drfo);

		public string Code => string.IsNullOrEmpty(Edrpou) ? Drfo : Edrpou;

		/// <summary>The content of an attached signature that holds with the certificate it carries; null otherwise.</summary>
		public static Signed Open(byte[] buf)
		{
			if (buf == null)
				return null;
			if (StartsWith(buf, UA1Sign) && buf.Length >= UA1Sign.Length + 4)
			{
				int len = BitConverter.ToInt32(buf, UA1Sign.Length);
				if (len < 0 || len > buf.Length - UA1Sign.Length - 4)
					return null;
				buf = buf.Skip(UA1Sign.Length + 4).Take(len).ToArray();
			}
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

		public static bool StartsWith(byte[] buf, byte[] mark) => buf.Length >= mark.Length && !mark.Where((b, i) => buf[i] != b).Any();
	}

	static class TransHeader
	{
		static readonly byte[] Mark = Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE\0");

		/// <summary>The header's fields; null when block does not start with one.</summary>
		public static Dictionary<string, string> Parse(byte[] block)
		{
			if (block == null || !Signed.StartsWith(block, Mark) || block.Length < Mark.Length + 4)
				return null;
			int len = BitConverter.ToInt32(block, Mark.Length);
			if (len < 0 || len > block.Length - Mark.Length - 4)
				return null;
			var hd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var line in Encoding.GetEncoding(1251).GetString(block, Mark.Length + 4, len).Split(new[] { '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = line.Split('=');
				if (kv.Length > 1)
					hd[kv[0].Trim()] = kv[1].Trim();
			}
			return hd;
		}
	}
}
