/*
 * Describes an external key carrier by provider name, slot, serial number and flags, plus a token
 * password. MakePass builds the combined password string. CheckRepositorySign marks or creates a
 * token when the certificate's extension info reports IsKeyOnSmartId. ToUADongleId copies the
 * descriptor into a UADongleId.
 */
using LibEdi;
using Newtonsoft.Json;

namespace Edi.Models.Xchg
{
    [System.Serializable]
    public class CryptoTokenId : ModelBase
    {
        /// <summary>
        /// Префикс модуля
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        /// ИД слота
        /// </summary>
        public int? SlotId { get; set; }

        /// <summary>
        /// Серийный номер токена
        /// </summary>
        public string TokenSerialNumber { get; set; }
        
        /// <summary>
        /// Признак использования ИД ключей
        /// </summary>
        public bool UseNamedKeys { get; set; }

        /// <summary>
        /// Признак сервера HSM
        /// </summary>
        public bool IsRemoteSlot { get; set; }

        /// <summary>
        /// пароль на контейнер или подключение не на слот сервера HSM
        /// </summary>
        [MeLogIgnore]
        public string TokenPassword { get; set; }

        /// <summary>
        /// Excluded from JSON, so it is false after JSON deserialization unless CheckRepositorySign
        /// or other code sets it.
        /// </summary>
        [JsonIgnore]
        public bool IsDepository { get; set; }

        public bool TORVITOSmartSign { get; set; }
        
        /// <summary>
        /// With a null token or an empty TokenPassword the result is keyPass alone; otherwise the
        /// two are joined by CRLF, so "tp" and "kp" give "tp\r\nkp".
        /// </summary>
        public static string MakePass(CryptoTokenId token, string keyPass)
        {
            return string.IsNullOrEmpty(token?.TokenPassword)?keyPass:token.TokenPassword+"\r\n"+keyPass;
        }

        public static CryptoTokenId CheckRepositorySign(CryptoTokenId token, byte[] cert, byte[] key)
        {
            // Acts only when no key bytes are given, a certificate is given, and
            // UCL_Cert_GetExtStructB returns 0 for it; in every other case the token comes back as
            // passed, possibly null.
            if (key == null && cert !=null && UniCryptWrapper.UCL_Cert_GetExtStructB(cert, out var extInfo) == 0)
            {
                if (extInfo.IsKeyOnSmartId)
                {
                    if (token == null)
                    {
                        // A missing token is created with provider "CloudKey". An existing token
                        // is changed in place, so the caller's object keeps the new flags and its
                        // other fields.
                        token = new CryptoTokenId { ProviderName = "CloudKey", UseNamedKeys = true, IsDepository = true, IsRemoteSlot = true };
                    }
                    else
                    {
                        token.IsDepository = true;
                        token.UseNamedKeys = true;
                        token.IsRemoteSlot = true;
                    }
                }
            }

            return token;
        }

        public UADongleId ToUADongleId()
        {
            // TokenPassword is not copied, and IsRemoteSlot is mapped to RemoteSlot.
            return new UADongleId()
            {
                ProviderName = ProviderName,
                SlotId = SlotId,
                TokenSerialNumber = TokenSerialNumber,
                RemoteSlot = IsRemoteSlot,
                UseNamedKeys = UseNamedKeys,
                IsDepository = IsDepository, 
                TORVITOSmartSign = TORVITOSmartSign,
            };
        }

        public override bool Validate(out string errStr)
        {
            // No checks are made, so every token validates.
            errStr = null;
            return true;
        }
    }
}
