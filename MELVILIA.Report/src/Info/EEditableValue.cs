namespace MELVILIA.Report.Info
{
    /// <summary>Whether a field may be edited: Yes, No, or Disabled (shown greyed).</summary>
    public enum EEditableValue
    {
        Yes = 0,
        No = 1,
        Disabled = 2,
        /// <summary>Kept from the user's edits (a table as a whole).</summary>
        Protected = 3,
    }
}
