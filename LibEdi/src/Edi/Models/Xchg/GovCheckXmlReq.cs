/*
 * Request to check an XML body, with two int flags. Validate requires only a non-null Body (an
 * empty array passes) and ignores the flags.
 */
using LibEdi;

namespace Edi.Models.Xchg
{
    public class GovCheckXmlReq : ModelBase
    {
        public byte[] Body { get; set; }
        public int NoXSDValidation { get; set; }
        public int NoLogicalValidation { get; set; }
        
        public override bool Validate(out string errStr)
        {
            if (Body == null)
                errStr = Msg.MsgNoBody;
            else
                errStr = null;

            return string.IsNullOrEmpty(errStr);
        }
    }
}
