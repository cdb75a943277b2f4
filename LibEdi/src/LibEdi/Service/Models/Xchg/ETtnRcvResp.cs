using System;
using System.Collections.Generic;
using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    public class ETtnRcvResp : ResponseBase
    {
        /// <summary>
        /// True when more events remain; repeat the request with the next cursor to fetch them.
        /// </summary>
        public bool HasMore { get; set; }

        public List<ETtnRcvListItem> Items { get; set; }
    }

    /// <summary>
    /// One event from the register feed; Body holds the object data when it is present.
    /// </summary>
    public class ETtnRcvListItem : ResponseBase
    {
        /// <summary>
        /// ЕДРПОУ отправителя события
        /// </summary>
        public string ActorEdrpou { get; set; }

        /// <summary>
        /// Внутренний идентификатор документа ЭР, к которому относится событие
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Тип события
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        /// Внутренний идентификатор события
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Внутренний идентификатор объекта, к которому относится событие
        /// </summary>
        public string ObjectId { get; set; }

        /// <summary>
        /// Статус электронного реквизита
        /// </summary>
        public string ObjectState { get; set; }

        /// <summary>
        /// Тип электронного реквизита, к которому относится событие
        /// </summary>
        public string ObjectType { get; set; }

        /// <summary>
        /// Kept as the raw string sent by the service; no date parsing is done here.
        /// </summary>
        public string Timestamp { get; set; }

        public string MimeType { get; set; }

        /// <summary>
        /// Тип связанного с событием электронного реквизита
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Полный путь к HTTP-ресурсу получения объекта данных электронного реквизита
        /// </summary>
        public string Url { get; set; }

        public byte[] Body { get; set; }
    }
}
