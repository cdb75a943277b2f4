/*
 * Selects the integer part, the fraction, or both when formatting floats.
 */
namespace Edi.Models.PdfCnv
{
  public enum RtfFloatFormat
  {
    IntegerPlusFraction = 0,
    Integer             = 1,
    Fraction            = 2,
  }
}
