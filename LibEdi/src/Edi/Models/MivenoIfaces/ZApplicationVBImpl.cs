/*
 * Declares an empty internal class with no members or behavior.
 */
using MELVILIA.Document.Script.VB;
using MELVILIA.Document;
using MELVILIA.Document.MetaInfo;

namespace Edi.Models.MivenoIfaces {
class ZApplicationVBImpl {
}

} //End of namespace
