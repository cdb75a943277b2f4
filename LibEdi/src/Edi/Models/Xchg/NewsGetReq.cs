namespace Edi.Models.Xchg
{//LibEDI.Core
  /// <summary>
  /// Запит на получення новини
  /// </summary>
  public class NewsGetReq : ModelBase
  {
    /// <summary>
    /// Новини з часу
    /// </summary>
    public string FromTime { get; set; }
    /// <summary>
    /// Always valid, and FromTime is never checked, so a null or empty value passes.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
  }
}
