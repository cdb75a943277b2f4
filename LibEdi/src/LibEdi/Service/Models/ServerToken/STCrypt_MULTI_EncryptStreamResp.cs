/*
 * Returns the multi-recipient encrypted output in OutBuf with result fields.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STCrypt_MULTI_EncryptStreamResp : STResponseBase
    {
        public byte[] OutBuf { get; set; }
    }
}
