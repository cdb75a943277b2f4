/*
 * Connects service request objects to native crypto calls and to remote government exchange
 * services. The static methods of UniCryptSrvReq unpack a request DTO and call the matching method
 * on UniCryptWrapper.CryptSrvReq. They then copy the return code and out values into a response
 * DTO. Its instance methods call the native UCLCTX_* entry points directly, most of them first
 * asking for a buffer size and then filling a buffer of that size. XchgWebServicesPxy does the
 * same unpack, call and repack for the DFS, RK and SDO services, opening a new service object
 * inside a using block for each call so it is disposed before the response is returned. It also
 * downloads a URL through the configured proxy.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using LibEdi;
using static LibEdi.Cfg;
using LibEdi.Service.Models;
using LibEdi.Service.Models.CryptSrv;
using LibEdi.Service.Models.ServerToken;
using LibEdi.Service.Models.Xchg;
using Edi.Models;
using Edi.Models.Xchg;

namespace Edi
{
  /// <summary>
  /// Прокси для интерфейса UniCryptWrapper
  /// </summary>
  internal class UniCryptSrvReq : IUniCryptSrvReq
  {
    /// <summary>
    /// Forwards the target certificate, host, port and timeout to UniCryptWrapper.CryptSrvReq and
    /// copies the result code and the four out values into the response, whatever the code is, so
    /// callers must check Result before reading the other fields.
    /// </summary>
    public static CSRequestOCSPResp CTX_RequestOCSP(MeCallCtx mc, CSRequestOCSPReq req)
    {
      var res = new CSRequestOCSPResp();
      res.Result = UniCryptWrapper.CryptSrvReq.CTX_RequestOCSP(req.TargetCert,
                                                               out var response,
                                                               out var responseInfo,
                                                               out var certInfo,
                                                               out var wsaResponse,
                                                               req.Host,
                                                               req.Port,
                                                               req.Timeout);
      res.Response = response;
      res.ResponseInfo = responseInfo;
      res.CertInfo = certInfo;
      res.WSAResponse = wsaResponse;
      return res;
    }
    /// <summary>
    /// Queries the OCSP status of one certificate in two native passes: the first passes a null
    /// output buffer to learn the response length, the second fills a buffer of that length. It
    /// returns the native code, where 0 means success; after a failure on either pass, response,
    /// responseInfo and certInfo are null.
    /// </summary>
    public unsafe int CTX_RequestOCSP(
      byte[] targetCert,
      out byte[] response,
      out CtxUaOcspBasicResponseInfo responseInfo,
      out CtxUaOcspCertInfo certInfo,
      out int WSAResponse,
      string host,
      int port,
      int timeout)
    {
      int res;
      // A one-element array, because exactly one target certificate is checked.
      var apCerts = new UARecord[1];
      // The native call fills these two structs; the same instances are passed to both passes, so
      // the values mapped below are those from the second pass.
      var uaResInfo = new UAOCSPBasicResponseInfo();
      var uaCertInfo = new UAOCSPCertInfo();
      // Outs are cleared first so that every failure path returns null or zero values.
      response = null;
      responseInfo = null;
      certInfo = null;
      WSAResponse = 0;

      // Pins targetCert so its address cannot move while native code reads it; the pointer stored
      // in apCerts[0] is valid only inside this block, which is why both native calls sit here. A
      // null targetCert throws at targetCert.Length.
      fixed (byte* pCert = targetCert)
      {
        apCerts[0].data = (IntPtr)pCert;
        apCerts[0].datalen = targetCert.Length;
        var responseLen = 0;

        // Size query: with a null output buffer the native call only writes the required length
        // into responseLen.
        res = UniCryptWrapper.UCLCTX_RequestOCSP.Invoke(apCerts, apCerts.Length, null, 0, null, 0, null, null,
                                                        ref responseLen, ref uaResInfo, ref uaCertInfo, ref WSAResponse,
                                                        host, port, 10);

        if (res == 0)
        {
          // Buffer sized from the first pass, e.g. responseLen 1500 gives a 1500-byte array.
          response = new byte[responseLen];

          // Second pass writes the response into the buffer and updates responseLen with the byte
          // count actually written.
          res = UniCryptWrapper.UCLCTX_RequestOCSP.Invoke(apCerts, apCerts.Length, null, 0, null, 0, null, response,
                                                          ref responseLen, ref uaResInfo, ref uaCertInfo, ref WSAResponse,
                                                          host, port, 10);

          if (res == 0)
          {
            // Trims the array when fewer bytes were written, e.g. 1500 allocated and 1480 written
            // gives a 1480-byte array; Array.Resize copies into a new array.
            if (response.Length != responseLen)
              Array.Resize(ref response, responseLen);

            // The two info objects are built only when both passes return 0; the dates come from
            // the structs' Get* accessors.
            responseInfo = new CtxUaOcspBasicResponseInfo
            {
              Status = uaResInfo.status,
              ProducedAt = uaResInfo.GetProducedAt,
              Nonce = uaResInfo.nonce,
              SignerKeyIdentifier = uaResInfo.signerKeyIdentifier,
              SignerSubject = uaResInfo.signerSubject
            };
            certInfo = new CtxUaOcspCertInfo
            {
              CertStatus = uaCertInfo.certStatus,
              CrlReason = uaCertInfo.crlReason,
              RevocationDate = uaCertInfo.GetRevocationDate,
              ThisUpdate = uaCertInfo.GetThisUpdate,
              CertID = uaCertInfo.certID,
              IssuerNameHash = uaCertInfo.issuerNameHash,
              IssuerKeyHash = uaCertInfo.issuerKeyHash
            };
          }
          else
          {
            // Drops the buffer so a failed second pass never hands back partly filled data.
            response = null;
          }
        }
      }
      // The code from the last native call made, 0 only when both passes succeeded.
      return res;
    }

    /// <summary>
    /// Forwards the request bytes, host, port and timeout to UniCryptWrapper.CryptSrvReq and copies
    /// the code, timestamp and socket result into the response.
    /// </summary>
    public static CSRequestTimestampExtResp CTX_RequestTimestampExt(MeCallCtx mc, CSRequestTimestampExtReq req)
    {
      var res = new CSRequestTimestampExtResp();
      res.Result = UniCryptWrapper.CryptSrvReq.CTX_RequestTimestampExt(req.Request,
                                                                       out var timestamp,
                                                                       out var wsaResponse,
                                                                       req.Host,
                                                                       req.Port,
                                                                       req.Timeout);
      res.Timestamp = timestamp;
      res.WSAResponse = wsaResponse;
      return res;
    }
    /// <summary>
    /// Gets a timestamp in two native passes, like the OCSP query: a size query with a null buffer,
    /// then a fill. It returns early with timestamp null if the size query fails; request must not
    /// be null because request.Length is read first.
    /// </summary>
    public int CTX_RequestTimestampExt(
      byte[] request,
      out byte[] timestamp,
      out int WSAResponse,
      string host,
      ushort port,
      int timeout)
    {
      int res;
      var resSize = 0;
      timestamp = null;
      // A null output buffer with resSize 0 asks the native call only for the required size.
      res = UniCryptWrapper.UCLCTX_RequestTimestampExt.Invoke(request, request.Length, null, ref resSize, IntPtr.Zero,
                                                              out WSAResponse, host, port, timeout);
      if (res != 0)
        return res;
      // Allocates the size reported by the first pass.
      timestamp = new byte[resSize];
      res = UniCryptWrapper.UCLCTX_RequestTimestampExt.Invoke(request, request.Length, timestamp, ref resSize, IntPtr.Zero,
                                                              out WSAResponse, host, port, timeout);
      // Trims only on success; on a non-zero code the allocated array is still returned, so
      // callers must check the code before using timestamp.
      if (res == 0 && resSize != timestamp.Length)
        Array.Resize(ref timestamp, resSize);
      return res;
    }

    /// <summary>
    /// Forwards user id, key id, CMP host and port to UniCryptWrapper.RequestCMP and returns its
    /// code and certificate bytes.
    /// </summary>
    public static CSRequestCMPResp RequestCMP(MeCallCtx mc, CSRequestCMPReq req)
    {
      var res = new CSRequestCMPResp();
      res.Result = UniCryptWrapper.RequestCMP(req.UserId,
                                              req.KeyId,
                                              req.CmpHost,
                                              req.CmpPort,
                                              out var cert);
      res.Cert = cert;
      return res;
    }
    /// <summary>
    /// Requests a certificate over CMP for a key: it preallocates unmanaged result buffers, calls
    /// the native function with no token, copies the first returned record into cert and frees the
    /// buffers.
    /// </summary>
    public int RequestCMP(long userId, string keyId, string cmpHost, int cmpPort, out byte[] cert)
    {
      int res;
      var uaKeyId = keyId;
      // No token is passed: a null string with length 0.
      string uaTk = null;
      var uaTkLen = 0;
      // The URL is built from user id, host and port by MakeUrl; the port is also passed
      // separately to the native call.
      var userUrl = UniCryptWrapper.MakeUrl(userId, cmpHost, cmpPort);
      // resCount goes in as the capacity of decRes and is passed by ref, so the native call can
      // report how many records it filled.
      var resCount = 1;
      var decRes = new UARecord[resCount];
      var declinedCerts = 0;
      cert = null;
      for (var i = 0; i < resCount; i++)
      {
        // Each record gets a fixed 10240-byte buffer that the native code writes into; the caller
        // owns this memory.
        decRes[i].datalen = 10240;
        // Unmanaged memory has an address that does not move, and it must be released with
        // FreeHGlobal below.
        decRes[i].data = System.Runtime.InteropServices.Marshal.AllocHGlobal(decRes[i].datalen);
      }

      res = UniCryptWrapper.UCLCTX_RequestCMP.Invoke(uaKeyId,
                                                     uaTk,
                                                     uaTkLen,
                                                     decRes,
                                                     ref resCount,
                                                     ref declinedCerts,
                                                     userUrl,
                                                     cmpPort,
                                                     10);
      // Copies only on success with at least one record returned; otherwise cert stays null.
      if (res == 0 && resCount > 0)
      {
        // The copy length is whatever decRes[0].datalen holds after the native call.
        cert = new byte[decRes[0].datalen];
        System.Runtime.InteropServices.Marshal.Copy(decRes[0].data, cert, 0, cert.Length);
      }

      // Frees every buffer allocated above, whatever the result; it loops over the array rather
      // than resCount, so a count changed by the native call cannot skip a buffer.
      foreach (var it in decRes)
        System.Runtime.InteropServices.Marshal.FreeHGlobal(it.data);

      return res;
    }
  }

  /// <summary>
  /// Прокси для интерфейса Gov DFS
  /// </summary>
  public static class XchgWebServicesPxy
  {
    /// <summary>
    /// Sends a file with a sender email to DFS and returns the service's ResponseBase unchanged.
    /// </summary>
    public static ResponseBase DfsSend(MeCallCtx mc, XWDfsSendReq req)
    {
      using (var svc = new GovDfsSvc())
        return svc.DfsSend(req.FileName,
                           req.SenderEMail,
                           req.Data);
    }

    /// <summary>
    /// Gets the message list for a signed EDRPOU and sender email; Code and Message come from the
    /// service result and the list from its out parameter.
    /// </summary>
    public static XWDfsGetMessagesExResp DfsGetMessagesEx(MeCallCtx mc, XWDfsGetMessagesExReq req)
    {
      using (var svc = new GovDfsSvc())
      {
        var res = new XWDfsGetMessagesExResp();
        var serRes = svc.DfsGetMessagesEx(req.SignedEDRPOU,
                                          req.SenderEmail,
                                          out var messagesList);
        res.Code = serRes.Code;
        res.Message = serRes.Message;
        res.MessagesList = messagesList;
        return res;
      }
    }

    /// <summary>
    /// Receives one message by its signed id and returns its file name and data with the service's
    /// Code and Message.
    /// </summary>
    public static XWDfsReceiveResp DfsReceive(MeCallCtx mc, XWDfsReceiveReq req)
    {
      using (var svc = new GovDfsSvc())
      {
        var res = new XWDfsReceiveResp();
        var serRes = svc.DfsReceive(req.SignedMsgId,
                                    out var fileName,
                                    out var messageData);
        res.Code = serRes.Code;
        res.Message = serRes.Message;
        res.FileName = fileName;
        res.MessageData = messageData;
        return res;
      }
    }

    /// <summary>
    /// Deletes one message by its signed id and returns the service result unchanged.
    /// </summary>
    public static ResponseBase DfsDelete(MeCallCtx mc,  XWDfsDeleteReq req)
    {
      using (var svc = new GovDfsSvc())
        return svc.DfsDelete(req.SignedMsgId);
    }

    /// <summary>
    /// Posts RK documents; ErrorDocIdx is taken as-is from the service's out value.
    /// </summary>
    public static XWRkPostResp RkPost(MeCallCtx mc, XWRkPostReq req)
    {
      using (var svc = new GovDfsRkSvc())
      {
        var res = new XWRkPostResp();
        var resSvc = svc.RkPost(req.SenderEDRPOU, req.SenderDept, req.DocsType, req.Docs, out var errIdx);
        res.Code = resSvc.Code;
        res.Message = resSvc.Message;
        res.ErrorDocIdx = errIdx;
        return res;
      }
    }

    /// <summary>
    /// Lists RK entries for a recipient and department; ProcAllDepts is forwarded unchanged.
    /// </summary>
    public static XWRkListResp RkList(MeCallCtx mc, XWRkListReq req)
    {
      using (var svc = new GovDfsRkSvc())
      {
        var res = new XWRkListResp();
        var resSrv = svc.RkList(req.RecipientEDRPOU, req.RecipientDept, req.ProcAllDepts, out var rkList);
        res.Code = resSrv.Code;
        res.Message = resSrv.Message;
        res.List = rkList;
        return res;
      }
    }

    /// <summary>
    /// Loads RK documents for a recipient using the CA name and certificate given, returning the
    /// documents and the service's RestPreset value.
    /// </summary>
    public static XWRkLoadResp RkLoad(MeCallCtx mc, XWRkLoadReq req)
    {
      using (var svc = new GovDfsRkSvc())
      {
        var res = new XWRkLoadResp();
        var resSrv = svc.RkLoad(req.RecipientEDRPOU,
                                req.List,
                                req.CaName,
                                req.Cert,
                                out var restPreset,
                                out var rkOutData);
        res.Code = resSrv.Code;
        res.Message = resSrv.Message;
        res.RestPreset = restPreset;
        res.Docs = rkOutData;
        return res;
      }
    }

    /// <summary>
    /// Marks RK documents and returns the index the service reports.
    /// </summary>
    public static XWRkMarkResp RkMark(MeCallCtx mc, XWRkMarkReq req)
    {
      using (var svc = new GovDfsRkSvc())
      {
        var res = new XWRkMarkResp();
        var svcRes = svc.RkMark(req.Docs,
                                out var idx);
        res.Code = svcRes.Code;
        res.Message = svcRes.Message;
        res.ErrorDocIdx = idx;
        return res;
      }
    }

    /// <summary>
    /// Takes the listener context instead of a request DTO and fills only Cert; Code and Message
    /// are not set.
    /// </summary>
    public static XWGetDFSRkCertResp GetDFSRkCert(MeCallCtx mc, HttpListenerContext ctx)
    {
      using (var svc = new GovDfsRkSvc())
      {
        return new XWGetDFSRkCertResp
        {
          Cert = svc.GetDFSRkCert()
        };
      }
    }

    /// <summary>
    /// Sets the list, the more-messages flag and the last version from the SDO service; no Code or
    /// Message is set.
    /// </summary>
    public static XWSdoReceiveListResp SdoReceiveList(MeCallCtx mc, XWSdoReceiveListReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var res = new XWSdoReceiveListResp();
        var list = svc.ReceiveList(req.Id, req.Cmd, out var moreMess, out var ver);
        res.List = list;
        res.MoreMessages = moreMess;
        res.SdoLastVer = ver;
        return res;
      }
    }

    /// <summary>
    /// Passes a block through TransBlock and returns the block the service gives back.
    /// </summary>
    public static XWSdoTransBlockResp SdoTransBlock(MeCallCtx mc, XWSdoTransBlockReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var block = svc.TransBlock(req.Id, req.Block);
        return new XWSdoTransBlockResp
        {
          Block = block
        };
      }
    }

    /// <summary>
    /// Sends a block and copies the service's Code, Message and Result.
    /// </summary>
    public static XWSdoSendBlockResp SdoSendBlock(MeCallCtx mc, XWSdoSendBlockReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var svcRes = svc.SendBlock(req.Id, req.Block);
        return new XWSdoSendBlockResp
        {
          Code = svcRes.Code,
          Message = svcRes.Message,
          Result = svcRes.Result
        };
      }
    }

    /// <summary>
    /// Only Xml is filled from the out parameter of GetTemplates.
    /// </summary>
    public static XWSdoGetTemplatesResp SdoGetTemplates(MeCallCtx mc, XWSdoGetTemplatesReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var res = new XWSdoGetTemplatesResp();
        svc.GetTemplates(req.TmplVer, out var xml);
        res.Xml = xml;
        return res;
      }
    }

    /// <summary>
    /// Only Xml is filled, taken from GetTemplateData for the given global id.
    /// </summary>
    public static XWSdoGetTemplateDataResp SdoGetTemplateData(MeCallCtx mc, XWSdoGetTemplateDataReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var res = new XWSdoGetTemplateDataResp();
        svc.GetTemplateData(req.GlobalId, out var xml);
        res.Xml = xml;
        return res;
      }
    }

    /// <summary>
    /// Returns whatever CanUseGovRk reports for the organisation and program type.
    /// </summary>
    public static XWSdoCanUseGovRkResp SdoCanUseGovRk(MeCallCtx mc, XWSdoCanUseGovRkReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var res = svc.CanUseGovRk(req.OrgEdrpou, req.PrgType);
        return new XWSdoCanUseGovRkResp
        {
          Result = res
        };
      }
    }

    /// <summary>
    /// Copies Code and Message from the service result and the error text, version data and
    /// document URL from its out parameters.
    /// </summary>
    public static XWSdoSendUrlResp SdoSendUrl(MeCallCtx mc, XWSdoSendUrlReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var svcRes =  svc.SdoSendUrl(req.SignedId, req.MessageOut, req.ContactList, out var errText, out var verData,
                                     out var UrlDoc);
        return new XWSdoSendUrlResp
        {
          Code = svcRes.Code,
          Message = svcRes.Message,
          TextError = errText,
          VerData = verData,
          UrlDoc = UrlDoc
        };
      }
    }

    /// <summary>
    /// Sends a web document to a mail list and returns the document URL with Code and Message.
    /// </summary>
    public static XWSdoSendWebDocResp SdoSendWebDoc(MeCallCtx mc, XWSdoSendWebDocReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var svcRes = svc.SdoSendWebDoc(req.DocId,
                                       req.MailList,
                                       out var UrlDoc);
        return new XWSdoSendWebDocResp
        {
          Code = svcRes.Code,
          Message = svcRes.Message,
          UrlDoc = UrlDoc
        };
      }
    }

    /// <summary>
    /// Receives a web document with its receipt list, storage time and version data.
    /// </summary>
    public static XWSdoReceiveWebDocResp SdoReceiveWebDoc(MeCallCtx mc, XWSdoReceiveWebDocReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var svcRes = svc.SdoReceiveWebDoc(req.DocId,
                                          out var docData,
                                          out var KvtDataList,
                                          out var timeToStore,
                                          out var verData);
        return new XWSdoReceiveWebDocResp
        {
          Code = svcRes.Code,
          Message = svcRes.Message,
          DocData = docData,
          DocDataKvtList = KvtDataList,
          TimeToStore = timeToStore,
          VerData = verData
        };

      }
    }

    /// <summary>
    /// Same as SdoReceiveWebDoc, but also passes an EDRPOU to the service's KvtSnd variant.
    /// </summary>
    public static XWSdoReceiveWebDocResp SdoReceiveWebDocKvtSnd(MeCallCtx mc, XWSdoReceiveWebDocReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var svcRes = svc.SdoReceiveWebDocKvtSnd(req.DocId,
                                                req.Edrpou,
                                                out var docData,
                                                out var KvtDataList,
                                                out var timeToStore,
                                                out var verData);
        return new XWSdoReceiveWebDocResp
        {
          Code = svcRes.Code,
          Message = svcRes.Message,
          DocData = docData,
          DocDataKvtList = KvtDataList,
          TimeToStore = timeToStore,
          VerData = verData
        };
      }
    }

    /// <summary>
    /// Publishes a global template and returns the service result with its XML output.
    /// </summary>
    public static XWSdoPublishGlobalTemplateResp SdoPublishGlobalTemplate(MeCallCtx mc, XWSdoPublishGlobalTemplateReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var res = svc.SdoPublishGlobalTemplate(req.EdiMessage, out var xmlRes);
        return new XWSdoPublishGlobalTemplateResp
        {
          Result = res,
          XmlRes = xmlRes
        };
      }
    }

    /// <summary>
    /// Takes the listener context instead of a request DTO and returns only the service's database
    /// id result.
    /// </summary>
    public static XWSdoGetDbIdResp SdoGetDbId(MeCallCtx mc, HttpListenerContext ctx)
    {
      using (var svc = new SDOSvcManager())
      {
        var sdoRes = svc.SdoGetDbId();
        return new XWSdoGetDbIdResp
        {
          Result = sdoRes
        };
      }
    }

    /// <summary>
    /// Returns the service result and the program id list for an EDRPOU and program type.
    /// </summary>
    public static XWSdoGetPrgIdResp SdoGetPrgId(MeCallCtx mc, XWSdoGetPrgIdReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var sdoRes = svc.SdoGetPrgId(req.Edrpou,
                                     req.PrgType,
                                     out var lstRes);
        return new XWSdoGetPrgIdResp
        {
          Result = sdoRes,
          PrgId = lstRes
        };
      }
    }

    /// <summary>
    /// Sends an e-TTN document and returns the service result, HTTP status, text and command.
    /// </summary>
    public static XWSdoSendETtnResp SdoSendETtn(MeCallCtx mc, XWSdoSendETtnReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var sdoRes = svc.SendETTN(req.Header,
                                  req.CommandIn,
                                  req.Doc,
                                  req.Type,
                                  out var httpStatusCode,
                                  out var textResult,
                                  out var command);
        return new XWSdoSendETtnResp
        {
          Result = sdoRes,
          HttpStatusCode = httpStatusCode,
          TextResult = textResult,
          Command = command
        };
      }
    }

    /// <summary>
    /// Passes an incoming e-TTN request (header, type, URL parameters, body) to the service and
    /// returns its status, text and command.
    /// </summary>
    public static XWSdoReceiveETtnResp SdoReceiveETtn(MeCallCtx mc, XWSdoReceiveETtnReq req)
    {
      using (var svc = new SDOSvcManager())
      {
        var sdoRes = svc.ReceiveETTN(req.Header,
                                     req.Type,
                                     req.Urlparams,
                                     req.Body,
                                     out var httpStatusCode,
                                     out var textResult,
                                     out var command);
        return new XWSdoReceiveETtnResp
        {
          Result = sdoRes,
          HttpStatusCode = httpStatusCode,
          TextResult = textResult,
          Command = command
        };
      }
    }

    /// <summary>
    /// Downloads a URL with the ETTN-TOKEN header, through the configured proxy when one applies,
    /// and returns the whole body. Errors are returned as NET_UNEXPECTED_ERROR responses and are
    /// never thrown.
    /// </summary>
    public static XWSdoDonwloadByUrlResp SdoDonwloadByUrl(MeCallCtx mc, XWSdoDonwloadByUrlReq req)
    {
      try
      {
        System.Net.WebProxy wp = null;
        // ProxyForUrl decides whether this URL goes through the configured proxy and supplies its
        // host and port.
        if (LibEdi.Cfg.WebProxy.ProxyForUrl(req.Url, out var host, out var port))
        {
          wp = new System.Net.WebProxy(host, port);
          // Uses the configured user and password when a user is set, otherwise the process's
          // default network credentials.
          if (!string.IsNullOrEmpty(LibEdi.Cfg.WebProxy.User))
            wp.Credentials = new System.Net.NetworkCredential(LibEdi.Cfg.WebProxy.User, LibEdi.Cfg.WebProxy.Password);
          else
            wp.Credentials = CredentialCache.DefaultNetworkCredentials;
        }
        else
        {
          // An address-less WebProxy replaces the default proxy for URLs that ProxyForUrl
          // excludes.
          wp = new System.Net.WebProxy();
        }

        WebRequest httpWebRequest = System.Net.WebRequest.CreateHttp(req.Url);
        httpWebRequest.Proxy = wp;

        // SDO.Timeout is in seconds and WebRequest.Timeout in milliseconds, e.g. 30 becomes 30000.
        httpWebRequest.Timeout = SDO.Timeout * 1000;
        httpWebRequest.Headers.Add("ETTN-TOKEN", req.Token);
        // The nested usings dispose the memory stream, response stream and response even if
        // reading throws.
        using (var httpRes = httpWebRequest.GetResponse())
        using (var resStr = httpRes.GetResponseStream())
        using (var memStr = new MemoryStream())
        {
          var buff = new byte[1024];
          // Reads in 1024-byte chunks until Read returns 0; a 2500-byte body arrives as 1024, 1024
          // and 452 bytes.
          var bytesRead = resStr.Read(buff, 0, buff.Length);
          while (bytesRead > 0)
          {
            memStr.Write(buff, 0, bytesRead);
            bytesRead = resStr.Read(buff, 0, buff.Length);
          }

          return new XWSdoDonwloadByUrlResp
          {
            Data = memStr.ToArray()
          };
        }

      }
      catch (WebException wex)
      {
        // Any WebException is reported as NET_UNEXPECTED_ERROR.
        var res = new XWSdoDonwloadByUrlResp
        {
          Code = Errors.NET_UNEXPECTED_ERROR,
        };
        // Tries to use the server's error body, read as UTF-8, as the message; when there is no
        // response (wex.Response null) the exception is swallowed and Message stays empty.
        try
        {
          using (var rdr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
            res.Message = rdr.ReadToEnd();
        }
        catch { }
        // Fallback joins the numeric WebExceptionStatus and the exception text, e.g. a timeout
        // gives "14" followed by a space and the message.
        if (string.IsNullOrEmpty(res.Message))
          res.Message = string.Join(" ", ((int)wex.Status).ToString(), wex.Message);
        return res;
      }
      catch(Exception ex)
      {
        // Any other exception gets the same code with only its message.
        return new XWSdoDonwloadByUrlResp
        {
          Code = Errors.NET_UNEXPECTED_ERROR,
          Message = ex.Message
        };
      }
    }
  }
}
