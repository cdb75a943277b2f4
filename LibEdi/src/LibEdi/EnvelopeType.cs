/*
 * Integer constants naming the envelope kinds: unknown, signed, enveloped.
 */
namespace LibEdi
{
  public struct EnvelopeType
  {
    public const int etUnknown = 0;
    public const int etSignedData = 1;
    public const int etEnvelopedData = 2;
  }
}
