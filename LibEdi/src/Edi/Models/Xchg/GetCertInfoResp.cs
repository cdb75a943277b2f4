/*
 * Response that may carry a UAExtCertInfo value in Info, which is null when absent.
 */
using LibEdi;

namespace Edi.Models.Xchg
{
    public class GetCertInfoResp : ResponseBase
    {
        public UAExtCertInfo? Info { get; set; }
    }
}
