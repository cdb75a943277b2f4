/*
 * Serializable list of CertKeyListItemEx entries that adds no members of its own.
 */
using System.Collections.Generic;

namespace Edi.Models.Xchg
{
    [System.Serializable]
    public class CertKeyListEx : List<CertKeyListItemEx>
    {
    }

}
