using System.Collections.Generic;

namespace Edi.Models.Xchg
{
  // LibEDI.Core

  /// <summary>
  ///   Додаткові параметри підпису для методу <see cref="GovSignExReq"/>
  /// </summary>
  public class GovSignExCertKeyPair : CertKeyPair
  {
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
  }

  /// <summary>
  ///   запит на підприємний підпис
  /// </summary>
  public class GovSignExReq : ModelBase
  {
    /// <summary>
    /// документ для підпису
    /// </summary>
    public byte[] Body { get; set; }
    /// <summary>
    ///   Сертифікати для підпису
    /// </summary>
    public List<GovSignExCertKeyPair> Signers { get; set; }

    /// <summary>
    /// Each signer's token is reconciled with that signer's own certificate and key; a null or
    /// empty signer list is skipped.
    /// </summary>
    [System.Runtime.Serialization.OnDeserialized]
    internal void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
    {
      if (Signers != null && Signers.Count > 0)
      {
        foreach (CertKeyPair csk in Signers)
        {
          csk.Token = CryptoTokenId.CheckRepositorySign(csk.Token, csk.Cert, csk.Key);
        }
      }
    }

    /// <summary>
    /// Reports a missing body first, then an empty signer list as a missing certificate, then the
    /// first signer lacking a certificate or a key source.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = null;
      if (Body == null)
      {
        errStr = LibEdi.Msg.MsgNoBody;
      }
      else if (Signers == null || Signers.Count==0)
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else
      {
        foreach (CertKeyPair csk in Signers)
        {
          if (csk.Cert == null)
          {
            errStr = LibEdi.Msg.MsgNoCert;
            // Break leaves the loop at the first bad signer, keeping its error message.
            break;
          }
          if (csk.Key == null && csk.Token == null)
          {
            errStr = LibEdi.Msg.MsgNoKeys;
            break;
          }
        }
      }
      return string.IsNullOrEmpty(errStr);
    }

  }
}
