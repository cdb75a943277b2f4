namespace EdiCfg
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            Infragistics.Win.UltraWinEditors.EditorButton editorButton1 = new Infragistics.Win.UltraWinEditors.EditorButton();
            Infragistics.Win.Appearance appearance1 = new Infragistics.Win.Appearance();
            Infragistics.Win.UltraWinEditors.EditorButton editorButton2 = new Infragistics.Win.UltraWinEditors.EditorButton();
            Infragistics.Win.Appearance appearance2 = new Infragistics.Win.Appearance();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            this.msMain = new System.Windows.Forms.MenuStrip();
            this.файлToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mbtSave = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.mbtExit = new System.Windows.Forms.ToolStripMenuItem();
            this.правкаToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mbtAddRow = new System.Windows.Forms.ToolStripMenuItem();
            this.mbtDelRow = new System.Windows.Forms.ToolStripMenuItem();
            this.menuCertKey = new System.Windows.Forms.ToolStripMenuItem();
            this.mbtRefreshCert = new System.Windows.Forms.ToolStripMenuItem();
            this.tsMain = new System.Windows.Forms.ToolStrip();
            this.btSave = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btAddRow = new System.Windows.Forms.ToolStripButton();
            this.btDelRow = new System.Windows.Forms.ToolStripButton();
            this.tsbtnLang = new System.Windows.Forms.ToolStripDropDownButton();
            this.tsitemUkr = new System.Windows.Forms.ToolStripMenuItem();
            this.tsitemEng = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.btRefreshCert = new System.Windows.Forms.ToolStripButton();
            this.comboEdrpou = new System.Windows.Forms.ToolStripComboBox();
            this.lbMenu = new System.Windows.Forms.ListBox();
            this.tcMain = new System.Windows.Forms.TabControl();
            this.tabCommon = new System.Windows.Forms.TabPage();
            this.edProxyPass = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.edServerCertificatePass = new Infragistics.Win.UltraWinEditors.UltraTextEditor();
            this.btGenCert = new System.Windows.Forms.Button();
            this.cbLocalAppendUser = new System.Windows.Forms.CheckBox();
            this.edLocalPort = new System.Windows.Forms.TextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.label20 = new System.Windows.Forms.Label();
            this.cbSyncDocs = new System.Windows.Forms.CheckBox();
            this.edMaxFiles = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.edVersion = new System.Windows.Forms.TextBox();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.edProxyUser = new System.Windows.Forms.TextBox();
            this.edProxyPort = new System.Windows.Forms.TextBox();
            this.edProxyHost = new System.Windows.Forms.TextBox();
            this.btServerSSLCert = new System.Windows.Forms.Button();
            this.edServerCertificate = new System.Windows.Forms.TextBox();
            this.edServerPort = new System.Windows.Forms.TextBox();
            this.edServerHost = new System.Windows.Forms.TextBox();
            this.label12 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.cbProxyDefault = new System.Windows.Forms.CheckBox();
            this.label8 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.btLogDir = new System.Windows.Forms.Button();
            this.edLogDir = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbLogLevel = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tabDocsType = new System.Windows.Forms.TabPage();
            this.tabLicense = new System.Windows.Forms.TabPage();
            this.dgLicenses = new System.Windows.Forms.DataGridView();
            this.FileName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.statusDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.EDRPOU = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.DEPT = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.termDataGridViewTextBoxColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dsMain = new System.Data.DataSet();
            this.DocTypes = new System.Data.DataTable();
            this.dataColumn1 = new System.Data.DataColumn();
            this.License = new System.Data.DataTable();
            this.dataColumn2 = new System.Data.DataColumn();
            this.dataColumn3 = new System.Data.DataColumn();
            this.dataColumn4 = new System.Data.DataColumn();
            this.dataColumn5 = new System.Data.DataColumn();
            this.dataColumn6 = new System.Data.DataColumn();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label13 = new System.Windows.Forms.Label();
            this.btLicenseDir = new System.Windows.Forms.Button();
            this.edLicenseDir = new System.Windows.Forms.TextBox();
            this.tabCertKey = new System.Windows.Forms.TabPage();
            this.panel3 = new System.Windows.Forms.Panel();
            this.dgCertKey = new System.Windows.Forms.DataGridView();
            this.panelInfoServiceOff = new System.Windows.Forms.Panel();
            this.label23 = new System.Windows.Forms.Label();
            this.pnlControls = new System.Windows.Forms.Panel();
            this.ucDocsSet = new EdiCfg.UCDocsSet();
            this.msMain.SuspendLayout();
            this.tsMain.SuspendLayout();
            this.tcMain.SuspendLayout();
            this.tabCommon.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edProxyPass)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edServerCertificatePass)).BeginInit();
            this.tabDocsType.SuspendLayout();
            this.tabLicense.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgLicenses)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dsMain)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.DocTypes)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.License)).BeginInit();
            this.panel1.SuspendLayout();
            this.tabCertKey.SuspendLayout();
            this.panel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgCertKey)).BeginInit();
            this.panelInfoServiceOff.SuspendLayout();
            this.pnlControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // msMain
            // 
            this.msMain.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.msMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.файлToolStripMenuItem,
            this.правкаToolStripMenuItem,
            this.menuCertKey});
            resources.ApplyResources(this.msMain, "msMain");
            this.msMain.Name = "msMain";
            this.msMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            // 
            // файлToolStripMenuItem
            // 
            this.файлToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mbtSave,
            this.toolStripSeparator1,
            this.mbtExit});
            this.файлToolStripMenuItem.Name = "файлToolStripMenuItem";
            resources.ApplyResources(this.файлToolStripMenuItem, "файлToolStripMenuItem");
            // 
            // mbtSave
            // 
            resources.ApplyResources(this.mbtSave, "mbtSave");
            this.mbtSave.Name = "mbtSave";
            this.mbtSave.Click += new System.EventHandler(this.mbtSave_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // mbtExit
            // 
            this.mbtExit.Name = "mbtExit";
            resources.ApplyResources(this.mbtExit, "mbtExit");
            this.mbtExit.Click += new System.EventHandler(this.btExit_Click);
            // 
            // правкаToolStripMenuItem
            // 
            this.правкаToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mbtAddRow,
            this.mbtDelRow});
            this.правкаToolStripMenuItem.Name = "правкаToolStripMenuItem";
            resources.ApplyResources(this.правкаToolStripMenuItem, "правкаToolStripMenuItem");
            // 
            // mbtAddRow
            // 
            resources.ApplyResources(this.mbtAddRow, "mbtAddRow");
            this.mbtAddRow.Name = "mbtAddRow";
            this.mbtAddRow.Click += new System.EventHandler(this.mbtAddRow_Click);
            // 
            // mbtDelRow
            // 
            resources.ApplyResources(this.mbtDelRow, "mbtDelRow");
            this.mbtDelRow.Name = "mbtDelRow";
            this.mbtDelRow.Click += new System.EventHandler(this.mbtDelRow_Click);
            // 
            // menuCertKey
            // 
            this.menuCertKey.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mbtRefreshCert});
            this.menuCertKey.Name = "menuCertKey";
            resources.ApplyResources(this.menuCertKey, "menuCertKey");
            // 
            // mbtRefreshCert
            // 
            this.mbtRefreshCert.Image = global::EdiCfg.Properties.Resources.itemnew15;
            this.mbtRefreshCert.Name = "mbtRefreshCert";
            resources.ApplyResources(this.mbtRefreshCert, "mbtRefreshCert");
            this.mbtRefreshCert.Click += new System.EventHandler(this.btRefreshCert_Click);
            // 
            // tsMain
            // 
            this.tsMain.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.tsMain.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.tsMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btSave,
            this.toolStripSeparator2,
            this.btAddRow,
            this.btDelRow,
            this.tsbtnLang,
            this.toolStripSeparator3,
            this.toolStripSeparator4,
            this.btRefreshCert,
            this.comboEdrpou});
            resources.ApplyResources(this.tsMain, "tsMain");
            this.tsMain.Name = "tsMain";
            this.tsMain.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            // 
            // btSave
            // 
            this.btSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btSave, "btSave");
            this.btSave.Name = "btSave";
            this.btSave.Click += new System.EventHandler(this.mbtSave_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // btAddRow
            // 
            this.btAddRow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btAddRow, "btAddRow");
            this.btAddRow.Name = "btAddRow";
            this.btAddRow.Click += new System.EventHandler(this.mbtAddRow_Click);
            // 
            // btDelRow
            // 
            this.btDelRow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btDelRow, "btDelRow");
            this.btDelRow.Name = "btDelRow";
            this.btDelRow.Click += new System.EventHandler(this.mbtDelRow_Click);
            // 
            // tsbtnLang
            // 
            this.tsbtnLang.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tsbtnLang.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.tsbtnLang.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsitemUkr,
            this.tsitemEng});
            resources.ApplyResources(this.tsbtnLang, "tsbtnLang");
            this.tsbtnLang.Name = "tsbtnLang";
            this.tsbtnLang.DropDownItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.tsbtnLang_DropDownItemClicked);
            // 
            // tsitemUkr
            // 
            this.tsitemUkr.Name = "tsitemUkr";
            resources.ApplyResources(this.tsitemUkr, "tsitemUkr");
            // 
            // tsitemEng
            // 
            this.tsitemEng.Name = "tsitemEng";
            resources.ApplyResources(this.tsitemEng, "tsitemEng");
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
            // 
            // btRefreshCert
            // 
            this.btRefreshCert.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btRefreshCert.Image = global::EdiCfg.Properties.Resources.itemnew15;
            resources.ApplyResources(this.btRefreshCert, "btRefreshCert");
            this.btRefreshCert.Name = "btRefreshCert";
            this.btRefreshCert.Click += new System.EventHandler(this.btRefreshCert_Click);
            // 
            // comboEdrpou
            // 
            this.comboEdrpou.Name = "comboEdrpou";
            resources.ApplyResources(this.comboEdrpou, "comboEdrpou");
            this.comboEdrpou.DropDownClosed += new System.EventHandler(this.comboEdrpou_DropDownClosed);
            // 
            // lbMenu
            // 
            resources.ApplyResources(this.lbMenu, "lbMenu");
            this.lbMenu.FormattingEnabled = true;
            this.lbMenu.Items.AddRange(new object[] {
            resources.GetString("lbMenu.Items"),
            resources.GetString("lbMenu.Items1"),
            resources.GetString("lbMenu.Items2"),
            resources.GetString("lbMenu.Items3")});
            this.lbMenu.Name = "lbMenu";
            this.lbMenu.SelectedIndexChanged += new System.EventHandler(this.lbMenu_SelectedIndexChanged);
            // 
            // tcMain
            // 
            resources.ApplyResources(this.tcMain, "tcMain");
            this.tcMain.Controls.Add(this.tabCommon);
            this.tcMain.Controls.Add(this.tabDocsType);
            this.tcMain.Controls.Add(this.tabLicense);
            this.tcMain.Controls.Add(this.tabCertKey);
            this.tcMain.Multiline = true;
            this.tcMain.Name = "tcMain";
            this.tcMain.SelectedIndex = 0;
            this.tcMain.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tcMain.SelectedIndexChanged += new System.EventHandler(this.tcMain_SelectedIndexChanged);
            // 
            // tabCommon
            // 
            this.tabCommon.Controls.Add(this.edProxyPass);
            this.tabCommon.Controls.Add(this.edServerCertificatePass);
            this.tabCommon.Controls.Add(this.btGenCert);
            this.tabCommon.Controls.Add(this.cbLocalAppendUser);
            this.tabCommon.Controls.Add(this.edLocalPort);
            this.tabCommon.Controls.Add(this.label21);
            this.tabCommon.Controls.Add(this.label20);
            this.tabCommon.Controls.Add(this.cbSyncDocs);
            this.tabCommon.Controls.Add(this.edMaxFiles);
            this.tabCommon.Controls.Add(this.label16);
            this.tabCommon.Controls.Add(this.edVersion);
            this.tabCommon.Controls.Add(this.label15);
            this.tabCommon.Controls.Add(this.label14);
            this.tabCommon.Controls.Add(this.edProxyUser);
            this.tabCommon.Controls.Add(this.edProxyPort);
            this.tabCommon.Controls.Add(this.edProxyHost);
            this.tabCommon.Controls.Add(this.btServerSSLCert);
            this.tabCommon.Controls.Add(this.edServerCertificate);
            this.tabCommon.Controls.Add(this.edServerPort);
            this.tabCommon.Controls.Add(this.edServerHost);
            this.tabCommon.Controls.Add(this.label12);
            this.tabCommon.Controls.Add(this.label11);
            this.tabCommon.Controls.Add(this.label10);
            this.tabCommon.Controls.Add(this.label9);
            this.tabCommon.Controls.Add(this.cbProxyDefault);
            this.tabCommon.Controls.Add(this.label8);
            this.tabCommon.Controls.Add(this.label7);
            this.tabCommon.Controls.Add(this.label6);
            this.tabCommon.Controls.Add(this.label5);
            this.tabCommon.Controls.Add(this.label4);
            this.tabCommon.Controls.Add(this.btLogDir);
            this.tabCommon.Controls.Add(this.edLogDir);
            this.tabCommon.Controls.Add(this.label3);
            this.tabCommon.Controls.Add(this.cbLogLevel);
            this.tabCommon.Controls.Add(this.label2);
            this.tabCommon.Controls.Add(this.label1);
            resources.ApplyResources(this.tabCommon, "tabCommon");
            this.tabCommon.Name = "tabCommon";
            this.tabCommon.UseVisualStyleBackColor = true;
            // 
            // edProxyPass
            // 
            this.edProxyPass.AcceptsTab = true;
            appearance1.BackColor = System.Drawing.Color.Transparent;
            appearance1.BorderColor = System.Drawing.Color.Transparent;
            appearance1.Image = global::EdiCfg.Properties.Resources.ShowPass;
            appearance1.ImageHAlign = Infragistics.Win.HAlign.Right;
            appearance1.ThemedElementAlpha = Infragistics.Win.Alpha.Transparent;
            editorButton1.Appearance = appearance1;
            editorButton1.ButtonStyle = Infragistics.Win.UIElementButtonStyle.Borderless;
            editorButton1.Width = 23;
            this.edProxyPass.ButtonsRight.Add(editorButton1);
            resources.ApplyResources(this.edProxyPass, "edProxyPass");
            this.edProxyPass.MaxLength = 64;
            this.edProxyPass.Name = "edProxyPass";
            this.edProxyPass.PasswordChar = '*';
            this.edProxyPass.TextChanged += new System.EventHandler(this.ed_TextChanged);
            this.edProxyPass.MouseDown += new System.Windows.Forms.MouseEventHandler(this.utbServerCertificatePass_MouseDown);
            this.edProxyPass.MouseUp += new System.Windows.Forms.MouseEventHandler(this.utbServerCertificatePass_MouseUp);
            // 
            // edServerCertificatePass
            // 
            this.edServerCertificatePass.AcceptsTab = true;
            appearance2.BackColor = System.Drawing.Color.Transparent;
            appearance2.BorderColor = System.Drawing.Color.Transparent;
            appearance2.Image = global::EdiCfg.Properties.Resources.ShowPass;
            appearance2.ImageHAlign = Infragistics.Win.HAlign.Right;
            appearance2.ThemedElementAlpha = Infragistics.Win.Alpha.Transparent;
            editorButton2.Appearance = appearance2;
            editorButton2.ButtonStyle = Infragistics.Win.UIElementButtonStyle.Borderless;
            editorButton2.Width = 23;
            this.edServerCertificatePass.ButtonsRight.Add(editorButton2);
            resources.ApplyResources(this.edServerCertificatePass, "edServerCertificatePass");
            this.edServerCertificatePass.MaxLength = 64;
            this.edServerCertificatePass.Name = "edServerCertificatePass";
            this.edServerCertificatePass.PasswordChar = '*';
            this.edServerCertificatePass.TextChanged += new System.EventHandler(this.ed_TextChanged);
            this.edServerCertificatePass.MouseDown += new System.Windows.Forms.MouseEventHandler(this.utbServerCertificatePass_MouseDown);
            this.edServerCertificatePass.MouseUp += new System.Windows.Forms.MouseEventHandler(this.utbServerCertificatePass_MouseUp);
            // 
            // btGenCert
            // 
            resources.ApplyResources(this.btGenCert, "btGenCert");
            this.btGenCert.Name = "btGenCert";
            this.btGenCert.UseVisualStyleBackColor = true;
            this.btGenCert.Click += new System.EventHandler(this.btGenCert_Click);
            // 
            // cbLocalAppendUser
            // 
            resources.ApplyResources(this.cbLocalAppendUser, "cbLocalAppendUser");
            this.cbLocalAppendUser.Name = "cbLocalAppendUser";
            this.cbLocalAppendUser.UseVisualStyleBackColor = true;
            this.cbLocalAppendUser.CheckedChanged += new System.EventHandler(this.cbSyncDocs_CheckedChanged);
            // 
            // edLocalPort
            // 
            resources.ApplyResources(this.edLocalPort, "edLocalPort");
            this.edLocalPort.Name = "edLocalPort";
            this.edLocalPort.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // label21
            // 
            resources.ApplyResources(this.label21, "label21");
            this.label21.Name = "label21";
            // 
            // label20
            // 
            resources.ApplyResources(this.label20, "label20");
            this.label20.Name = "label20";
            // 
            // cbSyncDocs
            // 
            resources.ApplyResources(this.cbSyncDocs, "cbSyncDocs");
            this.cbSyncDocs.Name = "cbSyncDocs";
            this.cbSyncDocs.UseVisualStyleBackColor = true;
            this.cbSyncDocs.CheckedChanged += new System.EventHandler(this.cbSyncDocs_CheckedChanged);
            // 
            // edMaxFiles
            // 
            resources.ApplyResources(this.edMaxFiles, "edMaxFiles");
            this.edMaxFiles.Name = "edMaxFiles";
            this.edMaxFiles.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // label16
            // 
            resources.ApplyResources(this.label16, "label16");
            this.label16.Name = "label16";
            // 
            // edVersion
            // 
            resources.ApplyResources(this.edVersion, "edVersion");
            this.edVersion.Name = "edVersion";
            this.edVersion.ReadOnly = true;
            // 
            // label15
            // 
            resources.ApplyResources(this.label15, "label15");
            this.label15.Name = "label15";
            // 
            // label14
            // 
            resources.ApplyResources(this.label14, "label14");
            this.label14.Name = "label14";
            // 
            // edProxyUser
            // 
            resources.ApplyResources(this.edProxyUser, "edProxyUser");
            this.edProxyUser.Name = "edProxyUser";
            this.edProxyUser.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // edProxyPort
            // 
            resources.ApplyResources(this.edProxyPort, "edProxyPort");
            this.edProxyPort.Name = "edProxyPort";
            this.edProxyPort.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // edProxyHost
            // 
            resources.ApplyResources(this.edProxyHost, "edProxyHost");
            this.edProxyHost.Name = "edProxyHost";
            this.edProxyHost.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // btServerSSLCert
            // 
            resources.ApplyResources(this.btServerSSLCert, "btServerSSLCert");
            this.btServerSSLCert.Name = "btServerSSLCert";
            this.btServerSSLCert.Click += new System.EventHandler(this.btServerSSLCert_Click);
            // 
            // edServerCertificate
            // 
            resources.ApplyResources(this.edServerCertificate, "edServerCertificate");
            this.edServerCertificate.Name = "edServerCertificate";
            this.edServerCertificate.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // edServerPort
            // 
            resources.ApplyResources(this.edServerPort, "edServerPort");
            this.edServerPort.Name = "edServerPort";
            this.edServerPort.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // edServerHost
            // 
            resources.ApplyResources(this.edServerHost, "edServerHost");
            this.edServerHost.Name = "edServerHost";
            this.edServerHost.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // label12
            // 
            resources.ApplyResources(this.label12, "label12");
            this.label12.Name = "label12";
            // 
            // label11
            // 
            resources.ApplyResources(this.label11, "label11");
            this.label11.Name = "label11";
            // 
            // label10
            // 
            resources.ApplyResources(this.label10, "label10");
            this.label10.Name = "label10";
            // 
            // label9
            // 
            resources.ApplyResources(this.label9, "label9");
            this.label9.Name = "label9";
            // 
            // cbProxyDefault
            // 
            resources.ApplyResources(this.cbProxyDefault, "cbProxyDefault");
            this.cbProxyDefault.Name = "cbProxyDefault";
            this.cbProxyDefault.UseVisualStyleBackColor = true;
            this.cbProxyDefault.CheckedChanged += new System.EventHandler(this.cbProxyDefault_CheckedChanged);
            // 
            // label8
            // 
            resources.ApplyResources(this.label8, "label8");
            this.label8.Name = "label8";
            // 
            // label7
            // 
            resources.ApplyResources(this.label7, "label7");
            this.label7.Name = "label7";
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // btLogDir
            // 
            resources.ApplyResources(this.btLogDir, "btLogDir");
            this.btLogDir.Name = "btLogDir";
            this.btLogDir.Click += new System.EventHandler(this.btLogDir_Click);
            // 
            // edLogDir
            // 
            resources.ApplyResources(this.edLogDir, "edLogDir");
            this.edLogDir.Name = "edLogDir";
            this.edLogDir.TextChanged += new System.EventHandler(this.ed_TextChanged);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // cbLogLevel
            // 
            this.cbLogLevel.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbLogLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLogLevel.Items.AddRange(new object[] {
            resources.GetString("cbLogLevel.Items"),
            resources.GetString("cbLogLevel.Items1"),
            resources.GetString("cbLogLevel.Items2"),
            resources.GetString("cbLogLevel.Items3")});
            resources.ApplyResources(this.cbLogLevel, "cbLogLevel");
            this.cbLogLevel.Name = "cbLogLevel";
            this.cbLogLevel.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.cbLogLevel_DrawItem);
            this.cbLogLevel.SelectedIndexChanged += new System.EventHandler(this.cb_SelectedIndexChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // tabDocsType
            // 
            this.tabDocsType.Controls.Add(this.ucDocsSet);
            resources.ApplyResources(this.tabDocsType, "tabDocsType");
            this.tabDocsType.Name = "tabDocsType";
            this.tabDocsType.UseVisualStyleBackColor = true;
            // 
            // tabLicense
            // 
            this.tabLicense.Controls.Add(this.dgLicenses);
            this.tabLicense.Controls.Add(this.panel1);
            resources.ApplyResources(this.tabLicense, "tabLicense");
            this.tabLicense.Name = "tabLicense";
            this.tabLicense.UseVisualStyleBackColor = true;
            // 
            // dgLicenses
            // 
            this.dgLicenses.AllowUserToAddRows = false;
            this.dgLicenses.AllowUserToDeleteRows = false;
            this.dgLicenses.AutoGenerateColumns = false;
            this.dgLicenses.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgLicenses.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
            this.dgLicenses.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgLicenses.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.FileName,
            this.statusDataGridViewTextBoxColumn,
            this.EDRPOU,
            this.DEPT,
            this.termDataGridViewTextBoxColumn});
            this.dgLicenses.DataMember = "License";
            this.dgLicenses.DataSource = this.dsMain;
            dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgLicenses.DefaultCellStyle = dataGridViewCellStyle2;
            resources.ApplyResources(this.dgLicenses, "dgLicenses");
            this.dgLicenses.Name = "dgLicenses";
            this.dgLicenses.ReadOnly = true;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle3.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgLicenses.RowHeadersDefaultCellStyle = dataGridViewCellStyle3;
            this.dgLicenses.RowHeadersVisible = false;
            // 
            // FileName
            // 
            this.FileName.DataPropertyName = "FileName";
            resources.ApplyResources(this.FileName, "FileName");
            this.FileName.Name = "FileName";
            this.FileName.ReadOnly = true;
            // 
            // statusDataGridViewTextBoxColumn
            // 
            this.statusDataGridViewTextBoxColumn.DataPropertyName = "Status";
            resources.ApplyResources(this.statusDataGridViewTextBoxColumn, "statusDataGridViewTextBoxColumn");
            this.statusDataGridViewTextBoxColumn.Name = "statusDataGridViewTextBoxColumn";
            this.statusDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // EDRPOU
            // 
            this.EDRPOU.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.EDRPOU.DataPropertyName = "EDRPOU";
            resources.ApplyResources(this.EDRPOU, "EDRPOU");
            this.EDRPOU.Name = "EDRPOU";
            this.EDRPOU.ReadOnly = true;
            // 
            // DEPT
            // 
            this.DEPT.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.DEPT.DataPropertyName = "DEPT";
            resources.ApplyResources(this.DEPT, "DEPT");
            this.DEPT.Name = "DEPT";
            this.DEPT.ReadOnly = true;
            // 
            // termDataGridViewTextBoxColumn
            // 
            this.termDataGridViewTextBoxColumn.DataPropertyName = "Term";
            resources.ApplyResources(this.termDataGridViewTextBoxColumn, "termDataGridViewTextBoxColumn");
            this.termDataGridViewTextBoxColumn.Name = "termDataGridViewTextBoxColumn";
            this.termDataGridViewTextBoxColumn.ReadOnly = true;
            // 
            // dsMain
            // 
            this.dsMain.DataSetName = "NewDataSet";
            this.dsMain.Tables.AddRange(new System.Data.DataTable[] {
            this.DocTypes,
            this.License});
            // 
            // DocTypes
            // 
            this.DocTypes.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn1});
            this.DocTypes.TableName = "DocTypes";
            // 
            // dataColumn1
            // 
            this.dataColumn1.Caption = "Символьний код документу";
            this.dataColumn1.ColumnName = "DocTypeCode";
            // 
            // License
            // 
            this.License.Columns.AddRange(new System.Data.DataColumn[] {
            this.dataColumn2,
            this.dataColumn3,
            this.dataColumn4,
            this.dataColumn5,
            this.dataColumn6});
            this.License.TableName = "License";
            // 
            // dataColumn2
            // 
            this.dataColumn2.ColumnName = "FileName";
            // 
            // dataColumn3
            // 
            this.dataColumn3.ColumnName = "Status";
            // 
            // dataColumn4
            // 
            this.dataColumn4.ColumnName = "Term";
            this.dataColumn4.DataType = typeof(System.DateTime);
            // 
            // dataColumn5
            // 
            this.dataColumn5.ColumnName = "EDRPOU";
            // 
            // dataColumn6
            // 
            this.dataColumn6.ColumnName = "DEPT";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label13);
            this.panel1.Controls.Add(this.btLicenseDir);
            this.panel1.Controls.Add(this.edLicenseDir);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // label13
            // 
            resources.ApplyResources(this.label13, "label13");
            this.label13.Name = "label13";
            // 
            // btLicenseDir
            // 
            resources.ApplyResources(this.btLicenseDir, "btLicenseDir");
            this.btLicenseDir.Name = "btLicenseDir";
            this.btLicenseDir.Click += new System.EventHandler(this.btLicenseDir_Click);
            // 
            // edLicenseDir
            // 
            resources.ApplyResources(this.edLicenseDir, "edLicenseDir");
            this.edLicenseDir.Name = "edLicenseDir";
            this.edLicenseDir.TextChanged += new System.EventHandler(this.edLicenseDir_TextChanged);
            // 
            // tabCertKey
            // 
            this.tabCertKey.Controls.Add(this.panel3);
            resources.ApplyResources(this.tabCertKey, "tabCertKey");
            this.tabCertKey.Name = "tabCertKey";
            this.tabCertKey.UseVisualStyleBackColor = true;
            // 
            // panel3
            // 
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Controls.Add(this.dgCertKey);
            this.panel3.Controls.Add(this.panelInfoServiceOff);
            this.panel3.Name = "panel3";
            // 
            // dgCertKey
            // 
            this.dgCertKey.AllowUserToAddRows = false;
            this.dgCertKey.AllowUserToDeleteRows = false;
            this.dgCertKey.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle4.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgCertKey.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle4;
            this.dgCertKey.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgCertKey.DataSource = this.lbMenu.CustomTabOffsets;
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle5.BackColor = System.Drawing.SystemColors.Window;
            dataGridViewCellStyle5.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle5.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle5.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle5.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgCertKey.DefaultCellStyle = dataGridViewCellStyle5;
            resources.ApplyResources(this.dgCertKey, "dgCertKey");
            this.dgCertKey.Name = "dgCertKey";
            this.dgCertKey.ReadOnly = true;
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle6.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle6.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            dataGridViewCellStyle6.ForeColor = System.Drawing.SystemColors.WindowText;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle6.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.dgCertKey.RowHeadersDefaultCellStyle = dataGridViewCellStyle6;
            this.dgCertKey.RowHeadersVisible = false;
            this.dgCertKey.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgCertKey.KeyUp += new System.Windows.Forms.KeyEventHandler(this.dgCertKey_KeyUp);
            // 
            // panelInfoServiceOff
            // 
            this.panelInfoServiceOff.Controls.Add(this.label23);
            resources.ApplyResources(this.panelInfoServiceOff, "panelInfoServiceOff");
            this.panelInfoServiceOff.Name = "panelInfoServiceOff";
            // 
            // label23
            // 
            this.label23.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.label23, "label23");
            this.label23.ForeColor = System.Drawing.Color.OrangeRed;
            this.label23.Name = "label23";
            // 
            // pnlControls
            // 
            this.pnlControls.Controls.Add(this.tcMain);
            this.pnlControls.Controls.Add(this.lbMenu);
            resources.ApplyResources(this.pnlControls, "pnlControls");
            this.pnlControls.Name = "pnlControls";
            // 
            // ucDocsSet
            // 
            this.ucDocsSet.ControlMode = EdiCfg.UCDocsSet.Mode.Login;
            resources.ApplyResources(this.ucDocsSet, "ucDocsSet");
            this.ucDocsSet.Name = "ucDocsSet";
            // 
            // FormMain
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.pnlControls);
            this.Controls.Add(this.tsMain);
            this.Controls.Add(this.msMain);
            this.KeyPreview = true;
            this.MainMenuStrip = this.msMain;
            this.Name = "FormMain";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Shown += new System.EventHandler(this.FormMain_Shown);
            this.msMain.ResumeLayout(false);
            this.msMain.PerformLayout();
            this.tsMain.ResumeLayout(false);
            this.tsMain.PerformLayout();
            this.tcMain.ResumeLayout(false);
            this.tabCommon.ResumeLayout(false);
            this.tabCommon.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edProxyPass)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edServerCertificatePass)).EndInit();
            this.tabDocsType.ResumeLayout(false);
            this.tabLicense.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgLicenses)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dsMain)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.DocTypes)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.License)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.tabCertKey.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgCertKey)).EndInit();
            this.panelInfoServiceOff.ResumeLayout(false);
            this.pnlControls.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.MenuStrip msMain;
        private System.Windows.Forms.ToolStrip tsMain;
        private System.Windows.Forms.ToolStripMenuItem файлToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mbtSave;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem mbtExit;
        private System.Windows.Forms.ToolStripButton btSave;
        private System.Windows.Forms.ListBox lbMenu;
        private System.Windows.Forms.TabControl tcMain;
        private System.Windows.Forms.TabPage tabCommon;
        private System.Windows.Forms.TabPage tabDocsType;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btLogDir;
        private System.Windows.Forms.TextBox edLogDir;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cbLogLevel;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TabPage tabLicense;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox cbProxyDefault;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox edProxyUser;
        private System.Windows.Forms.TextBox edProxyPort;
        private System.Windows.Forms.TextBox edProxyHost;
        private System.Windows.Forms.Button btServerSSLCert;
        private System.Windows.Forms.TextBox edServerCertificate;
        private System.Windows.Forms.TextBox edServerPort;
        private System.Windows.Forms.TextBox edServerHost;
        private System.Data.DataSet dsMain;
        private System.Data.DataTable DocTypes;
        private System.Data.DataColumn dataColumn1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripMenuItem правкаToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mbtAddRow;
        private System.Windows.Forms.ToolStripMenuItem mbtDelRow;
        private System.Windows.Forms.ToolStripButton btAddRow;
        private System.Windows.Forms.ToolStripButton btDelRow;
        private System.Data.DataTable License;
        private System.Data.DataColumn dataColumn2;
        private System.Data.DataColumn dataColumn3;
        private System.Data.DataColumn dataColumn4;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Button btLicenseDir;
        private System.Windows.Forms.TextBox edLicenseDir;
        private System.Windows.Forms.DataGridView dgLicenses;
        private System.Windows.Forms.Panel pnlControls;
        private System.Data.DataColumn dataColumn5;
        private System.Data.DataColumn dataColumn6;
        private UCDocsSet ucDocsSet;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox edVersion;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox edMaxFiles;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.ToolStripDropDownButton tsbtnLang;
        private System.Windows.Forms.ToolStripMenuItem tsitemUkr;
        private System.Windows.Forms.ToolStripMenuItem tsitemEng;
        private System.Windows.Forms.DataGridViewTextBoxColumn FileName;
        private System.Windows.Forms.DataGridViewTextBoxColumn statusDataGridViewTextBoxColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn EDRPOU;
        private System.Windows.Forms.DataGridViewTextBoxColumn DEPT;
        private System.Windows.Forms.DataGridViewTextBoxColumn termDataGridViewTextBoxColumn;
        private System.Windows.Forms.CheckBox cbSyncDocs;
        private System.Windows.Forms.TextBox edLocalPort;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.CheckBox cbLocalAppendUser;
        private System.Windows.Forms.TabPage tabCertKey;
        private System.Windows.Forms.DataGridView dgCertKey;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Panel panelInfoServiceOff;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripComboBox comboEdrpou;
        private System.Windows.Forms.ToolStripButton btRefreshCert;
        private System.Windows.Forms.ToolStripMenuItem menuCertKey;
        private System.Windows.Forms.ToolStripMenuItem mbtRefreshCert;
        private System.Windows.Forms.Button btGenCert;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor edServerCertificatePass;
        private Infragistics.Win.UltraWinEditors.UltraTextEditor edProxyPass;
    }
}
