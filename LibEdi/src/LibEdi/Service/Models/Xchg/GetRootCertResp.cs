/*
 * Returns the requested root certificate file content in Body.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class GetRootCertResp : ResponseBase
    {
        public byte[] Body { get; set; }
    }
}
