using System;
using System.Collections.Generic;

namespace Edi.Models
{
	/// <summary>
	/// Common value types of the tax service's schemas: the .NET type each type name stands for
	/// (dates as DateTime, decimals as float, the way imported values are parsed), and the older
	/// DGT_ names with the type name each stands for.
	/// </summary>
	internal class CommonTypes
	{
		public static readonly Dictionary<string, Type> CommonTypesDic = new Dictionary<string, Type>
		{
			{ "DGdate", typeof(DateTime) },
			{ "DGdecimal0", typeof(float) },
			{ "DGdecimal1", typeof(float) },
			{ "DGdecimal2", typeof(float) },
			{ "DGdecimal2_P", typeof(float) },
			{ "DGdecimal3", typeof(float) },
			{ "DGdecimal4", typeof(float) },
			{ "DGdecimal5", typeof(float) },
			{ "DGdecimal6", typeof(float) },
		};

		public static readonly Dictionary<string, string> CommonTypeNames = new Dictionary<string, string>
		{
			{ "DGT_Date", "DGdate" },
			{ "DGT_Decimal0", "DGdecimal0" },
			{ "DGT_Decimal1", "DGdecimal1" },
			{ "DGT_Decimal2", "DGdecimal2" },
			{ "DGT_Decimal2_P", "DGdecimal2_P" },
			{ "DGT_Decimal3", "DGdecimal3" },
			{ "DGT_Decimal4", "DGdecimal4" },
			{ "DGT_Decimal5", "DGdecimal5" },
			{ "DGT_Decimal6", "DGdecimal6" },
		};
	}
}
