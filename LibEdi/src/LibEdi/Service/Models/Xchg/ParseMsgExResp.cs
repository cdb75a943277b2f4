/*
 * Extends a parsed message result with a list of additional documents, each holding its own
 * document and receipt parse results; a null list is left out of the JSON.
 */
using Edi.Models;
using Edi.Models.Xchg;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LibEdi.Service.Models.Xchg
{
    public class ParseMsgExResp : ParseMsgResp
    {
        /// <summary>
        /// Лист додаткових документів
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<ParseMsgExAddDoc> AddDoc { get; set; }

        public ParseMsgExResp()
        {
        }

        /// <summary>
        /// Створити екземпляр класу ParseMsgEx на основі ParseMsgResp екземпляра
        /// </summary>
        /// <param name="resp"></param>
        public ParseMsgExResp(ParseMsgResp resp)
        {
            // Properties are copied one by one, so a property of ParseMsgResp not listed here
            // keeps its default in the copy. Reference-type values are shared with the source, not
            // cloned, and a null resp throws.
            MsgDate = resp.MsgDate;
            Text = resp.Text;
            Signers = resp.Signers;
            FileName = resp.FileName;
            Edrpou = resp.Edrpou;
            Dept = resp.Dept;
            RcvEdrpou = resp.RcvEdrpou;
            RcvDept = resp.RcvDept;
            Result = resp.Result;
            KvtNum = resp.KvtNum;
            FinKvt = resp.FinKvt;
            HasTransHeader = resp.HasTransHeader;
            StType = resp.StType;
            DocRegNum = resp.DocRegNum;
            DocRegDateTime = resp.DocRegDateTime;
            SignedBuf = resp.SignedBuf;
            IsZipContent = resp.IsZipContent;
            // FromBase is called last with the same source; AddDoc stays null until the caller
            // fills it.
            FromBase(resp);
        }
    }
}
