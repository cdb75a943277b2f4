/*
 * Carries .NET Remoting calls over WCF. WcfClientChannel makes, for each remote object URL, a Sink
 * that serializes the call message with BinaryFormatter. The Sink sends the bytes and object URI
 * through an IWcfRemotingProxy and deserializes the answer as the reply. RetryChannelFactory can
 * supply that proxy as a wrapper that recreates the WCF channel and repeats the call after a
 * communication failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace MELVILIA.WcfChannel
{
	/// <summary>
	/// The remote side of the WCF proxy: takes a serialized remoting call for an object URI and
	/// returns the serialized answer.
	/// </summary>
	[ServiceContract]
	public interface IWcfRemotingProxy
	{
		[OperationContract]
		byte[] Invoke(string objectUri, byte[] message);
	}

	/// <summary>Channel factory whose channels retry a call that failed to reach the server.</summary>
	public class RetryChannelFactory<T> : ChannelFactory<T> where T : class
	{
		public RetryChannelFactory(Binding binding, string address)
			: base(binding, new EndpointAddress(address))
		{
		}

		/// <summary>
		/// Counts all attempts, the first included, not only the repeats.
		/// </summary>
		public int RetryCount { get; set; } = 3;

		/// <summary>
		/// Hides the base method, so callers get the retrying wrapper only through a
		/// RetryChannelFactory reference.
		/// </summary>
		public new T CreateChannel()
		{
			if (typeof(T) != typeof(IWcfRemotingProxy))
				return base.CreateChannel();
			// The lambda calls base.CreateChannel, so each retry takes a fresh WCF channel from
			// this factory.
			return (T)(object)new RetryProxy(() => (IWcfRemotingProxy)base.CreateChannel(), RetryCount);
		}

		class RetryProxy : IWcfRemotingProxy
		{
			readonly Func<IWcfRemotingProxy> _Create;
			readonly int _Retries;
			IWcfRemotingProxy _Channel;

			public RetryProxy(Func<IWcfRemotingProxy> create, int retries) { _Create = create; _Retries = retries; }

			public byte[] Invoke(string objectUri, byte[] message)
			{
				// With _Retries 3, tries run for i = 0, 1 and 2. The filter catches the first two
				// CommunicationExceptions, and the third, or any other exception, reaches the
				// caller. A value of 1 or less means no retry.
				for (int i = 0; ; i++)
				{
					try
					{
						// The channel is made lazily and kept for later calls until a failure
						// drops it.
						if (_Channel == null)
							_Channel = _Create();
						return _Channel.Invoke(objectUri, message);
					}
					catch (CommunicationException) when (i + 1 < _Retries)
					{
						// A broken channel is dropped and a new one made for the next try.
						(_Channel as ICommunicationObject)?.Abort();
						_Channel = null;
						Thread.Sleep(100);
					}
				}
			}
		}
	}

	/// <summary>
	/// Remoting client channel that sends each call through the WCF proxy instead of its own
	/// transport; URLs are "wcf://server/objectUri".
	/// </summary>
	public class WcfClientChannel : IChannelSender
	{
		readonly IWcfRemotingProxy _Proxy;
		readonly string _RemoteServer;

		public WcfClientChannel(IWcfRemotingProxy proxy, string remoteServer, IDictionary properties, IClientChannelSinkProvider sinkProvider)
		{
			_Proxy = proxy;
			_RemoteServer = remoteServer;
			// Missing or unparsable properties give the name "wcf" and priority 1.
			ChannelName = properties?["name"] as string ?? "wcf";
			int prio;
			ChannelPriority = properties?["priority"] != null && int.TryParse(properties["priority"].ToString(), out prio) ? prio : 1;
		}

		public string ChannelName { get; }
		public int ChannelPriority { get; }

		public string Parse(string url, out string objectURI)
		{
			objectURI = null;
			if (url == null)
				return null;
			int p = url.IndexOf("://", StringComparison.Ordinal);
			string rest = p < 0 ? url : url.Substring(p + 3);
			int slash = rest.IndexOf('/');
			if (slash < 0)
				return url;
			objectURI = rest.Substring(slash + 1);
			return url.Substring(0, url.Length - objectURI.Length - 1);
		}

		public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
		{
			objectURI = null;
			if (url == null)
				return null;
			// Only the object URI reaches the sink; the server part of the URL is discarded.
			Parse(url, out objectURI);
			return new Sink(_Proxy, objectURI);
		}

		class Sink : IMessageSink
		{
			readonly IWcfRemotingProxy _Proxy;
			readonly string _Uri;

			public Sink(IWcfRemotingProxy proxy, string uri) { _Proxy = proxy; _Uri = uri; }

			public IMessageSink NextSink { get { return null; } }

			public IMessage SyncProcessMessage(IMessage msg)
			{
				try
				{
					// The remoting surrogate selector lets BinaryFormatter write the call
					// message's data.
					var bf = new BinaryFormatter { SurrogateSelector = new RemotingSurrogateSelector() };
					byte[] req;
					using (var ms = new MemoryStream())
					{
						bf.Serialize(ms, msg);
						req = ms.ToArray();
					}
					using (var ms = new MemoryStream(_Proxy.Invoke(_Uri, req)))
						return (IMessage)new BinaryFormatter().Deserialize(ms, null);
				}
				catch (Exception e)
				{
					// Any failure, in serialization or in the proxy call, returns a ReturnMessage
					// carrying the exception, which remoting rethrows to the caller of the proxied
					// method.
					return new ReturnMessage(e, msg as IMethodCallMessage);
				}
			}

			public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
			{
				// Runs the call synchronously on a pool thread and hands the reply, error replies
				// included, to replySink; returning null gives no handle to cancel it.
				ThreadPool.QueueUserWorkItem(_ => replySink?.SyncProcessMessage(SyncProcessMessage(msg)));
				return null;
			}
		}
	}
}
