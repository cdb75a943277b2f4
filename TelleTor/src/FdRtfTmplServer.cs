/*
 * Installs a template resolver into PtnImpl that forwards every template lookup to the remote
 * service through FdMainApi, and Stop sets it back to null. Lookups through PtnImpl rely on Start
 * having run. Every forwarded call passes a null context, so no program-type header is sent.
 */
namespace TelleTor
{
    using System;
    using Edi.Models;
    using Edi.Models.Xchg;

    internal static class FdRtfTmplServer
    {
        public static void Start()
        {
            PtnImpl.TmplResolver = new TmplResolver();
        }

        public static void Stop()
        {
            PtnImpl.TmplResolver = null;
        }

        private class TmplResolver : ITmplResolver
        {
            public bool TempPeriod
            {
                // Each read of this property makes a GET request, and nothing is cached.
                get { return FdMainApi.RtfGetTempPeriod(null).TempPeriod; }
            }

            public TmplResp GetTempalte(DocTmpl docTmpl)
            {
                return FdMainApi.RtfGetTempalte(null, docTmpl);
            }

            public GetTmplByCharCodeResp GetTmplByCharCode(string charCode, string ownerEdrpou)
            {
                // Only CharCode and OwnerEdrpou are set. Other DocTmpl fields go out at their
                // defaults.
                DocTmpl t = new DocTmpl()
                {
                    CharCode = charCode,
                    OwnerEdrpou = ownerEdrpou
                };
                return FdMainApi.RtfGetTmplByCharCode(null, t);
            }

            public GetTmplByVersionResp GetTmplByVersion(string version)
            {
                DocTmpl t = new DocTmpl()
                {
                    Version = version
                };
                return FdMainApi.RtfGetTmplByVersion(null, t);
            }
        }
    }
}
