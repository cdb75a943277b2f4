/*
 * Produces digital signatures through native crypto-library calls and adds timestamps and
 * certificate-status responses to CAdES signatures. MakeSign follows one of three paths: it builds
 * a new CAdES container, adds a signature to an existing one, or makes a plain signature. On each
 * path it first asks the native function for the output size, then calls it again to fill a buffer
 * of that size. After signing it can swap the result for a timestamped copy from TSPResponseCache.
 * For CAdES it also fetches OCSP answers for the signer and its issuer from OCSPResponseCache and
 * embeds them with CadesAddOCSP. GetCertIssuer finds issuer and root certificates in a static
 * key-identifier cache, and CadesRemoveBadOCSP strips status data whose OCSP response was produced
 * before the signature timestamp.
 */
using Edi.Models;
using Edi.Models.Xchg;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LibEdi
{
  public static partial class UniCryptWrapper
  {
    #region Crypto API
    /// <param name="InBuf">Дані, що підписуються</param>
    /// <param name="OutBuf">Вихідні дані</param>
    /// <param name="SKBuf">Особистий ключ</param>
    /// <param name="keyTag">Ідентифікатор ключа в КНЕДП</param>
    /// <param name="CertBuf">Сертифікат підписувача</param>
    /// <param name="Pwd">Пароль до особистого ключа</param>
    /// <param name="useOCSP_TSP">Чи використовувати запит на розширення OCSP/TSP</param>
    /// <param name="userId">Унікальний ідентифікатор користувача, який підписує документ</param>
    /// <param name="cadesSign">Чи використовувати формат CADES для даних</param>
    /// <param name="allowOtherCSK">Дозволено використовувати ключі інших ЦСК</param>
    /// <param name="isCertReq">Чи використовуєтсья запит на сертифікат</param>
    /// <param name="interopMode">Режим сумісності з програмними продуктами інших розробників</param>
    /// <param name="logErrors">Чи виконувати логування помлилок</param>
    /// <param name="requiredOCSPTSP">true - Вимагати формування міток часу та статусу сертифіката при підписанні запиту в ЦСК чи ЦЗО</param>
    private static int MakeSign(byte[] InBuf, out byte[] OutBuf
      , byte[] SKBuf, int keyTag, byte[] CertBuf, string Pwd
      , bool useOCSP_TSP, long userId, bool? allowOtherCSK, bool isCertReq
      , bool cadesSign, PrgInteropMode interopMode, bool logErrors, bool requiredOCSPTSP, out ResponseBase respErr)
    {
      // Returns 0 on success, or a nonzero code from the native library, the caches or the fixed
      // values set below. The caller reads OutBuf for the signature and respErr for a readable
      // message; only the OCSP stage below fills in respErr.
      byte[] objTS = null;
      int rc = 0;
      int OutLen = 0;
      // Index of the signature that later steps work on; it stays 0 for a new container or a plain
      // signature, and is passed to the timestamp cache and to CadesAddOCSP.
      int detDataIndex = 0;
      respErr = new ResponseBase { Code = Errors.OK, Message = String.Empty };
      // From here on requiredOCSPTSP is true whatever the caller passed, so every cache call below
      // receives true.
      requiredOCSPTSP = true;

      UAExtCertInfo? certInfo;
      // certInfo is read later only to build error messages from the signer certificate's issuer
      // and serial number.
      var retCfile = GetCertACSK(CertBuf, out certInfo);
      // When allowOtherCSK is explicitly false, any GetCertACSK result other than 9 stops signing
      // with code 4, a null OutBuf and respErr still at OK; a null allowOtherCSK skips this check.
      if (allowOtherCSK.HasValue && !allowOtherCSK.Value && retCfile != 9)
      {
        rc = 4;
        OutBuf = null;
        return rc;
      }

      if (cadesSign)
      {
        int env;
        var pars = new UACADESInfo
        {
          SetSigningTime = DateTime.Now
        };
        OutBuf = null;
        // The envelope type picks the path: input that is not a CAdES message, or that the library
        // cannot classify, gets a new container, while an existing CAdES message gets an extra
        // signature.
        rc = UCLCTX_GetEnvelopeType(InBuf, InBuf.Length, out env);
        if (rc != 0 || env != (int)CryptEnvelopType.MessageCAdES)
        {
          pars.contentTS.data = IntPtr.Zero;
          if (useOCSP_TSP)
          {
            // The content timestamp is requested for the raw input with index -1; the cache may
            // clear useOCSP_TSP through its out parameter, which also turns off the timestamp and
            // OCSP stage after signing.
            rc = TSPResponseCache.Get(userId, InBuf, CertBuf, requiredOCSPTSP, -1,
              TSPResponseCache.TSPMethod.Content, out objTS, out useOCSP_TSP);
            // Non-short-circuit &: a cache failure is fatal only while the flag is still set; if
            // the cache cleared it, signing goes on without a timestamp. OutBuf is null on this
            // return.
            if (rc != 0 & useOCSP_TSP)
              return rc;
            if (!useOCSP_TSP) objTS = null;
          }
          unsafe
          {
            fixed (byte* pTS = objTS)
            {
              if (objTS != null)
              {
                // The timestamp is copied to unmanaged memory so the native call gets a stable
                // pointer; the copy is freed right after the container calls, whatever their
                // result.
                pars.writeFields |= 17u;
                pars.contentTS.data = Marshal.AllocHGlobal(objTS.Length);
                Marshal.Copy(objTS, 0, pars.contentTS.data, objTS.Length);
                pars.contentTS.datalen = objTS.Length;
              }

              // Two-pass call: with a null output buffer the library only reports the needed size
              // in OutLen, and the second call fills a buffer of that size and may lower OutLen. A
              // null SKBuf makes the length slot carry keyTag instead.
              rc = TranslateError(
                UCLCTX_CreateContainer(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, null, ref OutLen, ref pars));
              if (rc == 0)
              {
                OutBuf = new byte[OutLen];
                rc = TranslateError(
                  UCLCTX_CreateContainer(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, OutBuf, ref OutLen, ref pars));
              }
            }
            // Freed outside the fixed block, after both success and failure of the container
            // calls.
            if (pars.contentTS.data != IntPtr.Zero)
            {
              Marshal.FreeHGlobal(pars.contentTS.data);
              pars.contentTS.data = IntPtr.Zero;
            }
          }
        }
        else /*add signature*/
        {
          bool noTimestamp = false;
          byte[] objTSCounterSign = null;
          pars.contentTS.data = IntPtr.Zero;
          if (useOCSP_TSP)
          {
            UACADESInfo[] cades;
            // For an added signature the timestamp covers the content of the first entry of the
            // existing container, not InBuf; with no entries or empty content, no timestamp is
            // attached.
            rc = CadesGetInfo(InBuf, out cades);
            if (rc == 0)
            {
              if (objTSCounterSign == null || objTSCounterSign.Length == 0)
              {
                if (cades.Length != 0 && cades[0].content.data != IntPtr.Zero && cades[0].content.datalen != 0)
                {
                  byte[] imprint = new byte[cades[0].content.datalen];
                  Marshal.Copy(cades[0].content.data, imprint, 0, imprint.Length);
                  rc = TSPResponseCache.Get(userId, imprint, CertBuf, requiredOCSPTSP, -1,
                   TSPResponseCache.TSPMethod.Content, out objTSCounterSign, out useOCSP_TSP);
                  if (rc != 0 & useOCSP_TSP)
                    return rc;
                }
              }
            }
          }
          if (!noTimestamp)
          {
            unsafe
            {
              fixed (byte* pCounterTS = objTSCounterSign)
              {
                // Attached only when the cache left useOCSP_TSP set and returned data.
                if (useOCSP_TSP && objTSCounterSign != null)
                {
                  pars.writeFields |= 17u;
                  pars.contentTS.data = Marshal.AllocHGlobal(objTSCounterSign.Length);
                  Marshal.Copy(objTSCounterSign, 0, pars.contentTS.data, objTSCounterSign.Length);
                  pars.contentTS.datalen = objTSCounterSign.Length;
                }
                // Same size-then-fill pattern as for a new container, but here the library appends
                // a signature to the message already in InBuf.
                rc = TranslateError(
                UCLCTX_AddSignature(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, null, ref OutLen, ref pars));
                if (rc == 0)
                {
                  OutBuf = new byte[OutLen];
                  rc = TranslateError(
                  UCLCTX_AddSignature(InBuf, InBuf.Length, CertBuf, CertBuf.Length, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, Pwd, OutBuf, ref OutLen, ref pars));
                }
              }
              if (pars.contentTS.data != IntPtr.Zero)
              {
                Marshal.FreeHGlobal(pars.contentTS.data);
                pars.contentTS.data = IntPtr.Zero;
              }
              if (rc == 0)
              {
                // Scratch buffer of OutLen bytes, pinned for the whole loop and given to the
                // library through commonBuffer for each entry it describes.
                fixed (byte* pImgBuf = new byte[OutLen])
                {
                  // Probes container entries from index 0 upward until the library reports an
                  // error, and detDataIndex ends on the last index that answered. For example,
                  // entries answering at 0, 1 and 2 and failing at 3 give 2. The error that ends
                  // the loop is reset to 0 because it only marks the end of the list.
                  for (var i = 0; i < int.MaxValue; i++)
                  {
                    UACADESInfo cadesInfo = new UACADESInfo();
                    cadesInfo.commonBuffer.data = (IntPtr)pImgBuf;
                    cadesInfo.commonBuffer.datalen = OutLen;
                    rc = UCLCTX_GetContainerInfo(OutBuf, OutLen, i, ref cadesInfo);
                    if (rc != 0)
                    {
                      rc = 0;
                      break;
                    }
                    detDataIndex = i;
                  }
                }
              }
            }
          }
        }
      }
      else
      {
        // Plain signing uses the default library number with the same size-then-fill pattern.
        rc = TranslateError(
          _UCLD.UCLD_Sign_MakeP(_UniLib, _NmrDefaultCryptLib, InBuf, InBuf.Length, null, ref OutLen, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, CertBuf, CertBuf.Length, Pwd));
        if (rc == 0)
        {
          OutBuf = new byte[OutLen];
          rc = TranslateError(
            _UCLD.UCLD_Sign_MakeP(_UniLib, _NmrDefaultCryptLib, InBuf, InBuf.Length, OutBuf, ref OutLen, SKBuf, SKBuf == null ? keyTag : SKBuf.Length, CertBuf, CertBuf.Length, Pwd));
        }
        else
          OutBuf = null;
      }
      // Trims the buffer when the second call reported fewer bytes than the first.
      if (rc == 0 && OutBuf != null && OutBuf.Length != OutLen)
        Array.Resize(ref OutBuf, OutLen);
      // Non-short-circuit &; the log message holds only buffer lengths, the key tag, the library
      // number and a stack trace.
      if (rc != 0 & logErrors)
      {
        var stackTrace = new StackTrace();
        var msg = new StringBuilder();
        msg.AppendLine("MakeSign:");
        msg.AppendLine("  Error: " + rc.ToString());
        msg.AppendLine("  Nmr: " + _NmrDefaultCryptLib.ToString());
        msg.AppendLine("  InBuf: " + (InBuf == null ? "null" : InBuf.Length.ToString()));
        msg.AppendLine("  SKBuf: " + (SKBuf == null ? "null" : SKBuf.Length.ToString()));
        msg.AppendLine("  KeyTag: " + (keyTag == 0 ? "0" : keyTag.ToString()));
        msg.AppendLine("  CertBuf: " + (CertBuf == null ? "null" : CertBuf.Length.ToString()));
        msg.AppendLine("  StackTrace:");
        msg.AppendLine(stackTrace.ToString());
        EdiLogger.LogError("UniCryptWrapper.MakeSign", msg.ToString());
      }
      // The finished signature goes to the timestamp cache with detDataIndex, as NewSignature for
      // CAdES and Signature otherwise. The result replaces OutBuf only when rc is 0 and the cache
      // kept the flag set; otherwise OutBuf keeps the signature without a timestamp.
      if (useOCSP_TSP && rc == 0)
      {
        byte[] signedTS;
        rc = TSPResponseCache.Get(userId, OutBuf, CertBuf, requiredOCSPTSP, detDataIndex,
          cadesSign ? TSPResponseCache.TSPMethod.NewSignature : TSPResponseCache.TSPMethod.Signature, out signedTS, out useOCSP_TSP);
        if (rc == 0 & useOCSP_TSP)
        {
          OutBuf = signedTS;
          if (cadesSign)
          {
            OcspCertInfo certInfoSender;
            byte[] serialNumberSender;
            // Status of the signer certificate; code 3 from the cache is reported as 101.
            rc = OCSPResponseCache.Get(userId, CertBuf, requiredOCSPTSP,
              out certInfoSender, out serialNumberSender);
            if (rc == 3)
              rc = 101;
            if (rc == 0 && !certInfoSender.DisableOCSP)
            {
              // UAOCSP_CCS_NONE is the only status accepted here; any other status leads to 101
              // with ECRYPT_FAULTCHECKOSCP below.
              if (certInfoSender.Status == OcspCertStatus.UAOCSP_CCS_NONE)
              {//Всё окей👍👍👍.
                OcspCertInfo certInfoReceiver;
                byte[] serialNumberReceiver;
                byte[] certIssuer;
                byte[] certRoot;
                // Both the issuer and the root certificate must be found before the issuer's
                // status is queried.
                if (GetCertIssuer(CertBuf, out certIssuer, out certRoot))
                {
                  rc = OCSPResponseCache.Get(userId, certIssuer, requiredOCSPTSP,
                  out certInfoReceiver, out serialNumberReceiver);
                  if (rc == 3)
                    rc = 101;
                  if (rc == 0)
                  {
                    if (certInfoReceiver.Status == OcspCertStatus.UAOCSP_CCS_NONE)
                    {
                      byte[] responseSigned;
                      // The bytes returned in serialNumberSender and serialNumberReceiver go in as
                      // the signer and issuer OCSP responses, along with the issuer and root
                      // certificates, and the result becomes the final OutBuf.
                      rc = CadesAddOCSP(OutBuf, detDataIndex, serialNumberSender,
                        certIssuer, serialNumberReceiver, certRoot, out responseSigned);
                      if (rc == 0)
                        OutBuf = responseSigned;
                    }
                    else
                    {
                      // Issuer status not accepted: rc becomes 3, and the message names the
                      // signer's issuer and the issuer certificate's own issuer.
                      rc = 3;
                      respErr.Code = Errors.ECRYPT_ROOTCERTCZOFAULTCHECKOSCP;
                      UCL_Cert_GetExtStructB(certIssuer, out UAExtCertInfo extInfo);
                      respErr.Message = string.Format(Msg.MsgRootCertCzoFaultCheckOscp, certInfo.Value.issuer, extInfo.issuer);
                      EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                    }
                  }
                  else if (rc == 15)
                  {
                    // For code 15 the message depends on what the cache returned: no data is
                    // reported as a missing issuer certificate, data as a failed check; rc stays
                    // 15 in both cases.
                    if (certInfoReceiver == null || serialNumberReceiver == null)
                    {
                      UAExtCertInfo certInfoRoot;
                      UCL_Cert_GetExtStructB(certIssuer, out certInfoRoot);
                      respErr.Code = Errors.ECRYPT_ROOTCERTCZONOTFOUND;
                      respErr.Message = string.Format(Msg.MsgRootCertCzoNotFound, certInfoRoot.issuer);
                      EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                    }
                    else
                    {
                      UAExtCertInfo certInfoRoot;
                      UCL_Cert_GetExtStructB(certIssuer, out certInfoRoot);
                      respErr.Code = Errors.ECRYPT_ROOTCERTCZOFAULTCHECKOSCP;
                      respErr.Message = string.Format(Msg.MsgRootCertCzoFaultCheckOscp, certInfo.Value.issuer, certInfoRoot.issuer);
                      EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                    }
                  }
                  else if (rc == 25 || rc == 26)
                  {
                    UAExtCertInfo certInfoRoot;
                    UCL_Cert_GetExtStructB(certIssuer, out certInfoRoot);
                    respErr.Code = Errors.ECRYPT_FAULTCHECKCONNECTOSCP;
                    // The message depends on whether the issuer certificate's OCSP access point
                    // contains a fixed host name; either way the code is
                    // ECRYPT_FAULTCHECKCONNECTOSCP and rc stays 25 or 26.
                    if (certInfoRoot.accessOCSP.Contains("czo.gov.ua"))
                      respErr.Message = Msg.MsgCertFaultCheckConnectSzo;
                    else
                      respErr.Message = string.Format(Msg.MsgCertFaultCheckConnectOscp,
                        certInfo.Value.issuer, certInfo.Value.serialNumber);
                    EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                  }
                  else
                  {
                    UAExtCertInfo certInfoRoot;
                    UCL_Cert_GetExtStructB(certIssuer, out certInfoRoot);
                    respErr.Code = Errors.ECRYPT_ROOTCERTFAULTCHECKCONNECTOSCP;
                    respErr.Message = string.Format(Msg.MsgRootCertFaultCheckConnectOscp, certInfo.Value.issuer, certInfoRoot.issuer);
                    EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                  }
                }
                else
                {
                  // GetCertIssuer failed: no issuer at all gives ECRYPT_ROOTCERTNOTFOUND, and an
                  // issuer without a root gives ECRYPT_ROOTCERTCZONOTFOUND; both set rc to 15.
                  if (certIssuer == null)
                  {
                    rc = 15;
                    respErr.Code = Errors.ECRYPT_ROOTCERTNOTFOUND;
                    respErr.Message = string.Format(Msg.MsgRootCertNotFound, certInfo.Value.issuer);
                    EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                  }
                  else
                  {
                    UAExtCertInfo certInfoRoot;
                    UCL_Cert_GetExtStructB(certIssuer, out certInfoRoot);
                    rc = 15;
                    respErr.Code = Errors.ECRYPT_ROOTCERTCZONOTFOUND;
                    respErr.Message = string.Format(Msg.MsgRootCertCzoNotFound, certInfoRoot.issuer);
                    EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                  }
                }
              }
              else
              {//Відмовлено: Помилка перевірки сертифікату
                rc = 101;
                respErr.Code = Errors.ECRYPT_FAULTCHECKOSCP;
                respErr.Message = string.Format(Msg.MsgCertFaultCheckOscp, certInfo.Value.issuer);
                EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
              }
            }
            else if (rc == 25 || rc == 26)
            {
              // Connection failures of the signer's own status check keep code 25 or 26, and the
              // message names the signer certificate's issuer and serial number.
              respErr.Code = Errors.ECRYPT_FAULTCHECKCONNECTOSCP;
              respErr.Message = string.Format(Msg.MsgCertFaultCheckConnectOscp, certInfo.Value.issuer, certInfo.Value.serialNumber);
              EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
            }
            else
            {
              if (rc == 15)
              {
                // Code 15 with no data from the cache is reported as a missing root certificate,
                // otherwise as a failed status check.
                if (serialNumberSender == null || certInfoSender == null)
                {
                  respErr.Code = Errors.ECRYPT_ROOTCERTNOTFOUND;
                  respErr.Message = string.Format(Msg.MsgRootCertNotFound, certInfo.Value.issuer);
                  EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                }
                else
                {
                  respErr.Code = Errors.ECRYPT_FAULTCHECKOSCP;
                  respErr.Message = string.Format(Msg.MsgCertFaultCheckOscp, certInfo.Value.issuer);
                  EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
                }
              }
              else
              {
                respErr.Code = Errors.ECRYPT_FAULTCHECKOSCP;
                respErr.Message = string.Format(Msg.MsgCertFaultCheckOscp, certInfo.Value.issuer);
                EdiLogger.LogTrace(nameof(MakeSign), respErr.Message);
              }
            }
          }
        }
      }
      if (logErrors)
      {
        // Runs whenever logging is requested, on success as well as on failure.
        TraceErrorMessage(rc, CertBuf);
      }
      return rc;
    }//MakeSign
    #endregion//Crypto API

    #region Extended CADES support
    /// <summary>
    /// Add OCSP response and certificate of OCSP signain to CAdES signature
    /// </summary>
    /// <param name="signedData">Оригінальний підпис CADES</param>
    /// <param name="signIndex">Індекс підпису</param>
    /// <param name="ocspResponse">Відповідь від сервісу OCSP</param>
    /// <param name="certIssuer">Сертифікат видавця</param>
    /// <param name="ocspIssuerResponse">Відповідь від сервісу OCSP видавця</param>
    /// <param name="outData">Підпис з доданими відповідями OCSP</param>
    /// <returns>Код помилки</returns>
    public static unsafe int CadesAddOCSP(byte[] signedData, int signIndex, byte[] ocspResponse, byte[] certIssuer, byte[] ocspIssuerResponse, byte[] certRoot, out byte[] outData)
    {
      // All four input arrays must be non-null, because their lengths are read. They stay pinned
      // for both native calls so the pointers stored in the structures remain valid. Entry 0 holds
      // the signer's OCSP response without a certificate, entry 1 the issuer certificate with its
      // response, and entry 2 the root certificate alone.
      int rc;
      var outLen = 0;
      fixed(byte* pOcspResponse = ocspResponse, pCertRoot = certRoot,
        pCertIssuer = certIssuer, pOcspIssuerResponse = ocspIssuerResponse)
      {
        var completeInfo = new UACADESCompleteCertInfo[]
        {
        new UACADESCompleteCertInfo
        {
          // Ten slots each for revocation lists and OCSP responses; only the first OCSP slot of
          // entries 0 and 1 is filled, and the rest stay zeroed.
          crls = new UARecord[10],
          ocsps = new UARecord[10]
        },
        new UACADESCompleteCertInfo
        {
          crls = new UARecord[10],
          ocsps = new UARecord[10]
        },
        new UACADESCompleteCertInfo
        {
          crls = new UARecord[10],
          ocsps = new UARecord[10]
        },
        };
        completeInfo[0].ocsps[0].data = (IntPtr)pOcspResponse;
        completeInfo[0].ocsps[0].datalen = ocspResponse.Length;

        completeInfo[1].cert.data = (IntPtr)pCertIssuer;
        completeInfo[1].cert.datalen = certIssuer.Length;
        completeInfo[1].ocsps[0].data = (IntPtr)pOcspIssuerResponse;
        completeInfo[1].ocsps[0].datalen = ocspIssuerResponse.Length;

        completeInfo[2].cert.data = (IntPtr)pCertRoot;
        completeInfo[2].cert.datalen = certRoot.Length;

        // The first pass, with a null output, only yields the required size; if it fails, outData
        // is null.
        rc = UCLCTX_SetCompleteInfo(signedData, signedData.Length, signIndex, completeInfo, completeInfo.Length, null, ref outLen);
        if (rc != 0)
        {
          outData = null;
          return rc;
        }
        outData = new byte[outLen];
        rc = UCLCTX_SetCompleteInfo(signedData, signedData.Length, signIndex, completeInfo, completeInfo.Length, outData, ref outLen);
      }
      if (rc != 0)
        return rc;
      // Trims the result when the second call reported fewer bytes than the first.
      if (outData.Length != outLen)
        Array.Resize(ref outData, outLen);
      return rc;
    }
    private static bool GetCertIssuer(byte[] cert, out byte[] certIssuer, out byte[] certRoot)
    {
      // Returns true only when both issuer and root are found. On false, certIssuer may still hold
      // the issuer, and MakeSign uses that to choose its error message.
      UAExtCertInfo info;
      certIssuer = null;
      certRoot = null;
      // The static Certs and CertInfos dictionaries, keyed by subject key identifier, are filled
      // from the files in Cfg.CrtRoot whenever Certs is empty, so an empty folder means a new scan
      // on each call. Files the library cannot parse are skipped, exceptions are logged and
      // skipped, and the first file with a given identifier wins.
      if (Certs.Count == 0 && Directory.Exists(Cfg.CrtRoot))
      {
        foreach (var f in Directory.GetFiles(Cfg.CrtRoot))
        {
          try
          {
            var c = File.ReadAllBytes(f);
            if (UCLCTX_GetCertInfo(c, c.Length, out info) == 0 && !Certs.ContainsKey(info.subjectKeyIdentifier))
            {
              Certs.Add(info.subjectKeyIdentifier, c);
              CertInfos.Add(info.subjectKeyIdentifier, info);
            }
          }
          catch (Exception ex)
          {
            EdiLogger.LogError(nameof(GetCertIssuer), ex.Message);
          }
        }
      }
      try
      {
        // Walks the chain by key identifiers: the certificate's authority key identifier finds the
        // issuer, and the issuer's own authority key identifier finds the root. If the issuer's
        // authority key identifier equals its subject key identifier, the same bytes come back as
        // both issuer and root.
        if (UCLCTX_GetCertInfo(cert, cert.Length, out info) == 0 && Certs.ContainsKey(info.authorityKeyIdentifier))
        {
          certIssuer = Certs[info.authorityKeyIdentifier];
          info = CertInfos[info.authorityKeyIdentifier];
          if (Certs.ContainsKey(info.authorityKeyIdentifier))
            certRoot = Certs[info.authorityKeyIdentifier];
        }
      }
      catch (Exception ex)
      {
        EdiLogger.LogError(nameof(GetCertIssuer), ex.Message);
      }
      return certIssuer != null && certRoot != null;
    }
    /// <summary>
    /// Remove OCSP, ResponseData and CADES-T from complete info
    /// </summary>
    /// <param name="signedData">Оригінальний підпис CADES</param>
    /// <param name="signIndex">Індекс підпису</param>
    /// <param name="outData">Підпис без доданих відповідей (очищений)</param>
    /// <returns>Код помилки</returns>
    public static int CadesRemoveOCSP(byte[] signedData, int signIndex, out byte[] outData)
    {
      // Same size-then-fill pattern: outData is null if the sizing call fails, and holds the
      // untrimmed buffer if the second call fails.
      int outLen = 0;
      int rc;
      outData = null;
      rc = UCLCTX_RemoveCompleteInfo(signedData, signedData.Length, signIndex, null, ref outLen);
      if (rc != 0)
      {
        return rc;
      }
      outData = new byte[outLen];
      rc = UCLCTX_RemoveCompleteInfo(signedData, signedData.Length, signIndex, outData, ref outLen);
      if (rc != 0)
        return rc;
      if (outData.Length != outLen)
        Array.Resize(ref outData, outLen);
      return rc;
    }

    public static int CadesRemoveBadOCSP(byte[] signedData, out byte[] outData)
    {
      // outData starts as the input array itself, so the input comes back unchanged when nothing
      // is removed.
      int rc = 0;
      UACADESInfo[] cades;
      var times = new UATSInfo();
      outData = signedData;
      rc = CadesGetInfo(signedData, out cades);
      if (rc != 0) return rc;
      // Indices come from info read before any removal and are applied to the data in signedData
      // as it changes.
      if (cades != null && cades.Length != 0)
        for (var i = 0; i < cades.Length; i++)
        {
          var cadesInfo = cades[i];
          // Only signatures with both a signature timestamp and a non-empty first OCSP response
          // are checked; others are passed over.
          if (cadesInfo.signatureTS.data != IntPtr.Zero && cadesInfo.signatureTS.datalen != 0
            && cadesInfo.ocsps.Length != 0 && cadesInfo.ocsps[0].data != IntPtr.Zero && cadesInfo.ocsps[0].datalen != 0)
          {
            var respInfo = new UAOCSPBasicResponseInfo();
            var respCertsCount = 0;
            // First pass counts the certificates in the OCSP response; a response with no
            // certificates is left in place.
            rc = UCLCTX_GetOCSPResponseInfo(cadesInfo.ocsps[0].data, cadesInfo.ocsps[0].datalen, ref respInfo, null, ref respCertsCount);
            if (rc != 0) return rc;
            if (rc == 0 && respCertsCount > 0)
            {
              var respCertsInfo = new UAOCSPCertInfo[respCertsCount];
              rc = UCLCTX_GetOCSPResponseInfo(cadesInfo.ocsps[0].data, cadesInfo.ocsps[0].datalen, ref respInfo, respCertsInfo, ref respCertsCount);
              if (rc != 0) return rc;

              rc = CadesGetTimestampInfoPtr(cadesInfo.signatureTS.data, cadesInfo.signatureTS.datalen, ref times);
              if (rc != 0) return rc;
              // Status data is removed when the timestamp was generated after the OCSP response
              // was produced; for example, a timestamp one second later than producedAt removes
              // the complete info of signature i.
              if (times.GetGenTime > respInfo.GetProducedAt)
                rc = CadesRemoveOCSP(signedData, i, out outData);
              if (rc != 0) return rc;

              // Each result feeds the next iteration, so several signatures can be cleaned in one
              // call.
              signedData = outData;
            }
          }
        }
      return rc;
    }
    #endregion
  }
}
