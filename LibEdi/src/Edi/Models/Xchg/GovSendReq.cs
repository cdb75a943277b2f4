namespace Edi.Models.Xchg
{
  //LibEDI.Core

  /// <summary>
  ///   запит передачі повідомлення до порталу суб'єкта господарювання при побудові клієнта з підключеним LibEDI.Core
  /// </summary>
  public class GovSendReq : ModelBase
  {
    /// <summary>
    /// Код ЄДРПОУ 8 цифр, код ДРФО десять цифр
    /// </summary>
    public string Edrpou { get; set; }
    /// <summary>
    /// файл для передачі
    /// </summary>
    public byte[] Body { get; set; }
    /// <summary>
    /// сертифікат
    /// </summary>
    public byte[] Cert { get; set; }
    /// <summary>
    /// ключ
    /// </summary>
    [MeLogIgnore]
    public byte[] Key { get; set; }
    /// <summary>
    /// Токен шифрування
    /// </summary>
    public CryptoTokenId Token { get; set; }

    /// <summary>
    /// пароль до ключа
    /// </summary>
    [MeLogIgnore]
    public string Password { get; set; }
    /// <summary>
    ///   електронна пошта для відповіді 
    /// </summary>
    public string EMail { get; set; }

    /// <summary>
    /// The token is reconciled with the certificate and key once deserialization ends.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }
    /// <summary>
    /// Edrpou is not checked here, though FillStoredData uses it for the lookup.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (this.Cert == null)
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else if(Key == null && Token==null)
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else if(Body == null)
      {
        errStr = LibEdi.Msg.MsgNoBody;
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
    /// The lookup passes an empty department rather than null, so results can differ from requests
    /// that pass null.
    /// </summary>
    public override void FillStoredData(GetStoredCertKeysDelegate GetDataCallBack)
    {
      if (Cert == null || Cert.Length == 0)
      {
        CertKeyListItemEx[] data = null;
        var res = GetDataCallBack(Edrpou, "", out data);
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
