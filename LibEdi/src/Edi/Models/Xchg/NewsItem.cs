using Newtonsoft.Json;
using System;

namespace Edi.Models.Xchg
{
  //LibEDI.Core
  /// <summary>
  /// Новина
  /// </summary>
  public class NewsItem
  {
    /// <summary>
    /// ID новини
    /// </summary>
    [JsonProperty("id")]
    public Int64 Id { get; set; }
    /// <summary>
    /// Заголовок
    /// </summary>
    [JsonProperty("subject")]
    public string Subject { get; set; }
    /// <summary>
    /// Текст новини
    /// </summary>
    [JsonProperty("html")]
    public string Html { get; set; }
    /// <summary>
    /// Версія
    /// </summary>
    [JsonProperty("version")]
    public string Version { get; set; }
    /// <summary>
    /// Регіон
    /// </summary>
    [JsonProperty("region")]
    public string Region { get; set; }
    /// <summary>
    /// Дата новини
    /// </summary>
    [JsonProperty("date")]
    [JsonConverter(typeof(DateTimePHPApiConverter))]
    public DateTime Date { get; set; }
    /// <summary>
    /// Фото
    /// </summary>
    [JsonProperty("photo")]
    public string Photo { get; set; }
    /// <summary>
    /// Ссылка
    /// </summary>
    [JsonProperty("link")]
    public string Link { get; set; }
  }
}
