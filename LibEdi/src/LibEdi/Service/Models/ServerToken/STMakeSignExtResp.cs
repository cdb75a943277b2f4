/*
 * Returns the produced signature bytes in SignBuf with result fields.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STMakeSignExtResp : STResponseBase
    {
        public byte[] SignBuf { get; set; }
    }
}
