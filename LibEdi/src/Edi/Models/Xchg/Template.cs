/*
 * Request and response models for fetching one document template. TmplReq is valid when it names a
 * template code or a version. TmplResp serializes its metadata as JSON. Its template body comes
 * either from a value set through Body or from an attached ITmplRespDataResolver, which also
 * supplies the unpacked bytes.
 */
namespace Edi.Models.Xchg {
  using System;
  using System.Collections.Generic;
  using Newtonsoft.Json;
  using LibEdi.Tgr;

  public class TmplReq : ModelBase {
    public string TmplCode { get; set; }
    public string TmplOwnerCode { get; set; }
    public string TmplVersion { get; set; }
    public int NoSigners { get; set; }
    public int NoRoute { get; set; }

    /// <summary>
    /// Valid when either the code or the version is given; it fails with ETmplNoCode only when both
    /// are empty.
    /// </summary>
    public override bool Validate( out string errStr ) {
      if( string.IsNullOrEmpty( TmplCode ) && string.IsNullOrEmpty( TmplVersion ) )
        errStr = LibEdi.Msg.ETmplNoCode;
      else
        errStr = null;

      return string.IsNullOrEmpty( errStr );
    }
  }

  public class TmplSigner {
    public int CertType { get; set; }
    public string DRFO { get; set; }
  }

  public class TmplResp : ResponseBase {
    [JsonIgnore]
    private string  _Body = null;
    /// <summary>
    /// Marks that Body was assigned, even to null, so PackedBody knows whether to ask the resolver.
    /// </summary>
    private bool    _BodySet;

    [JsonIgnore]
    private ITmplRespDataResolver _TmplRespDataResolver;

    public string                            TmplCode      { get; set; }
    public string                            Name          { get; set; }
    public int                               SDocType      { get; set; }
    [JsonIgnore]
    public int                               PartCode      { get; set; }
    public string                            TmplOwnerCode { get; set; }
    public string                            TmplOwnerName { get; set; }
    public string                            TmplVersion   { get; set; }
    public TmplGlobalAccess                  Access        { get; set; }
    public DateTime                          ModDate       { get; set; }
    public bool                              Archived      { get; set; }
    public List<TmplSigner>                  Signers       { get; set; }
    /// <summary>
    /// Route and SidesCount are left out of the JSON when null.
    /// </summary>
    [JsonProperty( NullValueHandling = NullValueHandling.Ignore)]
    public List<RtfDocRouteDesc>             Route         { get; set; }
    public bool                              IsMultisided  { get; set; }
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int?                              SidesCount    { get; set; }
    public bool                              AutoEdition   { get; set; }
    public bool                              ForbidEdition { get; set; }

    /// <summary>
    /// Body is the serialized form; reading it goes through PackedBody, so a response built with a
    /// resolver emits the resolver's packed body without storing it.
    /// </summary>
    public string Body {
      get { return PackedBody;  }
      set {
        _BodySet = true;
        _Body    = value;
      }
    }

    /// <summary>
    /// Заархівований файл шаблону в форматі base64
    /// Зчитуються тільки з екземпляра який отримали з html, або з поля Body
    /// Призначання -- щоб не створювати буфер переданих даних із сервера, інакше йде зайве криптування-розкриптування і збільшення розміру
    /// </summary>
    [JsonIgnore]
    public string PackedBody {
      get {
        // A set Body wins, even when it was set to null. Otherwise the resolver provides the body,
        // and with neither the result is null.
        if( _BodySet )
          return _Body;
        if( _TmplRespDataResolver == null )
          return null;
        return _TmplRespDataResolver.GetPackedBody( this );
      }
    }

    /// <summary>
    /// Розархівований файл шаблону у форматі байтового масиву
    /// </summary>
    [JsonIgnore]
    public byte[] DocBody {
      get {
        // Unpacked bytes come only from the resolver, never from a Body value set directly.
        if( _TmplRespDataResolver == null )
          return null;
        return _TmplRespDataResolver.GetUnpackedBody( this );
      }
    }

    [JsonIgnore]
    public ITmplRespDataResolver TmplRespDataResolver {
      get { return _TmplRespDataResolver; }
      set { _TmplRespDataResolver = value; }
    }

    public TmplResp() {

    }

    /// <summary>
    /// Attaching a resolver lets Body and DocBody be produced on demand on each read.
    /// </summary>
    public TmplResp( ITmplRespDataResolver resolver ) {
      _TmplRespDataResolver = resolver;
    }
  }
}
