/*
 * Serializable list of CertKeyListItem entries that adds no members of its own.
 */
using System.Collections.Generic;

namespace Edi.Models.Xchg
{
    [System.Serializable]
    public class CertKeyList : List<CertKeyListItem>
    {
    }

}
