/*
 * Turns a nested certificate-key request into flat grid rows whose column headers come from
 * localized resources. Each certificate in each key entry becomes one CertKeysDataSource row, and
 * the rows are wrapped in a BindingList and a BindingSource for data binding.
 */
using Edi;
using System.ComponentModel;
using System.Windows.Forms;

namespace EdiCfg
{
    /// <summary>
    /// Looks up the display name by resource key each time DisplayName is read, so headers follow
    /// the current UI culture; an unknown key yields null.
    /// </summary>
    internal class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string resourceName;

        public LocalizedDisplayNameAttribute(string resourceName)
        {
            this.resourceName = resourceName;
        }

        public override string DisplayName
        {
            get { return Properties.Resources.ResourceManager.GetString(resourceName); }
        }
    }
    internal class CertKeysDataSource
    {
        [LocalizedDisplayName("Edrpou")]
        public string Edrpou { get; set; }

        [LocalizedDisplayName("Dept")]
        public string  Dept { get; set; }

        [LocalizedDisplayName("Passw")]
        public string PwdExists { get; set; }

        [LocalizedDisplayName("Cert")]
        public string CertFileName { get; set; }

        [LocalizedDisplayName("PrivateKey")]
        public string KeyFileName { get; set; }

        [LocalizedDisplayName("Token")]
        public string Token { get; set; }

        /// <summary>
        /// Plain DisplayName, so this header is the literal text and not a resource lookup.
        /// </summary>
        [DisplayName("CloudKey")]
        public string CloudKey { get; set; }

        public CertKeysDataSource()
        {
        }

        /// <summary>
        /// Every row for a key entry repeats that entry's Edrpou and Dept. A null request is
        /// replaced by a new empty one.
        /// </summary>
        public BindingSource GetDataSource(Edi.Models.Xchg.SvcStoreCertKeysListReq svcCertKeys)
        {
            if (svcCertKeys == null)
                svcCertKeys = new Edi.Models.Xchg.SvcStoreCertKeysListReq();

            var lcrcSource = new System.Collections.Generic.List<CertKeysDataSource>();
            foreach (var keyItem in svcCertKeys.CertKeysArray)
            {
                foreach (var certItem in keyItem.CertKeyList)
                {
                    // Empty Dept and KeyFileName become null. PwdExists shows the NotDefine text
                    // only when the password is empty and IsPwdOK is false. For slot 3 of provider
                    // X, Token reads SlotID: 3 X, and it stays blank for CloudKey tokens.
                    var item = new CertKeysDataSource()
                    {
                        Edrpou = keyItem.Edrpou,
                        Dept = string.IsNullOrEmpty(keyItem.Dept) ? null : keyItem.Dept,
                        CertFileName = certItem.CertFileName,
                        KeyFileName = string.IsNullOrEmpty(certItem.KeyFileName) ? null : certItem.KeyFileName,
                        PwdExists = (string.IsNullOrEmpty(certItem.Password) && (!certItem.IsPwdOK)) ? Properties.Resources.NotDefine : null,
                        Token = certItem.Token != null && certItem.Token.ProviderName != "CloudKey" ? string.Format("SlotID: {0} {1}", certItem.Token.SlotId, certItem.Token.ProviderName) : null
                    };
                    // && binds tighter than ||, so the row is marked Yes when it has neither a key
                    // file nor a token, or when its token's provider is CloudKey.
                    item.CloudKey = (item.KeyFileName is null && certItem.Token == null || certItem.Token?.ProviderName == "CloudKey") ? Properties.Resources.Yes : null;
                    lcrcSource.Add(item);
                }
            }
            var bindingList = new System.ComponentModel.BindingList<CertKeysDataSource>(lcrcSource);

            return new BindingSource(bindingList, null);
        }
    }
}
