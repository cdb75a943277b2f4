/*
 * Runs a delegate while timing it and measuring traffic on the first Ethernet adapter, and passes
 * the delegate's result or exception back to the caller. When asked, it writes one INFO line per
 * call. Instance lazily creates a single shared logger.
 */
using LibEdi.Models;
using LibEdi.Service.Models;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace LibEdi
{
	public static class WAFLogger
	{
		public delegate int WAFIntMethod();
		public delegate void WAFMethod();

		private static readonly object _Lock = new object();
		private static IEdiLogger _Instance;
		public static IEdiLogger Instance
		{
			get
			{
				// The null check runs twice, once outside the lock and once inside it, so
				// concurrent first calls create only one logger.
				if (_Instance == null)
				{
					lock (_Lock)
					{
						if (_Instance == null)
							_Instance = new EdiLoggerImpl();
					}
				}

				return _Instance;
			}
		}

		public static void InvokeWithLog(bool logCall, string url, WAFMethod method)
		{
			// Wraps the void delegate so it returns 0, then reuses the int overload.
			InvokeWithLog(logCall, url, () => { method(); return 0; });
		}			

		public static int InvokeWithLog(bool logCall, string url, WAFIntMethod method)
		{
			string str = null;
			Exception exception;
			int res;
			string iface_stat = String.Empty;

			var ethernet = GetEthernetAdapter(out long bytesSent, out long bytesReceived);

			var sw = Stopwatch.StartNew();

			try
			{
				try
				{
					res = method();
					str = "200 OK";
					exception = null;
				}
				finally
				{
					// Runs whether or not the delegate threw, so elapsed time and traffic are
					// measured for failed calls too.
					sw.Stop();
					if (ethernet != null)
					{
						var ethNewStat = ethernet.GetIPv4Statistics();

						bytesSent = ethNewStat.BytesSent - bytesSent;
						bytesReceived = ethNewStat.BytesReceived - bytesReceived;

						// Converts bytes to megabits per second. For example, 1,000,000 bytes in
						// 2000 ms is 8,000,000 bits over 2 s, which divided by 1024 twice gives
						// about 3.81.
						var netSpeed = ((bytesSent + bytesReceived) * 8) / (float)(sw.ElapsedMilliseconds / 1000f) / 1024f / 1024f;

						iface_stat = $"//sent: {bytesSent}B; received: {bytesReceived}B; speed: {netSpeed}Mbps";
					}
				}
			}
			catch (Exception ex)
			{
				exception = ex;
				res = -1;

				if (logCall)
				{
					str = string.Empty;

					// Joins the messages of the exception and all its inner exceptions with
					// commas, outermost first.
					while (ex != null)
					{
						if (str != string.Empty)
							str = str + ", ";

						str = str + ex.Message;
						ex = ex.InnerException;
					}
				}
			}

			if (logCall)
				Instance.Write(EdiLogLevel.INFO, "{0} {1}ms {2} {3}", url, sw.ElapsedMilliseconds, str, iface_stat);
			
			if (exception != null)
				throw exception;
			
			return res;
		}

		/// <summary>
		/// Picks the first Ethernet interface and reads its current IPv4 byte counters. When there
		/// is none, it returns null with zero counters, and no traffic text is logged.
		/// </summary>
		private static NetworkInterface GetEthernetAdapter(out long sent, out long received)
		{
			sent = received = 0;
			NetworkInterface res = null;

			var ifaces = NetworkInterface.GetAllNetworkInterfaces();

			if (ifaces != null)
			{
				foreach (var iface in ifaces)
					if (iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
					{
						res = iface;

						var ipStat = res.GetIPv4Statistics();
						sent = ipStat.BytesSent;
						received = ipStat.BytesReceived;

						break;
					}
			}

			return res;
		}
	}
}
