namespace Edi.Models.Xchg
{  //LibEDI.Core

  /// <summary>
  ///    запит отримання повідомлень з порталу суб'єкта господарювання
  /// </summary>
  public class GovRcvReq : ModelBase
  {

    /// <summary>
    ///   Ідентифікатор запиту.
    ///   метод повертає негайну відповідь, якщо вказано ідентифікатор запиту
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore, DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RequestId { get; set; }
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
    ///   список сертифікатів та ключів для авторизивції
    /// </summary>
    public CertKeyList CertKeyGroup { get; set; }
    /// <summary>
    ///   електронна пошта для відповіді
    /// </summary>
    public string EMail { get; set; }
    /// <summary>
    ///   перетворювати КВТ в XML табличне представлення
    /// </summary>
    public bool ParseKvt { get; set; }
    /// <summary>
    ///   ЄДРПОУ або РНОКПП того хто будує запит (може відрізнятися від Стрі сертифіката, з якого підписувався запит
    /// </summary>
    public string Edrpou { get; set; }

    /// <summary>
    /// With a non-empty key group each entry's token is reconciled on its own, and the single Cert,
    /// Key and Token are left untouched.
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
    /// Either the key group or the single certificate is checked, never both; an empty group counts
    /// as absent and falls back to the single pair.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (CertKeyGroup != null && CertKeyGroup.Count > 0)
      {
        // Stops at the first entry lacking a certificate, or lacking both key and token.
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
        if (Key == null && Token==null)
        {
          errStr = LibEdi.Msg.MsgNoKeys;
          return false;
        }
      }

      // Supplying a single certificate alongside a non-empty group is rejected even when both pass
      // their own checks.
      if (Cert != null && CertKeyGroup != null && CertKeyGroup.Count > 0)
      {
        errStr = LibEdi.Msg.EKeysGroupAndSiglePresent;
      }
      else if (string.IsNullOrEmpty(EMail))
      {
        errStr = LibEdi.Msg.MsgNoEMail;
      }
      else
      {
        errStr = null;
      }

      return string.IsNullOrEmpty(errStr);
    }
    /// <summary>
    /// Stored credentials are looked up by Edrpou alone with a null department, and only when no
    /// certificate was supplied.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        var res = GetDataCallBack(Edrpou,null, out data);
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
