/*
 * Extends the certificate/key record with file names, full paths and the IsKeyOK and IsPwdOK
 * flags, and can reduce itself to a plain CertKeyListItem.
 */
using LibEdi;


namespace Edi.Models.Xchg
{
    [System.Serializable]
    public class CertKeyListItemEx
    {
        public byte[] Cert { get; set; }

        [MeLogIgnore]
        public byte[] Key { get; set; }

        public CryptoTokenId Token { get; set; }

        [MeLogIgnore]
        public string Password { get; set; }

        public string CertFileName { get; set; }
        public string KeyFileName { get; set; }
        public string CertFileFullName { get; set; }
        public string KeyFileFullName { get; set; }
        public bool IsKeyOK { get; set; }
        public bool IsPwdOK { get; set; }


        public CertKeyListItem ToCertKeyListItem()
        {
            // Only Cert, Key, Token and Password are carried over. The file fields and flags are
            // dropped, and the arrays and token are shared by reference.
            return new CertKeyListItem { Cert = this.Cert, Key = this.Key, Token= this.Token, Password = Password};
        }
    }

}
