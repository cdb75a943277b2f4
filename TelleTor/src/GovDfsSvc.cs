/*
 * Implements IGovDfsSvc by packing each call's arguments into a request model and passing it to
 * FdMainApi, always with a null first argument. Any out values are copied from the response. The
 * response itself is returned as a ResponseBase, so the caller reads the call's status from its
 * code.
 */
using Edi.Models;
using Edi.Models.Xchg;

namespace TelleTor
{
    class GovDfsSvc : IGovDfsSvc
    {
        public ResponseBase DfsDelete(byte[] signedMsgId)
        {
            var req = new LibEdi.Service.Models.XWDfsDeleteReq() { SignedMsgId = signedMsgId };
            return FdMainApi.DfsDelete(null, req);
        }

        public ResponseBase DfsGetMessagesEx(byte[] signedEDRPOU, string senderEmail, out string[] messagesList)
        {
            var req = new LibEdi.Service.Models.XWDfsGetMessagesExReq() { SignedEDRPOU = signedEDRPOU, SenderEmail = senderEmail };
            var resp = FdMainApi.DfsGetMessagesEx(null, req);
            // The out value is copied whether or not the call succeeded, so callers should trust
            // it only after checking the returned code.
            messagesList = resp.MessagesList;
            return resp;
        }

        public ResponseBase DfsReceive(byte[] signedMsgId, out string fileName, out byte[] messageData)
        {
            var req = new LibEdi.Service.Models.XWDfsReceiveReq() { SignedMsgId = signedMsgId };
            var resp = FdMainApi.DfsReceive(null, req);
            fileName = resp.FileName;
            messageData = resp.MessageData;
            return resp;
        }

        public ResponseBase DfsSend(string fileName, string senderEMail, byte[] data)
        {
            var req = new LibEdi.Service.Models.XWDfsSendReq() { FileName = fileName, SenderEMail = senderEMail, Data = data };
            return FdMainApi.DfsSend(null, req);
        }
    }
}
