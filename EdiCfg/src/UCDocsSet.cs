using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LibEdi;

namespace EdiCfg
{
    /// <summary>
    /// The document-type settings page: for each exchange (ECOM, COMDOC, MEDOC) of the section
    /// ediDocTypes in edi.exe.config, whether the service takes all document types or only those
    /// listed, one a line. The page starts in Login mode and turns to Settings once it is shown
    /// with the settings file loaded; only then is there anything to save.
    /// </summary>
    public class UCDocsSet : UserControl
    {
        public enum Mode
        {
            Login,
            Settings
        }

        private readonly Label labelLogin;
        private readonly Panel panelSettings;
        private readonly CheckBox[] cbAll = new CheckBox[3];
        private readonly TextBox[] edTypes = new TextBox[3];
        private readonly GroupBox[] groups = new GroupBox[3];
        private static readonly string[] Kinds = { "ECOM", "COMDOC", "MEDOC" };
        private Mode _ControlMode;
        private FormMain.FormLang _Lang = FormMain.FormLang.UKR;

        public UCDocsSet()
        {
            labelLogin = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
            panelSettings = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Visible = false };
            for (int i = Kinds.Length - 1; i >= 0; i--)
            {
                groups[i] = new GroupBox { Dock = DockStyle.Top, Height = 140, Padding = new Padding(8) };
                cbAll[i] = new CheckBox { Dock = DockStyle.Top, Height = 24 };
                edTypes[i] = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
                var ed = edTypes[i];
                cbAll[i].CheckedChanged += (s, e) => ed.Enabled = !((CheckBox)s).Checked;
                groups[i].Controls.Add(edTypes[i]);
                groups[i].Controls.Add(cbAll[i]);
                panelSettings.Controls.Add(groups[i]);
            }
            Controls.Add(panelSettings);
            Controls.Add(labelLogin);
            ShowTexts();
        }

        /// <summary>The language of the page's captions.</summary>
        public FormMain.FormLang Lang
        {
            get => _Lang;
            set { _Lang = value; ShowTexts(); }
        }

        public Mode ControlMode
        {
            get => _ControlMode;
            set
            {
                _ControlMode = value;
                labelLogin.Visible = value == Mode.Login;
                panelSettings.Visible = value == Mode.Settings;
            }
        }

        private void ShowTexts()
        {
            bool eng = _Lang == FormMain.FormLang.ENG;
            labelLogin.Text = eng
                ? "The document types are shown once the service settings file (edi.exe.config) is loaded."
                : "Типи документів показуються, коли завантажено файл налаштувань служби (edi.exe.config).";
            for (int i = 0; i < Kinds.Length; i++)
            {
                groups[i].Text = Kinds[i] + (eng ? ": document types, one a line" : ": типи документів, по одному в рядку");
                cbAll[i].Text = eng ? "All document types" : "Усі типи документів";
            }
        }

        /// <summary>
        /// In Login mode a shown page reads the section from the loaded settings file and turns to
        /// Settings.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible && ControlMode == Mode.Login && Cfg.EDIDocTypes != null)
            {
                var lists = Lists();
                for (int i = 0; i < lists.Length; i++)
                {
                    cbAll[i].Checked = lists[i].All;
                    edTypes[i].Lines = lists[i].Cast<EDIDocTypeCfg>().Select(t => t.DocType).ToArray();
                    edTypes[i].Enabled = !lists[i].All;
                }
                ControlMode = Mode.Settings;
            }
        }

        private static EDIDocTypeCfgCollection[] Lists()
        {
            return new[] { Cfg.EDIDocTypes.ECOM, Cfg.EDIDocTypes.COMDOC, Cfg.EDIDocTypes.MEDOC };
        }

        /// <summary>
        /// Writes the lists into the section and saves edi.exe.config. A type given twice is kept
        /// once; blank lines are skipped.
        /// </summary>
        public async Task SaveAsync()
        {
            var lists = Lists();
            for (int i = 0; i < lists.Length; i++)
            {
                lists[i].All = cbAll[i].Checked;
                lists[i].Clear();
                foreach (string t in edTypes[i].Lines.Select(l => l.Trim()).Where(l => l.Length > 0).Distinct())
                    lists[i].Add(t);
            }

            try
            {
                UseWaitCursor = true;
                // In full, as Cfg.Save writes it (Mono leaves out unchanged lists otherwise).
                await Task.Run(() => Cfg.CgfFromFile.Save(ConfigurationSaveMode.Full));
                MessageBox.Show(Properties.Resources.RestartAfterSave, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(Properties.Resources.ErrSaveConfig, ex.Message));
            }
            finally
            {
                UseWaitCursor = false;
            }
        }
    }
}
