/*
 * Runs the built ModifyAPConfig program under Mono in a fresh folder and checks its effects on
 * disk. Old settings sections move into config/UserSettings.cfg, edi.exe.config is backed up and
 * replaced, and some old libraries are removed. PrepareFolder copies the program into the folder,
 * and ProcessRun.Mono runs it with that folder as its working directory, so it acts on the config
 * each test writes there.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Tests.ModifyAPConfig
{
    public class ModifyAPConfigTests
    {
        /// <summary>
        /// Holds sections expected to carry over (sdo, webProxy, server, log) and one element,
        /// other, that must not.
        /// </summary>
        const string OldConfig = "<?xml version=\"1.0\"?><configuration>" +
            "<sdo edrpou=\"12345678\" addr=\"http://127.0.0.1:1/sdo\" /><webProxy host=\"proxy\" port=\"3128\" />" +
            "<server host=\"*\" port=\"9091\" /><log level=\"TRACE\" /><other a=\"1\" /></configuration>";

        static string PrepareFolder(out string exe)
        {
            var dir = ProcessRun.NewFolder();
            // The program file is found through a type it contains, so the copy is the assembly
            // that defines XmlUtils.
            exe = ProcessRun.CopyExe(typeof(global::ModifyAPConfig.XmlUtils), dir);
            return dir;
        }

        [Fact]
        public void UserSettingsTakeTheOldSectionsAndTheBundledConfigReplacesTheOld()
        {
            var dir = PrepareFolder(out var exe);
            File.WriteAllText(Path.Combine(dir, "edi.exe.config"), OldConfig);

            // Exit code 0 means the run succeeded; the case without a config expects 255.
            Assert.Equal(0, ProcessRun.Mono(exe));

            var user = new XmlDocument();
            user.Load(Path.Combine(dir, "config", "UserSettings.cfg"));
            Assert.Equal("12345678", user.SelectSingleNode("/configuration/sdo/@edrpou").Value);
            Assert.Equal("9091", user.SelectSingleNode("/configuration/server/@port").Value);
            Assert.Equal("3128", user.SelectSingleNode("/configuration/webProxy/@port").Value);
            Assert.Null(user.SelectSingleNode("/configuration/other"));

            Assert.Equal(OldConfig, File.ReadAllText(Path.Combine(dir, "edi.exe.config.bak")));
            var cfg = new XmlDocument();
            cfg.Load(Path.Combine(dir, "edi.exe.config"));
            Assert.NotNull(cfg.SelectSingleNode("/configuration/configSections/section[@name='crypt']"));
            Assert.Equal("127.0.0.1", cfg.SelectSingleNode("/configuration/server/@host").Value);

            // A second run keeps the user settings and the first backup, and backs up under a new name.
            File.WriteAllText(Path.Combine(dir, "edi.exe.config"), OldConfig.Replace("9091", "1"));
            Assert.Equal(0, ProcessRun.Mono(exe));
            user.Load(Path.Combine(dir, "config", "UserSettings.cfg"));
            // The port stays 9091, not the 1 in the newly written config, so the existing user
            // settings are not overwritten.
            Assert.Equal("9091", user.SelectSingleNode("/configuration/server/@port").Value);
            Assert.Equal(OldConfig, File.ReadAllText(Path.Combine(dir, "edi.exe.config.bak")));
            Assert.True(File.Exists(Path.Combine(dir, "edi.exe.config(1).bak")));
        }

        [Fact]
        public void OldLibrariesThatArePresentAreDeleted()
        {
            var dir = PrepareFolder(out var exe);
            File.WriteAllText(Path.Combine(dir, "edi.exe.config"), OldConfig);
            Directory.CreateDirectory(Path.Combine(dir, "x64"));
            File.WriteAllText(Path.Combine(dir, "x64", "txic.dll"), "");
            File.WriteAllText(Path.Combine(dir, "NPOI.dll"), "");
            File.WriteAllText(Path.Combine(dir, "Newtonsoft.Json.dll"), "");

            Assert.Equal(0, ProcessRun.Mono(exe));

            // x64/txic.dll and NPOI.dll are expected to be removed, while Newtonsoft.Json.dll
            // stays.
            Assert.False(File.Exists(Path.Combine(dir, "x64", "txic.dll")));
            Assert.False(File.Exists(Path.Combine(dir, "NPOI.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "Newtonsoft.Json.dll")));
        }

        [Fact]
        public void WithoutConfigTheErrorIsLoggedAndNothingIsDeleted()
        {
            var dir = PrepareFolder(out var exe);
            File.WriteAllText(Path.Combine(dir, "NPOI.dll"), "");

            // Without edi.exe.config the exit code is 255, the log names that file, and neither
            // cleanup nor a settings file follows.
            Assert.Equal(255, ProcessRun.Mono(exe));

            Assert.Contains("edi.exe.config", File.ReadAllText(Path.Combine(dir, "ModifyAPConfig.log")));
            Assert.True(File.Exists(Path.Combine(dir, "NPOI.dll")));
            Assert.False(File.Exists(Path.Combine(dir, "config", "UserSettings.cfg")));
        }
    }
}
