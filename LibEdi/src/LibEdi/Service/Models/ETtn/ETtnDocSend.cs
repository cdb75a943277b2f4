/*
 * Sends a signed e-TTN document to the central service. SendDoc parses the signed body into
 * ETtnDocSendData, builds the JSON status record with CreateSendDocReq, signs a transport header
 * and passes header, JSON and body to the SDO service. The current route stage decides both the
 * status string in the JSON and the sender and receiver codes in the header, and the cancel flag
 * overrides the status. The header bytes come from the constructor when supplied; otherwise
 * MakeSendDocHeader builds them for each call. Parse, sign and transport failures come back as a
 * code and message in ETtnSendResp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi.Service.Models.Xchg;
using Newtonsoft.Json;

namespace LibEdi.Service.Models.ETtn
{
    public class ETtnDocSend
    {
        /// <summary>
        /// When non-null, these exact bytes are signed on every call in place of a header built
        /// from the document, so no stage-specific EDRPOU codes or file name are applied.
        /// </summary>
        private readonly byte[] _TransHeader;

        public ETtnDocSend(byte[] transHeader)
        {
            _TransHeader = transHeader;
        }

        /// <summary>
        /// Each step returns early with a filled error code on failure; on success the response
        /// carries the receipt both parsed and as raw JSON.
        /// </summary>
        public ETtnSendResp SendDoc(MeCallCtx mc, ISdoSvc sdo, ETtnSendReq req)
        {
            var res = new ETtnSendResp();
            var d = ETtnImport.GetSendData(req.Body);
            if (d.Code != Errors.EOk)
            {
                res.Code = d.Code;
                res.Message = d.Message;
                return res;
            }

            // These three fields must be set before the following calls: CreateSendDocReq copies
            // Id and hashes SignedDoc, and MakeSendDocHeader writes FileName into the header.
            d.SendData.Id = req.Id;
            // A 32-hex-digit GUID plus ".XML", uppercased, giving a 36-character name.
            d.SendData.FileName = $"{Guid.NewGuid():N}.XML".ToUpper();
            d.SendData.SignedDoc = req.Body;

            var kvtReq = CreateSendDocReq(d.SendData, req.Cancel, req.CurrentStage);

            byte[] data = _TransHeader ?? MakeSendDocHeader(mc, d.SendData, req.CurrentStage);

            // Only the header is signed here; the body is passed on as received. Signer-name
            // checking, OCSP and timestamping are all turned off.
            var signResp = Edi.Models.Crypto.MakeGovSign(null,
                new GovSignReq()
                {
                    Body = data,
                    Cert = req.Cert,
                    Token = req.Token,
                    Key = req.Key,
                    Password = req.Password,
                    CheckVoName = false,
                    OCSP = false,
                    TSP = false
                },
                null, false);
            if (signResp.Code != Errors.EOk)
            {
                res.Code = signResp.Code;
                res.Message = signResp.Message;
                return res;
            }

            data = signResp.Body;

            // The document kind tells the service whether this is a cancel ("TTNCANCEL") or a
            // regular stage submission ("TTN").
            int cbdResp = sdo.SdoSendETTN(data, JsonConvert.SerializeObject(kvtReq), req.Body, req.Cancel ? "TTNCANCEL" : "TTN", out var statusCode, out var responseBody, out var kvtJson);
            // A nonzero result means the call itself failed, so only the response text is reported
            // and no receipt is kept.
            if (cbdResp != 0)
            {
                res.Code = Errors.EException;
                res.Message = $"{Msg.MsgServerError} {responseBody}";
                return res;
            }
            // Any status outside 200–299 is a rejection by the central service; the receipt JSON,
            // or the raw response body when none was produced, is still returned for inspection.
            if (statusCode < 200 || statusCode > 299)
            {
                res.Code = Errors.EException;
                res.Message = $"{Msg.MsgCbdError} {statusCode} {responseBody}";
                res.KvtJson = string.IsNullOrEmpty(kvtJson) ? responseBody : kvtJson;
                return res;
            }

            // The receipt is read with the same model used to build the request, so it passes
            // through the same decimal and date converters.
            res.Kvt = JsonConvert.DeserializeObject<ETtnCbdSendDocReq>(kvtJson);
            res.KvtJson = kvtJson;

            return res;
        }

        /// <summary>
        /// Builds the JSON record for the current stage from the parsed document fields and the
        /// hash of the signed body.
        /// </summary>
        private ETtnCbdSendDocReq CreateSendDocReq(ETtnDocSendData sendData, bool cancel, ETtnRouteKind currentStage)
        {
            var req = new ETtnCbdSendDocReq();
            req.Id = sendData.Id;

            // Cancel ignores the stage entirely and keeps the Id, so the cancel refers to an
            // existing record.
            if (cancel)
            {
                req.Status = "canceled";
            }
            else
            {
                // A stage without a case here leaves Status null.
                switch (currentStage)
                {
                    case ETtnRouteKind.InSender:
                        req.Status = "originatorSigned";
                        // Clearing the Id makes the serializer omit it, so the service receives a
                        // new record without an id.
                        req.Id = null;
                        break;
                    case ETtnRouteKind.InLoad:
                        req.Status = "transporterSigned";
                        break;
                    case ETtnRouteKind.InReseiver:
                        req.Status = "recipientSigned";
                        break;
                    case ETtnRouteKind.InUnload:
                        // The unload stage sends an empty status string, not an omitted one.
                        req.Status = "";
                        break;
                }
            }

            req.Payload = new ETtnCbdSendDocPayloadReq();
            // Converts the document weight to the tonnage sent for every transport: 12.5 becomes
            // 12500, and a missing weight becomes 0.
            decimal weightKg = (sendData.N25 ?? 0) * 1000;
            req.Payload.Transports = new List<ETtnCbdSendDocTransportsReq>();
            // The truck comes first, then up to two more units from N6 and N9, each added only
            // when its number is non-empty and each given the same tonnage. With no numbers at
            // all, the list is sent empty.
            if (!string.IsNullOrEmpty(sendData.N3))
            {
                req.Payload.Transports.Add(new ETtnCbdSendDocTransportsReq()
                {
                    Type = "TRUCK",
                    Tn = sendData.N3,
                    Tonnage = weightKg
                });
            }
            if (!string.IsNullOrEmpty(sendData.N6))
            {
                req.Payload.Transports.Add(new ETtnCbdSendDocTransportsReq()
                {
                    Type = ConvertTransportType(sendData.N7),
                    Tn = sendData.N6,
                    Tonnage = weightKg
                });
            }
            if (!string.IsNullOrEmpty(sendData.N9))
            {
                req.Payload.Transports.Add(new ETtnCbdSendDocTransportsReq()
                {
                    Type = ConvertTransportType(sendData.N10),
                    Tn = sendData.N9,
                    Tonnage = weightKg
                });
            }
            req.Payload.Subtype = "generic";
            // All four roles are always sent, even when a code is null.
            req.Payload.Actors = new List<ETtnCbdSendDocActorReq>
            {
                new ETtnCbdSendDocActorReq()
                {
                    Erdpou = sendData.FIRM_EDRPOU, // Отправитель (на то кто формирует документ)
                    Role = "ORIGINATOR"
                },
                new ETtnCbdSendDocActorReq()
                {
                    Erdpou = sendData.N18, // Грузополучатель
                    Role = "CUSTOMER"
                },
                new ETtnCbdSendDocActorReq()
                {
                    Erdpou = sendData.EDR_POK, // Получатель (на которого выписывают счет фейкатуру)
                    Role = "RECIPIENT"
                },
                new ETtnCbdSendDocActorReq()
                {
                    Erdpou = sendData.N14, // Перевозчик
                    Role = "TRANSPORTER"
                }
            };
            req.Payload.Places = new List<ETtnCbdSendDocPlaceReq>
            {
                new ETtnCbdSendDocPlaceReq()
                {
                    Koatuu = sendData.N20, // Место погрузки грузоотправителя
                    Role = "LOAD"
                },
                new ETtnCbdSendDocPlaceReq()
                {
                    Koatuu = sendData.N22, // Место доставки груза грузополучателю
                    Role = "UNLOAD"
                }
            };
            // string.Join treats null parts as empty, so parts "A", null, "C" give "A  C" with a
            // double space.
            req.Payload.Driver = string.Join(" ", sendData.N16_1, sendData.N16_2, sendData.N16_3); // Водитель (ФИО)
            req.Payload.InternalId = sendData.HNUM; // Номер накладной
            req.Payload.Date = sendData.CRDATE; // дата создания накладной

            // SHA-256 of the signed body as lowercase hex: the 32-byte digest becomes 64
            // characters, and Base64 of those 64 ASCII bytes is 88 characters.
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(sendData.SignedDoc)).Replace("-", "").ToLower();
            req.Doc = new ETtnCbdSendDocDocReq();
            req.Doc.MimeType = "application/pkcs7-mime";
            req.Doc.Size = sendData.SignedDoc.Length;
            // An empty URL is sent rather than omitted.
            req.Doc.Url = string.Empty;
            req.Doc.Signature = Convert.ToBase64String(Encoding.UTF8.GetBytes(hash));
            req.Doc.Type = "ttn";

            return req;
        }

        /// <summary>
        /// Case-insensitive match on the two Ukrainian trailer words; any other value, including
        /// null or empty, maps to "SPECIAL".
        /// </summary>
        private static string ConvertTransportType(string medocValue)
        {
            if (string.Compare(medocValue, "причіп", true) == 0)
            {
                return "TRAILER";
            }

            if (string.Compare(medocValue, "напівпричіп", true) == 0)
            {
                return "SEMI-TRAILER";
            }

            return "SPECIAL";
        }

        /// <summary>
        /// Builds the unsigned transport header. The stage decides who is named as sender and who
        /// as receiver.
        /// </summary>
        private byte[] MakeSendDocHeader(MeCallCtx mc, ETtnDocSendData sendData, ETtnRouteKind currentStage)
        {
            var transHeader = new TTransHd();
            transHeader.FILENAME = sendData.FileName;
            transHeader.SDO_EDRPOU = Cfg.SDO.EDRPOU;
            transHeader.PRG_TYPE = mc.TransHdPrgType;
            transHeader.PRG_VER = mc.TransHdPrgVer;
            // SYS_INFO is filled only when the calling API program differs from the main program
            // type, recording the API type and version as "type/version".
            if (mc.TransHdPrgType != mc.TransHdApiPrgType)
            {
                transHeader.SYS_INFO = $"{mc.TransHdApiPrgType}/{mc.TransHdApiPrgVer}";
            }

            // Sender stage: firm to transporter; load stage: transporter to recipient; recipient
            // stage: recipient back to transporter. The unload stage and any other value leave
            // both codes unset.
            switch (currentStage)
            {
                case ETtnRouteKind.InSender:
                    transHeader.EDRPOU = sendData.FIRM_EDRPOU;
                    transHeader.RCV_EDRPOU = sendData.N14;
                    break;
                case ETtnRouteKind.InLoad:
                    transHeader.EDRPOU = sendData.N14;
                    transHeader.RCV_EDRPOU = sendData.EDR_POK;
                    break;
                case ETtnRouteKind.InReseiver:
                    transHeader.EDRPOU = sendData.EDR_POK;
                    transHeader.RCV_EDRPOU = sendData.N14;
                    break;
                case ETtnRouteKind.InUnload:
                    break;
            }

            return transHeader.MakeBlock();
        }
    }

    /// <summary>
    /// Fields taken from the signed document; SendDoc adds Id, FileName and SignedDoc after import,
    /// and CreateSendDocReq and MakeSendDocHeader read them.
    /// </summary>
    internal class ETtnDocSendData
    {
        public string Id { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// <p>Подписанный документ.</p>
        /// <p>Для отправки в ЦБД.</p>
        /// </summary>
        public byte[] SignedDoc { get; set; }

        public string N14 { get; set; }
        public string N7 { get; set; }
        public string N10 { get; set; }
        public string N3 { get; set; }
        public string N6 { get; set; }
        public string N9 { get; set; }
        public decimal? N25 { get; set; }
        public string FIRM_EDRPOU { get; set; }
        public string N18 { get; set; }
        public string EDR_POK { get; set; }
        public string N20 { get; set; }
        public string N22 { get; set; }
        public string N16_1 { get; set; }
        public string N16_2 { get; set; }
        public string N16_3 { get; set; }
        public string N17 { get; set; }
        /// <summary>
        /// Becomes Payload.Date, so only its date part reaches the JSON.
        /// </summary>
        public DateTime? CRDATE { get; set; }
        public string HNUM { get; set; }
    }
}
