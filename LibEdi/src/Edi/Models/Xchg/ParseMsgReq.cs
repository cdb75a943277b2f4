namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  /// запит на розбір архіва LoadDoc чи файла ЕД
  /// </summary>
  public class ParseMsgReq : ModelBase
  {
    /// <summary>
    /// буфер що зчитано з файлу чи готується для запису у файл
    /// </summary>
    public byte[] Body { get; set; }
    /// <summary>
    /// Розпаковувати архів
    /// </summary>
    public bool UnpackZip { get; set; }
    /// <summary>
    /// Only a null body fails; UnpackZip has no effect on validation.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (Body == null)
      {
        errStr = LibEdi.Msg.MsgNoBody;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
  }
}
