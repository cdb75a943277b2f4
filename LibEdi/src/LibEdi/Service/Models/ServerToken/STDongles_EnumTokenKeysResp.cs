/*
 * Returns the key information entries found on the requested token.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.ServerToken
{
    public class STDongles_EnumTokenKeysResp : STResponseBase
    {
        public UADonglesKeyInfo[] Keys { get; set; }

    }
}
