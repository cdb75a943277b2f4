/*
 * Returns an information entry for each token found, with result fields.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STDongles_EnumTokensResp : STResponseBase
    {
        public UADonglesTokenInfo[] Tokens { get; set; }
    }
}
