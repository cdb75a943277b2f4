/*
 * Models for a document message carried in a mail block: file, signature image and route records,
 * plus PtnMessage. PtnMessage holds a document in several formats together with its receipts,
 * images, attachments, package, template and action list. FromBlock takes a block of type
 * BUF_EDI_MEDOC_XCHG and splits it with EdiMessage.FromStream into typed items. It stores each
 * recognised item in its property, running the GOV, MEDOC and EDI XML bodies through
 * Crypto.ParseBlock to fill the text properties. ToBlock reverses this: it turns the properties
 * into items with header values, writes them with EdiMessage.ToStream, and LZMA-packs the result
 * when packing succeeds. JsonIgnore keeps the package, template, their headers and KvtType out of
 * JSON.
 */
using Edi.Models.Xchg;
using LibEdi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#nullable enable
namespace Edi.Models
{
    #region Реестр регистрации
    /// <summary>
    /// Файл документа
    /// </summary>
    public class PtnDocFile
    {
        /// <summary>
        /// Имя файла с расширением
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Содержимое файла
        /// </summary>
        public byte[]? Body { get; set; }

        /// <summary>
        /// Id пакета
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? GroupId { get; set; }

        /// <summary>
        /// Id типа файла
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public long? Type { get; set; }
    }
    /// <summary>
    /// Описатель изображения подписи
    /// </summary>
    public class PtnSignImage
    {
        /// <summary>
        /// Подпись владельца?
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? IsOwnerSign { get; set; }

        /// <summary>
        /// Состояние подписи
        /// </summary>
        public int SignState { get; set; }

        /// <summary>
        /// Код ДРФО оператора
        /// </summary>
        public string? Drfo { get; set; }

        /// <summary>
        /// Имя подписанта
        /// </summary>
        public string? SignerName { get; set; }

        /// <summary>
        /// Должность подписанта
        /// </summary>
        public string? SignerPosName { get; set; }

        /// <summary>
        /// 1-я левая, 2-я правая
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? Side { get; set; }

        /// <summary>
        /// Изображение подписи
        /// </summary>
        public byte[]? Body { get; set; }

