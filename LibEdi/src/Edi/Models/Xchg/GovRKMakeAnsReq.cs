namespace Edi.Models.Xchg
{//LibEDI.Core
  /// <summary>
  /// Запит формування відповідного повідомлення для передачі в репозиторій регістраційної системи СГ
  /// </summary>
  public class GovRKMakeAnsReq : ModelBase
  {
        /// <summary>
    ///   результат розгляду документа
    /// <value>
    /// `0` - повідомлення зараховано до системи з реєстраційним номером `<see cref="GovRcvRKItem.DocRegNum"/>`
    /// `-1` - повідомлення відкинуто з причини `<see cref="GovRcvRKItem.Message"/>`
    /// `-2` - `d_file.DocFile` - перетворений файл уф формату офіції
    /// </value>
    /// </summary>
    public int AcceptDoc {  get; set; }
    /// <summary>
    ///   Назва файла який відправляється
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    ///   Код ЄДРПОУ відправника - <see cref="GovRcvRKItem.RcvEdrpou"/>
    /// </summary>
    public string Edrpou { get; set; }
    /// <summary>
    ///   Код підрозділу відправника - <see cref="GovRcvRKItem.RcvDept"/>
    /// </summary>
    public int? Dept { get; set; }
    /// <summary>
    ///   Назва (піь) відправника
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    ///   код ЄДРПОУ отримувача - <see cref="GovRcvRKItem.Edrpou"/>
    /// </summary>
    public string RcvEdrpou { get; set; }
    /// <summary>
    ///   код підрозділу отримувача - <see cref="GovRcvRKItem.Dept"/>
    /// </summary>
    public int? RcvDept { get; set; }
    /// <summary>
    ///   Назва отримувача
    /// </summary>
    public string RcvName { get; set; }
    /// <summary>
    /// Кодування для передачі документу в файлі у тег `ELFileTransferStructure/Info/Charcode`
    /// </summary>
    public string Charcode { get; set; }
    /// <summary>
    /// [не буде передано] назва підкаталога в атрибуті `ELFileTransferStructure/Info/DocFile/@File`
    /// </summary>
    public string DocName { get; set; }
    /// <summary>
    ///   повідомлення описання помилки
    /// </summary>
    public string Message { get; set; }
    /// <summary>
    /// Checks only the party codes and file name; AcceptDoc, departments and Message are not
    /// checked, and this request carries no credentials.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      // An empty sender code is reported before the receiver code and the file name.
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoSndEdrpou;
      }
      else if (string.IsNullOrEmpty(RcvEdrpou))
      {
        errStr = LibEdi.Msg.MsgNoRcvEdrpou;
      }
      else if (string.IsNullOrEmpty(FileName))
      {
        errStr = LibEdi.Msg.MsgNoFileName;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }

  }
}
