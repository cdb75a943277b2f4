using System.Collections.Generic;

namespace Edi.Models.Xchg
{//LibEDI.Core

  /// <summary>
  /// Відповідь на запит підписів з Document
  /// </summary>
  public class P7SFromSignResp : ResponseBase
  {
    /// <summary>
    /// Буфер вогилного документу
    /// </summary>
    public byte[] Body { get; set; }
    /// <summary>
    /// Список підписів
    /// </summary>
    public List<byte[]> Signs { get; set; }
  }
}
