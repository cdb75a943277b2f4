// Stand-in for the waybill exchange: the transport header inside the signed buffers it is sent
// (LibEdi.TTransHd.MakeBlock: "ZPOSTTRANSPORTABLE\0", the length, "KEY=VALUE" lines in
// Windows-1251); the signed buffers are opened by ../Loopback/Signed.cs.
using System;
using System.Collections.Generic;
using System.Text;
using Loopback;

namespace EttnServer
{
	static class TransHeader
	{
		static readonly byte[] Mark = Encoding.ASCII.GetBytes("ZPOSTTRANSPORTABLE\0");

		/// <summary>The header's fields; null when block does not start with one.</summary>
		public static Dictionary<string, string> Parse(byte[] block)
		{
			if (block == null || !Label.StartsWith(block, Mark) || block.Length < Mark.Length + 4)
				return null;
			int len = BitConverter.ToInt32(block, Mark.Length);
			if (len < 0 || len > block.Length - Mark.Length - 4)
				return null;
			var hd = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var line in Encoding.GetEncoding(1251).GetString(block, Mark.Length + 4, len).Split(new[] { '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var kv = line.Split(new[] { '=' }, 2);
				if (kv.Length > 1)
					hd[kv[0].Trim()] = kv[1].Trim();
			}
			return hd;
		}
	}
}
