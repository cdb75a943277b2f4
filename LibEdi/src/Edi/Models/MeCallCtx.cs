using System;
using System.Net;
using System.Reflection;

namespace Edi.Models
{
	/// <summary>
	/// Who called the service: the program type and version from the X-PRG-TYPE header
	/// ("TYPE,VERSION", e.g. "1C,8.3.22" or "LANNOTEC,1.0"); without the header the caller is the API.
	/// </summary>
	public class MeCallCtx
	{
		public const string PrgTypeHeader = "X-PRG-TYPE";

		public MePrgType PrgType { get; set; } = MePrgType.MeAPI;
		public string PrgVer { get; set; }
		public bool IsSignOper { get; set; }

		/// <summary>Version of this service, sent as the API's version in transport headers.</summary>
		public string ApiPrgVer => (Assembly.GetEntryAssembly() ?? typeof(MeCallCtx).Assembly).GetName().Version.ToString();

		public string TransHdPrgType => PrgType == MePrgType.Me1C ? "1C" : PrgType == MePrgType.LannoTec ? "LANNOTEC" : TransHdApiPrgType;
		public string TransHdPrgVer => string.IsNullOrEmpty(PrgVer) ? ApiPrgVer : PrgVer;
		public string TransHdApiPrgType => "API";
		public string TransHdApiPrgVer => ApiPrgVer;

		public static MeCallCtx FromCtx(HttpListenerContext ctx)
		{
			var ret = new MeCallCtx();
			var hdr = ctx?.Request.Headers[PrgTypeHeader];
			if (!string.IsNullOrEmpty(hdr))
			{
				var parts = hdr.Split(new[] { ',' }, 2);
				var type = parts[0].Trim();
				if (string.Equals(type, "1C", StringComparison.OrdinalIgnoreCase))
					ret.PrgType = MePrgType.Me1C;
				else if (string.Equals(type, "LANNOTEC", StringComparison.OrdinalIgnoreCase))
					ret.PrgType = MePrgType.LannoTec;
				if (parts.Length > 1)
					ret.PrgVer = parts[1].Trim();
			}
			return ret;
		}
	}
}
