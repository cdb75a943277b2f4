using System;
using System.IO;

namespace MELVILIA.Config
{
    /// <summary>
    /// The program folder's layout: native libraries live in the x86 and x64 subfolders, one per
    /// bitness.
    /// </summary>
    public static class ZvitPathEnv
    {
        /// <summary>
        /// Deletes the copies of the 32-bit libraries that an older layout left beside the
        /// program, so that every load goes to the subfolder of the process's bitness. A copy that
        /// cannot be deleted (in use, no rights) stays.
        /// </summary>
        public static void RemoveOldX32Dll()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var x86Dir = Path.Combine(baseDir, "x86");
            if (!Directory.Exists(x86Dir))
                return;
            foreach (var lib in Directory.GetFiles(x86Dir, "*.dll"))
            {
                var old = Path.Combine(baseDir, Path.GetFileName(lib));
                try
                {
                    if (File.Exists(old))
                        File.Delete(old);
                }
                catch
                {
                }
            }
        }
    }
}
