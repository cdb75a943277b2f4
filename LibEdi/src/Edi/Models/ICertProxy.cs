/*
 * Abstracts fetching a certificate list by edrpou and uploading one certificate.
 */
using System.Collections.Generic;

namespace Edi.Models
{
  public interface ICertProxy
  {
    void LoadCertFromInternet(string edrpou, out List<byte[]> certList);
    void UploadCertToInternet(byte[] cert);
  }
}
