/*
 * Routes template lookups to the main service: Start installs a resolver into PtnImpl.TmplResolver
 * and Stop clears it. Each resolver member makes one FdMainApi call with no call context.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using MELVILIA.Document;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;


namespace TelleTor
{
	static class FdRtfTmplServer
	{
		public static void Start()
		{
			PtnImpl.TmplResolver = new TmplResolver();
		}

		public static void Stop()
		{
			PtnImpl.TmplResolver = null;
		}

		class TmplResolver : ITmplResolver
		{
			public bool TempPeriod
			{
				get
				{
					// Fetched anew on every read, so each access costs a network round trip.
					return FdMainApi.RtfGetTempPeriod(null).TempPeriod;
				}
			}

			public TmplResp GetTempalte(DocTmpl docTmpl)
			{
				return FdMainApi.RtfGetTempalte(null, docTmpl);
			}

			public GetTmplByCharCodeResp GetTmplByCharCode(string charCode, string ownerEdrpou)
			{
				DocTmpl docTmpl = new DocTmpl() { CharCode = charCode, OwnerEdrpou = ownerEdrpou };
				return FdMainApi.RtfGetTmplByCharCode(null, docTmpl);
			}

			public GetTmplByVersionResp GetTmplByVersion(string version)
			{
				DocTmpl docTmpl = new DocTmpl() { Version = version };
				return FdMainApi.RtfGetTmplByVersion(null, docTmpl);
			}
		}
	}
}
