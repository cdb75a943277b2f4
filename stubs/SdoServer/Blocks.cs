// Stand-in for the document-exchange service: the wire formats it reads and writes, as the
// client's code writes and reads them (transport header of LibEdi.TTransHd and PtnImpl.MakeBlock,
// the exchange container of Edi.Models.EdiMessage); the signed buffers of the crypto library are
// opened by ../Loopback/Signed.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Loopback;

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

		/// <summary>Reads the header at the start of block; null when block has none.</summary>
		public static TransHeader Parse(byte[] block, out byte[] payload)
		{
			payload = null;
			if (!Label.StartsWith(block, Mark) || block.Length < Mark.Length + 4)
				return null;
			int len = BitConverter.ToInt32(block, Mark.Length);
			int start = Mark.Length + 4;
			if (len < 0 || len > block.Length - start)
				return null;
			var hd = new TransHeader();
			foreach (var line in Enc.GetString(block, start, len).Split(new[] { '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = line.Split(new[] { '=' }, 2);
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
			if (!Label.StartsWith(buf, Mark))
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
