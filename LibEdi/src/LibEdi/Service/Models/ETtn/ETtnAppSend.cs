/*
 * Submits or withdraws an appendix application for an e-TTN at the ЦБД through the ISdoSvc
 * transport, and turns the receipt into an ETtnSendAppResp. Send and Reject take the same path.
 * First CreateSendReq builds the JSON payload from the request. Then the stored transport header
 * is signed with the caller's credentials via Crypto.MakeGovSign. Finally SdoSendETTN posts the
 * signed header, the JSON and the raw body under the kind "REFDOC" or "REFDOCCANCEL". The
 * transport return value, the HTTP status and the receipt's isCanceled flag together decide the
 * result code.
 */
using System;
using System.Security.Cryptography;
using Edi.Models;
using LibEdi.Service.Models.ETtn;
using LibEdi.Service.Models.Xchg;
using Newtonsoft.Json;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.ETtn
{
    public class ETtnAppSend
    {
        /// <summary>
        /// Transport header bytes given once to the constructor; every Send or Reject signs this
        /// same buffer again rather than the document body.
        /// </summary>
        private readonly byte[] _TransHeader;

        public ETtnAppSend(byte[] transHeader)
        {
            _TransHeader = transHeader;
        }

        /// <summary>
        /// Відправка заявки в ЦБД Заявки на реєстрацію заявки ЕТТН (Доповненя до ТТН)
        /// </summary>
        /// <param name="sdo">Доступ до НСЕД</param>
        /// <param name="req">Данні на відправку</param>
        public ETtnSendAppResp Send(ISdoSvc sdo, ETtnSendAppReq req)
        {
            // A request with Cancel set is handed to Reject as a whole, so Send serves as the
            // single entry point for both submission and withdrawal.
            if (req.Cancel)
            {
                return Reject(sdo, req);
            }

            ETtnSendAppResp res = new ETtnSendAppResp();

            var data = CreateSendReq(req);
            data.isCanceled = false;
            data.Id = req.Id;

            // Only the transport header is signed here, with OCSP, TSP and signer-name checks all
            // off. A non-success code is copied into the response and nothing is sent.
            var transHeaderResp = Crypto.MakeGovSign(null,
                new GovSignReq
                {
                    Body = _TransHeader,
                    Cert = req.Cert,
                    Token = req.Token,
                    Key = req.Key,
                    Password = req.Password,
                    CheckVoName = false,
                    OCSP = false,
                    TSP = false
                },
                null,
                false);

            if (transHeaderResp.Code != Errors.ENoError)
            {
                res.Code = transHeaderResp.Code;
                res.Message = transHeaderResp.Message;
                return res;
            }

            var serverHeader = transHeaderResp.Body;
            Int32 pStat;
            string textHtml;
            string kvt;

            // Відправка в ЦБД
            if (sdo.SdoSendETTN(
                serverHeader,
                JsonConvert.SerializeObject(data),
                req.Body,
                "REFDOC",
                out pStat,
                out textHtml,
                out kvt) != 0)
            {
                // A nonzero return from SdoSendETTN is treated as a transport failure, and the
                // returned text is appended to the server-error message.
                res.Code = Errors.EException;
                res.Message = Msg.MsgServerError + " " + textHtml;
                return res;
            }

            // Any status outside 200–299, for example 400 or 503, counts as a ЦБД error. KvtJson
            // then gets the receipt, or the HTML text when the receipt is null or empty.
            if (pStat < 200 || pStat > 299)
            {
                res.Code = Errors.EException;
                res.Message = Msg.MsgCbdError + " " + pStat + " " + textHtml;
                res.KvtJson = string.IsNullOrEmpty(kvt) ? textHtml : kvt;
                return res;
            }

            // Past the status check, kvt is expected to hold a JSON receipt; it is parsed into the
            // same shape that was sent.
            var jkvt = JsonConvert.DeserializeObject<ETtnCbdSendAppReq>(kvt); // Десереалiзация КВИТАНЦИИ ОТ ЦБД

            // For a submission, a receipt with isCanceled true means the registration was refused.
            // A null or false flag counts as accepted, and the response text becomes the message.
            if (jkvt.isCanceled ?? false)
            {
                res.Code = Errors.EGovSendErr;
                res.Message = Msg.MsgCDBRegistrationRefused;

            }
            else
            {
                res.Message = textHtml;

            }

            // On submission the e-TTN id comes from the receipt's top-level ettnId.
            res.Kvt = new ETtnSendAppKvt
            { Id = jkvt.Id, ETtnId = jkvt.ETtnId, IsCanceled = jkvt.isCanceled };

            res.KvtJson = kvt;

            return res;
        }

        /// <summary>
        /// Відкликання раніше зареєстрованої заявки на реєстрацію ЕТТН в ЦБД
        /// </summary>
        /// <param name="sdo">Доступ до НСЕД</param>
        /// <param name="req">Данные на відправку</param>
        public ETtnSendAppResp Reject(ISdoSvc sdo, ETtnSendAppReq req)
        {
            ETtnSendAppResp res = new ETtnSendAppResp();
            var data = CreateSendReq(req);
            // The same payload as in Send, but with isCanceled true, which asks to withdraw the
            // application with the same Id.
            data.isCanceled = true;
            data.Id = req.Id;
            var transHeaderResp = Crypto.MakeGovSign(
                null,
                new GovSignReq
                {
                    Body = _TransHeader,
                    Cert = req.Cert,
                    Token = req.Token,
                    Key = req.Key,
                    Password = req.Password,
                    CheckVoName = false,
                    OCSP = false,
                    TSP = false
                },
                null,
                false);


            if (transHeaderResp.Code != Errors.ENoError)
            {
                res.Code = transHeaderResp.Code;
                res.Message = transHeaderResp.Message;
                return res;
            }

            var serverHeader = transHeaderResp.Body;

            Int32 pStat;
            string textHtml;
            string kvt;

            if (sdo.SdoSendETTN(
                serverHeader,
                JsonConvert.SerializeObject(data),
                req.Body,
                "REFDOCCANCEL",
                out pStat,
                out textHtml,
                out kvt) != 0)
            {
                res.Code = Errors.EException;
                res.Message = Msg.MsgServerError + " " + textHtml;
                return res;
            }


            if (pStat < 200 || pStat > 299)
            {
                res.Code = Errors.EException;
                res.Message = Msg.MsgCbdError + " " + pStat + " " + textHtml;
                res.KvtJson = string.IsNullOrEmpty(kvt) ? textHtml : kvt;
                return res;
            }

            var jkvt = JsonConvert.DeserializeObject<ETtnCbdSendAppReq>(kvt); // Десереалiзация КВИТАНЦИИ ОТ ЦБД

            // The meaning is the reverse of Send: here isCanceled true confirms the withdrawal,
            // while false or null means the cancellation was denied.
            if (jkvt.isCanceled ?? false)
            {
                res.Message = textHtml;
            }
            else
            {
                res.Code = Errors.EGovSendErr;
                res.Message = Msg.MsgCBDCancellationDenied;
            }

            // On withdrawal the e-TTN id is read from the receipt's document id instead of ettnId,
            // so a receipt without a document gives a null ETtnId.
            res.Kvt = new ETtnSendAppKvt
            { 
                Id = jkvt.Id,
                ETtnId = jkvt.Doc?.Id,
                IsCanceled = jkvt.isCanceled 
            };

            res.KvtJson = kvt;

            return res;
        }

        /// <summary>
        /// Builds the payload shared by Send and Reject and leaves Id and isCanceled for the caller
        /// to set. Body must not be null, because it is hashed and measured.
        /// </summary>
        private ETtnCbdSendAppReq CreateSendReq(ETtnSendAppReq sendData)
        {
            var resp = new ETtnCbdSendAppReq();

            // Lower-case hex SHA-256 of the body: BitConverter gives "AB-CD-…", and removing the
            // dashes and lowering the case yields 64 characters such as "abcd…".
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(sendData.Body))
                .Replace("-", "").ToLower();

            resp.ETtnId = sendData.TtnId;
            resp.Doc = new ETtnCbdSendDocDocReq();
            // The MIME type is fixed to PDF whatever the body holds, and the URL is sent empty.
            resp.Doc.MimeType = "application/pdf";
            resp.Doc.Size = sendData.Body.Length;
            resp.Doc.Url = String.Empty;
            // The signature field holds Base64 of the UTF-8 hex text, not of the raw 32 hash
            // bytes, so the 64-character hex string becomes 88 Base64 characters.
            resp.Doc.Signature = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(hash));
            resp.Doc.Type = ETtpAppendixName.GetName(sendData.Kind);

            return resp;
        }
    }

    /// <summary>
    /// One JSON shape serves both the outgoing request and the parsed receipt. A null id, ettnId or
    /// isCanceled is left out of the JSON, while document is always written.
    /// </summary>
    class ETtnCbdSendAppReq
    {
        /// <summary>
        /// Внутренний идентификатор заявки
        /// Сформированный во время декодирования сообщения из НСЕД
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        ///  Внутренний идентификатор документа ЭР, к которому добавляются изменения
        /// </summary>
        [JsonProperty("ettnId", NullValueHandling = NullValueHandling.Ignore)]
        public string ETtnId { get; set; }

        /// <summary>
        /// Параметры внешнего документа для отправленного обьекта данных
        /// </summary>
        [JsonProperty("document")]
        public ETtnCbdSendDocDocReq Doc { get; set; }

        /// <summary>
        ///Признак отзыва (отмены) ранее отправленной заявки
        /// </summary>
        [JsonProperty("isCanceled", NullValueHandling = NullValueHandling.Ignore)]
        public bool? isCanceled { get; set; }
    }
}
