using System;

namespace MELVILIA.Report.Info
{
    /// <summary>What every field description of a report has: its name and caption.</summary>
    [Serializable]
    public class PropertyInfo
    {
        protected string prName;

        public string Name { get { return prName; } set { prName = value; } }
        public string Description { get; set; }

        public override string ToString() => Name;
    }
}
