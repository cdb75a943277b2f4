// Stand-in for the document-exchange service: the wire formats it reads and writes, as the
// client's code writes and reads them (transport header of LibEdi.TTransHd and PtnImpl.MakeBlock,
// signed buffers of the crypto library, the exchange container of Edi.Models.EdiMessage).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;

namespace SdoServer
{
	/// <summary>
	/// The transport header: "ZPOSTTRANSPORTABLE\0", a 4-byte length (header text plus its zero
	/// terminator), "KEY=VALUE" lines in Windows-1251, then the payload.
	/// </summary>
	class TransHeader : Dictionary<string, string>
	{
		static readonly byte[] Mark = Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE\0");
		internal static Encoding Enc = Encoding.GetEncoding(1251);

		public TransHeader() : base(StringComparer.OrdinalIgnoreCase) { }

		public TransHeader(TransHeader other) : base(other, StringComparer.OrdinalIgnoreCase) { }

		public string Get(string key) => TryGetValue(key, out var v) && v.Length > 0 ? v : null;

		public long? GetLong(string key) => long.TryParse(Get(key), out var v) ? v : (long?)null;

		public void Set(string key, string value)
		{
			if (string.IsNullOrEmpty(value))
				Remove(key);
			else
				this[key] = value;
		}

		public static bool StartsWith(byte[] buf, byte[] mark)
		{
			return buf != null && buf.Length >= mark.Length && !mark.Where((b, i) => buf[i] != b).Any();
		}

