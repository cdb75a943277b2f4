namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   Відповідь на запит передачі повідомлення до порталу суб'єкта господарювання
  /// </summary>
  public class GovSendResp : ResponseBase
  {
    /// <summary>
    ///   Назва файлу
    /// </summary>
    public string FileName { get; set; }
  }
}
