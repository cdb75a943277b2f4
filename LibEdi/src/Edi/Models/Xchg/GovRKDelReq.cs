namespace Edi.Models.Xchg
{  //LibEDI.Core

  /// <summary>
  ///  видалення повідомлень з репозиторію СГ
  /// </summary>
  public class GovRKDelReq : ModelBase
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
    ///   внутрішній ідентифікатор повідомлення - <see cref="GovRcvRKItem.GateId"/>
    /// </summary>
    public int GateId { get; set; }

    /// <summary>
    ///   тип повідомлення - <see cref="GovRcvRKItem.DocType"/>
    /// </summary>
    public int? DocType { get; set; }
    /// <summary>
    ///   назва файлу - <see cref="GovRcvRKItem.FileName"/>
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    ///   Реєстраційні дані повідомлення з репзоиторію (тикет) - <see cref="GovRcvRKItem.Ticket"/>
    /// </summary>
    public byte[] Ticket { get; set; }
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
    /// The token is reconciled with the certificate and key once deserialization ends, before
    /// validation.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }

    public override bool Validate(out string errStr)
    {
      // As in portal deletion, a set Edrpou lets stored credentials stand in for a missing
      // certificate or key.
      if (Cert == null && string.IsNullOrEmpty(this.Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else if (Key == null && Token == null && string.IsNullOrEmpty(this.Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else if (GateId == 0)
      {
        errStr = LibEdi.Msg.MsgNoMsgId;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }

    /// <summary>
    /// Only an absent or empty certificate triggers the lookup; the first stored entry replaces
    /// certificate, key, password and token.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        var res = GetDataCallBack(Edrpou, Dept, out data);
        // On a failed or empty lookup the fields stay as they were.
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
