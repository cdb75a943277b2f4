namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   запит передачі повідомлення до реситорію СГ
  /// </summary>
  public class GovRKSendKvtReq : ModelBase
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
    ///   номер КВТ для відслідковування
    /// </summary>
    public int KvtNum { get; set; }
    /// <summary>
    ///   КВТ операція яким підтверждується отримання повідомлення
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
    /// The token is reconciled with the supplied certificate and key once deserialization ends.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }
    /// <summary>
    /// Same order as sending an answer; KvtNum is not checked, so zero passes.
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
    /// Runs only without a certificate; the nullable department goes into the lookup as text or
    /// null.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        var res = GetDataCallBack(Edrpou, Dept?.ToString(), out data);
        // A failed or empty lookup leaves the credentials as they were.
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
