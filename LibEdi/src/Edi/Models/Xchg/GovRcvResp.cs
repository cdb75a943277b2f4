using System.Collections.Generic;

namespace Edi.Models.Xchg
{  //LibEDI.Core

  /// <summary>
  ///   Відповідь на запит отримання повідомлень з порталу суб'єкта господарювання
  /// </summary>
  public class GovRcvResp : ResponseBase
  {
    /// <summary>
    ///   Ідентифікатор запиту
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore, DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public string RequestId { get; set; }
    /// <summary>
    ///   список отриманих квитанцій
    /// </summary>
    public List<GovRcvDocItem> Kvt { get; set; }
    /// <summary>
    ///   список отриманих документів
    /// </summary>
    public List<GovRcvDocItem> Doc { get; set; }
    /// <summary>
    ///   true - якщо ще залишилися повідомлення
    /// </summary>
    public bool HasMore { get; set; }
  }
}
