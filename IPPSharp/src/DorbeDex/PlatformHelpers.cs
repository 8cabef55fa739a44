using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DorbeDex
{
    internal static class UserNotification
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        private const uint MB_ICONWARNING = 0x30;

        public static void ShowWarningMessageBox(string text, string caption)
        {
            MessageBoxW(IntPtr.Zero, text, caption, MB_ICONWARNING);
        }
    }

    internal static class Chmod
    {
        /// <summary>
        /// Sets the Unix mode of a file or folder, given in octal like "777".
        /// </summary>
        public static void chmod(string path, string mode)
        {
            // Base 8 reads the string as octal, so "755" becomes 493. A non-octal digit throws
            // FormatException.
            File.SetUnixFileMode(path, (UnixFileMode)Convert.ToInt32(mode, 8));
        }
    }
}
