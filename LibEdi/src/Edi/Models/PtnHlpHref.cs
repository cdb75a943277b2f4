namespace Edi.Models
{
    /// <summary>Documents delivered by link (href): the states a receipt reports of them.</summary>
    public static class PtnHlpHref
    {
        public enum StatusHrefCode
        {
            SgnSent = 1,
            SgnReceived = 2,
            SgnRefused = 3,
            SgnRevoked = 4,
            SgnSigned = 5,
            SgnProcessed = 6,
            SgnHrefOk = 7,
            SgnHrefErr = 8,
        }
    }
}
