/*
 * Response types carrying a rendered PDF or page bitmaps with ResponseBase's result.
 */
using Edi.Models.Xchg;
using System.Drawing;

namespace Edi.Models.PdfCnv
{
	class PdfCnvToPdfResp : ResponseBase
	{
		public byte[] Pdf { get; set; }
	}

	class PdfCnvToImageResp : ResponseBase
	{
		public Bitmap[] Bmp { get; set; }
	}
}
