using System.Collections.Generic;

namespace Edi.Models.Xchg
{  //LibEDI.Core
    /// <summary>
    /// Ответ на запит получення новин
    /// </summary>
  public class NewsGetResp : ResponseBase
  {
    /// <summary>
    /// Список новин
    /// </summary>
    public List<NewsItem> Items { get; set; }
  }
}
