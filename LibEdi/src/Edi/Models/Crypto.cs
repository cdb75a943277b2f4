/*
 * Unwraps, signs, encrypts, decrypts and checks document buffers by calling UniCryptWrapper, which
 * returns an int code where 0 means success. Most public methods turn a nonzero code into an
 * Errors value and a Msg text on a ResponseBase and do not throw; the exceptions are the license
 * check in MakeGovSign and invalid container layers during parsing. ParseBlockMulti and
 * ParseBlockAttachment peel a message layer by layer, calling Decrypt or CadesDecrypt for
 * encrypted layers and collecting signer data from signature layers. The signing methods run
 * CheckVoName and CheckSignerEdrpou before signing, and both call ParseBlock to get the plain
 * document XML. OCSP checks go through CheckCertByOCSP, HostByUrl and the OcspStatusToResp
 * overloads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using LibEdi;
using LibEdi.Service.Models.Xchg;
using CryptoNamedKeyExistsResp = LibEdi.Service.Models.Xchg.CryptoNamedKeyExistsResp;

namespace Edi.Models
{
	/// <summary>
	/// Declares no fields of its own. All members are static and read only their arguments, the Cfg
	/// settings, TORVITO.Ctx and the wrapper.
	/// </summary>
	public static class Crypto
	{
		/// <summary>
		/// Controls how CAdES signature layers are handled while parsing. Verify checks the
		/// signatures. NoVerify only parses them but still returns certificates, timestamps and
		/// OCSP data. OnlyGetUnsignedData extracts the content and returns no signer data.
		/// </summary>
		public enum VerifySignsKind { Verify, NoVerify, OnlyGetUnsignedData }

		/// <summary>
		/// Maps a native result code to a response. CRYPT_OK gives OK with a null message. A
		/// cancelled password prompt is reported like a key/certificate mismatch. Any code without
		/// its own case becomes the generic sign error, and its text includes the wrapper's
		/// description of the code. DoMakePtnSign uses this when no OCSP detail explains a failure.
		/// </summary>
		public static Edi.Models.Xchg.ResponseBase GetCryptoError(int res)
		{
			var ret = new Edi.Models.Xchg.ResponseBase();
			switch ((CryptErrors)res)
			{
			case CryptErrors.CRYPT_OK:
				ret.Code = Errors.OK;
				ret.Message = null;
				break;
			case CryptErrors.CRYPT_PWD_CANCELLED:
			case CryptErrors.CRYPT_SK_NOT_MATCH:
				ret.Code = Errors.ECryptSkNotMatch;
				ret.Message = Msg.ECryptSkNotMatch;
				break;
			case CryptErrors.CRYPT_BAD_PASSWORD:
				ret.Code = Errors.ECryptBadPassword;
				ret.Message = Msg.ECryptBadPassword;
				break;
            case CryptErrors.ETOKEN_NOT_PRESENT:
				ret.Code = Errors.ECryptTokenErr;
				// ECryptTokenErr is formatted with an empty argument, then the token-not-present
				// text is appended in quotes after a colon.
				ret.Message = string.Format(Msg.ECryptTokenErr, "") + ": \"" + Msg.MsgTockenNotPresentError + "\"";
				break;
			case CryptErrors.VALREREL_ERROR_TOKEN:
				ret.Code = Errors.ECryptTokenErr;
				ret.Message = string.Format(Msg.ECryptTokenErr, "");
				break;
			default:
				ret.Code = Errors.ECryptSignErr;
				// GetErrorStr supplies the readable text for the raw code, so unknown codes still
				// produce a meaningful message.
				ret.Message = string.Format(Msg.ECryptSignErr, UniCryptWrapper.GetErrorStr(res));
				break;
			}

			return ret;
		}

		/// <summary>
		/// Decodes the request certificate into UAExtCertInfo. On a nonzero code Info is left
		/// unset, and the message carries the wrapper's error text.
		/// </summary>
		public static Xchg.GetCertInfoResp GetCertInfo(MeCallCtx mc, Xchg.GetCertInfoReq req)
		{
			var ret = new Xchg.GetCertInfoResp();
			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(req.Cert, out UAExtCertInfo info);
			if (res != 0)
			{
				ret.Code = Errors.EGetCertInfo;
				ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
			}
			else
				ret.Info = info;
			return ret;
		}

		/// <summary>
		/// Confirms that the private key, given as a key buffer or held on a token, belongs to the
		/// certificate. For a token a match is not enough: a trial signature is also made, so a
		/// token that matches but cannot sign is still rejected. The switch below turns the final
		/// code into a response and separates an empty password from a wrong one.
		/// </summary>
		public static Xchg.CheckCertKeyResp CheckCertKey(MeCallCtx mc, Xchg.CheckCertKeyReq req)
		{
			var ret = new Xchg.CheckCertKeyResp();
			// Token is optional. When it is null, no dongle id is passed and MakePass receives a
			// null token together with the password.
			var r = UniCryptWrapper.CheckSKMatchCert(req.Key, req.Token?.ToUADongleId(),
				req.Cert,
				Xchg.CryptoTokenId.MakePass(req.Token, req.Password));
			if (r == (int)CryptErrors.CRYPT_OK && req.Token != null)
			{
				// Fixed ten-byte payload for the trial signature. The signed output is discarded;
				// only the result code matters.
				var sign = new byte[10] {1, 2, 3, 4, 5, 6, 7, 8, 9, 0};
				r = UniCryptWrapper.MakeSign(sign, out byte[] _,
					null, req.Token.ToUADongleId(), req.Cert, Xchg.CryptoTokenId.MakePass(req.Token, req.Password), PrgInteropMode.PrgNone);
				// A failed trial signature is replaced by ECRYPT_NOTIFY_ERROR. That code has no
				// case of its own in the switch, so it reaches the default branch and is reported
				// as a sign error.
				if (r != (int)CryptErrors.CRYPT_OK)
					r = (int)CryptErrors.ECRYPT_NOTIFY_ERROR;
			}

			switch ((CryptErrors)r)
			{
			case CryptErrors.CRYPT_OK:
				break;
			case CryptErrors.CRYPT_SK_NOT_MATCH:
            case CryptErrors.CRYPT_PWD_CANCELLED:
                ret.Code = Errors.ECryptSkNotMatch;
				ret.Message = Msg.ECryptSkNotMatch;
				break;
            // An empty buffer result with no password is reported as a missing password. With a
            // password present, it is a generic sign error carrying the wrapper text.
            case CryptErrors.CRYPT_BUFFER_EMPTY:
                if (string.IsNullOrEmpty(req.Password))
                {
					ret.Code = Errors.ECryptBadPassword;
					ret.Message = Msg.ECryptEmptyPassword;
                }
                else
                {
                    ret.Code = Errors.ECryptSignErr;
                    ret.Message = string.Format(Msg.ECryptSignErr, UniCryptWrapper.GetErrorStr(r));
                }
                break;
            // Bad-password and token errors both give ECryptBadPassword. Only the message differs,
            // depending on whether the caller supplied a password.
            case CryptErrors.CRYPT_BAD_PASSWORD:
            case CryptErrors.VALREREL_ERROR_TOKEN:
                if (string.IsNullOrEmpty(req.Password))
                {
                    ret.Code = Errors.ECryptBadPassword;
                    ret.Message = Msg.ECryptEmptyPassword;
                }
                else
                {
                    ret.Code = Errors.ECryptBadPassword;
                    ret.Message = Msg.ECryptBadPassword;
                }
				break;
			// These named codes share the default branch, so they get the same sign error text as
			// any unlisted code.
			case CryptErrors.CRYPT_DLL_NOT_LOADED:
			case CryptErrors.CRYPT_BAD_CERT:
			case CryptErrors.CRYPT_CERT_NOT_ALLOWED:
			case CryptErrors.CRYPT_SK_CORRUPT:
			default:
				ret.Code = Errors.ECryptSignErr;
				ret.Message = string.Format(Msg.ECryptSignErr, UniCryptWrapper.GetErrorStr(r));
				break;
			// This case is matched by value even though it follows default. When TORVITO.Ctx is
			// set, its IsSignOper flag chooses between the sign and encrypt error codes and texts.
			// With no context, the result is a sign error.
			case CryptErrors.ETOKEN_NOT_PRESENT:
                if(TORVITO.Ctx != null)
                {
					ret.Code = TORVITO.Ctx.IsSignOper ? Errors.ECryptSignErr : Errors.ECryptEncryptErr;
                    ret.Message = string.Format(TORVITO.Ctx.IsSignOper ? Msg.ECryptSignErr : Msg.ECryptEncryptErr, UniCryptWrapper.GetErrorStr(r));
				} else
                {
					ret.Code = Errors.ECryptSignErr;
					ret.Message = string.Format(Msg.ECryptSignErr, UniCryptWrapper.GetErrorStr(r));
				}
				break;
			}

			return ret;
		}

		/// <summary>
		/// Lists the tokens the wrapper can see. On success with no tokens, Tokens stays null
		/// rather than becoming an empty list, so callers must allow for null. IsRemoteSlot is true
		/// when the RemoteSlot bit is set in SlotFlags.
		/// </summary>
		public static Xchg.CryptoEnumTokensResp EnumTokens(MeCallCtx mc, HttpListenerContext ctx)
		{
			var ret = new Xchg.CryptoEnumTokensResp();
			var res = UniCryptWrapper.Dongles_EnumTokens(out UADonglesTokenInfo[] tokens);
			if (res != 0)
			{
				ret.Code = Errors.ECryptTokenErr;
				ret.Message = string.Format(Msg.ECryptTokenErr, UniCryptWrapper.GetErrorStr(res));
			}
			else if (tokens != null && tokens.Length > 0)
			{
				// The list is sized to the token count and filled in the order the wrapper
				// returned the tokens.
				ret.Tokens = new List<Xchg.CryptoTokenInfoResp>(tokens.Length);
				foreach (var t in tokens)
					ret.Tokens.Add(new Xchg.CryptoTokenInfoResp
					{
						ProviderName = t.ProviderName,
						SlotId = t.SlotId,
						SlotDescription = t.SlotDescription,
						SlotManufacturerID = t.SlotManufacturerID,
						TokenLabel = t.TokenLabel,
						TokenManufacturerID = t.TokenManufacturerID,
						TokenModel = t.TokenModel,
						TokenSerialNumber = t.TokenSerialNumber,
						UseNamedKeys = t.UseNamedKeys(),
						IsRemoteSlot = (t.SlotFlags & UADonglesSlotFlags.UADonglesSlotFlags_RemoteSlot) != 0
					});
			}

			return ret;
		}

		/// <summary>
		/// Lists the keys on one token. As in EnumTokens, an empty result leaves Keys null, and a
		/// wrapper failure is reported as a token error.
		/// </summary>
		public static Xchg.CryptoEnumTokenKeysResp EnumTokenKeys(MeCallCtx mc, Xchg.CryptoTokenId req)
		{
			var ret = new Xchg.CryptoEnumTokenKeysResp();
			var res = UniCryptWrapper.Dongles_EnumTokenKeys(req.ToUADongleId(), out UADonglesKeyInfo[] keys);
			if (res != 0)
			{
				ret.Code = Errors.ECryptTokenErr;
				ret.Message = string.Format(Msg.ECryptTokenErr, UniCryptWrapper.GetErrorStr(res));
			}
			else if (keys != null && keys.Length > 0)
			{
				ret.Keys = new List<Xchg.CryptoTokenKeyInfoResp>(keys.Length);
				foreach (var t in keys)
					ret.Keys.Add(new Xchg.CryptoTokenKeyInfoResp { KeyId = t.keyId, KeyIndex = t.keyIndex, KeyLabel = t.keyLabel });
			}

			return ret;
		}

		/// <summary>
		/// Checks whether a named key is present on a token. When a non-empty certificate is
		/// supplied, its subject key identifier overwrites req.KeyId, so the caller's request
		/// object is changed. A missing key gives EKeyAbsent; an OK response means the key was
		/// found.
		/// </summary>
		public static CryptoNamedKeyExistsResp NamedKeyExists(MeCallCtx mc, CryptoNamedKeyExistsReq req)
		{
			var resp = new CryptoNamedKeyExistsResp();
			// req.Token must be set, because ToUADongleId is called on it directly.
			var token = req.Token.ToUADongleId();
			// if Cert isn't null KeyId is ignored
			if (req.Cert is { Length: > 0 })
			{
				var res = UniCryptWrapper.UCL_Cert_GetExtStructB(req.Cert, out UAExtCertInfo info);
				if (res != 0)
				{
					resp.Code = Errors.EGetCertInfo;
					resp.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
					return resp;
				}

				// Once the certificate decodes, its identifier replaces whatever KeyId the caller
				// passed.
				req.KeyId = info.subjectKeyIdentifier;
			}

			if (!UniCryptWrapper.Dongles_NamedKeyExists(token, req.KeyId))
			{
				resp.Code = Errors.EKeyAbsent;
				resp.Message = Msg.EKeyAbsent;
			}

			return resp;
		}

		/// <summary>
		/// Applies the signers in list order, and each one signs the output of the previous one.
		/// The result therefore carries nested signatures from every signer. One GovSignReq object
		/// is reused, with all of its fields overwritten on each pass. Processing stops at the
		/// first failure: Body is cleared and that signer's code and message are copied. An empty
		/// Signers list returns the original body with OK.
		/// </summary>
		public static Xchg.GovSignExResp MakeGovSignEx(MeCallCtx mc, Xchg.GovSignExReq req, IMeLic meLic)
		{
			var ret = new Xchg.GovSignExResp();
			var reqSingle = new Xchg.GovSignReq();
			ret.Body = req.Body;
			foreach (var kp in req.Signers)
			{
				// Feeding ret.Body back in is what chains the signatures. With signers A then B, B
				// signs the buffer A produced, not the original body.
				reqSingle.Body = ret.Body;
				reqSingle.Cert = kp.Cert;
				reqSingle.Key = kp.Key;
				reqSingle.Token = kp.Token;
				reqSingle.Password = kp.Password;
				reqSingle.CheckVoName = kp.CheckVoName;
				reqSingle.TSP = kp.TSP;
				reqSingle.OCSP = kp.OCSP;
				// Calls the three-argument MakeGovSign, so each signer's certificate must allow
				// signing and TSP follows that signer's own flag.
				var partialRet = MakeGovSign(mc, reqSingle, meLic);
				if (partialRet.Code != Errors.OK)
				{
					ret.Body = null;

					ret.Code = partialRet.Code;
					ret.Message = partialRet.Message;
					break;
				}

				ret.Body = partialRet.Body;
			}

			return ret;
		}

		/// <summary>
		/// Decodes the certificate and passes it to the UAExtCertInfo overload. Only a decoding
		/// failure is handled here.
		/// </summary>
		public static Xchg.ResponseBase CheckVoName(byte[] cert, byte[] doc)
		{
			var ret = new Xchg.ResponseBase();
			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo certInfo);
			if (res != 0)
			{
				ret.Code = Errors.EGetCertInfo;
				ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
				return ret;
			}

			return CheckVoName(certInfo, doc);
		}

		/// <summary>
		/// Перевірка співпадіння ЄДРПОУ сертифікату і реквізиту FIRM_EDRPOU або SIDE_EDRPOU_K
		/// </summary>
		public static Xchg.ResponseBase CheckSignerEdrpou(UAExtCertInfo certInfo, byte[] doc)
		{
			var ret = new Xchg.ResponseBase();

			// Strips header, packing and signature layers without checking the signatures and with
			// no decrypt keys. An encrypted document therefore stops here, and its parse error is
			// returned as this check's result.
			var resParse = ParseBlock(doc, null, false);
			if (resParse.Code != Errors.OK)
			{
				ret.Code = resParse.Code;
				ret.Message = resParse.Message;
				return ret;
			}

			doc = resParse.Text;

			var doc_xml = new XmlDocument();
			// With XmlResolver set to null, loading does not fetch external DTDs or entities.
			doc_xml.XmlResolver = null;

			// A body that is not XML passes with OK, so only an XML document can fail this check.
			try
			{
				using (var ms = new MemoryStream(doc))
					doc_xml.Load(ms);
			}
			catch
			{
				// документ не XML - перевірку не проводимо

				return ret;
			}

			string edrpou;

			// A certificate without an EDRPOU falls back to its DRFO code, so an individual's
			// certificate is compared by that value.
			if (string.IsNullOrEmpty(certInfo.EDRPOU))
				edrpou = certInfo.DRFO;
			else
				edrpou = certInfo.EDRPOU;

			var firmEdrpou_EQ = false;

			// The check passes if either FIRM_EDRPOU or SIDE_EDRPOU_K equals the code under
			// string.Compare. A missing row, or a row with an empty VALUE, counts as no match. A
			// document with neither row therefore fails with ECertEdrpouNEQ.
			var nodeEDRPOU = doc_xml.SelectSingleNode("ZVIT/ORG/CARD/DOCUMENT/ROW[@NAME=\"FIRM_EDRPOU\"]/VALUE");
			if (nodeEDRPOU != null && nodeEDRPOU.FirstChild != null && !string.IsNullOrEmpty(nodeEDRPOU.FirstChild.Value))
				firmEdrpou_EQ = string.Compare(edrpou, nodeEDRPOU.FirstChild.Value) == 0;

			var sideEdrpou_EQ = false;
			nodeEDRPOU = doc_xml.SelectSingleNode("ZVIT/ORG/CARD/DOCUMENT/ROW[@NAME=\"SIDE_EDRPOU_K\"]/VALUE");
			if (nodeEDRPOU != null && nodeEDRPOU.FirstChild != null && !string.IsNullOrEmpty(nodeEDRPOU.FirstChild.Value))
				sideEdrpou_EQ = string.Compare(edrpou, nodeEDRPOU.FirstChild.Value) == 0;

			if (!firmEdrpou_EQ && !sideEdrpou_EQ)
			{
				ret.Code = Errors.ECertEdrpouNEQ;
				ret.Message = Msg.ECertEdrpouNEQ;
			}

			return ret;
		}

		public static Xchg.ResponseBase CheckVoName(UAExtCertInfo certInfo, byte[] doc)
		{
			var ret = new Xchg.ResponseBase();
			// A SignNPack certificate whose EDRPOU has at most 8 characters, starts with a digit,
			// and has an empty DRFO or one equal to the EDRPOU skips the name check. A KupSign
			// certificate always skips it. An empty EDRPOU does not skip it.
			if (certInfo.Type == (int) DocSignState.SignNPack)
			{
				if (!string.IsNullOrEmpty(certInfo.EDRPOU) && certInfo.EDRPOU.Length <= 8 && char.IsDigit(certInfo.EDRPOU[0]) &&
				    (string.IsNullOrEmpty(certInfo.DRFO) || certInfo.EDRPOU == certInfo.DRFO))
					return ret;
			}
			else if (certInfo.Type == (int) DocSignState.KupSign)
				return ret;

			// The parsed text must be XML here. Unlike in CheckSignerEdrpou, the Load call below
			// is not wrapped in a try, so a non-XML body raises an exception to the caller.
			var resParse = ParseBlock(doc, null, false);
			if (resParse.Code != Errors.OK)
			{
				ret.Code = resParse.Code;
				ret.Message = resParse.Message;
				return ret;
			}

			doc = resParse.Text;

			// The char code chooses the document layout. A code starting with J or F selects the
			// DECLAR layout; anything else, including null, selects the ZVIT card layout.
			var cardCharCode = PtnImpl.GetXmlCharCode(doc);

			var doc_xml = new XmlDocument();
			doc_xml.XmlResolver = null;
			using (var ms = new MemoryStream(doc))
				doc_xml.Load(ms);

			// A document with no char code but an Answer element anywhere in it is exempt from the
			// name check.
			if (cardCharCode == null && doc_xml.SelectSingleNode("//Answer") != null)
				return ret;

			string voName;
			XmlNode nodeVoName;

			if (cardCharCode != null && (cardCharCode.StartsWith("J") || cardCharCode.StartsWith("F")))
			{
                // In the DECLAR layout the name is read from HBOS, as the text of its first child.
                // A missing node or child gives null.
                nodeVoName = doc_xml.SelectSingleNode("DECLAR/DECLARBODY/HBOS");
                voName = nodeVoName?.FirstChild?.Value;
			}
			else
			{
                nodeVoName = doc_xml.SelectSingleNode("ZVIT/ORG/CARD/DOCUMENT/ROW[@NAME=\"VO_NAME\"][@LINE=\"0\"][@TAB=\"0\"]/VALUE");
                voName = nodeVoName?.FirstChild?.Value;
			}

			// A missing or empty name fails with ESignNoVoName before any matching is tried.
			if (string.IsNullOrEmpty(voName))
			{
				ret.Code = Errors.ESignNoVoName;
				ret.Message = Msg.ESignNoVoName;
				return ret;
			}

			var comp = new NameFieldParser();
			// NameFieldParser compares the name text with a one-entry list built from this
			// certificate's serial and name. A null or empty result means the certificate does not
			// match the name.
			var res = comp.FindCertifMatches(voName, new List<CertInfo>(new[] { new CertInfo {Serial = certInfo.serialNumber, Name = certInfo.Name}}));
			if (res == null || res.Count == 0)
			{
                // The trace records EDRPOU, DRFO, name and type (both the number and the
                // DocSignState name) to help diagnose mismatches.
                EdiLogger.LogTrace("Crypto.CheckVoName", Msg.MsgNoOwnerCert + Msg.MsgCurrEdrpou + certInfo.EDRPOU + Msg.MsgDrfo +
					certInfo.DRFO + Msg.MsgName + certInfo.Name + Msg.MsgType + certInfo.Type + " (" + (DocSignState)certInfo.Type + ")");

				ret.Code = Errors.ESignNoVoCert;
				ret.Message = Msg.ESignNoVoCert;
			}

			return ret;
		}

		/// <summary>
		/// Returns true if either NonRepudiation or DigitalSignature is set in KeyUsage; one flag
		/// is enough.
		/// </summary>
		public static bool IsSertForSign(UAExtCertInfo certInfo)
		{
			return (certInfo.KeyUsage & (TenKeyUsage.enKuNonRepudiation | TenKeyUsage.enKuDigitalSignature)) != 0;
		}

		/// <summary>
		/// Returns true only if KeyAgreement is set. Encrypt and CadesEncrypt require this on the
		/// sender certificate.
		/// </summary>
		public static bool IsSertForCrypt(UAExtCertInfo certInfo)
		{
			return (certInfo.KeyUsage & TenKeyUsage.enKuKeyAgreement) != 0;
		}

		/// <summary>
		/// Defaults checkSignCert to true, so the certificate must allow signing.
		/// </summary>
		public static Xchg.GovSignResp MakeGovSign(MeCallCtx mc, Xchg.GovSignReq req, IMeLic meLic)
		{
			return MakeGovSign(mc, req, meLic, true);
		}

		/// <summary>
		/// Takes requestTsp from the request's TSP flag.
		/// </summary>
		public static Xchg.GovSignResp MakeGovSign(MeCallCtx mc, Xchg.GovSignReq req, IMeLic meLic, bool checkSignCert)
		{
			return MakeGovSign(mc, req, meLic, checkSignCert, req.TSP);
		}

		/// <summary>
		/// Runs its checks in a fixed order and returns at the first failure: certificate decode,
		/// license, key usage (when checkSignCert is true), name match (when CheckVoName is set),
		/// OCSP (when OCSP is set), then signing. The license check throws through
		/// ModelBase.ThrowInvalidLic instead of returning an error, and it is skipped when meLic is
		/// null.
		/// </summary>
		public static Xchg.GovSignResp MakeGovSign(MeCallCtx mc, Xchg.GovSignReq req, IMeLic meLic, bool checkSignCert, bool requestTsp)
		{
			var ret = new Xchg.GovSignResp();
			byte[] res_buf;

			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(req.Cert, out UAExtCertInfo certInfo);
			if (res != 0)
			{
				ret.Code = Errors.EGetCertInfo;
				ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
				return ret;
			}

			if(meLic != null)
				if (!meLic.CanProc(string.IsNullOrEmpty(certInfo.EDRPOU) ? certInfo.DRFO : certInfo.EDRPOU, null))
					ModelBase.ThrowInvalidLic();

			if (checkSignCert && !IsSertForSign(certInfo))
			{
				ret.Code = Errors.ECryptCertNotForSign;
				ret.Message = Msg.ECryptCertNotForSign;
				return ret;
			}

			if (req.CheckVoName)
			{
				var voNameRes = CheckVoName(certInfo, req.Body);
				if (voNameRes.Code != Errors.OK)
				{
					ret.Code = voNameRes.Code;
					ret.Message = voNameRes.Message;
					return ret;
				}
			}

			if (req.OCSP)
			{
				// The OCSP result is copied whole with FromBase, so its code and text reach the
				// caller unchanged.
				var ocspResp = CheckCertByOCSP(req.Cert);
				if (ocspResp.Code != Errors.OK)
				{
					ret.FromBase(ocspResp);
					return ret;
				}
			}

			// requestTsp is passed twice, as the seventh and the last argument. Only a zero result
			// stores the signed buffer in Body.
			res = UniCryptWrapper.MakeSign(req.Body, out res_buf, req.Key, req.Token?.ToUADongleId(), req.Cert, 
				Xchg.CryptoTokenId.MakePass(req.Token, req.Password), requestTsp, 0L, true, false, false,
				PrgInteropMode.PrgNone, requestTsp);
			// Same mapping as GetCryptoError, written out here for the response type.
			switch ((CryptErrors) res)
			{
			case CryptErrors.CRYPT_OK:
				ret.Body = res_buf;
				break;
			case CryptErrors.CRYPT_PWD_CANCELLED:
			case CryptErrors.CRYPT_SK_NOT_MATCH:
				ret.Code = Errors.ECryptSkNotMatch;
				ret.Message = Msg.ECryptSkNotMatch;
				break;
			case CryptErrors.CRYPT_BAD_PASSWORD:
				ret.Code = Errors.ECryptBadPassword;
				ret.Message = Msg.ECryptBadPassword;
				break;
			case CryptErrors.ETOKEN_NOT_PRESENT:
				ret.Code = Errors.ECryptTokenErr;
				ret.Message = string.Format(Msg.ECryptTokenErr, "") + ": \"" + Msg.MsgTockenNotPresentError + "\"";
				break;
			case CryptErrors.VALREREL_ERROR_TOKEN:
				ret.Code = Errors.ECryptTokenErr;
				ret.Message = string.Format(Msg.ECryptTokenErr, "");
				break;
            default:
                ret.Code = Errors.ECryptSignErr;
                ret.Message = string.Format(Msg.ECryptSignErr, UniCryptWrapper.GetErrorStr(res));
				break;
            }

			return ret;
		}

		/// <summary>
		/// Signs up to three kinds of content with one certificate and key, each separately through
		/// DoMakePtnSign: the document body, its image representation and each attachment. The name
		/// and EDRPOU checks run only when Body is present. Any failure returns at once. Results
		/// already stored stay in ret, except that an attachment failure clears Body and
		/// Attachments; ImageBody is not cleared.
		/// </summary>
		public static Xchg.PtnSignResp MakePtnSign(Xchg.PtnSignReq req)
		{
			var ret = new Xchg.PtnSignResp();
			Errors retCode;
			string retMessage;

			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(req.Cert, out UAExtCertInfo certInfo);
			if (res != 0)
			{
				ret.Code = Errors.EGetCertInfo;
				ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
				return ret;
			}

			if (!IsSertForSign(certInfo))
			{
				ret.Code = Errors.ECryptCertNotForSign;
				ret.Message = Msg.ECryptCertNotForSign;
				return ret;
			}

			// With no Body, the name check is skipped even if CheckVoName is requested.
			if (req.Body != null && req.CheckVoName)
			{
				var voNameRes = CheckVoName(certInfo, req.Body);
				if (voNameRes.Code != Errors.OK)
				{
					ret.Code = voNameRes.Code;
					ret.Message = voNameRes.Message;
					return ret;
				}
			}

			// перевірка співпадіння ЄДРПОУ сертифікату і реквізиту FIRM_EDRPOU або SIDE_EDRPOU_K
			if (req.Body != null && req.CheckSignerEdrpou)
			{
				var resCert = CheckSignerEdrpou(certInfo, req.Body);
				if (resCert.Code != Errors.OK)
				{
					ret.Code = resCert.Code;
					ret.Message = resCert.Message;
					return ret;
				}
			}

			// перевірка, що сертифікат не прострочений
			res = UniCryptWrapper.CertCheckExpired(req.Cert);
			if (res != 0)
			{
				// An expired certificate gets its own message; other nonzero codes reuse the
				// certificate-info text. In both cases the raw wrapper code is cast straight into
				// Errors.
				if (res == (int)CryptAlerts.CRYPT_CERT_EXPIRED)
					ret.Message = Msg.ECertHasExpired;
				else
					ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));

				ret.Code = (Errors)res;
				return ret;
			}

			// подпись документа
			if (req.Body != null)
			{
				// Each DoMakePtnSign call decodes the certificate again and requests a timestamp
				// and OCSP data from the wrapper.
				DoMakePtnSign(req.Body, req.Cert, req.Key, req.Token, req.Password,
					out retCode, out retMessage, out var signedBody);

				if (retCode != Errors.OK)
				{
					ret.Code = retCode;
					ret.Message = retMessage;
					return ret;
				}

				ret.Body = signedBody;
			}

			// подпись графического представления
			if (req.ImageBody?.Body != null)
			{
				DoMakePtnSign(req.ImageBody.Body, req.Cert, req.Key, req.Token, req.Password,
						out retCode, out retMessage, out var signedBody);

				if (retCode != Errors.OK)
				{
					ret.Code = retCode;
					ret.Message = retMessage;
					return ret;
				}

				ret.ImageBody = new PtnDocFile();
				ret.ImageBody.Body = signedBody;
				ret.ImageBody.FileName = req.ImageBody.FileName;
			}

			// подпись вложений
			if (req.Attachments != null && req.Attachments.Count > 0)
			{
				// Signed attachments keep the order of req.Attachments.
				ret.Attachments = new List<byte[]>(req.Attachments.Count);
				foreach (var unsignedAttach in req.Attachments)
				{
					DoMakePtnSign(unsignedAttach, req.Cert, req.Key, req.Token, req.Password,
						out retCode, out retMessage, out var signedAttach);

					if (retCode != Errors.OK)
					{
						ret.Body = null;
						ret.Attachments = null;
						ret.Code = retCode;
						ret.Message = retMessage;
						return ret;
					}

					ret.Attachments.Add(signedAttach);
				}
			}

			return ret;
		}

		/// <summary>
		/// Signs one buffer and reports through out parameters. retBody is null unless signing
		/// succeeds, and retCode is OK only on success. The certificate is decoded first so that a
		/// bad certificate fails before the wrapper tries to sign.
		/// </summary>
		public static void DoMakePtnSign(byte[] body, byte[] cert, byte[] key, Xchg.CryptoTokenId token,
								string password, out Errors retCode, out string retMessage, out byte[] retBody)
		{
			retCode = Errors.OK;
			retMessage = null;
			retBody = null;

			int res;

            res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo certInfo);
            if (res != 0)
            {
                retCode = Errors.EGetCertInfo;
                retMessage = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
                return;
            }

            // This MakeSign overload also returns an OCSP response, which can explain a signing
            // failure better than the raw code.
            res = UniCryptWrapper.MakeSign(body, out byte[] res_buf, key, token?.ToUADongleId(), cert,
                Xchg.CryptoTokenId.MakePass(token, password), true, 0L, true, false, true,
                PrgInteropMode.PrgNone, true, true,
                out Xchg.ResponseBase respOCSP);
            if (res == 0)
            {
                retBody = res_buf;
            }
            else
            {
                // An OCSP response with a non-OK code takes priority. Otherwise the raw code is
                // mapped by GetCryptoError.
                if (respOCSP != null && respOCSP.Code != Errors.OK)
                {
                    retCode = respOCSP.Code;
                    retMessage = respOCSP.Message;
                }
                else
                {
                    var res2 = GetCryptoError(res);
                    retCode = res2.Code;
                    retMessage = res2.Message;
                }
            }
        }

		/// <summary>
		/// Encrypts body for one recipient certificate using the sender's certificate and key. The
		/// sender certificate must allow key agreement, and CheckCertKey must accept the key before
		/// any encryption. Results go into the resp argument. Null is returned when a pre-check
		/// fails; after CryptEncrypt the wrapper's buffer is returned whatever its code, so callers
		/// must test resp.Code.
		/// </summary>
		public static byte[] Encrypt(byte[] body, byte[] rcvCert, byte[] cert, byte[] key, Xchg.CryptoTokenId token, string pass, 
			Xchg.ResponseBase resp)
		{
			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out UAExtCertInfo snd_info);
			if (res != 0)
			{
				resp.Code = Errors.EGetCertInfo;
				resp.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
				return null;
			}

			if (!IsSertForCrypt(snd_info))
			{
				resp.Code = Errors.ECryptCertNotForCrypt;
				resp.Message = Msg.ECryptCertNotForCrypt;
				return null;
			}

			// CheckCertKey gets a null call context. For a token key it also makes a trial
			// signature before encryption goes ahead.
			var respCheck = CheckCertKey(null, new Xchg.CheckCertKeyReq
			{
				Cert = cert,
				Key = key,
				Token = token,
				Password = pass
			});
			if (respCheck.Code != Errors.OK)
			{
				resp.Code = respCheck.Code;
				resp.Message = respCheck.Message;
				return null;
			}

			res = UniCryptWrapper.CryptEncrypt(body, out byte[] res_buf,
				rcvCert, cert, key, token?.ToUADongleId(), Xchg.CryptoTokenId.MakePass(token, pass));
			switch ((CryptErrors)res)
			{
			case CryptErrors.CRYPT_OK:
				resp.Code = Errors.OK;
				resp.Message = null;
				break;
			case CryptErrors.CRYPT_PWD_CANCELLED:
			case CryptErrors.CRYPT_SK_NOT_MATCH:
				resp.Code = Errors.ECryptSkNotMatch;
				resp.Message = Msg.ECryptSkNotMatch;
				break;
			case CryptErrors.CRYPT_BAD_PASSWORD:
				resp.Code = Errors.ECryptBadPassword;
				resp.Message = Msg.ECryptBadPassword;
				break;
			case CryptErrors.ETOKEN_NOT_PRESENT:
				resp.Code = Errors.ECryptTokenErr;
				resp.Message = string.Format(Msg.ECryptTokenErr, "") + ": \"" + Msg.MsgTockenNotPresentError + "\"";
				break;
			case CryptErrors.VALREREL_ERROR_TOKEN:
				resp.Code = Errors.ECryptTokenErr;
				resp.Message = string.Format(Msg.ECryptTokenErr, "");
				break;
			// Unlisted codes become the encrypt error, not the sign error that GetCryptoError
			// uses.
			default:
				resp.Code = Errors.ECryptEncryptErr;
				resp.Message = string.Format(Msg.ECryptEncryptErr, UniCryptWrapper.GetErrorStr(res));
				break;
			}

			return res_buf;
		}

		/// <summary>
		/// Applies the same sender checks as Encrypt, but encrypts for a whole list of recipients
		/// in one Crypt_MULTI_EncryptStream call. Its code mapping matches Encrypt's.
		/// </summary>
		public static byte[] CadesEncrypt(byte[] body, List<byte[]> rcvCerts, 
			byte[] senderCert, byte[] senderKey, Xchg.CryptoTokenId senderToken, string senderKeyPass,
			Xchg.ResponseBase resp)
		{
			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(senderCert, out UAExtCertInfo snd_info);
			if (res != 0)
			{
				resp.Code = Errors.EGetCertInfo;
				resp.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
				return null;
			}

			if (!IsSertForCrypt(snd_info))
			{
				resp.Code = Errors.ECryptCertNotForCrypt;
				resp.Message = Msg.ECryptCertNotForCrypt;
				return null;
			}

			var respCheck = CheckCertKey(null, new Xchg.CheckCertKeyReq
			{
				Cert = senderCert,
				Key = senderKey,
				Token = senderToken,
				Password = senderKeyPass
			});
			if (respCheck.Code != Errors.OK)
			{
				resp.Code = respCheck.Code;
				resp.Message = respCheck.Message;
				return null;
			}

			// All recipient certificates go to the wrapper together, so the output holds one
			// encryption channel for each of them.
			res = UniCryptWrapper.Crypt_MULTI_EncryptStream(body, rcvCerts, 
				senderCert, senderKey, senderToken?.ToUADongleId(), Xchg.CryptoTokenId.MakePass(senderToken, senderKeyPass),
				out byte[] res_buf, true);

			switch ((CryptErrors)res)
			{
				case CryptErrors.CRYPT_OK:
					resp.Code = Errors.OK;
					resp.Message = null;
					break;
				case CryptErrors.CRYPT_PWD_CANCELLED:
				case CryptErrors.CRYPT_SK_NOT_MATCH:
					resp.Code = Errors.ECryptSkNotMatch;
					resp.Message = Msg.ECryptSkNotMatch;
					break;
				case CryptErrors.CRYPT_BAD_PASSWORD:
					resp.Code = Errors.ECryptBadPassword;
					resp.Message = Msg.ECryptBadPassword;
					break;
				case CryptErrors.ETOKEN_NOT_PRESENT:
					resp.Code = Errors.ECryptTokenErr;
					resp.Message = string.Format(Msg.ECryptTokenErr, "") + ": \"" + Msg.MsgTockenNotPresentError + "\"";
					break;
				case CryptErrors.VALREREL_ERROR_TOKEN:
					resp.Code = Errors.ECryptTokenErr;
					resp.Message = string.Format(Msg.ECryptTokenErr, "");
					break;
				default:
					resp.Code = Errors.ECryptEncryptErr;
					resp.Message = string.Format(Msg.ECryptEncryptErr, UniCryptWrapper.GetErrorStr(res));
					break;
			}

			return res_buf;
		}

		/// <summary>
		/// Finds which of the supplied certificates the block was encrypted for, validates their
		/// keys with CheckCertKey, then tries them in list order until one decrypts. Results are
		/// written into resp and the decrypted buffer is returned; it is null when no usable key is
		/// found.
		/// </summary>
		public static byte[] Decrypt(byte[] body, byte[] senderCert, Xchg.CertKeyList rcvKeys, Xchg.ResponseBase resp)
		{
			Xchg.CertKeyList decryptCerts = null;

			// GetCryptInfo lists the recipient entries stored in the encrypted block.
			var res = UniCryptWrapper.GetCryptInfo(body, out var crypt_info);
			if (res != 0)
			{
				resp.Code = Errors.ECryptDecryptErr;
				resp.Message = string.Format(Msg.ECryptDecryptErr, UniCryptWrapper.GetErrorStr(res));
				return null;
			}

			decryptCerts = new Xchg.CertKeyList();
			// кількість каналів шифрування є по одному на кожний сертифікат, тому перебор сертифікатів не попінно провокувати помилку
			Xchg.CheckCertKeyResp respDecryptPasswordError = null;
			foreach (var certInfo in rcvKeys)
			{
				// A supplied certificate that fails to decode is skipped without any error.
				res = UniCryptWrapper.UCL_Cert_GetExtStructB(certInfo.Cert, out UAExtCertInfo uaInfo);
				if (res != 0)
					continue;
				var currUaSerial = CertUtils.TrimPublicKeyId(uaInfo.subjectKeyIdentifier);
				foreach (var ci in crypt_info)
				{
					Xchg.CertKeyListItem currCert = null;
					// An entry with an identifier is compared with the trimmed subject key
					// identifier. Otherwise the serial number and the issuer must both match. All
					// comparisons ignore case.
					if (!string.IsNullOrEmpty(ci.Serial))
					{
						if (string.Compare(ci.Serial, currUaSerial, true) == 0)
							currCert = certInfo;
					}
					else if (!string.IsNullOrEmpty(ci.SN) &&
									string.Compare(ci.SN, uaInfo.serialNumber, true) == 0 &&
									string.Compare(ci.IssuerSN, uaInfo.issuerID, true) == 0)
					{
						currCert = certInfo;
					}

					if (currCert != null)
					{
						respDecryptPasswordError = CheckCertKey(null, new Xchg.CheckCertKeyReq
						{
							Cert = currCert.Cert,
							Key = currCert.Key,
							Token = currCert.Token,
							Password = currCert.Password
						});
						if (respDecryptPasswordError.Code == Errors.OK)
							decryptCerts.Add(currCert);
                        EdiLogger.LogTrace("Decrypt",
                            $"Certificate found but check key failed: {respDecryptPasswordError.Code} {respDecryptPasswordError.Message}");
                        // The inner loop stops at the first matching entry whether or not its key
                        // check passed, so each supplied certificate is added at most once.
                        break;
					}

				}
			}

			// No usable key was found. If any certificate matched, its key-check error is
			// reported; otherwise ECryptDecryptErr with the no-certificates text.
			if (decryptCerts.Count == 0)
			{
                EdiLogger.LogTrace("Decrypt", $"Certificate not found\r\n{GetCryptInfoMessage(body, rcvKeys)}");
				if (respDecryptPasswordError != null)
				{
					resp.Code = respDecryptPasswordError.Code;
					resp.Message = respDecryptPasswordError.Message;
				}
				else
				{
					resp.Code = Errors.ECryptDecryptErr;
					resp.Message = string.Format(Msg.ECryptEncryptNoCerts, string.Empty);
				}

				return null;
			}

			byte[] res_buf = null;

			// Tries the validated keys in order. res keeps the code of the last attempt, and that
			// code drives the mapping below.
			foreach (var decryptCert in decryptCerts)
			{
				res = UniCryptWrapper.CryptDecrypt(body, out res_buf, decryptCert.Cert, decryptCert.Key,
				            decryptCert.Token?.ToUADongleId(), Xchg.CryptoTokenId.MakePass(decryptCert.Token, decryptCert.Password), senderCert);
				if (res == 0)
					break;
			}

			switch ((CryptErrors)res)
			{
			case CryptErrors.CRYPT_OK:
				resp.Code = Errors.OK;
				resp.Message = null;
				break;
			case CryptErrors.CRYPT_PWD_CANCELLED:
			case CryptErrors.CRYPT_SK_NOT_MATCH:
				resp.Code = Errors.ECryptSkNotMatch;
				resp.Message = Msg.ECryptSkNotMatch;
				break;
			case CryptErrors.CRYPT_BAD_PASSWORD:
				resp.Code = Errors.ECryptBadPassword;
				resp.Message = Msg.ECryptBadPassword;
				break;
			case CryptErrors.ETOKEN_NOT_PRESENT:
				resp.Code = Errors.ECryptTokenErr;
				resp.Message = string.Format(Msg.ECryptTokenErr, "") + ": \"" + Msg.MsgTockenNotPresentError + "\"";
				break;
			case CryptErrors.VALREREL_ERROR_TOKEN:
				resp.Code = Errors.ECryptTokenErr;
				resp.Message = string.Format(Msg.ECryptTokenErr, "");
				break;
			default:
				resp.Code = Errors.ECryptDecryptErr;
				resp.Message = string.Format(Msg.ECryptDecryptErr, UniCryptWrapper.GetErrorStr(res));
				break;
			}

			if (res != 0)
			{
				// On failure the message is extended with recipient details from
				// GetCryptInfoMessage, to help match keys to the block.
				var cryptInfoMessage = GetCryptInfoMessage(body, rcvKeys);
				if (!string.IsNullOrEmpty(cryptInfoMessage))
					resp.Message = resp.Message + Environment.NewLine + cryptInfoMessage;
                EdiLogger.LogTrace("Decrypt",$"Decrypt error {res}\r\n{cryptInfoMessage}");
			}

			return res_buf;
		}

		/// <summary>
		/// Calls the full overload and discards the extended recipient info.
		/// </summary>
		public static byte[] CadesDecrypt(byte[] body, out byte[] senderCert, Xchg.CertKeyList rcvKeys, Xchg.ResponseBase resp)
		{
			return CadesDecrypt(body, out senderCert, rcvKeys, resp, out _);
		}

		/// <summary>
		/// Selects keys the same way as Decrypt, for CAdES envelopes, with two differences. A
		/// failed key check is not kept, so having no usable key always gives the generic
		/// no-certificates error. The sender certificate is taken out of the envelope through
		/// senderCert instead of being passed in. cryptInfoEx is filled by GetCryptInfo before any
		/// key is tried.
		/// </summary>
		public static byte[] CadesDecrypt(byte[] body, out byte[] senderCert, Xchg.CertKeyList rcvKeys, Xchg.ResponseBase resp, 
			out List<UAExtCertInfo> cryptInfoEx)
		{
			Xchg.CertKeyList decryptCerts = null;
			// senderCert starts as null, so it stays null on every early return.
			senderCert = null;

			var res = UniCryptWrapper.GetCryptInfo(body, out List<UACertInfo> crypt_info, out cryptInfoEx);
			if (res != 0)
			{
				resp.Code = Errors.ECryptDecryptErr;
				resp.Message = string.Format(Msg.ECryptDecryptErr, UniCryptWrapper.GetErrorStr(res));
				return null;
			}

			decryptCerts = new Xchg.CertKeyList();
			// кількість каналів шифрування є по одному на кожний сертифікат, тому перебор сертифікатів не попінно провокувати помилку
			foreach (var certInfo in rcvKeys)
			{
				res = UniCryptWrapper.UCL_Cert_GetExtStructB(certInfo.Cert, out UAExtCertInfo uaInfo);
				if (res != 0)
					continue;
				var currUaSerial = CertUtils.TrimPublicKeyId(uaInfo.subjectKeyIdentifier);
				foreach (var ci in crypt_info)
				{
					Xchg.CertKeyListItem currCert = null;
					if (!string.IsNullOrEmpty(ci.Serial))
					{
						if (string.Compare(ci.Serial, currUaSerial, true) == 0)
							currCert = certInfo;
					}
					else if (!string.IsNullOrEmpty(ci.SN) &&
					         string.Compare(ci.SN, uaInfo.serialNumber, true) == 0 &&
					         string.Compare(ci.IssuerSN, uaInfo.issuerID, true) == 0)
					{
						currCert = certInfo;
					}

					if (currCert != null)
					{
						var respCheck = CheckCertKey(null, new Xchg.CheckCertKeyReq
						{
							Cert = currCert.Cert,
							Key = currCert.Key,
							Token = currCert.Token,
							Password = currCert.Password
						});
						if (respCheck.Code == Errors.OK)
							decryptCerts.Add(currCert);
                        EdiLogger.LogTrace("Decrypt",
                            $"Certificate found but check key failed: {respCheck.Code} {respCheck.Message}");
                        break;
					}
				}
			}

			if (decryptCerts.Count == 0)
			{
                EdiLogger.LogTrace("Decrypt", $"Certificate not found\r\n{GetCryptInfoMessage(body, rcvKeys)}");
				resp.Code = Errors.ECryptDecryptErr;
				resp.Message = string.Format(Msg.ECryptEncryptNoCerts, string.Empty);
				return null;
			}

			byte[] res_buf = null;
			
			foreach (var decryptCert in decryptCerts)
			{
				// Each attempt overwrites senderCert, so after the loop it holds the value from
				// the last attempt.
				res = UniCryptWrapper.CadesDecrypt(body, out res_buf, out senderCert,
						decryptCert.Key,
						decryptCert.Token?.ToUADongleId(), 
						Xchg.CryptoTokenId.MakePass(decryptCert.Token, decryptCert.Password), decryptCert.Cert);
				if (res == 0)
					break;
			}

			switch ((CryptErrors)res)
			{
			case CryptErrors.CRYPT_OK:
				resp.Code = Errors.OK;
				resp.Message = null;
				break;
			case CryptErrors.CRYPT_PWD_CANCELLED:
			case CryptErrors.CRYPT_SK_NOT_MATCH:
				resp.Code = Errors.ECryptSkNotMatch;
				resp.Message = Msg.ECryptSkNotMatch;
				break;
            case CryptErrors.CRYPT_BAD_PASSWORD:
                resp.Code = Errors.ECryptBadPassword;
                resp.Message = Msg.ECryptBadPassword;
                break;
            case CryptErrors.ETOKEN_NOT_PRESENT:
				resp.Code = Errors.ECryptTokenErr;
				resp.Message = string.Format(Msg.ECryptTokenErr, "") + ": \"" + Msg.MsgTockenNotPresentError + "\"";
				break;
            case CryptErrors.VALREREL_ERROR_TOKEN:
                resp.Code = Errors.ECryptTokenErr;
                resp.Message = string.Format(Msg.ECryptTokenErr, "");
                break;
			default:
				resp.Code = Errors.ECryptDecryptErr;
				resp.Message = string.Format(Msg.ECryptDecryptErr, UniCryptWrapper.GetErrorStr(res));
				break;
			}

			if (res != 0)
			{
				var cryptInfoMessage = GetCryptInfoMessage(body, rcvKeys);
				if (!string.IsNullOrEmpty(cryptInfoMessage))
					resp.Message = resp.Message + Environment.NewLine + cryptInfoMessage;
				EdiLogger.LogTrace("Decrypt",$"Decrypt error {res}\r\n{cryptInfoMessage}");
			}

			return res_buf;
		}

		/// <summary>
		/// Builds a diagnostic text. It lists the serial, SN and issuer of each supplied
		/// certificate that decodes, then the number of recipients in the block and their
		/// identifiers. An empty string is returned when the block's recipient info cannot be read.
		/// </summary>
		private static string GetCryptInfoMessage(byte[] buf, Xchg.CertKeyList rcvKeys)
		{
			var sb = new StringBuilder();

			if (UniCryptWrapper.GetCryptInfo(buf, out var crypt_info) == 0)
			{
				if (rcvKeys != null)
				{
					UACertInfo uaInfo;
					foreach (var certInfo in rcvKeys)
					{
						if (UniCryptWrapper.UCL_Cert_GetStructB(certInfo.Cert, out uaInfo) == 0)
						{
							sb.AppendLine(Msg.MsgCertForDecryption);
							sb.Append("  Serial:");
							sb.AppendLine(uaInfo.SerialVALREREL);
							sb.Append("  SN:");
							sb.AppendLine(uaInfo.SN);
							sb.Append("  Issuer:");
							sb.AppendLine(uaInfo.IssuerSN);
						}

					}
				}
				
				sb.Append(Msg.MsgEncryptedOn);
				sb.Append(crypt_info.Count);
				sb.AppendLine(Msg.MsgUser);
				if (crypt_info.Count != 0)
				{
					sb.AppendLine(Msg.MsgEncryptedOnCert);
					foreach (var ci in crypt_info)
					{
						sb.AppendLine(String.Empty);
						sb.Append("  Serial:");
						sb.AppendLine(ci.SerialVALREREL);
						sb.Append("  SN:");
						sb.AppendLine(ci.SN);
						sb.Append("  Issuer:");
						sb.AppendLine(ci.IssuerSN);
					}
				}

				return sb.ToString();
			}
			
			return string.Empty;
		}

		public static Xchg.ParseMsgResp ParseBlock(byte[] inBlock,
							Xchg.CertKeyList decryptKeys,
							bool verifySigns)
		{
			// Keeps only element 0. For a ZIP container that element holds the container-level
			// data, not the inner documents.
			var resArray = ParseBlockMulti(inBlock, decryptKeys, verifySigns);
			return resArray[0];
		}

		public static Xchg.ParseMsgResp ParseBlock(byte[] inBlock,
			Xchg.CertKeyList decryptKeys,
			bool verifySigns, out byte[] signedBuf)
		{
			// Always unpacks ZIP and returns element 0's SignedBuf through the out parameter.
			return ParseBlock(inBlock, decryptKeys, verifySigns, true, out signedBuf);
		}

		public static Xchg.ParseMsgResp ParseBlock(byte[] inBlock, 
			Xchg.CertKeyList decryptKeys, 
			bool verifySigns, bool unpackZip, out byte[] signedBuf)
		{
			var resArray = ParseBlockMulti(inBlock, decryptKeys,
				verifySigns ? VerifySignsKind.Verify : VerifySignsKind.NoVerify, unpackZip);
			signedBuf = resArray[0].SignedBuf;
			return resArray[0];
		}

		public static Xchg.ParseMsgResp[] ParseBlockMulti(byte[] inBlock, 
							Xchg.CertKeyList decryptKeys, 
							bool verifySigns)
		{
			// Maps the bool to Verify or NoVerify and always unpacks ZIP.
			return ParseBlockMulti(inBlock, decryptKeys, verifySigns ? VerifySignsKind.Verify : VerifySignsKind.NoVerify, true);
		}

		/// <summary>
		/// Peels a message one layer at a time. Each pass handles the detected layer type:
		/// transport header, LZMA packing, certificate prefix, decryption, signature, EDI container
		/// or ZIP. It then replaces inBlock with the inner content and detects the type again,
		/// until the type is BUF_UNKNOWN. Element 0 collects header fields and signers, and its
		/// Text ends up as the innermost content. Errors are returned in element 0.
		/// </summary>
		public static Xchg.ParseMsgResp[] ParseBlockMulti(byte[] inBlock,
			Xchg.CertKeyList decryptKeys,
			VerifySignsKind verifySigns, bool unpackZip)
		{
			var ret = new Xchg.ParseMsgResp[1];
			int res;
			byte[] tmp_buf = null;
			byte[] data_buf;
			byte[] cert = null;
			UAExtCertInfo info;

			ret[0] = new Xchg.ParseMsgResp();
			// SignedBuf starts as the raw input. It is replaced whenever a header or encryption
			// layer is removed, so it ends as the innermost buffer that still holds its
			// signatures.
			ret[0].SignedBuf = inBlock;

			var state = UniCryptWrapper.Buffer_GetType(inBlock);

			// при використанні трансп заголовку перші два-три байти можуть давати неправильний результат ("ES",'0x784)
			if (state == VALRERELBuffType.BUF_UNKNOWN)
			{
				using MemoryStream ms = new MemoryStream(inBlock);
				int curr;
				// Skips everything up to and including the first zero byte and keeps the rest. For
				// the five bytes a, b, 0, c, d, inBlock becomes the two bytes c, d. If there is no
				// zero byte, inBlock is unchanged.
				while ((curr = ms.ReadByte()) >= 0)
				{
					if (curr == 0)
					{
						inBlock = new byte[ms.Length - ms.Position];
						ms.Read(inBlock, 0, inBlock.Length);
						break;
					}
				}
			}

			// data_buf holds the block after the skip. It is used as SignedBuf only if a step has
			// left SignedBuf null.
			data_buf = inBlock;

			state = UniCryptWrapper.Buffer_GetType(inBlock);

			// mailHeader stays set after the loop, so the final step can write the header back in
			// front of SignedBuf.
			MailHeader mailHeader = null;

			while (state != VALRERELBuffType.BUF_UNKNOWN)
			{
				switch (state)
				{
				case VALRERELBuffType.BUF_PACKED:
					// A failed LZMA unpack is reported as a signature-check error.
					if (!Packed.UnpackXmlLZMA(inBlock, out tmp_buf))
					{
						ret[0].Code = Errors.ECryptCheckSign;
						ret[0].Message = Msg.ECryptCheckSign;
						return ret;
					}

					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_TRANSPORTABLE:
					mailHeader = new MailHeader();
					if (!mailHeader.ParseBlock(inBlock, out tmp_buf))
					{
						ret[0].Code = Errors.ETransHdrParse;
						ret[0].Message = Msg.ETransHdrParse;
						return ret;
					}
					// KvtNum and FinKvt are read only when the KVTNUM key is present. FinKvt is
					// true for any non-zero integer.
					if (mailHeader.ContainsKey(MailHeader.HeaderKeys.KVTNUM))
					{
						ret[0].KvtNum = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.KVTNUM, "0"));
						ret[0].FinKvt = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.FINKVT, "0")) != 0;
					}

					ret[0].FileName = mailHeader.GetValue(MailHeader.HeaderKeys.FILENAME);
					ret[0].Edrpou = mailHeader.GetValue(MailHeader.HeaderKeys.EDRPOU);
					ret[0].Dept = mailHeader.GetValue(MailHeader.HeaderKeys.DEPT);
					ret[0].RcvEdrpou = mailHeader.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU);
					ret[0].RcvDept = mailHeader.GetValue(MailHeader.HeaderKeys.RCV_DEPT);
					// Absent keys use the defaults 0 and -1. A value that is present but not an
					// integer makes int.Parse throw FormatException.
					ret[0].Result = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.RESULT, "0"));
					ret[0].StType = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.STTYPE, "-1"));
					// Dates must be exactly 14 digits, in the order year, month, day, hour,
					// minute, second. Any other form leaves the field unset.
					if (DateTime.TryParseExact(mailHeader.GetValue(MailHeader.HeaderKeys.SND_DATE), "yyyyMMddHHmmss",
					                           CultureInfo.InvariantCulture, DateTimeStyles.None, out var res_date))
						ret[0].MsgDate = res_date;
					ret[0].DocRegNum = mailHeader.GetValue(MailHeader.HeaderKeys.DOCRNN);
					if (DateTime.TryParseExact(mailHeader.GetValue(MailHeader.HeaderKeys.DOCRDT), "yyyyMMddHHmmss",
					                           CultureInfo.InvariantCulture, DateTimeStyles.None, out res_date))
						ret[0].DocRegDateTime = res_date;

					inBlock = tmp_buf;
					ret[0].HasTransHeader = true;
					ret[0].SignedBuf = tmp_buf;
					break;
                case VALRERELBuffType.BUF_VALREREL_CERTCRYPT:
					// GetCryptCert takes the block by ref and replaces it with the remainder. The
					// extracted certificate is kept in cert and later passed to Decrypt as the
					// sender certificate.
					res = UniCryptWrapper.GetCryptCert(ref inBlock, out cert);
					if (res != 0)
					{
						ret[0].Code = Errors.ECertCryptParse;
						ret[0].Message = Msg.ECertCryptParse + " " + UniCryptWrapper.GetErrorStr(res);
						return ret;
					}
					break;
				case VALRERELBuffType.BUF_UNI_CRYPT:
					// An encrypted layer with no keys fails at once, without calling the wrapper.
					if (decryptKeys == null || decryptKeys.Count == 0)
					{
						ret[0].Code = Errors.ECryptDecryptErr;
						ret[0].Message = string.Format(Msg.ECryptDecryptErr, string.Empty);
						return ret;
					}

					// Decrypt writes its code and message straight into element 0.
					tmp_buf = Decrypt(inBlock, cert, decryptKeys, ret[0]);
                    if (ret[0].Code != Errors.OK)
                        return ret;
					ret[0].SignedBuf = tmp_buf;
					inBlock = tmp_buf;
					break;
                case VALRERELBuffType.BUF_CADES_CRYPT:
                    if (decryptKeys == null || decryptKeys.Count == 0)
                    {
                        ret[0].Code = Errors.ECryptDecryptErr;
                        ret[0].Message = string.Format(Msg.ECryptDecryptErr, string.Empty);
                        return ret;
                    }

                    // CadesDecrypt replaces cert with the sender certificate found in the
                    // envelope.
                    tmp_buf = CadesDecrypt(inBlock, out cert, decryptKeys, ret[0]);
                    if (ret[0].Code != Errors.OK)
                        return ret;
					ret[0].SignedBuf = tmp_buf;
                    inBlock = tmp_buf;
                    break;
                case VALRERELBuffType.BUF_UNI_SIGN:
					// SignCheckValid checks the signature and splits the block into its content
					// and the signer's certificate.
					res = UniCryptWrapper.SignCheckValid(inBlock, out tmp_buf, out byte[] cert_buf);
					if (res != 0)
					{
						ret[0].Code = Errors.ECryptCheckSign;
						ret[0].Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
						return ret;
					}
					res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert_buf, out info);
					if (res != 0)
					{
						ret[0].Code = Errors.EGetCertInfo;
						ret[0].Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
						return ret;
					}

					var sii = new Xchg.SignIfoItem { Cert = cert_buf, CertInfo = info };
					// fill TSP status
				    if (UniCryptWrapper.UA1_GetTimestampInfo(inBlock, out UATSInfo tsi) == 0)
				    {
				        // A timestamp that can be read is recorded as Valid with its generation
				        // time. If the call fails, the TSP fields keep their defaults.
				        sii.TSPStatus = (int)ETSPStatus.Valid;
				        sii.TSPTime = tsi.GetGenTime;
				    }

					if (ret[0].Signers == null)
						ret[0].Signers = new List<Xchg.SignIfoItem>();
					ret[0].Signers.Add(sii);
					inBlock = tmp_buf;
					break;
                 case VALRERELBuffType.BUF_CADES_SIGN:
					 
                     List<byte[]> cert_buf_arr = null;
					 List<UATSInfo> attachments = null;
					 List<UAOCSPCertInfo> ocspInfoList = null;

					 UATSInfo atr;
					 // In OnlyGetUnsignedData mode only the content is extracted, so cert_buf_arr
					 // stays null and no signers are added.
					 if (verifySigns == VerifySignsKind.Verify)
						 res = UniCryptWrapper.CadesCheckSign(inBlock, VerifySignsKind.Verify == verifySigns, 
							 out cert_buf_arr, out atr, out attachments, out ocspInfoList, out tmp_buf);
                     else if (verifySigns == VerifySignsKind.NoVerify)
                         res = UniCryptWrapper.CadesParseSign(inBlock, out cert_buf_arr, out atr, out attachments, out ocspInfoList, out tmp_buf);
					 else
						 res = UniCryptWrapper.CadesParseSign(inBlock, out tmp_buf);

					if (res != 0)
					 {
						 ret[0].Code = Errors.ECryptCheckSign;
						 ret[0].Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
						 return ret;
					 }

					 if (cert_buf_arr != null)
					 {
						// Timestamp and OCSP lists are matched to certificates by index. If a list
						// is shorter, the later signers get none of that data.
						for (var i = 0; i < cert_buf_arr.Count; i++)
						{
							var signItem = new Xchg.SignIfoItem();
							cert_buf = cert_buf_arr[i];
							res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert_buf, out info);
							if (res != 0)
							{
								ret[0].Code = Errors.EGetCertInfo;
								ret[0].Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
								return ret;
							}

							if (ret[0].Signers == null)
								ret[0].Signers = new List<Xchg.SignIfoItem>();

							signItem.Cert = cert_buf;
							signItem.CertInfo = info;
							// fill TSP status
						    if (attachments != null && attachments.Count > i)
						    {
						        var attach = attachments[i];
						        // Both Valid and Valid_Autenticity_NotChecked are stored as Valid.
						        if (attach.status == (int)ETSPStatus.Valid || attach.status == (int)ETSPStatus.Valid_Autenticity_NotChecked)
						        {
						            signItem.TSPStatus = (int)ETSPStatus.Valid;
						            signItem.TSPTime = attach.GetGenTime;
						            signItem.SigningTime = attach.SigningTime;
						        }
						    }
								 
						    if (ocspInfoList != null && ocspInfoList.Count > i)
						    {
								var item = ocspInfoList[i];
							    signItem.OCSPStatus = item.certStatus;
							    // A revocation time is set only for revoked certificates; any
							    // other status gets DateTime.MinValue.
							    signItem.OCSPRevokeTime = item.certStatus != (int)EOCSPStatus.Revoked
							                             ? DateTime.MinValue
							                             : item.GetRevocationDate;
						    }
							ret[0].Signers.Add(signItem);
						}
					 }

					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_PACKED_ZIP:

					// When unpackZip is false, the ZIP bytes are returned unchanged as element 0's
					// Text.
					if (unpackZip)
					{
						ret[0].IsZipContent = true;
						using (var ms = new MemoryStream(inBlock))
						using (var zip = new ZipFile(ms))
						{
							// Each line of the archive comment has the form name:value1:value2,
							// and lines without exactly three parts are skipped. Names are
							// upper-cased to match entry names. A duplicate name makes
							// Dictionary.Add throw ArgumentException.
							var zip_comment = zip.ZipFileComment.Split('\n');
							var header_info = new Dictionary<string, string[]>();
							foreach (var item in zip_comment)
							{
								var item_info = item.Split(':');
								if (item_info.Length != 3)
									continue;

								header_info.Add(item_info[0].ToUpper(), new [] { item_info[1], item_info[2] });
							}

							var res_docs = new List<Xchg.ParseMsgResp>();
							// One 1 MiB buffer is reused to copy each entry into memory.
							var buf = new byte[1024 * 1024];
							foreach (ZipEntry file in zip)
							{
								using (var ms_file = new MemoryStream((int)file.Size))
								{
									using (var fstrm = zip.GetInputStream(file))
									{
										while (fstrm.CanRead)
										{
											var cnt = fstrm.Read(buf, 0, buf.Length);
											if (cnt <= 0)
												break;
											ms_file.Write(buf, 0, cnt);
										}
									}

									// Each entry is parsed recursively with the same keys and
									// mode. Only results with exactly one document are kept, so an
									// entry that is itself an unpacked ZIP is dropped.
									var docs = ParseBlockMulti(ms_file.ToArray(), decryptKeys, verifySigns, true);
									if (docs.Length == 1)
									{
										// FileName is set to the upper-cased entry name, replacing
										// any name from the entry's own header.
										docs[0].FileName = file.Name.ToUpper();
										string[] zipInfo;
										if (header_info.TryGetValue(docs[0].FileName, out zipInfo))
										{
											// The registration number and date are written to
											// element 0. With several entries, the last matching
											// entry's values remain.
											if (zipInfo.Length > 0)
												ret[0].DocRegNum = zipInfo[0];
											if (zipInfo.Length > 1 &&
												DateTime.TryParseExact(zipInfo[1], "yyyyMMddHHmmss",
												               CultureInfo.InvariantCulture, DateTimeStyles.None, out var zipDate))
                                                    ret[0].DocRegDateTime = zipDate;
										}
										else
											zipInfo = null;

										if (docs[0].SignedBuf != null)
                                        {
											using (var msRes = new MemoryStream(docs[0].SignedBuf.Length + 512))
											{
												// Each entry's SignedBuf gets a new transport header
												// in front. The header carries the entry name,
												// element 0's current DocRegNum and, when present,
												// the raw date string from the comment.
												var mh = new MailHeader();
												mh.SetValue(MailHeader.HeaderKeys.FILENAME, docs[0].FileName);
												mh.SetValue(MailHeader.HeaderKeys.DOCRNN, ret[0].DocRegNum);
                                                if (zipInfo != null && zipInfo.Length > 1)
													mh.SetValue(MailHeader.HeaderKeys.DOCRDT, zipInfo[1]);
												var key = mh.GetBlock();
												msRes.Write(key, 0, key.Length);
                                                msRes.Write(docs[0].SignedBuf, 0, docs[0].SignedBuf.Length);
                                                docs[0].SignedBuf = msRes.ToArray();
                                            }
                                        }
										res_docs.Add(docs[0]);
									}
								}
							}

							// Kept inner documents are appended after element 0 in archive order.
							Array.Resize(ref ret, ret.Length + res_docs.Count);
							Array.Copy(res_docs.ToArray(), 0, ret, ret.Length - res_docs.Count, res_docs.Count);
							break;
						}
					}
					break;
				case VALRERELBuffType.BUF_EDI_MEDOC_XCHG:
					IEnumerable<EdiMessageItem> edi_items = null;
					var xmlItemFound = false;
					using (var ms = new MemoryStream(inBlock))
						edi_items = EdiMessage.FromStream(ms);
					if (edi_items != null && edi_items.Count() > 0)
					{
						foreach (var edi_item in edi_items)
						{
							// Only the first XML-type item is taken as the next layer. If there is
							// none, the block is rejected as invalid.
							if (edi_item.ItemType == EdiMsgItemType.MIVENO_XML ||
								edi_item.ItemType == EdiMsgItemType.EDI_XML ||
								edi_item.ItemType == EdiMsgItemType.GOV_XML)
							{
								inBlock = edi_item.Body;
								xmlItemFound = true;
								break;
							}
						}
					}
					// An EDI container without an XML item throws, instead of returning an error
					// response.
					if (!xmlItemFound)
						throw new Exception(Msg.MsgIncomingErrorInvalidBlock + state);
					break;
				default:
					// Any other detected type throws, and the type name is included in the
					// message.
					throw new Exception(Msg.MsgIncomingErrorInvalidBlock + state);
				}


				// A ZIP layer ends the loop whether or not it was unpacked.
				if (state == VALRERELBuffType.BUF_PACKED_ZIP)
					break;

				state = UniCryptWrapper.Buffer_GetType(inBlock);
			}

			// Text and SignedBuf are set only when the loop did not end on an unpacked ZIP.
			if (state != VALRERELBuffType.BUF_PACKED_ZIP || !unpackZip)
			{
				ret[0].Text = inBlock;
				if (ret[0].SignedBuf == null)
					ret[0].SignedBuf = data_buf;
				// A transport header that was removed is written back in front of SignedBuf, so
				// the stored signed buffer keeps its header fields.
				if (ret[0].HasTransHeader)
				{
					using (var msRes = new MemoryStream(ret[0].SignedBuf.Length + 512))
					{
						var key = mailHeader.GetBlock();
						msRes.Write(key, 0, key.Length);
						msRes.Write(ret[0].SignedBuf, 0, ret[0].SignedBuf.Length);
						ret[0].SignedBuf = msRes.ToArray();
					}
				}
			}

			return ret;
		}

		public static void HostByUrl(string url, out string host, out int port)
		{
			var uri = new Uri(url, UriKind.RelativeOrAbsolute);
			if (!uri.IsAbsoluteUri || string.IsNullOrEmpty(uri.Scheme) ||
			    (uri.Scheme.ToLower() != Uri.UriSchemeHttp && uri.Scheme.ToLower() != Uri.UriSchemeHttps))
				uri = new Uri("http://" + url);

			port = uri.Port;
			host = uri.Host;
			// A root path of a single slash is not appended to host.
			if (uri.PathAndQuery != "/")
				host += uri.PathAndQuery;
		}

		/// <summary>
		/// Splits a CAdES-signed buffer into its content and a list of detached signatures. Any
		/// other buffer type gives ENoSign.
		/// </summary>
		public static Xchg.P7SFromSignResp P7SFromSign(MeCallCtx mc, Xchg.P7SFromSignReq req)
		{
			const string LogKey = nameof(P7SFromSign);
			var ret = new Xchg.P7SFromSignResp();
			var signType = UniCryptWrapper.Buffer_GetType(req.Body);
			if (signType != VALRERELBuffType.BUF_CADES_SIGN)
			{
                EdiLogger.LogTrace(LogKey, $"Buffer type: {signType}");
				ret.Code = Errors.ENoSign;
				ret.Message = Msg.ENoSign;
				return ret;
			}

			int res;
			byte[] cleanBody;
			List<byte[]> signs;

			if ((res = UniCryptWrapper.P7SFromCades(req.Body, out cleanBody, out signs)) != 0)
			{
                EdiLogger.LogTrace(LogKey, $"Crypt errror: {res}");
				ret.Code = Errors.ECryptCheckSign;
				ret.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
				return ret;
			}

			ret.Body = cleanBody;
			ret.Signs = signs;

			return ret;
		}

		/// <summary>
		/// Does the reverse of P7SFromSign. Each detached signature must be CAdES. It is combined
		/// with the body into a temporary signed buffer, and that buffer is checked. Only when
		/// every signature passes are they all merged with the body in one MergeSignedData call.
		/// The first invalid signature stops the method.
		/// </summary>
		public static SignFromP7SResp SignFromP7S(MeCallCtx mc, SignFromP7SReq req)
		{
            const string LogKey = nameof(SignFromP7S);
			SignFromP7SResp ret = new SignFromP7SResp();

			// A null or empty Signs list is rejected before any wrapper call.
			if (req.Signs == null || !req.Signs.Any())
			{
                EdiLogger.LogTrace(LogKey, "Signs count = 0");
				ret.Code = Errors.ENoSign;
				ret.Message = Msg.ENoSign;
				return ret;
			}

			int res;

			foreach (var f in req.Signs)
			{
				var st = UniCryptWrapper.Buffer_GetType(f);
				if (st != VALRERELBuffType.BUF_CADES_SIGN)
				{
                    EdiLogger.LogTrace(LogKey, $"Buffer type of sign: {st}");
					ret.Code = Errors.ENoSign;
					ret.Message = Msg.ENoSign;
					return ret;
				}

				int cnt = 0;

				// UCLCTX_AddContent is called twice. The first call, with a null output, returns
				// the required size in cnt; the second fills a buffer of that size. The buffer is
				// trimmed if the second call reports fewer bytes.
				res = UniCryptWrapper.UCLCTX_AddContent(f, f.Length, req.Body, req.Body.Length, null, ref cnt);
				if (res == 0)
				{

					var sign = new byte[cnt];

					res = UniCryptWrapper.UCLCTX_AddContent(f, f.Length, req.Body, req.Body.Length, sign, ref cnt);

					if (res == 0 && cnt != sign.Length)
						Array.Resize(ref sign, cnt);

					// validate sign
					if (res == 0)
						res = UniCryptWrapper.CadesCheckSign(sign, false, out _, out _, out _, out _, out _);
				}

				if (res != 0)
				{
                    EdiLogger.LogTrace(LogKey, $"External sign not valid: {res}");
					ret.Code = Errors.ECryptCheckSign;
					ret.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
					return ret;
				}
			}

			// The body and the original detached signatures are merged; the temporary buffers
			// built above are not used.
			res = UniCryptWrapper.MergeSignedData(req.Body, req.Signs, false, out byte[] body);

			if (res != 0)
			{
                EdiLogger.LogTrace(LogKey, $"Crypt errror: {res}");
				ret.Code = Errors.ECryptCheckSign;
				ret.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
				return ret;
			}

			ret.Body = body;

			return ret;
		}

		/// <summary>
		/// Walks the same layers as ParseBlockMulti, without decryption or ZIP, and checks the
		/// revocation status of every CAdES signer. The status embedded in the signature is used
		/// unless it is Unknown or absent; then the certificate is checked online through
		/// CheckCertByOCSP. UNI signatures are validated but not checked by OCSP. If no signature
		/// layer was found, the result is ENoSign.
		/// </summary>
		public static Xchg.ResponseBase CheckSignsByOcsp(byte[] signedBlock)
		{
			var res = new Xchg.ResponseBase();
			byte[] curBlock = signedBlock;
			Xchg.ResponseBase tmpRes;

			int ires;
			byte[] out_data;
			var loop = true;
			var detected = false;

			var state = UniCryptWrapper.Buffer_GetType(curBlock);

			// Message starts as an empty string, so failure texts can be appended with +=.
			res.Message = res.Message ?? string.Empty;

			while (loop)
			{
				switch (state)
				{
				case VALRERELBuffType.BUF_TRANSPORTABLE:
					var mailHeader = new MailHeader();
					// If the header fails to parse, a header parse error is set and the loop ends.
					if (mailHeader.ParseBlock(curBlock, out out_data))
					{
						// On a successful header parse, the state is detected here and again at
						// the end of the pass, both times on the same block.
						curBlock = out_data;
						state = UniCryptWrapper.Buffer_GetType(curBlock);
					}
					else
					{
						res.Code = Errors.ETransHdrParse;
						res.Message = Msg.ETransHdrParse;
					}
					break;
				case VALRERELBuffType.BUF_PACKED:
					// On an unpack failure the error is set, and the check after the switch ends
					// the loop before out_data is used.
					if (!Packed.UnpackXmlLZMA(curBlock, out out_data))
					{
						res.Code = Errors.ECryptCheckSign;
						res.Message = Msg.ECryptCheckSign;
					}

					curBlock = out_data;
					break;
				case VALRERELBuffType.BUF_UNI_SIGN:
					ires = UniCryptWrapper.SignCheckValid(curBlock, out out_data, out _);
					if (ires != 0)
					{
						res.Code = Errors.ECryptCheckSign;
						res.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(ires));
					}
					else
					{
						detected = true;
						curBlock = out_data;
					}

					break;
				case VALRERELBuffType.BUF_CADES_SIGN:
					ires = UniCryptWrapper.CadesCheckSign(curBlock, true, out List<byte[]> cert_list, 
						out _, out _, out var ocsp_info_list, out out_data);
					if (ires != 0)
					{
						res.Code = Errors.ECryptCheckSign;
						res.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(ires));
					}
					else
					{
						detected = true;
						// Signers are checked in order. The first non-OK result is kept, and the
						// remaining signers are skipped.
						for (var signCount = 0; signCount < cert_list.Count; signCount++)
						{

							if (ocsp_info_list != null && ocsp_info_list.Count > signCount)
							{
								var curOcspInfo = ocsp_info_list[signCount];
								if (curOcspInfo.certStatus != (int)EOCSPStatus.Unknown)
								{
									tmpRes = OcspStatusToResp(curOcspInfo.certStatus, cert_list[signCount]);
								}
								else
								{
									tmpRes = CheckCertByOCSP(cert_list[signCount]);
								}
							}
							else
							{
								tmpRes = CheckCertByOCSP(cert_list[signCount]);
							}

							if (tmpRes.Code != Errors.OK)
							{
								res.Code = tmpRes.Code;
								res.Message += tmpRes.Message;
								break;
							}
						}
					}
					curBlock = out_data;
					break;
				case VALRERELBuffType.BUF_EDI_MEDOC_XCHG:
					IEnumerable<EdiMessageItem> edi_items = null;
					var xmlItemFound = false;
					using (var ms = new MemoryStream(curBlock))
						edi_items = EdiMessage.FromStream(ms);
					if (edi_items != null && edi_items.Count() > 0)
					{
						foreach (var edi_item in edi_items)
						{
							if (edi_item.ItemType == EdiMsgItemType.MIVENO_XML ||
								edi_item.ItemType == EdiMsgItemType.EDI_XML ||
								edi_item.ItemType == EdiMsgItemType.GOV_XML)
							{
								curBlock = edi_item.Body;
								xmlItemFound = true;
								break;
							}
						}
					}
					// Unlike ParseBlockMulti, an EDI container without XML, or any unhandled type,
					// just ends the walk without an exception.
					if (!xmlItemFound)
						loop = false;
					break;
				default:
					loop = false;
					break;
				}

				// Any error ends the loop; otherwise the next layer's type is detected.
				if (res.Code != Errors.OK)
					loop = false;
				else
					state = UniCryptWrapper.Buffer_GetType(curBlock);
			}

			// Reaching the end with no signature layer is itself an error.
			if (res.Code == Errors.OK && !detected)
			{
				res.Code = Errors.ENoSign;
				res.Message = Msg.ENoSign;
			}

			return res;
		}

		/// <summary>
		/// Queries an OCSP responder for one certificate. The URL comes from the configured CA for
		/// the issuer when it has one, otherwise from the certificate's own OCSP access field; with
		/// neither, the result is ENoOCSPHost. The call runs inside WAFLogger.InvokeWithLog,
		/// controlled by Cfg.ExternalApi.LogCalls. Status 1 or 2 becomes an error; any other status
		/// leaves OK.
		/// </summary>
		public static Xchg.ResponseBase CheckCertByOCSP(byte[] cert)
		{
			var ret = new Xchg.ResponseBase();

            var res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out var certInfo);
            if (res != 0)
            {
                ret.Code = Errors.EGetCertInfo;
                ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
                return ret;
            }

            var ca = Cfg.Crypt.CA.GetCA(certInfo.issuerID);
            string url_ocsp = null;
			if (ca != null && !string.IsNullOrEmpty(ca.OCSP))
				url_ocsp = ca.OCSP;
			if (string.IsNullOrEmpty(url_ocsp))
				url_ocsp = certInfo.accessOCSP;

			if (string.IsNullOrEmpty(url_ocsp))
			{
				ret.Code = Errors.ENoOCSPHost;
				// The message names the configured CA when one exists, otherwise the issuer fields
				// from the certificate.
				ret.Message = ca != null ? 
					string.Format(Msg.ENoOCSPHost, ca.Id, ca.Name) :
					string.Format(Msg.ENoOCSPHost, certInfo.issuerID, certInfo.issuer);
				return ret;
			}

			HostByUrl(url_ocsp, out var host, out var port);
			OcspCertInfo info = null;
			WAFLogger.InvokeWithLog(Cfg.ExternalApi.LogCalls, url_ocsp + "?CheckCertByOCSP",
				() => res = UniCryptWrapper.OCSP_CheckUnsigned(cert, host, (ushort)port, 10, out info));

			if (res != 0)
			{
				ret.Code = Errors.EOCSPGetErr;
				ret.Message = ca != null ? 
					string.Format(Msg.EOCSPGetErr, UniCryptWrapper.GetErrorStr(res), ca.Id, ca.Name, url_ocsp) :
					string.Format(Msg.EOCSPGetErr, UniCryptWrapper.GetErrorStr(res), 
						certInfo.issuerID, certInfo.issuer, url_ocsp);
			}
			else if (info.Status > 0 && (int)info.Status <= 2)
			{
				// This replaces ret entirely, so only the status error is returned.
				ret = OcspStatusToResp((int)info.Status, ca, certInfo, url_ocsp);
            }

			return ret;
		}

		/// <summary>
		/// Maps status 1 to EOCSPReovoked and status 2 to EOCSPUnknown. Each message names the
		/// issuer and the URL. Any other value gives OK.
		/// </summary>
		static Xchg.ResponseBase OcspStatusToResp(int oscpStatus, string issuerId, string issuerName, string urlOCSP)
		{
			var ret = new Xchg.ResponseBase();
			if (oscpStatus > 0 && (int)oscpStatus <= 2)
			{
				//EOCSPStatus.Unknown = 2
				if (oscpStatus == 1)
				{
					ret.Code = Errors.EOCSPReovoked;
					ret.Message = string.Format(Msg.EOCSPReovoked, issuerId, issuerName, urlOCSP);
				}
				else if (oscpStatus == 2)
				{
					ret.Code = Errors.EOCSPUnknown;
					ret.Message = string.Format(Msg.EOCSPUnknown, issuerId, issuerName, urlOCSP);
				}
			}

			return ret;
		}

		/// <summary>
		/// Uses the configured CA's id and name when present, otherwise the certificate's issuer
		/// fields. For errors it appends the subject: EDRPOU (or DRFO if there is no EDRPOU), then
		/// DRFO again if set, then the name. With EDRPOU A, DRFO B and name N, the line reads A B
		/// N.
		/// </summary>
		static Xchg.ResponseBase OcspStatusToResp(int oscpStatus,CryptCA ca, UAExtCertInfo certInfo, string urlOCSP)
		{
			Xchg.ResponseBase ret;
			if (ca != null)
				ret = OcspStatusToResp(oscpStatus, ca.Id, ca.Name, urlOCSP);
			else
				ret = OcspStatusToResp(oscpStatus, certInfo.issuerID, certInfo.issuer, urlOCSP);
			if (ret.Code != Errors.OK)
				ret.Message = ret.Message + Environment.NewLine + (string.IsNullOrEmpty(certInfo.EDRPOU) ? certInfo.DRFO : certInfo.EDRPOU) +
					(string.IsNullOrEmpty(certInfo.DRFO) ? string.Empty : " " + certInfo.DRFO) + " " + certInfo.Name;
			return ret;
		}

		/// <summary>
		/// Handles a status already embedded in a signature. It rebuilds the issuer and URL the
		/// same way as CheckCertByOCSP for the message, without any network call.
		/// </summary>
		static Xchg.ResponseBase OcspStatusToResp(int oscpStatus, byte[] cert)
		{
			//Пояснення до значень: 
			//EOCSPStatus_Ok  = 0;
			//EOCSPStatus_Revoked = 1;
			//EOCSPStatus_Unknown = 2;
            var res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out var certInfo);
            if (res != 0)
            {
                return new Xchg.ResponseBase
                {
                    Code = Errors.EGetCertInfo,
                    Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res))
                };
            }

            var ca = Cfg.Crypt.CA.GetCA(certInfo.issuerID);
			string url_ocsp = null;
			if (ca != null && !string.IsNullOrEmpty(ca.OCSP))
				url_ocsp = ca.OCSP;
			if (string.IsNullOrEmpty(url_ocsp))
				url_ocsp = certInfo.accessOCSP;
			return OcspStatusToResp(oscpStatus, ca, certInfo, url_ocsp);
		}

		/// <summary>
		/// Single-result version of ParseBlockMulti for attachments. It detects types with
		/// Buffer_GetAttacmentType, has no zero-byte skipping step and has no ZIP case. A
		/// BUF_PACKED_ZIP type therefore reaches the default branch and throws.
		/// </summary>
		public static Xchg.ParseMsgResp ParseBlockAttachment(byte[] inBlock, 
			Xchg.CertKeyList decryptKeys, 
			VerifySignsKind verifySigns, bool unpackZip)
		{
			var ret = new Xchg.ParseMsgResp();
			int res;
			byte[] tmp_buf = null;
			byte[] data_buf;
			byte[] cert = null;
			UAExtCertInfo info;

			ret = new Xchg.ParseMsgResp();
			ret.SignedBuf = inBlock;

			// data_buf keeps the original input, used as the SignedBuf fallback.
			data_buf = inBlock;

			var state = UniCryptWrapper.Buffer_GetAttacmentType(inBlock);

			MailHeader mailHeader = null;

			while (state != VALRERELBuffType.BUF_UNKNOWN)
			{
				switch (state)
				{
				case VALRERELBuffType.BUF_PACKED:
					if (!Packed.UnpackXmlLZMA(inBlock, out tmp_buf))
					{
						ret.Code = Errors.ECryptCheckSign;
						ret.Message = Msg.ECryptCheckSign;
						return ret;
					}

					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_TRANSPORTABLE:
					mailHeader = new MailHeader();
					if (!mailHeader.ParseBlock(inBlock, out tmp_buf))
					{
						ret.Code = Errors.ETransHdrParse;
						ret.Message = Msg.ETransHdrParse;
						return ret;
					}
					if (mailHeader.ContainsKey(MailHeader.HeaderKeys.KVTNUM))
					{
						ret.KvtNum = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.KVTNUM, "0"));
						ret.FinKvt = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.FINKVT, "0")) != 0;
					}

					ret.FileName = mailHeader.GetValue(MailHeader.HeaderKeys.FILENAME);
					ret.Edrpou = mailHeader.GetValue(MailHeader.HeaderKeys.EDRPOU);
					ret.Dept = mailHeader.GetValue(MailHeader.HeaderKeys.DEPT);
					ret.RcvEdrpou = mailHeader.GetValue(MailHeader.HeaderKeys.RCV_EDRPOU);
					ret.RcvDept = mailHeader.GetValue(MailHeader.HeaderKeys.RCV_DEPT);
					ret.Result = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.RESULT, "0"));
					ret.StType = int.Parse(mailHeader.GetValue(MailHeader.HeaderKeys.STTYPE, "-1"));
					if (DateTime.TryParseExact(mailHeader.GetValue(MailHeader.HeaderKeys.SND_DATE), "yyyyMMddHHmmss",
													   CultureInfo.InvariantCulture, DateTimeStyles.None, out var res_date))
						ret.MsgDate = res_date;
					ret.DocRegNum = mailHeader.GetValue(MailHeader.HeaderKeys.DOCRNN);
					if (DateTime.TryParseExact(mailHeader.GetValue(MailHeader.HeaderKeys.DOCRDT), "yyyyMMddHHmmss",
													   CultureInfo.InvariantCulture, DateTimeStyles.None, out res_date))
						ret.DocRegDateTime = res_date;

					inBlock = tmp_buf;
					ret.HasTransHeader = true;
					ret.SignedBuf = tmp_buf;
					break;
				case VALRERELBuffType.BUF_VALREREL_CERTCRYPT:
					// As in ParseBlockMulti, the extracted certificate is kept for a later
					// BUF_UNI_CRYPT layer, and the block is shortened in place.
					res = UniCryptWrapper.GetCryptCert(ref inBlock, out cert);
					if (res != 0)
					{
						ret.Code = Errors.ECertCryptParse;
						ret.Message = Msg.ECertCryptParse + " " + UniCryptWrapper.GetErrorStr(res);
						return ret;
					}
					break;
				case VALRERELBuffType.BUF_UNI_CRYPT:
					if (decryptKeys == null || decryptKeys.Count == 0)
					{
						ret.Code = Errors.ECryptDecryptErr;
						ret.Message = string.Format(Msg.ECryptDecryptErr, string.Empty);
						return ret;
					}

					// Decrypt reports directly into ret, so ret.Code is checked straight after the
					// call.
					tmp_buf = Decrypt(inBlock, cert, decryptKeys, ret);
					if (ret.Code != Errors.OK)
						return ret;
					ret.SignedBuf = tmp_buf;
					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_CADES_CRYPT:
					if (decryptKeys == null || decryptKeys.Count == 0)
					{
						ret.Code = Errors.ECryptDecryptErr;
						ret.Message = string.Format(Msg.ECryptDecryptErr, string.Empty);
						return ret;
					}

					tmp_buf = CadesDecrypt(inBlock, out cert, decryptKeys, ret);
					if (ret.Code != Errors.OK)
						return ret;
					ret.SignedBuf = tmp_buf;
					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_UNI_SIGN:
					res = UniCryptWrapper.SignCheckValid(inBlock, out tmp_buf, out byte[] cert_buf);
					if (res != 0)
					{
						ret.Code = Errors.ECryptCheckSign;
						ret.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
						return ret;
					}
					res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert_buf, out info);
					if (res != 0)
					{
						ret.Code = Errors.EGetCertInfo;
						ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
						return ret;
					}

					var sii = new Xchg.SignIfoItem { Cert = cert_buf, CertInfo = info };
					// fill TSP status
					if (UniCryptWrapper.UA1_GetTimestampInfo(inBlock, out UATSInfo tsi) == 0)
					{
						sii.TSPStatus = (int)ETSPStatus.Valid;
						sii.TSPTime = tsi.GetGenTime;
					}

					if (ret.Signers == null)
						ret.Signers = new List<Xchg.SignIfoItem>();
					ret.Signers.Add(sii);
					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_CADES_SIGN:

					List<byte[]> cert_buf_arr = null;
					List<UATSInfo> attachments = null;
					List<UAOCSPCertInfo> ocspInfoList = null;

					UATSInfo atr;
					// The mode rules match ParseBlockMulti: OnlyGetUnsignedData yields content
					// only, with no signers.
					if (verifySigns == VerifySignsKind.Verify)
						res = UniCryptWrapper.CadesCheckSign(inBlock, VerifySignsKind.Verify == verifySigns,
						out cert_buf_arr, out atr, out attachments, out ocspInfoList, out tmp_buf);
					else if (verifySigns == VerifySignsKind.NoVerify)
						res = UniCryptWrapper.CadesParseSign(inBlock, out cert_buf_arr, out atr, out attachments, out ocspInfoList, out tmp_buf);
					else
						res = UniCryptWrapper.CadesParseSign(inBlock, out tmp_buf);

					if (res != 0)
					{
						ret.Code = Errors.ECryptCheckSign;
						ret.Message = string.Format(Msg.ECryptCheckSign, UniCryptWrapper.GetErrorStr(res));
						return ret;
					}

					if (cert_buf_arr != null)
					{
						// Timestamp and OCSP entries are paired with certificates by index, as in
						// ParseBlockMulti.
						for (var i = 0; i < cert_buf_arr.Count; i++)
						{
							var signItem = new Xchg.SignIfoItem();
							cert_buf = cert_buf_arr[i];
							res = UniCryptWrapper.UCL_Cert_GetExtStructB(cert_buf, out info);
							if (res != 0)
							{
								ret.Code = Errors.EGetCertInfo;
								ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
								return ret;
							}

							if (ret.Signers == null)
								ret.Signers = new List<Xchg.SignIfoItem>();

							signItem.Cert = cert_buf;
							signItem.CertInfo = info;
							// fill TSP status
							if (attachments != null && attachments.Count > i)
							{
								var attach = attachments[i];
								if (attach.status == (int)ETSPStatus.Valid || attach.status == (int)ETSPStatus.Valid_Autenticity_NotChecked)
								{
									signItem.TSPStatus = (int)ETSPStatus.Valid;
									signItem.TSPTime = attach.GetGenTime;
									signItem.SigningTime = attach.SigningTime;
								}
							}

							if (ocspInfoList != null && ocspInfoList.Count > i)
							{
								var item = ocspInfoList[i];
								signItem.OCSPStatus = item.certStatus;
								signItem.OCSPRevokeTime = item.certStatus != (int)EOCSPStatus.Revoked
													 ? DateTime.MinValue
													 : item.GetRevocationDate;
							}
							ret.Signers.Add(signItem);
						}
					}

					inBlock = tmp_buf;
					break;
				case VALRERELBuffType.BUF_EDI_MEDOC_XCHG:
					IEnumerable<EdiMessageItem> edi_items = null;
					var xmlItemFound = false;
					using (var ms = new MemoryStream(inBlock))
						edi_items = EdiMessage.FromStream(ms);
					if (edi_items != null && edi_items.Count() > 0)
					{
						foreach (var edi_item in edi_items)
						{
							if (edi_item.ItemType == EdiMsgItemType.MIVENO_XML ||
								edi_item.ItemType == EdiMsgItemType.EDI_XML ||
								edi_item.ItemType == EdiMsgItemType.GOV_XML)
							{
								inBlock = edi_item.Body;
								xmlItemFound = true;
								break;
							}
						}
					}
					// An EDI container without an XML item throws, as in ParseBlockMulti.
					if (!xmlItemFound)
						throw new Exception(Msg.MsgIncomingErrorInvalidBlock + state);
					break;
				default:
					throw new Exception(Msg.MsgIncomingErrorInvalidBlock + state);
				}


				if (state == VALRERELBuffType.BUF_PACKED_ZIP)
					break;

				state = UniCryptWrapper.Buffer_GetAttacmentType(inBlock);
			}

			if (state != VALRERELBuffType.BUF_PACKED_ZIP || !unpackZip)
			{
				ret.Text = inBlock;
				if (ret.SignedBuf == null)
					ret.SignedBuf = data_buf;
				// A removed transport header is written back in front of SignedBuf before
				// returning.
				if (ret.HasTransHeader)
				{
					using (var msRes = new MemoryStream(ret.SignedBuf.Length + 512))
					{
						var key = mailHeader.GetBlock();
						msRes.Write(key, 0, key.Length);
						msRes.Write(ret.SignedBuf, 0, ret.SignedBuf.Length);
						ret.SignedBuf = msRes.ToArray();
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Повторна підпис
		/// </summary>
		public static Xchg.PtnSignResp MakePtnReSign(Xchg.PtnSignReq req)
		{
			// Follows the same flow as MakePtnSign, with one extra step first. A non-null Body
			// must already carry a valid CAdES signature, checked before the name and EDRPOU
			// checks, so the new signature is made over an already signed document. The image and
			// attachments are not checked for a previous signature.
			var ret = new Xchg.PtnSignResp();
			Errors retCode;
			string retMessage;

			var res = UniCryptWrapper.UCL_Cert_GetExtStructB(req.Cert, out UAExtCertInfo certInfo);
			if (res != 0)
			{
				ret.Code = Errors.EGetCertInfo;
				ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));
				return ret;
			}

			if (!IsSertForSign(certInfo))
			{
				ret.Code = Errors.ECryptCertNotForSign;
				ret.Message = Msg.ECryptCertNotForSign;
				return ret;
			}

			if (req.Body != null)
			{
				// перевірка наявності попереднього підпису
				var resCheckSign = UniCryptWrapper.CadesSignVerify(req.Body);
				if (resCheckSign != (int)CryptErrors.CRYPT_OK)
				{
					ret.Code = Errors.ECryptCheckSign;
					ret.Message = string.Format(Msg.ECryptCheckSign, "можливо, документ не містить підпису, або підпис не валідний");
					return ret;
				}
			}

			if (req.Body != null && req.CheckVoName)
			{
				var voNameRes = CheckVoName(certInfo, req.Body);
				if (voNameRes.Code != Errors.OK)
				{
					ret.Code = voNameRes.Code;
					ret.Message = voNameRes.Message;
					return ret;
				}
			}

			// перевірка співпадіння ЄДРПОУ сертифікату і реквізиту FIRM_EDRPOU або SIDE_EDRPOU_K
			if (req.Body != null && req.CheckSignerEdrpou)
			{
				var resCert = CheckSignerEdrpou(certInfo, req.Body);
				if (resCert.Code != Errors.OK)
				{
					ret.Code = resCert.Code;
					ret.Message = resCert.Message;
					return ret;
				}
			}

			// перевірка, що сертифікат не прострочений
			res = UniCryptWrapper.CertCheckExpired(req.Cert);
			if (res != 0)
			{
				if(res == (int)CryptAlerts.CRYPT_CERT_EXPIRED)
					ret.Message = Msg.ECertHasExpired;
				else
					ret.Message = string.Format(Msg.EGetCertInfo, UniCryptWrapper.GetErrorStr(res));

				// The raw wrapper code is cast into Errors here as well.
				ret.Code = (Errors)res;
				return ret;
			}

			// подпись документа
			if (req.Body != null)
			{
				DoMakePtnSign(req.Body, req.Cert, req.Key, req.Token, req.Password,
					out retCode, out retMessage, out var signedBody);

				if (retCode != Errors.OK)
				{
					ret.Code = retCode;
					ret.Message = retMessage;
					return ret;
				}

				ret.Body = signedBody;
			}

			// подпись графического представления
			if (req.ImageBody?.Body != null)
			{
				DoMakePtnSign(req.ImageBody.Body, req.Cert, req.Key, req.Token, req.Password,
						out retCode, out retMessage, out var signedBody);

				if (retCode != Errors.OK)
				{
					ret.Code = retCode;
					ret.Message = retMessage;
					return ret;
				}

				ret.ImageBody = new PtnDocFile();
				ret.ImageBody.Body = signedBody;
				ret.ImageBody.FileName = req.ImageBody.FileName;
			}

			// подпись вложений
			if (req.Attachments != null && req.Attachments.Count > 0)
			{
				ret.Attachments = new List<byte[]>(req.Attachments.Count);
				foreach (var unsignedAttach in req.Attachments)
				{
					DoMakePtnSign(unsignedAttach, req.Cert, req.Key, req.Token, req.Password,
						out retCode, out retMessage, out var signedAttach);

					if (retCode != Errors.OK)
					{
						// An attachment failure clears Body and Attachments but keeps any signed
						// ImageBody.
						ret.Body = null;
						ret.Attachments = null;
						ret.Code = retCode;
						ret.Message = retMessage;
						return ret;
					}

					ret.Attachments.Add(signedAttach);
				}
			}

			return ret;
		}
    }
}
