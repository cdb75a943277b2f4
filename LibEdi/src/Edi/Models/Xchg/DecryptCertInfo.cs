/*
 * Plain pair of CertSN and ISSUERNAME strings with no logic.
 */
using LibEdi;
using Newtonsoft.Json;

namespace Edi.Models.Xchg
{
    public class DecryptCertInfo
    {
        public string CertSN { get; set; }
        public string ISSUERNAME { get; set; }
    }
}
