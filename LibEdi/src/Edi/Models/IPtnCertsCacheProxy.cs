/*
 * Looks up a string array from a certificates API by edrpou.
 */
namespace Edi.Models
{
  public interface IPtnCertsCacheProxy
  {
    string[] CallCertsApi(string edrpou);
  }
}
