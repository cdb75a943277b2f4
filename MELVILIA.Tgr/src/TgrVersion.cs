namespace MELVILIA.Tgr;

/// <summary>
/// Represents the TGR file version.
/// </summary>
public enum TgrVersion : int
{
    /// <summary>
    /// Explicit values fix each member's integer, so renumbering changes every cast result.
    /// </summary>
    First = 0,
    V20031999 = 1,
    V19041999 = 2,
    Other = 256,
}
