using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Edi.Models
{
	/// <summary>
	/// The exchange container of a partner message (buffer type BUF_EDI_MEDOC_XCHG): the mark
	/// "MEDOC_XCHG\0" (UniCryptWrapper.cEDI_MEDOC_XCHG), the number of items, then per item its type, its header pairs and its body.
	/// Numbers are 4-byte little-endian; a string or body is its length (-1 for null) and its bytes,
	/// strings in UTF-8.
	/// </summary>
	internal static class EdiMessage
	{
		private static byte[] Mark => LibEdi.UniCryptWrapper.cEDI_MEDOC_XCHG;

		public static void ToStream(Stream stream, IEnumerable<EdiMessageItem> items)
		{
			var list = new List<EdiMessageItem>(items);
			var w = new BinaryWriter(stream);
			w.Write(Mark);
			w.Write(list.Count);
			foreach (var item in list)
			{
				w.Write((int)item.ItemType);
				w.Write(item.Header?.Count ?? 0);
				if (item.Header != null)
					foreach (var kv in item.Header)
					{
						WriteBytes(w, kv.Key == null ? null : Encoding.UTF8.GetBytes(kv.Key));
						WriteBytes(w, kv.Value == null ? null : Encoding.UTF8.GetBytes(kv.Value));
					}
				WriteBytes(w, item.Body);
			}
			w.Flush();
		}

		public static IEnumerable<EdiMessageItem> FromStream(Stream stream)
		{
			var r = new BinaryReader(stream);
			var mark = r.ReadBytes(Mark.Length);
			for (int i = 0; i < Mark.Length; i++)
				if (mark.Length != Mark.Length || mark[i] != Mark[i])
					throw new InvalidDataException("Not an exchange container");
			int count = r.ReadInt32();
			var ret = new List<EdiMessageItem>(count);
			for (int i = 0; i < count; i++)
			{
				var item = new EdiMessageItem { ItemType = (EdiMsgItemType)r.ReadInt32(), Header = new Dictionary<string, string>() };
				int hdrCount = r.ReadInt32();
				for (int h = 0; h < hdrCount; h++)
				{
					var key = ReadBytes(r);
					var value = ReadBytes(r);
					item.Header[Encoding.UTF8.GetString(key)] = value == null ? null : Encoding.UTF8.GetString(value);
				}
				item.Body = ReadBytes(r);
				ret.Add(item);
			}
			return ret;
		}

		private static void WriteBytes(BinaryWriter w, byte[] data)
		{
			w.Write(data?.Length ?? -1);
			if (data != null)
				w.Write(data);
		}

		private static byte[] ReadBytes(BinaryReader r)
		{
			int len = r.ReadInt32();
			if (len < 0)
				return null;
			var data = r.ReadBytes(len);
			if (data.Length != len)
				throw new EndOfStreamException();
			return data;
		}
	}
}
