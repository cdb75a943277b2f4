/*
 * Request to check a token's private key against a certificate buffer.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STCheckSKMatchCertReq : STValidModelBase
    {
        public UADongleId Token { get; set; }

        public byte[] CertBuf { get; set; }

        public string Pwd { get; set; }
    }
}
