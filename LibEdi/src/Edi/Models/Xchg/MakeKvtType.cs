/*
 * Kinds of receipt to make; Send sits at 100, apart from the contiguous 1 to 8.
 */
namespace Edi.Models.Xchg
{
  public enum MakeKvtType
  {
    Received        = 1,
    Accept          = 2,
    Reject          = 3,
    Revoke          = 4,
    SignHref        = 5,
    SendHref        = 6,
    HrefApproved    = 7,
    HrefNotApproved = 8,
    Send            = 100,
  }
}
