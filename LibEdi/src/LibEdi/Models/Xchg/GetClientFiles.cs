/*
 * Request and response models for listing client files and for fetching one file's bytes by name.
 */
using System.Collections.Generic;

namespace LibEdi.Models.Xchg
{
	public class GetClientFileReq : Edi.Models.ModelBase
	{
		public string Name { get; set; }

		/// <summary>
		/// Accepts every request, including one with an empty or null Name, and reports no error
		/// text.
		/// </summary>
		public override bool Validate(out string errStr)
		{
			errStr = null;
			return true;
		}
	}

	public class GetClientFileResp : Edi.Models.Xchg.ResponseBase
	{
		public byte[] Body { get; set; }
	}

	public class GetClientFilesReq : Edi.Models.ModelBase
	{
		public override bool Validate(out string errStr)
		{
			errStr = null;
			return true;
		}
	}

	public class GetClientFilesResp : Edi.Models.Xchg.ResponseBase
	{
		public List<string> Files { get; set; }
	}
}
