/*
 * Request to encrypt InBuf for one recipient certificate, using the sender's certificate and key
 * from a buffer or token; CadesCrypt chooses CAdES encryption.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STCryptEncryptReq : STValidModelBase
    {
        public byte[] InBuf { get; set; }

        public byte[] RcvCertBuf { get; set; }

        public byte[] SenderCertBuf { get; set; }
        public byte[] SenderSKBuf { get; set; }
        public UADongleId Token { get; set; }
        public string SenderPwd { get; set; }
        public bool CadesCrypt { get; set; }
    }
}
