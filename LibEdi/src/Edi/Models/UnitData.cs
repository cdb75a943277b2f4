using System;
using System.Collections.Generic;
using System.Net;
using Edi.Models.Xchg;
using LibEdi;
using Newtonsoft.Json;

namespace Edi.Models
{
    /// <summary>
    /// What the unit-data service (unitdata: URL_UNITDATA, KeyUnitData) knows of an organisation:
    /// whether it takes documents directly ("friend") and its e-mails for links. With ProdUnitData
    /// 0 the check is off and every receiver takes documents directly.
    /// </summary>
    public class UnitData
    {
        class UnitInfo
        {
            public bool Known { get; set; }
            public List<UnitEmail> Emails { get; set; }
        }

        class UnitEmail
        {
            public string Encr { get; set; }
            public string Guid { get; set; }
        }

        readonly MeCallCtx _Ctx;

        public UnitData(MeCallCtx mc) { _Ctx = mc; }

        /// <summary>The service's record of the unit; null when it can't be asked.</summary>
        UnitInfo Get(string edrpou, string dept)
        {
            UnitDataConfig cfg = Cfg.UnitData;
            try
            {
                using (var wc = new ServiceWebClient())
                {
                    wc.Headers["Key"] = cfg.KeyUnitData;
                    wc.Encoding = System.Text.Encoding.UTF8;
                    string url = cfg.URL_UNITDATA.TrimEnd('/') + "/unit?edrpou=" + Uri.EscapeDataString(edrpou ?? "")
                        + "&dept=" + Uri.EscapeDataString(dept ?? "");
                    return JsonConvert.DeserializeObject<UnitInfo>(wc.DownloadString(url));
                }
            }
            catch (WebException ex)
            {
                EdiLogger.LogException("UnitData.Get", ex);
                return null;
            }
        }

        /// <summary>
        /// Whether the receiver takes documents directly. One the service can't tell of is taken as
        /// one, so a document is not held back by a failed check.
        /// </summary>
        public bool CheckFriendOrFoe(string edrpou, string dept, string name, List<PtnSendNotifyContact> contacts)
        {
            if (Cfg.UnitData.ProdUnitData == 0)
                return true;
            UnitInfo u = Get(edrpou, dept);
            return u == null || u.Known;
        }

        /// <summary>The organisation's e-mails: encrypted address and its id.</summary>
        public List<Tuple<string, string>> GetOrgEmailsGuid(string edrpou, string dept)
        {
            var res = new List<Tuple<string, string>>();
            UnitInfo u = Cfg.UnitData.ProdUnitData == 0 ? null : Get(edrpou, dept);
            if (u?.Emails != null)
                foreach (UnitEmail e in u.Emails)
                    res.Add(Tuple.Create(e.Encr, e.Guid));
            return res;
        }
    }
}
