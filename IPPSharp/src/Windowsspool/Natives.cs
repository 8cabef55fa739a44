using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Windowsspool
{
    /// <summary>
    /// The spooler (winspool.drv), printui.dll, advapi32 and kernel32 entry points that Winspool calls.
    /// Off Windows the runtime finds them in the native stand-ins of stubs/native (libwinspool.drv.so, ...).
    /// </summary>
    internal static class Natives
    {
        /// <summary>
        /// The W entry point is named because CharSet.Unicode alone only picks how strings are
        /// marshalled. pDefault is an IntPtr so that IntPtr.Zero can stand for no defaults.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Level must be 2 to match PRINTER_INFO_2W. The result is a printer handle, IntPtr.Zero on
        /// failure, and the caller closes it with ClosePrinter.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr AddPrinterW(string pName, uint Level, ref Winspool.PRINTER_INFO_2W pPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool DeletePrinter(IntPtr hPrinter);

        /// <summary>
        /// A true return only says the call went through. The outcome of the data request itself
        /// comes back in pdwStatus.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool XcvDataW(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData,
            IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

        /// <summary>
        /// The counts are ref so that a first call with cbBuf 0 can fail and report the buffer size
        /// needed in pcbNeeded before the real call.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrintersW(uint Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf,
            ref uint pcbNeeded, ref uint pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPortsW(string pName, uint Level, IntPtr pPorts, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool EnumPrinterDriversW(string pName, string pEnvironment, uint Level, IntPtr pDriverInfo, uint cbBuf,
            out uint pcbNeeded, out uint pcReturned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool DeletePrinterDriverW(string pName, string pEnvironment, string pDriverName);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetPrinterDriverW(IntPtr hPrinter, string pEnvironment, uint Level, IntPtr pDriverInfo, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Returns an HRESULT rather than a bool, so 0 means success and SetLastError adds nothing
        /// to it.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int UploadPrinterDriverPackageW(string pszServer, string pszInfPath, string pszEnvironment, uint dwFlags,
            IntPtr hwnd, IntPtr pszDestInfPath, IntPtr pcchDestInfPath);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int InstallPrinterDriverFromPackageW(string pszServer, string pszInfPath, string pszDriverName,
            string pszEnvironment, uint dwFlags);

        /// <summary>
        /// With CharSet.Auto and no EntryPoint, Windows resolves this to AddMonitorW.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int AddMonitor(string pName, uint Level, ref Winspool.MONITOR_INFO_2 pMonitors);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool GetPrinterW(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        /// <summary>
        /// Binds the same GetPrinterW export under a second managed name with the same signature.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
        public static extern bool GetPrinter3(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint cbBuf, out uint pcbNeeded);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool SetPrinterW(IntPtr hPrinter, uint Level, ref Winspool.PRINTER_INFO_2W pPrinter, uint Command);

        /// <summary>
        /// The IntPtr overload accepts IntPtr.Zero, which SetPrinter takes with Level 0 and only a
        /// Command.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool SetPrinterW(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint Command);

        [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
        public static extern bool SetPrinterBin(IntPtr hPrinter, uint Level, IntPtr pPrinter, uint Command);

        /// <summary>
        /// Returns the spooler job id, or 0 when the document could not be started.
        /// </summary>
        [DllImport("winspool.drv", SetLastError = true)]
        public static extern uint StartDocPrinterW(IntPtr hPrinter, uint Level, [In] Winspool.DOC_INFO_1W pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBuf, uint cbBuf, out uint pcWritten);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool GetJobW(IntPtr hPrinter, uint JobId, uint Level, IntPtr pJob, uint cbBuf, out uint pcbNeeded);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool SetJobW(IntPtr hPrinter, uint JobId, uint Level, IntPtr pJob, uint Command);

        [DllImport("winspool.drv", EntryPoint = "SetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string pszPrinter);

        /// <summary>
        /// pcchBuffer counts characters, including the terminating null. When the buffer is too
        /// small, the call returns false and sets pcchBuffer to the size required.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "GetDefaultPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);

        [DllImport("printui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);

        /// <summary>
        /// The returned descriptor is allocated by the system and must be released with LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor, uint StringSDRevision,
            out IntPtr SecurityDescriptor, IntPtr SecurityDescriptorSize);

        [DllImport("advapi32.dll", EntryPoint = "ConvertSecurityDescriptorToStringSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(IntPtr SecurityDescriptor, uint RequestedStringSDRevision,
            uint SecurityInformation, IntPtr StringSecurityDescriptor, IntPtr StringSecurityDescriptorLen);

        /// <summary>
        /// This reads the thread's current error value directly, not the value saved for the
        /// imports above that set SetLastError.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();
    }
}
