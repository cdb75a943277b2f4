namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  /// Результат передачі повідомлення до реситорію СГ
  /// </summary>
  public class GovRKSendAnsResp : ResponseBase
  {
  }
}
