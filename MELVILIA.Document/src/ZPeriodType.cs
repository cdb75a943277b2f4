namespace MELVILIA.Document
{
    /// <summary>Kind of the reporting period of a document.</summary>
    public enum ZPeriodType
    {
        Unknown = 0,
        Month,
        Quarter,
        Year,
        Decade,
        Day,
    }
}
