/*
 * Carries a certificate to upload; validation passes without checking Cert.
 */
using Edi.Models;

namespace LibEdi.Service.Models.Xchg
{
    public class UploadCertToInternetReq : ModelBase
    {
        public byte[] Cert { get; set; }

        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
