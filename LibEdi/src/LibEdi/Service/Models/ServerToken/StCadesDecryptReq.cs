/*
 * Request to decrypt a CAdES envelope in InBuf with a key from a buffer or token.
 */
namespace LibEdi.Service.Models.ServerToken
{
    public class STCadesDecryptReq : STValidModelBase
    {
        public byte[] InBuf { get; set; }
        public byte[] SKBuf { get; set; }
        public UADongleId Token { get; set; }
        public string Pwd { get; set; }
        public byte[] CertBuf { get; set; }
    }
}
