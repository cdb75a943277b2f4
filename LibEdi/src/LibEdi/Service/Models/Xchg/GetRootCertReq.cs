/*
 * Asks for one root certificate file by name, such as root.cer; validation passes without checking
 * FileName.
 */
using Edi.Models;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class GetRootCertReq : ModelBase
    {
        /// <summary>
        /// Имя, напр. root.cer
        /// </summary>
        public string FileName { get; set; }

        public override bool Validate(out string errStr)
        {
            errStr = null;
            return true;
        }
    }
}
