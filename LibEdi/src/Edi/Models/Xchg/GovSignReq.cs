namespace Edi.Models.Xchg
{// LibEDI.Core

  /// <summary>
  ///   запит на підприємний підпис
  /// </summary>
  public class GovSignReq : ModelBase
  {
    /// <summary>
    /// документ для підпису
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
    ///   Перевіряти автомати атрибут організаційної одиниці сертифікату
    /// </summary>
    public bool CheckVoName { get; set; }
    /// <summary>
    /// Включати в підпис дані перевірки OCSP
    /// </summary>
    public bool OCSP { get; set; }
    /// <summary>
    /// Включати в підпис штамп часу
    /// </summary>
    public bool TSP { get; set; } = true;

    /// <summary>
    /// The token is reconciled with the certificate and key after deserialization.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      Token = CryptoTokenId.CheckRepositorySign(this.Token, Cert, Key);
    }
    /// <summary>
    /// CheckVoName, OCSP and TSP are not checked; TSP defaults to true unless cleared.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (Cert == null)
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else if (Key == null && Token == null)
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else if (this.Body == null)
      {
        errStr = LibEdi.Msg.MsgNoBody;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
  }
}
