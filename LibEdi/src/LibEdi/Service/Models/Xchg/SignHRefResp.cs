/*
 * Result of the signing request: file name, document version and URL.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class SignHRefResp : ResponseBase
    {
        public string FileName { get; set; }

        public long DocVer { get; set; }

        public string Url { get; set; }
    }
}
