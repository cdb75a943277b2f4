namespace Edi.Models.Xchg {
  using System.Collections.Generic;

  /// <summary>One side of a document's route: its EDRPOU and department.</summary>
  public class RtfDocRouteDesc {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
  }

  /// <summary>A field of a template table: name, caption, kind and longest text.</summary>
  public class RtfDocFieldDesc {
    public string Name { get; set; }
    public string Description { get; set; }
    public RtfDocFieldType DataType { get; set; }
    public int? MaxLength { get; set; }
  }

  /// <summary>A table of a template: number (0 for the main fields), name, caption and fields.</summary>
  public class RtfDocTableDesc {
    public int Num { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public List<RtfDocFieldDesc> Fields { get; set; }
  }
}
