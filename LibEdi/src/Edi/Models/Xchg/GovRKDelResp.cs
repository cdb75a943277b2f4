namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   Відповідь метода видалення повідомлень з репозиторію СГ
  /// </summary>
  public class GovRKDelResp : ResponseBase
  {
  }
}
