/*
 * Request to sign InBuf with a key from SKBuf or a token, plus its certificate and password.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STMakeSignExtReq : STValidModelBase
    {
        public byte[] InBuf { get; set; }
        public byte[] SKBuf { get; set; }
        public UADongleId Token { get; set; }
        public byte[] CertBuf { get; set; }
        public string Password { get; set; }
    }
}
