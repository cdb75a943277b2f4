/*
 * Response carrying an array of id strings in IdList.
 */
namespace Edi.Models.Xchg
{
    public class GetPrgIdResp : ResponseBase
    {
        public string[] IdList { get; set; }
    }
}
