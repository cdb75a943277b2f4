/*
 * Defines the request and response objects that carry partner data, certificates, keys, tokens and
 * service settings to and from the exchange service, each request able to check itself through an
 * overridden Validate that returns true only when errStr ends up null or empty.
 * SvcStoreCertKeysListReq holds most of the logic: after deserialization it resolves tokens, then
 * Validate parses each certificate with UniCryptWrapper and checks it against its EDRPOU, its
 * password and its file key, token or cloud key. The same class merges incoming certificate groups
 * into a stored list, counts and looks up entries, and regroups them by EDRPOU and Dept.
 * SvcGetCertKeysResp hands that list back with certificate, key and password bytes removed, and
 * SvcConfig reads and writes the static LibEdi.Cfg settings directly.
 */
namespace Edi.Models.Xchg
{
  using LibEdi;

  using Newtonsoft.Json;

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.Serialization;

  using static Edi.Models.EdiError;
  using static System.Net.Mime.MediaTypeNames;

  #region PtnUpdateInfo

  /// <summary>
  /// Request to update a partner's registration data, signed with the certificate in Cert and
  /// either the raw Key bytes or a Token.
  /// </summary>
  public class PtnUpdateInfoReq : ModelBase
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string LongName { get; set; }       //   "Заклад",
    public string ShortName { get; set; }      //   "Заклад2",
    public string Indtaxnum { get; set; }      //   "111111111",
    public string DateFrom { get; set; }       //   "2024-03-24",
    public string UpdateDate { get; set; }     //   "2024-03-24",
    public string FullAddr { get; set; }
    public string Tel { get; set; }

    public byte[] Cert { get; set; }
    [MeLogIgnore]
    public byte[] Key { get; set; }            // Старий варіант передачі ключа
    public CryptoTokenId Token { get; set; }

    [MeLogIgnore]
    public string Password { get; set; }

    #region mts

    /// <summary>
    /// Runs once deserialization finishes, so Token is already replaced by the CheckRepositorySign
    /// result before Validate is called on a deserialized request, and a missing Token can still
    /// satisfy the key check there.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context) // mts: пере-наодимо токен ключа, якщо його нема!
    {
      Token = CryptoTokenId.CheckRepositorySign(Token, Cert, Key); // з wellknown-cloud
    }

    #region Validate

