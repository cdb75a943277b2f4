/*
 * Tests MELVILIA.Config through its public calls. These cover values and node lists from a
 * MELVILIA section, key=value application info, assembly lookup in a bitness subfolder and
 * deletion of leftover files and folders. They also cover the installer helper's registry check
 * and its download-failure message. The assembly and cleanup test writes under the test base
 * folder and deletes what it made. The registry test points Mono's registry at a folder of its
 * own.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using MELVILIA.Config;
using Microsoft.Win32;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>MELVILIA.Config through its public calls.</summary>
    public class ConfigTests
    {
        [Fact]
        public void MelviliaSectionIsReadFromAConfigFileOrAsItsRoot()
        {
            string file = Path.Combine(ProcessRun.NewFolder(), "app.config");
            File.WriteAllText(file, "<configuration><MELVILIA><Server address='tcp://127.0.0.1:1'/><Item kind='a' n='1'/><Item kind='b'/><Item kind='a' n='2'/></MELVILIA></configuration>");
            CurrentConfig.LoadConfigFullPath(file);
            Assert.True(CurrentConfig.Configured);
            Assert.Equal("tcp://127.0.0.1:1", CurrentConfig.Config.GetValue("Server", "address"));
            // A missing attribute and a missing element both give an empty string, not null.
            Assert.Equal("", CurrentConfig.Config.GetValue("Server", "port"));
            Assert.Equal("", CurrentConfig.Config.GetValue("Absent", "address"));
            // GetNode filters on the attribute value and keeps document order: the two kind='a'
            // items give n 1, then 2.
            XmlNodeArray(CurrentConfig.Config.GetNode("Item", "kind", "a"), "1", "2");
            File.WriteAllText(file, "<MELVILIA><Server address='x'/></MELVILIA>");
            // The file is rewritten with MELVILIA as its root, and AppConfig with true reads it
            // that way.
            Assert.Equal("x", new AppConfig(file, true).GetValue("Server", "address"));
        }

        static void XmlNodeArray(System.Xml.XmlNode[] nodes, params string[] n)
        {
            Assert.Equal(n, Array.ConvertAll(nodes, x => x.Attributes["n"].Value));
        }

        [Fact]
        public void ApplicationInfoKeepsTextAfterTheFirstEqualsAndSkipsRowsWithoutKey()
        {
            ApplicationInfo info = ApplicationInfo.FromString("a=1\nurl=http://h/?x=y\n\n=nokey\nplain\n");
            Assert.Equal(2, info.Count);
            Assert.Equal("http://h/?x=y", info["url"]);
            Assert.Equal("a=1\nurl=http://h/?x=y\n", info.ToString());
        }

        [Fact]
        public void AssemblyOfTheBitnessFolderIsResolvedAndUnusedFilesDeleted()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // The folder name follows pointer size: 4 bytes gives "32", anything else gives "64".
            string dir = Path.Combine(baseDir, IntPtr.Size == 4 ? "32" : "64");
            Directory.CreateDirectory(dir);
            string name = "Probe" + Guid.NewGuid().ToString("N");
            // A saved dynamic assembly gives a real dll with a unique name in that folder.
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, dir);
            ab.DefineDynamicModule(name, name + ".dll");
            ab.Save(name + ".dll");
            // A full display name resolves by its simple name to the dll in the bitness folder.
            Assembly a = AppDomainUtils.AppDomain_AssemblyResolve(null, new ResolveEventArgs(name + ", Version=0.0.0.0, Culture=neutral"));
            Assert.Equal(Path.Combine(dir, name + ".dll"), a.Location);
            Assert.Null(AppDomainUtils.AppDomain_AssemblyResolve(null, new ResolveEventArgs("Absent" + name)));
            File.Delete(a.Location);

            File.WriteAllText(Path.Combine(baseDir, name + ".old"), "");
            Directory.CreateDirectory(Path.Combine(baseDir, name, "sub"));
            // An empty result means nothing failed; the absent file is not an error, and the
            // folder goes with its subfolder.
            Assert.Equal("", AppDomainUtils.DeleteUnusedFiles(new[] { name + ".old", "absent.old" }));
            Assert.Equal("", AppDomainUtils.DeleteUnusedFolders(new[] { name }));
            Assert.False(File.Exists(Path.Combine(baseDir, name + ".old")) || Directory.Exists(Path.Combine(baseDir, name)));
        }

        [Fact]
        public void InstallerChecksReadTheRegistryAndAFailedDownloadSaysSo()
        {
            // Mono keeps the machine registry in files; this one is the test's own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", ProcessRun.NewFolder());
            // With an empty registry the check is false.
            Assert.False(InstallHelper.CheckIsNet4Installed());
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                k.SetValue("Install", 1);
                k.SetValue("Release", 528039);
                // Install 1 with Release 528039 still fails, while 528040 passes, so the check
                // compares Release against a threshold between the two.
                Assert.False(InstallHelper.CheckIsNet4Installed());
                k.SetValue("Release", 528040);
            }
            Assert.True(InstallHelper.CheckIsNet4Installed());
            Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");

            // The download goes through a proxy on this machine that no one listens on.
            string appData = ProcessRun.NewFolder();
            // A proxy on a free port that nothing listens on makes the download fail, and Wait
            // surfaces that as AggregateException.
            var e = Assert.Throws<AggregateException>(() => InstallHelper.CheckDownloadVC2017Async(appData, appData, true,
                url => new WebClient { Proxy = new WebProxy("http://127.0.0.1:" + ProcessRun.FreePort() + "/") }, null).Wait());
            // The formatted message with an empty inner text, trimmed, must begin the real
            // message, so the actual exception text may follow it.
            Assert.StartsWith(InstallHelper.FormatDownloadException("Microsoft Visual C++ 2015-2019", new Exception(""), true).TrimEnd(), e.InnerException.Message);
            // GetFiles on RedistDir also requires the folder to exist; after the failed download
            // it must hold no files.
            Assert.Empty(Directory.GetFiles(Path.Combine(appData, InstallHelper.RedistDir)));
        }
    }
}
