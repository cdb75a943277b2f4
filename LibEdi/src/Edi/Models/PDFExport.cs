/*
 * Declares the nested TransferPDFFile, a holder with public fields only: a PDF's bytes, file name,
 * signed flag, SDoc type and body flag. PDFExport itself has only an empty constructor.
 */
using DevExpress.Pdf;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit;
using MELVILIA.Report;
using MELVILIA.Report.Convertor;
using LibEdi;

namespace Edi.Models
{
    public class PDFExport
    {
        public PDFExport()
        {
        }

        public class TransferPDFFile
        {
            public byte[] Data;
            public string FileName;
            public bool IsSigned;
            public SDoc sDocType;
            public bool IsBody;
        }

    }
}
