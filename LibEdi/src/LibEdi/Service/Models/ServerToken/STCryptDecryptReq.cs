/*
 * Request to decrypt InBuf with a certificate and a private key from a buffer or token, plus the
 * sender's certificate bytes.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STCryptDecryptReq : STValidModelBase
    {
        public byte[] InBuf { get; set; }
        public byte[] CertBuf { get; set; }
        public byte[] SKBuf { get; set; }
        public UADongleId Token { get; set; }
        public string Pwd { get; set; }
        public byte[] SenderCertBuf { get; set; }
    }
}
