/*
 * Stores key/value pairs and round-trips them through text with one key=value line per entry.
 */
using System;
using System.Collections.Generic;

namespace MELVILIA.Config
{
	public class ApplicationInfo : Dictionary<string, string>
	{
		public override string ToString()
		{
			string result = String.Empty;
			foreach (string key in Keys)
			{
				result += String.Format("{0}={1}\n", key, this[key]);
			}
			return result;
		}
		/// <summary>
		/// Blank lines, lines without '=' and lines starting with '=' are skipped; only the first
		/// '=' splits, so "a=b=c" gives key "a" and value "b=c", and a repeated key keeps its last
		/// value.
		/// </summary>
		public static ApplicationInfo FromString(string data)
		{
			ApplicationInfo result = new ApplicationInfo();
			string[] rows = data.Split('\n');
			string key, value;
			foreach (var row in rows)
			{
				if (row.Trim() != String.Empty)
				{
					int eq_pos = row.IndexOf('=');
					if (eq_pos > 0)
					{
						key = row.Substring(0, eq_pos);
						value = row.Remove(0, eq_pos + 1);
						result[key] = value;
					}
				}
			}
			return result;
		}
	}
}
