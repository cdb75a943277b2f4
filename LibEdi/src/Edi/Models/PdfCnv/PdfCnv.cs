/*
 * Renders a document template with its data into PDF bytes or page bitmaps. Convert and
 * ConvertToImage load a PRtfDoc through LoadDoc and copy its code and message into the response on
 * failure. Otherwise CreateFormatter builds a FormattedValuesProviderVDoc with signer images,
 * status stamp and signer text, and a renderer draws the template's RTF schema against it. Only
 * PDF export in Convert runs under a static lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Edi.Models.Xchg;
using System.IO;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using MELVILIA.Tgr;
using System.Security.Cryptography.Xml;
using MELVILIA.Document.Serialize;
using MELVILIA.Document;
using MELVILIA.Common;
using MELVILIA.Common.Encoding;
using MELVILIA.Document.Data;
using MELVILIA.Report;
using MELVILIA.Report.Document;
using System.Drawing;
using System.Drawing.Imaging;

namespace Edi.Models.PdfCnv
{
	class PdfCnv
	{
		/// <summary>
		/// Serialises PDF rendering in Convert; direct calls to ExportToPdf and image export take
		/// no lock.
		/// </summary>
		static object _lockpdf = new object();
		class LoadDocResp : ResponseBase
		{
			public PRtfDoc Doc { get; set; }
		}
		public static PdfCnvToPdfResp Convert(TmplResp tmpl, byte[] dataXml, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, DocStatusImageKind statusImage)
		{
			PdfCnvToPdfResp rez = new PdfCnvToPdfResp();
			LoadDocResp loadRez = PdfCnv.LoadDoc(tmpl, dataXml);
			if (loadRez.Code != Errors.OK)
			{
				rez.Code = loadRez.Code;
				rez.Message = loadRez.Message;
				return rez;
			}
			lock (_lockpdf)
			{
				// The firm's EDRPOU comes from the document's "FIRM_EDRPOU" field and is used to
				// refresh signer images.
				rez.Pdf = PdfCnv.ExportToPdf(loadRez.Doc, statusImage, loadRez.Doc.Doc.GetStringValue("FIRM_EDRPOU"), signers, signImages, fillSignersInfo);
			}
			return rez;
		}
		public static PdfCnvToImageResp ConvertToImage(TmplResp tmpl, byte[] dataXml, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo, DocStatusImageKind statusImage)
		{
			PdfCnvToImageResp rez = new PdfCnvToImageResp();
			LoadDocResp loadRez = PdfCnv.LoadDoc(tmpl, dataXml);
			if (loadRez.Code != Errors.OK)
			{
				rez.Code = loadRez.Code;
				rez.Message = loadRez.Message;
				return rez;
			}
			rez.Bmp = PdfCnv.ExportToImage(loadRez.Doc, statusImage, loadRez.Doc.Doc.GetStringValue("FIRM_EDRPOU"), signers, signImages, fillSignersInfo);
			return rez;
		}

		public static byte[] Convert(PRtfDoc rtfDoc)
		{
			// Renders an already loaded document with no signers, signature images or signer text.
			return ExportToPdf(rtfDoc, DocStatusImageKind.Unknown, null, null, null, false);
		}

		private static LoadDocResp LoadDoc(TmplResp tmpl, byte[] dataXml)
		{
			LoadDocResp rez = new LoadDocResp();

			rez.Doc = new PRtfDoc();
			try
			{
				// With data bytes, the template is loaded from them, otherwise from tmpl. Any
				// exception becomes ETmplNoFile carrying the exception message.
				if (dataXml != null)
					rez.Doc.LoadTemplate(dataXml);
				else
					rez.Doc.LoadTemplateFromTmpl(tmpl);
			}
			catch (Exception e)
			{
				rez.Code = Errors.ETmplNoFile;
				rez.Message = string.Format(LibEdi.Msg.ETmplNoFile, e.Message);
				return rez;
			}

			if (dataXml != null)
			{
				using (MemoryStream ms = new MemoryStream(dataXml))
				{
					XmlDocument doc = new XmlDocument();
					// With no resolver, external resources referenced by the XML are not fetched
					// during parsing.
					doc.XmlResolver = null;
					doc.Load(ms);
					// Field values are read from the ZVIT/ORG/CARD/DOCUMENT node of the data.
					XmlNode rnode = doc.SelectSingleNode("ZVIT/ORG/CARD/DOCUMENT");
					rez.Doc.LoadNativeXmlVals(rnode);
				}
			}
			return rez;
		}

		public static byte[] ExportToPdf(PRtfDoc rtfDoc, DocStatusImageKind statusImage, string firmEdrpou, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo)
		{
			MELVILIA.DocEngine.FormattedValuesProviderBase fvpDoc = CreateFormatter(rtfDoc, statusImage, firmEdrpou, signers, signImages, fillSignersInfo);
			using (MELVILIA.DocEngine.Renderer docRenderer = new MELVILIA.DocEngine.Renderer())
			{
				docRenderer.GoalIsPDF = true;
				docRenderer.ForPrint = true;
				docRenderer.ReadOnly = true;
				// The template comes from the document's RTF schema; the renderer reads it once
				// while loading.
				using (System.IO.StringReader sr = new System.IO.StringReader(rtfDoc.Doc.RTFReport.RTFShema))
				{
					docRenderer.LoadTemplate(fvpDoc, sr, -1);
				}
				docRenderer.Render();
				docRenderer.Draw();
				return docRenderer.PDFFile;
			}
		}
		public static Bitmap[] ExportToImage(PRtfDoc rtfDoc, DocStatusImageKind statusImage, string firmEdrpou, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool fillSignersInfo)
		{
			MELVILIA.DocEngine.FormattedValuesProviderBase fvpDoc = CreateFormatter(rtfDoc, statusImage, firmEdrpou, signers, signImages, fillSignersInfo);
			using (MELVILIA.DocEngine.Renderer docRenderer = new MELVILIA.DocEngine.Renderer())
			{
				docRenderer.GoalIsPDF = false;
				docRenderer.ForPrint = true;
				docRenderer.ReadOnly = true;
				docRenderer.DisposeBitmaps = false;
				using (System.IO.StringReader sr = new System.IO.StringReader(rtfDoc.Doc.RTFReport.RTFShema))
				{
					docRenderer.LoadTemplate(fvpDoc, sr, -1);
				}
				docRenderer.Render();
				docRenderer.Draw();
				return docRenderer.RenderedBitmaps;
			}
		}
		private static MELVILIA.DocEngine.FormattedValuesProviderBase CreateFormatter(PRtfDoc rtfDoc, DocStatusImageKind statusImage, 
			string firmEdrpou, List<SignIfoItem> signers, List<PtnSignImage> signImages, 
			bool fillSignersInfo)
		{
			// Created in export mode, which is also passed to its value formatter.
			FormattedValuesProviderVDoc fvpDoc = new FormattedValuesProviderVDoc(true, rtfDoc, statusImage);

			// Signature images print only for a non-empty list; status stamps print for any
			// non-zero status.
			fvpDoc.PrintSignImages = signImages != null && signImages.Count != 0 ? true : false;
			fvpDoc.PrintStatusStamps = statusImage != 0 ? true : false;

			RtfDocImages imgManager = new RtfDocImages();
			imgManager.RefreshImages(firmEdrpou, signers, signImages);

			fvpDoc.SignerImages = imgManager.PrepareForDisplay();

			fvpDoc.SignsDescription = fillSignersInfo ? FillSignersInfo(signers) : string.Empty;

			// Called last, after the signer images and signer text are set on the provider.
			fvpDoc.FillTempStorage();
			return fvpDoc;
		}
		public static string FillSignersInfo(List<SignIfoItem> signers)
		{
			if (signers == null)
				return string.Empty;
			return GetSignersText(signers);
		}
		public static string GetSignersText(List<SignIfoItem> signers)
		{
			// Writes a header, then one line per signer that has CertInfo; others are skipped. The
			// line holds DRFO if non-empty else EDRPOU, then name, title with "; " when present,
			// issuer, serial and time as dd.MM.yyyy HH:mm:ss. FillSignersInfo returns empty for a
			// null list before reaching here.
			StringBuilder sbr = new StringBuilder("Підписи документа:");
			sbr.AppendLine();
			foreach (SignIfoItem sii in signers)
			{
				if (sii.CertInfo != null)
				{
					sbr.AppendFormat("{0}; {1}; {2}{3}; SN: {4}; Time:{5}", !string.IsNullOrEmpty(sii.CertInfo.Value.DRFO) ? sii.CertInfo.Value.DRFO : sii.CertInfo.Value.EDRPOU, sii.CertInfo.Value.Name, !string.IsNullOrEmpty(sii.CertInfo.Value.Title) ? sii.CertInfo.Value.Title + "; " : "", sii.CertInfo.Value.issuer, sii.CertInfo.Value.serialNumber, sii.TSPTime.ToString("dd.MM.yyyy HH:mm:ss"));
					sbr.AppendLine();
				}
			}
			return sbr.ToString();
		}
	}
}
