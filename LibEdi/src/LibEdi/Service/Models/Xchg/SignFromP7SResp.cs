/*
 * Returns the resulting bytes in Body with the shared response fields.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class SignFromP7SResp : ResponseBase
    {
        public byte[] Body { get; set; }
    }
}
