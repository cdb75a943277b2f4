using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LibEdi;
using Xunit;

namespace Tests.EdiCfg
{
    /// <summary>The settings program's tests share the display and the static settings: one at a time.</summary>
    [CollectionDefinition("EdiCfg", DisableParallelization = true)]
    public class EdiCfgCollection
    {
    }

    /// <summary>
    /// Runs the forms' code on one thread of its own (needs a display, e.g. xvfb-run; Mono's
    /// Windows Forms posts to the first thread that made a control) and answers the message boxes
    /// it shows: each is closed with the given answer and its text kept.
    /// </summary>
    static class Ui
    {
        public static readonly List<string> Shown = new List<string>();
        public static DialogResult Answer = DialogResult.OK;
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            var th = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => CloseBoxes();
                timer.Start();
                foreach (var a in Work.GetConsumingEnumerable())
                    a();
            }) { IsBackground = true };
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        public static void Run(Action body)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            Shown.Clear();
            Answer = DialogResult.OK;
            Work.Add(() =>
            {
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally { done.Set(); }
            });
            if (!done.Wait(120000))
                throw new TimeoutException("the form did not return");
            if (error != null)
                throw new Exception(error.Message, error);
        }

        static void CloseBoxes()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!f.Modal || f.GetType().Name != "MessageBoxForm")
                    continue;
                var text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f) as string;
                Shown.Add(text ?? f.Text);
                f.DialogResult = Answer;
            }
        }

        /// <summary>The crypto library stand-in from x64/ beside the tests, as the program loads it.</summary>
        public static void InitCrypt()
        {
            var cryptDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x64");
            UniCryptWrapper.Init(Path.Combine(cryptDir, "crypt.ini"), cryptDir, Path.Combine(ProcessRun.NewFolder(), "root"), false);
        }

        /// <summary>Waits for a task of the UI thread while its messages are handled.</summary>
        public static void Wait(System.Threading.Tasks.Task t)
        {
            while (!t.IsCompleted)
                Application.DoEvents();
            t.GetAwaiter().GetResult();
        }

        /// <summary>A text of the program's resources, in the current UI culture.</summary>
        public static string Res(string name)
        {
            return new System.Resources.ResourceManager("EdiCfg.Properties.Resources", typeof(global::EdiCfg.FormMain).Assembly).GetString(name);
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        public static void SetField(object o, string name, object value)
        {
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
        }

        public static object Call(object o, string name, params object[] args)
        {
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        public static IEnumerable<T> All<T>(Control c) where T : Control
        {
            foreach (Control child in c.Controls)
            {
                if (child is T t)
                    yield return t;
                foreach (var sub in All<T>(child))
                    yield return sub;
            }
        }
    }

    /// <summary>
    /// The files the program edits, in a folder of their own: edi.exe.config, config/UserSettings.cfg
    /// and EDICLIENT/EDICLIENT.exe.config. The program writes the client's file beside itself: that
    /// one is put back as it was at the end.
    /// </summary>
    sealed class SettingsDir : IDisposable
    {
        public readonly string Dir = ProcessRun.NewFolder();
        public string LicDir => Path.Combine(Dir, "lic");
        public static string ClientCfg => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EDICLIENT", "EDICLIENT.exe.config");
        readonly string _clientCfg = File.Exists(ClientCfg) ? File.ReadAllText(ClientCfg) : null;

        public SettingsDir(string docTypes = "<ECOM /><COMDOC /><MEDOC />")
        {
            Directory.CreateDirectory(LicDir);
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            File.WriteAllText(Path.Combine(Dir, "edi.exe.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><configSections>" +
                "<section name=\"ediDocTypes\" type=\"LibEdi.EDIDocTypeConfig, LibEdi\" /></configSections>" +
                "<ediDocTypes>" + docTypes + "</ediDocTypes></configuration>");
            File.WriteAllText(Path.Combine(Dir, "config", "UserSettings.cfg"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?><configuration><server host=\"127.0.0.1\" port=\"9080\" certificate=\"\" />" +
                "<log dir=\"\" level=\"ERROR\" prefix=\"edi\" /><license dir=\"" + LicDir + "\" /></configuration>");
            const string client = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><applicationSettings><EdiClient.Properties.Settings>" +
                "<setting name=\"localPort\" serializeAs=\"String\"><value>20000</value></setting></EdiClient.Properties.Settings></applicationSettings></configuration>";
            Directory.CreateDirectory(Path.Combine(Dir, "EDICLIENT"));
            File.WriteAllText(Path.Combine(Dir, "EDICLIENT", "EDICLIENT.exe.config"), client);
            Directory.CreateDirectory(Path.GetDirectoryName(ClientCfg));
            File.WriteAllText(ClientCfg, client);
            Cfg.EdiExeCfgFileName = Path.Combine(Dir, "edi.exe.config");
            Cfg.UserCfgFileName = Path.Combine(Dir, "config", "UserSettings.cfg");
        }

        public string Read(string rel) => File.ReadAllText(Path.Combine(Dir, rel));

        public void Dispose()
        {
            if (_clientCfg == null)
                File.Delete(ClientCfg);
            else
                File.WriteAllText(ClientCfg, _clientCfg);
            Directory.Delete(Dir, true);
        }
    }
}
