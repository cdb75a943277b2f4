using System;
using System.Runtime.InteropServices;

namespace MELVILIA.Common
{
    /// <summary>Windows calls the report controls make.</summary>
    public static class WinApi
    {
        /// <summary>Puts a message in the queue of the window's thread and returns at once.</summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
