using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NetworkUtils
{
    /// <summary>
    /// Operating-system helpers. Windows-only calls go to kernel32; the ones that the code calls
    /// on every OS answer from the runtime elsewhere.
    /// </summary>
    public static class Win32Utils
    {
        [DllImport("kernel32.dll", EntryPoint = "WTSGetActiveConsoleSessionId")]
        private static extern int NativeWTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static bool Wow64EnableWow64FsRedirection(ref IntPtr oldValue)
        {
            return Wow64RevertWow64FsRedirection(oldValue);
        }

        /// <summary>
        /// The session of the console user on Windows; elsewhere the session of this process.
        /// </summary>
        public static int WTSGetActiveConsoleSessionId()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return NativeWTSGetActiveConsoleSessionId();
            return Process.GetCurrentProcess().SessionId;
        }
    }
}
