using System;
using System.Collections.Generic;

namespace Edi.Models.Xchg
{  //LibEDI.Core

  /// <summary>
  ///   Повідомлення, отримане з порталу суб'єкта господарювання
  /// </summary>
  public class GovRcvDocItem
  {
    /// <summary>
    ///   внутрішній ідентифікатор повідомлення
    /// </summary>
    public string GateId { get; set; }
    /// <summary>
    ///   файл повідомлення
    /// </summary>
    public byte[] Body { get; set; }
    /// <summary>
    ///   текст повідомлення
    /// </summary>
    public string Text { get; set; }
    /// <summary>
    ///   повідомлення описання помилки
    /// </summary>
    public string Message { get; set; }
    /// <summary>
    ///   дата повідомлення
    /// </summary>
    public DateTime? MsgDate { get; set; }
    /// <summary>
    ///   список підписантів
    /// </summary>
    public List<SignIfoItem> Signers { get; set; }
    /// <summary>
    ///   назва файлу
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    ///   код ЄДРПОУ відправника
    /// </summary>
    public string Edrpou { get; set; }
    /// <summary>
    ///   код підрозділу відправника
    /// </summary>
    public string Dept { get; set; }
    /// <summary>
    ///   код ЄДРПОУ отримувача
    /// </summary>
    public string RcvEdrpou { get; set; }
    /// <summary>
    ///   код підрозділу отримувача
    /// </summary>
    public string RcvDept { get; set; }
    /// <summary>
    ///   результат розгляду документа
    /// </summary>
    public int Result { get; set; }
    /// <summary>
    ///   порядковий номер КВТ
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public int? KvtNum { get; set; }
    /// <summary>
    ///   ознака останньої КВТ
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
    public bool? FinKvt { get; set; }
    /// <summary>
    ///   дані з назви файлу
    /// </summary>
    public GNAUFileNameInfo FormInfo { get; set; }
    /// <summary>
    ///   реєстраційний номер документу
    /// </summary>
    public string DocRegNum { get; set; }
    /// <summary>
    ///   час реєстрації документу
    /// </summary>
    public DateTime? DocRegDateTime { get; set; }
    /// <summary>
    ///   дані сертифікатів розшифрування
    /// </summary>
    [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore, DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore)]
    public List<DecryptCertInfo> DecryptCRTInfo { get; set; }
  }
}
