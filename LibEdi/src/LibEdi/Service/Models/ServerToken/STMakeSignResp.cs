/*
 * Returns the signed output bytes in OutBuf with the shared result fields.
 */
using LibEdi.Service.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STMakeSignResp : STResponseBase
    {
        public byte[] OutBuf { get; set; }
    }
}
