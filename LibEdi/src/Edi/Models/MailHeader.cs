using System;
using System.Collections.Generic;
using System.Text;

namespace LibEdi
{
	/// <summary>
	/// The transport header that goes before a document in the tax and partner exchange: the mark
	/// "TRANSPORTABLE\0", the length of the text as a 4-byte little-endian number, then
	/// "KEY=VALUE" lines in Windows-1251.
	/// </summary>
	public class MailHeader : Dictionary<string, string>
	{
		private static readonly byte[] Mark = Encoding.ASCII.GetBytes("TRANSPORTABLE\0");
		private const string KvtDocTypeKey = "KVTDOCTYPE";
		private static Encoding Enc => Encoding.GetEncoding(1251);

		public enum HeaderKeys
		{
			DBID, DEPT, DOCRDT, DOCRNN, DOC_NAME, EDRPOU, FILENAME, FINKVT, GOVFILENAME, KVTNUM, KVTTYPE,
			RCV_DEPT, RCV_EDRPOU, RCV_NAME, RESULT, ROUTEPOSITION, SIDESIGN, SND_DATE, SND_DEPT, SND_EDRPOU,
			SND_NAME, STTYPE, SUBJECT, VER_DATA,
		}

		/// <summary>What a receipt answers: a unified container, a waybill container or a re-sent document.</summary>
		public enum KvtDocType
		{
			UnifiedContainer = 0,
			UnifiedContainerNakl = 1,
			ReSentRTFDoc = 2,
		}

		public enum StType
		{
			GNAU = 0,
		}

		public KvtDocType HdrKvtDocType
		{
			get { return int.TryParse(GetValue(KvtDocTypeKey), out var v) ? (KvtDocType)v : KvtDocType.UnifiedContainer; }
			set { this[KvtDocTypeKey] = ((int)value).ToString(); }
		}

		public StType HdrStType
		{
			get { return int.TryParse(GetValue(HeaderKeys.STTYPE), out var v) ? (StType)v : StType.GNAU; }
			set { SetValue(HeaderKeys.STTYPE, ((int)value).ToString()); }
		}

		public bool ContainsKey(HeaderKeys key)
		{
			return ContainsKey(key.ToString());
		}

		public string GetValue(HeaderKeys key, string defValue = null)
		{
			return GetValue(key.ToString(), defValue);
		}

		private string GetValue(string key, string defValue = null)
		{
			return TryGetValue(key, out var v) ? v : defValue;
		}

		public void Add(HeaderKeys key, string value)
		{
			Add(key.ToString(), value);
		}

		public void SetValue(HeaderKeys key, string value)
		{
			this[key.ToString()] = value;
		}

		/// <summary>The header as bytes, to be put before the document.</summary>
		public byte[] GetBlock()
		{
			var sb = new StringBuilder();
			foreach (var kv in this)
				sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
			var text = Enc.GetBytes(sb.ToString());
			var ret = new byte[Mark.Length + 4 + text.Length];
			Buffer.BlockCopy(Mark, 0, ret, 0, Mark.Length);
			Buffer.BlockCopy(BitConverter.GetBytes(text.Length), 0, ret, Mark.Length, 4);
			Buffer.BlockCopy(text, 0, ret, Mark.Length + 4, text.Length);
			return ret;
		}

		/// <summary>
		/// Reads the header at the start of block into this dictionary and returns what follows it;
		/// a block without a header gives false and the block itself.
		/// </summary>
		public bool ParseBlock(byte[] block, out byte[] data)
		{
			data = block;
			if (block == null || block.Length < Mark.Length + 4)
				return false;
			for (int i = 0; i < Mark.Length; i++)
				if (block[i] != Mark[i])
					return false;
			int len = BitConverter.ToInt32(block, Mark.Length);
			int start = Mark.Length + 4;
			if (len < 0 || start + len > block.Length)
				return false;
			foreach (var line in Enc.GetString(block, start, len).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
					this[line.Substring(0, eq)] = line.Substring(eq + 1);
			}
			data = new byte[block.Length - start - len];
			Buffer.BlockCopy(block, start + len, data, 0, data.Length);
			return true;
		}
	}
}
