/*
 * Checks that ConfigServer.RegisterChannel builds and registers the client channel described in a
 * MELVILIA config file, and that calls through it reach a remoting server on loopback. The server
 * channel and a singleton Echo service are registered first. The config is then loaded and
 * IChannel is mapped to TcpChannel in the environment's provider. Only then are the client channel
 * registered and the call made.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using MELVILIA.Client;
using MELVILIA.Config;
using Xunit;

namespace Tests.Libraries
{
    /// <summary>MELVILIA.Client: the client channel of the config, to a remoting server on loopback.</summary>
    public class ClientChannelTests
    {
        /// <summary>
        /// Because it derives from MarshalByRefObject, clients get a proxy to the server's single
        /// instance rather than a copy.
        /// </summary>
        public class Echo : MarshalByRefObject
        {
            public string Hello(string who) { return "hello " + who; }
        }

        [Fact]
        public void ChannelOfTheConfigCarriesCallsToTheServer()
        {
            int port = ProcessRun.FreePort();
            // The server binds to loopback only, on a free port chosen at runtime.
            var server = new TcpServerChannel(new Hashtable { { "name", "test-server" }, { "port", port }, { "bindTo", "127.0.0.1" } }, new BinaryServerFormatterSinkProvider());
            ChannelServices.RegisterChannel(server, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(Echo), "echo", WellKnownObjectMode.Singleton);
            string file = Path.Combine(ProcessRun.NewFolder(), "client.config");
            // Two params are named "name"; the assertion below requires the channel to be called
            // test-client, so the later param is the one that counts.
            File.WriteAllText(file, "<MELVILIA><Client><Channel><Params><Param name='name' value='x'/><Param name='name' value='test-client'/></Params>"
                + "<Sinks><Sink name='System.Runtime.Remoting.Channels.BinaryClientFormatterSinkProvider, System.Runtime.Remoting'/></Sinks></Channel></Client></MELVILIA>");
            CurrentConfig.LoadConfigFullPath(file);
            // Tells the environment's provider which concrete type to use for IChannel; the
            // assertion below expects exactly that type.
            MELVILIAEnvironment.CurrEnvironment.Provider.AddSimpleType(typeof(IChannel), typeof(TcpChannel).AssemblyQualifiedName);
            try
            {
                ConfigServer.RegisterChannel();
                Assert.IsType<TcpChannel>(ChannelServices.GetChannel("test-client"));
                Assert.Equal(false, MELVILIAEnvironment.CurrEnvironment["useWcfProxy"]);
                var echo = (Echo)Activator.GetObject(typeof(Echo), "tcp://127.0.0.1:" + port + "/echo");
                Assert.True(RemotingServices.IsTransparentProxy(echo));
                Assert.Equal("hello test", echo.Hello("test"));
            }
            finally
            {
                // Remoting channels are process-wide, so both are unregistered whether or not the
                // test passed; a leftover name or port would clash with later tests.
                foreach (string name in new[] { "test-client", "test-server" })
                    if (ChannelServices.GetChannel(name) != null)
                        ChannelServices.UnregisterChannel(ChannelServices.GetChannel(name));
            }
        }
    }
}
