/*
 * Names the single token whose information is requested; always valid.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STDongles_GetTokenInfoReq : STValidModelBase
    {
        public UADongleId Id { get; set; }
    }
}
