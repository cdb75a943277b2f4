/*
 * Returns the signed e-TTN body bytes with the shared response fields.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnSignResp : ResponseBase
    {
        public byte[] Body { get; set; }
    }
}
