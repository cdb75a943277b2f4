using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EdiCfg
{
    /// <summary>
    /// Deletes a file into the Recycle Bin, so a removed license can be restored: the shell's file
    /// operation on Windows, the user's trash folder (freedesktop.org trash) elsewhere.
    /// </summary>
    public static class FileOperationAPIWrapper
    {
        private const int FO_DELETE = 3;
        private const short FOF_SILENT = 0x0004;
        private const short FOF_NOCONFIRMATION = 0x0010;
        private const short FOF_ALLOWUNDO = 0x0040;
        private const short FOF_NOERRORUI = 0x0400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public int wFunc;
            public string pFrom;
            public string pTo;
            public short fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT FileOp);

        public static bool MoveToRecycleBin(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var fs = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    // The list of names ends with a double zero.
                    pFrom = path + '\0' + '\0',
                    fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_NOERRORUI | FOF_SILENT
                };
                return SHFileOperation(ref fs) == 0;
            }

            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(dataHome))
                dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".local", "share");
            string files = Path.Combine(dataHome, "Trash", "files");
            string info = Path.Combine(dataHome, "Trash", "info");
            Directory.CreateDirectory(files);
            Directory.CreateDirectory(info);

            string full = Path.GetFullPath(path);
            string name = Path.GetFileName(full);
            for (int i = 1; File.Exists(Path.Combine(files, name)) || File.Exists(Path.Combine(info, name + ".trashinfo")); i++)
                name = Path.GetFileNameWithoutExtension(full) + "." + i + Path.GetExtension(full);

            File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
                "[Trash Info]\nPath=" + Uri.EscapeUriString(full) + "\nDeletionDate=" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\n");
            File.Move(full, Path.Combine(files, name));
            return true;
        }
    }
}
