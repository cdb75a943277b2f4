namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   запит передачі повідомлення до реситорію СГ
  /// </summary>
  public class GovRKSendReq : ModelBase
  {
    /// <summary>
    ///   Код ЄДРПОУ 8 цифр, код ДРФО десять цифр
    /// </summary>
    public string Edrpou { get; set; }

    /// <summary>
    ///   Код підрозділу
    /// </summary>
    public int? Dept { get; set; }

    /// <summary>
    ///   Код ЄДРПОУ отримувача
    /// </summary>
    public string RcvEdrpou { get; set; }
    /// <summary>
    ///   Код підрозділу отримувача
    /// </summary>
    public int? RcvDept { get; set; }

    /// <summary>
    ///   Файл для передачі
    /// </summary>
    public byte[] Body { get; set; }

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
    /// The token is reconciled with the certificate and key after deserialization.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }

    /// <summary>
    /// The receiver code and file name are not required here; only sender code, credentials and
    /// body are checked.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoSndEdrpou;
      }
      else if (Cert == null)
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else if (Key == null && Token == null)
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else if (Body == null)
      {
        errStr = LibEdi.Msg.MsgNoBody;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }

    /// <summary>
    /// The first stored entry for Edrpou and the department text replaces all four credential
    /// fields when no certificate was given.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        // A null Dept passes a null department to the lookup.
        var res = GetDataCallBack(Edrpou, Dept?.ToString(), out data);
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
