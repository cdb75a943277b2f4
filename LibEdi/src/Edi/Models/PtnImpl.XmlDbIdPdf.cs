/*
 * Pulls a form code and sending details out of signed XML blocks, keeps the database id in the
 * shared configuration, turns attachments into PDF with signature overlays, and re-signs or checks
 * signatures. Each XML reader first unwraps the block with Crypto.ParseBlock and then queries the
 * decrypted text with XmlDocument XPath. The XML readers handle two layouts: a DECLAR declaration
 * and a ZVIT card whose values sit in ROW/VALUE elements, the shape WriteNativeValue writes. The
 * id methods share Cfg.SDO.DbId: CheckDbId calls GetDbId only while no nonzero id is stored. For
 * PDF, AttachmentsToPdf converts by file extension and then optionally calls
 * PutStampAndInformationTextOnPDF, which adds the image strip built by FillSignImage and a page of
 * signer text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using MELVILIA.Common;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Report;
using DevExpress.Drawing.Printing;
using DevExpress.Pdf;
using DevExpress.Spreadsheet;
using DevExpress.XtraPrinting;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using Edi.Models.PdfCnv;
using Edi.Models.Xchg;
using ICSharpCode.SharpZipLib.Zip;
using LibEdi;
using static Edi.Models.PDFExport;

namespace Edi.Models
{
	public partial class PtnImpl
    {
        public PtnImpl()
        {
        }

        /// <summary>
        /// Fixed markers and XPath expressions; the EDI sender and recipient paths start with '*',
        /// so they match any root element name, while the Status paths only match a root named
        /// Status.
        /// </summary>
        private static readonly string cZPTRANS_HD_DLM = "\r\n";
        private static readonly string cZPTRANS_HD_SIGN = "ZPOSTTRANSPORTABLE";
        private static readonly string COMDOC_HEADER = "ЕлектроннийДокумент";
        private static readonly string COMDOC_TYPE_XPATH = "ЕлектроннийДокумент/Заголовок/ТипДокументу";
        private static readonly string COMDOC_PTN_XPATH = "ЕлектроннийДокумент/Сторони/Контрагент";
        private static readonly string COMDOC_PTN_GLN_NODE = "GLN";
        private static readonly string EDI_STATUS_DOCTYPE = "Status";
        private static readonly string EDI_SND_XPATH = "*/HEAD/SENDER";
        private static readonly string EDI_RCV_XPATH = "*/HEAD/RECIPIENT";
        private static readonly string EDI_STATUS_SND_XPATH = "Status/From";
        private static readonly string EDI_STATUS_RCV_XPATH = "Status/To";

        #region Подготовка документов

        /// <summary>
        /// Get Native XML line if the value is not null/empty
        /// </summary>
        private static void WriteNativeValue(IDocumentRow vDocument, PropertyInfo info, XmlWriter writer, List<string> DateTimeFormatList)
        {
            // The raw string is the default value; the decimal and date branches below replace it,
            // so what is written depends on the property type.
            string sVal = vDocument.GetStringValue(info.Name);

            // Decimal properties, and dictionary properties whose DicType is decimal, always get a
            // dot separator, e.g. "12,50" becomes "12.50".
            if (info.Type == TypeProperty.DECIMAL || (info.Type == TypeProperty.DICTIONARY && info.DicType==TypeProperty.DECIMAL))
            {
                if (!String.IsNullOrEmpty(sVal))
                    sVal = sVal.Replace(",", ".");
            }
            if (info.Type == TypeProperty.DATETIME || info.Type == TypeProperty.DATE)
            {
                // Dates ignore the string value: the DateTime is read again and formatted with the
                // first entry of DateTimeFormatList under the invariant culture. A null date gives
                // an empty string, so the row is skipped below. The list must hold at least one
                // entry or the indexing throws.
                sVal = vDocument.GetDateValue(info.Name) != null ? vDocument.GetDateValue(info.Name).Value.ToString(DateTimeFormatList[0], CultureInfo.InvariantCulture) : "";
            }
            // ссылки на LOB пропускамо
            if (info.Type == TypeProperty.BLOB)
                return;

            // Empty values produce no ROW at all, so a reader cannot tell an empty property from
            // one that was never set.
            if (String.IsNullOrEmpty(sVal))
                return;

            writer.WriteStartElement("ROW");
            // TAB is "0" for a row with no DocumentTable. Otherwise it is the table name with its
            // first three characters dropped, parsed as an integer, so a tail of "007" gives "7".
            // A tail that is not an integer makes Int32.Parse throw.
            writer.WriteAttributeString("TAB", vDocument.DocumentTable == null ? "0" : Int32.Parse(vDocument.DocumentTable.Name.Substring(3)).ToString());
            writer.WriteAttributeString("LINE", vDocument.RowIndex.ToString());
            writer.WriteAttributeString("NAME", info.Name);

            // Each value becomes ROW[@TAB,@LINE,@NAME]/VALUE, the layout GetXmlSendInfo queries
            // with TAB=0 and LINE=0.
            writer.WriteStartElement("VALUE");
            writer.WriteValue(sVal);
            writer.WriteEndElement();
            writer.WriteEndElement(); // ROW
        }

        public static string GetXmlCharCode(byte[] body)
        {
            // Overload that discards the template owner and version.
            return GetXmlCharCode(body, out _, out _);
        }
        /// <summary>
        /// Получить код формы из XML-файла
        /// </summary>
        /// <param name="body"></param>
        /// <returns></returns>
        public static string GetXmlCharCode(byte[] body, out string tmplOwner, out string tmplVersion)
        {
            const string _logName = "Ptn.GetXmlCharCode";

            string charCode = null;
            tmplOwner = null;
            tmplVersion = null;

            // Null or empty input returns null without logging.
            if (body == null || body.Length == 0)
            {
                return charCode;
            }

            // The signed block is unwrapped first. A non-OK code is logged and gives null, as does
            // an empty payload.
            Xchg.ParseMsgResp rr = Crypto.ParseBlock(body, null, false);
            if (rr.Code != Errors.OK)
            {
                EdiLogger.LogError(_logName, $"Crypto.ParseBlock: {rr.Code} {rr.Message}");
                return charCode;
            }

            if (rr.Text == null || rr.Text.Length == 0)
            {
                EdiLogger.LogError(_logName, "Text is empty");
                return charCode;
            }


            var doc = new XmlDocument();
            try
            {
                using (var ms = new MemoryStream(rr.Text))
                {
                    doc.Load(ms);
                }

                EdiLogger.Write(EdiLogLevel.DEBUG, doc.InnerXml);

                // A DECLAR element anywhere in the tree selects the declaration layout. Otherwise
                // the ZVIT card's CHARCODE field is read directly.
                var declarHead = doc.SelectSingleNode($"//DECLAR");
                if (declarHead != null)
                {
                    // The code is C_DOC followed by C_DOC_SUB padded to three digits and C_DOC_VER
                    // padded to two. For example, "J01", "5" and "1" give "J0100501". Any missing
                    // or empty part returns null at once, skipping the leave log.
                    charCode = string.Empty;

                    var node = doc.SelectSingleNode($"//DECLAR/DECLARHEAD/C_DOC");
                    if (node != null && node.FirstChild != null && !string.IsNullOrEmpty(node.FirstChild.Value))
                        charCode += node.FirstChild.Value;
                    else
                        return null;

                    node = doc.SelectSingleNode($"//DECLAR/DECLARHEAD/C_DOC_SUB");
                    if (node != null && node.FirstChild != null && !string.IsNullOrEmpty(node.FirstChild.Value))
                        charCode += node.FirstChild.Value.PadLeft(3, '0');
                    else
                        return null;

                    node = doc.SelectSingleNode($"//DECLAR/DECLARHEAD/C_DOC_VER");
                    if (node != null && node.FirstChild != null && !string.IsNullOrEmpty(node.FirstChild.Value))
                        charCode += node.FirstChild.Value.PadLeft(2, '0');
                    else
                        return null;
                }
                else
                {
                    var node = doc.SelectSingleNode("//ZVIT/ORG/CARD/FIELDS/CHARCODE");
                    if (node != null && node.FirstChild != null && !String.IsNullOrEmpty(node.FirstChild.Value)) charCode = node.FirstChild.Value;
                    else return null;

                    // In the ZVIT layout only CHARCODE is required; owner and version stay null
                    // when absent. The DECLAR layout never sets them.
                    node = doc.SelectSingleNode("//ZVIT/ORG/CARD/FIELDS/TMPLEDRPOUOWNER");
                    if (node != null && node.FirstChild != null) tmplOwner = node.FirstChild.Value;

                    node = doc.SelectSingleNode("//ZVIT/ORG/CARD/FIELDS/GLOBALTMPLID");
                    if (node != null && node.FirstChild != null) tmplVersion = node.FirstChild.Value;
                }
            }
            catch (Exception ex)
            {
                // A load or XPath failure is logged, and the method returns what charCode holds,
                // which is null if the XML did not load.
                EdiLogger.LogException("Ptn.GetXmlCharCode", ex);
            }

            EdiLogger.LogLeave(_logName, charCode);
            return charCode;
        }

        /// <summary>
        /// Same lookup as GetXmlCharCode, but on tables already parsed and keyed by table number;
        /// only row 0 of table 0 is read. MakeFormName is used only when all three of C_DOC,
        /// C_DOC_SUB and C_DOC_VER are present. Otherwise CHARCODE, TMPLEDRPOUOWNER and
        /// GLOBALTMPLID are read, and each stays null if missing. A missing or empty table 0 leaves
        /// all three outputs null.
        /// </summary>
        private static string GetDocObjCharCode(Dictionary<int, Dictionary<string, string>[]> docTables, out string tmplOwner, out string tmplVersion)
        {
            string result = null;
            tmplOwner = null;
            tmplVersion = null;
            if (docTables.TryGetValue(0, out var vals) && vals.Length > 0)
            {
                Dictionary<string, string> r = vals[0];
                if (r.TryGetValue("C_DOC", out var c_doc) &&
                    r.TryGetValue("C_DOC_SUB", out var c_doc_sub) &&
                    r.TryGetValue("C_DOC_VER", out var c_doc_ver))
                {
                    result = DFSXsd.MakeFormName(c_doc, c_doc_sub, c_doc_ver);
                }
                else
                {
                    r.TryGetValue("CHARCODE", out result);
                    r.TryGetValue("TMPLEDRPOUOWNER", out tmplOwner);
                    r.TryGetValue("GLOBALTMPLID", out tmplVersion);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null for empty input, a failed or empty ParseBlock result, a DECLAR document, or
        /// a ZVIT card without FIELDS or DOCUMENT.
        /// </summary>
        public static XmlSendInfo GetXmlSendInfo(byte[] body)
        {

            byte[] signerCert;
            XmlSendInfo sInfo = null;

            if (body == null || body.Length == 0) return sInfo;

            Xchg.ParseMsgResp rr = Crypto.ParseBlock(body, null, false, out signerCert);
            if (rr.Code != Errors.OK) return sInfo;

            if (rr.Text == null || rr.Text.Length == 0) return sInfo;


            var doc = new XmlDocument();

            try
            {
                using (var ms = new MemoryStream(rr.Text))
                {
                    doc.Load(ms);
                }
                var declarHead = doc.SelectSingleNode($"//DECLAR");
                if (declarHead != null)
                {
                    return sInfo;
                }
                // sInfo exists from here on, so an exception later in the try returns a partly
                // filled object rather than null.
                sInfo = new XmlSendInfo();
                var root = doc.SelectSingleNode("//ZVIT/ORG/CARD/FIELDS");
                if (root == null)
                    return null;
                sInfo.CharCode = GetXmlDocVal(root.SelectSingleNode("CHARCODE"));
                sInfo.DocName = GetXmlDocVal(root.SelectSingleNode("DOCNAME"));
                sInfo.GlobalTmplId = GetXmlDocVal(root.SelectSingleNode("GLOBALTMPLID"));

                root = doc.SelectSingleNode("//ZVIT/ORG/CARD/DOCUMENT");
                if (root == null)
                    return null;

                sInfo.DocDate = GetXmlDocVal(root.SelectSingleNode("ROW[@NAME=\"DOCDATE\"][@LINE=\"0\"][@TAB=\"0\"]/VALUE"));
                sInfo.DocNumber = GetXmlDocVal(root.SelectSingleNode("ROW[@NAME=\"NUM\"][@LINE=\"0\"][@TAB=\"0\"]/VALUE"));
                sInfo.ContactEmail = GetXmlDocVal(root.SelectSingleNode("ROW[@NAME=\"CONTACT_EMAIL\"][@LINE=\"0\"][@TAB=\"0\"]/VALUE"));
                sInfo.ExpressNotif = GetXmlDocVal(root.SelectSingleNode("ROW[@NAME=\"EXPRESS_NOTIF\"][@LINE=\"0\"][@TAB=\"0\"]/VALUE"));

                // The decrypted text is parsed again through ParseXmlDoc to get the route and the
                // tables; a null Doc leaves Route and DocContacts null.
                PtnParseXmlDocResp resp = ParseXmlDoc(null, new PtnParseXmlDocReq { Body = rr.Text });
                sInfo.Route = resp.Doc?.Route;

                if (resp.Doc != null)
                {
                    // Each row of table 9001 becomes a contact. EMail and Phone are filled only
                    // when their keys exist, so a contact may have either, both or neither.
                    if(resp.Doc.Tables.TryGetValue(9001, out Dictionary<string, string>[] cont) && cont != null && cont.Any())
                        sInfo.DocContacts = cont.Select(r => { PtnSendNotifyContact c = new PtnSendNotifyContact();if (r.TryGetValue("CONTACTLIST_EMAIL", out var s)) c.EMail = s;if (r.TryGetValue("CONTACTLIST_PHONE", out s)) c.Phone = s; return c; }).ToList();
                }
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("Ptn.GetXmlSendInfo", ex);
            }

            return sInfo;
        }

        #endregion

        #region DbId

        /// <summary>
        /// Reads the id from the service and stores it in the global configuration only while the
        /// stored id is 0; the config file is saved right after. A nonzero stored id is never
        /// overwritten. A service exception returns EException and leaves the configuration
        /// untouched. A zero from the service is stored as is, and CheckDbId reports that case.
        /// </summary>
        public static ResponseBase GetDbId(ISdoSvc sdoSvc)
        {
            Int64 dbId = 0;
            try
            {
                dbId = sdoSvc.SdoGetDbId();
            }
            catch (Exception ex)
            {
                EdiLogger.LogException("Ptn.GetDbId", ex);
                return new ResponseBase() { Code = Errors.EException, Message = String.Format(Msg.EGetDbId, ex.Message) };
            }

            // глобальный объект настроек
            if (Cfg.SDO.DbId == 0)
            {
                Cfg.SDO.DbId = dbId;

                //записать конфигурац. файл
                Cfg.Save();
            }

            return new ResponseBase();
        }

        /// <summary>
        /// A zero id counts as absent.
        /// </summary>
        public static bool HasDbId()
        {
            return Cfg.SDO.DbId != 0;
        }

        /// <summary>
        /// См. также ClcFirstReceive
        /// </summary>
        /// <returns></returns>
        public static ResponseBase CheckDbId(ISdoSvc sdoSvc)
        {
            // A stored id skips the service call entirely.
            if (HasDbId())
                return new ResponseBase();

            ResponseBase resp = GetDbId(sdoSvc);

            // service does not work or return zero
            if (resp.Code == Errors.OK && Cfg.SDO.DbId == 0)
            {
                resp.Code = Errors.EException;
                resp.Message = String.Format(Msg.EGetDbId, "server return zero!");
            }

            return resp;
        }

        #endregion

        #region Конвертация документов PDF

        /// <summary>
        /// Прикрепление PDF-документа из Attachment[] в MivenoPackageInfo без подписывания
        /// </summary>
        /// <param name="attachment">Документ для добавления в MivenoPackageInfo</param>
        /// <param name="signers">Список подписантов</param>
        /// <param name="fillSignersInfo">true - добавляется информация о подписантах</param>
        private static PtnDocFile AttachmentsToPdf(TransferPDFFile attachment, List<SignIfoItem> signers, List<PtnSignImage> signImages,  bool fillSignersInfo)
        {
            PtnDocFile outAttachment = null;
            // addStamp is true only when no signer text is wanted and signImages is null. In that
            // case the converted PDF is returned unchanged; otherwise it goes through
            // PutStampAndInformationTextOnPDF with both overlay flags on.
            bool addStamp = !fillSignersInfo && signImages == null;
            try
            {
                outAttachment = new PtnDocFile();
                outAttachment.Body = ConvertToPDF(attachment);
                // An empty conversion result, such as for an extension the converter does not
                // list, makes the whole attachment null, as does any exception.
                if (outAttachment.Body.Length == 0)
                    return null;
                if (!addStamp)
                {
                    using (var originMS = new MemoryStream())
                    {
                        using (var dataMS = new MemoryStream(outAttachment.Body))
                        {
                            // originMS receives the processed PDF, and its bytes replace the body
                            // before both streams are disposed.
                            outAttachment.Body = PutStampAndInformationTextOnPDF(dataMS, originMS, fillSignersInfo, signers, signImages, true, true);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                EdiLogger.LogError("Convert attachment to PDF: " + ex.Message);
                return null;
            }
            return outAttachment;
        }
        private static byte[] ConvertToPDF(TransferPDFFile file)
        {
            PdfExportOptions pdfOptions = new PdfExportOptions();
            // The converter is chosen by the lowercased extension. Other extensions fall through
            // the switch and yield an empty array.
            string ext = Path.GetExtension(file.FileName).ToLower();
            using (var stream = new MemoryStream())
            {
                switch (ext)
                {
                    case ".doc":
                    case ".txt":
                    case ".rtf":
                    case ".docx":
                        // Word and text formats go through the rich-edit server with the default
                        // pdfOptions.
                        var richService = new RichEditDocumentServer();
                        richService.LoadDocument(file.Data);
                        PdfExportOptions od = new PdfExportOptions();
                        od.DocumentOptions.Author = "Alex Sample";
                        od.Compressed = false;
                        od.ImageQuality = PdfJpegImageQuality.Highest;
                        richService.ExportToPdf(stream, pdfOptions);
                        break;

                    case ".xls":
                    case ".xlsx":
                        var worksheetDocument = new DevExpress.Spreadsheet.Workbook();
                        worksheetDocument.LoadDocument(file.Data);
                        // Sheets are scanned until one non-empty cell value is found; the flag
                        // stays true only if no sheet has one. A sheet whose cells throw while
                        // being read sets the flag back to true, and scanning goes on.
                        bool isEmpty = true;
                        foreach (Worksheet sheet in worksheetDocument.Worksheets)
                        {
                            try
                            {
                                IEnumerable<Cell> existingCells = sheet.GetExistingCells();
                                if (existingCells.Count() == 0)
                                    continue;
                                foreach (Cell existingCell in existingCells)
                                {
                                    if (!existingCell.Value.IsEmpty)
                                    {
                                        isEmpty = false;
                                        break;
                                    }
                                }
                                if (isEmpty == false)
                                    break;
                            }
                            catch
                            {
                                isEmpty = true;
                            }
                        }
                        // A workbook with no values becomes one blank Letter-size page instead of
                        // an export.
                        if (isEmpty)
                        {
                            using (var processor = new PdfDocumentProcessor())
                            {
                                processor.CreateEmptyDocument();
                                processor.RenderNewPage(PdfPaperSize.Letter, processor.CreateGraphics());
                                processor.SaveDocument(stream);
                            }
                            break;
                        }
                        worksheetDocument.ExportToPdf(stream, pdfOptions);
                        break;

                    case ".pdf":
                        // PDF input is copied through byte for byte.
                        stream.Write(file.Data, 0, file.Data.Length);
                        break;

                    case ".jpg":
                    case ".png":
                    case ".jpeg":
                        using (var richDocumentServer = new RichEditDocumentServer())
                        {
                            // Images are placed on an A4 page with zero margins.
                            Section section = richDocumentServer.Document.Sections[0];
                            section.Page.PaperKind = DXPaperKind.A4;
                            section.Margins.Top = section.Margins.Left = section.Margins.Bottom = section.Margins.Right = 0;

                            using (var mem = new MemoryStream(file.Data))
                            {
                                DocumentImage image = richDocumentServer.Document.Images.Append(DocumentImageSource.FromStream(mem));
                                // The scale is the smaller of the width and height ratios, so the
                                // image fits the page and keeps its aspect ratio. For example, an
                                // image twice the page width and half its height gets 0.5. Smaller
                                // images are enlarged the same way.
                                float imScale = (float)Math.Min(richDocumentServer.Document.Sections[0].Page.Width / image.OriginalSize.Width, richDocumentServer.Document.Sections[0].Page.Height / image.OriginalSize.Height);
                                image.ScaleX = image.ScaleY = imScale;

                                richDocumentServer.ExportToPdf(stream, pdfOptions);
                            }
                        }

                        break;

                }
                // ToArray is taken inside the using block, before the stream is disposed.
                return stream.ToArray();
            }
        }
        /// <summary>
        /// Loads the PDF from dataMS and adds the signature strip when images exist and
        /// NeedToPutSignImages is set. It then adds signer text when FillSignersInfo returns more
        /// than the bare heading and both fillSigner and NeedToPutSignInfo are true. The image goes
        /// onto an existing page before the text page is rendered. The result is saved to outMS and
        /// returned as bytes.
        /// </summary>
        private static byte[] PutStampAndInformationTextOnPDF(MemoryStream dataMS, MemoryStream outMS, bool fillSigner, List<SignIfoItem> signers, List<PtnSignImage> signImages, bool NeedToPutSignInfo = true, bool NeedToPutSignImages = true)
        {
            using (PdfDocumentProcessor pdfProcessor = new PdfDocumentProcessor())
            {
                pdfProcessor.LoadDocument(dataMS);
                // A null signImages makes the count comparison false, so AddSignImagePDF is not
                // reached.
                if (signImages?.Count > 0 & NeedToPutSignImages)
                {
                    AddSignImagePDF(pdfProcessor, signers, signImages);
                }
                string fillSignInfo = PdfCnv.PdfCnv.FillSignersInfo(signers);
                if (fillSignInfo != "Підписи:\r\n" && NeedToPutSignInfo && fillSigner)
                {
                    AddSignInformationText(pdfProcessor, fillSignInfo);
                }
                pdfProcessor.SaveDocument(outMS);
            }
            return outMS.ToArray();
        }

        /// <summary>
        /// Draws the combined signature strip on the document's last page. The strip is limited to
        /// the page width minus 40 units and scaled proportionally if wider. It is centred
        /// horizontally, with its bottom 95 units above the page bottom. For example, on a 595-wide
        /// page an 800×100 strip becomes 555×69.375 and is placed at x = 20.
        /// </summary>
        private static void AddSignImagePDF(PdfDocumentProcessor processor, List<SignIfoItem> signers, List<PtnSignImage> signImages, float DrawingDpi = 72)
        {
            var allPages = processor.Document.Pages;
            PdfPage firstPage = allPages[allPages.Count - 1];
            using (PdfGraphics graphics = processor.CreateGraphics())
            {
                // The graphics are rotated to match the page's Rotate value first, so pageSize is
                // the visible size as the reader sees it.
                SizeF pageSize = PrepareGraphics(firstPage, graphics);
                // FillSignImage returns null when no image matches a signer, and then no strip
                // is drawn.
                System.Drawing.Image signImage = FillSignImage(signers, signImages);
                // Drawing stops here when no signer had a matching image.
                if (signImage == null)
                    return;
                float imMaxWidth = pageSize.Width - 40;
                var imageSize = new SizeF(signImage.Width, signImage.Height);
                if (signImage.Size.Width > imMaxWidth)
                {
                    float scale = imMaxWidth / signImage.Width;
                    imageSize = new SizeF(imMaxWidth, signImage.Height * scale);
                }
                var signPosition = new PointF(pageSize.Width / 2 - imageSize.Width / 2, pageSize.Height - imageSize.Height - 95);
                var targetRectangle = new RectangleF(signPosition, imageSize);
                // Keeping the image out of JPEG preserves the alpha transparency that
                // FillSignImage added.
                graphics.ConvertImagesToJpeg = false;
                graphics.DrawImage(signImage, targetRectangle);
                // Nothing reaches the page until this call. DrawingDpi 72 makes one drawing unit
                // equal one PDF point.
                graphics.AddToPageForeground(firstPage, DrawingDpi, DrawingDpi);
            }
        }

        private static void AddSignInformationText(PdfDocumentProcessor processor, string signInfo)
        {
            // Renders the signer text on a new page sized like the first page's MediaBox, drawn
            // within that same size.
            using (PdfGraphics graphics = processor.CreateGraphics())
            {
                DrawTextInPDF(graphics, new PointF((float)processor.Document.Pages[0].MediaBox.Width, (float)processor.Document.Pages[0].MediaBox.Height), signInfo);
                processor.RenderNewPage(processor.Document.Pages[0].MediaBox, graphics);
            }
        }

        /// <summary>
        /// Prepares graphics for appropriate diawing page contents
        /// </summary>
        /// <param name="page">A page where contents will be drawn</param>
        /// <param name="graphics">A graphics for drawing</param>
        /// <returns>A size of the visible page area</returns>
        private static SizeF PrepareGraphics(PdfPage page, PdfGraphics graphics)
        {
            // The crop box, which is the visible area, is used rather than the media box.
            PdfRectangle cropBox = page.CropBox;
            float width = (float)cropBox.Width;
            float height = (float)cropBox.Height;

            // perform transformations to comply to the clip box and rotation
            switch (page.Rotate)
            {
                // For 90 and 270 degrees, width and height swap in the returned size. Rotating by
                // the negative angle and then translating brings the origin back to the visible
                // top-left corner. For example, a 595×842 crop box with Rotate 90 returns 842×595.
                case 90:
                    graphics.RotateTransform(-90.0f);
                    graphics.TranslateTransform(-height, 0);
                    return new SizeF(height, width);
                case 180:
                    graphics.RotateTransform(-180.0f);
                    graphics.TranslateTransform(-width, -height);
                    return new SizeF(width, height);
                case 270:
                    graphics.RotateTransform(-270.0f);
                    graphics.TranslateTransform(0, -width);
                    return new SizeF(height, width);
                // Any Rotate value other than 90, 180 or 270, including 0, applies no transform.
                default:
                    // no transformation required
                    return new SizeF(width, height);
            }
        }

        /// <summary>
        /// Метод для рисовки текстовой информации на документе PDF
        /// </summary>
        /// <param name="graph">Графика</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <param name="signInfo">Текст для рисовки</param>
        private static void DrawTextInPDF(PdfGraphics graph, PointF pageSize, string signInfo)
        {
            SolidBrush drawBrush = (SolidBrush)Brushes.Black;
            using (System.Drawing.Font font = new System.Drawing.Font("Times New Roman", 10, FontStyle.Regular))
            {
                // The text box is inset by DEF_SIGNIMG_WIDTH on every side, so each dimension is
                // the page size minus twice that inset.
                Point p = new Point(DEF_SIGNIMG_WIDTH, DEF_SIGNIMG_WIDTH);
                RectangleF rect = new RectangleF(p, new SizeF(pageSize.X - p.X * 2, pageSize.Y - p.Y * 2));
                // Double line breaks are collapsed to single ones before drawing.
                string toDraw = signInfo.Replace("\n\n", "\n");
                graph.DrawString(toDraw, font, drawBrush, rect);
            }
        }

        private static System.Drawing.Image FillSignImage(List<SignIfoItem> signers, List<PtnSignImage> signImages)
        {
            // Builds one horizontal strip in signer order. For each signer it takes the first
            // image whose Drfo equals the DRFO of the signer's certificate, so a signer
            // contributes at most one image and a signer with no match contributes none. It
            // returns null when nothing matched.
            System.Drawing.Image retImage = null;
            int maxHeight = 0, imagesLength = 0;
            List<System.Drawing.Image> images = new List<System.Drawing.Image>();
            foreach (SignIfoItem signer in signers)
            {
                foreach (PtnSignImage im in signImages)
                {
                    if (im.Drfo == signer.CertInfo.Value.DRFO)
                    {
                        System.Drawing.Image image = System.Drawing.Image.FromStream(new MemoryStream(im.Body));
                        if (image.Height > maxHeight)
                        {
                            maxHeight = image.Height;
                        }
                        imagesLength += image.Width;
                        images.Add(image);
                        break;
                    }
                }
            }
            if (imagesLength > 0)
            {
                // The canvas is 10% larger than the summed widths and the tallest height, matching
                // the 1.1 enlargement of each image below. For example, images of 200×80 and
                // 300×100 give a 550×110 canvas.
                Bitmap bitmap = new Bitmap((int)(imagesLength * 1.1f), (int)(maxHeight * 1.1f), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics bitGraphics = Graphics.FromImage(bitmap))
                {
                    int lastWidth = 0;
                    foreach (System.Drawing.Image image in images)
                    {
                        // Each image is redrawn 1.1 times larger onto a fresh ARGB bitmap so its
                        // pixels can be made transparent.
                        Bitmap transpImg = new Bitmap((int)(image.Width * 1.1f), (int)(image.Height * 1.1f), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (Graphics imgGraph = Graphics.FromImage(transpImg))
                        {
                            imgGraph.DrawImage(image, 0, 0, image.Width * 1.1f, image.Height * 1.1f);
                        }
                        for (int i = 0; i < transpImg.Width; i++)
                        {
                            for (int j = 0; j < transpImg.Height; j++)
                            {
                                Color pixel = transpImg.GetPixel(i, j);
                                // Pixels whose RGB distance from white, truncated to an integer,
                                // is below 30 get alpha 0. For example, (250,250,250) is about 8.7
                                // away and becomes transparent, while (200,200,200), about 95
                                // away, stays.
                                if ((int)Math.Sqrt(Math.Pow(((double)pixel.R - (double)Color.White.R), 2) + Math.Pow(((double)pixel.G - (double)Color.White.G), 2) + Math.Pow(((double)pixel.B - (double)Color.White.B), 2)) < 30)
                                    transpImg.SetPixel(i, j, Color.FromArgb(0, pixel.R, pixel.G, pixel.B));
                            }
                        }
                        // Images are laid out left to right and bottom-aligned, so shorter
                        // signatures share the baseline of the tallest.
                        bitGraphics.DrawImage(transpImg, lastWidth, bitmap.Height - transpImg.Height, transpImg.Width, transpImg.Height);
                        lastWidth += transpImg.Width;
                        transpImg.Dispose();
                    }
                }
                retImage = bitmap;
            }
            return retImage;
        }

        #endregion

        internal static void Initialize(ref PRtfDoc rd, TmplResp tmpl, byte[] body)
        {
            // Builds the document only when rd is null: it creates a new one, loads the template,
            // then loads values from ZVIT/ORG/CARD/DOCUMENT. That path is rooted at the document
            // element rather than searched anywhere like the // queries. A non-null rd is returned
            // untouched.
            if (rd == null)
            {
                rd = new PRtfDoc();
                rd.LoadTemplateFromTmpl(tmpl);
                using (var ms = new MemoryStream(body))
                {
                    var xd = new XmlDocument();
                    xd.Load(ms);
                    var xModel = xd.SelectSingleNode("ZVIT/ORG/CARD/DOCUMENT");
                    rd.LoadNativeXmlVals(xModel);
                }
            }
        }

        /// <summary>
        /// Перетурбации с электронной подписью
        /// </summary>
        /// <param name="mc"></param>
        /// <param name="req"></param>
        /// <param name="meLic"></param>
        /// <returns></returns>
        public static PtnSignResp ReSign(MeCallCtx mc, PtnSignReq req, IMeLic meLic)
        {
            PtnSignResp resp;
            GetCertInfoResp rr;
            // Certificate details are looked up first; on failure the response carries that code
            // and message and nothing is re-signed.
            var getCertInfosReq = new GetCertInfoReq() { Cert = req.Cert };
            rr = Crypto.GetCertInfo(mc, getCertInfosReq);

            if (rr.Code != Errors.OK)
            {
                resp = new PtnSignResp() { Code = rr.Code, Message = rr.Message };
            }
            else
            {
                // The license check runs only when the certificate has an EDRPOU, and that EDRPOU
                // is passed to CanProc. A null meLic skips the check, and a refusal throws through
                // ModelBase.ThrowInvalidLic.
                if (!string.IsNullOrEmpty(rr.Info.Value.EDRPOU))
                {
                    if (meLic != null && !meLic.CanProc(string.IsNullOrEmpty(rr.Info.Value.EDRPOU) ? rr.Info.Value.DRFO : rr.Info.Value.EDRPOU, null))
                        ModelBase.ThrowInvalidLic();
                }

                resp = Crypto.MakePtnReSign(req);
            }

            return resp;
        }
        /// <summary>
        /// Проверка СК документа
        /// </summary>
        /// <param name="mc"></param>
        /// <param name="req"></param>
        /// <param name="meLic"></param>
        /// <returns></returns>
        public static PtnCheckcSkDocResp CheckcSkDoc(MeCallCtx mc, PtnCheckcSkDocReq req, IMeLic meLic)
        {
            // Validates, in order, the main body, the image body and each attachment, each only
            // when present and non-empty. All calls share lstInvalidCertInfo, so it collects
            // invalid certificate details across every item checked.
            PtnCheckcSkDocResp resp = new PtnCheckcSkDocResp();
            int valid;

            List<UAExtCertInfo> lstInvalidCertInfo = new List<UAExtCertInfo>();
            if (req.MedocBody?.Length > 0)
            {
                // A nonzero return from ValidateSK stops all checking with ECryptCheckSign and
                // records the valid flag of the failing item; later items are never checked.
                if (UniCryptWrapper.ValidateSK(req.MedocBody, (bool)req.GetExtenInfo, out valid,
                        ref lstInvalidCertInfo)!=0)
                {
                    resp.Code = Errors.ECryptCheckSign;
                    resp.Message = string.Format(Msg.ECryptCheckSign, 15);
                    resp.IsBodyValid = valid;
                    return resp;
                }
                else
                    resp.IsBodyValid = valid;
            }

            if (req.ImageBody?.Body?.Length > 0)
            {
                if (UniCryptWrapper.ValidateSK(req.ImageBody.Body, (bool)req.GetExtenInfo, out valid,
                        ref lstInvalidCertInfo)!=0)
                {
                    resp.Code = Errors.ECryptCheckSign;
                    resp.Message = string.Format(Msg.ECryptCheckSign, 15);
                    resp.IsImageBodyValid = valid;
                    return resp;
                }
                else
                    resp.IsImageBodyValid = valid;
            }

            if (req.Attachments?.Count > 0)
            {
                // There is one nullable slot per attachment; after an early return, the slots
                // following the failing one stay null.
                resp.IsAttachmentsValid = new int?[req.Attachments.Count];

                for (var z = 0; z < req.Attachments.Count; z++)
                {
                    var el = req.Attachments[z];
                    if (UniCryptWrapper.ValidateSK(el, (bool)req.GetExtenInfo, out valid,
                            ref lstInvalidCertInfo) != 0)
                    {
                        resp.Code = Errors.ECryptCheckSign;
                        resp.Message = string.Format(Msg.ECryptCheckSign, 15);
                        resp.IsAttachmentsValid[z] = valid;
                        
                        return resp;
                    }
                    else
                        resp.IsAttachmentsValid[z] = valid;
                }
            }

            resp.LstInvalidCertInfo = PtnCheckcSkDocResp.UACertInfoToShort(lstInvalidCertInfo);
            resp.Code = Errors.OK;
            // A valid flag of 0 on any item selects the invalid-certificate message, worded in the
            // plural when more than one invalid certificate was collected.
            if (resp.IsBodyValid == 0 || resp.IsImageBodyValid == 0 ||
                resp.IsAttachmentsValid != null && resp.IsAttachmentsValid.Contains(0))
            {
                resp.Message = "Документ був підписаний ";
                if (resp.LstInvalidCertInfo?.Count > 1)
                {
                    resp.Message += "не валідними сертифікатами";
                }
                else
                {
                    resp.Message += "не валідним сертифікатом";
                }
            }
            else
            {
                // The valid message is set only when at least one item was supplied; otherwise
                // Message stays unset while Code is OK.
                if (req.MedocBody?.Length > 0 || req.ImageBody?.Body?.Length > 0 || req.Attachments?.Count > 0)
                {
                    resp.Message = "Документ був підписаний валідним сертифікатом";
                }
            }

            // An empty list is returned as null, so callers see either null or at least one entry.
            if (resp.LstInvalidCertInfo?.Count == 0)
                resp.LstInvalidCertInfo = null;

            return resp;
        }

        private partial class ReceivedSortData
        {
            /// <summary>
            /// Pairs a received message with the number it is sorted by.
            /// </summary>
            public PtnRcvMessage Msg;
            public int SortNum;
        }
    }
}
