using Edi.Models.Xchg;

namespace LibEdi.Service.Models.Xchg
{
    /// <summary>
    /// Result of the template period check.
    /// </summary>
    public class RtfTmplTempPeriodResp: ResponseBase
    {
        /// <summary>
        /// True - template in temp period
        /// </summary>
        public bool TempPeriod { get; set; }
    }
}
