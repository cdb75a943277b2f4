namespace Edi.Models
{
  /// <summary>A certificate's serial and owner name, matched against the name in a document.</summary>
  public class CertInfo
  {
    public string Serial { get; set; }
    public string Name { get; set; }
  }
}
