using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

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

        [DllImport("libc", EntryPoint = "geteuid")]
        private static extern uint geteuid();

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX info);

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION info, int length, out int returnLength);

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        /// <summary>
        /// Whether the computer runs on the power line, and whether it has a battery at all.
        /// Off Windows the power supplies under /sys/class/power_supply tell.
        /// </summary>
        public static void GetPowerStatus(out bool onPowerLine, out bool hasBattery)
        {
            if (IsWindows)
            {
                SYSTEM_POWER_STATUS status;
                GetSystemPowerStatus(out status);
                onPowerLine = status.ACLineStatus != 0;
                hasBattery = (status.BatteryFlag & 128) == 0;
                return;
            }
            onPowerLine = true;
            hasBattery = false;
            const string supplies = "/sys/class/power_supply";
            if (!System.IO.Directory.Exists(supplies))
                return;
            foreach (string supply in System.IO.Directory.GetDirectories(supplies))
            {
                string type = System.IO.File.Exists(supply + "/type") ? System.IO.File.ReadAllText(supply + "/type").Trim() : "";
                if (type == "Battery")
                    hasBattery = true;
                else if (type == "Mains" && System.IO.File.Exists(supply + "/online"))
                    onPowerLine = System.IO.File.ReadAllText(supply + "/online").Trim() == "1";
            }
        }

        private static bool IsWindows
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
        }

        public static bool Is64BitOperatingSystem
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        public static bool Is64BitProcess
        {
            get { return Environment.Is64BitProcess; }
        }

        /// <summary>
        /// An elevated administrator on Windows; root elsewhere.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            if (!IsWindows)
                return geteuid() == 0;
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The process that started the process of the given handle (Windows).
        /// </summary>
        public static Process GetParentProcess(IntPtr handle)
        {
            PROCESS_BASIC_INFORMATION pbi = new PROCESS_BASIC_INFORMATION();
            int returnLength;
            if (NtQueryInformationProcess(handle, 0, ref pbi, Marshal.SizeOf(pbi), out returnLength) != 0)
                return null;
            try
            {
                return Process.GetProcessById(pbi.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The OS as the server names it in driver lists: WIN_7, WIN_8, WIN_81, WIN_10, WIN_11,
        /// WIN_2008R2, WIN_2012, WIN_2012R2, WIN_2016, WIN_2019, WIN_2022, MAC_OS or LINUX, with
        /// _64 or _32 for the bitness of the system.
        /// </summary>
        public static string GetOSVersion()
        {
            string bits = Is64BitOperatingSystem ? "_64" : "_32";
            if (!IsWindows)
                return (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "MAC_OS" : "LINUX") + bits;

            OSVERSIONINFOEX v = new OSVERSIONINFOEX();
            v.dwOSVersionInfoSize = Marshal.SizeOf(v);
            RtlGetVersion(ref v);
            bool server = v.wProductType != 1;
            string name;
            if (v.dwMajorVersion >= 10)
                name = server ? (v.dwBuildNumber >= 20348 ? "WIN_2022" : v.dwBuildNumber >= 17763 ? "WIN_2019" : "WIN_2016")
                              : (v.dwBuildNumber >= 22000 ? "WIN_11" : "WIN_10");
            else if (v.dwMinorVersion == 3)
                name = server ? "WIN_2012R2" : "WIN_81";
            else if (v.dwMinorVersion == 2)
                name = server ? "WIN_2012" : "WIN_8";
            else
                name = server ? "WIN_2008R2" : "WIN_7";
            return name + bits;
        }

        /// <summary>
        /// Runs a printui command line (PrintUIEntry's arguments, e.g. /y /n"printer" makes the
        /// printer the default one); 0 when it succeeded.
        /// </summary>
        public static int doCommand(string cmd)
        {
            return Windowsspool.Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmd, 0);
        }

        public static bool Wow64EnableWow64FsRedirection(ref IntPtr oldValue)
        {
            return Wow64RevertWow64FsRedirection(oldValue);
        }

        /// <summary>
        /// The session of the console user on Windows; elsewhere 0, the one console session, so
        /// that the service and the UIs (each in its own process session) name the same one.
        /// </summary>
        public static int WTSGetActiveConsoleSessionId()
        {
            if (IsWindows)
                return NativeWTSGetActiveConsoleSessionId();
            return 0;
        }
    }
}
