// Namespaces that files import and that hold none of the types they use here.
namespace Edi.InternalApi
{
}

namespace Edi.ExternalApi
{
}

namespace Edi.Models.GovPrgSign
{
}

namespace Edi.Models.ServerToken
{
}

namespace Edi.Models.PtnTmpl
{
}

namespace Edi.Models.Ptn
{
}

namespace LibEdi.Service.SDAPI.DocInfo
{
}

namespace LibEdi.Crypto
{
}

namespace MELVILIA.Config.Model
{
}

namespace MeDoc.ZVIT
{
}
