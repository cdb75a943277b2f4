using Edi.Models.Xchg;

namespace Edi.Models
{
  /// <summary>A message as the document-exchange service hands it over.</summary>
  public class SdoMessage
  {
    public string FileName { get; set; }
    public byte[] Body { get; set; }
  }

  /// <summary>Whom the document-exchange service notifies of a document link.</summary>
  public class SdoContact
  {
    public string EMail { get; set; }
    public string EmailGuid { get; set; }
    public string Phone { get; set; }
  }

  /// <summary>The service's answer to a sent block: its own result number besides the code.</summary>
  public class SdoResultResponse : ResponseBase
  {
    public int Result { get; set; }
  }
}
