/*
 * Value kinds a document field can hold, numbered from 1.
 */
namespace Edi.Models.Xchg
{
  public enum RtfDocFieldType
  {
    Long       = 1,
    Float      = 2,
    Text       = 3,
    Bool       = 4,
    Date       = 5,
    Time       = 6,
    DateTime   = 7,
    Dictionary = 8,
  }
}
