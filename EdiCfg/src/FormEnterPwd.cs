/*
 * Runs a dialog that collects an EDRPOU code and department, a password typed twice, and where the
 * private key is kept: a folder, a token chosen from a list, or the cloud. The constructor fetches
 * the token list from the configured server and fills the combo box. On load, the form reads the
 * EDRPOU from the supplied certificate and searches the attached dongles for the key that matches
 * the certificate. If it finds one, it selects that token. Each edit, tab switch or token choice
 * reruns CheckComplete, which turns Save on or off. Callers set Cert before showing the dialog and
 * read Password, KeyLocation, SelectedToken and TokenPass after it closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

using Edi.Models.Xchg;
using LibEdi;
using Alpha = Infragistics.Win.Alpha;
using HAlign = Infragistics.Win.HAlign;

namespace EdiCfg
{
    public class FormEnterPwd : Form
    {

        /// <summary>
        /// Token found by the most recent TokenFindSk search, or null when the search failed or
        /// found nothing; the drop-down handler compares the selected token with it.
        /// </summary>
        private UADonglesTokenInfo? _tokenInfo = null;
        private IContainer components;
        private Label label1;
        private Label label2;
        private Label label3;
        private Label label4;
        private TextBox edEDRPOU;
        private TextBox edDEPT;
        private Button btSave;
        private TextBox edKeyDir;
        private ComboBox comboToken;
        private Panel panel2;
        private Label labelCertName;
        private Button btKeyDir;
        private Label labelPwdNotMath;
        private Label labelNamedTokenPass;
        private Panel panel3;
        private GroupBox groupBox1;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor edNamedTokenPass;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor edPwd2;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor edPwd1;
        private TabControl tabKeyLocation;
        private TabPage tabPageFileKey;
        private TabPage tabPageToken;
        private TabPage tabPageCloud;
        private Label labelKeyDir;
        private Label label6;
        private Panel panel1;
        private Label labelTokenFindSk;
        private Button btTokenFindSk;

        #region Остальные параметры
        /// <summary>
        /// Write-only: the label shows the resource prompt on the first line and the given
        /// certificate name below it.
        /// </summary>
        public string CertName { set { labelCertName.Text = Properties.Resources.EnterCertParams + Environment.NewLine + value; } }
        /// <summary>
        /// Raw certificate bytes that Load and TokenFindSk parse, so the value must be assigned
        /// before the form is shown.
        /// </summary>
        public byte[] Cert { private get; set; }
        public string EDRPOU { get { return edEDRPOU.Text; } set { edEDRPOU.Text = value; } }
        public string DEPT { get { return edDEPT.Text; } set { edDEPT.Text = value; } }
        /// <summary>
        /// The setter fills both password boxes, so a preset password already counts as confirmed.
        /// </summary>
        public string Password
        {
            get { return edPwd1.Text; }
            set { edPwd1.Text = value; edPwd2.Text = value; }
        }

        public string TokenPass
        {
            get { return edNamedTokenPass.Text; }
            set { edNamedTokenPass.Text = value; }
        }

        /// <summary>
        /// Где находится ключ: в папке или на носителе (Токен в том числе).
        /// </summary>
        public (KeyLocationType, string) KeyLocation
        {
            get
            {
                // Tab indexes follow KeyLocationType order: 0 is Dir, 1 is Token and 2 is
                // CloudKey. The Token case dereferences SelectedItem, so it needs a selected
                // token.
                switch (tabKeyLocation.SelectedIndex)
                {
                    case 0: return (KeyLocationType.Dir, edKeyDir.Text);
                    case 1: return (KeyLocationType.Token, comboToken.SelectedItem.ToString());
                    case 2: return (KeyLocationType.CloudKey, "");
                    default: return (KeyLocationType.CloudKey, "");
                }
            }
            set
            {
                // The enum value is used directly as the tab index. For any type other than Dir,
                // the token is looked up by its ToString text, such as "SlotID: 3 ProviderName:
                // X"; if nothing matches, the current selection stays as it is.
                tabKeyLocation.SelectedIndex = (int)value.Item1;
                if (value.Item1 == KeyLocationType.Dir)
                {
                    edKeyDir.Text = value.Item2;
                }
                else
                {
                    foreach (var item in comboToken.Items)
                    {
                        if (item.ToString() == value.Item2)
                        {
                            comboToken.SelectedItem = item;
                            break;
                        }
                    }
                }
            }
        }

        public CryptoTokenId SelectedToken
        {
            get
            {
                // The getter writes the current TokenPass into the selected TokenInfo before
                // converting it, so the returned id carries the named-token password; it returns
                // null when no token is selected.
                if (comboToken.SelectedItem != null)
                {
                    var info = (TokenInfo)comboToken.SelectedItem;
                    info.TokenPassword = TokenPass;
                    return info.ToTokenId();
                }
                return null;
            }
            set { comboToken.SelectedItem = value; }
        }

        public FormEnterPwd() : this(DialogMode.EnterData)
        {
        }

        /// <summary>
        /// Only EnterData mode lets the user edit EDRPOU and DEPT. FillTokens runs here, before
        /// Load, so the combo box is already filled when Load searches it for the found token.
        /// </summary>
        public FormEnterPwd(DialogMode mode)
        {
            InitializeComponent();
            this.Icon = Properties.Resources.new_soti;
            edEDRPOU.Enabled = mode == DialogMode.EnterData;
            edDEPT.Enabled = mode == DialogMode.EnterData;
            FillTokens();
            // Aligns the search button vertically with the token combo box while keeping its
            // horizontal position.
            btTokenFindSk.Location = new Point(btTokenFindSk.Location.X, comboToken.Location.Y);
        }

        private void FormEnterPwd_Load(object sender, EventArgs e)
        {
            // The EDRPOU is taken from the certificate only when the field is editable and a
            // certificate was given, so View mode keeps the value the caller set.
            if (edEDRPOU.Enabled && Cert != null)
            {
                UACertInfo certInfo = default;
                UniCryptWrapper.UCL_Cert_GetStructB(Cert, out certInfo);
                edEDRPOU.Text = certInfo.EDRPOU;
            }

            // A token counts as the match when both its manufacturer ID and its serial number
            // equal those of the found dongle. Selecting it also switches to the token tab and
            // swaps the search button for the found label.
            _tokenInfo = TokenFindSk();
            if (_tokenInfo.HasValue)
            {
                if (comboToken.Items?.Count > 0)
                {
                    foreach (TokenInfo item in comboToken.Items)
                    {
                        if (_tokenInfo.Value.TokenManufacturerID == item.TokenManufacturerID &&
                            _tokenInfo.Value.TokenSerialNumber == item.TokenSerialNumber)
                        {
                            comboToken.SelectedItem = item;
                            tabKeyLocation.SelectedIndex = 1;
                            labelTokenFindSk.Visible = true;
                            btTokenFindSk.Visible = false;
                            break;
                        }
                    }
                }
            }

            // Brings the Save button in line with the preset values even when none of the steps
            // above fired a change event.
            CheckComplete();
        }

        /// <summary>
        /// Searches the attached dongles for the private key that matches Cert, comparing key ids
        /// with the certificate's subject key identifier. It returns null when the certificate
        /// extensions can't be read, when enumerating the dongles returns a nonzero code, or when
        /// no key matches.
        /// </summary>
        private UADonglesTokenInfo? TokenFindSk()
        {
            UAExtCertInfo extCertInfo;


            if (UniCryptWrapper.UCL_Cert_GetExtStructB(Cert, out extCertInfo) != 0)
            {
                return null;
            }

            UADonglesTokenInfo[] tokensInfoList;
            UADonglesTokenInfo? tokenInfo = null;
            if (UniCryptWrapper.Dongles_EnumTokens(out tokensInfoList) != 0)
            {
                return null;
            }

            if (tokensInfoList != null)
            {
                UADonglesKeyInfo[] keyInfoList = null;

                // browse all dongles/tokens
                foreach (var token in tokensInfoList)
                {

                    // Tokens that use named keys are asked directly whether a key with the
                    // identifier exists. Other tokens have their key pairs listed and compared one
                    // by one.
                    if (token.UseNamedKeys())
                    {
                        // look through all key pairs in token
                        if (UniCryptWrapper.Dongles_NamedKeyExists(UADongleId.FromInfo(token), extCertInfo.subjectKeyIdentifier))
                        {
                            tokenInfo = token;
                            break;
                        }
                    }
                    else
                    {
                        if (UniCryptWrapper.Dongles_EnumTokenKeys(UADongleId.FromInfo(token), out keyInfoList) == 0)
                        {

                            // look through all key pairs in token
                            if (keyInfoList != null)
                            {
                                foreach (var keyInfo in keyInfoList)
                                {
                                    if (extCertInfo.subjectKeyIdentifier == keyInfo.keyId)
                                    {
                                        tokenInfo = token;
                                        break;
                                    }
                                }
                            }

                        }
                    }

                }

                // A locked token still comes back as the result; the user only gets a warning.
                if (tokenInfo.HasValue && ((TokenFlags)tokenInfo.Value.TokenFlags & TokenFlags.TokenFlags_Locked) == TokenFlags.TokenFlags_Locked)
                {
                    MessageBox.Show(@"Увага! Захищений носій заблоковано.");
                }
            }

            return tokenInfo;
        }

        private void edFields_TextChanged(object sender, EventArgs e)
        {
            CheckComplete();
        }

        private void CheckComplete()
        {
            // Save needs a nonempty EDRPOU and a nonempty password that matches its confirmation,
            // plus a valid key location. On tab 0 the folder must exist; on tab 1 a token must be
            // selected, and a named-key token also needs its password; tab 2 needs nothing more.
            // For example, a named-key token with an empty token password keeps Save disabled.
            // DEPT is never required.
            btSave.Enabled = !string.IsNullOrEmpty(edEDRPOU.Text) && !string.IsNullOrEmpty(edPwd1.Text)
                && edPwd1.Text == edPwd2.Text && ((tabKeyLocation.SelectedIndex == 0 && Directory.Exists(edKeyDir.Text))
                || (tabKeyLocation.SelectedIndex == 1 && comboToken.SelectedItem is TokenInfo
                    && (!((TokenInfo)comboToken.SelectedItem).UseNamedKeys
                        || (((TokenInfo)comboToken.SelectedItem).UseNamedKeys
                            && !string.IsNullOrEmpty(edNamedTokenPass.Text)))) ||
                (tabKeyLocation.SelectedIndex == 2));
            // The mismatch warning appears only once both boxes have text, so typing the first
            // password alone shows nothing.
            labelPwdNotMath.Visible = !string.IsNullOrEmpty(edPwd1.Text) && !string.IsNullOrEmpty(edPwd2.Text)
                                        && edPwd1.Text != edPwd2.Text;
        }
        #endregion

        #region Tokens
        private void comboToken_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboToken.SelectedItem is TokenInfo)
            {
                var ti = comboToken.SelectedItem as TokenInfo;
                // The token password label and box are enabled only for named-key tokens.
                // CheckComplete then runs again because the requirement for Save has changed.
                labelNamedTokenPass.Enabled = (edNamedTokenPass.Enabled = ti.UseNamedKeys);
            }
            CheckComplete();
        }

        private void comboToken_DropDownClosed(object sender, EventArgs e)
        {
            // Shows the found label only while the selected token is the one the last search
            // found, matched by manufacturer ID and serial number. Otherwise the search button is
            // offered again.
            if (_tokenInfo.HasValue && comboToken.SelectedItem is TokenInfo && _tokenInfo.Value.TokenManufacturerID == (comboToken.SelectedItem as TokenInfo).TokenManufacturerID && _tokenInfo.Value.TokenSerialNumber == (comboToken.SelectedItem as TokenInfo).TokenSerialNumber)
            {
                labelTokenFindSk.Visible = true;
                btTokenFindSk.Visible = false;
            }
            else
            {
                labelTokenFindSk.Visible = false;
                btTokenFindSk.Visible = true;
            }
        }
        #endregion Tokens

        private void btKeyDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                // The browser opens at the folder currently typed in the box. Writing the chosen
                // path back fires TextChanged, which reruns CheckComplete.
                fbd.SelectedPath = edKeyDir.Text;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    edKeyDir.Text = fbd.SelectedPath;
                }
            }
        }

        private void FillTokens()
        {
            // The form stays disabled with a wait cursor while the server call blocks; the finally
            // block restores it whether or not the call succeeds.
            this.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                string respStr;
                CryptoEnumTokensResp resp;
                XmlSerializer xs = new XmlSerializer(typeof(CryptoEnumTokensResp));

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                using (WebClient webClient = new WebClient())
                using (StringWriter sw = new StringWriter(sb))
                {
                    webClient.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                    // Posts an empty XML-typed body to the server's "/gettokens" address; the
                    // reply is deserialized as CryptoEnumTokensResp.
                    respStr = webClient.UploadString(Cfg.Server.ConnString + "/gettokens", sb.ToString());
                }

                using (StringReader sr = new StringReader(respStr))
                {
                    resp = (CryptoEnumTokensResp)xs.Deserialize(sr);
                }

                foreach (var t in resp.Tokens)
                {
                    var token = new TokenInfo(t);
                    comboToken.Items.Add(token);

                    // A token is preselected when its display text equals the current KeyLocation
                    // string.
                    if (token.ToString() == KeyLocation.Item2)
                    {
                        comboToken.SelectedItem = token;
                    }
                }

                // Falls back to the first token when nothing matched, so the combo box is never
                // left without a selection while it has items.
                if (comboToken.Items.Count > 0 && comboToken.SelectedItem == null)
                    comboToken.SelectedIndex = 0;
            }
            catch (Exception e)
            {
                // On any failure, the user sees the message, and whatever tokens were already
                // added stay in the list.
                MessageBox.Show(e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The combo box stays disabled when no tokens were loaded.
                comboToken.Enabled = comboToken.Items.Count > 0;
                this.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Wraps one server token record as a combo box item. TokenPassword is not part of the
        /// server record; SelectedToken fills it in from the form.
        /// </summary>
        private class TokenInfo
        {
            public string ProviderName { get; set; }
            public int SlotId { get; set; }
            public string SlotDescription { get; set; }
            public string SlotManufacturerID { get; set; }
            public bool IsRemoteSlot { get; set; }
            public string TokenLabel { get; set; }
            public string TokenManufacturerID { get; set; }
            public string TokenModel { get; set; }
            public string TokenSerialNumber { get; set; }
            public bool UseNamedKeys { get; set; }
            public string TokenPassword { get; set; }

            public TokenInfo(CryptoTokenInfoResp token)
            {
                ProviderName = token.ProviderName;
                SlotId = token.SlotId;
                SlotDescription = token.SlotDescription;
                SlotManufacturerID = token.SlotManufacturerID;
                IsRemoteSlot = token.IsRemoteSlot;
                TokenLabel = token.TokenLabel;
                TokenManufacturerID = token.TokenManufacturerID;
                TokenModel = token.TokenModel;
                TokenSerialNumber = token.TokenSerialNumber;
                UseNamedKeys = token.UseNamedKeys;
            }

            public CryptoTokenInfoResp ToInfoResp()
            {
                return new CryptoTokenInfoResp
                {
                    ProviderName = this.ProviderName,
                    SlotId = this.SlotId,
                    SlotDescription = this.SlotDescription,
                    SlotManufacturerID = this.SlotManufacturerID,
                    IsRemoteSlot = this.IsRemoteSlot,
                    TokenLabel = this.TokenLabel,
                    TokenManufacturerID = this.TokenManufacturerID,
                    TokenModel = this.TokenModel,
                    TokenSerialNumber = this.TokenSerialNumber,
                    UseNamedKeys = this.UseNamedKeys
                };
            }

            /// <summary>
            /// Carries only the fields that identify the token, plus the password.
            /// </summary>
            public CryptoTokenId ToTokenId()
            {
                return new CryptoTokenId
                {
                    ProviderName = this.ProviderName,
                    SlotId = this.SlotId,
                    TokenSerialNumber = this.TokenSerialNumber,
                    IsRemoteSlot = this.IsRemoteSlot,
                    UseNamedKeys = this.UseNamedKeys,
                    TokenPassword = this.TokenPassword
                };
            }

            /// <summary>
            /// ToString возвращает только информацию из свойств, которые напрямую влияют на вывод в форме.
            /// Для наглядности стоит оставить сравнивать ТОЛЬКО идентификаторы токена. Ключи у нас не могут совпадать.
            /// </summary>
            public override string ToString()
            {
                // This text is what the combo box shows, and it is also the key that KeyLocation
                // and FillTokens match on. Two tokens with the same slot and provider therefore
                // look identical.
                return "SlotID: " + this.SlotId + " ProviderName: " + this.ProviderName;
            }
        }


        #region PasswordControls
        private void utbPassword_MouseDown(object sender, MouseEventArgs e)
        {
            {
                if (sender is Infragistics.Win.UltraWinEditors.UltraTextEditor)
                {
                    var btn = sender as Infragistics.Win.UltraWinEditors.UltraTextEditor;
                    // Reveals the text only while the press lands on the right-hand eye button.
                    // For example, in a box 200 pixels wide with a 23-pixel button, X must be
                    // above 177. Setting PasswordChar to '\0' removes the mask.
                    if (btn.ButtonsRight[0].Visible && btn.Width - e.X < btn.ButtonsRight[0].WidthResolved)
                    {
                        btn.PasswordChar = '\0';
                    }
                }
            }
        }

        private void utbPassword_MouseUp(object sender, MouseEventArgs e)
        {
            {
                if (sender is Infragistics.Win.UltraWinEditors.UltraTextEditor)
                {
                    var btn = (sender as Infragistics.Win.UltraWinEditors.UltraTextEditor);
                    // Restores the mask on every release, wherever the press began.
                    btn.PasswordChar = '*';
                }
            }
        }
        #endregion

        private void tabKeyLocation_SelectedIndexChanged(object sender, EventArgs e)
        {
            CheckComplete();
        }

        private void btTokenFindSk_Click(object sender, EventArgs e)
        {
            // Unlike Load, a manual search reports a miss. A found token that isn't in the combo
            // box leaves the selection unchanged. Changing the selection and tab fires their
            // handlers, which rerun CheckComplete.
            _tokenInfo = TokenFindSk();
            if (!_tokenInfo.HasValue)
            {
                MessageBox.Show(@"Не знайдено секретний ключ, що відповідає обраному сертифікату.");
                return;
            }
            if (comboToken.Items?.Count > 0)
            {
                foreach (TokenInfo item in comboToken.Items)
                {
                    if (_tokenInfo.Value.TokenManufacturerID == item.TokenManufacturerID &&
                        _tokenInfo.Value.TokenSerialNumber == item.TokenSerialNumber)
                    {
                        comboToken.SelectedItem = item;
                        tabKeyLocation.SelectedIndex = 1;
                        labelTokenFindSk.Visible = true;
                        btTokenFindSk.Visible = false;
                        break;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout from the form's resources and wires the handlers. Every field that
        /// affects Save except DEPT triggers CheckComplete through edFields_TextChanged, and the
        /// three password editors share the show-on-press handlers.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(FormEnterPwd));
            var editorButton1 = new Infragistics.Win.UltraWinEditors.EditorButton();
            var appearance2 = new Infragistics.Win.Appearance();
            var editorButton2 = new Infragistics.Win.UltraWinEditors.EditorButton();
            var appearance6 = new Infragistics.Win.Appearance();
            var editorButton3 = new Infragistics.Win.UltraWinEditors.EditorButton();
            var appearance7 = new Infragistics.Win.Appearance();
            label1 = new Label();
            label2 = new Label();
            label3 = new Label();
            label4 = new Label();
            edEDRPOU = new TextBox();
            edDEPT = new TextBox();
            btSave = new Button();
            labelNamedTokenPass = new Label();
            comboToken = new ComboBox();
            edNamedTokenPass = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            btKeyDir = new Button();
            edKeyDir = new TextBox();
            panel2 = new Panel();
            groupBox1 = new GroupBox();
            edPwd2 = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            edPwd1 = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            labelPwdNotMath = new Label();
            labelCertName = new Label();
            panel3 = new Panel();
            panel1 = new Panel();
            tabKeyLocation = new TabControl();
            tabPageFileKey = new TabPage();
            labelKeyDir = new Label();
            tabPageToken = new TabPage();
            btTokenFindSk = new Button();
            labelTokenFindSk = new Label();
            label6 = new Label();
            tabPageCloud = new TabPage();
            ((ISupportInitialize)edNamedTokenPass).BeginInit();
            panel2.SuspendLayout();
            groupBox1.SuspendLayout();
            ((ISupportInitialize)edPwd2).BeginInit();
            ((ISupportInitialize)edPwd1).BeginInit();
            panel3.SuspendLayout();
            panel1.SuspendLayout();
            tabKeyLocation.SuspendLayout();
            tabPageFileKey.SuspendLayout();
            tabPageToken.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // label4
            // 
            resources.ApplyResources(label4, "label4");
            label4.Name = "label4";
            // 
            // edEDRPOU
            // 
            resources.ApplyResources(edEDRPOU, "edEDRPOU");
            edEDRPOU.Name = "edEDRPOU";
            edEDRPOU.TextChanged += edFields_TextChanged;
            // 
            // edDEPT
            // 
            resources.ApplyResources(edDEPT, "edDEPT");
            edDEPT.Name = "edDEPT";
            // 
            // btSave
            // 
            btSave.DialogResult = DialogResult.OK;
            resources.ApplyResources(btSave, "btSave");
            btSave.Name = "btSave";
            btSave.UseVisualStyleBackColor = true;
            // 
            // labelNamedTokenPass
            // 
            resources.ApplyResources(labelNamedTokenPass, "labelNamedTokenPass");
            labelNamedTokenPass.Name = "labelNamedTokenPass";
            // 
            // comboToken
            // 
            resources.ApplyResources(comboToken, "comboToken");
            comboToken.FormattingEnabled = true;
            comboToken.Name = "comboToken";
            comboToken.SelectedIndexChanged += comboToken_SelectedIndexChanged;
            comboToken.DropDownClosed += comboToken_DropDownClosed;
            // 
            // edNamedTokenPass
            // 
            edNamedTokenPass.AcceptsTab = true;
            appearance2.BackColor = Color.Transparent;
            appearance2.BorderColor = Color.Transparent;
            appearance2.Image = Properties.Resources.ShowPass;
            appearance2.ImageHAlign = HAlign.Center;
            appearance2.ThemedElementAlpha = Alpha.Transparent;
            editorButton1.Appearance = appearance2;
            editorButton1.ButtonStyle = Infragistics.Win.UIElementButtonStyle.WindowsVista;
            editorButton1.Width = 23;
            edNamedTokenPass.ButtonsRight.Add(editorButton1);
            resources.ApplyResources(edNamedTokenPass, "edNamedTokenPass");
            edNamedTokenPass.MaxLength = 64;
            edNamedTokenPass.Name = "edNamedTokenPass";
            edNamedTokenPass.PasswordChar = '*';
            edNamedTokenPass.TextChanged += edFields_TextChanged;
            edNamedTokenPass.MouseDown += utbPassword_MouseDown;
            edNamedTokenPass.MouseUp += utbPassword_MouseUp;
            // 
            // btKeyDir
            // 
            resources.ApplyResources(btKeyDir, "btKeyDir");
            btKeyDir.BackColor = Color.White;
            btKeyDir.Name = "btKeyDir";
            btKeyDir.UseVisualStyleBackColor = false;
            btKeyDir.Click += btKeyDir_Click;
            // 
            // edKeyDir
            // 
            resources.ApplyResources(edKeyDir, "edKeyDir");
            edKeyDir.Name = "edKeyDir";
            edKeyDir.TextChanged += edFields_TextChanged;
            // 
            // panel2
            // 
            panel2.BorderStyle = BorderStyle.FixedSingle;
            panel2.Controls.Add(groupBox1);
            panel2.Controls.Add(edEDRPOU);
            panel2.Controls.Add(label1);
            panel2.Controls.Add(label2);
            panel2.Controls.Add(edDEPT);
            resources.ApplyResources(panel2, "panel2");
            panel2.Name = "panel2";
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(edPwd2);
            groupBox1.Controls.Add(edPwd1);
            groupBox1.Controls.Add(label4);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(labelPwdNotMath);
            resources.ApplyResources(groupBox1, "groupBox1");
            groupBox1.Name = "groupBox1";
            groupBox1.TabStop = false;
            // 
            // edPwd2
            // 
            edPwd2.AcceptsTab = true;
            appearance6.BackColor = Color.Transparent;
            appearance6.BorderColor = Color.Transparent;
            appearance6.Image = Properties.Resources.ShowPass;
            appearance6.ImageHAlign = HAlign.Center;
            appearance6.ThemedElementAlpha = Alpha.Transparent;
            editorButton2.Appearance = appearance6;
            editorButton2.ButtonStyle = Infragistics.Win.UIElementButtonStyle.WindowsVista;
            editorButton2.Width = 23;
            edPwd2.ButtonsRight.Add(editorButton2);
            resources.ApplyResources(edPwd2, "edPwd2");
            edPwd2.MaxLength = 64;
            edPwd2.Name = "edPwd2";
            edPwd2.PasswordChar = '*';
            edPwd2.TextChanged += edFields_TextChanged;
            edPwd2.MouseDown += utbPassword_MouseDown;
            edPwd2.MouseUp += utbPassword_MouseUp;
            // 
            // edPwd1
            // 
            edPwd1.AcceptsTab = true;
            appearance7.BackColor = Color.Transparent;
            appearance7.BorderColor = Color.Transparent;
            appearance7.Image = Properties.Resources.ShowPass;
            appearance7.ImageHAlign = HAlign.Center;
            appearance7.ThemedElementAlpha = Alpha.Transparent;
            editorButton3.Appearance = appearance7;
            editorButton3.ButtonStyle = Infragistics.Win.UIElementButtonStyle.WindowsVista;
            editorButton3.Width = 23;
            edPwd1.ButtonsRight.Add(editorButton3);
            resources.ApplyResources(edPwd1, "edPwd1");
            edPwd1.MaxLength = 64;
            edPwd1.Name = "edPwd1";
            edPwd1.PasswordChar = '*';
            edPwd1.TextChanged += edFields_TextChanged;
            edPwd1.MouseDown += utbPassword_MouseDown;
            edPwd1.MouseUp += utbPassword_MouseUp;
            // 
            // labelPwdNotMath
            // 
            labelPwdNotMath.ForeColor = Color.Red;
            resources.ApplyResources(labelPwdNotMath, "labelPwdNotMath");
            labelPwdNotMath.Name = "labelPwdNotMath";
            // 
            // labelCertName
            // 
            resources.ApplyResources(labelCertName, "labelCertName");
            labelCertName.Name = "labelCertName";
            // 
            // panel3
            // 
            panel3.Controls.Add(panel1);
            panel3.Controls.Add(panel2);
            resources.ApplyResources(panel3, "panel3");
            panel3.Name = "panel3";
            // 
            // panel1
            // 
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Controls.Add(tabKeyLocation);
            resources.ApplyResources(panel1, "panel1");
            panel1.Name = "panel1";
            // 
            // tabKeyLocation
            // 
            tabKeyLocation.Controls.Add(tabPageFileKey);
            tabKeyLocation.Controls.Add(tabPageToken);
            tabKeyLocation.Controls.Add(tabPageCloud);
            resources.ApplyResources(tabKeyLocation, "tabKeyLocation");
            tabKeyLocation.Name = "tabKeyLocation";
            tabKeyLocation.SelectedIndex = 0;
            tabKeyLocation.SelectedIndexChanged += tabKeyLocation_SelectedIndexChanged;
            // 
            // tabPageFileKey
            // 
            tabPageFileKey.BackColor = SystemColors.Control;
            tabPageFileKey.Controls.Add(labelKeyDir);
            tabPageFileKey.Controls.Add(edKeyDir);
            tabPageFileKey.Controls.Add(btKeyDir);
            resources.ApplyResources(tabPageFileKey, "tabPageFileKey");
            tabPageFileKey.Name = "tabPageFileKey";
            // 
            // labelKeyDir
            // 
            resources.ApplyResources(labelKeyDir, "labelKeyDir");
            labelKeyDir.Name = "labelKeyDir";
            // 
            // tabPageToken
            // 
            tabPageToken.BackColor = SystemColors.Control;
            tabPageToken.Controls.Add(btTokenFindSk);
            tabPageToken.Controls.Add(labelTokenFindSk);
            tabPageToken.Controls.Add(label6);
            tabPageToken.Controls.Add(labelNamedTokenPass);
            tabPageToken.Controls.Add(comboToken);
            tabPageToken.Controls.Add(edNamedTokenPass);
            resources.ApplyResources(tabPageToken, "tabPageToken");
            tabPageToken.Name = "tabPageToken";
            // 
            // btTokenFindSk
            // 
            resources.ApplyResources(btTokenFindSk, "btTokenFindSk");
            btTokenFindSk.Name = "btTokenFindSk";
            btTokenFindSk.UseVisualStyleBackColor = true;
            btTokenFindSk.Click += btTokenFindSk_Click;
            // 
            // labelTokenFindSk
            // 
            resources.ApplyResources(labelTokenFindSk, "labelTokenFindSk");
            labelTokenFindSk.ForeColor = Color.ForestGreen;
            labelTokenFindSk.Name = "labelTokenFindSk";
            // 
            // label6
            // 
            resources.ApplyResources(label6, "label6");
            label6.Name = "label6";
            // 
            // tabPageCloud
            // 
            tabPageCloud.BackColor = SystemColors.Control;
            resources.ApplyResources(tabPageCloud, "tabPageCloud");
            tabPageCloud.Name = "tabPageCloud";
            // 
            // FormEnterPwd
            // 
            AcceptButton = btSave;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panel3);
            Controls.Add(labelCertName);
            Controls.Add(btSave);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FormEnterPwd";
            Load += FormEnterPwd_Load;
            ((ISupportInitialize)edNamedTokenPass).EndInit();
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ((ISupportInitialize)edPwd2).EndInit();
            ((ISupportInitialize)edPwd1).EndInit();
            panel3.ResumeLayout(false);
            panel1.ResumeLayout(false);
            tabKeyLocation.ResumeLayout(false);
            tabPageFileKey.ResumeLayout(false);
            tabPageFileKey.PerformLayout();
            tabPageToken.ResumeLayout(false);
            tabPageToken.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// View locks the EDRPOU and DEPT fields; EnterData lets the user edit them.
        /// </summary>
        public enum DialogMode
        {
            View,
            EnterData
        }

        /// <summary>
        /// The numeric values double as tab indexes in KeyLocation, so their order must stay the
        /// same as the order of the tab pages.
        /// </summary>
        public enum KeyLocationType
        {
            Dir,
            Token,
            CloudKey
        }

    }
}