    /// <summary>
    /// Checks run in order and only the first failure is reported: empty Edrpou, then null Cert,
    /// then neither Key nor Token present.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoSndEdrpou;
      }
      else if (Cert == null)
      {
        errStr = LibEdi.Msg.MsgNoCert;
      }
      else if (Key == null && Token == null)
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
    #endregion
  }

  public class PtnUpdateInfoResp : ResponseBase
  {
  }
  #endregion

  #region base

  /// <summary>
  /// Shared base for responses; Validate always succeeds, so a response is never rejected on its
  /// content.
  /// </summary>
  public class ResponseBase : ModelBase
  {
    public Edi.Models.Errors Code { get; set; }
    public string Message { get; set; }

    /// <summary>
    /// Copies only Code and Message from another response, leaving the payload fields of a derived
    /// response as they were.
    /// </summary>
    public void FromBase(ResponseBase rsp)
    {
      Code = rsp.Code;
      Message = rsp.Message;
    }

    #region Validate
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
    #endregion
  }
  #endregion

  #region SelectCert(сервер-бай-локал) 

  /// <summary>
  /// Request to choose certificates either from raw key containers in Keys or from hardware or
  /// cloud Tokens.
  /// </summary>
  public class SelectCertReq : ModelBase
  {
    [MeLogIgnore] public List<byte[]> Keys { get; set; }
    [MeLogIgnore] public string Password { get; set; }
    public bool ForSign { get; set; }
    public bool ForCrypt { get; set; }
    public bool Old { get; set; }
    public string Edrpou { get; set; }
    public List<CryptoTokenId> Tokens { get; set; }

    public string KeyId { get; set; }
    public string DRFO { get; set; }

    #region Validate
    /// <summary>
    /// At least one non-empty list is needed; Edrpou is required only when Tokens has entries, and
    /// it is tested for null only, so an empty string passes.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      if ((Keys == null || Keys.Count == 0) && (Tokens == null || Tokens.Count == 0))
      {
        errStr = LibEdi.Msg.MsgNoKeys;
      }
      else if (((Tokens?.Count ?? 0) > 0) && Edrpou == null)
      {
        errStr = LibEdi.Msg.MsgNoEdrpou;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
  }

  /// <summary>
  /// One certificate in a SelectCertResp, with its parsed details in CertInfo, which may be null,
  /// plus its raw bytes and any matching key.
  /// </summary>
  public class CertInfoItem : ResponseBase
  {
    public UAExtCertInfo? CertInfo { get; set; }

    public byte[] Cert { get; set; }

    [MeLogIgnore]
    public byte[] Key { get; set; }
  }

  public class SelectCertResp : ResponseBase
  {
    public List<CertInfoItem> Info { get; set; }
  }
  #endregion

  #region SvcCompleteInfoDoc

  /// <summary>
  /// Carries a document body to be completed by the service; only a null Body is rejected, an empty
  /// array passes.
  /// </summary>
  public class SvcCompleteInfoDocReq : ModelBase
  {
    public byte[] Body { get; set; }

    #region Validate
    public override bool Validate(out string errStr)
    {
      errStr = Body != null ? null : LibEdi.Msg.MsgNoBody;
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
  }

  public class SvcCompleteInfoDocResp : ResponseBase
  {
    public byte[] Body { get; set; }
  }

  #endregion

  #region SvcGetStoredCert

  /// <summary>
  /// Asks for the certificates stored for one EDRPOU, optionally narrowed by Dept; only Edrpou is
  /// required.
  /// </summary>
  public class SvcGetStoredCertReq : ModelBase
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }

    #region Validate
    public override bool Validate(out string errStr)
    {
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoRcvEdrpou;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
  }
  public class SvcGetStoredCertResp : ResponseBase
  {
    /// <summary>
    /// Edrpou and Dept are marked JsonIgnore, so they stay on the server side and only Code,
    /// Message and CertKeyArray go out in JSON.
    /// </summary>
    [JsonIgnore]
    public string Edrpou { get; set; } = default!;
    
    [JsonIgnore]
    public string Dept { get; set; } = default!;

    public List<StoredCertListItem> CertKeyArray { get; set; } = default!;
  }

  [Serializable]
  public class StoredCertListItem
  {
    public byte[] Cert { get; set; }
    public CryptoTokenId Token { get; set; }
  }
  #endregion

  #region SvcGetStoredEdrpousResp
  public class SvcGetStoredEdrpousResp : ResponseBase
  {
    public List<string> EdrpouArray { get; set; } = default!;
  }
  #endregion

  #region SvcGetStoredEdrpou
  #endregion

  #region SvcGetCertKeys

  /// <summary>
  /// Asks for the stored certificate and key set of one EDRPOU; an empty or null Edrpou fails
  /// validation.
  /// </summary>
  public class SvcGetCertKeysReq : ModelBase
  {
    public string Edrpou { get; set; } = default!;

    #region Validate
    public override bool Validate(out string errStr)
    {
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoRcvEdrpou;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
  }

  /// <summary>
  /// Holds groups of certificates and keys, one SvcStoreCertKeysItem per EDRPOU and Dept, and is
  /// used both as an incoming request and as the stored list that incoming groups are merged into.
  /// </summary>
  [Serializable]
  public class SvcStoreCertKeysListReq : ModelBase
  {
    public List<SvcStoreCertKeysItem> CertKeysArray { get; set; } = default!;

    /// <summary>
    /// The constructor sets an empty list so LoadOrUpdate, GetCertKeyQty and the other helpers can
    /// run on a new instance without null checks.
    /// </summary>
    public SvcStoreCertKeysListReq()
    {
      CertKeysArray = new();
    }

    #region mts

    /// <summary>
    /// After deserialization each certificate entry gets its token resolved with
    /// CheckRepositorySign from its own Cert and Key; groups with a null or empty CertKeyList are
    /// skipped.
    /// </summary>
    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context) // mts: пере-наодимо токен ключа, якщо його нема!
    {
      foreach (SvcStoreCertKeysItem csi in CertKeysArray)
      {
        if (csi.CertKeyList != null && csi.CertKeyList.Count > 0)
        {
          foreach (CertKeyListItemEx cki in csi.CertKeyList)
          {
            cki.Token = CryptoTokenId.CheckRepositorySign(cki.Token, cki.Cert, cki.Key); // з wellknown-cloud
          }
        }
      }
    }

    #region Validate
    /// <summary>
    /// Checks every group and every certificate and appends a message for each failure instead of
    /// stopping at the first, so one call reports all problems; the result is true only when
    /// nothing was appended.
    /// </summary>
    public override bool Validate(out string errStr)
    {
      errStr = string.Empty;
      // Serial numbers are collected across all groups of the request, so the same certificate
      // under two different EDRPOUs is still reported as a duplicate.
      List<string> srl = new(); // для перевірки унікальності рядка для КЕП
      foreach (SvcStoreCertKeysItem seci in CertKeysArray)
      {
        if (string.IsNullOrEmpty(seci.Edrpou)) { errStr += $"{LibEdi.Msg.NoEdrpou}"; }
        else if (seci.CertKeyList == null || seci.CertKeyList.Count == 0) { errStr += $"{string.Format(LibEdi.Msg.NoCert, seci.Edrpou)}"; } // NoCert = "Для ЄДРПОУ {0} відсутні сертифікати для підпису!"
        else
        {
          foreach (CertKeyListItemEx ckli in seci.CertKeyList)
          {
            // An entry with no Cert bytes but with a CertFileName skips every check below.
            if (!(ckli.Cert == null && !string.IsNullOrEmpty(ckli.CertFileName)))
            {
              if (ckli.Cert == null || ckli.Cert.Length == 0) { errStr += $"{string.Format(LibEdi.Msg.NoCert, seci.Edrpou)}"; } // NoCert = "Для ЄДРПОУ {0} відсутні сертифікати для підпису!"
                                                                                                                               // *** 2. Сертификат 'для шифрования' ***
              else if (!IsSertForCrypt(ckli.Cert)) { errStr += $"{string.Format(LibEdi.Msg.CertNotForEnc, ckli.CertFileName)}"; } // CertNotForEnc = "Сертифікат '{0}' для шифрування";
              else // Формат соотвтетствует.
              {
                              // *** 3. Сертификат принадлежит заданной предметной области ***
                UAExtCertInfo certInfo;
                // The parse return code is not tested; the EDRPOU and serial-number checks use
                // whatever certInfo holds afterwards.
                int iRetCode = UniCryptWrapper.UCL_Cert_GetExtStructB(ckli.Cert, out certInfo);
                if (certInfo.EDRPOU != seci.Edrpou) { errStr += $"{string.Format(LibEdi.Msg.CertNotMachEdrpou, ckli.CertFileName)}"; } // CertNotMachEdrpou = "Сертифікат '{0}' не відповідає вказаному ЄДРПОУ для розшифрування";
                                                                                                                                     // *** 5. Сертификат уже был ранее принят
                else if (srl.Contains(certInfo.serialNumber)) { errStr += $"{string.Format(LibEdi.Msg.CertExistsInRequest, ckli.CertFileName)}"; } // CertExistsInRequest = "Сертифікат '{0}'  вже було включено до запиту";
                else
                {
                  // The serial is recorded before the password and key checks, so a later copy of
                  // the same certificate is reported as a duplicate even if this one fails those
                  // checks.
                  srl.Add(certInfo.serialNumber);
                  // From here the branches run in order: password, file names, then the file key
                  // when Key has bytes, else a non-cloud token, else a CloudKey token, else a
                  // missing-key message; IsPwdOK stands in for a password that was removed
                  // earlier, as SvcGetCertKeysResp does.
                  if (string.IsNullOrEmpty(ckli.Password) && !ckli.IsPwdOK) { errStr += $"{string.Format(LibEdi.Msg.CertNoPwd, ckli.CertFileName)}"; } // CertNoPwd = "По сертифікату '{0}' не задано пароля доступу до закритого ключу";
                  else if (string.IsNullOrEmpty(ckli.CertFileName)) { errStr += $"{string.Format(LibEdi.Msg.CertNoFileName, ckli.CertFileName)}"; } // CertNoFileName = "По сертифікату '{0}' не задано ім'я файлу з сертифікатом";
                  else if (string.IsNullOrEmpty(ckli.CertFileFullName)) { errStr += $"{string.Format(LibEdi.Msg.CertNoFileFullName, ckli.CertFileName)}"; } // CertNoFileFullName = "По сертифікату '{0}' не задано файл з сертифікатом";
                                                                                                                                                          // проверка ключа Файлового
                  else if (ckli.Key != null && ckli.Key.Length > 0)
                  {
                    if (string.IsNullOrEmpty(ckli.KeyFileName)) { errStr += $"{string.Format(LibEdi.Msg.CertNoKeyFileName, ckli.CertFileName)}"; } // CertNoKeyFileName = "По сертифікату '{0}' не задано ім'я файлу з закритим ключем";
                    else if (string.IsNullOrEmpty(ckli.KeyFileFullName)) { errStr += $"{string.Format(LibEdi.Msg.CertNoKeyFullName, ckli.CertFileName)}"; } // CertNoKeyFullName = "По сертифікату '{0}' не задано файл з закритим ключем";
                    else
                    {
                      // For a file key the password is checked against the key and the certificate
                      // together; a bad password gets its own message and any other non-zero code
                      // is reported as a key that does not match.
                      int iRetCode1 = UniCryptWrapper.CheckSKMatchCert(ckli.Key, ckli.Cert, ckli.Password);
                      if (iRetCode1 == (int)CryptErrors.CRYPT_BAD_PASSWORD) { errStr += $"{string.Format(LibEdi.Msg.CertWrongPwd, ckli.CertFileName)}"; } // CertWrongPwd = "Невiрно заданий пароль доступу до закритого ключа для сертифіката '{0}'";
                      else if (iRetCode1 != 0) { errStr += $"{string.Format(LibEdi.Msg.CertNotMatchKey, ckli.CertFileName)}"; } // CertNotMatchKey = "Переданий ключ не відповідає сертифікату '{0}'"
                    }
                  }
                  else if (ckli.Token != null && ckli.Token.ProviderName != "CloudKey") // Проверка ключа токена!
                  {
                    // A token needs a SlotId before CertTokenMach is called, because CertTokenMach
                    // compares the slot of the attached token with this value.
                    if (ckli.Token.SlotId == null) { errStr += $"{string.Format(LibEdi.Msg.CertNoSlotID, ckli.CertFileName)}"; }// CertNoSlotID = "У токені, вказаному для ключа по сертифікату '{0}' не вказано SlotId";
                    else
                    {
                      string pwd = ckli.Password;
                      // With named keys the password handed to CertTokenMach is the one
                      // Dongles_Pass builds from the token password and the entry password, not
                      // the entry password itself.
                      if (ckli.Token.UseNamedKeys) // Используем именованные
                      {
                        pwd = UniCryptWrapper.Dongles_Pass(true, null, ckli.Token.TokenPassword, ckli.Password); // Контролируем если именованный
                      }

                      int iRetCode1 = CertTokenMach(ckli.Token, ckli.Cert, pwd);
                      // Each error code from CertTokenMach maps to its own message; no tokens at
                      // all and an unexpected exception share the same message, and any other code
                      // that is not Errors.Empty gets the generic processing message.
                      if (iRetCode1 == (int)EdiError.Errors.ENoTokensFound || iRetCode1 == (int)EdiError.Errors.EUnhandledException) { errStr += $"{string.Format(LibEdi.Msg.NoTokens, ckli.CertFileName)}"; } // NoTokens = "По сертифікату '{0}' відсутні токени для обраного ключа";
                      else if (iRetCode1 == (int)EdiError.Errors.ECryptSkNotMatch) { errStr += $"{string.Format(LibEdi.Msg.CertNoTokensMatch, ckli.CertFileName)}"; } // CertNoTokensMatch = "Жоден з токенів не відповідає сертифікату '{0}'"
                      else if (iRetCode1 == (int)EdiError.Errors.ETokenSnNotFound) { errStr += $"{string.Format(LibEdi.Msg.ETokenSnNotFound, ckli.CertFileName)}"; } // ETokenSnNotFound = "Токен вказаний у сертифікаті '{0}' не знайдений"
                      else if (iRetCode1 == (int)EdiError.Errors.ETokenSlotNotFound) { errStr += $"{string.Format(LibEdi.Msg.ETokenSlotNotFound, ckli.CertFileName)}"; } // ETokenSlotNotFound = "Прив'язка:'{0}' по KeyID токена/SlotId не знайдена";
                      else if (iRetCode1 == (int)EdiError.Errors.ESelectedTokenNotFound) { errStr += $"{string.Format(LibEdi.Msg.ESelectedTokenNotFound, ckli.CertFileName)}"; } // ESelectedTokenNotFound = "Вибраний токен '{0}' не знайдений";
                      else if (iRetCode1 == (int)EdiError.Errors.ECryptBadPassword) { errStr += $"{string.Format(LibEdi.Msg.EBadPassword, ckli.CertFileName)}"; } // EBadPassword = "Не вірно заданий пароль доступу до закритого ключа для сертифіката '{0}'";
                      else if (iRetCode1 != (int)EdiError.Errors.Empty) { errStr += $"{string.Format(LibEdi.Msg.CertProcErr, ckli.CertFileName)}"; }
                    }
                  }
                  else if (ckli.Token != null && ckli.Token.ProviderName == "CloudKey")
                  { // Контроль Пароля в WellKnown ключах
                    // A CloudKey entry is looked up again from the certificate alone, with no
                    // token or key passed in; a null result means no cloud key matches this
                    // certificate.
                    var st = CryptoTokenId.CheckRepositorySign(null, ckli.Cert, null);
                    if (st == null) { errStr += $"{string.Format(LibEdi.Msg.CertNoCloudKeyMatch, ckli.CertFileName)}"; }
                    else
                    {
                      // Only a key mismatch or a bad password is reported here; any other non-zero
                      // code from CheckSKMatchCert adds no message.
                      int iRetCode1 = UniCryptWrapper.CheckSKMatchCert(st?.ToUADongleId(), ckli.Cert, ckli.Password);
                      if (iRetCode1 == (int)CryptErrors.CRYPT_SK_NOT_MATCH || iRetCode1 == (int)CryptErrors.CRYPT_BAD_PASSWORD) { errStr += $"{string.Format(LibEdi.Msg.CertNoPwdCloudKey, ckli.CertFileName)}"; }
                    }
                  }
                  else { errStr += $"{string.Format(LibEdi.Msg.CertNoKey, ckli.CertFileName)}"; } // CertNoKey = "По сертифікату '{0}' не задано ні ключ, ні токен!"
                }
              }
            }
          }
        }
      }
      // Trailing whitespace is trimmed so a result made only of spaces counts as empty and valid.
      errStr = errStr.TrimEnd();
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
    #endregion

    /// <summary>
    /// Looks only at groups with the given EDRPOU and returns true as soon as a stored certificate
    /// has the same serial number or the same file name; a null stored file name compares as an
    /// empty string.
    /// </summary>
    public bool IsCertExists(byte[] certBuff, string edrpou, string certFileName)
    {
      foreach (SvcStoreCertKeysItem item in CertKeysArray.Where(x => x.Edrpou == edrpou).ToList())
      {
        foreach (CertKeyListItemEx csi in item.CertKeyList)
        { // Проверим, что такой сертификат уже был загружен (по серийному номеру и ЄДРПОУ)
          UAExtCertInfo certInfo1;
          int iRetCode = UniCryptWrapper.UCL_Cert_GetExtStructB(csi.Cert, out certInfo1);
          UAExtCertInfo certInfo2;
          int iRetCode2 = UniCryptWrapper.UCL_Cert_GetExtStructB(certBuff, out certInfo2);

          if ((certInfo1.serialNumber == certInfo2.serialNumber) || (csi.CertFileName ?? "") == (certFileName))
          {
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Merges one incoming group into the stored list and returns how many certificates were added;
    /// replaced or unchanged certificates are not counted.
    /// </summary>
    public int LoadOrUpdate(SvcStoreCertKeysItem reqEdrpou)
    {
      int iCertExistsQty = 0;
      // When at least one group has the EDRPOU, each incoming certificate is matched inside each
      // such group separately; Dept is not compared at this step.
      if (CertKeysArray.Where(x => x.Edrpou == reqEdrpou.Edrpou)?.ToList()?.Count > 0) // edrpou найден - ищем серийные номера
      {
        foreach (SvcStoreCertKeysItem item in CertKeysArray.Where(x => x.Edrpou == reqEdrpou.Edrpou).ToList())
        {
          foreach (CertKeyListItemEx newCERTInfo in reqEdrpou.CertKeyList)
          { // Проверка новых на уже сохраненные
            bool isFounded = false;
            for (int i = 0; i < item.CertKeyList.Count; i++)
            {
              UAExtCertInfo certInfo1;

              int iRetCode = UniCryptWrapper.UCL_Cert_GetExtStructB(item.CertKeyList[i].Cert, out certInfo1);
              UAExtCertInfo certInfo2;
              int iRetCode2 = UniCryptWrapper.UCL_Cert_GetExtStructB(newCERTInfo.Cert, out certInfo2);

              // A match by serial or by file name is enough. Example: stored A without password,
              // incoming A with password and new C gives A replaced by the incoming entry, C
              // appended, and a return of 1.
              if ((certInfo1.serialNumber == certInfo2.serialNumber) || ((item.CertKeyList[i].CertFileName ?? "") == newCERTInfo.CertFileName))
              { // Если серійники одинаковые - заменяем, если изменился пароль.
                // The stored entry is replaced only when it has no password and the new one has
                // one; a matching entry that already has a password is kept as it is, even if the
                // new password differs.
                if (string.IsNullOrEmpty(item.CertKeyList[i].Password) && !string.IsNullOrEmpty(newCERTInfo.Password))
                { // если не задан пароль, и указано значение
                  item.CertKeyList[i] = newCERTInfo;
                }
                isFounded = true;
                break; // цикл прекращаем, сертификат уже был либо заменен, либо не надо
              }
            }
            if (!isFounded)
            {
              item.CertKeyList.Add(newCERTInfo); // в цикле не нашли - добавляем новый ключ.
              iCertExistsQty++;
            }
          }
        }

        // Пытаемся вставить новый если не нашли, или заменить
      }
      else
      { // Добавим целиком группу сертификатов и ключей.
        // No group with this EDRPOU exists, so the whole incoming group is added as one item, with
        // its own Dept, and all its certificates count as added.
        CertKeysArray.Add(reqEdrpou);
        iCertExistsQty = reqEdrpou.CertKeyList.Count;
      }
      return iCertExistsQty;
    }

    /// <summary>
    /// Sums CertKeyList counts over all groups; JsonIgnore keeps this computed value out of
    /// serialized output.
    /// </summary>
    [JsonIgnore]
    public int GetCertKeyQty
    {
      get
      {
        int iStartCertQty = 0;
        CertKeysArray.ForEach(x => iStartCertQty += x.CertKeyList.Count);
        return iStartCertQty;
      }
    }

    public List<SvcStoreCertKeysItem> GetEdrpou(string edrpou)
    {
      return CertKeysArray.Where(x => x.Edrpou == edrpou).ToList();
    }

    /// <summary>
    /// Always returns a new item, with an empty list when nothing matches; null and empty Dept
    /// compare equal here, and the entries themselves are the same objects as in the stored groups.
    /// </summary>
    public SvcStoreCertKeysItem GetEdrpouDept(string edrpou, string dept)
    {
      SvcStoreCertKeysItem ret = new()
      {
        Edrpou = edrpou,
        Dept = dept,
        CertKeyList = new(),
      };
      CertKeysArray.Where(x => x.Edrpou == edrpou && ((x.Dept ?? "") == (dept ?? ""))).ToList().ForEach(x => ret.CertKeyList.AddRange(x.CertKeyList));
      return ret;
    }

    // Объединение Cert-ов в один список по Edrpou

    public void Sort()
    {
      List<SvcStoreCertKeysItem> retList = new();
      List<CertKeyListItemEx> retKeysList = new();

      // Each distinct pair of Edrpou and Dept becomes one merged group; Dept is compared exactly
      // here, so a null Dept and an empty Dept form two separate groups, unlike in GetEdrpouDept.
      foreach ((string edrpou, string dept) in CertKeysArray.Select(x => (x.Edrpou, x.Dept)).Distinct().ToList())
      {
        List<SvcStoreCertKeysItem> findItm = CertKeysArray.Where(x => x.Edrpou == edrpou && x.Dept == dept).ToList();
        SvcStoreCertKeysItem currList = new()
        {
          CertKeyList = new(),
          Edrpou = edrpou,
          Dept = dept,
        };
        foreach (SvcStoreCertKeysItem item in findItm)
        {
          currList.CertKeyList.AddRange(item.CertKeyList);
        }
        retList.Add(currList);
      }
      // The list is replaced as a whole, so any reference held to the old CertKeysArray no longer
      // reflects this object.
      CertKeysArray = retList;
    }

    #region private

    /// <summary>
    /// Parses the certificate and passes its details to Crypto.IsSertForCrypt; the parse return
    /// code is not checked.
    /// </summary>
    private bool IsSertForCrypt(byte[] certBuff)
    {
      UniCryptWrapper.UCL_Cert_GetExtStructB(certBuff, out UAExtCertInfo xx);
      return Crypto.IsSertForCrypt(xx);
    }

    /// <summary>
    /// Turns every failure into an EdiError code by throwing ExceptionErrCase and catching it at
    /// the end; if nothing throws, iRetCode still holds the parse result, which the first check
    /// forced to be zero.
    /// </summary>
    private int CertTokenMach(CryptoTokenId token, byte[] certBuff, string pwd)
    {
      int iRetCode = UniCryptWrapper.UCL_Cert_GetExtStructB(certBuff, out UAExtCertInfo certInfo);
      try
      {
        if (iRetCode != 0) { throw new ExceptionErrCase(EdiError.Errors.EGetCertInfo); }

        // Lists the tokens currently present and finds the requested one by serial number; after
        // that the slot and provider of the found token must equal those of the requested one, in
        // that order.
        CryptoEnumTokensResp response = Crypto.EnumTokens(null, null);
        if (response.Tokens == null || response.Tokens.Count == 0) { throw new ExceptionErrCase(EdiError.Errors.ENoTokensFound); }

        CryptoTokenInfoResp tkiResp = null;

        foreach (CryptoTokenInfoResp tki in response.Tokens)
        {
          if (tki.TokenSerialNumber == token.TokenSerialNumber)
          {
            tkiResp = tki;
            break;
          }
        }
        if (tkiResp == null) { throw new ExceptionErrCase(EdiError.Errors.ETokenSnNotFound); }
        if (tkiResp.SlotId != token.SlotId) { throw new ExceptionErrCase(EdiError.Errors.ETokenSlotNotFound); }
        if (tkiResp.ProviderName != token.ProviderName) { throw new ExceptionErrCase(EdiError.Errors.ESelectedTokenNotFound); }
        // The key check uses the connected token, the certificate and the password, which for
        // named keys is the one built in Validate.
        int result = UniCryptWrapper.CheckSKMatchCert(token.ToUADongleId(), certBuff, pwd);
        if (result == (int)CryptErrors.CRYPT_SK_NOT_MATCH) { throw new ExceptionErrCase(EdiError.Errors.ECryptSkNotMatch); }
        // A raw result of 1 is treated like CRYPT_BAD_PASSWORD, and with named keys any non-zero
        // result counts as a bad password before the general mismatch check below can run.
        if (result == (int)CryptErrors.CRYPT_BAD_PASSWORD || result == 1 || (tkiResp.UseNamedKeys && result != 0))
        { throw new ExceptionErrCase(EdiError.Errors.ECryptBadPassword); }
        if (result != 0) { throw new ExceptionErrCase(EdiError.Errors.ECryptSkNotMatch); }
      }
      catch (ExceptionErrCase ex) { iRetCode = (int)ex.Code; }
      catch (Exception ex) { iRetCode = (int)EdiError.Errors.EUnhandledException; }
      return iRetCode;
    }
    #endregion
  }

  /// <summary>
  /// One group of certificate and key entries under a single EDRPOU and Dept.
  /// </summary>
  [Serializable]
  public class SvcStoreCertKeysItem
  {
    public string Edrpou { get; set; } = default!;
    public string Dept { get; set; } = default!;
    public CertKeyListEx CertKeyList { get; set; } = default!;
  }

  /// <summary>
  /// Carries an EdiError code out of the checks in CertTokenMach, which converts it back to an int
  /// return value.
  /// </summary>
  class ExceptionErrCase : Exception
  {
    public EdiError.Errors Code { get; set; }
    public ExceptionErrCase(EdiError.Errors code)
    {
      Code = code;
    }
  }
  #endregion

  #region SvcGetCertKeys

  /// <summary>
  /// Response that returns the stored certificate and key list while keeping secret material out of
  /// the result.
  /// </summary>
  public class SvcGetCertKeysResp : ResponseBase
  {
    private SvcStoreCertKeysListReq _CertKeysResp;
    public SvcStoreCertKeysListReq CertKeysResp
    {
      get
      {
        // Each read clears non-empty Cert, Key and Password on the held object itself, which is
        // the same object passed to the setter; IsKeyOK and IsPwdOK are set to true so callers
        // still know a key or password had been stored.
        if (_CertKeysResp != null)
        { // принудительно не выдаем ключи
          foreach (SvcStoreCertKeysItem item in _CertKeysResp.CertKeysArray)
          {
            foreach (CertKeyListItemEx ckie in item.CertKeyList)
            {
              if (ckie.Cert?.Length > 0) { ckie.Cert = null; }
              if (ckie.Key?.Length > 0)
              {
                ckie.Key = null;
                ckie.IsKeyOK = true;
              }
              if (ckie.Password?.Length > 0)
              {
                ckie.Password = null;
                ckie.IsPwdOK = true;
              }
            }
          }

        }
        return _CertKeysResp;
      }
      set
      {
        _CertKeysResp = value;
      }
    }
  }

  #endregion

  /// <summary>
  /// Each property except IsClient reads and writes the static LibEdi.Cfg, so setting a value on
  /// any SvcConfig instance changes the configuration for the whole process at once.
  /// </summary>
  public class SvcConfig
  {
    public string LogDir { get => LibEdi.Cfg.Log.Dir; set => LibEdi.Cfg.Log.Dir = value; }
    /// <summary>
    /// The setter parses the text with Enum.Parse, which throws for a name or number that
    /// EdiLogLevel does not accept; the getter returns the enum name.
    /// </summary>
    public string LogLevel { get => LibEdi.Cfg.Log.Level.ToString(); set => LibEdi.Cfg.Log.Level = (EdiLogLevel)Enum.Parse(typeof(EdiLogLevel), value); }
    public string LogPrefix { get => LibEdi.Cfg.Log.Prefix; set => LibEdi.Cfg.Log.Prefix = value; }

    public string LicenseDir { get => LibEdi.Cfg.License.Dir; set => LibEdi.Cfg.License.Dir = value; }
    public string ServerHost { get => LibEdi.Cfg.Server.Host; set => LibEdi.Cfg.Server.Host = value; }
    public ushort ServerPort { get => LibEdi.Cfg.Server.Port; set => LibEdi.Cfg.Server.Port = value; }
    public string ServerCertificate { get => LibEdi.Cfg.Server.Certificate; set => LibEdi.Cfg.Server.Certificate = value; }

    public bool WebProxyUseDefault { get => LibEdi.Cfg.WebProxy.UseDefault; set => LibEdi.Cfg.WebProxy.UseDefault = value; }
    public string WebProxyHost { get => LibEdi.Cfg.WebProxy.Host; set => LibEdi.Cfg.WebProxy.Host = value; }
    public ushort WebProxyPort { get => LibEdi.Cfg.WebProxy.Port; set => LibEdi.Cfg.WebProxy.Port = value; }
    public string WebProxyUser { get => LibEdi.Cfg.WebProxy.User; set => LibEdi.Cfg.WebProxy.User = value; }
    public string WebProxyPassword { get => LibEdi.Cfg.WebProxy.Password; set => LibEdi.Cfg.WebProxy.Password = value; }

    public string SdoEdrpou { get => LibEdi.Cfg.SDO.EDRPOU; set => LibEdi.Cfg.SDO.EDRPOU = value; }
    public string SdoAddr { get => LibEdi.Cfg.SDO.Addr; set => LibEdi.Cfg.SDO.Addr = value; }
    public bool UseDocsSync { get => LibEdi.Cfg.SDO.UseDocsSync; set => LibEdi.Cfg.SDO.UseDocsSync = value; }
    public string DfsAddr { get => LibEdi.Cfg.DFS.Addr; set => LibEdi.Cfg.DFS.Addr = value; }
    public string DfsCertificate { get => LibEdi.Cfg.DFS.Certificate; set => LibEdi.Cfg.DFS.Certificate = value; }
    public string DfsEmail { get => LibEdi.Cfg.DFS.EMail; set => LibEdi.Cfg.DFS.EMail = value; }

    public string DfsrkAddr { get => LibEdi.Cfg.DFSRK.Addr; set => LibEdi.Cfg.DFSRK.Addr = value; }
    public string DfsrkCertificate { get => LibEdi.Cfg.DFSRK.Certificate; set => LibEdi.Cfg.DFSRK.Certificate = value; }

    public string ClientMainService { get => LibEdi.Cfg.FdCfg.MainService; set => LibEdi.Cfg.FdCfg.MainService = value; }
    public int ClientLocalPort { get => LibEdi.Cfg.FdCfg.LocalPort; set => LibEdi.Cfg.FdCfg.LocalPort = value; }
    public int ClientMainTimeout { get => LibEdi.Cfg.FdCfg.MainTimeout; set => LibEdi.Cfg.FdCfg.MainTimeout = value; }
    public bool ClientUseTerminal { get => LibEdi.Cfg.FdCfg.AppendUserName; set => LibEdi.Cfg.FdCfg.AppendUserName = value; }

    // internal
    public bool IsClient { get; set; }
  }

  /// <summary>
  /// Carries a SvcConfig to apply; Validate always passes, even when Config is null.
  /// </summary>
  public class SvcConfigReq : ModelBase
  {
    public SvcConfig Config { get; set; } = default!;

    #region Validate
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
    #endregion
  }

  public class SvcConfigResp : ResponseBase
  {
    public SvcConfig Config { get; set; } = default!;
  }

  #region svc_DownloadLic

  /// <summary>
  /// Asks for a licence download for one EDRPOU; an empty or null Edrpou fails validation.
  /// </summary>
  public class SvcDownloadLicReq : ModelBase
  {
    public string Edrpou { get; set; }

    #region Validate
    public override bool Validate(out string errStr)
    {
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoRcvEdrpou;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
  }
  #endregion

  #region SvcGetCerts
  /// <summary>
  /// Asks for the certificates of one EDRPOU; the reply echoes the EDRPOU next to the raw
  /// certificate bytes.
  /// </summary>
  public class SvcGetCertsReq : ModelBase
  {
    public string Edrpou { get; set; }

    #region Validate
    public override bool Validate(out string errStr)
    {
      if (string.IsNullOrEmpty(Edrpou))
      {
        errStr = LibEdi.Msg.MsgNoRcvEdrpou;
      }
      else
      {
        errStr = null;
      }
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
  }

  public class SvcGetCertsResp : ResponseBase
  {
    public string Edrpou { get; set; }
    public List<byte[]> Certs { get; set; }
  }
  #endregion

  #region SvcGetUpdates

  /// <summary>
  /// Asks for updates relative to an optional Date; Validate always passes, even without a date.
  /// </summary>
  public class SvcGetUpdatesReq : ModelBase // embedded
  {
    [JsonConverter(typeof(DateTimeConverter))]
    public DateTime? Date { get; set; }

    #region Validate
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return true;
    }
    #endregion
  }

  /// <summary>
  /// One available update: its version, release date, download link and a news text in plain and
  /// HTML form.
  /// </summary>
  public class SvcGetUpdatesItem
  {
    public string Version { get; set; }
    [JsonConverter(typeof(DateTimeConverter))]
    public DateTime? ReleaseDate { get; set; }
    public string FileLink { get; set; }
    public string NewsSubject { get; set; }
    public string NewsHtml { get; set; }
  }

  public class SvcGetUpdatesResp : ResponseBase // embedded
  {
    public List<SvcGetUpdatesItem> Items { get; set; }
  }
  #endregion

  #region SvcLicensesResp

  /// <summary>
  /// Returns the list of licences as SvcLicenseItem entries.
  /// </summary>
  public class SvcLicensesResp : ResponseBase // embedded
  {
    public List<SvcLicenseItem> Licenses { get; set; }
  }
  #endregion

  #region SvcRemoveCertKeys
  /// <summary>
  /// Lists certificate and key entries to remove; the deserialization hook does nothing and
  /// Validate always returns true.
  /// </summary>
  [Serializable]
  public class SvcRemoveCertKeysReq : ModelBase
  {
    public List<RemoveCertKeysListItem> RemoveCertKeysArray { get; set; } = default!;

    #region mts
    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
    }

    #region Validate
    public override bool Validate(out string errStr)
    {
      errStr = null;
      return string.IsNullOrEmpty(errStr);
    }
    #endregion
    #endregion
  }

  /// <summary>
  /// Names one entry to remove by EDRPOU, Dept and file names; IsForceDelete is a flag passed with
  /// it.
  /// </summary>
  public class RemoveCertKeysListItem
  {
    public string Edrpou { get; set; }
    public string Dept { get; set; }
    public string CertFileName { get; set; }
    public string KeyFileName { get; set; }
    public bool IsForceDelete { get; set; }
  }
  #endregion
}
