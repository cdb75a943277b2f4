/*
 * Gets the Visual C++ runtime and .NET Framework 4.8 ready for the application. It reads the
 * registry to see whether they are installed, looks for their installer files in a redist folder
 * under the program or app-data directory, downloads missing ones there on a background task, runs
 * them silently with elevation and turns their exit codes into user messages. The setup methods
 * read only files already on disk, so a download must finish before them, and the exit-code
 * checkers expect the values the setup methods return, including -1 for failure to run.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace MELVILIA.Config
{
	public static class InstallHelper
	{
		/// <summary>
		/// Called after each written block with bytes so far and the total from Content-Length,
		/// which is -1 when the server sent none.
		/// </summary>
		public delegate void DownloadProgressDelegate(int current, int total);
		/// <summary>
		/// Supplies the WebClient for a URL so the caller can configure it; DownloadFile disposes
		/// it after the read.
		/// </summary>
		public delegate WebClient RecolveWebClientDelegate(string url);
		/// <summary>
		/// Relative path joined to a base directory; installers are looked for here under both the
		/// program and the app-data directory.
		/// </summary>
		public const string RedistDir = @"install\Redist";
		/// <summary>
		/// These file names are shared by the download, availability and setup methods, so each
		/// name must match across all of them.
		/// </summary>
		public const string VC2017x86File = "vc_redist.x86.exe";
		private const string VC2017x86Url = @"https://aka.ms/vs/16/release/vc_redist.x86.exe";
		public const string VC2017x64File = "vc_redist.x64.exe";
		private const string VC2017x64Url = @"https://aka.ms/vs/16/release/vc_redist.x64.exe";
		public const string Net48File = "ndp48-x86-x64-allos-enu.exe";
		private const string Net48Url = @"https://go.microsoft.com/fwlink/?linkid=2088631";
		
		/// <summary>
		/// Creates the folder only when asked, so availability checks never create directories.
		/// </summary>
		private static string GetRedistDir(string baseDir, bool createIfNot = false)
		{
			string path = Path.Combine(baseDir, RedistDir);
			if (createIfNot && !Directory.Exists(path))
				Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Picks the installer for the current process bitness, x86 when IntPtr.Size is 4 and x64
		/// otherwise; a null baseDir falls back to the application base directory.
		/// </summary>
		private static string GetVC2017Dist(string baseDir)
		{
			baseDir = baseDir ?? AppDomain.CurrentDomain.BaseDirectory;
			return Path.Combine(GetRedistDir(baseDir), IntPtr.Size == 4 ? VC2017x86File : VC2017x64File);
		}

		private static string GetVC2017x86Dist(string baseDir)
		{
			baseDir = baseDir ?? AppDomain.CurrentDomain.BaseDirectory;
			return Path.Combine(GetRedistDir(baseDir), VC2017x86File);
		}

		/// <summary>
		/// Creates the redist folder under baseDir if needed and overwrites any existing file of
		/// that name.
		/// </summary>
		public static void SaveRedistFile(string baseDir, string fileName, byte[] data)
		{
			fileName = Path.Combine(GetRedistDir(baseDir, true), fileName);
			using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			{
				fs.Write(data, 0, data.Length);
			}
		}

		/// <summary>
		/// True when the bitness-matched installer exists under either directory.
		/// </summary>
		public static bool CheckVC2017Available(string prgDir, string appDataDir)
		{
			return File.Exists(GetVC2017Dist(prgDir)) || File.Exists(GetVC2017Dist(appDataDir));
		}

		public static bool CheckVC2017x86Available(string prgDir, string appDataDir)
		{
			return File.Exists(GetVC2017x86Dist(prgDir)) || File.Exists(GetVC2017x86Dist(appDataDir));
		}

		/// <summary>
		/// Streams url into fileName in the redist folder under appDataDir through a ".tmp" file,
		/// so a partial download is not left under the final name; returns the final path.
		/// </summary>
		private static string DownloadFile(string url, string appDataDir, string fileName, string packageName,
			bool is1C, RecolveWebClientDelegate recolveWebClientDelegate, DownloadProgressDelegate downloadProgressDelegate)
		{
			string redistDir = GetRedistDir(appDataDir, true);
			string dist = Path.Combine(redistDir, fileName);
			// The temp file sits beside the final one, so the later move stays within one folder.
			string tmp = Path.Combine(redistDir, fileName) + ".tmp";
			using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
			{
				try
				{
					// Response headers are read only after OpenRead, because they are filled once
					// the response arrives.
					using (var wc = recolveWebClientDelegate(url))
					{
						using (var ws = wc.OpenRead(url))
						{
							var data = new byte[65535];
							int total;
							// A missing or non-numeric Content-Length makes total -1, and the loop
							// then reads until the stream ends.
							if (!int.TryParse(wc.ResponseHeaders.Get("Content-Length"), out total))
							{
								total = -1;
							}
							int current = 0, block;
							// With a known total, reading stops once current reaches it, e.g.
							// total 100000 needs at least two reads since each returns at most
							// 65535 bytes; a zero-byte read ends the loop either way.
							while (current < total || total < 0)
							{
								block = ws.Read(data, 0, data.Length);
								if (block == 0)
									break;
								f.Write(data, 0, block);
								current += block;
								if (downloadProgressDelegate != null)
								{
									downloadProgressDelegate.Invoke(current, total);
								}
							}
						}
					}
					// An older file under the final name is removed first because File.Move fails
					// when the target exists.
					if (File.Exists(dist))
					{
						File.Delete(dist);
					}
					// The temp stream is closed before the move, since its open handle would block
					// the rename.
					f.Close();
					File.Move(tmp, dist);
				}
				catch (Exception ex)
				{
					// On failure the temp file is closed and deleted on a best-effort basis, then
					// a plain Exception is thrown whose message is the text from
					// FormatDownloadException, with the original messages inside that text rather
					// than as InnerException.
					f.Close();
					if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
					throw new Exception(FormatDownloadException(packageName, ex, is1C));
				}
			}
			return dist;
		}

		/// <summary>
		/// Builds a multi-line message: the package name twice, a contact line chosen by is1C and
		/// otherwise by OS major version 6 or higher, a blank line, then the message of e and of
		/// each inner exception in order; returns null for a null exception.
		/// </summary>
		public static string FormatDownloadException(string packageName, Exception e, bool is1C)
		{
			if (e == null)
			{
				return null;
			}
			StringBuilder sb = new StringBuilder();
			sb.Append("Під час встановлення пакета ");
			sb.Append(packageName);
			sb.AppendLine(" виникла помилка.");
			sb.Append("Для коректної роботи необхідно встановити пакет ");
			sb.Append(packageName);
			sb.AppendLine(".");
			if (is1C)
			{
				sb.AppendLine("Зверніться до адміністратора або зателефонуйте до технічної підтримки.");
			}
			else if (Environment.OSVersion.Version.Major >= 6)
			{
				sb.AppendLine("Зверніться до адміністратора або до організації, що вас обслуговує");
			}
			else
			{
				sb.AppendLine("Зверніться до адміністратора або зателефонуйте за номером телефону 555-01-23");
			}
			sb.AppendLine();
			while (e != null)
			{
				sb.AppendLine(e.Message);
				e = e.InnerException;
			}
			return sb.ToString();
		}

		/// <summary>
		/// Runs on a task from the default factory: returns true at once if the bitness-matched
		/// installer is on disk, otherwise downloads into appDataDir, or prgDir when appDataDir is
		/// empty, and returns whether the matched file is now present. A failed download faults the
		/// task with the formatted message.
		/// </summary>
		public static Task<bool> CheckDownloadVC2017Async(string prgDir, string appDataDir, bool is1C, RecolveWebClientDelegate recolveWebClientDelegate, DownloadProgressDelegate downloadProgressDelegate)
		{
			return Task.Factory.StartNew<bool>(() =>
			{
				if (InstallHelper.CheckVC2017Available(prgDir, appDataDir))
				{
					return true;
				}
				// Both architectures are fetched, x64 first; if the x64 download throws, the x86
				// one is not attempted.
				DownloadFile(VC2017x64Url, String.IsNullOrEmpty(appDataDir) ? prgDir : appDataDir, VC2017x64File,
					"Microsoft Visual C++ 2015-2019", is1C, recolveWebClientDelegate, downloadProgressDelegate);
				DownloadFile(VC2017x86Url, String.IsNullOrEmpty(appDataDir) ? prgDir : appDataDir, VC2017x86File,
					"Microsoft Visual C++ 2015-2019", is1C, recolveWebClientDelegate, downloadProgressDelegate);
				return InstallHelper.CheckVC2017Available(prgDir, appDataDir);
			});
		}

		/// <summary>
		/// Accepts either the 2017 bundle keys or the 2015-2019 runtime-minimum key for the process
		/// bitness.
		/// </summary>
		public static bool CheckIsVC2017Installed()
		{
			if (IntPtr.Size == 4)
			{
				return RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2017x86) ||
					RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015to2019x86);
			}
			else
			{
				return RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2017x64) ||
					RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015to2019x64);
			}
		}

		/// <summary>
		/// Checks the x86 runtime whatever the process bitness.
		/// </summary>
		public static bool CheckIsVC2017x86Installed()
		{
			return RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2017x86) ||
					RedistributablePackage.IsInstalled(RedistributablePackageVersion.VC2015to2019x86);
		}
		
		/// <summary>
		/// Runs the bitness-matched installer when forCurArch is set and, in a 64-bit process with
		/// additional set, the x86 one too, each with "/q /norestart" and the runas verb, waiting
		/// for each to exit. Returns -1 when nothing ran or starting or waiting threw, e.g. a
		/// declined elevation prompt.
		/// </summary>
		public static long SetupVC2017(string prgDir, string appDataDir, bool forCurArch, bool additional)
		{
			int exitCode = -1;
			string filename;
			// The program directory takes precedence; the app-data copy is used only when the
			// first file is absent.
			filename = GetVC2017Dist(prgDir);
			if (!File.Exists(filename))
			{
				filename = GetVC2017Dist(appDataDir);
			}
			try
			{
				if (forCurArch)
				{
					var psi = new System.Diagnostics.ProcessStartInfo(filename, "/q /norestart");
					psi.UseShellExecute = true;
					psi.Verb = "runas";
					using (var p = System.Diagnostics.Process.Start(psi))
					{
						p.WaitForExit();
						exitCode = p.ExitCode;
					}
				}
				// In a 32-bit process the matched installer already is x86, so the second run is
				// skipped.
				if(IntPtr.Size == 8 && additional)
				{
					// The x86 installer is looked up the same way, program directory first.
					filename = GetVC2017x86Dist(prgDir);
					if (!File.Exists(filename))
					{
						filename = GetVC2017x86Dist(appDataDir);
					}
					var psi = new System.Diagnostics.ProcessStartInfo(filename, "/q /norestart");
					psi.UseShellExecute = true;
					psi.Verb = "runas";
					using (var p = System.Diagnostics.Process.Start(psi))
					{
						p.WaitForExit();
						// Merges the two exit codes: the x86 result is kept when only x86 ran,
						// when the first returned 0, or when the first returned 1641 or 3010 and
						// x86 returned non-zero. E.g. first 3010, x86 0 keeps 3010; first 0, x86
						// 3010 gives 3010; first 1, x86 0 keeps 1.
						if (!forCurArch || exitCode == 0 || (p.ExitCode != 0 && (exitCode == 1641 || exitCode == 3010)))
							exitCode = p.ExitCode;
					}
				}
				// With forCurArch unset and no x86 run, exitCode is still -1.
				return exitCode;
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// Returns true with a null message for 0 and true with a reboot notice for 1641 or 3010;
		/// any other code, including -1 from SetupVC2017, returns false with a message naming the
		/// code, an insufficient-rights note for 5, and a contact line chosen the same way as in
		/// FormatDownloadException.
		/// </summary>
		public static bool CheckSetupVC2017ExitCode(long exitCode, bool is1C, out string errMessage)
		{
			if (exitCode == 0)
			{
				errMessage = null;
				return true;
			}
			string reason = String.Empty;
			switch (exitCode)
			{
				case 5:
					reason = ", недостатньо прав для встановлення";
					break;
				case 1641:
				case 3010:
					errMessage = "Встановлено пакет Microsoft Visual C++\nДля застосування змін необхідно перезавантажити систему.";
					return true;
			}
			if (is1C)
			{
				errMessage = "Під час встановлення пакета Microsoft Visual C++ виникла помилка: " +
					exitCode + reason + "\n" +
					"Для коректної роботи необхідно встановити пакет Microsoft Visual C++ 2017.\n" +
					"Зверніться до адміністратора.";
			}
			else if (Environment.OSVersion.Version.Major >= 6)
			{
				errMessage = "Під час встановлення пакета Microsoft Visual C++ виникла помилка: " +
					exitCode + reason + "\n" +
					"Для коректної роботи необхідно встановити пакет Microsoft Visual C++ 2017.\n" +
					"Зверніться до адміністратора або до організації, що вас обслуговує";
			}
			else
			{
				errMessage = "Під час встановлення пакета Microsoft Visual C++ виникла помилка: " +
					exitCode + reason + "\n" +
					"Для коректної роботи необхідно встановити пакет Microsoft Visual C++ 2017.\n" +
					"Зверніться до адміністратора або зателефонуйте за номером телефону 555-01-23";
			}
			return false;
		}

		/// <summary>
		/// One installer file serves both architectures; a null baseDir falls back to the
		/// application base directory.
		/// </summary>
		public static string GetNet4Dist(string baseDir)
		{
			baseDir = baseDir ?? AppDomain.CurrentDomain.BaseDirectory;
			return Path.Combine(baseDir, GetRedistDir(baseDir), Net48File);
		}

		/// <summary>
		/// True when the installer exists under either directory, program directory checked first.
		/// </summary>
		public static bool CheckNet4Available(string baseDir, string appDataDir)
		{
			return File.Exists(GetNet4Dist(baseDir)) || File.Exists(GetNet4Dist(appDataDir));
		}

		/// <summary>
		/// Same flow as CheckDownloadVC2017Async with a single download; a failed download faults
		/// the returned task.
		/// </summary>
		public static Task<bool> CheckDownloadNet4Async(string prgDir, string appDataDir, bool is1C, RecolveWebClientDelegate recolveWebClientDelegate, DownloadProgressDelegate downloadProgressDelegate)
		{
			return Task.Factory.StartNew<bool>(() =>
			{
				if (CheckNet4Available(prgDir, appDataDir))
				{
					return true;
				}
				DownloadFile(Net48Url, String.IsNullOrEmpty(appDataDir) ? prgDir : appDataDir, Net48File, ".Net Framework 4.8", is1C, recolveWebClientDelegate, downloadProgressDelegate);
				return CheckNet4Available(prgDir, appDataDir);
			});
		}

		/// <summary>
		/// Returns true only when the v4 Full key, or the Client key if Full is missing, has
		/// Install equal to 1 and Release at least 528040; a missing key or value, or any registry
		/// error, gives false.
		/// </summary>
		public static bool CheckIsNet4Installed()
		{
			try
			{
				//If the HKLM\\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full registry key does NOT exist, then it is .NET Framework 4.0 Client Profile.
				RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false);
				//If the HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client registry key exists, then this is .NET Framework 4.0 Client Profile.
				if (ndpKey == null)
				{
					ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Client", false);
				}
				if (ndpKey != null)
				{
					try
					{
						object installValue = ndpKey.GetValue("Install");
						long _value;
						// Install is converted through ToString, so both DWORD and string values
						// parse.
						if (installValue != null && long.TryParse(installValue.ToString(), out _value) && _value == 1)
						{
							//48.0	528449	Windows 10 May 2020 Update, Windows 10 October 2020 Update, Windows 10 November 2021 Update (21H2), Windows 10 November 2022 Update (22H2), Windows 11, Windows 11 2022 Update (22H2), Windows Server 2022, Windows Server, version 20H2; and all later versions
							//528440	Windows 10 May 2020 Update, Windows 10 October 2020 Update, Windows 10 November 2021 Update (21H2), Windows 10 November 2022 Update (22H2), Windows 11, Windows 11 2022 Update (22H2), and Windows Server, version 20H2 and all later versions.	
							//528372	Windows 10 May 2019 Update, Windows 10 November 2019 Update, and Windows 10 May 2020 Update.	
							//528049	Windows 10 May 2019 Update, Windows 10 November 2019 Update, and Windows 10 May 2020 Update.	
							//528040	Windows 10, version 1903, Windows 10, version 1909, Windows 10, version 2004	
							//528049	Windows 10 May 2019 Update, Windows 10 November 2019 Update, and Windows 10 May 2020 Update.	
							//528040	Windows 10, version 1903, and Windows 10, version 1909	
							object releaseValue = ndpKey.GetValue("Release");
							// 528040 is the lowest release listed above, so each listed entry
							// passes; a missing Release throws on ToString and the outer catch
							// returns false.
							if (long.TryParse(releaseValue.ToString(), out _value) && _value >= 528040)
							{
								return true;
							}
						}
					}
					finally
					{
						// Closes the opened key on every path out of the inner try, including the
						// early return.
						ndpKey.Close();
					}
				}
			}
			catch
			{
			}
			return false;
		}

		/// <summary>
		/// Prefers the program-directory installer, runs it with "/q /norestart" elevated, and
		/// returns its exit code, or -1 if starting or waiting throws.
		/// </summary>
		public static long SetupNet4(string prgDir, string appDataDir)
		{
			string filename = GetNet4Dist(prgDir);
			if (!File.Exists(filename))
			{
				filename = GetNet4Dist(appDataDir);
			}
			try
			{
				var psi = new System.Diagnostics.ProcessStartInfo(filename, "/q /norestart");
				psi.UseShellExecute = true;
				psi.Verb = "runas";
				using (var p = System.Diagnostics.Process.Start(psi))
				{
					p.WaitForExit();
					return p.ExitCode;
				}
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// Same mapping as CheckSetupVC2017ExitCode with .NET Framework wording.
		/// </summary>
		public static bool CheckSetupNet4ExitCode(long exitCode, bool is1C, out string errMessage)
		{
			if (exitCode == 0)
			{
				errMessage = null;
				return true;
			}
			string reason = String.Empty;
			switch (exitCode)
			{
				case 5:
					reason = ", недостатньо прав для встановлення";
					break;
				case 1641:
				case 3010:
					errMessage = "Встановлено компонент .Net Framework 4.8\nДля застосування змін необхідно перезавантажити систему.";
					return true;
			}
			if (is1C)
			{
				errMessage = "Під час встановлення .Net Framework 4.8 виникла помилка: " +
					exitCode + reason + "\n" +
					"Для коректної роботи необхідно встановити компонент .Net Framework версії 4.8.\n" +
					"Зверніться до адміністратора.";
			}
			else if (Environment.OSVersion.Version.Major >= 6)
			{
				errMessage = "Під час встановлення .Net Framework 4.8 виникла помилка: " +
					exitCode + reason + "\n" +
					"Для коректної роботи необхідно встановити компонент .Net Framework версії 4.8.\n" +
					"Зверніться до адміністратора або до організації, що вас обслуговує";
			}
			else
			{
				errMessage = "Під час встановлення .Net Framework 4.8 виникла помилка: " +
					exitCode + reason + "\n" +
					"Для коректної роботи необхідно встановити компонент .Net Framework версії 4.8.\n" +
					"Зверніться до адміністратора або зателефонуйте за номером (000) 555-01-23";
			}
			return false;
		}
		

		/// <summary>
		/// Registry probes for installed Visual C++ runtimes; each case gives false when its key is
		/// absent, and the catch turns any registry, cast or null error into false.
		/// </summary>
		private static class RedistributablePackage
		{
			/// <summary>
			/// Checks to see if the specified redistributable is installed. Does not guarantee
			/// that is it the latest version. But at least it is installed.
			/// </summary>
			public static bool IsInstalled(RedistributablePackageVersion redistributableVersion)
			{
				try
				{
					switch (redistributableVersion)
					{
					case RedistributablePackageVersion.VC2005x86:
							var vcMinimum2005rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\c1c4f01781cc94c4c8fb1542c0981a2a", false);
							if (vcMinimum2005rootKey == null)
							{
								return false;
							}
							// These product keys are read as a DWORD Version; a value of another
							// type makes the cast throw, which the catch reports as not installed.
							if ((int)vcMinimum2005rootKey.GetValue("Version") > 1)
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2005x64:
							var vcMinimum2005rootKey64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\1af2a8da7e60d0b429d7e6453b3d0182", false);
							if (vcMinimum2005rootKey64 == null)
							{
								return false;
							}
							if ((int)vcMinimum2005rootKey64.GetValue("Version") > 1)
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2008x86:
							var vcMinimum2008rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\6E815EB96CCE9A53884E7857C57002F0", false);
							if (vcMinimum2008rootKey == null)
							{
								return false;
							}
							if ((int)vcMinimum2008rootKey.GetValue("Version") > 1)
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2008x64:
							var vcMinimum2008rootKey64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\67D6ECF5CD5FBA732B8B22BAC8DE1B4D", false);
							if (vcMinimum2008rootKey64 == null)
							{
								return false;
							}
							if ((int)vcMinimum2008rootKey64.GetValue("Version") > 1)
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2010x86:
							var vcMinimum2010rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\1D5E3C0FEDA1E123187686FED06E995A", false);
							if (vcMinimum2010rootKey == null)
							{
								return false;
							}
							if ((int)vcMinimum2010rootKey.GetValue("Version") > 1)
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2010x64:
							var vcMinimum2010rootKey64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Products\1926E8D15D0BCE53481466615F760A7F", false);
							if (vcMinimum2010rootKey64 == null)
							{
								return false;
							}
							if ((int)vcMinimum2010rootKey64.GetValue("Version") > 1)
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2012x86:
							var vcMinimum2012rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\{33d1fd90-4274-48a1-9bc1-97e33d9c2d6f}", false);
							if (vcMinimum2012rootKey == null)
							{
								return false;
							}
							// These dependency keys hold Version as a string, and only its
							// major-version prefix is compared, e.g. a value beginning "11."
							// passes.
							if (((string)vcMinimum2012rootKey.GetValue("Version")).StartsWith("11"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2012x64:
							var vcMinimum2012rootKey64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\{ca67548a-5ebe-413a-b50c-4b9ceb6d66c6}", false);
							if (vcMinimum2012rootKey64 == null)
							{
								return false;
							}
							if (((string)vcMinimum2012rootKey64.GetValue("Version")).StartsWith("11"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2013x86:
							var vcMinimum2013rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\{f65db027-aff3-4070-886a-0d87064aabb1}", false);
							if (vcMinimum2013rootKey == null)
							{
								return false;
							}
							if (((string)vcMinimum2013rootKey.GetValue("Version")).StartsWith("12"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2013x64:
							var vcMinimum2013rootKey64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\{050d4fc8-5d48-4b8f-8972-47c82c46020f}", false);
							if (vcMinimum2013rootKey64 == null)
							{
								return false;
							}
							if (((string)vcMinimum2013rootKey64.GetValue("Version")).StartsWith("12"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2015x86:
							var vcMinimum2015x86rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\{e2803110-78b3-4664-a479-3611a381656a}", false);
							if (vcMinimum2015x86rootKey == null)
							{
								return false;
							}
							if (((string)vcMinimum2015x86rootKey.GetValue("Version")).StartsWith("14"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2015x64:
							var vcMinimum2015x64rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Installer\Dependencies\{d992c12e-cab2-426f-bde3-fb8c53950b0d}", false);
							if (vcMinimum2015x64rootKey == null)
							{
								return false;
							}
							if (((string)vcMinimum2015x64rootKey.GetValue("Version")).StartsWith("14"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2017x86:
							// Candidate keys are tried in order: the first present key whose
							// Version starts with "14" gives true, but a present key with no
							// Version returns false at once without trying the rest.
							var vc2017x86keys = new System.Collections.Generic.List<string>();
							vc2017x86keys.Add(@"Installer\Dependencies\,,x86,14.0,bundle");
							vc2017x86keys.Add(@"Installer\Dependencies\VC,redist.x86,x86,14.16,bundle");
							foreach (var key in vc2017x86keys)
							{
								var vc2017x86rootKey = Registry.ClassesRoot.OpenSubKey(key, false);
								if (vc2017x86rootKey != null)
								{
									var vcMinimum2017x86rootKeyVer = vc2017x86rootKey.GetValue("Version");
									if (vcMinimum2017x86rootKeyVer == null)
									{
										return false;
									}
									if (((string)vcMinimum2017x86rootKeyVer).StartsWith("14"))
									{
										return true;
									}
								}
							}
							break;
						case RedistributablePackageVersion.VC2017x64:
							var vc2017x64keys = new System.Collections.Generic.List<string>();
							vc2017x64keys.Add(@"Installer\Dependencies\,,amd64,14.0,bundle");
							vc2017x64keys.Add(@"Installer\Dependencies\VC,redist.x64,amd64,14.16,bundle");
							foreach (var key in vc2017x64keys)
							{
								var vc2017x64rootKey = Registry.ClassesRoot.OpenSubKey(key, false);
								if (vc2017x64rootKey != null)
								{
									var vcMinimum2017x64rootKeyVer = vc2017x64rootKey.GetValue("Version");
									if (vcMinimum2017x64rootKeyVer == null)
									{
										return false;
									}
									if (((string)vcMinimum2017x64rootKeyVer).StartsWith("14"))
									{
										return true;
									}
								}
							}
							break;
						case RedistributablePackageVersion.VC2015to2019x86:
							// Opens the 32-bit registry view explicitly so the x86 runtime is
							// found from a 64-bit process too; the x64 case uses the process's
							// default view.
							var vc2015to2019x86rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\DevDiv\VC\Servicing\14.0\RuntimeMinimum", false);
							if (vc2015to2019x86rootKey == null)
							{
								return false;
							}
							var vc2015to2019x86Ver = (string)vc2015to2019x86rootKey.GetValue("Version");
							// Accepts 14.x except versions beginning "14.0", e.g. "14.16…" passes
							// and "14.0…" does not.
							if (vc2015to2019x86Ver.StartsWith("14") && !vc2015to2019x86Ver.StartsWith("14.0"))
							{
								return true;
							}
							break;
						case RedistributablePackageVersion.VC2015to2019x64:
							var vc2015to2019x64rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DevDiv\VC\Servicing\14.0\RuntimeMinimum", false);
							if (vc2015to2019x64rootKey == null)
							{
								return false;
							}
							var vc2015to2019x64Ver = (string)vc2015to2019x64rootKey.GetValue("Version");
							if (vc2015to2019x64Ver.StartsWith("14") && !vc2015to2019x64Ver.StartsWith("14.0"))
							{
								return true;
							}
							break;
					}

					// Reached when a key exists but its Version fails the case's test.
					return false;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// The redistributable install information is stored in the Windows registry. These versions are a way to 
		/// abstractly define the version. This used to also more closely define the install location in the registry.
		/// However, that is no longer the case. The name is just to distinguish the versions though.
		/// To find out what version you may or may not need to distribute, visit this article on stackoverflow,
		/// http://stackoverflow.com/questions/12206314/detect-if-visual-c-redistributable-for-visual-studio-2012-is-installed
		/// </summary>
		private enum RedistributablePackageVersion
		{
			/// <summary>
			/// The shown methods pass only VC2017x86, VC2017x64, VC2015to2019x86 and
			/// VC2015to2019x64; the other members are handled by IsInstalled but not requested
			/// here.
			/// </summary>
			VC2005x86,
			VC2005x64,
			VC2008x86,
			VC2008x64,
			VC2010x86,
			VC2010x64,
			VC2012x86,
			VC2012x64,
			VC2013x86,
			VC2013x64,
			VC2015x86,
			VC2015x64,
			VC2017x86,
			VC2017x64,
			VC2015to2019x86,
			VC2015to2019x64,
		}
	}
}
