/*
 * Resolves assemblies the runtime could not find by loading a matching DLL from a "32" or "64"
 * subfolder of the application base directory, picked by process bitness. It also deletes named
 * files and folders under that base directory, returning the first failure's message.
 */
using System;
using System.Reflection;
using System.IO;

namespace MELVILIA.Config
{
	public static class AppDomainUtils
	{
		/// <summary>
		/// Shaped as an AssemblyResolve handler; returning null tells the runtime this handler
		/// could not supply the assembly.
		/// </summary>
		public static Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			string[] ParamList = args.Name.Split(',');
			string extension = Path.GetExtension(ParamList[0]);
			if (String.IsNullOrEmpty(extension)||extension.ToUpper()!=".DLL")
			{
				ParamList[0] += ".dll";
			}
			string AssemblyPath;
			// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one.
			if (IntPtr.Size == 4)
			{
				AssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "32");
			}
			else
			{
				AssemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "64");
			}
			AssemblyPath = Path.Combine(AssemblyPath, ParamList[0]);
			if (File.Exists(AssemblyPath))
			{
				return Assembly.LoadFrom(AssemblyPath);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Stops at the first file that cannot be deleted; an empty result means every listed file
		/// was absent or removed.
		/// </summary>
		public static string DeleteUnusedFiles(string[] files)
		{
			if (files == null)
			{
				return String.Empty;
			}
			string filename;
			foreach (string file in files)
			{
				filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
				try
				{
					if (File.Exists(filename))
					{
						File.Delete(filename);
					}
				}
				catch (Exception e)
				{
					return e.Message;
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Folders are removed recursively, stopping at the first failure.
		/// </summary>
		public static string DeleteUnusedFolders(string[] folders)
		{
			if (folders == null)
			{
				return String.Empty;
			}
			string path;
			foreach (var folder in folders)
			{

				try
				{
					path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
					if (Directory.Exists(path))
					{
						Directory.Delete(path, true);
					}
				}
				catch (Exception e)
				{
					return e.Message;
				}
			}
			return String.Empty;
		}
	}
}
