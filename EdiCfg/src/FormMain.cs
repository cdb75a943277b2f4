/*
 * Loads the client's settings files through the static Cfg, shows them on four pages, and writes
 * them back. The pages are common settings, document types, license files and stored certificate
 * keys. A list box on the left drives a tab control whose headers are hidden; each tab's Tag holds
 * its list item so the two stay in step. Edits on most pages raise a Modified flag that enables
 * Save, while the certificate-key page keeps its own flag and talks to a local service with XML
 * requests over HTTP. License files are parsed on a worker thread by a native function that fills
 * a COM-visible LicInfo. The language is kept in the current user's registry and applied to the
 * thread culture before controls are built; changing it restarts the program.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Edi.Models;
using Edi.Models.Xchg;
using LibEdi;

namespace EdiCfg
{
    public partial class FormMain : Form
    {
        #region Constructor
        
        public FormMain()
        {
            // LoadLang runs before InitializeComponent so the resource manager reads control texts
            // in the chosen culture. At this point tsbtnLang is still null, which LoadLang checks
            // before touching it.
            LoadLang();
            InitializeComponent();

            // The "service off" panel is docked to fill the same panel as the certificate grid;
            // EnableGridButtons shows exactly one of the two.
            panelInfoServiceOff.Dock = DockStyle.Fill;

            ucDocsSet.Lang = _Lang;           

            //Load Icon From Resource
            this.Icon = Properties.Resources.new_dratavo;
            // An item height of one pixel, together with the fixed size mode set in the designer,
            // hides the tab headers, so pages are switched only through lbMenu.
            tcMain.ItemSize = new Size(0, 1);
            // Selecting the first item raises lbMenu_SelectedIndexChanged before any tab has a
            // Tag. Its comparison therefore fails and it selects tab 0, which is already current.
            lbMenu.SelectedIndex = 0;
            // Pairs each tab page with the list item at the same index. Both change handlers
            // compare a tab's Tag with lbMenu.SelectedItem by reference, so this pairing is what
            // keeps the list and the tabs in step. The loop indexes TabPages by list position and
            // needs at least as many pages as items; the designer defines four of each.
            for (int i = 0; i < lbMenu.Items.Count; i++)
                tcMain.TabPages[i].Tag = lbMenu.Items[i];
            // The common page is current here, so both Add and Delete are disabled and Save
            // follows Modified.
            EnableGridButtons();
            // Setting the index raises cb_SelectedIndexChanged, which sets Modified and enables
            // Save. LoadDefConfig clears the flag again when the form is shown, and LoadFromConfig
            // replaces this index with the configured level.
            cbLogLevel.SelectedIndex = 1;
        }
        #endregion

        #region Private fields
        /// <summary>
        /// Unsaved edits on the common, document-type and license pages; only written through the
        /// Modified property.
        /// </summary>
        private bool _Modified;
        /// <summary>
        /// Unsaved change to the locally stored certificate-key list. It is only written through
        /// its property, and only while the certificate-key page is current.
        /// </summary>
        private bool _StoredCertKeyListModified;
        /// <summary>
        /// Result of the last RestoreCerKey made while the service answered. It decides whether the
        /// certificate page shows the grid or the "service off" panel and whether its commands are
        /// offered.
        /// </summary>
        private bool _bServiceRunning;

        private FormLang _Lang = FormLang.UKR;

        /// <summary>
        /// The EDRPOU last chosen in comboEdrpou. FillComboEdrpou reselects it after a reload, and
        /// comboEdrpou_DropDownClosed skips reloading the grid when the choice has not changed.
        /// </summary>
        private string _selectedEdrpou = string.Empty;

        #endregion


        #region Properties

        /// <summary>
        /// Besides storing the flag, the setter turns both Save commands on or off.
        /// </summary>
        private bool Modified
        {
            get => _Modified;
            set
            {
                // Writes are dropped while the certificate-key page is current, so that page's
                // Save commands follow StoredCertKeyListModified alone. For example, setting
                // Modified to false there leaves _Modified as it was.
                if (Page != PageKind.CertKey)
                {
                    _Modified = value;
                    mbtSave.Enabled = _Modified;
                    btSave.Enabled = _Modified;
                }
            }
        }

        /// <summary>
        /// Mirror of Modified: assignment takes effect only on the certificate-key page and is
        /// ignored elsewhere, while the getter works on any page.
        /// </summary>
        private bool StoredCertKeyListModified
        {
            get => _StoredCertKeyListModified;
            set
            {
                if (Page == PageKind.CertKey)
                {
                    _StoredCertKeyListModified = value;
                    mbtSave.Enabled = _StoredCertKeyListModified;
                    btSave.Enabled = _StoredCertKeyListModified;
                }
            }
        }

        /// <summary>
        /// Maps the selected tab to a PageKind by comparing it with the four designer tabs. None is
        /// returned when no tab is selected (index -1) or the tab is not one of the four.
        /// </summary>
        private PageKind Page
        {
            get
            {
                if (tcMain.SelectedIndex >= 0)
                {
                    if (tcMain.SelectedTab == tabCommon)
                        return PageKind.Common;
                    if (tcMain.SelectedTab == tabDocsType)
                        return PageKind.DocsType;
                    if (tcMain.SelectedTab == tabLicense)
                        return PageKind.License;
                    if (tcMain.SelectedTab == tabCertKey)
                        return PageKind.CertKey;
                }
                else
                    return PageKind.None;
                return PageKind.None;
            }
        }

        #endregion


        #region Methods

        /// <summary>
        /// Decides whether unsaved settings allow the form to close. The result is true when
        /// nothing is modified. Yes saves and returns SaveConfig's result, so a failed validation
        /// keeps the form open. No discards the edits and returns true.
        /// </summary>
        private bool CloseQuery()
        {
            if (!Modified)
                return true;

            var mr = MessageBox.Show(this, Properties.Resources.SaveQuery, "", MessageBoxButtons.YesNoCancel);
            if (mr == DialogResult.Yes)
                return SaveConfig();
            // Any answer other than Yes or No, such as Cancel or closing the box, blocks closing.
            if (mr != DialogResult.No)
                return false;

            return true;
        }

        /// <summary>
        /// Called once the form is shown. pnlControls, which holds every settings control, stays
        /// disabled unless both files exist and load without an exception. Because
        /// EnableGridButtons also checks pnlControls.Enabled, a failed load keeps Add and Delete
        /// off as well.
        /// </summary>
        private void LoadDefConfig()
        {
            pnlControls.Enabled = false;

            // Cleared before the file checks, so an early return or a load failure leaves Save
            // disabled.
            Modified = false;
            if (!File.Exists(Cfg.EdiExeCfgFileName))
            {
                MessageBox.Show(this, string.Format(Properties.Resources.ErrConfigNotFound, Cfg.EdiExeCfgFileName));
                return;
            }

            if (!File.Exists(Cfg.UserCfgFileName))
            {
                MessageBox.Show(this, string.Format(Properties.Resources.ErrConfigNotFound, Cfg.UserCfgFileName));
                return;
            }

            try
            {
                // The second argument is a folder named EDICLIENT beside the executable's config
                // file. SaveConfig saves to a folder of the same name under the program's base
                // directory.
                Cfg.InitFromFile(Cfg.EdiExeCfgFileName, Path.Combine(Path.GetDirectoryName(Cfg.EdiExeCfgFileName),
                    "EDICLIENT"));
                Cfg.InitFromUserCfg(Cfg.UserCfgFileName);
                // LoadFromConfig sets Modified itself, depending on whether it had to change a
                // setting while loading.
                LoadFromConfig();

                pnlControls.Enabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, string.Format(Properties.Resources.ErrLoadConfig, ex.Message));
            }
        }

        /// <summary>
        /// Copies Cfg into the controls. Each assignment raises the TextChanged or CheckedChanged
        /// handlers, which set Modified to true, so the final Modified = modif overrides them.
        /// modif becomes true only when loading itself changed a setting: a missing certificate
        /// file was cleared, or a new self-signed certificate replaced a test one.
        /// </summary>
        private void LoadFromConfig()
        {
            bool modif = false;

            // Clear followed by AcceptChanges empties both tables and leaves no pending row
            // changes behind.
            dsMain.Clear();
            dsMain.AcceptChanges();

            // Debug and Trace share index 3. Saving writes Trace for index 3, so a file with
            // Debug is written back as Trace. Any other level leaves the previous index.
            switch (Cfg.Log.Level)
            {
                case EdiLogLevel.OFF: cbLogLevel.SelectedIndex = 0; break;
                case EdiLogLevel.ERROR: cbLogLevel.SelectedIndex = 1; break;
                case EdiLogLevel.INFO: cbLogLevel.SelectedIndex = 2; break;
                case EdiLogLevel.DEBUG: case EdiLogLevel.TRACE: cbLogLevel.SelectedIndex = 3; break;
            }

            edLogDir.Text = Cfg.LogDir;
            // Both null and 0 show as an empty field. On save an empty field fails int.Parse and
            // becomes null, so a stored 0 is written back as null.
            edMaxFiles.Text = Cfg.Log?.MaxFiles != null && Cfg.Log?.MaxFiles != 0
                ? ((int)Cfg.Log.MaxFiles).ToString()
                : String.Empty;

            edServerHost.Text = Cfg.Server.Host;
            edServerPort.Text = Cfg.Server.Port.ToString();

            // A certificate path whose file is missing is blanked together with its password and
            // marks the form modified, so the next save writes an empty path. An empty path does
            // not enter this branch and goes through the check below.
            if (!string.IsNullOrEmpty(Cfg.Server.Certificate) && !File.Exists(Cfg.Server.Certificate))
            {
                edServerCertificate.Text = String.Empty;
                edServerCertificatePass.Text = string.Empty;
                modif = true;
            }
            else
            {
                try
                {
                    string newCertPath, newPass;
                    // When the check reports the test certificate, the user may create a
                    // self-signed one instead; No is the default answer. Only if the user agrees
                    // and FormCreateSelfSigned succeeds are Cfg's path and password replaced and
                    // modif set.
                    if (Edi.Models.Cert.CheckSslCert(Cfg.Server.Certificate, Cfg.Server.CertificatePassword) ==
                        Edi.Models.Cert.CheckSslResult.HasTestSslPfxInSsl)
                    {
                        if (MessageBox.Show($"{Msg.MsgWarningUsingTestSsl}{Environment.NewLine}{Msg.MsgCreateSsl}",
                                string.Empty,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) ==
                            DialogResult.Yes && FormCreateSelfSigned.Run(this, edServerHost.Text, out newCertPath,
                                out newPass))
                        {
                            Cfg.Server.Certificate = newCertPath;
                            Cfg.Server.CertificatePassword = newPass;
                            modif = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error from the certificate check is only shown; loading continues with
                    // the values already in Cfg.
                    MessageBox.Show("Помилка під час звернення до SSL сертифікату: " + ex.Message);
                }

                // Filled after the possible replacement above, so the fields show the new
                // certificate when one was created.
                edServerCertificate.Text = Cfg.Server.Certificate;
                edServerCertificatePass.Text = Cfg.Server.CertificatePassword;
            }

            cbProxyDefault.Checked = Cfg.WebProxy.UseDefault;
            edProxyHost.Text = Cfg.WebProxy.Host;
            edProxyPort.Text = Cfg.WebProxy.Port.ToString();
            edProxyUser.Text = Cfg.WebProxy.User;
            edProxyPass.Text = Cfg.WebProxy.Password;

            edLicenseDir.Text = Cfg.License.Dir;

            // Reads the license folder from edLicenseDir, which was just set. Setting that text
            // may already have started a load through edLicenseDir_TextChanged.
            LoadLicenses();

            Version ver = GetType().Assembly.GetName().Version;
            // Minor is padded to two digits and Build to three. For example, version 3.4.15 is
            // shown as 3.04.015.
            edVersion.Text = ver.Major + "." + ver.Minor.ToString().PadLeft(2, '0') + "." + ver.Build.ToString().PadLeft(3, '0');

            cbSyncDocs.Checked = Cfg.SDO.UseDocsSync;

            // Any exception while reading the local port is swallowed, and the field keeps its
            // previous text.
            try
            {
                edLocalPort.Text = Cfg.FdCfg.LocalPort.ToString();
            }
            catch
            {
            }

            cbLocalAppendUser.Checked = Cfg.FdCfg.AppendUserName;

            Modified = modif;
            // Runs LoadLang again now that tsbtnLang exists, so its caption shows the current
            // language. The registry is read again and both thread cultures are reset.
            LoadLang();
        }

        /// <summary>
        /// Reads the Language value under a subkey of the current user's Software key; the default
        /// "1" is used when the value is absent. The value is parsed as an int and accepted only if
        /// it is a FormLang member: "2" gives ENG, while "7" falls back to UKR. When the subkey is
        /// missing, _Lang keeps its current value. A parse or registry error also gives UKR.
        /// </summary>
        private void LoadLang()
        {
            try
            {
                var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software" + @"\LannoTec");
                if (regKey != null)
                {
                    object pVal = regKey.GetValue(@"Language", 1.ToString());
                    regKey.Close();
                    if (Enum.IsDefined(typeof(FormLang), int.Parse(pVal.ToString())))
                        _Lang = (FormLang)int.Parse(pVal.ToString());
                    else
                        _Lang = FormLang.UKR;
                }
            }
            catch
            {
                _Lang = FormLang.UKR;
            }

            if (_Lang == FormLang.UKR)
            {
                // The null check lets the constructor call this before InitializeComponent has
                // created the button.
                if (tsbtnLang != null)
                    tsbtnLang.Text = tsitemUkr.Text;
                // UI culture selects which resource set the controls and messages load; culture
                // sets number and date formatting. Both are set on the UI thread.
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("uk-UA");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("uk-UA");
            }
            else
            {
                if (tsbtnLang != null)
                    tsbtnLang.Text = tsitemEng.Text;
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
            }
        }

        /// <summary>
        /// Stored as the decimal enum value that LoadLang parses. Registry errors are ignored, so
        /// the old language comes back on the next start. Closing the key writes the value out at
        /// once (Mono saves its registry files later otherwise), before the restarted copy reads it.
        /// </summary>
        private void SaveLang()
        {
            try
            {
                var regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software" + @"\LannoTec");

                regKey?.SetValue(@"Language", ((int)_Lang).ToString());
                regKey?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Validates both ports first and returns false without touching Cfg when either is bad. It
        /// then copies every control into Cfg, saves, shows the restart notice and reloads the
        /// controls from Cfg. When nothing is modified it returns true at once, so a save from an
        /// unchanged page does nothing.
        /// </summary>
        private bool SaveConfig()
        {
            if (!Modified)
                return true;

            int port;
            // The local port must parse and lie from 1024 to 65535 inclusive. For example, "80" is
            // rejected and "8080" is accepted.
            if (!int.TryParse(edLocalPort.Text, out port) || port < 1024 || port > 65535)
            {
                MessageBox.Show($"{Properties.Resources.ClientSettingRange}");
                return false;
            }

            ushort serverPort;
            try
            {
                // ushort.Parse throws on empty text, non-digits or values above 65535; the
                // exception message is shown and nothing is saved.
                serverPort = ushort.Parse(edServerPort.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }

            // The reverse of the mapping in LoadFromConfig. Any other index, such as -1 with
            // nothing selected, leaves Cfg.Log.Level unchanged.
            switch (cbLogLevel.SelectedIndex)
            {
                case 0: Cfg.Log.Level = EdiLogLevel.OFF; break;
                case 1: Cfg.Log.Level = EdiLogLevel.ERROR; break;
                case 2: Cfg.Log.Level = EdiLogLevel.INFO; break;
                case 3: Cfg.Log.Level = EdiLogLevel.TRACE; break;
            }

            Cfg.Log.Dir = edLogDir.Text;
            try
            {
                // Empty or non-numeric text throws and ends in the catch below, giving the same
                // null as an explicit 0.
                Cfg.Log.MaxFiles = int.Parse(edMaxFiles.Text);
                if (Cfg.Log.MaxFiles == 0)
                    Cfg.Log.MaxFiles = null;
            }
            catch
            {
                Cfg.Log.MaxFiles = null;
            }

            Cfg.Server.Host = edServerHost.Text;
            Cfg.Server.Port = serverPort;
            Cfg.Server.Certificate = edServerCertificate.Text;
            Cfg.Server.CertificatePassword = edServerCertificatePass.Text;

            Cfg.WebProxy.UseDefault = cbProxyDefault.Checked;
            if (!cbProxyDefault.Checked)
            {
                Cfg.WebProxy.Host = edProxyHost.Text;
                // An empty proxy port is saved as 80.
                Cfg.WebProxy.Port = string.IsNullOrEmpty(edProxyPort.Text) ? (ushort)80 : ushort.Parse(edProxyPort.Text);
                Cfg.WebProxy.User = edProxyUser.Text;
                Cfg.WebProxy.Password = edProxyPass.Text;
            }
            else
            {
                // With the system default proxy, the explicit values are reset to null and port
                // 80. The disabled fields keep their text until the reload below.
                Cfg.WebProxy.Host = null;
                Cfg.WebProxy.Port = 80;
                Cfg.WebProxy.User = null;
                Cfg.WebProxy.Password = null;
            }

            Cfg.License.Dir = edLicenseDir.Text;
            Cfg.SDO.UseDocsSync = cbSyncDocs.Checked;
            try
            {
                if (!string.IsNullOrEmpty(Cfg.Server.Host) && Cfg.Server.Host != "*" && Cfg.Server.Host != "+")
                    Cfg.FdCfg.MainService = (File.Exists(Cfg.Server.Certificate) ? "https://" : "http://") +
                                            Cfg.Server.Host +
                                            ":" + Cfg.Server.Port;


                // Parsed again here because port was overwritten above; the value was already
                // range-checked.
                if (int.TryParse(edLocalPort.Text, out port))
                    Cfg.FdCfg.LocalPort = port;
                Cfg.FdCfg.AppendUserName = cbLocalAppendUser.Checked;
            }
            catch
            {

            }

            // Saves to the EDICLIENT folder under the program's base directory.
            Cfg.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EDICLIENT"));

            // Cleared before the reload, which sets the final value from any change it makes
            // itself.
            Modified = false;
            MessageBox.Show(Properties.Resources.RestartAfterSave, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The reload shows values in their stored form, for example a MaxFiles of 0 as an
            // empty field, and runs the certificate check again.
            LoadFromConfig();

            return true;
        }

        /// <summary>
        /// Called at construction and on every tab change. Add and Delete are offered only on the
        /// license and certificate-key pages, and only after a successful config load.
        /// </summary>
        private void EnableGridButtons()
        {
            bool en = Page != PageKind.Common && Page != PageKind.DocsType && pnlControls.Enabled;
            mbtAddRow.Enabled = en;
            btAddRow.Enabled = en;
            mbtDelRow.Enabled = en;
            btDelRow.Enabled = en;
            comboEdrpou.Visible = Page == PageKind.CertKey;

            // Save is always enabled on the document-type page; mbtSave_Click then saves the
            // control only in Settings mode.
            if (Page == PageKind.DocsType)
            {
                mbtSave.Enabled = true;
                btSave.Enabled = true;
            }
            else if (Page == PageKind.CertKey)
            {
                // If the service check fails, _bServiceRunning is not updated, and the grid or the
                // "service off" panel is shown from its last value.
                if (CheckConnection())
                {
                    // Each time the page is entered, the locally stored list is sent to the
                    // service again through RestoreCerKey. Its success is what the page treats as
                    // "service running".
                    _bServiceRunning = RestoreCerKey();
                }

                btRefreshCert.Visible = _bServiceRunning;
                menuCertKey.Visible = _bServiceRunning;

                dgCertKey.Visible = _bServiceRunning;
                panelInfoServiceOff.Visible = !_bServiceRunning;
                mbtAddRow.Enabled = _bServiceRunning;
                btAddRow.Enabled = _bServiceRunning;

                // Delete also needs at least one row in the grid.
                mbtDelRow.Enabled = _bServiceRunning && dgCertKey.RowCount > 0;
                btDelRow.Enabled = _bServiceRunning && dgCertKey.RowCount > 0;

                // The getter is not tied to the page, so this reads the flag's last stored value.
                mbtSave.Enabled = StoredCertKeyListModified;
                btSave.Enabled = StoredCertKeyListModified;

                if (_bServiceRunning)
                {
                    // Reloads the EDRPOU list and the grid from the service and recomputes
                    // StoredCertKeyListModified.
                    FillComboEdrpou();
                }
            }
            else
            {
                mbtSave.Enabled = Modified;
                btSave.Enabled = Modified;
            }
        }
        

        /// <summary>
        /// Runs LoadLicTh on a worker thread against dsMain.Clone(), which copies the schema
        /// without rows. The form stays disabled with a wait cursor while it runs. The rows are
        /// then copied into the table bound to dgLicenses on the UI thread, so the worker never
        /// touches the bound data.
        /// </summary>
        private void LoadLicenses()
        {
            this.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                Thread th = new Thread(LoadLicTh);
                var ds = dsMain.Clone();
                // The directory text is read here, on the UI thread, and passed in together with
                // the cloned set.
                th.Start(new object[] { edLicenseDir.Text, ds });
                // Join(10) returns false while the thread still runs. Application.DoEvents keeps
                // the window painting meanwhile, and the disabled form blocks input.
                while (!th.Join(10))
                    Application.DoEvents();

                DataTable slave = (ds as DataSet).Tables["License"];
                DataTable master = dsMain.Tables["License"];
                // The old rows are dropped even when the worker found no files or failed.
                master.Clear();
                foreach (DataRow row in slave.Rows)
                {
                    master.ImportRow(row);
                }

                // AcceptChanges leaves the imported rows in the Unchanged state, so the table
                // holds no pending edits.
                master.AcceptChanges();
            }
            finally
            {
                this.Cursor = Cursors.Default;
                this.Enabled = true;
            }
        }

        /// <summary>
        /// Native license parser. It takes the license text as an ANSI string, a flag passed as 0
        /// by both callers, and the COM interface it fills through callbacks. Both callers treat
        /// any non-zero result as a file that is not a valid license.
        /// </summary>
        [DllImport("MELVILIA.Nativep.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        internal static extern int GetLicenseParamsVp(string key, int originalPrices,
            [MarshalAs(UnmanagedType.Interface)] ILicInfo licInfo);

        /// <summary>
        /// The values are what SaveLang writes to and LoadLang reads from the registry.
        /// </summary>
        public enum FormLang
        {
            UKR = 1,
            ENG = 2
        }

        /// <summary>
        /// Returned by Page for the selected tab; None when no known tab is selected.
        /// </summary>
        private enum PageKind
        {
            None = 0,
            Common = 1,
            DocsType = 2,
            License = 3,
            CertKey = 4
        }

        /// <summary>
        /// Filled by the native parser. Being IUnknown-based, its members are reached by vtable
        /// slot in declaration order, so reordering, inserting or removing members changes what the
        /// native side calls.
        /// </summary>
        [ComVisible(true)]
        [Guid("FE2CCC60-7AAA-43AD-B320-0BC3A24FF8FB")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface ILicInfo
        {
            string EDRPOU { get; set; }

            string Dept { get; set; }

            bool DeptPresent { get; set; }

            bool ValidateDept { get; set; }

            DateTime EndDate { get; }

            bool IsNet { get; set; }

            int Cmpl { get; set; }

            bool IsEKey { get; set; }

            uint EKeyID { get; set; }

            void ResetModules();

            void AddModule(uint m, byte endDay, byte endMonth, short endYear);

            void ResetCorpKeys();

            void AddCorpKey(uint id, string edrpou, string name);

            void ResetPrices();

            void AddPrice(uint price, byte endDay, byte endMonth, short endYear);
        }

        /// <summary>
        /// Collects what the native parser reports about one license. Only the module callbacks are
        /// recorded; corporate-key and price callbacks are accepted and discarded.
        /// </summary>
        public class LicInfo : ILicInfo
        {
            #region Constructor

            public LicInfo()
            {
                _EndDate = DateTime.MinValue;
                _CurDate = DateTime.Now;
            }

            #endregion

            #region Const & Fields

            const uint PTAX_API_MODULE = 0x24101; // The license module identifier for EdiClient PTAX API
            const uint PTAX_1C_MODULE = 0x24102;  // The license module identifier for EdiClient 1C

            private DateTime _EndDate, _CurDate;

            #endregion Fields

            #region Properties

            public string EDRPOU { get; set; }

            public string Dept { get; set; }

            public bool DeptPresent { get; set; }

            public bool ValidateDept { get; set; }

            public DateTime EndDate => _EndDate;

            public bool IsNet { get; set; }

            public int Cmpl { get; set; }

            public bool IsEKey { get; set; }

            public uint EKeyID { get; set; }

            /// <summary>
            /// Set by AddModule when the API module is reported.
            /// </summary>
            public bool HasPtax { get; set; }
            public bool HasPtax1C { get; set; }

            /// <summary>
            /// End date of the matching module reported last. When both modules appear, the later
            /// AddModule call decides the date.
            /// </summary>
            public DateTime PtaxEndDate { get; set; }
            #endregion

            #region Methods

            /// <summary>
            /// Clears both module flags before a new module list; PtaxEndDate keeps its previous
            /// value.
            /// </summary>
            public void ResetModules()
            {
                _CurDate = DateTime.Today;
                HasPtax = false;
                HasPtax1C = false;
            }

            /// <summary>
            /// Each flag is set before its date is built. An invalid date, such as day 31 in month
            /// 4, throws in the DateTime constructor and is swallowed, so the flag stays true while
            /// PtaxEndDate keeps its old value.
            /// </summary>
            public void AddModule(uint m, byte endDay, byte endMonth, short endYear)
            {
                try
                {
                    if (m == PTAX_API_MODULE)
                    {
                        HasPtax = true;
                        PtaxEndDate = new DateTime(endYear, endMonth, endDay);
                    }

                    if (m == PTAX_1C_MODULE)
                    {
                        HasPtax1C = true;
                        PtaxEndDate = new DateTime(endYear, endMonth, endDay);
                    }
                }
                catch
                {
                    // ignore bad date exceptions
                }
            }

            /// <summary>
            /// Corporate keys and prices are not used; these callbacks only satisfy the interface.
            /// </summary>
            public void ResetCorpKeys()
            {
            }

            public void AddCorpKey(uint id, string edrpou, string name)
            {
            }

            public void ResetPrices()
            {
            }

            public void AddPrice(uint price, byte endDay, byte endMonth, short endYear)
            {
            }

            #endregion
        }

        /// <summary>
        /// Runs on the worker thread from LoadLicenses and fills the table of the cloned set with
        /// one row per file in the folder. A file that cannot be read keeps its row with an error
        /// status. A file the native parser rejects loses its row. Folder-level errors, such as an
        /// empty or missing path, are logged, and rows added so far stay.
        /// </summary>
        private void LoadLicTh(object prm)
        {
            object[] arr = (object[])prm;
            string dir = arr[0].ToString();
            DataTable tbl = (arr[1] as DataSet).Tables["License"];
            try
            {
                string[] flist;
                // i is the index of the current row. It is decremented when a row is removed so
                // the next row lands at the same index. For example, with files a, b and c where b
                // is rejected: a is row 0, b is added at 1 and removed (i back to 0), and c is
                // added at 1.
                int i = -1;

                // Throws for an empty or missing folder; the catch below logs it and the table
                // stays empty.
                flist = Directory.GetFiles(dir);
                if (flist == null)
                    return;
                foreach (string f in flist)
                {
                    tbl.Rows.Add(tbl.NewRow());
                    i++;
                    tbl.Rows[i]["FileName"] = Path.GetFileName(f);
                    string data;
                    try
                    {
                        data = File.ReadAllText(f);
                    }
                    catch (Exception ex)
                    {
                        tbl.Rows[i]["Status"] = string.Format(Properties.Resources.LicReadErr, ex.Message);
                        continue;
                    }

                    LicInfo li = new LicInfo();
                    if (GetLicenseParamsVp(data, 0, li) != 0)
                    {
                        tbl.Rows.RemoveAt(i--);
                        continue;
                    }

                    // "Dept" matches the "DEPT" column because DataColumnCollection falls back to
                    // a case-insensitive name lookup.
                    tbl.Rows[i]["EDRPOU"] = li.EDRPOU;
                    tbl.Rows[i]["Dept"] = li.Dept;

                    // The status lists the module labels found, joined by ", ", and then whether
                    // the license is active or expired. For example, both modules with an end date
                    // of yesterday give both labels followed by the expired text.
                    if (li.HasPtax || li.HasPtax1C)
                    {
                        tbl.Rows[i]["Term"] = li.PtaxEndDate;
                        StringBuilder sb = new StringBuilder();
                        if (li.HasPtax)
                            sb.Append("API.ПТАХ");
                        if (li.HasPtax1C)
                        {
                            if (sb.Length > 0)
                                sb.Append(", ");
                            sb.Append("LannoTec");
                        }

                        // The end date is compared with DateTime.Today, so a license that ends
                        // today still counts as active.
                        if (li.PtaxEndDate >= DateTime.Today)
                            sb.Append(", активна");
                        else
                            sb.Append(", термін дії закінчився");

                        tbl.Rows[i]["Status"] = sb.ToString();
                    }
                    else
                        tbl.Rows[i]["Status"] = @"Не містить модуль ПТАХ";
                }

                // AcceptChanges here affects only the clone; LoadLicenses imports the rows and
                // accepts them again.
                tbl.AcceptChanges();
            }
            catch (Exception unexpectedError)
            {
                // Errors are logged only; the user sees whatever rows were produced.
                EdiLogger.LogException("LoadLicTh", unexpectedError);
            }
        }
        #endregion

        #region Event handlers

        private void btExit_Click(object sender, EventArgs e)
        {
            // Close raises FormClosing, which runs its own checks on settings and on the stored
            // certificate list.
            if (CloseQuery())
                this.Close();
        }

        /// <summary>
        /// Asks two separate questions. The first, through CloseQuery, is about unsaved settings.
        /// The second is about the certificate list, asked when its flag is set or when LibEdi
        /// reports that the stored list differs from the EDRPOU values the service returns (null
        /// when the service does not answer). The second question is asked even if the first
        /// cancelled closing. Yes saves the list, Cancel cancels closing, and No leaves e.Cancel as
        /// the first check set it.
        /// </summary>
        private void FormMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                e.Cancel = !CloseQuery();
                if (StoredCertKeyListModified || LibEdi.CertKeyStoredList.StoredSertKeyListChanged(LoadEdrpouList()?.EdrpouArray))
                {
                    var mr = MessageBox.Show(EdiCfg.Properties.Resources.LoadedCertListNotSaved, "", MessageBoxButtons.YesNoCancel);

                    if (mr == DialogResult.Yes)
                        SaveCertKeyList();
                    else if (mr == DialogResult.Cancel)
                        e.Cancel = true;
                }
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        private void lbMenu_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tab is switched only when it is out of step with the list. This stops the two
            // change handlers from calling each other endlessly.
            if (tcMain.SelectedIndex < 0 || tcMain.SelectedTab.Tag != lbMenu.SelectedItem)
                tcMain.SelectedTab = tcMain.TabPages[lbMenu.SelectedIndex];
        }

        private void tcMain_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Updates the list only when needed, then the commands. This is where the
            // certificate-key page contacts the service on each entry.
            if (lbMenu.SelectedIndex < 0 || tcMain.SelectedTab.Tag != lbMenu.SelectedItem)
                lbMenu.SelectedItem = tcMain.SelectedTab.Tag;
            EnableGridButtons();
        }

        /// <summary>
        /// async void so the document-type control's SaveAsync can be awaited from a click. On the
        /// document-type page only Settings mode saves; other modes do nothing. On the
        /// certificate-key page with a pending change, the flag is cleared only if SaveCertKeyList
        /// succeeds. Every other case goes to SaveConfig, which returns at once when nothing is
        /// modified.
        /// </summary>
        private async void mbtSave_Click(object sender, EventArgs e)
        {
            if (Page == PageKind.DocsType)
            {
                if (ucDocsSet.ControlMode == UCDocsSet.Mode.Settings)
                    await ucDocsSet.SaveAsync();
            }

            else if (Page == PageKind.CertKey && StoredCertKeyListModified)
            {
                StoredCertKeyListModified = !SaveCertKeyList();
            }
            else
                SaveConfig();
        }

        private void mbtAddRow_Click(object sender, EventArgs e)
        {
            if (Page == PageKind.DocsType)
            {
                return;
            }

            // The chosen file is parsed before it is copied, so a file the native parser rejects
            // never reaches the license folder.
            if (Page == PageKind.License)
            {
                using (OpenFileDialog fd = new OpenFileDialog())
                {
                    fd.CheckFileExists = true;
                    fd.CheckPathExists = true;
                    fd.DereferenceLinks = true;
                    fd.Filter = @"*.txt|*.txt|*.*|*.*";
                    fd.Multiselect = false;
                    if (fd.ShowDialog(this) == DialogResult.OK)
                    {
                        try
                        {
                            string str = File.ReadAllText(fd.FileName);
                            LicInfo licInfo = new LicInfo();

                            if (GetLicenseParamsVp(str, 0, licInfo) != 0)
                            {
                                MessageBox.Show(string.Format(Properties.Resources.LicParsErr, ""));
                                return;
                            }

                            string newname = Path.GetFileName(fd.FileName);
                            newname = Path.Combine(edLicenseDir.Text, newname);
                            // overwrite is true, so a license file with the same name is replaced
                            // without asking.
                            File.Copy(fd.FileName, newname, true);
                            LoadLicenses();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(string.Format(Properties.Resources.LicReadErr, ex.Message));
                        }
                    }
                }
            }
            else if (Page == PageKind.CertKey)
            {
                // On the certificate page the full names of every certificate the service holds,
                // across all EDRPOU values, are passed to the selection form.
                List<string> certFileFullNameList = new List<string>();
                var edrpouResp = LoadEdrpouList();
                if (edrpouResp == null)
                {
                    MessageBox.Show(Properties.Resources.ServiceUnavailable);
                    return;
                }
                foreach (var edrpou in edrpouResp.EdrpouArray)
                {
                    // LoadCertKeys has no catch, so a failed request for one EDRPOU raises out of
                    // this handler.
                    foreach (var certKey in LoadCertKeys(edrpou).CertKeysArray)
                    {
                        foreach (var certKeyItem in certKey.CertKeyList)
                        {
                            certFileFullNameList.Add(certKeyItem.CertFileFullName);
                        }
                    }
                }
                FormCertKeysSelect form = new FormCertKeysSelect(certFileFullNameList);

                form.ShowDialog();
                FillComboEdrpou();
                // Marked modified after the dialog closes, whatever the user did in it.
                StoredCertKeyListModified = true;
            }
        }

        private void mbtDelRow_Click(object sender, EventArgs e)
        {
            if (Page == PageKind.DocsType)
            {
                return;
            }

            if (Page == PageKind.License)
            {
                // The license file is taken from the FileName cell of the current row and looked
                // up in the license folder. Nothing happens when the file is no longer there.
                if (dgLicenses.CurrentCell != null)
                {
                    string fn = Convert.ToString(dgLicenses.Rows[dgLicenses.CurrentCell.RowIndex].Cells["FileName"].Value);
                    fn = Path.Combine(edLicenseDir.Text, fn);
                    if (File.Exists(fn))
                    {
                        if (MessageBox.Show(Properties.Resources.QryDelLicense, "", MessageBoxButtons.YesNo) !=
                            DialogResult.Yes)
                            return;

                        // The file goes to the recycle bin rather than being deleted; the list is
                        // then reloaded from the folder.
                        FileOperationAPIWrapper.MoveToRecycleBin(fn);
                        LoadLicenses();
                    }

                }
            }
            else if (Page == PageKind.CertKey)
            {
                // No is the default button, so Enter does not delete.
                if (MessageBox.Show(EdiCfg.Properties.Resources.DeleteRowQuestion, "", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    DeleteCertKeys();
                    // Set after the call whatever DeleteCertKeys did; it shows its own errors.
                    StoredCertKeyListModified = true;
                }
            }
        }

        /// <summary>
        /// Owner-drawn with black text on the default background. An index of -1, used for the edit
        /// part when nothing is selected, draws item 0's text.
        /// </summary>
        private void cbLogLevel_DrawItem(object sender, DrawItemEventArgs e)
        {
            int index = e.Index >= 0 ? e.Index : 0;

            Brush brush = Brushes.Black;

            e.DrawBackground();

            if (index < cbLogLevel.Items.Count)
                e.Graphics.DrawString(cbLogLevel.Items[index].ToString(), e.Font, brush, e.Bounds,
                    StringFormat.GenericDefault);
            e.DrawFocusRectangle();
        }

        private void FormMain_Shown(object sender, EventArgs e)
        {
            // Loading after the form is shown lets the load's message boxes appear over a visible
            // window.
            LoadDefConfig();
        }

        private void btLogDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                fd.SelectedPath = edLogDir.Text;
                if (fd.ShowDialog(this) == DialogResult.OK)
                    edLogDir.Text = fd.SelectedPath;
            }
        }

        /// <summary>
        /// Shared TextChanged handler for all settings text fields and both password editors.
        /// </summary>
        private void ed_TextChanged(object sender, EventArgs e)
        {
            Modified = true;
        }

        private void cb_CheckedChanged(object sender, EventArgs e)
        {
            Modified = true;
        }

        private void cb_SelectedIndexChanged(object sender, EventArgs e)
        {
            Modified = true;
        }

        /// <summary>
        /// The four proxy fields are enabled only when the system default proxy is not used. The
        /// handler also runs when LoadFromConfig changes the box, which sets Modified until
        /// LoadFromConfig's own final assignment.
        /// </summary>
        private void cbProxyDefault_CheckedChanged(object sender, EventArgs e)
        {
            Modified = true;
            edProxyHost.Enabled = !cbProxyDefault.Checked;
            edProxyPort.Enabled = !cbProxyDefault.Checked;
            edProxyUser.Enabled = !cbProxyDefault.Checked;
            edProxyPass.Enabled = !cbProxyDefault.Checked;
        }

        private void btLicenseDir_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog())
            {
                fd.SelectedPath = edLicenseDir.Text;
                if (fd.ShowDialog(this) == DialogResult.OK)
                    edLicenseDir.Text = fd.SelectedPath;
            }
        }

        /// <summary>
        /// Each text change reloads the list. Typing a path runs one load per keystroke, and a
        /// partial path yields an empty list with the error logged.
        /// </summary>
        private void edLicenseDir_TextChanged(object sender, EventArgs e)
        {
            Modified = true;
            LoadLicenses();
        }

        /// <summary>
        /// Picks a .pfx file for the server. The loop reopens the dialog when the chosen file ends
        /// with "ssl.pfx", the check with an empty password reports the test certificate, and the
        /// user does not confirm (No is the default). Cancelling the dialog ends the loop. The
        /// password field is left as it is.
        /// </summary>
        private void btServerSSLCert_Click(object sender, EventArgs e)
        {
            while (true)
            {
                using (var fd = new OpenFileDialog())
                {
                    fd.CheckFileExists = true;
                    fd.CheckPathExists = true;
                    fd.DereferenceLinks = true;
                    fd.Filter = @"Certificate (*.pfx)|*.pfx";
                    fd.Multiselect = false;
                    if (fd.ShowDialog(this) != DialogResult.OK)
                        break;
                    if (fd.FileName.EndsWith("ssl.pfx") &&
                        Edi.Models.Cert.CheckSslCert(fd.FileName, "") == Edi.Models.Cert.CheckSslResult.HasTestSslPfxInSsl &&
                        MessageBox.Show(Msg.MsgSelctedTestSsl,
                        string.Empty,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) !=
                    DialogResult.Yes)
                    {
                        continue;
                    }

                    edServerCertificate.Text = fd.FileName;
                    Modified = true;
                }

                // Ends the loop after a normal selection; the continue above skips this to show
                // the dialog again.
                break;
            }
        }

        /// <summary>
        /// _Modified is cleared directly so the FormClosing raised by Application.Exit asks nothing
        /// about settings; unsaved edits are dropped. The program is started again from its file
        /// path (Mono's Process.Start finds no file behind a file URI).
        /// </summary>
        private void tsbtnLang_DropDownItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if (e.ClickedItem == tsitemEng)
            {
                _Lang = FormLang.ENG;
            }
            else
            {
                _Lang = FormLang.UKR;
            }
            SaveLang();
            _Modified = false;
            // The new copy is started before this one exits, and it reads the language SaveLang
            // has just written.
            System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Application.Exit();

        }

        private void cbSyncDocs_CheckedChanged(object sender, EventArgs e)
        {
            Modified = true;
        }
        #endregion
        #region repository
        /// <summary>
        /// A GET of /svc/version on the configured connection string. Only whether it succeeds
        /// matters; the body is ignored. On any failure a message is shown, HTTPS-specific when the
        /// connection string starts with "https", and false is returned.
        /// </summary>
        private bool CheckConnection()
        {
            bool res = false;

            try
            {
                Cursor = Cursors.WaitCursor;
                using (WebClient client = new WebClient())
                {
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                    client.DownloadString($"{Cfg.Server.ConnString}/svc/version");
                    res = true;
                }
            }
            catch (Exception)
            {
                if (Cfg.Server.ConnString.StartsWith("https"))
                    MessageBox.Show(Properties.Resources.BadHttps);
                else
                    MessageBox.Show(Properties.Resources.ServiceUnavailable + "\r\nConnection string: " + Cfg.Server.ConnString);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            return res;
        }

        /// <summary>
        /// POSTs to /svc/getstorededrpous and deserializes the XML reply. Any failure returns null
        /// without a message, and callers treat null as an unavailable service.
        /// </summary>
        SvcGetStoredEdrpousResp LoadEdrpouList()
        {
            SvcGetStoredEdrpousResp resp = null;

            try
            {
                var ser = new System.Xml.Serialization.XmlSerializer(typeof(SvcGetStoredEdrpousResp));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        // Nothing is written to sb, so the request body is an empty string.
                        str = client.UploadString($"{Cfg.Server.ConnString}/svc/getstorededrpous", sb.ToString());
                    }

                    using (var reader = new StringReader(str))
                    {
                        resp = (SvcGetStoredEdrpousResp)ser.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
            }

            return resp;
        }

        /// <summary>
        /// Rebuilds the EDRPOU list, reselects the remembered value or else the first item, and
        /// loads the grid for the selection. Whatever happens, the finally block recomputes
        /// StoredCertKeyListModified by comparing the service's values with the stored list and
        /// updates Delete from the grid's row count.
        /// </summary>
        private void FillComboEdrpou()
        {
            Cursor = Cursors.WaitCursor;

            comboEdrpou.Items.Clear();
            comboEdrpou.Text = string.Empty;
            var resp = LoadEdrpouList();
            if (resp == null)
            {
                // With no answer from the service the list stays empty and the grid keeps its
                // previous contents.
                Cursor = Cursors.Default;
                return;
            }

            try
            {
                foreach (string edrpou in resp.EdrpouArray)
                {
                    comboEdrpou.Items.Add(edrpou);
                    // Example: for the values A, B and C with "B" remembered, index 1 is selected.
                    // If the remembered value is empty or gone, the block below selects A and
                    // remembers it.
                    if (edrpou == _selectedEdrpou)
                        comboEdrpou.SelectedIndex = comboEdrpou.Items.Count - 1;
                }

                if (comboEdrpou.Items.Count > 0
                    && comboEdrpou.SelectedItem == null)
                {
                    comboEdrpou.SelectedIndex = 0;
                    _selectedEdrpou = comboEdrpou.SelectedItem.ToString();
                }

                // With an empty list SelectedItem is null, and LoadCertKeys sends an empty EDRPOU.
                FillGrid(LoadCertKeys(comboEdrpou.SelectedItem?.ToString()));
            }
            finally
            {
                // resp is never null here, because the null case returned above.
                StoredCertKeyListModified = LibEdi.CertKeyStoredList.StoredSertKeyListChanged(resp.EdrpouArray);
                btDelRow.Enabled = dgCertKey.RowCount > 0;

                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// POSTs an SvcGetCertKeysReq (null EDRPOU sent as "") to /svc/getcertkeys and returns its
        /// CertKeysResp. There is no catch, so network and XML errors reach the caller. The finally
        /// block restores the cursor, re-enables the form and sets Delete from the grid's current
        /// rows, before any refill.
        /// </summary>
        SvcStoreCertKeysListReq LoadCertKeys(string edrpou)
        {
            Cursor = Cursors.WaitCursor;

            SvcGetCertKeysResp resp = null;

            try
            {
                var request = new SvcGetCertKeysReq();
                request.Edrpou = edrpou ?? "";
                var ser1 = new System.Xml.Serialization.XmlSerializer(typeof(SvcGetCertKeysReq));
                var ser2 = new System.Xml.Serialization.XmlSerializer(typeof(SvcGetCertKeysResp));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        ser1.Serialize(writer, request);
                        // UTF-8 makes the uploaded bytes match the charset named in the header.
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        str = client.UploadString($"{Cfg.Server.ConnString}/svc/getcertkeys", sb.ToString());
                    }

                    using (var reader = new StringReader(str))
                    {
                        resp = (SvcGetCertKeysResp)ser2.Deserialize(reader);
                    }
                }
            }
            finally
            {
                btDelRow.Enabled = dgCertKey.RowCount > 0;
                Cursor = Cursors.Default;
                Enabled = true;
            }

            return resp.CertKeysResp;
        }

        /// <summary>
        /// Binds the grid through CertKeysDataSource. Optional columns are shown only if at least
        /// one row has a non-null value, columns are sized to their cells, and the last visible
        /// column takes the remaining width. Non-empty PwdExists cells get a red background.
        /// </summary>
        private void FillGrid(SvcStoreCertKeysListReq certKeysReq)
        {
            CertKeysDataSource ds = new CertKeysDataSource();
            dgCertKey.DataSource = ds.GetDataSource(certKeysReq);
            // Mono names a generated column by its caption (and shows the name as caption when none
            // is set); the columns are found by property name.
            foreach (DataGridViewColumn col in dgCertKey.Columns)
            {
                col.HeaderText = col.HeaderText;
                col.Name = col.DataPropertyName;
            }
            // For example, when no row has a Dept value, the Dept column is hidden.
            if (dgCertKey.Columns["Dept"] != null)
                dgCertKey.Columns["Dept"].Visible = dgCertKey.Rows.Cast<DataGridViewRow>()
                    .Where(r => r.Cells["Dept"].Value != null).FirstOrDefault() != null;

            if (dgCertKey.Columns["PwdExists"] != null)
                dgCertKey.Columns["PwdExists"].Visible =
                    dgCertKey.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["PwdExists"].Value != null)
                        .FirstOrDefault() != null;

            if (dgCertKey.Columns["KeyFileName"] != null)
                dgCertKey.Columns["KeyFileName"].Visible =
                    dgCertKey.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["KeyFileName"].Value != null)
                        .FirstOrDefault() != null;

            if (dgCertKey.Columns["Token"] != null)
                dgCertKey.Columns["Token"].Visible =
                    dgCertKey.Rows.Cast<DataGridViewRow>().Where(r =>
                            r.Cells["Token"].Value != null)
                        .FirstOrDefault() != null;

            if (dgCertKey.Columns["CloudKey"] != null)
                dgCertKey.Columns["CloudKey"].Visible =
                    dgCertKey.Rows.Cast<DataGridViewRow>().Where(r =>
                            r.Cells["CloudKey"].Value != null)
                        .FirstOrDefault() != null;


            // Example: with columns A, B and C where C is hidden, the backward scan stops at B and
            // makes it fill.
            for (int i = 0; i < dgCertKey.Columns.Count; i++)
                dgCertKey.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            for (int i = dgCertKey.Columns.Count - 1; i >= 0; i--)
                if (dgCertKey.Columns[i].Visible)
                {
                    dgCertKey.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    break;
                }

            // Only done when the column is visible, meaning at least one row has a value.
            if (dgCertKey.Columns["PwdExists"] != null && dgCertKey.Columns["PwdExists"].Visible)
            {
                foreach (DataGridViewRow r in dgCertKey.Rows)
                {
                    if (!string.IsNullOrEmpty(r.Cells["PwdExists"].Value?.ToString()))
                        r.Cells["PwdExists"].Style.BackColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// Builds a removal request from the selected grid rows, marked for forced deletion, posts
        /// it to /svc/removecertkeys, then reloads the list and the grid. The reply is parsed but
        /// its content is not inspected. With no rows selected, an empty request is still sent.
        /// Errors are shown in a message.
        /// </summary>
        private void DeleteCertKeys()
        {
            try
            {
                SvcRemoveCertKeysReq request = new SvcRemoveCertKeysReq();
                request.RemoveCertKeysArray = new List<RemoveCertKeysListItem>();
                foreach (DataGridViewRow r in dgCertKey.SelectedRows)
                {
                    RemoveCertKeysListItem item = new RemoveCertKeysListItem();
                    // The cells are found by the names FillGrid gave the columns, which equal the
                    // data property names.
                    item.Edrpou = r.Cells["Edrpou"].Value?.ToString();
                    item.Dept = r.Cells["Dept"].Value?.ToString();
                    item.CertFileName = r.Cells["CertFileName"].Value?.ToString();
                    item.KeyFileName = r.Cells["KeyFileName"].Value?.ToString();
                    item.IsForceDelete = true;
                    request.RemoveCertKeysArray.Add(item);
                }

                var ser1 = new System.Xml.Serialization.XmlSerializer(typeof(SvcRemoveCertKeysReq));
                var ser2 = new System.Xml.Serialization.XmlSerializer(typeof(ResponseBase));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        ser1.Serialize(writer, request);
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        str = client.UploadString($"{Cfg.Server.ConnString}/svc/removecertkeys", sb.ToString());
                    }

                    using (var reader = new StringReader(str))
                    {
                        ResponseBase resp = (ResponseBase)ser2.Deserialize(reader);

                    }
                }

                FillComboEdrpou();
            }
            catch (Exception excep)
            {
                MessageBox.Show(excep.Message);
            }
        }

        /// <summary>
        /// Sends a prepared removal request to the same endpoint as DeleteCertKeys. It returns the
        /// parsed reply, or null after showing the error.
        /// </summary>
        private ResponseBase RemoveCertKeys(SvcRemoveCertKeysReq req)
        {
            ResponseBase resp = null;

            try
            {
                var ser1 = new System.Xml.Serialization.XmlSerializer(typeof(SvcRemoveCertKeysReq));
                var ser2 = new System.Xml.Serialization.XmlSerializer(typeof(ResponseBase));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        ser1.Serialize(writer, req);
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        str = client.UploadString($"{Cfg.Server.ConnString}/svc/removecertkeys", sb.ToString());
                    }

                    using (var reader = new StringReader(str))
                    {
                        resp = (ResponseBase)ser2.Deserialize(reader);
                    }
                }
            }
            catch (Exception excep)
            {
                MessageBox.Show(excep.Message);
            }

            return resp;
        }
        #endregion

        #region handlers

        /// <summary>
        /// The grid is reloaded only when the choice actually changed; a null selection counts as
        /// "". A failed load is shown, and _selectedEdrpou already holds the new value.
        /// </summary>
        private void comboEdrpou_DropDownClosed(object sender, EventArgs e)
        {
            string edrpou = comboEdrpou.SelectedItem?.ToString() ?? "";
            if (_selectedEdrpou != edrpou)
            {
                _selectedEdrpou = edrpou;
                try
                {
                    FillGrid(LoadCertKeys(_selectedEdrpou));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Delete key with rows selected asks, defaulting to No, and then deletes. Unlike the menu
        /// command it does not set StoredCertKeyListModified; DeleteCertKeys' reload recomputes the
        /// flag from the stored-list comparison.
        /// </summary>
        private void dgCertKey_KeyUp(object sender, KeyEventArgs e)
        {
            if (dgCertKey.SelectedRows.Count > 0 && e.KeyCode == Keys.Delete && MessageBox.Show(EdiCfg.Properties.Resources.DeleteRowQuestion, "", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                DeleteCertKeys();
        }

        /// <summary>
        /// Reads the locally stored list through CertKeyStoredList.Restore and posts it to
        /// /svc/storecertkeys. It returns true unless an exception occurred, which is shown. The
        /// reply's code is not checked. EnableGridButtons uses the result as the "service running"
        /// state.
        /// </summary>
        private bool RestoreCerKey()
        {
            try
            {
                SvcStoreCertKeysListReq certKeys = CertKeyStoredList.Restore();

                var ser = new System.Xml.Serialization.XmlSerializer(typeof(SvcStoreCertKeysListReq));
                var ser2 = new System.Xml.Serialization.XmlSerializer(typeof(ResponseBase));

                StringBuilder sb = new StringBuilder();
                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        ser.Serialize(writer, certKeys);
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        str = client.UploadString($"{Cfg.Server.ConnString}/svc/storecertkeys", sb.ToString());
                    }
                    using (var reader = new StringReader(str))
                    {
                        ResponseBase resp = (ResponseBase)ser2.Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each EDRPOU in the list, the stored items are checked one by one and the unusable
        /// ones are offered for removal. Removals are then sent, the remaining list is stored
        /// again, and the grid is reloaded. Any Cancelled exception ends the whole run; removals
        /// and stores already sent for earlier EDRPOU values stay. One entered password in pwd is
        /// reused for the items of an EDRPOU until a check rejects it.
        /// </summary>
        private void btRefreshCert_Click(object sender, EventArgs e)
        {
            UACertInfo cert = new UACertInfo();
            try
            {
                if (comboEdrpou.Items.Count == 0)
                {
                    // Thrown into the catch at the end of the method, which shows the message.
                    throw new Exception(Properties.Resources.CertNotLoad);
                }

                // With no EDRPOU stored on the service, only the page's commands are refreshed.
                if (LoadEdrpouList().EdrpouArray.Count == 0)
                {
                    EnableGridButtons();
                    return;
                }

                // One password form is reused for every prompt, so its Password and TokenPass keep
                // the last values entered.
                FormEnterPwd frmPwd = new FormEnterPwd(FormEnterPwd.DialogMode.View);
                string pwd = "";
                string tokenPwd = "";
                foreach (var edrpouitem in comboEdrpou.Items)
                {
                    var listcrkey = LoadCertKeys(edrpouitem.ToString()).CertKeysArray;
                    var listToRemove = new List<RemoveCertKeysListItem>();
                    // The indexes are adjusted by hand. RemoveAt(crkey_ind--) followed by the
                    // loop's ++ revisits the same index, which now holds the next item; a bare
                    // crkey_ind-- repeats the same item with a new password. For example, in [x,
                    // y, z] removing y at 1 moves the index back to 0, then ++ gives 1, which is
                    // z.
                    for (int edrop_ind = 0; edrop_ind < listcrkey.Count; edrop_ind++)
                    {
                        var crkey = listcrkey[edrop_ind];
                        if (crkey.CertKeyList != null)
                        {
                            for (int crkey_ind = 0; crkey_ind < crkey.CertKeyList.Count; crkey_ind++)
                            {
                                var crkeyitem = crkey.CertKeyList[crkey_ind];
                                // Items that already have both a certificate and a password are
                                // left alone.
                                if (crkeyitem.Cert == null || crkeyitem.Password == null)
                                {
                                    if (string.IsNullOrEmpty(crkeyitem.CertFileName) || !crkeyitem.IsPwdOK)
                                    {
                                        // Missing certificate file: Yes removes the item, No lets
                                        // the user browse for it, and Cancel (the default) aborts
                                        // the run.
                                        if (!File.Exists(crkeyitem.CertFileFullName))
                                        {
                                            var res = MessageBox.Show(
                                                string.Format(Properties.Resources.CertNotFoundDeleteQuest,
                                                    crkeyitem.CertFileName),
                                                string.Empty,
                                                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                                                MessageBoxDefaultButton.Button3);
                                            if (res == DialogResult.Yes)
                                            {
                                                listToRemove.Add(new RemoveCertKeysListItem()
                                                {
                                                    Edrpou = crkey.Edrpou,
                                                    Dept = crkey.Dept,
                                                    CertFileName = crkeyitem.CertFileName,
                                                    KeyFileName = crkeyitem.KeyFileName
                                                });
                                                crkey.CertKeyList.RemoveAt(crkey_ind--);
                                                continue;
                                            }

                                            if (res == DialogResult.No)
                                            {
                                                using (OpenFileDialog fd = new OpenFileDialog())
                                                {
                                                    fd.CheckFileExists = true;
                                                    fd.CheckPathExists = true;
                                                    fd.DereferenceLinks = true;
                                                    // The filter uses the stored file name as its
                                                    // pattern, so only a file with that exact name can
                                                    // be picked.
                                                    fd.Filter = @"certificate|" + crkeyitem.CertFileName;
                                                    fd.Multiselect = false;
                                                    if (fd.ShowDialog() == DialogResult.OK)
                                                    {
                                                        crkeyitem.CertFileFullName = fd.FileName;
                                                    }
                                                    else
                                                    {
                                                        throw new Exception(Properties.Resources.Cancelled);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception(Properties.Resources.Cancelled);
                                            }
                                        }

                                        // A certificate that is not for encryption is removed
                                        // without asking.
                                        if (!IsSertForCrypt(crkeyitem.CertFileFullName))
                                        {
                                            MessageBox.Show(
                                                string.Format(Properties.Resources.CertNotForEnc, crkeyitem.CertFileName));
                                            listToRemove.Add(new RemoveCertKeysListItem()
                                            {
                                                Edrpou = crkey.Edrpou, Dept = crkey.Dept,
                                                CertFileName = crkeyitem.CertFileName,
                                                KeyFileName = crkeyitem.KeyFileName
                                            });
                                            crkey.CertKeyList.RemoveAt(crkey_ind--);
                                            continue;
                                        }

                                        byte[] crkeybuff = File.ReadAllBytes(crkeyitem.CertFileFullName);
                                        UniCryptWrapper.UCL_Cert_GetStructB(crkeybuff, out cert);
                                        // A certificate issued to another EDRPOU is reported and
                                        // skipped; it is neither loaded nor removed.
                                        if (cert.EDRPOU != crkey.Edrpou)
                                        {
                                            MessageBox.Show(string.Format(
                                                Properties.Resources.CertNotMatchInSettings,
                                                cert.EDRPOU, crkeyitem.CertFileName, crkey.Edrpou));
                                            continue;
                                        }

                                        // Where the key is. It defaults to the cloud key with an
                                        // empty detail. A token with any other provider name means
                                        // a hardware token, with the slot and provider as detail.
                                        // No token but a key file name means a key folder. A token
                                        // whose provider is "CloudKey" keeps the default.
                                        var location = (FormEnterPwd.KeyLocationType.CloudKey, "");
                                        if (crkeyitem.Token != null)
                                        {
                                            if (crkeyitem.Token.ProviderName != "CloudKey")
                                                location = (FormEnterPwd.KeyLocationType.Token,
                                                    $"SlotID:{crkeyitem.Token.SlotId} {crkeyitem.Token.ProviderName}");
                                        }
                                        else if (!String.IsNullOrEmpty(crkeyitem.KeyFileName))
                                            location = (FormEnterPwd.KeyLocationType.Dir,
                                                Path.GetDirectoryName(crkeyitem.KeyFileFullName));
                                        // The password is asked for only when none is held. After
                                        // a successful check it is reused for the next items of
                                        // the same EDRPOU. Cancelling the form aborts the run.
                                        if (String.IsNullOrEmpty(pwd))
                                        {
                                            frmPwd.Cert = crkeybuff;
                                            frmPwd.EDRPOU = crkey.Edrpou;
                                            frmPwd.DEPT = crkey.Dept;
                                            frmPwd.KeyLocation = location;
                                            frmPwd.CertName = crkeyitem.CertFileName;
                                            frmPwd.Password = pwd;
                                            frmPwd.TokenPass = tokenPwd;
                                            if (frmPwd.ShowDialog() != DialogResult.OK)
                                            {
                                                throw new Exception(Properties.Resources.Cancelled);
                                            }

                                            pwd = frmPwd.Password;
                                            tokenPwd = frmPwd.TokenPass;
                                        }

                                        // Key folder: the key file is found or removed as for the
                                        // certificate, then checked against the certificate. A bad
                                        // password clears pwd and repeats the item, which asks
                                        // again. Result 0 stores the certificate, key and
                                        // password. Any other result leaves the item unloaded.
                                        if (location.Item1 == FormEnterPwd.KeyLocationType.Dir)
                                        {
                                            if (!File.Exists(crkeyitem.KeyFileFullName))
                                            {
                                                var res = MessageBox.Show(
                                                    string.Format(Properties.Resources.CertKeyNotFoundDeleteQuest,
                                                        crkeyitem.CertFileName),
                                                    string.Empty,
                                                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                                                    MessageBoxDefaultButton.Button3);
                                                if (res == DialogResult.Yes)
                                                {
                                                    listToRemove.Add(new RemoveCertKeysListItem()
                                                    {
                                                        Edrpou = crkey.Edrpou,
                                                        Dept = crkey.Dept,
                                                        CertFileName = crkeyitem.CertFileName,
                                                        KeyFileName = crkeyitem.KeyFileName
                                                    });
                                                    crkey.CertKeyList.RemoveAt(crkey_ind--);
                                                    continue;
                                                }

                                                if (res == DialogResult.No)
                                                {
                                                    using (OpenFileDialog fd = new OpenFileDialog())
                                                    {
                                                        fd.CheckFileExists = true;
                                                        fd.CheckPathExists = true;
                                                        fd.DereferenceLinks = true;
                                                        fd.Filter = @"key|" + crkeyitem.KeyFileName;
                                                        fd.Multiselect = false;
                                                        if (fd.ShowDialog() == DialogResult.OK)
                                                        {
                                                            crkeyitem.KeyFileFullName = fd.FileName;
                                                            // The tuple's detail is changed to the newly chosen
                                                            // key folder.
                                                            location.Item2 = Path.GetDirectoryName(crkeyitem.KeyFileFullName);
                                                        }
                                                        else
                                                        {
                                                            throw new Exception(Properties.Resources.Cancelled);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    throw new Exception(Properties.Resources.Cancelled);
                                                }
                                            }

                                            byte[] crkeypkey = File.ReadAllBytes(crkeyitem.KeyFileFullName);
                                            int chckres = UniCryptWrapper.CheckSKMatchCert(crkeypkey, crkeybuff, pwd);
                                            switch (chckres)
                                            {
                                                case (int)CryptErrors.CRYPT_BAD_PASSWORD:
                                                    MessageBox.Show(
                                                        string.Format(Properties.Resources.PrivateKeyInvalidPswd, crkeyitem.KeyFileName));
                                                    crkey_ind--;
                                                    pwd = "";
                                                    break;
                                                case 0:
                                                    crkeyitem.Cert = crkeybuff;
                                                    crkeyitem.Key = crkeypkey;
                                                    crkeyitem.Password = pwd;
                                                    break;
                                            }
                                        }
                                        else if (location.Item1 == FormEnterPwd.KeyLocationType.Token)
                                        {
                                            // The token branch uses the password last typed into
                                            // the form rather than pwd. With named keys, that
                                            // password is first combined with the token password
                                            // through Dongles_Pass.
                                            string newpwd = frmPwd.Password;
                                            if (crkeyitem.Token?.UseNamedKeys ?? false)
                                                newpwd = UniCryptWrapper.Dongles_Pass(true, null, tokenPwd, newpwd);
                                            int chckres = UniCryptWrapper.CheckSKMatchCert(crkeyitem.Token?.ToUADongleId(),
                                                crkeybuff, newpwd);
                                            // A bad password, or any non-zero result with named
                                            // keys, clears both passwords and repeats the item.
                                            if (chckres == (int)CryptErrors.CRYPT_BAD_PASSWORD ||
                                                (crkeyitem.Token?.UseNamedKeys ?? false) && chckres != 0)
                                            {
                                                MessageBox.Show(string.Format(
                                                    Properties.Resources.CertTokenWrongPswd,
                                                    crkeyitem.Token.SlotId, crkeyitem.CertFileName));
                                                pwd = "";
                                                tokenPwd = "";
                                                crkey_ind--;
                                            }
                                            else
                                            {
                                                // CertTokenMach returns 5 when no key on the token
                                                // matches the certificate: Yes removes the item, No
                                                // keeps it unloaded, and Cancel aborts. Result 0
                                                // stores the certificate and both passwords. Other
                                                // results leave the item unloaded.
                                                int tokenRes = CertTokenMach(crkeyitem.Token, crkeybuff);
                                                if (tokenRes == 5)
                                                {
                                                    var res = MessageBox.Show(
                                                        string.Format(
                                                            Properties.Resources.CertKeyNotFoundTokenDeleteQuest,
                                                            crkeyitem.CertFileName, crkeyitem.Token.SlotId),
                                                        string.Empty,
                                                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                                                        MessageBoxDefaultButton.Button3);
                                                    if (res == DialogResult.Yes)
                                                    {
                                                        listToRemove.Add(new RemoveCertKeysListItem()
                                                        {
                                                            Edrpou = crkey.Edrpou,
                                                            Dept = crkey.Dept,
                                                            CertFileName = crkeyitem.CertFileName,
                                                            KeyFileName = crkeyitem.KeyFileName
                                                        });
                                                        crkey.CertKeyList.RemoveAt(crkey_ind--);
                                                        continue;
                                                    }
                                                    else if (res != DialogResult.No)
                                                    {
                                                        throw new Exception(Properties.Resources.Cancelled);
                                                    }
                                                }
                                                else if (tokenRes == 0)
                                                {
                                                    crkeyitem.Cert = crkeybuff;
                                                    crkeyitem.Password = pwd;
                                                    crkeyitem.Token.TokenPassword = tokenPwd;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Cloud key: the token holding a key for this
                                            // certificate is looked up. None found asks
                                            // Yes/No/Cancel. No clears pwd when this is the last
                                            // item of the EDRPOU.
                                            CryptoTokenId tokId = CryptoTokenId.CheckRepositorySign(null, crkeybuff, null);
                                            if (tokId == null)
                                            {
                                                var res = MessageBox.Show(
                                                    string.Format(
                                                        Properties.Resources.CertKeyNotFoundCKDeleteQuest,
                                                        crkeyitem.CertFileName),
                                                    string.Empty,
                                                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                                                    MessageBoxDefaultButton.Button3);
                                                if (res == DialogResult.Yes)
                                                {
                                                    listToRemove.Add(new RemoveCertKeysListItem()
                                                    {
                                                        Edrpou = crkey.Edrpou,
                                                        Dept = crkey.Dept,
                                                        CertFileName = crkeyitem.CertFileName,
                                                        KeyFileName = crkeyitem.KeyFileName
                                                    });
                                                    crkey.CertKeyList.RemoveAt(crkey_ind--);
                                                }
                                                else if (res != DialogResult.No)
                                                {
                                                    throw new Exception(Properties.Resources.Cancelled);
                                                }
                                                else if (crkey_ind == crkey.CertKeyList.Count - 1)
                                                {
                                                    pwd = "";
                                                }
                                            }
                                            else
                                            {
                                                int chckres =
                                                    UniCryptWrapper.CheckSKMatchCert(tokId?.ToUADongleId(), crkeybuff,
                                                        frmPwd.Password);
                                                // Result 8 retries the same item with a new
                                                // password. Result 6 offers removal. Result 0 loads
                                                // the certificate; any other result leaves it unloaded.
                                                if (chckres == (int)CryptErrors.CRYPT_BAD_PASSWORD)
                                                {
                                                    MessageBox.Show(
                                                        string.Format(
                                                            Properties.Resources.CertCKInvalidPswd,
                                                            crkeyitem.CertFileName));
                                                    pwd = "";
                                                    crkey_ind--;
                                                }
                                                else if (chckres == (int)CryptErrors.CRYPT_SK_NOT_MATCH)
                                                {
                                                    var res = MessageBox.Show(
                                                        string.Format(
                                                            Properties.Resources.CertKeyErrSettingCKDeleteQuest,
                                                            crkeyitem.CertFileName),
                                                        string.Empty,
                                                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                                                        MessageBoxDefaultButton.Button3);
                                                    if (res == DialogResult.Yes)
                                                    {
                                                        listToRemove.Add(new RemoveCertKeysListItem()
                                                        {
                                                            Edrpou = crkey.Edrpou,
                                                            Dept = crkey.Dept,
                                                            CertFileName = crkeyitem.CertFileName,
                                                            KeyFileName = crkeyitem.KeyFileName
                                                        });
                                                        crkey.CertKeyList.RemoveAt(crkey_ind--);
                                                    }
                                                    else if (res != DialogResult.No)
                                                    {
                                                        throw new Exception(Properties.Resources.Cancelled);
                                                    }
                                                    else if (crkey_ind == crkey.CertKeyList.Count - 1)
                                                    {
                                                        pwd = "";
                                                    }
                                                }
                                                else if (chckres == 0)
                                                {
                                                    crkeyitem.Cert = crkeybuff;
                                                    crkeyitem.Password = pwd;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // An EDRPOU entry whose list became empty is dropped, with the same
                            // index adjustment as above.
                            if (crkey.CertKeyList.Count == 0)
                                listcrkey.RemoveAt(edrop_ind--);
                        }
                    }

                    // Removals are sent once per EDRPOU, even when the list is empty. Each EDRPOU
                    // overwrites the flag, so the last one decides it. For example, one removal
                    // for A and none for B leave the flag false.
                    RemoveCertKeys(new SvcRemoveCertKeysReq(){RemoveCertKeysArray = listToRemove});
                    StoredCertKeyListModified = listToRemove.Count > 0;

                    var req = new SvcStoreCertKeysListReq();
                    req.CertKeysArray = listcrkey;
                    // The whole list for this EDRPOU is sent back, including the certificates,
                    // keys and passwords loaded above. A failed or missing reply is reported with
                    // its message, which is empty for a null reply.
                    var resp = StoreCertKeys(req);
                    if (resp?.Code != Edi.Models.Errors.Success)
                    {
                        MessageBox.Show(string.Format(Properties.Resources.CertLoadingErr, resp?.Message));
                    }

                    // pwd starts empty for each EDRPOU; tokenPwd carries over.
                    pwd = "";
                }

                FillComboEdrpou();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads the certificate file, extracts its extended fields and leaves the encryption-use
        /// decision to Edi.Models.Crypto.
        /// </summary>
        private bool IsSertForCrypt(string fileFullName)
        {
            UAExtCertInfo certInfo;
            UniCryptWrapper.UCL_Cert_GetExtStructB(System.IO.File.ReadAllBytes(fileFullName), out certInfo);
            return Edi.Models.Crypto.IsSertForCrypt(certInfo);
        }

        /// <summary>
        /// Returns 0 when one of the token's keys has a KeyId equal to the certificate's subject
        /// key identifier, and 5 when none does. A non-zero parse code from UCL_Cert_GetExtStructB
        /// is thrown, shown and returned unchanged. A request or reply failure after a good parse
        /// returns -1. The endpoint is /getkeysontoken, without the /svc prefix.
        /// </summary>
        private int CertTokenMach(CryptoTokenId selectedToken, byte[] certBuff)
        {
            CryptoEnumTokenKeysResp response = null;
            UAExtCertInfo certInfo;
            int res = UniCryptWrapper.UCL_Cert_GetExtStructB(certBuff, out certInfo);
            try
            {
                if (res != 0)
                {
                    throw new Exception(Properties.Resources.CertProcErr);
                }

                var ser1 = new System.Xml.Serialization.XmlSerializer(typeof(CryptoTokenId));
                var ser2 = new System.Xml.Serialization.XmlSerializer(typeof(CryptoEnumTokenKeysResp));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        ser1.Serialize(writer, selectedToken);
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        str = client.UploadString($"{Cfg.Server.ConnString}/getkeysontoken", sb.ToString());
                    }

                    using (var reader = new StringReader(str))
                    {
                        response = (CryptoEnumTokenKeysResp)ser2.Deserialize(reader);
                    }
                }

                bool tokenFind = false;
                // For example, if the token holds k1 and k2 and k2 matches, the result is 0.
                foreach (var key in response.Keys)
                {
                    if (key.KeyId == certInfo.subjectKeyIdentifier)
                    {
                        res = 0;
                        tokenFind = true;
                        break;
                    }
                }

                if (!tokenFind)
                {
                    res = 5;
                }
            }
            catch (Exception ex)
            {
                // The reply's message is appended when a reply was parsed.
                MessageBox.Show(ex.Message + ": " + response?.Message);
                if (res == 0)
                    res = -1;
            }
            finally
            {
                // Restores the cursor and re-enables the form, whatever the outcome.
                this.Cursor = Cursors.Default;
                this.Enabled = true;
            }

            return res;
        }

        /// <summary>
        /// Posts the list to /svc/storecertkeys with a wait cursor. It returns the parsed reply, or
        /// null after showing the error.
        /// </summary>
        private ResponseBase StoreCertKeys(SvcStoreCertKeysListReq req)
        {
            ResponseBase resp = null;

            try
            {
                Cursor = Cursors.WaitCursor;
                var ser1 = new System.Xml.Serialization.XmlSerializer(typeof(SvcStoreCertKeysListReq));
                var ser2 = new System.Xml.Serialization.XmlSerializer(typeof(ResponseBase));
                StringBuilder sb = new StringBuilder();

                using (WebClient client = new WebClient())
                {
                    string str;
                    using (var writer = new StringWriter(sb))
                    {
                        ser1.Serialize(writer, req);
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers.Add(HttpRequestHeader.ContentType, "application/xml; charset=utf-8");
                        str = client.UploadString($"{Cfg.Server.ConnString}/svc/storecertkeys", sb.ToString());
                    }

                    using (var reader = new StringReader(str))
                    {
                        resp = (ResponseBase)ser2.Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            return resp;
        }

        /// <summary>
        /// Stores the EDRPOU values the service currently returns, or null if it does not answer,
        /// as the local list. It returns false only when Store throws. Used by Save and by the
        /// closing prompt.
        /// </summary>
        private bool SaveCertKeyList()
        {
            try
            {
                LibEdi.CertKeyStoredList.Store(LoadEdrpouList()?.EdrpouArray);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a self-signed certificate for the host in the field. The fields are replaced
        /// when no file exists at the current path, or when the user confirms replacing it; No is
        /// the default. For example, an empty path skips the question. Setting the fields raises
        /// ed_TextChanged, which marks the settings modified.
        /// </summary>
        private void btGenCert_Click(object sender, EventArgs e)
        {
            if (FormCreateSelfSigned.Run(this, edServerHost.Text, out var newPath, out var newPass))
            {
                if (!File.Exists(edServerCertificate.Text) || File.Exists(edServerCertificate.Text) &&
                    MessageBox.Show(EdiCfg.Properties.Resources.SslCertExists, EdiCfg.Properties.Resources.SslMessage,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) ==
                    DialogResult.Yes)
                {
                    edServerCertificate.Text = newPath;
                    edServerCertificatePass.Text = newPass;
                }
            }
        }

        /// <summary>
        /// Shows the password while the mouse is held over the right-hand button. For example, with
        /// a width of 200 and a button width of 23, a press at X above 177 reveals it.
        /// </summary>
        private void utbServerCertificatePass_MouseDown(object sender, MouseEventArgs e)
        {
            if (sender is Infragistics.Win.UltraWinEditors.UltraTextEditor)
            {
                Infragistics.Win.UltraWinEditors.UltraTextEditor txt = sender as Infragistics.Win.UltraWinEditors.UltraTextEditor;
                if (txt.ButtonsRight[0].Visible && txt.Width - e.X < txt.ButtonsRight[0].WidthResolved)
                {
                    txt.PasswordChar = '\0';
                }
            }
        }

        /// <summary>
        /// Masks the text again on any release, wherever the mouse is.
        /// </summary>
        private void utbServerCertificatePass_MouseUp(object sender, MouseEventArgs e)
        {
            if (sender is Infragistics.Win.UltraWinEditors.UltraTextEditor)
            {
                Infragistics.Win.UltraWinEditors.UltraTextEditor txt = sender as Infragistics.Win.UltraWinEditors.UltraTextEditor;
                txt.PasswordChar = '*';
            }
        }
        #endregion
    }
}
