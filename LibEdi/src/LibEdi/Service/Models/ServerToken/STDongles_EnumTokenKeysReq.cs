/*
 * Names the token whose keys should be enumerated; validation always passes.
 */
using Edi.Models;

namespace LibEdi.Service.Models.ServerToken
{
    public class STDongles_EnumTokenKeysReq : STValidModelBase
    {
        public UADongleId Id { get; set; }
    }
}
