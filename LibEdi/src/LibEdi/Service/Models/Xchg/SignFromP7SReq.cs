/*
 * Request that pairs a document Body with a list of separate signatures; validation always passes.
 */
using Edi.Models;

namespace LibEdi.Service.Models.Xchg
{
    public class SignFromP7SReq : ModelBase
    {
        public byte[] Body { get; set; }

        public System.Collections.Generic.List<byte[]> Signs { get; set; }

        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
