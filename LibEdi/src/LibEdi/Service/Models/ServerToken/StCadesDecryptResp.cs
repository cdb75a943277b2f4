/*
 * Returns the decrypted bytes and the sender's certificate bytes with result fields.
 */
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.ServerToken
{
    public class STCadesDecryptResp : STResponseBase
    {
        public byte[] OutBuf { get; set; }

        public byte[] SenderCertBuf { get; set; }

    }
}
