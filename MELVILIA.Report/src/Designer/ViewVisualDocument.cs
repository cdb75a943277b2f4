using System.Drawing;
using MELVILIA.Document;
using MELVILIA.Report;
using MELVILIA.Report.Control;

namespace MELVILIA.Designer.Control
{
    /// <summary>A reporting form shown for reading and printing: its report built over the document.</summary>
    public class ViewVisualDocument : ReportView
    {
        VisualDocument _VisualDocument;

        public ViewVisualDocument()
        {
            ViewMode = true;
        }

        /// <summary>Setting it builds the form's report over the document.</summary>
        public VisualDocument VisualDocument
        {
            get { return _VisualDocument; }
            set
            {
                _VisualDocument = value;
                var report = new MELVILIA.Report.Report(value.Report) { DocCharCode = value.Report.CharCode };
                SetIncludeFloatSepParam(report);
                Report = report;
                report.Document = value;
            }
        }

        /// <summary>The pages from page_start to page_end (from 1; 0: the first printed page) as one PDF.</summary>
        public byte[] PrintPagesToPDF(int page_start, int page_end)
        {
            return PrintPagesToPDF(page_start, page_end, null);
        }

        /// <summary>The page (from 1) as printed, with no margins added.</summary>
        public void ExportPageImage(int page, ref Bitmap bmp)
        {
            ExportPageImage(page, ref bmp, 0, 0);
        }
    }
}
