/*
 * Builds and registers one .NET Remoting client channel from configuration. Channel parameters
 * always come from the current config's Client/Channel/Params, while sinks come from the config
 * the caller selects. WCF proxy mode is taken from a wcfProxy parameter or else from the exe's
 * applicationSettings, and is kept only for a non-local provider with a remote server. In WCF mode
 * no sinks are loaded and the channel wraps a retrying WCF proxy.
 */
using System;
using System.Runtime.Remoting.Channels;
using System.Collections;
using MELVILIA.Config;
using System.Xml;
using MELVILIA.WcfChannel;
using System.ServiceModel;
using System.Configuration;

namespace MELVILIA.Client
{
	public abstract class ConfigServer
	{
		public static void RegisterChannel()
		{
			RegisterChannel(false, null);
		}

		/// <summary>
		/// useClientConfig takes precedence and filenameConfig is then not read; a null
		/// filenameConfig selects the current config.
		/// </summary>
		public static void RegisterChannel(bool useClientConfig, string filenameConfig)
		{
			System.Collections.Hashtable properties = new System.Collections.Hashtable();
			foreach (XmlNode param in MELVILIA.Config.CurrentConfig.Config.GetNode("Client/Channel/Params/Param")) {
				// A later Param with the same name overwrites an earlier one.
				properties[param.Attributes["name"].Value]=param.Attributes["value"].Value;
			}

			IClientChannelSinkProvider providerChain = null;
			IClientChannelSinkProvider lastProvider = null;

			MELVILIA.Config.AppConfig tmpConfig;
			if(useClientConfig)
			{
				tmpConfig = new MELVILIA.Config.AppConfig("ezvit.exe.config");
				// These fixed values replace any Params of the same key on the client config path.
				properties["name"] = "client-to-main-channel";
				properties["priority"] = "-1";
				properties["listen"] = "false";
			}
			else if(filenameConfig == null) 
				tmpConfig = MELVILIA.Config.CurrentConfig.Config;
			else
				tmpConfig = new MELVILIA.Config.AppConfig(filenameConfig, true);

			bool useWcfProxy = false;
			string wcfBinding = null, wcfHttpProxy = null;
			// The exe settings are read only when the key is absent, so a wcfProxy of "false" here
			// also stops that lookup.
			if (properties.ContainsKey("wcfProxy"))
			{
				// wcf proxy is specified in channel parameters
				string val = properties["wcfProxy"].ToString();
				// Any value other than empty, "0" or case-insensitive "false" enables the proxy,
				// e.g. "1" or "yes".
				if (!string.IsNullOrEmpty(val) && string.Compare(val, "0") != 0 && string.Compare(val, "false", StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					useWcfProxy = true;

					if (properties.ContainsKey("wcfBinding"))
						wcfBinding = properties["wcfBinding"].ToString().ToLower();
					if (string.IsNullOrEmpty(wcfBinding))
						wcfBinding = "tcp";

					if (properties.ContainsKey("wcfHttpProxy"))
						wcfHttpProxy = properties["wcfHttpProxy"].ToString().ToLower();
				}
			}
			else if (!MELVILIAEnvironment.CurrEnvironment.Provider.OnlyLocal)
			{
				// try to read wcf proxy params from the application's exe config
				try
				{
					var clientConfGroup = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None)?.GetSectionGroup("applicationSettings");
					ClientSettingsSection clientConf = null;
					if (clientConfGroup != null)
					{
						// Only the first ClientSettingsSection in the group is used.
						foreach (var s in clientConfGroup.Sections)
						{
							clientConf = s as ClientSettingsSection;
							if (clientConf != null)
								break;
						}
					}
					if (clientConf != null)
					{
						var val = clientConf.Settings.Get("wcfProxy")?.Value?.ValueXml?.InnerText;
						if (!string.IsNullOrEmpty(val) && string.Compare(val, "0") != 0 && string.Compare(val, "false", StringComparison.InvariantCultureIgnoreCase) != 0)
						{
							useWcfProxy = true;

							val = clientConf.Settings.Get("Protocol")?.Value?.ValueXml?.InnerText;
							// As in the params path, this value is lowercased and a missing or
							// empty Protocol falls back to tcp.
							wcfBinding = string.IsNullOrEmpty(val) ? "tcp" : val.ToLower();

							val = clientConf.Settings.Get("wcfHttpProxy")?.Value?.ValueXml?.InnerText;
							wcfHttpProxy = val;
						}
					}
				}
				catch { }
			}

			// A flag from either source is cleared when OnlyLocal is set or remote_server is
			// missing or empty, so the remoting channel is built instead.
			if (useWcfProxy)
			{
				// wcf proxy is only used with a remote server
				useWcfProxy = !MELVILIAEnvironment.CurrEnvironment.Provider.OnlyLocal && !string.IsNullOrEmpty(MELVILIAEnvironment.CurrEnvironment["remote_server"]?.ToString());
			}

			if (!useWcfProxy) {
				foreach(XmlNode sinkNode in tmpConfig.GetNode("Client/Channel/Sinks/Sink")) {
					IClientChannelSinkProvider p = 
						MELVILIAEnvironment.CurrEnvironment.Provider.GetObject(sinkNode.Attributes["name"].Value) as IClientChannelSinkProvider;

					// The first provider heads the chain and each later one is linked through
					// Next, so the chain follows the order of the Sink elements.
					if(providerChain == null) {
						providerChain = p;
					}
            
					if(lastProvider == null) {
						lastProvider = p;
					} else {
						lastProvider.Next = p;
						lastProvider = lastProvider.Next;
					}
				}
			}

			// Stored even when false, so other code can read the mode that was chosen.
			MELVILIAEnvironment.CurrEnvironment["useWcfProxy"] = useWcfProxy;

			IChannel myChannel;
			if (useWcfProxy) {
				myChannel = 
					SetupWcfProxy(wcfBinding, MELVILIAEnvironment.CurrEnvironment["remote_server"]?.ToString(), wcfHttpProxy, 
						properties, providerChain);
			} else
				myChannel = 
					MELVILIAEnvironment.CurrEnvironment.Provider.GetObject(typeof(IChannel), 
						properties, providerChain, null ) as IChannel;

			ChannelServices.RegisterChannel(myChannel, false);
		}
		/// <summary>
		/// The channel is registered first, and only then is mainServiceAddr recorded on the
		/// provider.
		/// </summary>
		public static void RegisterChannelToMain(string filenameConfig, string mainServiceAddr)
		{
			RegisterChannel(false, filenameConfig);
			MELVILIAEnvironment.CurrEnvironment.Provider.MainServiceAddr = mainServiceAddr;
		}

