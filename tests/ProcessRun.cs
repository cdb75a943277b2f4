using System;
using System.Diagnostics;
using System.IO;

// The library keeps its settings in statics (Cfg), so tests that set them run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Runs a program of the build under Mono in a folder of its own, as a user starts it.</summary>
    static class ProcessRun
    {
        /// <summary>A loopback port that no one listens on now.</summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "edi-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string CopyExe(Type typeInExe, string dir)
        {
            var src = typeInExe.Assembly.Location;
            var dst = Path.Combine(dir, Path.GetFileName(src));
            File.Copy(src, dst, true);
            return dst;
        }

        public static int Mono(string exe, string args = "")
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                if (!p.WaitForExit(60000)) { p.Kill(); throw new TimeoutException(exe); }
                return p.ExitCode;
            }
        }
    }
}
