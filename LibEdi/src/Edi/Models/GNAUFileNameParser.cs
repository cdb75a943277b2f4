/*
 * Parses and rebuilds a fixed-width 43-character file name split into twelve string fields, from
 * DPACD through ORIGDPACD. Parse slices the uppercased name, with path and extension removed, into
 * those fields, and ToString zero-pads them back in the same order and widths. CharCode, PerType
 * and PerDate are computed from the stored fields, and the last two are excluded from JSON.
 */
using System;
using System.IO;
using System.Text;
using MELVILIA.Document;

namespace Edi.Models
{
	[Serializable]
	public class GNAUFileNameInfo : ICloneable
	{

		public string DPACD { get; set; }

		public string EDRPOU { get; set; }
		
		public string C_DOC { get; set; }

		public string C_DOC_SUB { get; set; }

		public string C_DOC_VER { get; set; }

		public string C_DOC_STAN { get; set; }

		public string C_DOC_TYPE { get; set; }

		public string C_DOC_CNT { get; set; }

		public string C_DOC_PER_TYPE { get; set; }

		public string PERIOD_MONTH { get; set; }

		public string PERIOD_YEAR { get; set; }

		public string ORIGDPACD { get; set; }


		/// <summary>
		/// c_doc c_doc_sub c_doc_ver
		/// </summary>
		public string CharCode
		{
			// Joins the parts without padding, so a short part shortens the code, and null parts
			// count as empty.
			get { return this.C_DOC + this.C_DOC_SUB + this.C_DOC_VER; }
			// Clears all three parts, then takes up to 3, 3 and 2 characters at offsets 0, 3 and
			// 6. A shorter value leaves later parts empty, and characters past the eighth are
			// dropped. Example: "J1201008" gives "J12", "010", "08", while "J1201" gives "J12",
			// "01", "".
			set {
				this.C_DOC = string.Empty;
				this.C_DOC_SUB = string.Empty;
				this.C_DOC_VER = string.Empty;

				if (!String.IsNullOrEmpty(value))
				{
					int an = value.Length;
					int ai;
					int al;
					ai = 0;
					al = an - ai >= 3 ? 3 : an - ai;
					if (al > 0) { this.C_DOC = value.Substring(ai, al); }
					ai = 3;
					al = an - ai >= 3 ? 3 : an - ai;
					if (al > 0) { this.C_DOC_SUB = value.Substring(ai, al); }
					ai = 6;
					al = an - ai >= 2 ? 2 : an - ai;
					if (al > 0) { this.C_DOC_VER = value.Substring(ai, al); }
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public  ZPeriodType PerType
		{
			get
			{
				// Codes other than "1" to "5", null included, read as Unknown.
				switch (this.C_DOC_PER_TYPE)
				{
					case "1": return ZPeriodType.Month;
					case "2": return ZPeriodType.Decade;
					case "3": return ZPeriodType.Day;
					case "4": return ZPeriodType.Year;
					case "5":	return ZPeriodType.Quarter;
					default: return ZPeriodType.Unknown;
				}
			}
			set
			{
				switch (value)
				{
					case  ZPeriodType.Month:	this.C_DOC_PER_TYPE = "1"; break;
					case  ZPeriodType.Decade:	this.C_DOC_PER_TYPE = "2"; break;
					case  ZPeriodType.Day:			this.C_DOC_PER_TYPE = "3"; break;
					case  ZPeriodType.Year:			this.C_DOC_PER_TYPE = "4"; break;
					case  ZPeriodType.Quarter:	this.C_DOC_PER_TYPE = "5"; break;
					// Unknown and any other value are stored as "1", so Unknown reads back as
					// Month.
					default: this.C_DOC_PER_TYPE = "1"; break;
				}
			}
		}

		[Newtonsoft.Json.JsonIgnore]
		public DateTime PerDate
		{
			get { 
				int m, y;
				// Both strings must parse. The day is always 1, and a failed parse gives
				// DateTime.MinValue.
				if (Int32.TryParse(this.PERIOD_MONTH, out m) && Int32.TryParse(this.PERIOD_YEAR, out y)) { return new DateTime(y, m, 1); }
				else { return DateTime.MinValue; }
			}
			set
			{
				// Only month and year are stored; month 3 of year 987 becomes "03" and "0987".
				this.PERIOD_MONTH = value.Month.ToString().PadLeft(2, '0');
				this.PERIOD_YEAR = value.Year.ToString().PadLeft(4, '0');
			}
		}

		public override string ToString()
		{
			// Writes the fields in Parse's order, each left-padded with '0' to its width, for
			// example DPACD "265" becomes "0265". Longer values are kept whole, which makes the
			// result longer than 43 characters.
			StringBuilder sb = new StringBuilder();
			sb.Append(this.DPACD.PadLeft(4, '0'));
			sb.Append(this.EDRPOU.PadLeft(10, '0'));
			sb.Append(this.C_DOC.PadLeft(3, '0'));
			sb.Append(this.C_DOC_SUB.PadLeft(3, '0'));
			sb.Append(this.C_DOC_VER.PadLeft(2, '0'));
			sb.Append(this.C_DOC_STAN.PadLeft(1, '0'));
			sb.Append(this.C_DOC_TYPE.PadLeft(2, '0'));
			sb.Append(this.C_DOC_CNT.PadLeft(7, '0'));
			sb.Append(this.C_DOC_PER_TYPE.PadLeft(1, '0'));
			sb.Append(this.PERIOD_MONTH.PadLeft(2, '0'));
			sb.Append(this.PERIOD_YEAR.PadLeft(4, '0'));
			sb.Append(this.ORIGDPACD.PadLeft(4, '0'));
			return sb.ToString();
		}

		#region ICloneable
		/// <summary>
		/// Copies the twelve stored fields, and the computed properties follow from them.
		/// </summary>
		public object Clone()
		{
			GNAUFileNameInfo clone = new GNAUFileNameInfo()
			{
				DPACD = this.DPACD,
				EDRPOU = this.EDRPOU,
				C_DOC = this.C_DOC,
				C_DOC_SUB = this.C_DOC_SUB,
				C_DOC_VER = this.C_DOC_VER,
				C_DOC_STAN = this.C_DOC_STAN,
				C_DOC_TYPE = this.C_DOC_TYPE,
				C_DOC_CNT = this.C_DOC_CNT,
				C_DOC_PER_TYPE = this.C_DOC_PER_TYPE,
				PERIOD_MONTH = this.PERIOD_MONTH,
				PERIOD_YEAR = this.PERIOD_YEAR,
				ORIGDPACD = this.ORIGDPACD
			};

			return clone;
		}
		#endregion
	}

	public static class GNAUFileNameParser
	{
		/// <summary>
		/// Returns null for null or empty input and for any name that is not exactly 43 characters
		/// long once directory and extension are removed. Letters are uppercased before slicing.
		/// </summary>
		public static GNAUFileNameInfo Parse (string val)
		{
			GNAUFileNameInfo rslt = new GNAUFileNameInfo();

			if (String.IsNullOrEmpty(val)) { return null; }

			val = Path.GetFileNameWithoutExtension(val);

			if (String.IsNullOrEmpty(val)) { return null; }

			val = val.ToUpper();

			// k is the running offset. The field widths 4, 10, 3, 3, 2, 1, 2, 7, 1, 2, 4, 4 add up
			// to 43.
			int k = 0;

			rslt.DPACD  = GetPart(val, ref k, 4);

			rslt.EDRPOU = GetPart(val, ref k, 10);

			rslt.C_DOC = GetPart(val, ref k, 3);

			rslt.C_DOC_SUB = GetPart(val, ref k, 3);

			rslt.C_DOC_VER = GetPart(val, ref k, 2);

			rslt.C_DOC_STAN = GetPart(val, ref k, 1);

			rslt.C_DOC_TYPE = GetPart(val, ref k, 2);

			rslt.C_DOC_CNT = GetPart(val, ref k, 7);

			rslt.C_DOC_PER_TYPE = GetPart(val, ref k, 1);

			rslt.PERIOD_MONTH = GetPart(val, ref k, 2);

			rslt.PERIOD_YEAR = GetPart(val, ref k, 4);

			rslt.ORIGDPACD = GetPart(val, ref k, 4);

			// Only a length of exactly 43 passes: a shorter name leaves k below 43 because GetPart
			// stops advancing, and a longer name leaves characters past k.
			if (k != 43 || k != val.Length) { return null; }

			return rslt;
		}

		private static string GetPart (string val, ref int idx, int len)
		{
			// When fewer than len characters remain, the part is null and idx does not move.
			if (idx > (val.Length - len)) { return null; }

			string rslt = val.Substring(idx, len);

			idx += len;

			return rslt;
		}
	}
}
