using System;

namespace Edi.Models
{
  /// <summary>Kind of a document in the tax service's repository: a report or a receipt to it.</summary>
  public enum DfsRkDocumentType
  {
    Original = 0,
    Response = 1,
  }

  /// <summary>A repository entry as listed: its gate id and kind.</summary>
  public class DfsRkDocumentId
  {
    public int DocCd { get; set; }
    public DfsRkDocumentType DocType { get; set; }
  }

  /// <summary>A document posted to the repository.</summary>
  public class DfsRkDocumentInData
  {
    public string EDRPOU { get; set; }
    public int Dept { get; set; }
    public string DocId { get; set; }
    public byte[] Document { get; set; }
    public string OriginalDocId { get; set; }
    public int Task { get; set; }
  }

  /// <summary>A document loaded from the repository.</summary>
  public class DfsRkDocumentOutData
  {
    public DateTime Deliver { get; set; }
    public int DocCd { get; set; }
    public string DocId { get; set; }
    public DfsRkDocumentType DocType { get; set; }
    public byte[] Document { get; set; }
    public DateTime Income { get; set; }
    public string OriginalDocId { get; set; }
    public int RecipientDept { get; set; }
    public string RecipientEDRPOU { get; set; }
    public int SenderDept { get; set; }
    public string SenderEDRPOU { get; set; }
    public int Task { get; set; }
    public byte[] Ticket { get; set; }
  }

  /// <summary>A loaded document marked as processed, with the receipt (ticket) for it.</summary>
  public class DfsRkProcessedDocument
  {
    public int DocCd { get; set; }
    public string DocId { get; set; }
    public DfsRkDocumentType DocType { get; set; }
    public byte[] Ticket { get; set; }
  }
}
