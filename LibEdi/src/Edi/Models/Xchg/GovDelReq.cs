namespace Edi.Models.Xchg
{
  //LibEDI.Core

  /// <summary>
  ///   Видалення повідомлень з порталу суб'єкта господарювання
  /// </summary>
  public class GovDelReq : ModelBase
  {
    /// <summary>
    ///   Код ЄДРПОУ 8 цифр, код ДРФО десять цифр
    /// </summary>
    public string Edrpou { get; set; }
    /// <summary>
    ///   Код підрозділу
    /// </summary>
    public string Dept { get; set; }

    /// <summary>
    ///   внутрішній ідентифікатор повідомлення
    /// </summary>
    public string GateId { get; set; }
    /// <summary>
    ///   сертифікат
    /// </summary>
    public byte[] Cert { get; set; }
    /// <summary>
    ///   ключ
    /// </summary>
    [MeLogIgnore]
    public byte[] Key { get; set; }
    /// <summary>
    ///   Токен шифрування
    /// </summary>
    public CryptoTokenId Token { get; set; }

    /// <summary>
    ///   пароль до ключа
    /// </summary>
    [MeLogIgnore]
    public string Password { get; set; }

    /// <summary>
    /// After deserialization the token is reconciled with the supplied certificate and key, so
    /// later validation sees the token as resolved for this pair.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }

    public override bool Validate(out string errStr)
    {
      // Certificate and key checks are skipped when Edrpou is set, since FillStoredData can then
      // look up stored credentials by Edrpou and Dept.
      if (Cert == null && string.IsNullOrEmpty(this.Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else if(Key == null && Token == null && string.IsNullOrEmpty(this.Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else if (string.IsNullOrEmpty(GateId))
      {
        // GateId is checked even when credentials come from storage; an empty string counts as
        // missing.
        errStr = LibEdi.Msg.MsgNoMsgId;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }

    /// <summary>
    /// Runs only when no certificate was given (null or zero length); the first stored entry wins
    /// and all four credential fields are replaced together.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        var res = GetDataCallBack(Edrpou, Dept, out data);
        // A failed lookup or an empty result leaves the request unchanged, so Validate must still
        // catch the missing credentials.
        if (res.Code == LibEdi.RetCodes.retOK && data != null && data.Length > 0)
        {
          Cert = data[0].Cert;
          Key = data[0].Key;
          Password = data[0].Password;
          Token = data[0].Token;
        }

      }
    }

  }
}
