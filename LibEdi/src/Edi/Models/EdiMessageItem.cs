/*
 * Holds one message part as a typed header map plus raw body bytes. Header lookups return null,
 * instead of throwing, when a key is absent or its value is empty or not a valid Int64.
 */
using System;
using System.Collections.Generic;

namespace Edi.Models
{
	internal class EdiMessageItem
	{
		public EdiMsgItemType ItemType { get; set; }

		public Dictionary<string, string> Header { get; set; }

		public byte[] Body { get; set; }

		public string GetHeaderValue (string key)
		{
			if (this.Header.ContainsKey(key)) { return this.Header[key]; }
			else { return null; }
		}

		public long? GetHeaderValueLong (string key)
		{
			if (this.Header.ContainsKey(key))
			{
				string v = this.Header[key];
				long rslt;
				if (!String.IsNullOrEmpty(v) && Int64.TryParse(v, out rslt)) { return rslt; }
			}
			return null;
		}
	}
}
