/*
 * Tags an item as Doc (1) or Ans (2), with explicit numeric values.
 */
namespace Edi.Models
{
  public enum PtnDocType
  {
    Doc = 1,
    Ans = 2,
  }
}
