using System;
using System.Runtime.InteropServices;

namespace MELVILIA.Common
{
    /// <summary>Windows calls the report controls and the service make.</summary>
    public static class WinApi
    {
        /// <summary>
        /// Puts a message in the queue of the window's thread and returns at once; false (nothing
        /// posted) where the system has no such call (outside Windows).
        /// </summary>
        public static bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT && NativePostMessage(hWnd, msg, wParam, lParam);
        }

        [DllImport("user32.dll", EntryPoint = "PostMessage", CharSet = CharSet.Auto)]
        static extern bool NativePostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The handle of the library, loaded if need be; zero where the system has no such call
        /// (outside Windows), so the caller goes on without it.
        /// </summary>
        public static IntPtr LoadLibrary(string fileName)
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT ? NativeLoadLibrary(fileName) : IntPtr.Zero;
        }

        /// <summary>The address of the library's export, or zero when it has none.</summary>
        public static IntPtr GetProcAddress(IntPtr hModule, string procName)
        {
            return hModule == IntPtr.Zero ? IntPtr.Zero : NativeGetProcAddress(hModule, procName);
        }

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr NativeLoadLibrary(string fileName);

        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi, ExactSpelling = true)]
        static extern IntPtr NativeGetProcAddress(IntPtr hModule, string procName);
    }
}
