/*
 * Lists the .crt files in a chosen folder, leaving out any whose full path was passed in, and puts
 * certificates that can be used for encryption ahead of the others, which are shown grey. It then
 * uploads the ones the user picks, each with its matching private key, to the server as XML. The
 * private key comes from a key folder, a token or a cloud key. The constructor wires up sorting,
 * and Load adds the columns and sets the folder text, which raises TextChanged and fills the list.
 * btAdd_Click prompts for a password, matches keys, groups the results into requests and posts
 * them through StoreCertKeys. The shared _setting remembers the certificate folder and the key
 * location, and is saved when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Edi.Models;
using Edi.Models.Xchg;
using static EdiCfg.FormCertInfo;
using static EdiCfg.FormEnterPwd;
using LibEdi;

namespace EdiCfg
{
    public partial class FormCertKeysSelect : Form
    {
        #region Private members
        /// <summary>
        /// Full paths of certificates that are already loaded; tbDir_TextChanged leaves any file
        /// whose FullName is in this list out of the view.
        /// </summary>
        private List<string> _loadedCertLst;
        /// <summary>
        /// One comparer instance is kept for the form's lifetime, so it can remember the last
        /// sorted column and flip the direction when that column is clicked again.
        /// </summary>
        private ItemComparer _itemComparer = new ItemComparer();
        /// <summary>
        /// Loaded once per form, changed by the folder box and the upload handler, and written back
        /// only in FormCertKeysSelect_FormClosed.
        /// </summary>
        private LocalSetting _setting = LocalSetting.GetSettings();
        #endregion

        #region Constructor\Destructor
        /// <summary>
        /// Constructor. Sets properties.
        /// </summary>
        /// <param name="loadedCertLst">Full names of already loaded certificates</param>
        public FormCertKeysSelect(List<string> loadedCertLst)
        {
            InitializeComponent();
            this._loadedCertLst = loadedCertLst;
            this.Icon = EdiCfg.Properties.Resources.new_soti;
            // Once the sorter is set, ListView.Sort() orders rows with ItemComparer; for the Num
            // column it falls back to numeric comparison of digit-only text, so "10" sorts after
            // "9".
            lvLoadedCerts.ListViewItemSorter = _itemComparer;
            lvLoadedCerts.ColumnClick += new ColumnClickEventHandler(SortableListView_ColumnClick);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Load settings
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FormCertKeysSelect_Load(object sender, EventArgs e)
        {
            // The second column takes the rest of the client width; for example, a 400-pixel list
            // gives the file name column 350 pixels.
            lvLoadedCerts.Columns.Add(Properties.Resources.Num, 50);
            lvLoadedCerts.Columns.Add(Properties.Resources.FileName, lvLoadedCerts.ClientSize.Width - lvLoadedCerts.Columns[0].Width);
                        
            // When the stored folder differs from the current text, this assignment raises
            // TextChanged, which fills the list on first show.
            edDir.Text = _setting.CertDir;
        }

        private void SortableListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Setting the same column twice flips the sort direction; setting a different column
            // resets it to ascending.
            _itemComparer.ColumnIndex = e.Column;
            ((ListView)sender).Sort();
        }

        /// <summary>
        /// Add message to message window
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="msgType"></param>
        private void ShowMessage(string msg, FormCertKeysException.ExceptionType msgType)
        {
            // All feedback from this form, including caught exceptions, is added to the embedded
            // message window rather than shown in dialogs.
            ucMsgWnd.AddMessage(msg, msgType);
        }

        /// <summary>
        /// Buttom "..." event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog form = new FolderBrowserDialog())
            {
                // The browser opens at the folder currently typed in; choosing OK changes the
                // text, which reloads the list through tbDir_TextChanged.
                form.SelectedPath = edDir.Text;

                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    edDir.Text = form.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Folder textbox changing event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tbDir_TextChanged(object sender, EventArgs e)
        {
            // A path that does not exist is ignored completely, so typing a partial path keeps the
            // previous list and the previous saved folder.
            if (Directory.Exists(edDir.Text))
            {
                // The folder is remembered before scanning, so it is saved even if the scan below
                // fails.
                _setting.CertDir = edDir.Text;

                List<FileInfo> files = new List<FileInfo>();
                try
                {
                    lvLoadedCerts.Items.Clear();

                    // Only .crt files directly in the folder are listed; subfolders are not
                    // searched.
                    files.AddRange(new DirectoryInfo(edDir.Text).GetFiles("*.crt"));

                    List<ListViewItem> items = new List<ListViewItem>();
                    List<ListViewItem> itemsIsUsed = new List<ListViewItem>();
                    foreach (FileInfo fi in files)
                    {
                        // Certificates passed in as already loaded are skipped entirely and never
                        // shown.
                        if (!_loadedCertLst.Contains(fi.FullName))
                        {
                            ListViewItem lvi = new ListViewItem("");
                            lvi.SubItems.Add(fi.Name);
                            lvi.Tag = fi;
                            // IsSertForCrypt reads and parses each file. Any exception jumps to
                            // the catch below with the list already cleared, so no rows are shown
                            // for that scan.
                            if (!IsSertForCrypt(fi))
                            {
                                lvi.ForeColor = Color.Gray;
                                itemsIsUsed.Add(lvi);
                            }
                            else
                            {
                                items.Add(lvi);
                            }                            
                        }
                    }

                    // Grey rows are appended after the usable ones, so encryption certificates
                    // always come first before any column sort.
                    items.AddRange(itemsIsUsed);

                    // Numbers are assigned after the usable and grey rows are joined; for example,
                    // three usable and two grey files are numbered 1 to 3 and 4 to 5.
                    for (int i = 0; i < items.Count(); i++)
                    {
                        items[i].SubItems[0].Text = (i + 1).ToString();
                    }

                    lvLoadedCerts.Items.AddRange(items.ToArray());

                    // Also covers a folder whose only .crt files were all in the already-loaded
                    // list.
                    if (lvLoadedCerts.Items.Count == 0)
                    {
                        ShowMessage(Properties.Resources.NoCertInFolder, FormCertKeysException.ExceptionType.info);
                    }
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.Message, FormCertKeysException.ExceptionType.error);
                }
            }
        }

        /// <summary>
        /// SelectedIndexChanged event handler for ListView
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lvLoadedCerts_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The toolbar, menu and context-menu copies of each command are kept in step. Upload
            // needs at least one selected row, while info needs exactly one.
            btUpload.Enabled = mbtUpload.Enabled = cmbtUpload.Enabled = (lvLoadedCerts.SelectedItems.Count > 0);
            btCertInfo.Enabled = mbtCertInfo.Enabled = cmbtCertInfo.Enabled = (lvLoadedCerts.SelectedItems.Count == 1);
        }

        /// <summary>
        /// Call show info form
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btCertInfo_Click(object sender, EventArgs e)
        {
            try
            {
                // SelectedItems[0] is the single selected row, because the info commands are
                // enabled only when exactly one row is selected.
                FormCertInfo frm = new FormCertInfo((FileInfo)lvLoadedCerts.SelectedItems[0].Tag);
                frm.ShowDialog();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message, FormCertKeysException.ExceptionType.error);
            }
        }

        /// <summary>
        /// Add button event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btAdd_Click(object sender, EventArgs e)
        {
            try
            {
                // Create request
                SvcStoreCertKeysItem item = new SvcStoreCertKeysItem();
                // One item carries a single Edrpou and Dept taken from one password dialog, so it
                // collects only the certificates handled under that dialog's answers.
                item.CertKeyList = new CertKeyListEx();

                //deselect certs not suited for encryption
                foreach (ListViewItem selectedItem in lvLoadedCerts.SelectedItems)
                {
                    FileInfo fi = (FileInfo)selectedItem.Tag;
                    // This pre-pass deselects certificates that are not for encryption, so the
                    // upload loop below never sees them.
                    if (!IsSertForCrypt(fi))
                    {
                        ShowMessage(string.Format(Properties.Resources.CertNotForEnc, fi.Name), FormCertKeysException.ExceptionType.info);
                        selectedItem.Selected = false;
                    }
                }

                (KeyLocationType, string) keyLoc = (KeyLocationType.CloudKey, "");
                // The starting key location prefers a saved token ID, then a saved key folder, and
                // otherwise uses the cloud key.
                if (!string.IsNullOrEmpty(this._setting.TokenID))
                {
                    keyLoc = (KeyLocationType.Token, this._setting.TokenID);
                }
                else if (!string.IsNullOrEmpty(this._setting.KeyDir))
                {
                    keyLoc = (KeyLocationType.Dir, this._setting.KeyDir);
                }

                // Holds the rows removed from the view for the batch not yet uploaded, so they can
                // be put back if that upload fails.
                List<ListViewItem> loadedItems = new List<ListViewItem>();              
                // An empty password makes the first certificate, and each certificate after a
                // reset, open the password dialog.
                string password = string.Empty;
                do
                {
                    for (int i = 0; i < lvLoadedCerts.SelectedItems.Count; i++)
                    {
                        FileInfo fi = (FileInfo)lvLoadedCerts.SelectedItems[i].Tag;
                        FormEnterPwd frm = new FormEnterPwd();
                        frm.Cert = File.ReadAllBytes(fi.FullName);
                        frm.DEPT = item.Dept;
                        frm.Password = password;
                        frm.KeyLocation = keyLoc;
                        frm.CertName = fi.Name;
                        if (string.IsNullOrEmpty(password))
                        {
                            // Before asking for new credentials, the batch gathered under the
                            // previous ones is sent, because item can hold only one Edrpou and
                            // Dept. On success the removed rows are dropped for good; on failure
                            // they are added back to the view.
                            if (item.CertKeyList.Count > 0)
                            {
                                //Upload previous
                                SvcStoreCertKeysListReq req = new SvcStoreCertKeysListReq();
                                req.CertKeysArray = new List<SvcStoreCertKeysItem>() { item };
                                ResponseBase resp = StoreCertKeys(req);
                                if (resp != null && resp.Code == Errors.OK)
                                {
                                    if (!string.IsNullOrEmpty(resp.Message))
                                    {
                                        ShowMessage(resp.Message, FormCertKeysException.ExceptionType.info);
                                    }
                                    loadedItems.Clear();
                                }
                                else
                                {
                                    ShowMessage(Properties.Resources.CertLoadErr + resp?.Message, FormCertKeysException.ExceptionType.error);
                                    lvLoadedCerts.Items.AddRange(loadedItems.ToArray());
                                    loadedItems.Clear();
                                }

                                // Create next request
                                item = new SvcStoreCertKeysItem();
                                item.CertKeyList = new CertKeyListEx();
                            }

                            // Cancelling throws, and the catch at the end reports it as info,
                            // which ends the whole upload, including any rows still selected.
                            if (frm.ShowDialog() != DialogResult.OK)
                            {
                                throw new FormCertKeysException(Properties.Resources.Cancelled, FormCertKeysException.ExceptionType.info);
                            }

                            // Set certificate declarant
                            item.Edrpou = frm.EDRPOU;
                            item.Dept = frm.DEPT;
                            string tokenPass = frm.TokenPass;
                            password = frm.Password;
                            keyLoc = frm.KeyLocation;
                        }

                        //Create bin of loaded certficate and Check certificate
                        Byte[] certBuff = File.ReadAllBytes(fi.FullName);
                        LibEdi.UACertInfo UACertInfo = default;
                        LibEdi.UniCryptWrapper.UCL_Cert_GetStructB(certBuff, out UACertInfo);
                        // The EDRPOU read from the certificate must equal the one entered in the
                        // dialog. On a mismatch the row is skipped and stays selected, so the next
                        // pass prompts for it again.
                        if (UACertInfo.EDRPOU != item.Edrpou)
                        {
                            ShowMessage(string.Format(Properties.Resources.CertNotMatch, UACertInfo.EDRPOU, fi.Name, item.Edrpou), FormCertKeysException.ExceptionType.info);
                            continue;
                        }

                        //Create bin of loaded PrivateKey and Check
                        if (keyLoc.Item1 == KeyLocationType.Dir)
                        {
                            List<FileInfo> fileKeys = new List<FileInfo>();
                            // Every .zs2, .dat and .sk file in the key folder is tried against the
                            // certificate with the current password.
                            fileKeys.AddRange(new DirectoryInfo(keyLoc.Item2).GetFiles("*.zs2"));
                            fileKeys.AddRange(new DirectoryInfo(keyLoc.Item2).GetFiles("*.dat"));
                            fileKeys.AddRange(new DirectoryInfo(keyLoc.Item2).GetFiles("*.sk"));

                            if (fileKeys.Count == 0)
                            {
                                throw new FormCertKeysException(Properties.Resources.NoKeysInFolder, FormCertKeysException.ExceptionType.info);
                            }

                            int keyCount = 0;
                            for (int k = 0; k < fileKeys.Count; k++)
                            {
                                FileInfo fk = fileKeys[k];
                                Byte[] keyBuff = File.ReadAllBytes(fk.FullName);
                                // A result of 0 means the key matches. A bad password is reported
                                // for each key file, and any other non-zero result is passed over
                                // without a message.
                                int err = LibEdi.UniCryptWrapper.CheckSKMatchCert(keyBuff, certBuff, password);
                                if (err == (int)CryptErrors.CRYPT_BAD_PASSWORD)
                                {
                                    ShowMessage(string.Format(Properties.Resources.PrivateKeyInvalidPswd, fk.Name), FormCertKeysException.ExceptionType.info);
                                }
                                else if (err == 0)
                                {
                                    keyCount++;
                                    ShowMessage(string.Format(Properties.Resources.CertMathKey, fi.Name, fk.Name), FormCertKeysException.ExceptionType.info);

                                    CertKeyListItemEx listItem = new CertKeyListItemEx();
                                    listItem.Cert = certBuff;
                                    listItem.Key = keyBuff;
                                    listItem.Token = null;
                                    listItem.Password = password;
                                    listItem.CertFileName = fi.Name;
                                    listItem.CertFileFullName = fi.FullName;
                                    listItem.KeyFileName = fk.Name;
                                    listItem.KeyFileFullName = fk.FullName;
                                    item.CertKeyList.Add(listItem);
                                }
                            }

                            if (keyCount == 0)
                            {
                                ShowMessage(string.Format(Properties.Resources.CertKeyNotFound, fi.Name), FormCertKeysException.ExceptionType.info);
                            }

                            // All matching keys are added to the batch; a warning is shown when
                            // more than one matches.
                            if (keyCount > 1)
                            {
                                ShowMessage(Properties.Resources.PayAttention, FormCertKeysException.ExceptionType.warning);
                            }

                            if (keyCount > 0)
                            {
                                // loaded
                                loadedItems.Add(lvLoadedCerts.SelectedItems[i]);
                                // Removing the current row shifts the later selected rows down by
                                // one, and i-- keeps the index on the next row. For example, with
                                // A, B and C selected at i=0, removing A leaves B at index 0,
                                // which is visited next.
                                lvLoadedCerts.Items.Remove(lvLoadedCerts.SelectedItems[i--]);
                            }
                        }
                        else if (keyLoc.Item1 == KeyLocationType.Token)
                        {
                            //Check token
                            int err = CertTokenMach(frm.SelectedToken, certBuff);
                            // CertTokenMach returns 5 when the certificate's subject key
                            // identifier is not among the token's keys. Other non-zero codes get
                            // no message here, because CertTokenMach has already shown its own
                            // error.
                            if (err == 5)
                            {
                                ShowMessage(string.Format(Properties.Resources.CertKeyNotFoundToken, fi.Name, frm.SelectedToken.SlotId), FormCertKeysException.ExceptionType.error);
                            }
                            else if (err == 0)
                            {
                                ShowMessage(string.Format(Properties.Resources.CertNotMatchToken, fi.Name, frm.SelectedToken.SlotId.ToString() + " ProviderName: " + frm.SelectedToken.ProviderName), FormCertKeysException.ExceptionType.info);

                                // loaded
                                loadedItems.Add(lvLoadedCerts.SelectedItems[i]);
                                lvLoadedCerts.Items.Remove(lvLoadedCerts.SelectedItems[i--]);

                                //cert and tocken
                                CertKeyListItemEx listItem = new CertKeyListItemEx();
                                listItem.Cert = certBuff;
                                listItem.Token = frm.SelectedToken;
                                listItem.Password = password;
                                listItem.CertFileName = fi.Name;
                                listItem.CertFileFullName = fi.FullName;
                                item.CertKeyList.Add(listItem);
                            }
                        }
                        else if (keyLoc.Item1 == KeyLocationType.CloudKey)
                        {
                            // A null result means no cloud-held key was found for this
                            // certificate; the row stays selected.
                            CryptoTokenId token = CryptoTokenId.CheckRepositorySign(null, certBuff, null);
                            if (token == null)
                            {
                                ShowMessage(string.Format(Properties.Resources.CertKeyNotFoundCK, fi.Name), FormCertKeysException.ExceptionType.error);
                                continue;
                            }
                            else
                            {
                                // The cloud key is checked with the same match-and-password call
                                // as a file key, after converting the token with ToUADongleId.
                                int err = LibEdi.UniCryptWrapper.CheckSKMatchCert(token?.ToUADongleId(), certBuff, frm.Password);
                                if (err == (int)CryptErrors.CRYPT_BAD_PASSWORD)
                                {
                                    ShowMessage(string.Format(Properties.Resources.CertCKInvalidPswd, fi.Name), FormCertKeysException.ExceptionType.error);
                                    continue;
                                }
                                if (err != 0)
                                {
                                    ShowMessage(string.Format(Properties.Resources.CertKeyNotFoundCK, fi.Name), FormCertKeysException.ExceptionType.error);
                                    continue;
                                }

                                ShowMessage(string.Format(Properties.Resources.CertMathKeyCK, fi.Name), FormCertKeysException.ExceptionType.info);
                                CertKeyListItemEx listItem = new CertKeyListItemEx();
                                listItem.Cert = certBuff;
                                listItem.Password = password;
                                listItem.CertFileName = fi.Name;
                                listItem.CertFileFullName = fi.FullName;
                                listItem.Token = token;
                                item.CertKeyList.Add(listItem);

                                // loaded
                                loadedItems.Add(lvLoadedCerts.SelectedItems[i]);
                                lvLoadedCerts.Items.Remove(lvLoadedCerts.SelectedItems[i--]);
                            }
                        }

                        // frm.KeyLocation either came back from the dialog or was preset from
                        // keyLoc. The saved setting records the location just used, so the next
                        // upload starts from it at the selection above.
                        if (frm.KeyLocation.Item1 == KeyLocationType.Dir)
                        {
                            this._setting.KeyDir = frm.KeyLocation.Item2;
                            this._setting.TokenID = string.Empty;
                            this._setting.IsCloudKey = false;
                        }
                        else if (frm.KeyLocation.Item1 == KeyLocationType.Token)
                        {
                            this._setting.TokenID = frm.KeyLocation.Item2;
                            this._setting.KeyDir = string.Empty;
                            this._setting.IsCloudKey = false;
                        }
                        else
                        {
                            this._setting.TokenID = string.Empty;
                            this._setting.KeyDir = string.Empty;
                            this._setting.IsCloudKey = true;
                        }
                    }
                    // Resetting the password makes any rows still selected open a new dialog on
                    // the next pass, which first uploads the current batch. The loop ends once
                    // every selected row has been matched and removed, or when the dialog is
                    // cancelled.
                    password = string.Empty;
                }
                while (lvLoadedCerts.SelectedItems.Count > 0);

                // Whatever is left in the last batch is uploaded here, with the same
                // restore-on-failure handling as inside the loop.
                if (item.CertKeyList.Count > 0)
                {
                    //Upload
                    SvcStoreCertKeysListReq req = new SvcStoreCertKeysListReq();
                    req.CertKeysArray = new List<SvcStoreCertKeysItem>() { item };
                    ResponseBase resp = StoreCertKeys(req);
                    if (resp != null && resp.Code == Errors.OK)
                    {
                        if (!string.IsNullOrEmpty(resp.Message))
                        {
                            ShowMessage(resp.Message, FormCertKeysException.ExceptionType.info);
                        }
                        loadedItems.Clear();
                    }
                    else
                    {
                        ShowMessage(string.Format(Properties.Resources.CertLoadingErr, resp?.Message), FormCertKeysException.ExceptionType.error);
                        lvLoadedCerts.Items.AddRange(loadedItems.ToArray());
                        loadedItems.Clear();
                    }
                }
            }
            catch (FormCertKeysException exc)
            {
                // excpType carries the severity chosen where the exception was thrown, for example
                // info for a cancelled dialog.
                ShowMessage(exc.Message, exc.excpType);
            }
            catch (Exception exc)
            {
                ShowMessage(exc.Message, FormCertKeysException.ExceptionType.error);
            }
        }
        #endregion

        #region UploadCertKeys
        /// <summary>
        /// Upload selected certs with keys to the server
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        private ResponseBase StoreCertKeys(SvcStoreCertKeysListReq req)
        {
            // Returns null whenever the request or deserialization throws, after showing the
            // message; callers treat null as a failure and print resp?.Message as empty.
            ResponseBase resp = null;
            try
            {
                // Run
                this.Enabled = false;
                // The form is disabled while the blocking web call runs; finally re-enables it on
                // every path.
                this.Cursor = Cursors.WaitCursor;

                XmlSerializer s = new XmlSerializer(typeof(SvcStoreCertKeysListReq));
                XmlSerializer d = new XmlSerializer(typeof(ResponseBase));
                StringBuilder sb = new StringBuilder();
                using (WebClient client = new WebClient())
                {
                    using (StringWriter textWriter = new StringWriter(sb))
                    {
                        s.Serialize(textWriter, req);
                        client.Encoding = Encoding.UTF8;
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        // The request is posted as UTF-8 XML to the storecertkeys path under the
                        // configured server address, and the reply body is read back as a
                        // ResponseBase.
                        string httpResult = client.UploadString(LibEdi.Cfg.Server.ConnString + "/svc/storecertkeys", sb.ToString());
                        using (StringReader reader = new StringReader(httpResult))
                        {
                            resp = (ResponseBase)d.Deserialize(reader);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ShowMessage(exc.Message, FormCertKeysException.ExceptionType.error);
            }
            finally
            {
                this.Enabled = true;
                this.Cursor = Cursors.Default;
            }
            return resp;
        }

        /// <summary>
        /// KeyUp event handler
        /// Select all items if Ctrl+A is pressed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lvLoadedCerts_KeyUp(object sender, KeyEventArgs e)
        {
            // Ctrl+A selects every row; each Selected change raises SelectedIndexChanged, which
            // updates the command buttons.
            if (e.Modifiers == Keys.Control && e.KeyCode == Keys.A)
            {
                foreach (ListViewItem lvi in lvLoadedCerts.Items)
                {
                    lvi.Selected = true;
                }
            }
        }

        /// <summary>
        /// MouseDown event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lvLoadedCerts_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Cursor.Position is in screen coordinates, which is what this Show overload
                // takes, so the menu opens under the pointer.
                contextMenuStrip1.Show(Cursor.Position.X, Cursor.Position.Y);
            }
        }

        /// <summary>
        /// Reads the file again on each call and leaves the encryption decision to
        /// Crypto.IsSertForCrypt, based on the extended certificate fields.
        /// </summary>
        private bool IsSertForCrypt(FileInfo fi)
        {
            LibEdi.UAExtCertInfo UAExtCertInfo;

            LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(File.ReadAllBytes(fi.FullName), out UAExtCertInfo);
            return Edi.Models.Crypto.IsSertForCrypt(UAExtCertInfo);
        }
        #endregion

        private void FormCertKeysSelect_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Settings changed during the session, such as the certificate folder and key
            // location, are persisted only here.
            LocalSetting.SaveSettings(_setting);
        }

        /// <summary>
        /// Returns 0 when the token lists a key whose KeyId equals the certificate's
        /// subjectKeyIdentifier, and 5 when none does. It returns the parser's non-zero code if
        /// parsing fails, or -1 if a later step throws after a successful parse.
        /// </summary>
        private int CertTokenMach(CryptoTokenId selectedToken, byte[] certBuff)
        {
            int res;
            CryptoEnumTokenKeysResp tokenKeys = null;
            UAExtCertInfo UAExtCertInfo;

            
            res = LibEdi.UniCryptWrapper.UCL_Cert_GetExtStructB(certBuff, out UAExtCertInfo);

            try
            {
                // A parse failure throws so that it is reported through the shared catch, keeping
                // the parser's non-zero code as the result.
                if (res != 0)
                {
                    throw new Exception(Properties.Resources.CertProcErr);
                }

                XmlSerializer s = new XmlSerializer(typeof(CryptoTokenId));
                XmlSerializer d = new XmlSerializer(typeof(CryptoEnumTokenKeysResp));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    using (StringWriter textWriter = new StringWriter(sb))
                    {
                        // The selected token is sent to the getkeysontoken path under the
                        // configured server, which replies with the list of keys on that token.
                        s.Serialize(textWriter, selectedToken);
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        string httpResult = client.UploadString(LibEdi.Cfg.Server.ConnString + "/getkeysontoken", sb.ToString());
                        using (StringReader reader = new StringReader(httpResult))
                        {
                            tokenKeys = (CryptoEnumTokenKeysResp)d.Deserialize(reader);
                        }
                    }
                }

                bool keyInToken = false;
                foreach(CryptoTokenKeyInfoResp k in tokenKeys.Keys)
                {
                    if (k.KeyId == UAExtCertInfo.subjectKeyIdentifier)
                    {
                        res = 0;
                        keyInToken = true;
                        break;
                    }
                }

                if (!keyInToken)
                {
                    res = 5;
                }
            }
            catch (Exception exc)
            {
                // Turns the successful parse code 0 into -1, so a failure during the web call is
                // never reported as a match.
                if (res == 0)
                {
                    res = -1;
                }
                // tokenKeys?.Message adds nothing when no reply was deserialized.
                ShowMessage(exc.Message + ": " + tokenKeys?.Message, FormCertKeysException.ExceptionType.error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
                this.Enabled = true;
            }
                                            
            return res;
        }
    }
}
