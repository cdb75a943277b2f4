/*
 * Asks whether a key with the given id exists, optionally on a given token. Validation fails with
 * MsgNoKeyId when KeyId is null or empty, and Token is never checked.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STNamedKeyExistsReq : Edi.Models.ModelBase
    {
        public string KeyId { get; set; }

        public UADongleId Token { get; set; }

        public override bool Validate(out string errStr)
        {
            if (string.IsNullOrEmpty(KeyId))
            {
                errStr = Msg.MsgNoKeyId;
                return false;
            }

            errStr = null;
            return true;
        }
    }
}
