/*
 * Models for listing templates grouped by owning organization. The request filters by owner code
 * and the archived flag and always validates. Each organization in the response lists its
 * templates with code, name, version, access and modification date.
 */
using System;
using System.Collections.Generic;

namespace Edi.Models.Xchg {
  public class TmplsReq: ModelBase {
    public string TmplOwnerCode { get; set; }
    public bool   IncludeArchived { get; set; }

    public override bool Validate( out string errStr ) {
      errStr = null;
      return true;
    }
  }

  public class TmplsResp : ResponseBase {
    public List<TmplsRespOrg> Orgs { get; set; }
  }

  public class TmplsRespOrg {
    public string           Code { get; set; }
    public string           Name { get; set; }
    public List<TmplsRespTmpl> Templates { get; set; }
  }

  public class TmplsRespTmpl {
    public string             Code       { get; set; }
    public string             Name       { get; set; }
    public int                SDocType   { get; set; }
    public string             Version    { get; set; }
    public TmplGlobalAccess   Access     { get; set; }
    public string             ModDate    { get; set; }
    /// <summary>
    /// Archived is an integer here, unlike the bool on TmplResp.
    /// </summary>
    public int                Archived   { get; set; }
  }
}
