/*
 * Returns the decrypted bytes in OutBuf with the shared result fields.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STCryptDecryptResp : STResponseBase
    {
        public byte[] OutBuf { get; set; }
    }
}