        /// <summary>
        /// Сравнить 2 подписи по Drfo и статусу
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object? obj)
        {
            // Equality uses only SignState and Drfo; name, position, side and image are ignored,
            // so List operations such as Contains, IndexOf and Remove on SignImages match by those
            // two values. A null or non-PtnSignImage argument gives false.
            var x = obj as PtnSignImage;
            return x != null && SignState == x.SignState && Drfo == x.Drfo;
        }
    }
    /// <summary>
    /// Элемент маршрута
    /// </summary>
    public class RtfDocRouteRecord
    {
        /// <summary>
        /// ЕГРПОУ
        /// </summary>
        public string? Edrpou { get; set; }

        /// <summary>
        /// Код отдела
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Dept { get; set; }

        /// <summary>
        /// ИНН
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Inn { get; set; }

        /// <summary>
        /// Наименование организации
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Name { get; set; }
    }
    /// <summary>
    /// Содержимое сообщения документа
    /// </summary>
    public class PtnMessage
    {
        /// <summary>
        /// Тип документа
        /// </summary>
        public PtnDocType DocType { get; set; }

        /// <summary>
        /// Дата сообщения
        /// </summary>
        public DateTime? MsgDate { get; set; }

        /// <summary>
        /// Имя файла документа
        /// </summary>
        public string? FileName { get; set; }

        /// <summary>
        /// Имя файла квитка
        /// </summary>
        public string? AnsFileName { get; set; }

        /// <summary>
        /// Индифицификационный код организации (ЕГРПОУ) отправителя
        /// </summary>
        public string? Edrpou { get; set; }

        /// <summary>
        /// Класификатор структурных подразделений организации отправителя
        /// </summary>
        public string? Dept { get; set; }

        /// <summary>
        /// Индифицификационный код организации (ЕГРПОУ) получателя
        /// </summary>
        public string? RcvEdrpou { get; set; }

        /// <summary>
        /// Класификатор структурных подразделений организации получателя
        /// </summary>
        public string? RcvDept { get; set; }

        /// <summary>
        /// Контейнер с документом по стандарту ГОВ
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? GovBody { get; set; }

        /// <summary>
        /// Расшифрованное тело сообщения по стандарту ГОВ
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? GovText { get; set; }

        /// <summary>
        /// Документ формата Медок
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? MedocBody { get; set; }

        /// <summary>
        /// Расшифрованное тело сообщения формата Медок
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? MedocText { get; set; }

        /// <summary>
        /// PtnParseXmlDocResp документа формата Медок
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PtnParseXmlDocResp? MedocDoc { get; set; }
        
        /// <summary>
        /// Контейнер с документом для ЕДИ
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? EdiBody { get; set; }

        /// <summary>
        /// Расшифрованное тело сообщения для ЕДИ
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? EdiText { get; set; }
        
        /// <summary>
        /// Набор образов подписей
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<PtnSignImage>? SignImages { get; set; }

        /// <summary>
        /// Изображение документа
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PtnDocFile? ImageBody { get; set; }

        /// <summary>
        /// Изображения приложений к документу
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<PtnDocFile>? AttachmentBody { get; set; }

        /// <summary>
        /// Квитанции по стандарту Гов
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<byte[]>? GovKvt { get; set; }
        
        /// <summary>
        /// Квитанция формата Медок
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? MedocKvt { get; set; }

        /// <summary>
        /// Сообщение, обычно текст (от ЦС к ЦС)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Message { get; set; }

        /// <summary>
        /// PtnParseXmlDocResp квитанции формата Медок
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public PtnParseXmlDocResp? MedocKvtDoc { get; set; }
        
        /// <summary>
        /// Квитанция ЕДИ
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? EdiKvt { get; set; }

        /// <summary>
        /// Текст квитанции ЕДИ
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? EdiKvtText { get; set; }

        /// <summary>
        /// Тело документа несоответствующего ети стандартам (не всегда разбирается, тогда только извещение об ошибке)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? OtherDocBody { get; set; }

        /// <summary>
        /// Тело квитка несоответствующего ети стандартам (не всегда разбирается, тогда только извещение об ошибке)
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public byte[]? OtherKvtBody { get; set; }

        /// <summary>
        /// Пакет документов
        /// </summary>
        [JsonIgnore]
        public byte[]? DocPackage { get; set; }

        /// <summary>
        /// Шаблон файла
        /// </summary>
        [JsonIgnore]
        public byte[]? Template { get; set; }
        
        /// <summary>
        /// Позиция в маршруте
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? RoutePosition { get; set; }
        
        /// <summary>
        /// Сторона подписания, 1-левая, 2-правая
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int SideSign { get; set; } = 1;
        
        /// <summary>
        /// Флаг наличия многостороннего подписания
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsMultisided { get; set; }
        
        /// <summary>
        /// Версия документа (timestamp число)
        /// </summary>
        public long? DocVer { get; set; }

        /// <summary>
        /// Доступные действия
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<LibEdi.Service.Models.DocHref.DocHrefAction>? Actions { get; set; }


        /// <summary>
        /// Header сообщения пакета - заполняется при распаковке
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string>? DocPackageHeader;
        /// <summary>
        /// Header сообщения шаблона - заполняется при распаковке
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string>? TemplateHeader;

        /// <summary>
        /// Тип квитанции формата Медок, для сохранения имени файла
        /// </summary>
        [JsonIgnore]
        public int KvtType { get; set; }


        /// <summary>
        /// Извлечение содержимого сообщения из почтового блока.
        /// Распаковывается и разбивается на под-блоки.
        /// </summary>
        /// <param name="block">Почтовый блок.</param>
        public void FromBlock(byte[] block)
        {
            // Clear resets only the bodies and receipts; texts, SignImages, Actions, the other
            // bodies, package and template keep earlier values. On a reused instance, sign images
            // are therefore appended to the old list, and a text stays as it was when the new
            // block has no matching body.
            Clear();
        
            // A block of any other buffer type is ignored without an error, leaving the message in
            // its cleared state.
            if (UniCryptWrapper.Buffer_GetType(block) != VALRERELBuffType.BUF_EDI_MEDOC_XCHG)
                return;
        
            IEnumerable<EdiMessageItem> parsedItems;
            using (var ms = new MemoryStream(block))
            {
                // FromStream splits the block into items, each carrying a type, a body and header
                // values read by GetHeaderValue.
                parsedItems = EdiMessage.FromStream(ms);
            }

            // Items are handled in block order: for single-valued kinds a later item of the same
            // type replaces an earlier one, while sign images, attachments and GOV receipts
            // accumulate; item types not listed below are skipped.
            foreach (var item in parsedItems)
            {
                switch (item.ItemType)
                {
                    case EdiMsgItemType.GOV_XML:
                        GovBody = item.Body;
                        if (GovBody != null && GovBody.Length > 0)
                        {
                            // A failed parse sets GovText to null, a successful parse with empty
                            // text leaves GovText unchanged, and non-empty text is decoded with
                            // code page 1251, unlike MEDOC and EDI text, which stay as bytes.
                            var rs = Crypto.ParseBlock(GovBody, null, true, out _);
                            if (rs.Code != Errors.OK)
                                GovText = null;
                            else if (rs.Text != null && rs.Text.Length > 0)
                                GovText = System.Text.Encoding.GetEncoding(1251).GetString(rs.Text);
                        }
                        break;
        
                    case EdiMsgItemType.MEDOC_XML:
                        MedocBody = item.Body;
                        if (MedocBody != null && MedocBody.Length > 0)
                        {
                            // MEDOC text is kept as the raw parsed bytes; a parse failure sets it
                            // to null, and an empty body skips parsing and leaves it unchanged.
                            var rs = Crypto.ParseBlock(MedocBody, null, true, out _);
                            if (rs.Code == Errors.OK)
                                MedocText = rs.Text;
                            else
                                MedocText = null;
                        }
                        break;
        
                    case EdiMsgItemType.EDI_XML:
                        EdiBody = item.Body;
                        if (EdiBody != null && EdiBody.Length > 0)
                        {
                            // Same handling as the MEDOC body: text bytes on success, null on
                            // failure.
                            var rs = Crypto.ParseBlock(EdiBody, null, true, out _);
                            if (rs.Code == Errors.OK)
                                EdiText = rs.Text;
                            else
                                EdiText = null;
                        }
                        break;
        
                    case EdiMsgItemType.DOC_IMAGE:
                        // The image's file name comes from the FILENAME header, which ToBlock
                        // writes back under the same key.
                        ImageBody = new PtnDocFile { Body = item.Body, FileName = item.GetHeaderValue("FILENAME") };
                        break;
        
                    case EdiMsgItemType.DOC_SIGN_IMAGE:
                        // The list is created on the first sign image and reused for the following
                        // ones.
                        SignImages = SignImages ?? new List<PtnSignImage>();
                        // A missing or non-numeric SIGNSTATE header gives -1.
                        if (!int.TryParse(item.GetHeaderValue("SIGNSTATE"), out int sstate)) 
                            sstate = -1;
                        // SIGNERPOSNAME is preferred and POS is only a fallback; ToBlock writes
                        // the position back as SIGNERPOSNAME in both cases.
                        string? sposname = item.GetHeaderValue("SIGNERPOSNAME");
                        if (string.IsNullOrEmpty(sposname)) 
                            sposname = item.GetHeaderValue("POS");
                        var signImage = new PtnSignImage
                                        {
                                            SignState = sstate, Drfo = item.GetHeaderValue("DRFO"), 
                                            SignerName = item.GetHeaderValue("SIGNERNAME"), 
                                            SignerPosName = sposname, 
                                            Body = item.Body
                                        };
                        // sposname and sstate are reused here for the SIDE header; Side stays null
                        // unless the header is present and numeric, e.g. "2" sets Side to 2.
                        sposname = item.GetHeaderValue("SIDE");
                        if (!string.IsNullOrEmpty(sposname) && int.TryParse(sposname, out sstate))
                            signImage.Side = sstate;
                        SignImages.Add(signImage);
                        break;
                        
                    case EdiMsgItemType.DOC_ATTACHMENT:
                        AttachmentBody = AttachmentBody ?? new List<PtnDocFile>();
                        // BATCH and APTYPE headers fill GroupId and Type; ToBlock writes them back
                        // only when they are non-null.
                        AttachmentBody.Add(new PtnDocFile
                                           {
                                               Body = item.Body, 
                                               FileName = item.GetHeaderValue("FILENAME"), 
                                               GroupId = item.GetHeaderValueLong("BATCH"), 
                                               Type = item.GetHeaderValueLong("APTYPE")
                                           });
                        break;

                    case EdiMsgItemType.GOV_KVT:
                        GovKvt = GovKvt ?? new List<byte[]>();
                        // Each GOV receipt item adds one entry; its header is not read here, and
                        // ToBlock derives a new header from the receipt bytes.
                        GovKvt.Add(item.Body!);
                        break;

                    case EdiMsgItemType.MEDOC_KVT:
                        MedocKvt = item.Body;
                        break;

                    case EdiMsgItemType.EDI_KVT:
                        EdiKvt = item.Body;
                        break;

                    case EdiMsgItemType.OTHER_DOC:
                        OtherDocBody = item.Body;
                        break;

                    case EdiMsgItemType.OTHER_KVT:
                        OtherKvtBody = item.Body;
                        break;

                    // Package and template also keep their item header, which the other
                    // single-body kinds drop.
                    case EdiMsgItemType.DOC_PACKAGE:
                        DocPackage = item.Body;
                        DocPackageHeader = item.Header;
                        break;

                    case EdiMsgItemType.TEMPLATE:
                        Template = item.Body;
                        TemplateHeader = item.Header;
                        break;
                    
                    case EdiMsgItemType.ACTIONS:
                        // An empty ACTIONS body leaves Actions as before; otherwise the bytes are
                        // read through DocHrefActions and copied into a new list.
                        if (item.Body != null && item.Body.Length > 0)
                        {
                            var acts = new LibEdi.Service.Models.DocHref.DocHrefActions(null);
                            acts.FromBytes(item.Body);
                            Actions = acts.Actions?.ToList();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Сохранение в почтовый блок.
        /// </summary>
        /// <returns>Почтовый блок.</returns>
        public byte[] ToBlock()
        {
            // Items are written in a fixed order: actions, GOV body and receipts, MEDOC and EDI
            // receipts, MEDOC and EDI bodies, the other bodies, sign images, document image and
            // attachments.
            List<EdiMessageItem> parts = new List<EdiMessageItem>();
            // Actions are written only when the list has at least one entry; null and empty are
            // treated alike.
            if (Actions?.Any() == true)
                parts.Add(new EdiMessageItem
                          {
                              ItemType = EdiMsgItemType.ACTIONS, 
                              Body = new LibEdi.Service.Models.DocHref.DocHrefActions(Actions).ToBytes()
                          });
            // This and the single-body items below are added even when their body is null.
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.GOV_XML, Body = GovBody });
            if (GovKvt != null)
            {
                foreach (var kvt in GovKvt)
                {
                    // определяем тип квитка
                    Dictionary<string, string> kvtHeader = new Dictionary<string, string>();
                    if (UniCryptWrapper.Buffer_GetType(kvt) == VALRERELBuffType.BUF_TRANSPORTABLE)
                    {
                        var hdr = new MailHeader();
                        if (hdr.ParseBlock(kvt, out _))
                        {
                            // FINKVT is copied as FIN only when it has a value.
                            var fin = hdr.GetValue(MailHeader.HeaderKeys.FINKVT);
                            if (!string.IsNullOrEmpty(fin))
                                kvtHeader.Add("FIN", fin);
                            var result = hdr.GetValue(MailHeader.HeaderKeys.RESULT);
                            // RESULT marks the receipt as returned when it is non-empty and not
                            // "0" after trimming: " 0 " adds nothing, "5" adds RETURNED=1.
                            if (!string.IsNullOrEmpty(result) && result.Trim() != "0")
                                kvtHeader.Add("RETURNED", "1");
                            var kvtnum = hdr.GetValue(MailHeader.HeaderKeys.KVTNUM);
                            // The trimmed KVTNUM maps to OPERTYPE: 1 to 6, 2 to 7, 3 to 8, 4 to
                            // 35, and any other or missing value also to 6, so every receipt whose
                            // header parsed gets an OPERTYPE.
                            switch ((kvtnum ?? string.Empty).Trim())
                            {
                                case "1": kvtHeader.Add("OPERTYPE", "6"); break;
                                case "2": kvtHeader.Add("OPERTYPE", "7"); break;
                                case "3": kvtHeader.Add("OPERTYPE", "8"); break;
                                case "4": kvtHeader.Add("OPERTYPE", "35"); break;
                                default: kvtHeader.Add("OPERTYPE", "6"); break;
                            }
                        }
                    }
                    
                    // The receipt bytes are written unchanged; only the header is derived.
                    parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.GOV_KVT, Body = kvt, Header = kvtHeader});
                }
            }
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.MEDOC_KVT, Body = MedocKvt });
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.EDI_KVT, Body = EdiKvt });
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.MEDOC_XML, Body = MedocBody });
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.EDI_XML, Body = EdiBody });
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.OTHER_DOC, Body = OtherDocBody });
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.OTHER_KVT, Body = OtherKvtBody });
            parts.Add(new EdiMessageItem { ItemType = EdiMsgItemType.OTHER_KVT, Body = OtherKvtBody });
            if (SignImages != null)
            {
                foreach (var signImg in SignImages)
                {
                    // SIDE is left out of the initial header and added below only when Side is
                    // set; IsOwnerSign is not written at all.
                    var it = new EdiMessageItem 
                             { ItemType = EdiMsgItemType.DOC_SIGN_IMAGE, Body = signImg.Body,
                               Header = new Dictionary<string, string>{{"SIGNSTATE", signImg.SignState.ToString()},
                                                                       {"SIGNERNAME", signImg.SignerName},
                                                                       {"DRFO", signImg.Drfo},
                                                                       {"SIGNERPOSNAME", signImg.SignerPosName}}};
                    // With no image bytes, a picture is generated for the item only, leaving
                    // signImg.Body untouched: a stamp image from name and Drfo for the SignStamp
                    // state, otherwise an image of a fixed prefix plus the signer name.
                    if (it.Body == null || !it.Body.Any())
                    {
                        if (signImg.SignState == (int) DocSignState.SignStamp)
                            it.Body = LibEdi.Service.Models.PtnStamp.GetStampImageData(signImg.SignerName, signImg.Drfo);
                        else
                            it.Body = PtnImpl.GetImgFileBuffer(@"ЕП " + signImg.SignerName, 96);
                    }
                    if (signImg.Side != null)
                    {
                        it.Header.Add("SIDE", signImg.Side.Value.ToString());
                    }
                    parts.Add(it);
                }
            }
            // The document image is written only when ImageBody is set, and its FILENAME value may
            // be null.
            if (ImageBody != null)
                parts.Add(new EdiMessageItem
                          {
                              ItemType = EdiMsgItemType.DOC_IMAGE, Body = ImageBody.Body,
                              Header = new Dictionary<string, string>() {{"FILENAME", ImageBody.FileName}}
                          });
            if (AttachmentBody != null)
            {
                foreach (var body in AttachmentBody)
                {
                    // Each attachment gets FILENAME; BATCH and APTYPE appear only for non-null
                    // GroupId and Type, matching what FromBlock reads back.
                    var attHeader = new Dictionary<string, string>() {{"FILENAME", body.FileName}};
                    if (body.GroupId != null)
                        attHeader.Add("BATCH", body.GroupId.Value.ToString());
                    if (body.Type != null)
                        attHeader.Add("APTYPE", body.Type.Value.ToString());
                    parts.Add(new EdiMessageItem
                              {
                                  ItemType = EdiMsgItemType.DOC_ATTACHMENT, Body = body.Body,
                                  Header = attHeader
                              });
                }
            }

            byte[] block;
            using (MemoryStream ms = new MemoryStream())
            {
                // ToStream serializes all collected items, in list order, into one buffer.
                EdiMessage.ToStream(ms, parts);
                block = ms.ToArray();
            }
            
            // The block is replaced only when PackXmlLZMA reports success; otherwise the unpacked
            // bytes are returned.
            if (Packed.PackXmlLZMA(block, out var block2))
                block = block2;

            return block;
        }

        /// <summary>
        /// Освобождает ресурсы содержимого сообщения.
        /// </summary>
        public void Clear()
        {
            // Only these eight properties are reset; the text, sign image, other-body, package,
            // template, action and header properties keep their values.
            GovBody = null;
            MedocBody = null;
            EdiBody = null;
            ImageBody = null;
            AttachmentBody = null;
            GovKvt = null;
            MedocKvt = null;
            EdiKvt = null;
        }

        public bool IsEmptyMsg()
        {
            // True when no GOV, MEDOC, EDI or other body, text or receipt is present, with an
            // empty GovKvt list counting as absent. Images, sign images, attachments, package,
            // template and actions are not checked, so a message holding only those counts as
            // empty.
            return GovBody == null && string.IsNullOrEmpty(GovText)
                && MedocBody == null && MedocText == null
                && EdiBody == null && EdiText == null
                && (GovKvt == null || !GovKvt.Any())
                && MedocKvt == null
                && EdiKvt == null && EdiKvtText == null
                && OtherDocBody == null
                && OtherKvtBody == null;
        }
    }
    #endregion
}
