using System.Drawing;

namespace MELVILIA.Report.Properties
{
    /// <summary>
    /// The rows of the flags page (Report.AddSpecPageFlagsIfNeeded), kept as bytes: a row of five
    /// cells whose last is the flag's field (bound when the page is made) beside its label.
    /// </summary>
    internal static class Resources
    {
        internal static byte[] N1_BIN { get { return FlagRow("N1"); } }
        internal static byte[] N2_BIN { get { return FlagRow("N2"); } }
        internal static byte[] N3_BIN { get { return FlagRow("N3"); } }

        static byte[] FlagRow(string label)
        {
            var row = new ReportRow { Height = 0.25f, FixedHeight = true };
            row.Cells.Add(new ReportTextCell { OffsetX = 0, Width = 0.3f, Height = 0.25f });
            row.Cells.Add(new ReportTextCell { OffsetX = 0.3f, Width = 5f, Height = 0.25f });
            row.Cells.Add(new ReportTextCell { OffsetX = 5.3f, Width = 0.3f, Height = 0.25f });
            row.Cells.Add(new ReportTextCell { OffsetX = 5.6f, Width = 1.2f, Height = 0.25f, Text = label, BorderLeftWidth = 1, Alignment = StringAlignment.Center });
            row.Cells.Add(new ReportDBCell { OffsetX = 6.8f, Width = 0.5f, Height = 0.25f, BorderLeftWidth = 1, BorderRigthWidth = 1, Alignment = StringAlignment.Center });
            return row.ToBytes();
        }
    }
}
