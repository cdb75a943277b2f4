using Edi.Models;
using Edi.Models.Xchg;
using MELVILIA.Document;
using MELVILIA.Report;

namespace LibEdi.Service.Models.ETtn
{
	/// <summary>
	/// Друк ТТН за документом XML
	/// </summary>
	public class ETtnPrint
	{
		/// <summary>
		/// Друк з типу документа ТТН (Т0100102)
		/// </summary>
		/// <param name="req">Запит на формування PDF</param>
		public static PtnPrintResp Print(PtnPrintReq req)
		{
			var res = new PtnPrintResp();
			// An empty body returns a fresh response with no PDF and no error set.
			if (req.MedocBody == null || req.MedocBody.Length == 0)
				return res;
			var doc = ETtnImport.Import(req.MedocBody, null, out var vDoc);
			if (doc.Code != 0)
			{
				res.Code = doc.Code;
				res.Message = doc.Message;
				return res;
			}
			// The document is disposed only after rendering. An exception during rendering skips
			// the Dispose.
			res.Pdf = GovMakeDoc.MakePdf(vDoc, null, null, false, null);
			vDoc.Dispose();
			return res;
		}

		/// <summary>
		/// Зобразження з типу документа ТТН (Т0100102)
		/// </summary>
		/// <param name="req">Запит на формування PTN</param>
		public static PtnDrawResp Draw(PtnPrintReq req)
		{
			var res = new PtnDrawResp();
			if (req.MedocBody == null || req.MedocBody.Length == 0)
				return res;
			var doc = ETtnImport.Import(req.MedocBody, null, out var vDoc);
			if (doc.Code != 0)
			{
				res.Code = doc.Code;
				res.Message = doc.Message;
				return res;
			}
			// The page images are produced before the document is disposed. Only the combined
			// result is returned, so any error code set on res is not passed on.
			var bitmaps = GovMakeDoc.MakeImage(vDoc, null, null, false, null);
			vDoc.Dispose();
			return PtnImpl.CombineImages(bitmaps);
		}
	}
}
