/*
 * Describes sending a named file, listing messages, and receiving or deleting one message by a
 * signed message id, each returning a ResponseBase.
 */
using Edi.Models.Xchg;

namespace Edi.Models
{
  public interface IGovDfsSvc
  {
    ResponseBase    DfsSend(string fileName, string senderEMail, byte[] data);
    ResponseBase    DfsGetMessagesEx(byte[] signedEDRPOU, string senderEmail, out string[] messagesList);
    ResponseBase    DfsReceive(byte[] signedMsgId, out string fileName, out byte[] messageData);
    ResponseBase    DfsDelete(byte[] signedMsgId);
  }
}
