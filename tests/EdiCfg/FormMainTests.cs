/*
 * Checks how the settings program's FormMain loads, validates and saves its settings. Each test
 * builds a SettingsDir with the settings files and opens the form on the UI thread through Ui.Run.
 * It calls LoadDefConfig or other private members through Ui, then reads the controls, the
 * messages in Ui.Shown, the written files or the registry. The language test restores the registry
 * value it changes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EdiCfg;
using Xunit;

namespace Tests.EdiCfg
{
    [Collection("EdiCfg")]
    public class FormMainTests
    {
        /// <summary>
        /// Shorthand for reading a private control of the form by its field name.
        /// </summary>
        static T C<T>(FormMain f, string name) => Ui.Field<T>(f, name);

        [Fact]
        public void Start_LoadsTheSettingsFiles()
        {
            using (var s = new SettingsDir())
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        Ui.Call(f, "LoadDefConfig");
                        Assert.True(C<Panel>(f, "pnlControls").Enabled);
                        // These are the values the SettingsDir files give: host, port, the log
                        // level at index 1 and the license folder.
                        Assert.Equal("127.0.0.1", C<TextBox>(f, "edServerHost").Text);
                        Assert.Equal("9080", C<TextBox>(f, "edServerPort").Text);
                        Assert.Equal(1, C<ComboBox>(f, "cbLogLevel").SelectedIndex);
                        Assert.Equal(s.LicDir, C<TextBox>(f, "edLicenseDir").Text);
                    }
                });
        }

        [Fact]
        public void Start_WithoutUserSettings_LeavesEditingOff()
        {
            using (var s = new SettingsDir())
            {
                // Without the user settings file the control panel stays disabled, and exactly one
                // message names the missing file.
                File.Delete(Path.Combine(s.Dir, "config", "UserSettings.cfg"));
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        Ui.Call(f, "LoadDefConfig");
                        Assert.False(C<Panel>(f, "pnlControls").Enabled);
                        Assert.Contains("UserSettings.cfg", Assert.Single(Ui.Shown));
                    }
                });
            }
        }

        [Fact]
        public void Save_WritesUserSettingsAndClientConfig_AndRefusesAPortOutOfRange()
        {
            using (var s = new SettingsDir())
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        Ui.Call(f, "LoadDefConfig");
                        // A local port of 1023 is refused, so SaveConfig returns false with the
                        // range message and the file keeps its old contents.
                        C<TextBox>(f, "edLocalPort").Text = "1023";
                        Assert.False((bool)Ui.Call(f, "SaveConfig"));
                        Assert.Equal(Ui.Res("ClientSettingRange"), Ui.Shown.Last());
                        Assert.DoesNotContain("maxFiles=\"5\"", s.Read("config/UserSettings.cfg"));

                        C<TextBox>(f, "edLocalPort").Text = "20005";
                        C<TextBox>(f, "edMaxFiles").Text = "5";
                        // Index 3 of the level combo is saved as TRACE, and the combo keeps that
                        // index after the save.
                        C<ComboBox>(f, "cbLogLevel").SelectedIndex = 3;
                        Assert.True((bool)Ui.Call(f, "SaveConfig"));
                        var user = s.Read("config/UserSettings.cfg");
                        Assert.Contains("maxFiles=\"5\"", user);
                        Assert.Contains("level=\"TRACE\"", user);
                        // The local port is written to the client's config as a value element.
                        Assert.Contains("<value>20005</value>", File.ReadAllText(SettingsDir.ClientCfg));
                        Assert.Equal(3, C<ComboBox>(f, "cbLogLevel").SelectedIndex);
                    }
                });
        }

        [Fact]
        public void Save_RefusesAnEmptyServerPort_AndChangesNoSetting()
        {
            using (var s = new SettingsDir())
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        Ui.Call(f, "LoadDefConfig");
                        // The level is changed before the port is emptied, to show that nothing is
                        // applied on a refused save: Cfg.Log.Level and the file both keep the
                        // loaded ERROR.
                        C<ComboBox>(f, "cbLogLevel").SelectedIndex = 3;
                        C<TextBox>(f, "edServerPort").Text = "";
                        Assert.False((bool)Ui.Call(f, "SaveConfig"));
                        Assert.Equal(LibEdi.EdiLogLevel.ERROR, LibEdi.Cfg.Log.Level);
                        Assert.Contains("level=\"ERROR\"", s.Read("config/UserSettings.cfg"));
                    }
                });
        }

        [Fact]
        public void DocumentTypes_AreShownAndSavedToTheServiceConfig()
        {
            // The service config starts with ECOM listing ORDERS and with empty COMDOC and MEDOC
            // sections; menu item 1 opens the document-types page.
            using (var s = new SettingsDir("<ECOM><add type=\"ORDERS\" /></ECOM><COMDOC /><MEDOC />"))
                Ui.Run(() =>
                {
                    using (var f = new FormMain())
                    {
                        f.Show();
                        Ui.Call(f, "LoadDefConfig");
                        C<ListBox>(f, "lbMenu").SelectedIndex = 1;
                        var ucDocsSet = C<UCDocsSet>(f, "ucDocsSet");
                        Assert.Equal(UCDocsSet.Mode.Settings, ucDocsSet.ControlMode);
                        var ecom = Ui.All<GroupBox>(ucDocsSet).Single(g => g.Text.StartsWith("ECOM"));
                        var comdoc = Ui.All<GroupBox>(ucDocsSet).Single(g => g.Text.StartsWith("COMDOC"));
                        var list = Ui.All<TextBox>(ecom).Single();
                        Assert.Equal(new[] { "ORDERS" }, list.Lines);
                        // The typed list repeats ORDERS, yet the saved config holds it once beside
                        // INVOICE. Checking COMDOC's only box saves it as all="true".
                        list.Text = "ORDERS\r\nINVOICE\r\nORDERS";
                        Ui.All<CheckBox>(comdoc).Single().Checked = true;
                        Ui.Wait(ucDocsSet.SaveAsync());

                        // A later save of the general settings keeps the lists.
                        C<ListBox>(f, "lbMenu").SelectedIndex = 0;
                        C<TextBox>(f, "edMaxFiles").Text = "4";
                        Assert.True((bool)Ui.Call(f, "SaveConfig"));
                    }
                    var cfg = s.Read("edi.exe.config");
                    Assert.Contains("<add type=\"INVOICE\" />", cfg);
                    // Splitting on the ORDERS entry and skipping the first piece leaves one piece
                    // per occurrence, so Single means it is written exactly once.
                    Assert.Single(cfg.Split(new[] { "type=\"ORDERS\"" }, StringSplitOptions.None).Skip(1));
                    Assert.Contains("<COMDOC all=\"true\"", cfg);
                });
        }

        [Fact]
        public void Licenses_RefusedKeysAreNotListed_AndDeleteMovesTheFileToTheTrash()
        {
            var trash = ProcessRun.NewFolder();
            // The trash lies under XDG_DATA_HOME, so pointing that variable at a new folder lets
            // the test find the deleted file in Trash/files there.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", trash);
            using (var s = new SettingsDir())
                Ui.Run(() =>
                {
                    var lic = Path.Combine(s.LicDir, "a.lic");
                    // The file holds no valid key, so the licenses grid lists nothing.
                    File.WriteAllText(lic, "key");
                    using (var f = new FormMain())
                    {
                        f.Show();
                        Ui.Call(f, "LoadDefConfig");
                        C<ListBox>(f, "lbMenu").SelectedIndex = 2;
                        var grid = C<DataGridView>(f, "dgLicenses");
                        Assert.Equal(0, grid.RowCount);

                        // A row as a valid key would give it: the handler deletes the file of the current row.
                        C<DataSet>(f, "dsMain").Tables["License"].Rows.Add("a.lic", "активна");
                        grid.CurrentCell = grid.Rows[0].Cells[0];
                        // Ui.Answer answers the delete confirmation with Yes.
                        Ui.Answer = DialogResult.Yes;
                        Ui.Call(f, "mbtDelRow_Click", null, EventArgs.Empty);
                    }
                    Assert.False(File.Exists(lic));
                    Assert.True(File.Exists(Path.Combine(trash, "Trash", "files", "a.lic")));
                });
        }

        [Fact]
        public void Language_IsKeptInTheRegistry_AndTheNextStartShowsItsTexts()
        {
            // The current value is kept so that the finally block can restore it, or delete the
            // value if there was none.
            var old = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\LannoTec").GetValue("Language");
            // Mono's registry file, which the restarted copy reads.
            var stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "registry", "CurrentUser", "software", "lannotec", "values.xml");
            try
            {
                Ui.Run(() =>
                {
                    // For each language the form saves it and the test checks Mono's registry
                    // file. A fresh FormMain must then read the language back and set the UI
                    // culture and its texts.
                    foreach (var lang in new[] { FormMain.FormLang.ENG, FormMain.FormLang.UKR })
                    {
                        using (var f = new FormMain())
                        {
                            // Ui.SetField sets the private language field that SaveLang writes.
                            Ui.SetField(f, "_Lang", lang);
                            Ui.Call(f, "SaveLang");
                        }
                        // The registry stores the enum's integer value.
                        Assert.Contains(">" + (int)lang + "</value>", File.ReadAllText(stored));
                        var eng = lang == FormMain.FormLang.ENG;
                        using (var f = new FormMain())
                        {
                            Assert.Equal(lang, C<FormMain.FormLang>(f, "_Lang"));
                            Assert.Equal(eng ? "en-GB" : "uk-UA", System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
                            Assert.Equal(eng ? "Certificates and keys" : "Сертифікати і ключі", C<TabPage>(f, "tabCertKey").Text);
                            Assert.Equal(eng ? "Exit" : "Вихід", C<ToolStripMenuItem>(f, "mbtExit").Text);
                            Assert.Equal(eng ? "Save" : "Зберегти", C<ToolStripButton>(f, "btSave").Text);
                        }
                        // Resource texts read through Ui.Res follow the culture that the new form
                        // set.
                        Assert.Equal(eng ? "Delete the selected rows?" : "Видалити обрані рядки?", Ui.Res("DeleteRowQuestion"));
                    }
                });
            }
            finally
            {
                // Under Mono, SaveLang's Close ends every handle of the key that is open: a new one.
                var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\LannoTec");
                if (old == null) key.DeleteValue("Language", false); else key.SetValue("Language", old);
                key.Close();
            }
        }
    }
}
