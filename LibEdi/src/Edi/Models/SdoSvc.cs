/*
 * Declares the message exchange service contract and two enums that go with it. ReceiveList
 * returns messages along with a moreMessages flag and a version number, while TransBlock and
 * SendBlock pass raw byte blocks keyed by an id. The template calls fetch XML by version or a
 * message by global id, and the web document calls send, link or receive documents along with
 * their kvt lists. Results come back in mixed forms (ResponseBase, int codes with outs, byte
 * arrays, void with outs), so each caller must check its method's form.
 */
using Edi.Models.Xchg;
using System;
using System.Collections.Generic;

namespace Edi.Models
{
  public enum TmplGlobalAccess
  {
    Everyone = 1,
    Owner    = 2
  }

  /// <summary>
  /// Passed to CanUseGovRk; the values are fixed at 0, 1 and 2.
  /// </summary>
  public enum MePrgType
  {
    Me1C      = 0,
    MeAPI     = 1,
    LannoTec  = 2,
  }

  public interface ISdoSvc
  {
    IEnumerable<SdoMessage>  ReceiveList(byte[] id, byte[] cmd, out bool moreMessages, out long sdoLastVer);
    byte[]  TransBlock(byte[] id, byte[] block);
    SdoResultResponse SendBlock(byte[] id, byte[] block);
    void GetTemplates(long TmplVer, out byte[] xml);
    void GetTemplateData(string pGlobalId, out byte[] ediMessage);

    bool CanUseGovRk(string orgEdrpou, MePrgType prgType);
    ResponseBase SdoSendUrl(byte[] signedId, byte[] messageOut, IEnumerable<SdoContact> contactList, out string textError, out long verData, out string urlDoc);
    ResponseBase SdoSendWebDoc(string docId, IEnumerable<SdoContact> mailList, out string urlLink);
    ResponseBase SdoReceiveWebDoc(string docId, out byte[] docData, out byte[][] docDataKvtList, out DateTime timeToStore, out long verData);
    ResponseBase SdoReceiveWebDocKvtSnd(string docId, string edrpou, out byte[] docData, out byte[][] docDataKvtList, out DateTime timeToStore, out long verData);
    int    SdoPublishGlobalTemplate(byte[] ediMessage, out byte[] xmlRes);
    long   SdoGetDbId();
    int    SdoGetPrgId( string edrpou, string prgType, out string[] prgId );
    int    SdoSendETTN(byte[] header, string commandIn, byte[] doc, string type, out int httpStatusCode, out string textResult, out string command);
    int    SdoReceiveETTN(byte[] header, string type, string urlparams, string body, out int httpStatusCode, out string textResult, out string command);

    ResponseBase DonwloadByUrl(string url, string token, out byte[] data);

}
}
