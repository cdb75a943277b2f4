/*
 * Request and response models for licenses: the request is valid only with a non-empty key, and
 * responses carry one parsed license or a downloaded list.
 */
using System.Collections.Generic;
using LibEdi;

namespace Edi.Models.Xchg {
  public class SvcParseLicReq : ModelBase {
    public string Key { get; set; }

    public override bool Validate( out string errStr ) {
      if( string.IsNullOrEmpty( Key ) )
        errStr = Msg.MsgNoKeys;
      else
        errStr = null;

      return string.IsNullOrEmpty( errStr );
    }
  }

  public class SvcParseLicResp : ResponseBase {
    public SvcLicenseItem License { get; set; }
  }

  public class SvcDownloadLicResp : ResponseBase {
    public List<LibEdi.SvcLicenseItem> License { get; set; }
  }
}
