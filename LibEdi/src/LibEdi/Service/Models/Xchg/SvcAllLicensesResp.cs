/*
 * Returns two license lists, one in LicensesApi and one in LicensesFly.
 */
using Edi.Models.Xchg;
using System.Collections.Generic;

namespace LibEdi.Service.Models.Xchg
{
    public class SvcAllLicensesResp : ResponseBase
    {
        public List<SvcLicenseItem> LicensesApi { get; set; }

        public List<SvcLicenseItem> LicensesFly { get; set; }
    }
}
