/*
 * Template lookup contracts: ITmplResolver finds templates by char code, version or DocTmpl, and
 * ITmplRespDataResolver reads a TmplResp body either packed or unpacked.
 */
namespace Edi.Models.Xchg
{
  public interface ITmplRespDataResolver
  {
    string  GetPackedBody(TmplResp tmplResp);
    byte[]  GetUnpackedBody(TmplResp tmplResp);
  }
  public interface ITmplResolver
  {
    bool TempPeriod { get; }
    GetTmplByCharCodeResp  GetTmplByCharCode(string charCode, string ownerEdrpou);
    GetTmplByVersionResp   GetTmplByVersion(string version);
    TmplResp GetTempalte(DocTmpl docTmpl);
  }
}
