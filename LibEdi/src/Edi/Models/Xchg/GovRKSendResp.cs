namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   Результат передачі повідомлення до реситорію СГ
  /// </summary>
  public class GovRKSendResp : ResponseBase
  {
    /// <summary>
    ///   назва файлу - <see cref="GovRcvRKItem.FileName"/>
    /// </summary>
    public string FileName { get; set; }
  }
}
