/*
 * Data shapes for document templates. DocTmpl describes one template with its owner, access, type
 * and archive state, DocTmplOrg groups templates under one organisation, and two response types
 * each carry a single template. DocTmpl.Validate accepts every instance and gives no error text.
 */
using System;
using System.Collections.Generic;
using Edi.Models.Xchg;

namespace Edi.Models
{
	public class DocTmpl : ModelBase
	{
		public string OwnerEdrpou { get; set; }

		public string OwnerName { get; set; }

		public string CharCode { get; set; }

		public string Name { get; set; }

		public string Version { get; set; }

		public TmplGlobalAccess Access { get; set; }

		public int DocType { get; set; }

		public DateTime ModDate { get; set; }

		public bool Archived { get; set; }

		public override bool Validate (out string errStr)
		{
			errStr = null;

			return true;
		}
	}

	public class DocTmplOrg
	{
		public string Edrpou { get; set; }

		public string Name { get; set; }

		public List<DocTmpl> Templates { get; set; }
	}

	public class GetTmplByCharCodeResp : ResponseBase
	{
		public DocTmpl Tmpl { get; set; }
	}

	public class GetTmplByVersionResp : ResponseBase
	{
		public DocTmpl Tmpl { get; set; }
	}
}
