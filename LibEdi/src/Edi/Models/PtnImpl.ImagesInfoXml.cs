/*
 * Renders signer images and sends partner-information requests to the exchange service, and
 * converts between document XML, RTF templates and field descriptions. AddDefaultImages matches
 * each signer's certificate with a supplied image, or draws one: a stamp image for stamp
 * signatures, or a text bitmap from GetImg for the others. UpdateInfo and GetInfo share one
 * sequence: check the licence and certificate, write a Windows-1251 XML body, confirm that the key
 * matches the certificate, wrap the body in a transport block with MakeBlock, build a signed id
 * and pass the block to the service. GetInfo also unwraps the response with ParseBlock and reads
 * it through GetPtnInfoFromNode. The XmlDocData loaders fill fields and a tables dictionary, and
 * Table900ToRoute then moves table 9000 into the route list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Edi.Models.Xchg;
using MELVILIA;
using MELVILIA.Document;
using MELVILIA.Document.Data;
using MELVILIA.Document.MetaInfo;
using MELVILIA.Report.Convertor;
using MELVILIA.Tgr;
using LibEdi;
using LibEdi.Service.Models;
using Microsoft.Win32;

namespace Edi.Models
{
    public partial class PtnImpl
    {
        /// <summary>
        /// Encodes each bitmap as a separate PNG byte array and records its width and height at the
        /// same index; null or empty input returns null, not an empty response.
        /// </summary>
        public static PtnDrawResp CombineImages(Bitmap[] images)
        {
            PtnDrawResp ret = new PtnDrawResp();
            if (images == null || images.Length == 0)
                return null;

            ret.Images = new byte[images.Length][];
            ret.Dimensions = new DrawImgSize[images.Length];

            using (MemoryStream ms = new MemoryStream())
            {
                for (int i = 0; i < images.Length; i++)
                {
                    // One MemoryStream serves every image, so it is truncated before each Save;
                    // without this, ToArray would return the earlier images' bytes in front of the
                    // current one.
                    ms.SetLength(0);
                    images[i].Save(ms, ImageFormat.Png);
                    ret.Images[i] = ms.ToArray();
                    // If reading the size throws, that Dimensions slot keeps its default value,
                    // while the PNG bytes stored just above remain in place.
                    try
                    {
                        ret.Dimensions[i] = new DrawImgSize()
                        {
                            Height = images[i].Height,
                            Width = images[i].Width
                        };
                    }
                    catch { }
                }
            }

            return ret;
        }

        /// <summary>
        /// Always asks for duplicate facsimiles to be collapsed.
        /// </summary>
        static List<PtnSignImage> AddDefaultImages(List<SignIfoItem> signers, List<PtnSignImage> signImages)
        {
            return PtnImpl.AddDefaultImages(signers, signImages, true);
        }

        /// <summary>
        /// Формирование списка аторов документа с заполнением их изображений
        /// Если в списке укаставых подписантов содержется данные о подписанте имеющем человекочитаемое изображение печати/подписи
        /// и это изображение не укзаназо в списке подписантов, оно добавляется из списка
        /// Если указаны подписанты без данных об изображении ипечати/подписи, то будут созданы человекочитаемые изображения
        /// </summary>
        public static List<PtnSignImage> AddDefaultImages(List<SignIfoItem> signers, List<PtnSignImage> signImages, bool? printOnlyUniqueFacsimile)
        {
            // A null signers or signImages list gives an empty result, not null.
            List<PtnSignImage> ret = new List<PtnSignImage>();
            if (signImages == null || signers == null)
                return ret;

            // This is the same list object as signImages, not a copy, so each matched image is
            // removed from the caller's list and can serve only one signer.
            var tmpSignImages = signImages;
            foreach (var sgn in signers)
            {
                // CertInfo is a nullable struct; a signer without it produces no entry at all.
                if (sgn.CertInfo == null)
                    continue;

                // The key used for matching and grouping is the DRFO code, or the EDRPOU code when
                // DRFO is empty.
                var img = new PtnSignImage()
                {
                    SignState = sgn.CertInfo.Value.Type,
                    Drfo = (!string.IsNullOrEmpty(sgn.CertInfo.Value.DRFO)) ? sgn.CertInfo.Value.DRFO : sgn.CertInfo.Value.EDRPOU,
                    SignerName = sgn.CertInfo.Value.Surname + " " + sgn.CertInfo.Value.GivenName,
                    SignerPosName = sgn.CertInfo.Value.Title,
                };
                // Whether a supplied image matches is decided by PtnSignImage's equality, so the
                // fields compared are those that type chooses.
                var i = tmpSignImages.IndexOf(img);
                if (i > -1)
                {
                    img.Body = tmpSignImages[i].Body;
                    img.Side = tmpSignImages[i].Side;
                    tmpSignImages.RemoveAt(i);
                }
                ret.Add(img);

                // With no supplied body, an image is generated. Stamp signatures get a stamp built
                // from the certificate name and EDRPOU, falling back to DRFO here, the reverse of
                // the Drfo order above. Other signatures get a text bitmap of "ЕП " and the
                // signer's name.
                if (img.Body == null || img.Body.Length == 0)
                {
                    if (img.SignState == (int)DocSignState.SignStamp)
                    {
                        var edrpou = string.IsNullOrEmpty(sgn.CertInfo.Value.EDRPOU) ? sgn.CertInfo.Value.DRFO : sgn.CertInfo.Value.EDRPOU;
                        img.Body = PtnStamp.GetStampImageData(sgn.CertInfo.Value.Name, edrpou);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(img.SignerName))
                            img.SignerName = sgn.CertInfo.Value.Surname + " " + sgn.CertInfo.Value.GivenName;

                        img.Body = PtnImpl.GetImgFileBuffer("ЕП " + img.SignerName, 96);
                    }
                }
            }

            // A null flag counts as true. Entries are grouped by Drfo, SignState and Side, and the
            // first in signer order is kept; for example, two stamp signatures with the same code
            // and side produce one image.
            if (printOnlyUniqueFacsimile.GetValueOrDefault(true))
            {
                ret = (from x in ret
                       group x by new
                       {
                           Drfo = x.Drfo,
                           SignState = x.SignState,
                           Side = x.Side
                       } into сс
                       select сс.First()).ToList();
            }

            return ret;
        }

        /// <summary>
        /// Returns the text image as BMP file bytes, or null when GetImg draws nothing (empty
        /// text); the bitmap is disposed after encoding.
        /// </summary>
        public static byte[] GetImgFileBuffer(string textToDraw, int reportDPI)
        {
            using (var bitmapSource = GetImg(textToDraw, reportDPI))
            {
                if (bitmapSource == null)
                {
                    return null;
                }
                using (var stream = new MemoryStream())
                {
                    bitmapSource.Save(stream, ImageFormat.Bmp);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Two passes: a throwaway 1×1 bitmap provides a Graphics object to measure the wrapped
        /// text, then the real bitmap is created at the fixed width and the measured height.
        /// </summary>
        static Bitmap GetImg(string textToDraw, int reportDPI)
        {
            if (string.IsNullOrEmpty(textToDraw))
                return null;

            var foo = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            Bitmap bitmap;

            //create an object of Font
            Font objfont = new Font("Arial", 8, FontStyle.Italic);
            using (Graphics objgraphics = Graphics.FromImage(foo))
            {
                objgraphics.TextRenderingHint = TextRenderingHint.SystemDefault;
                objgraphics.PageUnit = GraphicsUnit.Pixel;


                // Passing the width makes MeasureString wrap, so the height grows with the number
                // of lines; a measured height of 27.3 gives a 28-pixel bitmap through
                // Math.Ceiling.
                SizeF objSize = objgraphics.MeasureString(textToDraw, objfont, DEF_SIGNIMG_WIDTH);
                bitmap = new Bitmap(DEF_SIGNIMG_WIDTH, (int)Math.Ceiling(objSize.Height), PixelFormat.Format32bppArgb);
            }


            using (Graphics objgraphics = Graphics.FromImage(bitmap))
            {
                objgraphics.TextRenderingHint = TextRenderingHint.SystemDefault;
                objgraphics.PageUnit = GraphicsUnit.Pixel;

                // The background is filled first because a new ARGB bitmap starts transparent; the
                // text is then drawn into a rectangle exactly the size of the bitmap.
                objgraphics.Clear(Color.FromArgb(240, 245, 245));
                objgraphics.DrawString(textToDraw, objfont, Brushes.DarkBlue, new RectangleF(0, 0, DEF_SIGNIMG_WIDTH, bitmap.Height));
            }
            return bitmap;
        }

        #region UpdateInfo

        /// <summary>
        /// Sends a signed update of the caller's own partner record. Certificate, key and packaging
        /// failures come back as codes in the response, a licence failure throws
        /// UnauthorizedAccessException, and a rejection by the service throws an Exception.
        /// </summary>
        public static PtnUpdateInfoResp UpdateInfo(MeCallCtx mc, PtnUpdateInfoReq req, IMeLic meLic, ISdoSvc sdoSvc)
        {
            var ret = new PtnUpdateInfoResp();

            // The licence must cover the requested EDRPOU and department before any cryptographic
            // work is done.
            if (meLic == null || !meLic.CanProc(req.Edrpou, req.Dept))
                ModelBase.ThrowInvalidLic();

            // check cert
            var UACertInfo = new UACertInfo();
            // The certificate is parsed only to compare its EDRPOU; the request is refused when
            // the certificate belongs to a different code.
            var err = UniCryptWrapper.UCL_Cert_GetStructB(req.Cert, out UACertInfo);
            if (err != (int)CryptErrors.UCL_OK)
            {
                ret.Code = Errors.EGetCertInfo;
                ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(err));
                return ret;
            }
            if (UACertInfo.EDRPOU != req.Edrpou)
            {
                ret.Code = Errors.ECertEdrpouNEQ;
                ret.Message = Msg.ECertEdrpouNEQ;
                return ret;
            }

            byte[] doc;
            using (MemoryStream ms = new MemoryStream())
            {
                // The body is encoded in Windows-1251, and WriteStartDocument declares that
                // encoding in the XML header.
                using (XmlWriter xw = new XmlTextWriter(ms, Encoding.GetEncoding(1251)))
                {
                    xw.WriteStartDocument();

                    xw.WriteStartElement("CONTRINFO");

                    xw.WriteElementString("EDRPOU", req.Edrpou);

                    if (!string.IsNullOrEmpty(req.Dept))
                    {
                        xw.WriteElementString("DEPT", req.Dept);
                    }

                    if (!string.IsNullOrEmpty(req.UpdateDate))
                    {
                        // UpdateDate is optional but, when present, must match the two-digit
                        // pattern exactly; a day written with one digit throws FormatException
                        // instead of returning an error code. The value is re-formatted with the
                        // same pattern.
                        var date = DateTime.ParseExact(req.UpdateDate, "dd\\.MM\\.yyyy HH\\:mm\\:ss", CultureInfo.InvariantCulture);

                        xw.WriteElementString("UPDATEDATE", date.ToString("dd\\.MM\\.yyyy HH\\:mm\\:ss"));
                    }

                    // DateFrom is required: a null value throws ArgumentNullException and a wrong
                    // format throws FormatException.
                    var date2 = DateTime.ParseExact(req.DateFrom, "dd\\.MM\\.yyyy", CultureInfo.InvariantCulture);
                    xw.WriteElementString("DATEFROM", date2.ToString("dd\\.MM\\.yyyy"));

                    xw.WriteElementString("LONGNAME", req.LongName);
                    xw.WriteElementString("SHORTNAME", req.ShortName);
                    xw.WriteElementString("INDTAXNUM", req.Indtaxnum);

                    xw.WriteStartElement("ADR");
                    xw.WriteElementString("FULLADDR", req.FullAddr);
                    xw.WriteElementString("TEL", req.Tel);
                    xw.WriteEndElement();

                    // The status is always written as "0".
                    xw.WriteElementString("STATUS", "0");

                    xw.WriteEndElement();

                    xw.WriteEndDocument();
                }

                doc = ms.ToArray();
            }

            // Confirms that the private key (file or token, with its password) belongs to the
            // certificate before the block is built and signed.
            err = UniCryptWrapper.CheckSKMatchCert(req.Key, ((req.Token == null) ? null : req.Token.ToUADongleId()), req.Cert, CryptoTokenId.MakePass(req.Token, req.Password));
            if (err != (int)CryptErrors.UCL_OK)
            {
                ret.Code = Errors.ECryptSkNotMatch;
                ret.Message = Msg.ECryptSkNotMatch;
                return ret;
            }

            // The header carries the caller's program type and version and the API's type and
            // version from MeCallCtx. The file name is a new GUID as 32 uppercase hex digits plus
            // ".XML".
            var header = TTransHd.GetDefault(mc.TransHdPrgType, mc.TransHdPrgVer, mc.TransHdApiPrgType, mc.TransHdApiPrgVer, TZPMsgType.enZPOrgPrt);
            header.FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
            header.EDRPOU = req.Edrpou;
            header.DOC_TYPE = TZPMsgType.enZPOrgPrt;

            // MakeBlock replaces doc with the wrapped block; ret.Code is checked afterwards
            // because failures are reported through ret.
            MakeBlock(header, doc, out doc, ret);
            if (ret.Code != 0)
                return ret;


            // The signed output replaces doc, so the service receives the wrapped and signed
            // block.
            err = UniCryptWrapper.MakeSign(doc, out doc, req.Key, (req.Token == null) ? null : req.Token.ToUADongleId(), req.Cert, CryptoTokenId.MakePass(req.Token, req.Password), PrgInteropMode.PrgNone);
            if (err != (int)CryptErrors.UCL_OK)
            {
                ret.Code = Errors.ECryptSignErr;
                ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(err));
                return ret;
            }

            // The identification for the service call is built from the same key material, with
            // the request's department.
            var id = MakeSignedId(req.Edrpou, req.Dept, req.Cert, req.Key, req.Token, req.Password, ret);
            if (ret.Code != 0)
                return ret;

            // This step throws instead of setting ret.Code, so callers must handle an exception
            // for a rejection at this stage.
            var resp = sdoSvc.SendBlock(id, doc);
            if (resp.Code != 0)
            {
                throw new Exception(resp.Message);
            }


            return ret;
        }

        #endregion

        #region GetInfo

        /// <summary>
        /// Looks up partner records for a list of codes. The licence is checked against the
        /// certificate's EDRPOU with no department, since the request carries no code of its own,
        /// and this request block is not signed before sending.
        /// </summary>
        public static PtnGetInfoResp GetInfo(MeCallCtx mc, PtnGetInfoReq req, IMeLic meLic, ISdoSvc sdoSvc)
        {
            var ret = new PtnGetInfoResp();

            // check cert
            var UACertInfo = new UACertInfo();
            var err = UniCryptWrapper.UCL_Cert_GetStructB(req.Cert, out UACertInfo);
            if (err != (int)CryptErrors.UCL_OK)
            {
                ret.Code = Errors.EGetCertInfo;
                ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(err));
                return ret;
            }

            if (meLic == null || !meLic.CanProc(UACertInfo.EDRPOU, null))
                ModelBase.ThrowInvalidLic();

            byte[] doc;
            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter xw = new XmlTextWriter(ms, Encoding.GetEncoding(1251)))
                {
                    xw.WriteStartDocument();

                    xw.WriteStartElement("CONTRINFOREQUEST");

                    // For each item, EDRPOU (with DEPT when given) is written when present,
                    // otherwise the individual tax number. HISTORY=1 asks for the record's earlier
                    // versions as well.
                    foreach (var item in req.Items)
                    {
                        xw.WriteStartElement("CONTR");
                        if (!string.IsNullOrEmpty(item.Edrpou))
                        {
                            xw.WriteElementString("EDRPOU", item.Edrpou);
                            if (!string.IsNullOrEmpty(item.Dept))
                            {
                                xw.WriteElementString("DEPT", item.Dept);
                            }
                        }
                        else
                        {
                            xw.WriteElementString("INDTAXNUM", item.Indtaxnum);
                        }

                        if(item.History) {
                            xw.WriteElementString("HISTORY", "1");
                        }

                        xw.WriteEndElement();
                    }

                    xw.WriteEndElement();

                    xw.WriteEndDocument();
                }

                doc = ms.ToArray();
            }

            err = UniCryptWrapper.CheckSKMatchCert(req.Key, ((req.Token == null) ? null : req.Token.ToUADongleId()), req.Cert, CryptoTokenId.MakePass(req.Token, req.Password));
            if (err != (int)CryptErrors.UCL_OK)
            {
                ret.Code = Errors.ECryptSkNotMatch;
                ret.Message = Msg.ECryptSkNotMatch;
                return ret;
            }

            // Keeps the plain request XML, because MakeBlock writes the wrapped block into doc.
            var soapReqDoc = doc;

            var header = TTransHd.GetDefault(mc.TransHdPrgType, mc.TransHdPrgVer, mc.TransHdApiPrgType, mc.TransHdApiPrgVer, TZPMsgType.enZPUniPtnRefBook);
            header.FILENAME = Guid.NewGuid().ToString("N").ToUpper() + ".XML";
            header.EDRPOU = UACertInfo.EDRPOU;
            MakeBlock(header, soapReqDoc, out doc, ret);
            if (ret.Code != 0)
                return ret;

            // The id is made for the certificate's EDRPOU with an empty department.
            var id = MakeSignedId(UACertInfo.EDRPOU, string.Empty, req.Cert, req.Key, req.Token, req.Password, ret);
            if (ret.Code != 0)
                return ret;

            // A null response skips parsing, so the call returns code 0 with no Items.
            var respDoc = sdoSvc.TransBlock(id, doc);
            if (respDoc != null)
            {
                var message = new PtnMessage();
                // When no key group is given, a one-entry group built from the request's own
                // certificate and key is stored back into req and used to decode the response.
                if (req.CertKeyGroup == null || req.CertKeyGroup.Count == 0)
                {
                    req.CertKeyGroup = new CertKeyList() { 
                            new CertKeyListItem() 
                            { 
                                Cert = req.Cert,
                                Key = req.Key,
                                Token = req.Token,
                                Password = req.Password
                            } 
                        };
                }

                // ParseBlock unwraps the response with the key group; on failure it sets ret.Code
                // and the method returns early.
                respDoc = ParseBlock(respDoc, req.CertKeyGroup, message, ret);
                if (ret.Code != 0)
                    return ret;

                System.Xml.XmlDocument xmlDoc;
                using (MemoryStream ms = new MemoryStream(respDoc))
                {
                    xmlDoc = new System.Xml.XmlDocument();
                    // With no resolver, loading the response does not fetch external DTDs or
                    // entities that the XML names.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(ms);
                }

                // Builds one flat list: each CONTRINFO is followed directly by its history
                // entries. For example, partner A with two history records and partner B give A,
                // A-h1, A-h2, B.
                var nodes = xmlDoc.SelectNodes("//CONTRINFORESPONSE/CONTRINFO");
                if (nodes != null && nodes.Count > 0)
                {
                    ret.Items = new List<PtnGetInfoRespItem>();

                    foreach (System.Xml.XmlNode node in nodes)
                    {
                        ret.Items.Add(GetPtnInfoFromNode(node));

                        var hist_nodes = node.SelectNodes("HISTORY/CONTRINFOHST");
                        if (hist_nodes != null && hist_nodes.Count > 0)
	                    {
		                     foreach (System.Xml.XmlNode node2 in hist_nodes)
                    		{
                        		ret.Items.Add(GetPtnInfoFromNode(node2));
                    		}
	                    }
                    }
                }
            }

            // A successful result carries no message.
            if (ret.Code == 0)
                ret.Message = null;

            return ret;
        }

        /// <summary>
        /// Elements that are missing leave their fields null. Values come from GetXmlDocVal, so
        /// only the first child node's text is read.
        /// </summary>
        static PtnGetInfoRespItem GetPtnInfoFromNode(System.Xml.XmlNode node)
        {
            PtnGetInfoRespItem ret = new PtnGetInfoRespItem();

            var node2 = node.SelectSingleNode("DATEFROM");
            if (node2 != null)
                ret.DateFrom = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("UPDATEDATE");
            if (node2 != null)
                ret.UpdateDate = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("EDRPOU");
            if (node2 != null)
                ret.Edrpou = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("DEPT");
            if (node2 != null)
                ret.Dept = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("LONGNAME");
            if (node2 != null)
                ret.LongName = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("SHORTNAME");
            if (node2 != null)
                ret.ShortName = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("INDTAXNUM");
            if (node2 != null)
                ret.Indtaxnum = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("ADR/FULLADDR");
            if (node2 != null)
                ret.FullAddr = GetXmlDocVal(node2);

            node2 = node.SelectSingleNode("ADR/TEL");
            if (node2 != null)
                ret.Tel = GetXmlDocVal(node2);

            return ret;
        }

        #endregion

        /// <summary>
        /// Adds a field description for each non-table property. A null rtfFields list admits every
        /// property. Otherwise BinarySearch needs the sorted, upper-case list from
        /// GetFieldsFromRtf, so property names must be upper case to match. Each element is cast to
        /// PropertyXInfo, and types not listed in the switch keep the default DataType.
        /// </summary>
        static void LoadTabProperties(PropertyInfo[] properties, RtfDocTableDesc tabDesc, List<string> rtfFields)
        {
            foreach (PropertyXInfo prop in properties)
            {
                if (prop.Type != MELVILIA.Document.MetaInfo.TypeProperty.TABLE)
                {
                    if (rtfFields == null || rtfFields.BinarySearch(prop.Name) >= 0)
                    {
                        var descFld = new RtfDocFieldDesc();
                        descFld.Name = prop.Name;
                        descFld.Description = prop.Description;

                        switch (prop.Type)
                        {
                            case MELVILIA.Document.MetaInfo.TypeProperty.LONG:
                                descFld.DataType = RtfDocFieldType.Long;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.FLOAT:
                                descFld.DataType = RtfDocFieldType.Float;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.STRING:
                                descFld.DataType = RtfDocFieldType.Text;
                                // A length limit is set only when the metadata gives a positive
                                // maximum; zero means no limit.
                                if (prop.MaxLength > 0)
                                    descFld.MaxLength = (int)prop.MaxLength;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.BOOL:
                                descFld.DataType = RtfDocFieldType.Bool;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.DATE:
                                descFld.DataType = RtfDocFieldType.Date;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.TIME:
                                descFld.DataType = RtfDocFieldType.Time;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.DATETIME:
                                descFld.DataType = RtfDocFieldType.DateTime;
                                break;
                            case MELVILIA.Document.MetaInfo.TypeProperty.SPRAV:
                            case MELVILIA.Document.MetaInfo.TypeProperty.SPRAV_GRP:
                                descFld.DataType = RtfDocFieldType.Dictionary;
                                break;
                        }

                        tabDesc.Fields.Add(descFld);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the names written in square brackets in the template, upper-cased and sorted
        /// for BinarySearch. For "a [f1] b [] [x2]" the result is "F1", "X2": empty brackets are
        /// skipped and duplicates are kept. An unclosed '[' ends the scan, and "[a[b]" gives "A[B".
        /// </summary>
        static List<string> GetFieldsFromRtf(string rtf)
        {
            var ret = new List<string>();
            if (string.IsNullOrEmpty(rtf))
                return ret;

            int pos = rtf.IndexOf('[');
            while (pos >= 0)
            {
                var end = rtf.IndexOf(']', pos);
                if (end < 0)
                    break;

                if ((end - pos) > 1)
                {
                    ret.Add(rtf.Substring(pos + 1, end - pos - 1).ToUpper());
                }
                pos = rtf.IndexOf('[', end);
            }
            ret.Sort();
            return ret;
        }

        /// <summary>
        /// A multi-sided document either has doc_Multisided parsed as true (text that does not
        /// parse counts as false) or declares more than two TTN sides.
        /// </summary>
        static bool IsMultisided(RTFDocument doc)
        {
            bool ret = false;
            if (doc.Attributes.ContainsKey("doc_Multisided"))
                bool.TryParse(doc.Attributes["doc_Multisided"], out ret);
            if (!ret)
                ret = doc.Attributes.ContainsKey("doc_TTNsides") && int.Parse(doc.Attributes["doc_TTNsides"]) > 2;
            return ret;
        }

        /// <summary>
        /// Only the exact value "1" enables automatic editing.
        /// </summary>
        static bool IsAutoEdittion(RTFDocument doc)
        {
            if (doc.Attributes.ContainsKey("doc_autoedition") && doc.Attributes["doc_autoedition"] == "1")
                return true;
            return false;
        }

        /// <summary>
        /// Only the exact value "1" forbids editing.
        /// </summary>
        static bool IsForbidEdittion(RTFDocument doc)
        {
            if (doc.Attributes.ContainsKey("doc_forbidedition") && doc.Attributes["doc_forbidedition"] == "1")
                return true;
            return false;
        }

        /// <summary>
        /// A side count that does not parse gives 0.
        /// </summary>
        static int GetSidesCount(RTFDocument doc)
        {
            int ret;
            if (int.TryParse(doc.Attributes["doc_TTNsides"], out ret))
                return ret;
            return 0;
        }

        /// <summary>
        /// Builds one route record per declared side and fills EDRPOU and DEPT from the parallel
        /// lists where they reach. With 3 sides and 2 EDRPOU entries, the third record has no
        /// EDRPOU. Returns null for a null document, a count that does not parse, or a count of
        /// zero or less.
        /// </summary>
        static List<RtfDocRouteDesc> GetRouteSides(RTFDocument doc)
        {
            int i, n;
            if (doc == null || !int.TryParse(doc.GetAttribute("doc_TTNsides"), out n))
                return null;

            if (n <= 0)
                return null;

            var ret = new List<RtfDocRouteDesc>();

            for (i = 0; i < n; i++)
            {
                var rec = new RtfDocRouteDesc();
                if (i < doc.ExchangeSidesEDRPOU.Count)
                    rec.Edrpou = doc.ExchangeSidesEDRPOU[i];
                if (i < doc.ExchangeSidesDEPT.Count)
                    rec.Dept = doc.ExchangeSidesDEPT[i];

                ret.Add(rec);
            }

            return ret;
        }

        /// <summary>
        /// Matches element names without regard to case through ToUpper; unknown elements are
        /// ignored and a repeated element overwrites the earlier value. GLOBALTMPLID fills
        /// TmplVersion and TMPLEDRPOUOWNER fills TmplOwnerCode.
        /// </summary>
        static void LoadXmlDocFields(XmlDocData doc, System.Xml.XmlNodeList nodes)
        {
            if (nodes == null)
                return;

            foreach (XmlNode node in nodes)
            {
                if (node.NodeType != XmlNodeType.Element)
                    continue;

                switch (node.Name.ToUpper())
                {
                    case "EDRPOU":
                        doc.Edrpou = GetXmlDocVal(node);
                        break;
                    case "DEPT":
                        doc.Dept = GetXmlDocVal(node);
                        break;
                    case "NAME":
                        doc.Name = GetXmlDocVal(node);
                        break;
                    case "DOCNAME":
                        doc.DocName = GetXmlDocVal(node);
                        break;
                    case "CHARCODE":
                        doc.CharCode = GetXmlDocVal(node);
                        break;
                    case "GLOBALTMPLID":
                        doc.TmplVersion = GetXmlDocVal(node);
                        break;
                    case "TMPLEDRPOUOWNER":
                        doc.TmplOwnerCode = GetXmlDocVal(node);
                        break;
                    case "SDOCTYPE":
                        // A missing or non-numeric SDOCTYPE leaves SDocType null instead of
                        // failing the load.
                        try
                        {
                            doc.SDocType = int.Parse(GetXmlDocVal(node));
                        }
                        catch
                        {
                            doc.SDocType = null;
                        }
                        break;
                    case "GRPID":
                        doc.GrpId = GetXmlDocVal(node);
                        break;
                    case "DOCID":
                        doc.DocId = GetXmlDocVal(node);
                        break;
                    case "OUTID":
                        doc.OutId = GetXmlDocVal(node);
                        break;
                    case "NOTATION":
                        doc.Notation = GetXmlDocVal(node);
                        break;
                }
            }
        }

        static void LoadXmlDocDocument(XmlDocData doc, System.Xml.XmlNodeList nodes)
        {
            if (nodes == null)
                return;

            foreach (XmlNode node in nodes)
            {
                if (node.NodeType != XmlNodeType.Element || node.Name != "ROW")
                    continue;

                int line, tab;
                if (node.Attributes == null)
                    continue;

                // get row sequence
                var attr = node.Attributes.GetNamedItem("LINE") as XmlAttribute;
                // int.MaxValue is excluded because the array length line + 1 would overflow;
                // negative lines have no index.
                if (attr == null || !int.TryParse(attr.Value, out line) || line < 0 || line == int.MaxValue)
                    continue;

                // get table sequence
                attr = node.Attributes.GetNamedItem("TAB") as XmlAttribute;
                if (attr == null || !int.TryParse(attr.Value, out tab))
                    continue;

                // get field name
                attr = node.Attributes.GetNamedItem("NAME") as XmlAttribute;
                if (attr == null || string.IsNullOrEmpty(attr.Value))
                    continue;


                var fldName = attr.Value;
                string fldVal = null;

                // get field value
                if (node.ChildNodes != null)
                {
                    foreach (XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.NodeType != XmlNodeType.Element || childNode.Name != "VALUE")
                            continue;

                        fldVal = GetXmlDocVal(childNode);
                        break;
                    }
                }

                if (doc.Tables == null)
                    doc.Tables = new Dictionary<int, Dictionary<string, string>[]>();

                // A table seen for the first time gets an array just long enough for this row.
                if (!doc.Tables.ContainsKey(tab))
                    doc.Tables.Add(tab, new Dictionary<string, string>[line + 1]);

                var rows = doc.Tables[tab];
                if (rows == null)
                {
                    rows = new Dictionary<string, string>[line + 1];
                    doc.Tables[tab] = rows;
                }

                // A later row with a higher LINE enlarges the array, and the resized array is
                // stored back because Array.Resize replaces it.
                if (rows.Length < line + 1)
                {
                    Array.Resize(ref rows, line + 1);
                    doc.Tables[tab] = rows;
                }

                if (rows[line] == null)
                    rows[line] = new Dictionary<string, string>();

                // A repeated field name in the same row and table keeps the last value.
                rows[line][fldName] = fldVal;
            }
        }

        /// <summary>
        /// Returns the Value of the first child node, which is the text for a text child and null
        /// for an element child or an empty element.
        /// </summary>
        static string GetXmlDocVal(XmlNode node)
        {
            if (node == null || node.FirstChild == null)
                return null;

            return node.FirstChild.Value;
        }

        /// <summary>
        /// Turns table 9000 into route records with EDRPOU, department, tax number and name. Null
        /// row slots left by gaps in LINE are skipped. The table is then removed from Tables, even
        /// when it held no rows, so later table processing does not see it.
        /// </summary>
        static void Table900ToRoute(XmlDocData doc)
        {
            if (doc.Tables == null)
                return;

            Dictionary<string, string>[] rows;
            if (!doc.Tables.TryGetValue(9000, out rows))
                return;
            if (rows != null && rows.Any())
            {
                doc.Route = new List<RtfDocRouteRecord>(rows.Length);
                foreach (var row in rows)
                {
                    if (row == null)
                        continue;
                    var rect = new RtfDocRouteRecord();
                    string val;
                    if (row.TryGetValue("DOCROUTE_EDRPOU", out val))
                        rect.Edrpou = val;
                    if (row.TryGetValue("DOCROUTE_DEPT", out val))
                        rect.Dept = val;
                    if (row.TryGetValue("DOCROUTE_INN", out val))
                        rect.Inn = val;
                    if (row.TryGetValue("DOCROUTE_NAME", out val))
                        rect.Name = val;

                    doc.Route.Add(rect);
                }
            }

            doc.Tables.Remove(9000);
        }

        /// <summary>
        /// Writes a DOCUMENT element. The first pass writes every class property through
        /// WriteNativeValue; the second pass writes the values of each table row and column, with
        /// tables in the order of the class properties. The accepted date-time formats are passed
        /// to WriteNativeValue.
        /// </summary>
        static void DocToNativeXml(RTFDocument vDocument, XmlWriter writer)
        {
            List<string> availableDateTimeFormats = new List<string>(new[] { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "dd.MM.yyyy H:mm:ss" });
            writer.WriteStartElement("DOCUMENT");
            for (int inProp = 0; inProp < vDocument.Class.Properties.Length; inProp++)
            {
                PropertyInfo property = vDocument.Class.Properties[inProp];
                WriteNativeValue(vDocument, property, writer, availableDateTimeFormats);
            }
            for (int inProp = 0; inProp < vDocument.Class.Properties.Length; inProp++)
            {
                PropertyInfo property = vDocument.Class.Properties[inProp];
                if (property.Type != TypeProperty.TABLE)
                    continue;

                IDocumentTable docTable = vDocument.GetTable(property.Name);

                int tableindex = (property.Name != "MAIN")
                    ? Convert.ToInt32(property.Name.Remove(0, 3))
                    : 0;

                for(int inRow = 0; inRow < docTable.GetRowCount(); inRow++)
                {
                    for (int inTabProp = 0; inTabProp < docTable.Properties.Length; inTabProp++)
                    {
                        PropertyInfo tabProperty = docTable.Properties[inTabProp];
                        var row = docTable.GetRow(inRow);
                        WriteNativeValue(row, tabProperty, writer, availableDateTimeFormats);
                    }
                }
                
            }
            writer.WriteEndElement();

        }

    }
}
