/*
 * Serves four render requests on a packed, possibly signed document. Print and PrintAtt produce
 * PDF, while Draw and DrawAtt produce page bitmaps; the Att variants also render each attached
 * file. Each one unpacks MedocBody with Crypto.ParseBlock, completes req.SignImages from the
 * parsed signers through AddDefaultImages, and reads the char code with GetXmlCharCode. Certain
 * code prefixes then go to GovMakeDoc and all other codes to PdfCnv. req.SignImages is replaced on
 * the request object and reused for the attachments, so images gathered for the main document stay
 * in the list for every attachment. Errors come back as Code and Message on the response.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Edi.Models.Xchg;
using LibEdi;
using static Edi.Models.PDFExport;
using Edi.Models.PdfCnv;
using MELVILIA.Report.Convertor;

namespace Edi.Models
{
    public partial class PtnImpl
    {
        public static PtnPrintResp Print(MeCallCtx mc, PtnPrintReq req)
        {
            // The timer starts before any work, and the finally block stops and logs it on every
            // exit path, including early returns and exceptions.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                PtnPrintResp resp = new PtnPrintResp();
                // An empty body returns the default response, and this exit is still timed and
                // logged.
                if (req.MedocBody == null || req.MedocBody.Length == 0)
                    return resp;
                // ParseBlock runs outside any catch, so an exception from it leaves the method
                // after the finally block logs the time.
                ParseMsgResp msg_parse = Crypto.ParseBlock(req.MedocBody, null, false, out byte[] convAttachments);
                if (msg_parse.Code != 0)
                {
                    resp.Code = msg_parse.Code;
                    resp.Message = msg_parse.Message;
                    return resp;
                }
                try
                {
                    // A null list is replaced so AddDefaultImages always gets a list; its result
                    // is stored back into the caller's request object.
                    if (req.SignImages == null)
                    {
                        req.SignImages = new List<PtnSignImage>();
                    }
                    // Print and Draw pass PrintOnlyUniqueFacsimile; PrintAtt and DrawAtt call the
                    // two-argument form instead.
                    req.SignImages = AddDefaultImages(msg_parse.Signers, req.SignImages, req.PrintOnlyUniqueFacsimile);
                }
                catch (Exception exc)
                {
                    resp.Code = Errors.EMakePdfError;
                    resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                    return resp;
                }
            //костыль для Постанови КМУ
            TmplReq req_tmpl = new TmplReq();
                // GetXmlCharCode also returns edrpou and org_name, which this method does not use.
                // A null or empty code skips the GovMakeDoc check and falls through to PdfCnv.
                req_tmpl.TmplCode = GetXmlCharCode(msg_parse.Text, out string edrpou, out string org_name);
            if (!string.IsNullOrEmpty(req_tmpl.TmplCode))
                {
                    // The same prefix list as GetDocRk: for example a code starting "F14" is
                    // printed by GovMakeDoc and never reaches PdfCnv.
                    if (req_tmpl.TmplCode.StartsWith("J12") || req_tmpl.TmplCode.StartsWith("F12") ||
                        req_tmpl.TmplCode.StartsWith("J13") || req_tmpl.TmplCode.StartsWith("F13") ||
                        req_tmpl.TmplCode.StartsWith("J14") || req_tmpl.TmplCode.StartsWith("F14") ||
                        req_tmpl.TmplCode.StartsWith("J02104") || req_tmpl.TmplCode.StartsWith("F02104") ||
                        req_tmpl.TmplCode.StartsWith("J02103") || req_tmpl.TmplCode.StartsWith("J02109"))
                {
                        // The GovMakeDoc path gets StatusImageArr, while the PdfCnv path below
                        // gets the single StatusImage.
                        resp = GovMakeDoc.Print(req_tmpl.TmplCode, req, msg_parse.Text, msg_parse.Signers, req.SignImages, req.PrintSignersInfo, req.StatusImageArr);
                        return resp;
                    }
                }
                try
                {
                    PdfCnvToPdfResp cnv_resp_pdf = Edi.Models.PdfCnv.PdfCnv.Convert(null, msg_parse.Text, msg_parse.Signers,
                            req.SignImages, req.PrintSignersInfo, req.StatusImage);
                    // On a converter error the code and message are copied and Pdf stays unset.
                    if (cnv_resp_pdf.Code != 0)
                    {
                        resp.Code = cnv_resp_pdf.Code;
                        resp.Message = cnv_resp_pdf.Message;
                    }
                    else
                    {
                        resp.Pdf = cnv_resp_pdf.Pdf;
                    }
            }
                catch (Exception exc)
                {
                    resp.Code = Errors.EMakePdfError;
                    resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                }
            return resp;
            }
            finally
            {
                stopWatch.Stop();
                // Get the elapsed time as a TimeSpan value.
                TimeSpan ts = stopWatch.Elapsed;

                // Only whole hours, minutes and seconds are logged, so a call under one second
                // logs as 0h 0m 0s.
                LibEdi.EdiLogger.LogTrace("ptn/print", $"execution time: {ts.Hours}h {ts.Minutes}m {ts.Seconds}s");
        }
    }
        //-------------------------------------------------------------------
        public static PtnPrintAttResp PrintAtt(MeCallCtx mc, PtnPrintAttReq req)
        {
            PtnPrintAttResp resp = new PtnPrintAttResp();
            if (req.MedocBody == null || req.MedocBody.Length == 0)
                return resp;
            // The attachments output is not used; attachments come from req.AttachmentBody
            // instead.
            ParseMsgResp msg_parse = Crypto.ParseBlock(req.MedocBody, null, false, out byte[] convAttachments);
            if (msg_parse.Code != 0)
            {
                resp.Code = msg_parse.Code;
                resp.Message = msg_parse.Message;
                return resp;
            }
            try
            {
                if (req.SignImages == null)
                {
                    req.SignImages = new List<PtnSignImage>();
                }
                // No PrintOnlyUniqueFacsimile argument here, unlike in Print.
                req.SignImages = AddDefaultImages(msg_parse.Signers, req.SignImages);
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                return resp;
            }
            //костыль для Постанови КМУ
            TmplReq req_tmpl = new TmplReq();
            req_tmpl.TmplCode = GetXmlCharCode(msg_parse.Text, out string edrpou, out string org_name);
            if (!string.IsNullOrEmpty(req_tmpl.TmplCode))
            {
                if (req_tmpl.TmplCode.StartsWith("J12") || req_tmpl.TmplCode.StartsWith("F12") ||
                    req_tmpl.TmplCode.StartsWith("J13") || req_tmpl.TmplCode.StartsWith("F13") ||
                    req_tmpl.TmplCode.StartsWith("J14") || req_tmpl.TmplCode.StartsWith("F14") ||

                    req_tmpl.TmplCode.StartsWith("J02104") || req_tmpl.TmplCode.StartsWith("F02104") ||
                    req_tmpl.TmplCode.StartsWith("J02103") || req_tmpl.TmplCode.StartsWith("J02109"))
                {
                    // GovMakeDoc.PrintAtt receives the whole request, so any attachments are left
                    // to it and the loop below is not run.
                    resp = GovMakeDoc.PrintAtt(req_tmpl.TmplCode, req, msg_parse.Text, msg_parse.Signers, req.SignImages,
                        req.PrintSignersInfo, req.StatusImageArr);
                    return resp;
                }
            }
            try
            {
                PdfCnvToPdfResp cnv_resp_pdf = Edi.Models.PdfCnv.PdfCnv.Convert(null, msg_parse.Text, msg_parse.Signers,
                        req.SignImages, req.PrintSignersInfo, req.StatusImage);
                if (cnv_resp_pdf.Code != 0)
                {
                    resp.Code = cnv_resp_pdf.Code;
                    resp.Message = cnv_resp_pdf.Message;
                }
                else
                {
                    resp.Pdf = cnv_resp_pdf.Pdf;

                // печатаем вложения
                if (req.AttachmentBody?.Count > 0)
                    {
                        foreach (PtnDocFile plainFile in req.AttachmentBody)
                        {
                            // Attachments are unpacked with NoVerify. A parse failure returns at
                            // once, keeping the main Pdf and any attachments already converted in
                            // the response.
                            ParseMsgResp msgAttachParse = Crypto.ParseBlockAttachment(plainFile.Body, null,
                                  Crypto.VerifySignsKind.NoVerify, false);
                            if (msgAttachParse.Code != 0)
                            {
                                resp.Code = msgAttachParse.Code;
                                resp.Message = msgAttachParse.Message;
                                return resp;
                            }
                            try
                            {
                                if (req.SignImages == null)
                                {
                                    req.SignImages = new List<PtnSignImage>();
                                }
                                // Each attachment's signers are added to the same shared list, so
                                // later attachments also see images gathered for earlier files.
                                req.SignImages = AddDefaultImages(msgAttachParse.Signers, req.SignImages);
                            }
                            catch (Exception exc)
                            {
                                resp.Code = Errors.EMakePdfError;
                                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                                return resp;
                            }


                            // IsSigned is true whenever the parser returned a Signers list, even
                            // an empty one. Data is the parsed text alone here, whereas DrawAtt
                            // falls back to the raw body.
                            PtnDocFile transferedFile = AttachmentsToPdf(new TransferPDFFile() { Data = msgAttachParse.Text, FileName = plainFile.FileName, IsSigned = msgAttachParse.Signers != null },
                                msgAttachParse.Signers, req.SignImages, req.PrintSignersInfo);
                            // A null result is skipped silently, so the response may hold fewer
                            // attachments than the request; the file name is copied from the
                            // request entry.
                            if (transferedFile != null)
                            {
                                transferedFile.FileName = plainFile.FileName;
                                if (resp.AttachmentBody == null)
                                {
                                    resp.AttachmentBody = new List<PtnDocFile>();
                                }
                                resp.AttachmentBody.Add(transferedFile);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
            }
            return resp;
        }
        //-------------------------------------------------------------------

        //-------------------------------------------------------------------
        public static PtnDrawResp Draw(MeCallCtx mc, PtnPrintReq req)
        {
            PtnDrawResp resp = new PtnDrawResp();
            if (req.MedocBody == null || req.MedocBody.Length == 0)
                return resp;
            ParseMsgResp msg_parse = Crypto.ParseBlock(req.MedocBody, null, false, out byte[] convAttachments);
            if (msg_parse.Code != 0)
            {
                resp.Code = msg_parse.Code;
                resp.Message = msg_parse.Message;
                return resp;
            }
            // Holds the page bitmaps from whichever renderer runs, and CombineImages turns them
            // into the response.
            Bitmap[] Images;
            try
            {
                if (req.SignImages == null)
                {
                    req.SignImages = new List<PtnSignImage>();
                }
                req.SignImages = AddDefaultImages(msg_parse.Signers, req.SignImages, req.PrintOnlyUniqueFacsimile);
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                return resp;
            }
            //костыль для Постанови КМУ
            TmplReq req_tmpl = new TmplReq();
            req_tmpl.TmplCode = GetXmlCharCode(msg_parse.Text, out string edrpou, out string org_name);
            if (!string.IsNullOrEmpty(req_tmpl.TmplCode))
            {
                // A narrower prefix list than in Print: codes starting J02104, F02104 or J02109
                // are drawn by PdfCnv.ConvertToImage here, not by GovMakeDoc.
                if (req_tmpl.TmplCode.StartsWith("J12") || req_tmpl.TmplCode.StartsWith("F12") ||
                    req_tmpl.TmplCode.StartsWith("J13") || req_tmpl.TmplCode.StartsWith("F13") ||
                    req_tmpl.TmplCode.StartsWith("J14") || req_tmpl.TmplCode.StartsWith("F14") ||
                    req_tmpl.TmplCode.StartsWith("J02103"))
                {
                    // GovMakeDoc.Draw and the CombineImages calls are outside any try, so
                    // exceptions from them leave the method.
                    GovDrawResponse respFromGov = GovMakeDoc.Draw(req_tmpl.TmplCode, msg_parse.Text, msg_parse.Signers, req.SignImages,
                        req.PrintSignersInfo, req.StatusImageArr);
                    if (respFromGov.Code != 0)
                    {
                        resp.Code = respFromGov.Code;
                        resp.Message = respFromGov.Message;
                        return resp;
                    }
                    Images = respFromGov.Images;
                    // The response built by CombineImages replaces resp, so nothing set on the
                    // earlier object is kept.
                    resp = CombineImages(Images);
                    return resp;
                }
            }
            try
            {
                // Only this converter call is inside the try; its exceptions become EMakePdfError.
                PdfCnvToImageResp cnv_resp = Edi.Models.PdfCnv.PdfCnv.ConvertToImage(null, msg_parse.Text, msg_parse.Signers,
                            req.SignImages, req.PrintSignersInfo, req.StatusImage);
                if (cnv_resp.Code != 0)
                {
                    resp.Code = cnv_resp.Code;
                    resp.Message = cnv_resp.Message;
                    return resp;
                }
                Images = cnv_resp.Bmp;
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                return resp;
            }

            resp = CombineImages(Images);
            return resp;
        }
        //-------------------------------------------------------------------

        //-------------------------------------------------------------------
        public static PtnDrawAttResp DrawAtt(MeCallCtx mc, PtnPrintAttReq req)
        {
            PtnDrawAttResp resp = new PtnDrawAttResp();
            if (req.MedocBody == null || req.MedocBody.Length == 0)
                return resp;
            ParseMsgResp msg_parse = Crypto.ParseBlock(req.MedocBody, null, false, out byte[] convAttachments);
            if (msg_parse.Code != 0)
            {
                resp.Code = msg_parse.Code;
                resp.Message = msg_parse.Message;
                return resp;
            }
            Bitmap[] Images;
            try
            {
                if (req.SignImages == null)
                {
                    req.SignImages = new List<PtnSignImage>();
                }
                // After the defaults are added, the list is rebuilt in signer order, with one
                // image looked up for each signer.
                req.SignImages = AddDefaultImages(msg_parse.Signers, req.SignImages);
                if (msg_parse.Signers != null)
                {
                    // For each signer the first image with the same Drfo is taken, where a
                    // negative cert type or a negative SignState acts as a wildcard. Signers
                    // without a match are dropped, and images that match no signer leave the list.
                    // For example, a signer of type 1 matches images with SignState 1 or -1 but
                    // not 2.
                    req.SignImages = msg_parse.Signers.Select(signer =>
                    {
                        // The key is the DRFO, or the EDRPOU when DRFO is empty. With no CertInfo
                        // the key is null, and string.Compare treats null as equal to null, so
                        // such a signer matches an image whose Drfo is null.
                        string drfo = !string.IsNullOrEmpty(signer.CertInfo?.DRFO) ? signer.CertInfo?.DRFO : signer.CertInfo?.EDRPOU;
                        // A missing CertInfo or Type gives -1, which accepts any SignState.
                        int certType = signer.CertInfo?.Type ?? -1;
                        return req.SignImages.FirstOrDefault(i => string.Compare(i.Drfo, drfo) == 0 &&
                                                                (certType < 0 || i.SignState < 0 || certType == i.SignState));
                    }).Where(i => i != null).ToList();
                }
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                return resp;
            }
            // костыль для Постанови КМУ
            TmplReq req_tmpl = new TmplReq();
            req_tmpl.TmplCode = GetXmlCharCode(msg_parse.Text, out string edrpou, out string org_name);
            if (!string.IsNullOrEmpty(req_tmpl.TmplCode))
            {
                // The same narrower prefix list as in Draw. A non-matching code and an empty code
                // both reach the same ConvertToImage call through the two branches below.
                if (req_tmpl.TmplCode.StartsWith("J12") || req_tmpl.TmplCode.StartsWith("F12") ||
                    req_tmpl.TmplCode.StartsWith("J13") || req_tmpl.TmplCode.StartsWith("F13") ||
                    req_tmpl.TmplCode.StartsWith("J14") || req_tmpl.TmplCode.StartsWith("F14") ||
                    req_tmpl.TmplCode.StartsWith("J02103"))
                {
                    GovDrawResponse respFromGov = GovMakeDoc.Draw(req_tmpl.TmplCode, msg_parse.Text, msg_parse.Signers, req.SignImages,
                        req.PrintSignersInfo, req.StatusImageArr);
                    if (respFromGov.Code != 0)
                    {
                        resp.Code = respFromGov.Code;
                        resp.Message = respFromGov.Message;
                        return resp;
                    }
                    Images = respFromGov.Images;
                }
                else
                {
                    // This converter call and the one below are outside any try, so their
                    // exceptions leave the method rather than becoming EMakePdfError.
                    PdfCnvToImageResp cnv_resp = Edi.Models.PdfCnv.PdfCnv.ConvertToImage(null, msg_parse.Text, msg_parse.Signers,
                            req.SignImages, req.PrintSignersInfo, req.StatusImage);
                    if (cnv_resp.Code != 0)
                    {
                        resp.Code = cnv_resp.Code;
                        resp.Message = cnv_resp.Message;
                        return resp;
                    }
                    Images = cnv_resp.Bmp;
                }
            }
            else
            {
                PdfCnvToImageResp cnv_resp = Edi.Models.PdfCnv.PdfCnv.ConvertToImage(null, msg_parse.Text, msg_parse.Signers,
                            req.SignImages, req.PrintSignersInfo, req.StatusImage);
                if (cnv_resp.Code != 0)
                {
                    resp.Code = cnv_resp.Code;
                    resp.Message = cnv_resp.Message;
                    return resp;
                }
                Images = cnv_resp.Bmp;
            }
            try
            {
                // Here CombineImages fills the existing response, so the attachment images below
                // are added to the same object.
                resp.CombineImages(Images);

                // печатаем вложения
                if (req.AttachmentBody?.Count > 0)
                {
                    foreach (PtnDocFile plainFile in req.AttachmentBody)
                    {
                        ParseMsgResp msgAttachParse = Crypto.ParseBlockAttachment(plainFile.Body, null,
                              Crypto.VerifySignsKind.NoVerify, false);
                        if (msgAttachParse.Code != 0)
                        {
                            resp.Code = msgAttachParse.Code;
                            resp.Message = msgAttachParse.Message;
                            return resp;
                        }
                        try
                        {
                            if (req.SignImages == null)
                            {
                                req.SignImages = new List<PtnSignImage>();
                            }
                            req.SignImages = AddDefaultImages(msgAttachParse.Signers, req.SignImages);
                        }
                        catch (Exception exc)
                        {
                            resp.Code = Errors.EMakePdfError;
                            resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
                            return resp;
                        }

                        // When the attachment parses to no text, its raw body is rendered instead.
                        PtnDocFile transferedFile = AttachmentsToPdf(new TransferPDFFile() { Data = msgAttachParse.Text ?? plainFile.Body, FileName = plainFile.FileName, IsSigned = msgAttachParse.Signers != null },
                            msgAttachParse.Signers, req.SignImages, req.PrintSignersInfo);
                        if (transferedFile != null)
                        {
                            List<byte[]> imageDataBytesList = new List<byte[]>();
                            List<DrawImgSize> imageDimensionsList = new List<DrawImgSize>();
                            using (MemoryStream ms = new MemoryStream(transferedFile.Body))
                            using (DevExpress.Pdf.PdfDocumentProcessor pdfDocumentProcessor = new DevExpress.Pdf.PdfDocumentProcessor())
                            {
                                pdfDocumentProcessor.LoadDocument(ms);
                                // A PDF with more than 10000 pages is rendered at 700 dpi and any
                                // other at 1000; a 3-page attachment, for example, uses 1000.
                                int dpi = pdfDocumentProcessor.Document.Pages.Count > 10000 ? 700 : 1000;
                                for (int i = 0; i < pdfDocumentProcessor.Document.Pages.Count; i++)
                                {
                                    // CreateBitmap numbers pages from 1, hence i + 1.
                                    using (var bm0 = pdfDocumentProcessor.CreateBitmap(i + 1, dpi))
                                    using (System.IO.MemoryStream newStm = new System.IO.MemoryStream())
                                    {
                                        // Each page is stored as PNG bytes, and its pixel size
                                        // goes into the dimensions list at the same index.
                                        bm0.Save(newStm, System.Drawing.Imaging.ImageFormat.Png);
                                        imageDataBytesList.Add(newStm.ToArray());
                                        imageDimensionsList.Add(new DrawImgSize { Height = bm0.Height, Width = bm0.Width });
                                    }
                                }
                            }
                            // An attachment whose PDF has no pages adds no entry to
                            // AttachmentBody.
                            if (imageDataBytesList.Count > 0)
                            {
                                PtnJpegImage ptnJpegImage = new PtnJpegImage();
                                ptnJpegImage.Images = imageDataBytesList.ToArray();
                                ptnJpegImage.Dimensions = imageDimensionsList.ToArray();
                                if (resp.AttachmentBody == null)
                                {
                                    resp.AttachmentBody = new List<PtnJpegImage>();
                                }
                                resp.AttachmentBody.Add(ptnJpegImage);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                resp.Code = Errors.EMakePdfError;
                resp.Message = string.Format(Msg.EMakePdfError, exc.Message);
            }
            return resp;
        }
        //-------------------------------------------------------------------
    }
}
