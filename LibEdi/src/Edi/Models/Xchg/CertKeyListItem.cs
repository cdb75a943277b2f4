/*
 * Serializable record of a certificate, its key, an optional crypto token and a password; Key and
 * Password are marked MeLogIgnore.
 */
using LibEdi;


namespace Edi.Models.Xchg
{
    [System.Serializable]
    public class CertKeyListItem
    {
        public byte[] Cert { get; set; }

        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }
    }

}
