// Stand-in for the certificate authority's servers and the cloud-key sign-in service (see
// CaServer.cs, CloudKey.cs): started as `mono CaServer.exe [port] [data folder]`, by default on
// 127.0.0.1:9380 with its data in ca/ beside the program.
using System;
using System.IO;
using System.Threading;

namespace CaServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 9380;
			var dir = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ca");
			var server = new Server(port, dir);
			server.Start();
			Console.WriteLine("CA stand-in on " + server.Url);
			new ManualResetEvent(false).WaitOne();
		}
	}
}
