namespace Edi.Models.Xchg
{
  //LibEDI.Core

  /// <summary>
  ///   Відповідь на видалення повідомлень з порталу суб'єкта господарювання
  /// </summary>
  public class GovDelResp : ResponseBase
  {
  }
}
