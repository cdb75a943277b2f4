namespace Edi.Models.Xchg
{//LibEDI.Core
  /// <summary>
  /// Результат формування відповідного повідомлення для передачі в репозиторій регістраційної системи СГ
  /// </summary>
  public class GovRKMakeAnsResp : ResponseBase
  {
    /// <summary>
    ///   Файл який необхідно відправити в репозиторій РС СГ
    /// </summary>
    public byte[] Body { get; set; }
  }
}
