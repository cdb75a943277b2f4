/*
 * License contract: checks whether an edrpou and dept may be processed, and parses, adds, saves or
 * lists license items.
 */
using System.Collections.Generic;

namespace LibEdi
{
  public interface IMeLic
  {
    bool CanProc(string edrpou, string dept);
    bool CanProcEttn(string edrpou, string dept);
    List<SvcLicenseItem> GetLicenses();
    SvcLicenseItem ParseLicense(string key);
    bool AddLicense(SvcLicenseItem li);
    void SaveLicense(string key);
    void GetAllLicenses(List<SvcLicenseItem> apiLic, List<SvcLicenseItem> c1Lic);
  }
}
