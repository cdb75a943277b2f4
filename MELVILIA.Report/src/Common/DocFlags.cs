using System;

namespace MELVILIA.Common.Converter
{
    /// <summary>Kind of a tax report by how it stands to earlier ones: a new one, or a correction.</summary>
    [Flags]
    public enum DocFlags
    {
        rfNone = 0,
        /// <summary>An additional report to an earlier one.</summary>
        rfNewZ = 1,
        /// <summary>A report correcting an earlier one.</summary>
        rfCorrection = 2,
    }
}
