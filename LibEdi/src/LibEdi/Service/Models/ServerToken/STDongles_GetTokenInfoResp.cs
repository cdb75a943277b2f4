/*
 * Returns information about one token in TokenInfo, with result fields.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STDongles_GetTokenInfoResp : STResponseBase
    {
        public UADonglesTokenInfo TokenInfo { get; set; }
    }
}
