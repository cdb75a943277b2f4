namespace Edi.Models.Xchg
{  //LibEDI.Core
  /// <summary>
  /// Запит підписів з Document
  /// </summary>
  public class P7SFromSignReq : ModelBase
  {
    /// <summary>
    /// Виходьний файл з підписами
    /// </summary>
    public byte[] Body { get; set; }
    /// <summary>
    /// Only a null body fails; an empty array passes.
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
