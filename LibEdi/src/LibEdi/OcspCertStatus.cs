/*
 * Ok, Good and UAOCSP_CCS_NONE all share the value 0.
 */
namespace LibEdi
{
  public enum OcspCertStatus
  {
      Ok = 0,
      Revoked = 1,
      Unknown = 2,
      Good = Ok,
      UAOCSP_CCS_NONE = Ok
  };

}
