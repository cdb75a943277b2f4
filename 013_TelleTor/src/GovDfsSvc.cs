/*
 * Implements IGovDfsSvc as a thin pass-through to FdMainApi. Each method builds the matching
 * request from its arguments and calls FdMainApi with null as the first argument. It then copies
 * any result fields into out parameters and returns the response as ResponseBase. No state is kept
 * between calls.
 */
using Edi.Models;
using LibEdi;
using LibEdi.Models;
using Edi.Models.Xchg;
using Edi.Models.Adapters;
using LibEdi.Service.Models;

namespace TelleTor
{
  class GovDfsSvc : IGovDfsSvc
  {
    public ResponseBase DfsDelete(byte[] signedMsgId)
    {
      // DfsDelete and DfsSend have no out data, so they return the FdMainApi response directly.
      return FdMainApi.DfsDelete(null, new XWDfsDeleteReq()
      {
        SignedMsgId = signedMsgId
      });
    }

    public ResponseBase DfsGetMessagesEx(byte[] signedEDRPOU, string senderEmail, out string[] messagesList)
    {
      var res= FdMainApi.DfsGetMessagesEx(null, new XWDfsGetMessagesExReq()
      {
        SignedEDRPOU = signedEDRPOU,
        SenderEmail = senderEmail
      });
      messagesList = res.MessagesList;
      return res;
    }

    public ResponseBase DfsReceive(byte[] signedMsgId, out string fileName, out byte[] messageData)
    {
      var res = FdMainApi.DfsReceive(null, new XWDfsReceiveReq() { SignedMsgId = signedMsgId });
      fileName = res.FileName;
      messageData= res.MessageData;
      return res;
    }

    public ResponseBase DfsSend(string fileName, string senderEMail, byte[] data)
    {
      return FdMainApi.DfsSend(null, new XWDfsSendReq()
      {
        FileName = fileName,
        SenderEMail = senderEMail,
        Data = data
      });
    }
  }
}
