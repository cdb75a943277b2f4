namespace Edi.Models.Xchg
{// LibEDI.Core

  /// <summary>
  ///   Відповідь на запит підприємного підпису
  /// </summary>
  public class GovSignResp : ResponseBase
  {
    /// <summary>
    /// Підписаний документ
    /// </summary>
    public byte[] Body { get; set; }
  }
}
