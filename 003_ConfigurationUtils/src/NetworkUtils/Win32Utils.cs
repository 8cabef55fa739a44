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

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEXW
        {
            public int dwOSVersionInfoSize;
            public uint dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor, wServicePackMinor, wSuiteMask;
            public byte wProductType, wReserved;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);

        public static bool Is64BitProcess
        {
            get { return Environment.Is64BitProcess; }
        }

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

        /// <summary>
        /// The OS as the cloud names it in driver lists ("WIN_10_64", "WIN_2019_64", "WIN_7_32", ...): from the
        /// Windows version and product type on Windows, elsewhere from the runtime ("LINUX_64", "MAC_OS_64").
        /// </summary>
        public static string GetOSVersion()
        {
            string bits = Environment.Is64BitOperatingSystem ? "_64" : "_32";
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "MAC_OS"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "LINUX" : "UNIX") + bits;

            OSVERSIONINFOEXW v = new OSVERSIONINFOEXW();
            v.dwOSVersionInfoSize = Marshal.SizeOf(v);
            RtlGetVersion(ref v);
            bool server = v.wProductType != 1; // VER_NT_WORKSTATION
            uint ver = v.dwMajorVersion * 10 + v.dwMinorVersion;
            string name;
            if (v.dwMajorVersion >= 10)
                name = !server ? (v.dwBuildNumber >= 22000 ? "11" : "10")
                    : v.dwBuildNumber >= 26100 ? "2025" : v.dwBuildNumber >= 20348 ? "2022" : v.dwBuildNumber >= 17763 ? "2019" : "2016";
            else if (ver == 63)
                name = server ? "2012R2" : "81";
            else if (ver == 62)
                name = server ? "2012" : "8";
            else
                name = server ? "2008R2" : "7";
            return "WIN_" + name + bits;
        }
    }
}