		/// <summary>Reads the header at the start of block; null when block has none.</summary>
		public static TransHeader Parse(byte[] block, out byte[] payload)
		{
			payload = null;
			if (!StartsWith(block, Mark) || block.Length < Mark.Length + 4)
				return null;
			int len = BitConverter.ToInt32(block, Mark.Length);
			int start = Mark.Length + 4;
			if (len < 0 || len > block.Length - start)
				return null;
			var hd = new TransHeader();
			foreach (var line in Enc.GetString(block, start, len).Split(new[] { '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = line.Split('=');
				if (kv.Length > 1)
					hd[kv[0].Trim()] = kv[1].Trim();
			}
			payload = new byte[block.Length - start - len];
			Buffer.BlockCopy(block, start + len, payload, 0, payload.Length);
			return hd;
		}

		public byte[] ToBlock(byte[] payload)
		{
			var text = Enc.GetBytes(string.Concat(this.Select(kv => kv.Key + "=" + kv.Value + "\r\n")));
			using (var ms = new MemoryStream())
			{
				var w = new BinaryWriter(ms);
				w.Write(Mark);
				w.Write(text.Length + 1);
				w.Write(text);
				w.Write((byte)0);
				if (payload != null)
					w.Write(payload);
				w.Flush();
				return ms.ToArray();
			}
		}
	}

	/// <summary>A signed buffer: the signed data, the signer's certificate and its taxpayer codes.</summary>
	class Signed
	{
		static readonly byte[] UA1Sign = Encoding.ASCII.GetBytes("UA1_SIGN\0");
		static readonly byte[] Transportable = Encoding.ASCII.GetBytes("TRANSPORTABLE\0");
		static readonly DerObjectIdentifier OidOrgIdentifier = new DerObjectIdentifier("2.5.4.97");

		public byte[] Content;
		public X509Certificate Cert;
		public string Edrpou;
		public string Drfo;

		public bool IsOf(string code) => !string.IsNullOrEmpty(code) && (code == Edrpou || code == Drfo);

		/// <summary>
		/// Opens an attached CMS signature, bare or in the older "UA1_SIGN\0" + length wrapping,
		/// behind any "TRANSPORTABLE\0" headers, and checks it with the certificate it carries.
		/// Null when buf is not a signature that holds.
		/// </summary>
		public static Signed Open(byte[] buf)
		{
			while (TransHeader.StartsWith(buf, Transportable) && buf.Length >= Transportable.Length + 4)
			{
				int len = BitConverter.ToInt32(buf, Transportable.Length);
				if (len < 0 || Transportable.Length + 4 + len > buf.Length)
					return null;
				buf = buf.Skip(Transportable.Length + 4 + len).ToArray();
			}
			if (TransHeader.StartsWith(buf, UA1Sign) && buf.Length >= UA1Sign.Length + 4)
			{
				int len = BitConverter.ToInt32(buf, UA1Sign.Length);
				if (len < 0 || UA1Sign.Length + 4 + len > buf.Length)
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
				var ret = new Signed { Content = (byte[])sd.SignedContent.GetContent(), Cert = cert };
				ret.Edrpou = Name(cert.SubjectDN, OidOrgIdentifier);
				if (ret.Edrpou.StartsWith("UA-"))
					ret.Edrpou = ret.Edrpou.Substring(3);
				ret.Drfo = Name(cert.SubjectDN, X509Name.SerialNumber);
				if (ret.Drfo.StartsWith("TINUA-"))
					ret.Drfo = ret.Drfo.Substring(6);
				return ret;
			}
			catch (Exception)
			{
				return null;
			}
		}

		static string Name(X509Name name, DerObjectIdentifier oid)
		{
			var v = name.GetValueList(oid);
			return v.Count == 0 ? string.Empty : (string)v[0];
		}
	}

	/// <summary>
	/// The exchange container: "MEDOC_XCHG\0", the item count, then per item its type, header pairs
	/// and body; numbers 4-byte little-endian, strings and bodies as length (-1 for null) and bytes.
	/// </summary>
	class ContainerItem
	{
		static readonly byte[] Mark = Encoding.ASCII.GetBytes("MEDOC_XCHG\0");

		public int ItemType;
		public Dictionary<string, string> Header = new Dictionary<string, string>();
		public byte[] Body;

		public string Get(string key) => Header.TryGetValue(key, out var v) && !string.IsNullOrEmpty(v) ? v : null;

		public static List<ContainerItem> Read(byte[] buf)
		{
			if (!TransHeader.StartsWith(buf, Mark))
				throw new InvalidDataException("Not an exchange container");
			var r = new BinaryReader(new MemoryStream(buf, Mark.Length, buf.Length - Mark.Length));
			var ret = new List<ContainerItem>();
			for (int n = r.ReadInt32(); n > 0; n--)
			{
				var item = new ContainerItem { ItemType = r.ReadInt32() };
				for (int h = r.ReadInt32(); h > 0; h--)
				{
					var key = Bytes(r);
					var value = Bytes(r);
					item.Header[Encoding.UTF8.GetString(key)] = value == null ? null : Encoding.UTF8.GetString(value);
				}
				item.Body = Bytes(r);
				ret.Add(item);
			}
			return ret;
		}

		public static byte[] Write(IEnumerable<ContainerItem> items)
		{
			var list = items.ToList();
			using (var ms = new MemoryStream())
			{
				var w = new BinaryWriter(ms);
				w.Write(Mark);
				w.Write(list.Count);
				foreach (var item in list)
				{
					w.Write(item.ItemType);
					w.Write(item.Header.Count);
					foreach (var kv in item.Header)
					{
						Bytes(w, Encoding.UTF8.GetBytes(kv.Key));
						Bytes(w, kv.Value == null ? null : Encoding.UTF8.GetBytes(kv.Value));
					}
					Bytes(w, item.Body);
				}
				w.Flush();
				return ms.ToArray();
			}
		}

		static byte[] Bytes(BinaryReader r)
		{
			int len = r.ReadInt32();
			if (len < 0)
				return null;
			var data = r.ReadBytes(len);
			if (data.Length != len)
				throw new EndOfStreamException();
			return data;
		}

		static void Bytes(BinaryWriter w, byte[] data)
		{
			w.Write(data?.Length ?? -1);
			if (data != null)
				w.Write(data);
		}
	}
}
