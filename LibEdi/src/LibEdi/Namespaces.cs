// Namespaces that files import and that hold none of the types they use here.
namespace LibEdi.Service.TmplIndex
{
}

namespace LibEdi.Xchg
{
}

namespace LibEdi.Tgr
{
}

namespace Edi.Models.Ocsp
{
}
