/*
 * Request to sign InBuf with a key from SKBuf or a token, plus a certificate and password. It also
 * has switches for OCSP/TSP use, CAdES format, interop mode, error logging, and whether OCSP/TSP
 * is required. The validation it inherits always passes.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STMakeSignReq : STValidModelBase
    {
        public byte[] InBuf { get; set; }
        public byte[] SKBuf { get; set; }
        public UADongleId Token { get; set; }
        public byte[] CertBuf { get; set; }
        public string Password { get; set; }
        public bool UseOCSP_TSP { get; set; }
        public long UserId { get; set; }

        public bool? AllowOtherCSK { get; set; }
        public bool IsCertReq { get; set; }

        public bool CadesSign { get; set; }
        public PrgInteropMode InteropMode { get; set; }
        public bool LogErrors { get; set; }
        public bool RequiredOCSPTSP { get; set; }
    }
}
