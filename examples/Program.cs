/*
 * A console runner that exercises MELVILIA library parts chosen by the first argument. "config"
 * reads settings, parses key=value info, resolves an assembly from the bitness folder, deletes
 * leftover files and tries a download that fails. "channel" starts a TCP remoting server on
 * loopback and registers the client channel named in the config. "report" hands off to
 * ReportExample. The config and channel paths both load Examples.exe.config through CurrentConfig
 * before they read from it.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Xml;
using MELVILIA.Client;
using MELVILIA.Config;

namespace Examples
{
    /// <summary>Examples.exe config | channel | report: the library parts no program of the repo calls.</summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // With no arguments the switch gets "", which falls through to the usage line and exit
            // code 1.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "config": Config(); return 0;
                case "channel": Channel(); return 0;
                // The output folder defaults to ".", the current directory, not Base.
                case "report": ReportExample.Run(args.Length > 1 ? args[1] : "."); return 0;
            }
            Console.WriteLine("Examples.exe config | channel | report [output folder]");
            return 1;
        }

        /// <summary>
        /// Base is the root for the bitness folder and for the files that the config example
        /// creates and deletes.
        /// </summary>
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>MELVILIA.Config: the MELVILIA section, key=value info, the bitness folder, the installers.</summary>
        static void Config()
        {
            Console.WriteLine("program config, Server address: " + new AppConfig().GetValue("Server", "address"));
            CurrentConfig.LoadConfig("Examples.exe.config");
            // Each Param node needs both name and value attributes, because the attribute indexer
            // gives null for a missing one.
            foreach (XmlNode p in CurrentConfig.Config.GetNode("Client/Channel/Params/Param"))
                Console.WriteLine("loaded config, channel param " + p.Attributes["name"].Value + "=" + p.Attributes["value"].Value);

            // The input holds a blank line and a line without "=", so Count and the printout show
            // how FromString treats lines that are not key=value.
            ApplicationInfo info = ApplicationInfo.FromString("name=Edi\nurl=http://127.0.0.1/?a=b\n\nno value here\n");
            Console.Write("application info: " + info.Count + " keys\n" + info);

            // An assembly that only the bitness folder (32/ or 64/) holds is found through the resolve handler.
            string dir = Path.Combine(Base, IntPtr.Size == 4 ? "32" : "64");
            Directory.CreateDirectory(dir);
            // AssemblyBuilderAccess.Save with a directory makes ab.Save write ExampleProbe.dll
            // into the 32 or 64 folder, not beside the executable.
            var ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ExampleProbe"), AssemblyBuilderAccess.Save, dir);
            ab.DefineDynamicModule("ExampleProbe", "ExampleProbe.dll").DefineType("ExampleProbe.Probe", TypeAttributes.Public).CreateType();
            ab.Save("ExampleProbe.dll");
            // The handler is attached before Type.GetType. ExampleProbe is not in Base, so loading
            // it falls through to this handler.
            AppDomain.CurrentDomain.AssemblyResolve += AppDomainUtils.AppDomain_AssemblyResolve;
            // With throwOnError true, a failed resolve throws instead of returning null.
            Type t = Type.GetType("ExampleProbe.Probe, ExampleProbe", true);
            Console.WriteLine("resolved " + t.FullName + " from " + t.Assembly.Location);

            File.WriteAllText(Path.Combine(Base, "old.dll"), "");
            Directory.CreateDirectory(Path.Combine(Base, "old", "sub"));
            // absent.dll names a file that does not exist, and old holds a subfolder, so both
            // deletes are tried on more than an empty case.
            string err = AppDomainUtils.DeleteUnusedFiles(new[] { "old.dll", "absent.dll" }) + AppDomainUtils.DeleteUnusedFolders(new[] { "old" });
            // The example reports success only when both calls return "" and the file and the
            // folder are both gone.
            Console.WriteLine("deleted old.dll and old/: " + (err == "" && !File.Exists(Path.Combine(Base, "old.dll")) && !Directory.Exists(Path.Combine(Base, "old"))));

            Console.WriteLine(".NET 4.8 installed: " + InstallHelper.CheckIsNet4Installed() + ", VC++ 2015-2019 installed: " + InstallHelper.CheckIsVC2017Installed());
            // The installer's download goes through a proxy on this machine that no one listens on.
            string proxy = "http://127.0.0.1:" + FreePort() + "/";
            try
            {
                // Wait wraps the task's failure in an AggregateException, and only its first inner
                // message is printed.
                InstallHelper.CheckDownloadNet4Async(Base, Path.GetTempPath(), false, url => new WebClient { Proxy = new WebProxy(proxy) }, null).Wait();
            }
            catch (AggregateException e)
            {
                Console.WriteLine("download failed:\n" + e.InnerException.Message);
            }
        }

        /// <summary>MELVILIA.Client: the client channel of the config, to a remoting server started here.</summary>
        static void Channel()
        {
            int port = FreePort();
            var server = new TcpServerChannel(new Hashtable { { "name", "example-server" }, { "port", port }, { "bindTo", "127.0.0.1" } }, new BinaryServerFormatterSinkProvider());
            ChannelServices.RegisterChannel(server, false);
            // Singleton mode makes one Echo instance answer every client call.
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(Echo), "echo", WellKnownObjectMode.Singleton);
            Console.WriteLine("remoting server on tcp://127.0.0.1:" + port + "/echo");

            CurrentConfig.LoadConfig("Examples.exe.config");
            MELVILIAEnvironment.CurrEnvironment.Provider.AddSimpleType(typeof(IChannel), typeof(TcpChannel).AssemblyQualifiedName);
            ConfigServer.RegisterChannel();
            // GetChannel gives null unless the config names a channel "example-client", and
            // ch.ChannelName would then throw.
            IChannel ch = ChannelServices.GetChannel("example-client");
            Console.WriteLine("registered channel " + ch.ChannelName + " (" + ch.GetType().Name + "), through WCF: " + MELVILIAEnvironment.CurrEnvironment["useWcfProxy"]);

            // Activator.GetObject only builds a proxy. The server is first contacted when Hello is
            // called.
            var echo = (Echo)Activator.GetObject(typeof(Echo), "tcp://127.0.0.1:" + port + "/echo");
            Console.WriteLine("call: " + echo.Hello("example"));
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. It is released by Stop, so it stays free
            // only until something else takes it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// As a MarshalByRefObject, Echo is reached by remote callers through a proxy, and its methods
    /// run where the server created it.
    /// </summary>
    public class Echo : MarshalByRefObject
    {
        public string Hello(string who) { return "hello " + who + ", " + (RemotingServices.IsTransparentProxy(this) ? "local" : "answered by the server"); }
    }
}
