/*
 * Request carrying one certificate. Validate fails with Msg.MsgNoCert only when Cert is null, so
 * an empty array passes.
 */
using LibEdi;

namespace Edi.Models.Xchg
{
    public class GetCertInfoReq : ModelBase
    {
        /// <summary>
        /// Сертификат организации для проверки (uaCert)
        /// </summary>
        public byte[] Cert { get; set; }


        public override bool Validate(out string errStr)
        {
            if (Cert == null)
                errStr = Msg.MsgNoCert;
            else
                errStr = null;

            return string.IsNullOrEmpty(errStr);
        }
    }
}
