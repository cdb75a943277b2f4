using System.Collections.Generic;

namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  ///   Відповідь на запит повідомлень з регіональної системи Стрі
  /// </summary>
  public class GovRKRcvResp : ResponseBase
  {
    /// <summary>
    ///   список повідомлень отриманих із РС СГ
    /// </summary>
    public List<GovRcvRKItem> Docs { get; set; }
    /// <summary>
    /// true - якщо в репозиторіє ще залишилися повідомлення
    /// false - якщо більше повідомлень немає
    /// </summary>
    public bool HasMore { get; set; }
  }
}
