namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   запит передачі повідомлення до реситорію СГ
  /// </summary>
  public class GovRKSendAnsReq : ModelBase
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
    ///   назва підготовленого файлу для відправки
    /// </summary>
    public string FileName { get; set; }

    /// <summary>
    ///   КВТ операція яким підтверждується отримання КВТ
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
    /// The token is reconciled with the supplied certificate and key right after deserialization.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }
    /// <summary>
    /// Checks run in a fixed order: sender code, certificate, key or token, body, file name; only
    /// the first failure is reported.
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
        errStr = LibEdi.Msg.MsgNoKvtBody;
      }
      else if (string.IsNullOrEmpty(FileName))
      {
        errStr = LibEdi.Msg.MsgNoFileName;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    /// <summary>
    /// The department is passed as text, null when Dept is null; the first stored entry replaces
    /// all credential fields.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        // Edrpou is not checked before the call, so a missing code goes into the lookup.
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