		private static IChannel SetupWcfProxy(string binding, string remoteServer, string httpProxy, IDictionary properties, IClientChannelSinkProvider sinkProvider)
		{
			System.ServiceModel.Channels.Binding wcfBinding;
			string addrPrefix;
			// RegisterChannel lowercases the binding, so "TCP" in config matches "tcp" here; an
			// unlisted value throws.
			switch (binding)
			{
				case "tcp":
					addrPrefix = "net.tcp://";
					// int.MaxValue lifts the default limit on received message size.
					wcfBinding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };
					break;
				case "http":
					addrPrefix = "http://";
					var wcfHttpBinding = new NetHttpBinding(BasicHttpSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MessageEncoding = NetHttpMessageEncoding.Binary };
					if (!string.IsNullOrEmpty(httpProxy))
					{
						// An explicit proxy replaces the system default one; the value must form a
						// valid absolute Uri or this throws.
						wcfHttpBinding.ProxyAddress = new Uri(httpProxy);
						wcfHttpBinding.UseDefaultWebProxy = false;
					}
					wcfBinding = wcfHttpBinding;
					break;
				case "https":
					addrPrefix = "https://";
					// The https binding uses transport security and ignores httpProxy.
					wcfBinding = new NetHttpsBinding(BasicHttpsSecurityMode.Transport) { MaxReceivedMessageSize = int.MaxValue, MessageEncoding = NetHttpMessageEncoding.Binary };
					break;
				default:
					throw new Exception("Unknown wcf proxy binding: " + binding);
			}
			var addr = addrPrefix + remoteServer + "/wcfremoteproxy";
			var cf = new RetryChannelFactory<IWcfRemotingProxy>(wcfBinding, addr);
			// sinkProvider is always null here because sinks are loaded only when WCF mode is off.
			return new WcfClientChannel(cf.CreateChannel(), remoteServer, properties, sinkProvider);
		}
	}
}
