/*
 * Returns the encrypted bytes in OutBuf with the shared result fields.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.ServerToken
{
    public class STCryptEncryptResp : STResponseBase
    {
        public byte[] OutBuf { get; set; }
    }
}
