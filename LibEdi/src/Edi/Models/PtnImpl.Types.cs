/*
 * Nested types of PtnImpl: a received message paired with a sort number, a set of optional fields
 * describing a document to send with its route and contacts, and an enum of receipt kinds.
 */
using System.Collections.Generic;
using Edi.Models.Xchg;
#nullable enable
namespace Edi.Models
{
    public partial class PtnImpl
    {
        private partial class ReceivedSortData
        {
            public ReceivedSortData(PtnRcvMessage msg, int sortNum)
            {
                Msg = msg;
                SortNum = sortNum;
            }
        }

        public class XmlSendInfo
        {
            public string? CharCode;
            public string? DocName;
            public string? DocDate;
            public string? DocNumber;
            public string? ContactEmail;
            public string? ExpressNotif;
            public string? GlobalTmplId;
            public List<RtfDocRouteRecord>? Route;
            public List<PtnSendNotifyContact>? DocContacts;
        }

        /// <summary>
        /// Each member has an explicit number, so adding or reordering members leaves existing
        /// values unchanged.
        /// </summary>
        public enum MailKvtType
        {
            Received = 0,
            NotAccepted = 1,
            Accepted = 2,
            SignAll = 3,
            Approved = 4,
            NotApproved = 5,
            Blocked = 6,
            Send = 100,
            SignPartner = 101,
            SendForAdditionalSign = 102,
        }
    }
}
