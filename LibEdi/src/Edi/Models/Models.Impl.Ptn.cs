/*
 * Fetches signed message lists or single documents from an SDO service and turns each raw message
 * into a PtnRcvMessage entry. Outgoing service messages (list requests, delete receipts,
 * rejections) are also built and sent here. Every outgoing command first serializes a TTransHd
 * header with MakeBlock and then sends it with SendBlock or ReceiveList, together with a
 * timestamped signed id from MakeSignedId. ParseMessageList walks the received messages and may
 * call Delete or RejectToMiveNo on the way; SortReceivedDocs and ApplyFilterByCharcode then
 * reorder or filter its result. Errors travel through the ResponseBase passed into each method, so
 * callers must check its Code after every call instead of relying on exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Edi.Models.Xchg;
using ICSharpCode.SharpZipLib.Zip;
using LibEdi;
namespace Edi.Models
{
    /// <summary>
    /// Методы библиотеки
    /// </summary>
    public partial class PtnImpl
    {
        /// <summary>
        /// Builds one PtnRcvResp from the raw messages. Each message ends in one of these outcomes.
        /// It is deleted and dropped (bad header). It is returned with a parse error. It is
        /// returned as a third-party body. It is rejected and dropped (receipt conversion failed).
        /// It is returned fully processed. It is returned with EException if anything throws.
        /// resp.Code and resp.Message are reset per message, so after the loop they reflect only
        /// the last message, except on the early return after a failed reject.
        /// </summary>
        private static PtnRcvResp ParseMessageList(
            IEnumerable<SdoMessage> messages,
            byte[] signedId, /* підпис, отриманий при відправленні запиту на авторизацію */            
            MeCallCtx mc,
            PtnRcvReq req,
            ISdoSvc sdoSvc)
        {
            PtnRcvResp resp = new PtnRcvResp();

            // Declared outside the loop, but set back to null at the start of every iteration, so
            // no conversion result carries over to the next message.
            ResponseBase innerResp = null;
            foreach (SdoMessage item in messages)
            {
                byte[] body;
                PtnRcvMessage parsedMsg = new PtnRcvMessage();
                innerResp = null;
                resp.Code = Errors.OK;
                resp.Message = string.Empty;

                try
                {
                    // ParseBlock fills the header fields of parsedMsg (Edrpou, Dept, FileName,
                    // AnsFileName, DocType) and reports problems through resp.Code. The body it
                    // returns is only used when that code is OK.
                    body = ParseBlock(item.Body, 
                        req.CertKeyGroup,
                        parsedMsg, resp);
                    // An unreadable transport header gets no entry in the result at all. It is
                    // deleted from the server only during a general listing (no FileName
                    // requested), so a targeted request never removes anything.
                    if (resp.Code == Errors.ETransHdrParse)
                    {
                        // у этом случае удаляем сообщение как будто ничего и не было в этом случае
                        if (string.IsNullOrEmpty(req.FileName))
                        {// удаляем в том случае если не запрашивали конкретное сообщение
                            // The delete receipt is signed with the first certificate/key group,
                            // so CertKeyGroup must hold at least one element here. Delete's own
                            // result is not checked, and a failed delete still drops the message.
                            PtnDelReq delReq = new PtnDelReq();
                            delReq.Edrpou = parsedMsg.Edrpou;
                            delReq.Dept = parsedMsg.Dept;
                            delReq.PrgId = req.PrgId;
                            delReq.FileName = parsedMsg.FileName;
                            delReq.AnsFileName = parsedMsg.AnsFileName;
                            delReq.Cert = req.CertKeyGroup[0].Cert;
                            delReq.Key = req.CertKeyGroup[0].Key;
                            delReq.Token = req.CertKeyGroup[0].Token;
                            delReq.Password = req.CertKeyGroup[0].Password;
                            Delete(mc, delReq, sdoSvc);
                        }
                        // Also skips the common add at the end of the loop, which is what keeps
                        // this message out of resp.Docs.
                        continue;// можем не отсылать ничего не понятное в ответном пакете
                    }
                    // Any other ParseBlock error returns the message with its
                    // ParseCode/ParseMessage set and stops further processing. It is not removed
                    // from the server.
                    if (resp.Code != Errors.OK)
                    {// проблемы при разборе хоть какого-то документа
                        // выше именно такой случай уже не оставляем неразобранное сообщение
                        // на сервере - всплыть наверх
                        if (resp.Docs == null)
                            resp.Docs = new List<PtnRcvMessage>();
                        parsedMsg.ParseCode = resp.Code;
                        parsedMsg.ParseMessage = resp.Message;
                        resp.Docs.Add(parsedMsg);
                        EdiLogger.Write(EdiLogLevel.WARNING, resp.Message);
                        continue;
                    }
                    else parsedMsg.FromBlock(body);

                    // When none of the expected tags were found, the raw body is returned
                    // untouched: into OtherDocBody for documents, into OtherKvtBody otherwise. No
                    // conversion, signature check or XML parsing is done for it.
                    if (parsedMsg.IsEmptyMsg())
                    {// не распарсили основные теги - считаем что это сторонний документ
                        if (resp.Docs == null)
                            resp.Docs = new List<PtnRcvMessage>();
                        if (parsedMsg.DocType == PtnDocType.Doc)
                            parsedMsg.OtherDocBody = body;
                        else
                            parsedMsg.OtherKvtBody = body;
                        if (resp.Docs == null)
                            resp.Docs = new List<PtnRcvMessage>();
                        resp.Docs.Add(parsedMsg);
                        continue;
                    }

                    // конвертация и подпись
                    if (innerResp == null || innerResp.Code == Errors.OK)
                    {
                        // Receipt conversion is tested first, so a message carrying both a receipt
                        // and a document body, with both conversion flags set, only gets its
                        // receipt converted.
                        if (parsedMsg.MedocKvt != null && req.ConvertKvtToECOM)
                        {// конвертация квитанции
                            // On success the ECOM Status XML replaces OtherKvtBody. On failure
                            // innerResp carries the error into the reject branch below.
                            ResponseBase tmpResp = new ResponseBase();
                            tmpResp = ConvertKvtToECOM(parsedMsg, out byte[] ecom);
                            if (innerResp == null)
                                innerResp = tmpResp;
                            else
                            {
                                innerResp.Code = tmpResp.Code;
                                innerResp.Message = tmpResp.Message;
                            }
                            if (innerResp.Code == Errors.OK)
                                parsedMsg.OtherKvtBody = ecom;
                        }
                        else if (parsedMsg.MedocBody != null && req.ConvertDocToECOM)
                        {// конвертация документа
                            // A failed document conversion is not treated as an error. innerResp
                            // is replaced by a fresh response whatever convResp holds, and
                            // OtherDocBody simply stays unset.
                            PtnConvertXmlToECOMReq convReq = new PtnConvertXmlToECOMReq();
                            convReq.Body = parsedMsg.MedocBody;
                            PtnConvertXmlToECOMResp convResp = ConvertXmlToECOM(mc, convReq);
                            innerResp = new ResponseBase();
                            if (convResp != null && convResp.Code == Errors.OK)
                                parsedMsg.OtherDocBody = convResp.Body;
                        }
                    }
                    if (innerResp == null) innerResp = new ResponseBase();
                    // Only a failed receipt conversion reaches this branch. The message is logged,
                    // rejected back to the server and skipped. Because of the continue, it never
                    // appears in resp.Docs.
                    if (innerResp.Code != Errors.OK)
                    {// большая ошибка, дальше не идём, парсим только квитанции - всё что есть

                        EdiLogger.Write(EdiLogLevel.ERROR, innerResp.Message);

                        // Вывод содержимого сообщения в лог при уровне все 
                        if (EdiLogger.LogLevel >= EdiLogLevel.TRACE)
                            if (body == null)
                                EdiLogger.Write(EdiLogger.LogLevel, "Message body empty!");
                            else
                                EdiLogger.Write(EdiLogger.LogLevel, "Message body: " + Convert.ToBase64String(body));


                        // As with the delete above, the reject is only sent during a general
                        // listing. A send failure inside RejectToMiveNo throws, which lands in the
                        // catch below and returns the message with EException.
                        if (string.IsNullOrEmpty(req.FileName))
                        {// удаляем в том случае если не запрашивали конкретное сообщение
                            RejectToMiveNo(mc, req.Edrpou,req.Dept,req.PrgId,
                                parsedMsg.FileName, parsedMsg.AnsFileName, signedId, 
                                resp, sdoSvc);
                            // RejectToMiveNo reports header build errors through resp; in that
                            // case the messages parsed so far are returned and the rest are left
                            // unprocessed.
                            if (resp.Code != Errors.OK)
                                return resp;
                        }
                        innerResp.Code = Errors.OK;
                        EdiLogger.Write(EdiLogLevel.WARNING, Msg.MsgDocNotForUs, parsedMsg.FileName);
                        continue;// следующий документ
                    }
                    // добавление документа в коллекцию
                    if (resp.Docs == null)
                        resp.Docs = new List<PtnRcvMessage>();
                    // проверка подписей данных сообщений
                    if (parsedMsg.MedocBody != null && parsedMsg.SideSign != 2)
                    {
                        innerResp = Crypto.CheckSignsByOcsp(parsedMsg.MedocBody);
                        parsedMsg.SignCheckCode = innerResp.Code;
                        parsedMsg.SignCheckMessage = innerResp.Message;
                    }
                    // парсинг xml-документов                    
                    if (req.ParseDocs)
                    {
                        // One request object is reused for both parses. KvtType is set only before
                        // the receipt parse, so the document parse sees the default value.
                        var parseReq = new PtnParseXmlDocReq();

                        if (parsedMsg.MedocBody != null)
                        {
                            // A document that fails to parse only leaves MedocDoc or
                            // MedocKvtDoc unset; the rest of the entry is still returned.
                            try
                            {
                                parseReq.Body = parsedMsg.MedocBody;
                                parsedMsg.MedocDoc = ParseXmlDoc(mc, parseReq);
                            }
                            catch
                            {
                            }
                        }
                        if (parsedMsg.MedocKvt != null)
                        {
                            try
                            {
                                parseReq.Body = parsedMsg.MedocKvt;
                                parseReq.KvtType = parsedMsg.KvtType;
                                parsedMsg.MedocKvtDoc = ParseXmlDoc(mc, parseReq);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // парсинг текста/даты квитанции
                    if (req.ParseKvt && parsedMsg.MedocKvt != null)
                    {
                        DateTime? msgDate;
                        string text;
                        ResponseBase respWork = GetKvtTextAndDate(parsedMsg.MedocKvt, out msgDate, out text);
                        if (respWork.Code == Errors.OK)
                        {
                            if (msgDate.HasValue)
                                parsedMsg.MsgDate = msgDate;
                            parsedMsg.Message = text;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the early continues, an exception still falls through to the add
                    // below. The message is returned with whatever fields were filled before the
                    // failure.
                    parsedMsg.ParseCode = Errors.EException;
                    parsedMsg.ParseMessage = string.Format(Msg.MsgIncomingError, item.FileName, ex.Message);
                    EdiLogger.LogError("ParseMessageList", parsedMsg.ParseMessage);
                    EdiLogger.LogException("ParseMessageList", ex);
                }


                if (resp.Docs == null)
                    resp.Docs = new List<PtnRcvMessage>();
                resp.Docs.Add(parsedMsg);
            }

            return resp;
        }

        /// <summary>
        /// Turns a signed UniRpl receipt into an ECOM-style Status XML. First the receipt is
        /// unwrapped with Crypto.ParseBlock without signature checking, then UniRpl/Status, Num,
        /// Msg, CreateDate and Charcode are copied into a new document. On any failure the error is
        /// returned in the response and ecom stays null, so the caller must test Code before using
        /// ecom.
        /// </summary>
        private static ResponseBase ConvertKvtToECOM(PtnMessage msg, out byte[] ecom)
        { 
            ResponseBase resp = new ResponseBase();
            ecom = null;

            ParseMsgResp respwork = Crypto.ParseBlock(msg.MedocKvt, null, false, out byte[] signedData);
            if (respwork.Code != Errors.OK)
            {
                resp.Code = respwork.Code;
                resp.Message = respwork.Message;
                return resp;
            }
            using (var xmlStrm = new MemoryStream(respwork.Text))
            using (var bufStrm = new MemoryStream())
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlStrm);                    
                

                // CloseOutput = false keeps bufStrm open after the writer is disposed, so its
                // bytes can still be read below.
                var settings = new XmlWriterSettings { Encoding = Encoding.UTF8, CloseOutput = false };
                using (XmlWriter writer = XmlWriter.Create(bufStrm, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Status");
                    writer.WriteElementString("EXiteICID", msg.AnsFileName);
                    writer.WriteElementString("From", msg.Edrpou);
                    writer.WriteElementString("To", msg.RcvEdrpou);

                    // код статуса
                    var node = doc.SelectSingleNode("UniRpl/Status");
                    // A missing or empty status code aborts the conversion. The partly written XML
                    // in bufStrm is discarded because ecom is never assigned.
                    if (node == null || node.FirstChild == null || string.IsNullOrEmpty(node.FirstChild.Value))
                    {
                        resp.Code = Errors.ENoXmlDoc;
                        resp.Message = Msg.ENoXmlDoc; //"В квитанции отсутствует код статуса";
                        return resp;
                    }
                    writer.WriteStartElement("Status");
                    // Maps the UniRpl status letter to the ECOM status number: D to 1, A to 3, R
                    // and RREVOKED to 4. Any other value aborts the conversion with ENoXmlDoc, the
                    // same as a missing status.
                    switch (node.FirstChild.Value)
                    {
                        case "D":
                            writer.WriteValue("1");
                            break;
                        case "A":
                            writer.WriteValue("3");
                            break;
                        case "R":
                        case "RREVOKED":
                            writer.WriteValue("4");
                            break;
                        default:
                            resp.Code = Errors.ENoXmlDoc;
                            resp.Message = Msg.ENoXmlDoc; // "В квитанции отсутствует код статуса";
                            return resp;
                    }
                    writer.WriteEndElement();

                    // номер документа
                    node = doc.SelectSingleNode("UniRpl/Num");
                    if (node != null && node.FirstChild != null &&
                        !string.IsNullOrEmpty(node.FirstChild.Value))
                    {
                        // The document number is written twice, as CustomerICID and as DocNumber.
                        // Both elements are omitted when Num is missing or empty.
                        writer.WriteElementString("CustomerICID", node.FirstChild.Value);
                        writer.WriteElementString("DocNumber", node.FirstChild.Value);
                    }

                    // текст сообщения
                    node = doc.SelectSingleNode("UniRpl/Msg");
                    if (node != null && node.FirstChild != null &&
                        !string.IsNullOrEmpty(node.FirstChild.Value))
                    {
                        writer.WriteElementString("Description", node.FirstChild.Value);
                    }

                    // дата
                    node = doc.SelectSingleNode("UniRpl/CreateDate");
                    if (node != null && node.FirstChild != null &&
                        !string.IsNullOrEmpty(node.FirstChild.Value))
                    {
                        // CreateDate must be exactly dd.MM.yyyy. It is written as yyyy-MM-dd into
                        // Date, DateIn and DateOut, with both times fixed at 00:00:00. If it does
                        // not parse, all five elements are left out without an error.
                        if (DateTime.TryParseExact(node.FirstChild.Value, @"dd\.MM\.yyyy", CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out DateTime date))
                        {
                            writer.WriteElementString("Date", date.ToString("yyyy-MM-dd"));
                            writer.WriteElementString("DateIn", date.ToString("yyyy-MM-dd"));
                            writer.WriteElementString("TimeIn", "00:00:00");
                            writer.WriteElementString("DateOut", date.ToString("yyyy-MM-dd"));
                            writer.WriteElementString("TimeOut", "00:00:00");
                        }
                    }

                    // код ошибки
                    node = doc.SelectSingleNode("UniRpl/Charcode");
                    // MessageClass is always present: it holds the Charcode text, or is empty when
                    // the receipt has none.
                    if (node != null && node.FirstChild != null &&
                        !string.IsNullOrEmpty(node.FirstChild.Value))
                        writer.WriteElementString("MessageClass", node.FirstChild.Value);
                    else
                        writer.WriteElementString("MessageClass", string.Empty);

                    // код относимости квитанции к подписанному документу
                    writer.WriteElementString("StatusOnFileName", msg.FileName);

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                // копируем
                ecom = bufStrm.ToArray();
            }            
            return resp;
        }

        /// <summary>
        /// Сортировка квитанций второго типа.
        /// </summary>
        /// <param name="resp"></param>
        private static void SortReceivedDocs(PtnRcvResp resp)
        {
            if (resp.Code != Errors.OK || resp.Docs == null) return;
            List<ReceivedSortData> sorter = new List<ReceivedSortData>();            
            foreach (PtnRcvMessage msg in resp.Docs)
            {
                if (msg.DocType == PtnDocType.Doc) sorter.Add(new ReceivedSortData(msg, 0));
                else if (msg.MedocKvt == null) sorter.Add(new ReceivedSortData(msg, 10));
                else try
                    {
                        // Only the unsigned payload is extracted (OnlyGetUnsignedData), so the
                        // rank does not depend on a valid signature. Any exception here, including
                        // a failed XML load, gives rank 20.
                        ParseMsgResp[] respWork = Crypto.ParseBlockMulti(msg.MedocKvt, null, Crypto.VerifySignsKind.OnlyGetUnsignedData, true);
                        byte[] done = respWork[0].SignedBuf;
                        if (respWork[0].Code != Errors.OK || respWork[0].Text == null) sorter.Add(new ReceivedSortData(msg, 20));
                        else using (var xmlStrm = new MemoryStream(respWork[0].Text))
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.Load(xmlStrm);
                                // tr@8.2.1.2
                                var node = doc.SelectSingleNode("UniRpl/Status");
                                if (node == null || node.FirstChild == null) sorter.Add(new ReceivedSortData(msg, 20));
                                else if (node.FirstChild.Value == "D") sorter.Add(new ReceivedSortData(msg, 100));
                                else sorter.Add(new ReceivedSortData(msg, 110));
                            }
                    }
                    catch { sorter.Add(new ReceivedSortData(msg, 20)); }
            }
            // List.Sort is not stable, so entries with equal rank may not keep their received
            // order.
            sorter.Sort(delegate (ReceivedSortData x, ReceivedSortData y) { return x.SortNum.CompareTo(y.SortNum); });
            // The same list instance is refilled rather than replaced, so any reference to
            // resp.Docs held by the caller sees the sorted order.
            resp.Docs.Clear();
            foreach (ReceivedSortData item in sorter) resp.Docs.Add(item.Msg);
        }

        /// <summary>
        /// Фильтрация полученных сообщений
        /// </summary>
        /// <param name="charcode">Код ответа</param>
        /// <param name="resp">Результаты обработки сообщений из сети</param>
        private static void ApplyFilterByCharcode(string charcode, PtnRcvResp resp)
        {
            // Keeps only entries whose parsed document has a CharCode exactly equal to charcode.
            // Entries with no MedocDoc, such as receipts and third-party bodies, are always
            // removed. With a null resp or null Docs, the lifted comparison is false and the loop
            // does nothing.
            for (int i = 0; i < resp?.Docs?.Count; i++)
            {
                // After RemoveAt the next entry moves into slot i, so i-- makes the loop test that
                // slot again instead of skipping it.
                if (string.IsNullOrEmpty(resp.Docs[i].MedocDoc?.Doc?.CharCode)
                    || resp.Docs[i].MedocDoc.Doc.CharCode != charcode)
                    resp.Docs.RemoveAt(i--);
            }
        }

        /// <summary>
        /// Removes a message from the server by sending a signed receipt-type header that names the
        /// message by FileName and AnsFileName. The header is addressed from the requester to
        /// itself (RCV_EDRPOU/RCV_DEPT equal EDRPOU/DEPT). The steps run in a fixed order: build
        /// the header, sign the block, make a fresh signed id, send. The first failing step stops
        /// the call, and its error is returned in resp.
        /// </summary>
        public static PtnDelResp Delete(MeCallCtx mc, PtnDelReq req, ISdoSvc sdoSvc)
        {
            string logPath = "Ptn.Delete";
            EdiLogger.LogEnter(logPath);
            PtnDelResp resp = new PtnDelResp();
            // формируем служебную квитанцию об удалении пакета
            TTransHd transHd = TTransHd.GetDefault(
                mc.TransHdPrgType, mc.TransHdPrgVer,
                mc.TransHdApiPrgType, mc.TransHdApiPrgVer,
                TZPMsgType.enZPMsgKvt);

            transHd.FILENAME = req.FileName;
            if (!string.IsNullOrEmpty(req.AnsFileName))
                transHd.ANSWERID = req.AnsFileName;
            transHd.EDRPOU = req.Edrpou;
            transHd.DEPT = req.Dept;
            transHd.PRG_ID = req.PrgId;
            transHd.RCV_EDRPOU = req.Edrpou;
            transHd.RCV_DEPT = req.Dept;            

            // With null data the block is just the header, and the receipt carries no payload.
            MakeBlock(transHd, null, out byte[] block, resp); // квитанция
            if (resp.Code != Errors.OK)
                return EdiLogger.LogLeave(logPath, resp);

            // The unsigned block is passed in and the signed result replaces it through the out
            // argument. Only the signed bytes are sent.
            int code = UniCryptWrapper.MakeSign(block, out block, req.Key, req.Token?.ToUADongleId(),
                req.Cert, CryptoTokenId.MakePass(req.Token, req.Password));
            if (code != 0)
            {
                // Known crypto codes are mapped to library error codes. A cancelled password
                // prompt is reported as a key mismatch. Any unlisted code becomes ECryptSignErr,
                // with the text from GetErrorStr.
                switch ((CryptErrors)code)
                {
                    case CryptErrors.CRYPT_PWD_CANCELLED:
                    case CryptErrors.CRYPT_SK_NOT_MATCH:
                        resp.Code = Errors.ECryptSkNotMatch;
                        resp.Message = Msg.ECryptSkNotMatch;
                        break;
                    case CryptErrors.CRYPT_BAD_PASSWORD:
                        resp.Code = Errors.ECryptBadPassword;
                        resp.Message = Msg.ECryptBadPassword;
                        break;
                    case CryptErrors.ETOKEN_NOT_PRESENT:
                        resp.Code = Errors.ECryptTokenErr;
                        resp.Message = string.Format(Msg.ECryptTokenErr, "") +
                                   @": """ + Msg.MsgTockenNotPresentError + @"""";
                        break;
                    case CryptErrors.VALREREL_ERROR_TOKEN:
                        resp.Code = Errors.ECryptTokenErr;
                        resp.Message = string.Format(Msg.ECryptTokenErr, "");
                        break;
                    default:
                        resp.Code = Errors.ECryptSignErr;
                        resp.Message = string.Format(Msg.ECryptSignErr,
                            UniCryptWrapper.GetErrorStr(code));
                        break;
                }
                return EdiLogger.LogLeave(logPath, resp);
            }

            // A new signed id is made for every delete. Each id is timestamped to the second, so
            // it is not reused from the receive call.
            byte[] id = MakeSignedId(req.Edrpou, req.Dept, req.Cert,
                req.Key, req.Token, req.Password, resp);
            if (resp.Code != Errors.OK)
                return EdiLogger.LogLeave(logPath, resp);
            SdoResultResponse sendResp = sdoSvc.SendBlock(id, block);
            if (sendResp.Code != Errors.OK)
            {
                resp.Code = sendResp.Code;
                resp.Message = sendResp.Message;
            }            

            return EdiLogger.LogLeave(logPath, resp);
        }

        /// <summary>
        /// Serializes a transport header plus optional payload into one byte block. The layout is:
        /// the cZPTRANS_HD_SIGN bytes, a zero byte, a 4-byte little-endian length, the cp1251
        /// header text, a zero byte, then pData. On a missing sender code, or a missing receiver
        /// code for the listed document/command types, pBlock stays null and the error is reported
        /// through resp.
        /// </summary>
        public static void MakeBlock(TTransHd pTransHead, byte[] pData, out byte[] pBlock, ResponseBase resp)
        {
            StringBuilder pHeadStr = new StringBuilder();

            // Each field is appended as name=value followed by cZPTRANS_HD_DLM, so the delimiter
            // also follows the last field.
            void addHeadStr(string name, string value)
            {
                pHeadStr.Append(name);
                pHeadStr.Append("=");
                pHeadStr.Append(value);
                pHeadStr.Append(cZPTRANS_HD_DLM);
            };
            void addHeadStrIfNotEmpty(string name, string value)
            {
                if (!string.IsNullOrEmpty(value))
                    addHeadStr(name, value);
            };
            void addHeadStrIf(string name, int value)
            {
                if (value != 0) addHeadStr(name, value.ToString());
            };
            void addHeadStrL(string name, long value)
            {
                addHeadStr(name, value.ToString());
            };
            // The value is an OLE Automation date. An integer part of 0 means no date and the
            // field is omitted. Otherwise only the day is written as dd.MM.yyyy, and the time of
            // day is dropped.
            void addHeadStrDate(string name, double value)
            {
                if ((int)value != 0) // SureGuard can`t parse date without time...
                    addHeadStr(name, DateTime.FromOADate(value).ToString("dd\\.MM\\.yyyy"));
            };

            pBlock = null;

            if (string.IsNullOrEmpty(pTransHead.EDRPOU))
            {
                resp.Code = Errors.ENoSndEdrpou;
                resp.Message = Msg.MsgNoSndEdrpou; //"Не указан код отправителя";
                return;
            }
            // Only these four message types require a receiver code. Receipts, list commands and
            // rejects can be built without one.
            if (pTransHead.DOC_TYPE == TZPMsgType.enZPMsgDoc ||
               pTransHead.DOC_TYPE == TZPMsgType.enZPMsgAns ||
               pTransHead.DOC_TYPE == TZPMsgType.enZPCmdReq ||
               pTransHead.DOC_TYPE == TZPMsgType.enZPCmdCrU)
            {
                if (string.IsNullOrEmpty(pTransHead.RCV_EDRPOU))
                {
                    resp.Code = Errors.ENoRcvEdrpou;
                    resp.Message = Msg.MsgNoRcvEdrpou; //"Не указан код получателя";
                    return;
                }
            }

            // DOC_TYPE is always written, since the enum's integer text is never empty.
            addHeadStrIfNotEmpty("DOC_TYPE", ((int)pTransHead.DOC_TYPE).ToString());
            addHeadStrIfNotEmpty("FILENAME", pTransHead.FILENAME);
            addHeadStrIfNotEmpty("ANSWERID", pTransHead.ANSWERID);
            addHeadStrIfNotEmpty("EDRPOU", pTransHead.EDRPOU);
            addHeadStrIfNotEmpty("DEPT", pTransHead.DEPT);
            addHeadStrIfNotEmpty("RCV_NAME", pTransHead.RCV_NAME);
            addHeadStrIfNotEmpty("SND_NAME", pTransHead.SND_NAME);
            addHeadStrIfNotEmpty("PRG_ID", pTransHead.PRG_ID);
            addHeadStrIfNotEmpty("RCV_EDRPOU", pTransHead.RCV_EDRPOU);
            addHeadStrIfNotEmpty("RCV_DEPT", pTransHead.RCV_DEPT);
            addHeadStrIf("REQ_DCTP", pTransHead.REQ_DCTP);
            addHeadStrIf("ANSW_STT", (int)pTransHead.ANSW_STT);
            addHeadStrIfNotEmpty("SUBJECT", pTransHead.SUBJECT);
            addHeadStrDate("DATE_BEG", pTransHead.DATE_BEG);
            addHeadStrDate("DATE_END", pTransHead.DATE_END);
            addHeadStrIf("RESULT", (int)pTransHead.RESULT);
            addHeadStrIfNotEmpty("SDO_EDRPOU", pTransHead.SDO_EDRPOU);
            addHeadStrIfNotEmpty("PRG_TYPE", pTransHead.PRG_TYPE);
            addHeadStrIfNotEmpty("PRG_VER", pTransHead.PRG_VER);
            addHeadStrIfNotEmpty("SYS_INFO", pTransHead.SYS_INFO);
            addHeadStrIf("GET_MSGTYPE", pTransHead.GET_MSGTYPE);
            addHeadStrIf("IS_EDI", pTransHead.IS_EDI);
            addHeadStrIfNotEmpty("PORTAL", pTransHead.PortalCode);
            addHeadStrIfNotEmpty("CHARCODE", pTransHead.CharCode);
            addHeadStrIfNotEmpty("GET_KVT_FILENAME", pTransHead.GET_KVT_FILENAME);
            addHeadStrIfNotEmpty("DOC_NAME", pTransHead.DOC_NAME);
            addHeadStrIfNotEmpty("GLOBALTMPLID", pTransHead.GLOBALTMPLID);
            addHeadStrIfNotEmpty("DOC_DATE", pTransHead.DOC_DATE);
            addHeadStrIfNotEmpty("DOC_NUMBER", pTransHead.DOC_NUMBER);
            addHeadStrIfNotEmpty("CONTACT_EMAIL", pTransHead.CONTACT_EMAIL);
            addHeadStrIfNotEmpty("EXPRESS_NOTIF", pTransHead.EXPRESS_NOTIF);
            // VER_DATA is written whenever it has a value, including -1. ONLYHREF is written as 1
            // for any non-zero value.
            if (pTransHead.DBID != 0) addHeadStrL("DBID", pTransHead.DBID);
            if (pTransHead.VER_DATA != null) addHeadStrL("VER_DATA", pTransHead.VER_DATA.Value);
            if (pTransHead.ONLYHREF != 0) addHeadStrL("ONLYHREF", 1);

            // MakeBlock
            using (MemoryStream strm = new MemoryStream())
            {
                Encoding encoding = Encoding.GetEncoding(1251);
                BinaryWriter writer = new BinaryWriter(strm, encoding);
                // The header text passes through TTransHd.SendPrepare with PRG_TYPE before being
                // encoded in code page 1251, and the length field is computed from these prepared
                // bytes.
                byte[] headBuf = encoding.GetBytes(TTransHd.SendPrepare(pHeadStr.ToString(), pTransHead.PRG_TYPE));
                writer.Write(encoding.GetBytes(cZPTRANS_HD_SIGN));
                writer.Write((byte)0x00);
                // The length includes the trailing zero byte. For example, a 40-byte header is
                // written with length 41, followed by the 40 bytes and the 0x00.
                writer.Write(headBuf.Length + 1);
                writer.Write(headBuf);
                writer.Write((byte)0x00);
                if (pData != null)
                    writer.Write(pData);
                pBlock = strm.ToArray();
            }
            return;
        }

        ///<summary>
        /// Формирование Электронного Идентификатора для регистрации отправки данных в СДО ЭДО
        /// </summary>
        /// <param name="edrpou">тот кто отправляет данные в сдо</param>
        /// <param name="dept">филиал отправителя в СДО ЭДО</param>
        /// <param name="cert">сертификат отправителя сообщения (о регистрации в сдо)</param>
        /// <param name="sk">секретный ключ отправителя сообщения (о регистрации в сдо)</param>
        /// <param name="pass">пароль на секретный ключ</param>
        /// <returns></returns>
        public static byte[] MakeSignedId(string edrpou, string dept, byte[] cert, byte[] sk,
            CryptoTokenId token, string pass, ResponseBase resp)
        {
            // Signs the UTF-8 text edrpou@dept@time, where the time is the current UTC second. The
            // signature is returned even when signing fails, so callers must check resp.Code
            // before using it.
            var id = MakeSignedIdString(edrpou, dept);
            int ret = UniCryptWrapper.MakeSign(Encoding.UTF8.GetBytes(id), out byte[] signedId, sk,
                token?.ToUADongleId(), cert, CryptoTokenId.MakePass(token, pass));
            if (ret != 0)
            {
                // When TORVITO.Ctx exists, its IsSignOper decides whether the failure is reported
                // as a signing or an encryption error. Without it, the failure is always reported
                // as a signing error.
                if (TORVITO.Ctx != null)
                {
                    resp.Code = TORVITO.Ctx.IsSignOper ? Errors.ECryptSignErr : Errors.ECryptEncryptErr;
                    resp.Message = string.Format(TORVITO.Ctx.IsSignOper ? Msg.ECryptSignErr : Msg.ECryptEncryptErr,
                        UniCryptWrapper.GetErrorStr(ret));
                }
                else
                {
                    resp.Code = Errors.ECryptSignErr;
                    resp.Message = string.Format(Msg.ECryptSignErr, UniCryptWrapper.GetErrorStr(ret));
                }
            }

            return signedId;
        }

        /// <summary>
        /// Produces edrpou@dept@yyyy-MM-ddTHH:mm:ssZ in UTC with the invariant culture. Null codes
        /// become empty strings, so the two @ separators are always present.
        /// </summary>
        private static string MakeSignedIdString(string edrpou, string dept)
        {
            string time;
            DateTime currDt = DateTime.Now;
            currDt = currDt.ToUniversalTime();
            time = currDt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return (edrpou ?? string.Empty) + @"@" + (dept ?? string.Empty) + @"@" + time;
        }

        /// <summary>
        /// Получить сообщения из теле/док СЭД ЭДО
        /// </summary>
        /// <param name="mc">Контекст вызова библиотеки</param>
        /// <param name="edrpou">ЕДРПОУ получателя</param>
        /// <param name="dept">Филиал</param>
        /// <param name="prgId">ИД пользовательской системы</param>
        /// <param name="id">Подпись подтверждения пакета</param>
        /// <param name="fileName">Имя запрашиваемого файла - если NULL то все</param>
        /// <param name="lastVer">Номер версии, с начала которой запрашивают</param>
        /// <param name="messages">Полученные пакеты с сообщениями</param>
        /// <param name="moreMessages">true - пакеты есть еще, нужно запросить снова с указанием последней версии</param>
        /// <param name="sdoLastVer">Последняя версия в СЭД ЭДО</param>
        /// <param name="ret">Код и описание результата выполнения</param>
        /// <param name="sdoSvc">Способ отправки запроса</param>
        /// <returns></returns>
        public static void ReceiveMessages(MeCallCtx mc,
            string edrpou, string dept, string prgId,
            byte[] id, string fileName, long? lastVer,
            out IEnumerable<SdoMessage> messages,
            out bool moreMessages,
            out long sdoLastVer,
            ResponseBase ret,
            ISdoSvc sdoSvc)
        {
            // Sends a list command (enZPCmdLst) and returns the raw messages from the server.
            // GET_MSGTYPE is 1, GET_KVT_FILENAME limits the list to one file when given, and
            // VER_DATA is the version to start from, or -1 when lastVer is null. When moreMessages
            // comes back true, the caller is expected to ask again starting from sdoLastVer.
            TTransHd transHd = TTransHd.GetDefault(
                mc.TransHdPrgType, mc.TransHdPrgVer,
                mc.TransHdApiPrgType, mc.TransHdApiPrgVer,
                TZPMsgType.enZPCmdLst);

            // Outputs are set before MakeBlock so that an early return on a header error leaves
            // them as null, false and 0.
            moreMessages = false;
            messages = null;
            sdoLastVer = 0;
            transHd.EDRPOU = edrpou;
            transHd.DEPT = dept;
            transHd.PRG_ID = prgId;
            transHd.GET_MSGTYPE = 1;
            transHd.GET_KVT_FILENAME = fileName;
            transHd.VER_DATA = lastVer ?? -1;

            MakeBlock(transHd, null, out byte[] block, ret);
            if (ret.Code != Errors.OK)
                return;
            IEnumerable<SdoMessage> receivedMessages = null;
            bool moreInternal = false;
            long lastVerInternal = 0;

            receivedMessages = sdoSvc.ReceiveList(id, block, out moreInternal, out lastVerInternal);

            // The sequence is copied into an array so that later enumeration does not go back to
            // the service's enumerable.
            messages = receivedMessages?.ToArray();
            moreMessages = moreInternal;
            sdoLastVer = lastVerInternal;
            ret.Code = Errors.OK;
        }

        /// <summary>
        /// Fetches one document and its receipts through a web link instead of the message list.
        /// Errors are only logged. In every failure case, and when nothing non-empty arrives,
        /// messages stays null, so a null result does not say which step failed.
        /// </summary>
        private static void ReceiveSingleDoc(string fileName, string edrpou,
            out IEnumerable<SdoMessage> messages,
            out long sdoLastVer,
            ISdoSvc sdoSvc)
        {
            string address = null;
            messages = null;
            sdoLastVer = 0;
            // Requests the link with an empty contact array. Only the address it returns is used
            // afterwards.
            ResponseBase resp = sdoSvc.SdoSendWebDoc(fileName, new SdoContact[0], out address);
            if (resp.Code != Errors.OK)
            {
                EdiLogger.LogError(string.Format(Msg.MsgGettingLinkErr, resp.Code));
                return;
            }
            int lastPathIndex = address?.LastIndexOf('/') ?? -1;
            if (lastPathIndex < 0)
            {
                EdiLogger.LogError(string.Format(Msg.MsgDwnloadCodeFromAddrErr, address));
                return;
            }

            byte[] body = null;
            byte[][] kvtBodys = null;
            long lastVerInternal = 0;

            // The code is the text after the last '/', upper-cased. For example, a trailing
            // segment xyz becomes XYZ.
            address = address.Substring(lastPathIndex + 1).ToUpper();

            // Without an EDRPOU the document is fetched as by its receiver. With one, the
            // sender-side receipt call is used. The dates both calls return are ignored.
            if (string.IsNullOrEmpty(edrpou))
                resp = sdoSvc.SdoReceiveWebDoc(address, out body, out kvtBodys,
                out DateTime msgDate, out lastVerInternal);
            else
                resp = sdoSvc.SdoReceiveWebDocKvtSnd(address, edrpou,
                    out body, out kvtBodys, out DateTime kvtDate,
                    out lastVerInternal);

            if (resp.Code != Errors.OK)
            {
                EdiLogger.LogError(string.Format(Msg.MsgNoDocContent, address, resp.Message));
                return;
            }

            var dataSet = new List<SdoMessage>();
            sdoLastVer = lastVerInternal;
            // The body and every non-empty receipt each become a separate SdoMessage under the
            // requested fileName. ParseMessageList therefore sees them as independent messages.
            if (body != null && body.Any())
                dataSet.Add(new SdoMessage { FileName = fileName, Body = body });
            if (kvtBodys != null && kvtBodys.Any())
            {
                foreach (var kvtBody in kvtBodys)
                {
                    if (kvtBody != null && kvtBody.Any())
                        dataSet.Add(new SdoMessage { FileName = fileName, Body = kvtBody });
                }
            }
            if (dataSet.Any())
                messages = dataSet;
        }

        /// <summary>
        /// Обработка входящего файла, когда отправку нельзя выполнить
        /// </summary>
        /// <param name="mc">Контекст пользователя</param>
        /// <param name="edrpou">ЕДРПОУ получателя</param>
        /// <param name="dept">Филиал</param>
        /// <param name="prgId">ИД пользователя</param>
        /// <param name="fileName">Имя входящего файла</param>
        /// <param name="ansFileName">Имя файла-квитанции</param>
        /// <param name="id">Строка-подпись процесса регистрации в СЭД ЭДО</param>
        /// <param name="resp">Код и описание результата выполнения</param>
        /// <param name="sdoSvc">Способ отправки запроса</param>
        public static void RejectToMiveNo(MeCallCtx mc,
            string edrpou, string dept, string prgId,
            string fileName, string ansFileName, byte[] id,
            ResponseBase resp, ISdoSvc sdoSvc)
        {
            // Sends a reject header (enEDIRejectToMEDOC) for the named file and receipt, using the
            // signed id from the receive step. A header build error is reported through resp, and
            // ParseMessageList then stops and returns. A send failure is thrown as an Exception
            // instead.
            TTransHd transHd = TTransHd.GetDefault(
                mc.TransHdPrgType, mc.TransHdPrgVer,
                mc.TransHdApiPrgType, mc.TransHdApiPrgVer,
                TZPMsgType.enEDIRejectToMEDOC);

            // No receiver code is set, and none is required, because MakeBlock only checks
            // RCV_EDRPOU for document, answer and two command types.
            transHd.EDRPOU = edrpou;
            transHd.DEPT = dept;
            transHd.PRG_ID = prgId;
            transHd.FILENAME = fileName;
            transHd.ANSWERID = ansFileName;

            MakeBlock(transHd, null, out byte[] block, resp);
            if (resp.Code != Errors.OK)
                return;

            SdoResultResponse sendResp = sdoSvc.SendBlock(id, block);
            if (sendResp.Code != Errors.OK)
                throw new Exception(sendResp.Message);
        }
    } // end of class PtnImpl
}
