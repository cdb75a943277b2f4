/*
 * Request to encrypt InBuf for several recipients, one certificate per RcpCerts entry, using the
 * signer certificate and a key from a buffer or token; CadesCrypt chooses the CAdES format.
 */
using System.Collections.Generic;
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STCrypt_MULTI_EncryptStreamReq : STValidModelBase
    {
        public byte[] InBuf { get; set; }
        public List<byte[]> RcpCerts { get; set; }
        public byte[] CertSignerBuf { get; set; }
        public byte[] SKBuf { get; set; }
        public UADongleId Token { get; set; }
        public string Pwd { get; set; }
        public bool CadesCrypt { get; set; }
    }
}
