namespace Edi.Models.Xchg
{//LibEDI.Core
  /// <summary>
  ///   запит повідомлень з регіональної системи Стрі
  /// </summary>
  public class GovRKRcvReq : ModelBase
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
    ///   група ключів для авторизації, що`дозволяють читати з кількох ЄДРПОУ з одного запиту
    /// </summary>
    public CertKeyList CertKeyGroup { get; set; }

    /// <summary>
    /// перетворювати КВТ в XML з табличним представленням
    /// </summary>
    public bool ParseKvt { get; set; }

    /// <summary>
    /// A non-empty key group has each entry's token reconciled separately; otherwise the single
    /// pair is used.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      if (CertKeyGroup != null && CertKeyGroup.Count > 0)
      {
        foreach (var ck in CertKeyGroup)
        {
          ck.Token = CryptoTokenId.CheckRepositorySign(ck.Token, ck.Cert, ck.Key);
        }
      }
      else
      {
        Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
      }
    }
    /// <summary>
    /// Credentials come either from the key group or from the single pair; an empty group falls
    /// back to the single pair.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (CertKeyGroup != null && CertKeyGroup.Count > 0)
      {
        foreach (var ck in CertKeyGroup)
        {
          if (ck.Cert == null)
          {
            errStr = LibEdi.Msg.MsgNoCert;
            return false;
          }
          if (ck.Key == null && ck.Token == null)
          {
            errStr = LibEdi.Msg.MsgNoKeys;
            return false;
          }
        }
      }
      else
      {
        if (Cert == null)
        {
          errStr = LibEdi.Msg.MsgNoCert;
          return false;
        }
        if (Key == null && Token == null)
        {
          errStr = LibEdi.Msg.MsgNoKeys;
          return false;
        }
      }

      // A single certificate together with a non-empty group is rejected, and the sender code is
      // required in both modes.
      if (Cert != null && CertKeyGroup != null && CertKeyGroup.Count > 0)
      {
        errStr = LibEdi.Msg.EKeysGroupAndSiglePresent;
      }
      else if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoSndEdrpou;
      }
      else
      {
        errStr = null;
      }


      return string.IsNullOrEmpty(errStr);
    }
    /// <summary>
    /// The nullable department becomes text for the lookup, so a null department passes null; for
    /// example, Dept 5 passes "5".
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        var res = GetDataCallBack(Edrpou, Dept?.ToString(), out data);
        // The request stays unchanged if the lookup fails or returns nothing.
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
