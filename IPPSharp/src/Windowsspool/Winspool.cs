using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Management;
using System.Threading;
using System.Security.Permissions;
using System.Security;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;

namespace Windowsspool
{
    /// <summary>
    /// Holds every declaration as nested types, constants and static methods with no instance
    /// fields, so calls share no state beyond the unmanaged memory and handles each one creates.
    /// OpenPrinter and GetPrinter hand a handle or buffer back for the caller to close or free, and
    /// GetUserFullRigthSA returns a native descriptor pointer the caller then owns.
    /// </summary>
    public class Winspool
    {


        /// <summary>
        /// Command for SetPrinterW at level 0 in DeletePrinter, where it removes every job queued
        /// on the printer before the printer itself is deleted.
        /// </summary>
        public const int PRINTER_CONTROL_PURGE = 3;
        /// <summary>
        /// Win32 success status; AddTCPPort compares the status written by XcvDataW against it to
        /// decide whether AddPort failed.
        /// </summary>
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// Win32 error 122. getDefaultPrinter expects it after its size-only first call, as the
        /// sign that bufferSize now holds the length it needs.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;

        /// <summary>
        /// Job position value that PrintRAW writes into the record before SetJob, so the spooler
        /// keeps the job's place in the queue as it is.
        /// </summary>
        public const int JOB_POSITION_UNSPECIFIED = 0;
        /// <summary>
        /// Command codes for the SetJob wrapper's Command argument. They are plain codes, not bit
        /// flags (3 equals 1 | 2), so exactly one is passed per call; PrintRAW passes 0 to apply
        /// the record without any job action.
        /// </summary>
        public const int JOB_CONTROL_PAUSE = 1;
        public const int JOB_CONTROL_RESUME = 2;
        public const int JOB_CONTROL_RESTART = 4;
        public const int JOB_CONTROL_CANCEL = 3;
        public const int JOB_CONTROL_DELETE = 5;
        public const int JOB_CONTROL_RETAIN = 8;
        public const int JOB_CONTROL_RELEASE = 9;

        /// <summary>
        /// Bit for the duplex member in a DEVMODE dmFields mask; it has the same value as DM.Duplex
        /// and DMFIELDS.DM_DUPLEX.
        /// </summary>
        public const Int32 DM_DUPLEX = 0x00001000;  /* Duplex or double-sided */
        public const Int32 DM_IN_BUFFER = 8;
        public const Int32 DM_OUT_BUFFER = 2;


        //
        //Printer Enumination Flags
        //
        public const Int32 PRINTER_ENUM_DEFAULT    = 0x00000001;
        /// <summary>
        /// Selectors for the printerEnum argument of EnumPrinters and EnumPrinters1, combinable
        /// with OR: LOCAL | CONNECTIONS is 0x2 | 0x4 = 0x6. CONNECTIONS and FAVORITE share 0x4, so
        /// a value cannot reveal which name was used.
        /// </summary>
        public const Int32 PRINTER_ENUM_LOCAL      = 0x00000002;
        public const Int32 PRINTER_ENUM_CONNECTIONS  = 0x00000004;
        public const Int32 PRINTER_ENUM_FAVORITE     = 0x00000004;
        public const Int32 PRINTER_ENUM_NAME         = 0x00000008;
        public const Int32 PRINTER_ENUM_REMOTE       = 0x00000010;
        public const Int32 PRINTER_ENUM_SHARED       = 0x00000020;
        public const Int32 PRINTER_ENUM_NETWORK      = 0x00000040;
        public const Int32 PRINTER_ENUM_EXPAND       = 0x00004000;
        public const Int32 PRINTER_ENUM_CONTAINER    = 0x00008000;
        /// <summary>
        /// Mask over the eight ICONn bits: ICON1 through ICON8 run from 0x00010000 to 0x00800000,
        /// and ORing all eight gives exactly 0x00ff0000, so flags &amp; PRINTER_ENUM_ICONMASK
        /// isolates them.
        /// </summary>
        public const Int32 PRINTER_ENUM_ICONMASK     = 0x00ff0000;
        public const Int32 PRINTER_ENUM_ICON1        = 0x00010000;
        public const Int32 PRINTER_ENUM_ICON2        = 0x00020000;
        public const Int32 PRINTER_ENUM_ICON3        = 0x00040000;
        public const Int32 PRINTER_ENUM_ICON4        = 0x00080000;
        public const Int32 PRINTER_ENUM_ICON5        = 0x00100000;
        public const Int32 PRINTER_ENUM_ICON6        = 0x00200000;
        public const Int32 PRINTER_ENUM_ICON7        = 0x00400000;
        public const Int32 PRINTER_ENUM_ICON8        = 0x00800000;
        public const Int32 PRINTER_ENUM_HIDE         = 0x01000000;

        //
        // Printer Attributes
        //

        public const Int32 PRINTER_ATTRIBUTE_NONE            = 0x00000000;
        /// <summary>
        /// Bits of PRINTER_INFO_2W.Attributes. Each is a single bit except NONE and MACHINE, which
        /// are both 0 and so can never be detected with a bitwise AND; a printer that is shared and
        /// local has Attributes &amp; (0x8 | 0x40) equal to 0x48.
        /// </summary>
        public const Int32 PRINTER_ATTRIBUTE_QUEUED          = 0x00000001;
        public const Int32 PRINTER_ATTRIBUTE_DIRECT          = 0x00000002;
        public const Int32 PRINTER_ATTRIBUTE_DEFAULT         = 0x00000004;
        public const Int32 PRINTER_ATTRIBUTE_SHARED          = 0x00000008;
        public const Int32 PRINTER_ATTRIBUTE_NETWORK         = 0x00000010;
        public const Int32 PRINTER_ATTRIBUTE_HIDDEN          = 0x00000020;
        public const Int32 PRINTER_ATTRIBUTE_LOCAL           = 0x00000040;
        public const Int32 PRINTER_ATTRIBUTE_ENABLE_DEVQ     = 0x00000080;
        public const Int32 PRINTER_ATTRIBUTE_KEEPPRINTEDJOBS = 0x00000100;
        public const Int32 PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST  = 0x00000200;
        public const Int32 PRINTER_ATTRIBUTE_WORK_OFFLINE    = 0x00000400;
        public const Int32 PRINTER_ATTRIBUTE_ENABLE_BIDI     = 0x00000800;
        public const Int32 PRINTER_ATTRIBUTE_RAW_ONLY        = 0x00001000;
        public const Int32 PRINTER_ATTRIBUTE_PUBLISHED       = 0x00002000;
        public const Int32 PRINTER_ATTRIBUTE_FAX             = 0x00004000;
        public const Int32 PRINTER_ATTRIBUTE_TS              = 0x00008000;
        public const Int32 PRINTER_ATTRIBUTE_PUSHED_USER     = 0x00020000;
        public const Int32 PRINTER_ATTRIBUTE_PUSHED_MACHINE  = 0x00040000;
        public const Int32 PRINTER_ATTRIBUTE_MACHINE         = 0x00000000;
        public const Int32 PRINTER_ATTRIBUTE_FRIENDLY_NAME   = 0x00100000;
        public const Int32 PRINTER_ATTRIBUTE_TS_GENERIC_DRIVER  = 0x00200000;


        /// <summary>
        /// Flags for UploadPrinterDriverPackageW; InstallPrinterDriverFromInfAPI passes
        /// UPDP_CHECK_DRIVERSTORE | UPDP_SILENT_UPLOAD, which is 0x4 | 0x1 = 5.
        /// </summary>
        public const Int32 UPDP_SILENT_UPLOAD  = 0x00000001;
        public const Int32 UPDP_UPLOAD_ALWAYS  = 0x00000002;
        public const Int32 UPDP_CHECK_DRIVERSTORE = 0x00000004;

        public const Int32 MAX_PORTNAME_LEN = 64;
        public const Int32 MAX_NETWORKNAME_LEN = 49;
        public const Int32 MAX_SNMP_COMMUNITY_STR_LEN = 33;
        public const Int32 MAX_QUEUENAME_LEN = 33;
        public const Int32 MAX_IPADDR_STR_LEN = 16;
        /// <summary>
        /// Length in bytes of PortData.Reserved; 0x21C is 540.
        /// </summary>
        public const int RESERVED_BYTE_ARRAY_SIZE = 0x21C;

#region classes

        /// <summary>
        /// Sequential class matching the defaults block that OpenPrinter takes. Callers here never
        /// pass it straight through: they copy it into CoTaskMem memory with
        /// Marshal.StructureToPtr, pass that pointer to Natives.OpenPrinter and free it afterwards.
        /// Zero pointers for data type and DEVMODE leave both at the printer's defaults, and
        /// DesiredAccess carries a Printer_Access_Rights mask.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;

            public PRINTER_DEFAULTS(IntPtr _pDatatype, IntPtr _pDevMode, uint _access)
            {
                pDatatype = _pDatatype;
                pDevMode = _pDevMode;
                DesiredAccess = _access;
            }
        }

        /// <summary>
        /// Document descriptor for StartDocPrinterW at level 1. As a class it is marshalled by
        /// reference; PrintRAW sets pDatatype to RAW and leaves pOutputFile null, so the bytes are
        /// not redirected to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class DOC_INFO_1W
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDatatype;
        }

        /// <summary>
        /// Level 2 job record used by GetJob, SetJob, OpenGetJob and PrintRAW. Because it is a
        /// class, those methods can return null on failure and share one instance by reference.
        /// PtrToStructure copies each string field into a managed string, while pDevMode and
        /// pSecurityDescriptor stay raw pointers into whatever unmanaged buffer the record was read
        /// from.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class JOB_INFO_2W
        {
            public uint JobId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pMachineName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUserName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDocument;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNotifyName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pParameters;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDriverName;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStatus;
            public IntPtr pSecurityDescriptor;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint StartTime;
            public uint UntilTime;
            public uint TotalPages;
            public uint Size;
            /// <summary>
            /// Submitted is an inline SYSTEMTIME of eight ushorts, taking 16 bytes in the record
            /// instead of a pointer.
            /// </summary>
            public SYSTEMTIME Submitted;
            public uint Time;
            public uint PagesPrinted;
        }


        /// <summary>
        /// ANSI counterpart of DOC_INFO_1W: the LPStr fields marshal each string as single-byte
        /// characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DOCINFO
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }

        /// <summary>
        /// Win32 SECURITY_ATTRIBUTES layout. GetUserFullRigthSA sets nLength to Marshal.SizeOf of
        /// this class and stores the native descriptor in lpSecurityDescriptor; bInheritHandle
        /// marshals as a four-byte Win32 BOOL by default.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// DEVMODE variant whose device and form names are pointers rather than inline arrays, so
        /// its size and offsets differ from DEVMODEW. JOB_INFO_2 embeds it by value, while
        /// setDEVMODE works with DEVMODEW.
        /// </summary>
        public struct DEVMODE
        {
            public IntPtr dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            public IntPtr dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            public uint dmDisplayFlags;
            public uint dmDisplayFrequency;
            public uint dmDisplayOrientation;
        }

        /// <summary>
        /// Unicode DEVMODE in the layout the spooler stores: the 32-character inline names take 64
        /// bytes each. setDEVMODE reads one from PRINTER_INFO_2W.pDevMode, changes dmColor and
        /// dmDuplex and writes it back in place. Only the fixed part is modelled, so driver-private
        /// bytes after dmSize, counted by dmDriverExtra, are left untouched in the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODEW
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public ushort dmSpecVersion;
            public ushort dmDriverVersion;
            public ushort dmSize;
            public ushort dmDriverExtra;
            public uint dmFields;
            /// <summary>
            /// Union holding either the printer fields, orientation through print quality, or the
            /// display fields at the same offset; printer code reads dmSettings.Printer.
            /// </summary>
            public DEVMODEW_SETTINGS dmSettings;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public ushort dmLogPixels;
            public uint dmBitsPerPel;
            public uint dmPelsWidth;
            public uint dmPelsHeight;
            /// <summary>
            /// Union of dmDisplayFlags and dmNup sharing the same four bytes.
            /// </summary>
            public DEVMODEW_FLAGS dmFlags;
            public uint dmDisplayFrequency;
            public uint dmICMMethod;
            public uint dmICMIntent;
            public uint dmMediaType;
            public uint dmDitherType;
            public uint dmReserved1;
            public uint dmReserved2;
            public uint dmPanningWidth;
            public uint dmPanningHeight;
        }

        /// <summary>
        /// Explicit layout with both fields at offset 0 reproduces a C union: writing dmNup changes
        /// dmDisplayFlags too, because they occupy the same memory.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DEVMODEW_FLAGS
        {
            [FieldOffset(0)]
            public uint dmDisplayFlags;
            [FieldOffset(0)]
            public uint dmNup;
        }

        /// <summary>
        /// Union of the printer and display setting blocks. The printer block is eight shorts, 16
        /// bytes, and the display block is a POINTL plus two uints, also 16 bytes, so either view
        /// spans the same bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DEVMODEW_SETTINGS
        {
            [FieldOffset(0)]
            public DEVMODEW_SETTINGS_PRINTER Printer;
            [FieldOffset(0)]
            public DEVMODEW_SETTINGS_DISPLAY Display;
        }

        /// <summary>
        /// Printer view of the DEVMODEW settings union in native field order; DMORIENTATION,
        /// DMPAPERSIZE and DMPAPERSOURCE give meaning to its short values.
        /// </summary>
        public struct DEVMODEW_SETTINGS_PRINTER
        {
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
        }

        public struct DEVMODEW_SETTINGS_DISPLAY
        {
            public POINTL dmPosition;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
        }

        /// <summary>
        /// Level 2 driver record. Like the other structs here with no StructLayout attribute, it is
        /// laid out sequentially by default, and each LPWStr field is copied into a managed string
        /// when read.
        /// </summary>
        public struct DRIVER_INFO_2W
        {
            public uint cVersion;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pEnvironment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDriverPath;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDataFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pConfigFile;
        }

        /// <summary>
        /// Level 6 driver record read by EnumPrinterDrivers. Its marshalled size is the stride used
        /// to step from one entry to the next in the returned buffer, so fields must keep native
        /// order and types; adding, removing or reordering one would make every entry after the
        /// first be read at the wrong offset.
        /// </summary>
        public struct DRIVER_INFO_6W
        {
            public uint cVersion;


            [MarshalAs(UnmanagedType.LPWStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pEnvironment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDriverPath;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDataFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pConfigFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pHelpFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDependentFiles;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDefaultDataType;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszzPreviousNames;


            /// <summary>
            /// ftDriverDate and dwlDriverVersion are inline values, not pointers; sequential layout
            /// aligns the UInt64 to eight bytes in the marshalled form.
            /// </summary>
            public FILETIME ftDriverDate;
            public UInt64 dwlDriverVersion;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszMfgName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszOEMUrl;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszHardwareID;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszProvider;

        }

        /// <summary>
        /// Level 8 driver record read by GetPrinterDriver. GetDriverInf takes pszInfPath from it
        /// and getPrinterDrvMfg takes pName, pszMfgName and pszHardwareID. Its LPTStr fields
        /// marshal as UTF-16 on Windows NT.
        /// </summary>
        public struct DRIVER_INFO_8
        {
            public uint cVersion;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string                     pName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pConfigFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pHelpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pDependentFiles;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pDefaultDataType;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string  pszzPreviousNames;


            public FILETIME ftDriverDate;
            public UInt64 dwlDriverVersion;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszMfgName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszOEMUrl;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszHardwareID;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszProvider;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszPrintProcessor;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszVendorSetup;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszzColorProfiles;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszInfPath;
            public UInt32 dwPrinterDriverAttributes;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszzCoreDriverDependencies;
            public FILETIME ftMinInboxDriverVerDate;
            public UInt64 dwlMinInboxDriverVerVersion;

        }

        /// <summary>
        /// File time split into two 32-bit halves. The full count of 100-nanosecond intervals is
        /// ((ulong)dwHighDateTime &lt;&lt; 32) | dwLowDateTime, so high 1 and low 0 give
        /// 4,294,967,296, a value DateTime.FromFileTimeUtc accepts.
        /// </summary>
        public struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;
        }

        public struct HWND__
        {
            public int unused;
        }

        /// <summary>
        /// Level 1 job record. Unlike JOB_INFO_2W it is a struct, so a default instance has null
        /// strings instead of the whole record being null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JOB_INFO_1
        {
            public uint JobId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pMachineName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUserName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDocument;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStatus;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint TotalPages;
            public uint PagesPrinted;
            public SYSTEMTIME Submitted;
        }

        /// <summary>
        /// Level 2 job layout as a struct that embeds a DEVMODE by value where JOB_INFO_2W holds
        /// only a pointer, so the two cannot stand in for each other when marshalling.
        /// </summary>
        public struct JOB_INFO_2
        {
            public uint JobId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pMachineName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUserName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDocument;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pNotifyName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pParameters;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDriverName;
            public DEVMODE DeviceMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStatus;
            public uint Status;
            public uint Priority;
            public uint Position;
            public uint TotalPages;
            public uint PagesPrinted;
            public SYSTEMTIME Submitted;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_1
        {
            public string pName;
        }

        /// <summary>
        /// Input to AddMonitor in InstallMonitor: monitor name, environment string and monitor DLL
        /// file name. CharSet.Auto makes each string UTF-16 on Windows NT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_2
        {
            public string pName;
            public string pEnvironment;
            public string pDLLName;
        }

        public struct POINTL
        {
            public Int32 x;
            public Int32 y;
        }

        /// <summary>
        /// Level 2 port record read by EnumPorts, which steps through its buffer by Marshal.SizeOf
        /// of this struct. fPortType holds PortType bits, for example 0x1 | 0x2 = 3 for a port that
        /// can be written and read.
        /// </summary>
        public struct PORT_INFO_2W
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDescription;
            public uint fPortType;
            public uint Reserved;
        }

        /// <summary>
        /// Level 1 printer record read by EnumPrinters1, with strings copied out of the enumeration
        /// buffer.
        /// </summary>
        public struct PRINTER_INFO_1W
        {
            public Int32 Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDescription;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pComment;
        }

        /// <summary>
        /// Level 2 printer record used for enumeration and by GetPrinter, AddPrinter, ClonePrinter
        /// and setDEVMODE. String fields become managed copies when read, but pDevMode and
        /// pSecurityDescriptor remain pointers into the buffer the record came from, so that buffer
        /// must stay allocated while they are in use. Attributes holds PRINTER_ATTRIBUTE_ bits.
        /// </summary>
        public struct PRINTER_INFO_2W
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pServerName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pShareName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDriverName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pComment;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pLocation;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pSepFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public Int32 Attributes;
            public Int32 Priority;
            public Int32 DefaultPriority;
            public Int32 StartTime;
            public Int32 UntilTime;
            public Int32 Status;
            public Int32 cJobs;
            public Int32 AveragePPM;
        }

        /// <summary>
        /// Level 3 printer record holding only a security descriptor pointer. setPrinterSecurity
        /// and getPrinterSecurity marshal it by hand into CoTaskMem memory for SetPrinterBin and
        /// GetPrinter3.
        /// </summary>
        public struct PRINTER_INFO_3W
        {
            public IntPtr pSecurityDescriptor;
        }


        /// <summary>
        /// Configuration block for the standard TCP/IP port monitor's AddPort call, filled by
        /// AddTCPPort and copied whole into unmanaged memory. Its size is fixed by the inline
        /// strings and the 540-byte Reserved array, and AddTCPPort sets cbSize to that marshalled
        /// size. With CharSet.Unicode each inline character takes two bytes, so the port name field
        /// alone is 128 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PortData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string sztPortName;
            //
            // The following two fields are only here for 3.5 binary compatibility.
            // They should be ignored unless the dwVersion is 1.
            //
            public UInt32 dwVersion; // initialized to PORT_STRUCT_VERSION
            public UInt32 dwProtocol; // PD_STDTCPMON_PROTOCOL or PD_LPR;
            public UInt32 cbSize; //not used in 3.5
            public UInt32 dwReserved; // not used
            //
            //
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NETWORKNAME_LEN)]
            public string sztHostAddress; // the hostname or ipaddress string
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SNMP_COMMUNITY_STR_LEN)]
            public string sztSNMPCommunity; // SNMP Community string
            public UInt32 dwDoubleSpool; // zero or one
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_QUEUENAME_LEN)]
            public string sztQueue; // name of the queue on the server device
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IPADDR_STR_LEN)]
            public string sztIPAddress; // string representation of the IP address if known.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = RESERVED_BYTE_ARRAY_SIZE)]
            public byte[] Reserved;// spares
            //
            // end version dependent fields
            //
            public UInt32 dwPortNumber; // only valid with LPR lprmon
            public UInt32 dwSNMPEnabled; // zero or not zero.
            public UInt32 dwSNMPDevIndex; // defaults to 1.
        };


        /// <summary>
        /// Eight consecutive ushorts, 16 bytes, matching the native SYSTEMTIME embedded in the job
        /// records; wDayOfWeek sits between month and day.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

#endregion

#region enums

        /// <summary>
        /// Names for DEVMODE dmFields bits, each a single bit in the same position as in DMFIELDS;
        /// Copies | Duplex, for example, is 0x100 | 0x1000 = 0x1100.
        /// </summary>
        [FlagsAttribute]
        public enum DM
        {
            Orientation = 0x00000001,
            PaperSize = 0x00000002,
            PaperLength = 0x00000004,
            PaperWidth = 0x00000008,
            Scale = 0x00000010,
            Position = 0x00000020,
            NUP = 0x00000040,
            DisplayOrientation = 0x00000080,
            Copies = 0x00000100,
            DefaultSource = 0x00000200,
            PrintQuality = 0x00000400,
            Color = 0x00000800,
            Duplex = 0x00001000,
            YResolution = 0x00002000,
            TTOption = 0x00004000,
            Collate = 0x00008000,
            FormName = 0x00010000,
            LogPixels = 0x00020000,
            BitsPerPixel = 0x00040000,
            PelsWidth = 0x00080000,
            PelsHeight = 0x00100000,
            DisplayFlags = 0x00200000,
            DisplayFrequency = 0x00400000,
            ICMMethod = 0x00800000,
            ICMIntent = 0x01000000,
            MediaType = 0x02000000,
            DitherType = 0x04000000,
            PanningWidth = 0x08000000,
            PanningHeight = 0x10000000,
            DisplayFixedOutput = 0x20000000,
        }

        /// <summary>
        /// Values for the short dmColor field, stored by casting; setDEVMODE picks between
        /// MONOCHROME and COLOR.
        /// </summary>
        internal enum DMCOLOR : short
        {
            DMCOLOR_UNKNOWN = 0,
            DMCOLOR_MONOCHROME = 1,
            DMCOLOR_COLOR = 2,
        }

        /// <summary>
        /// dmDuplex values, declared out of numeric order; setDEVMODE uses only SIMPLEX (1) and
        /// VERTICAL (2).
        /// </summary>
        public enum DMDUPLEX : short
        {
            DMDUP_HORIZONTAL = 3,
            DMDUP_SIMPLEX = 1,
            DMDUP_VERTICAL = 2,
        }

        /// <summary>
        /// Same bit values as DM but typed uint, so they can be combined with DEVMODEW.dmFields
        /// without a cast.
        /// </summary>
        internal enum DMFIELDS : uint
        {
            DM_ORIENTATION = 0x00000001,
            DM_PAPERSIZE = 0x00000002,
            DM_PAPERLENGTH = 0x00000004,
            DM_PAPERWIDTH = 0x00000008,
            DM_SCALE = 0x00000010,
            DM_POSITION = 0x00000020,
            DM_NUP = 0x00000040,
            DM_DISPLAYORIENTATION = 0x00000080,
            DM_COPIES = 0x00000100,
            DM_DEFAULTSOURCE = 0x00000200,
            DM_PRINTQUALITY = 0x00000400,
            DM_COLOR = 0x00000800,
            DM_DUPLEX = 0x00001000,
            DM_YRESOLUTION = 0x00002000,
            DM_TTOPTION = 0x00004000,
            DM_COLLATE = 0x00008000,
            DM_FORMNAME = 0x00010000,
            DM_LOGPIXELS = 0x00020000,
            DM_BITSPERPEL = 0x00040000,
            DM_PELSWIDTH = 0x00080000,
            DM_PELSHEIGHT = 0x00100000,
            DM_DISPLAYFLAGS = 0x00200000,
            DM_DISPLAYFREQUENCY = 0x00400000,
            DM_ICMMETHOD = 0x00800000,
            DM_ICMINTENT = 0x01000000,
            DM_MEDIATYPE = 0x02000000,
            DM_DITHERTYPE = 0x04000000,
            DM_PANNINGWIDTH = 0x08000000,
            DM_PANNINGHEIGHT = 0x10000000,
            DM_DISPLAYFIXEDOUTPUT = 0x20000000,
        }

        public enum DMORIENTATION : short
        {
            DMORIENT_PORTRAIT = 1,
            DMORIENT_LANDSCAPE = 2,
        }

        /// <summary>
        /// Paper size codes for dmPaperSize. DMPAPER_FIRST and DMPAPER_LAST alias 1 and 41, so a
        /// code c lies in the listed range when 1 &lt;= c &lt;= 41.
        /// </summary>
        public enum DMPAPERSIZE : short
        {
            DMPAPER_LETTER = 1,
            DMPAPER_LETTERSMALL = 2,
            DMPAPER_TABLOID = 3,
            DMPAPER_LEDGER = 4,
            DMPAPER_LEGAL = 5,
            DMPAPER_STATEMENT = 6,
            DMPAPER_EXECUTIVE = 7,
            DMPAPER_A3 = 8,
            DMPAPER_A4 = 9,
            DMPAPER_A4SMALL = 10,            /* A4 small sheet	*/
            DMPAPER_A5 = 11,                 /* A5 148 x 210 mm	*/
            DMPAPER_B4 = 12,                 /* B4 (JIS) 250 x 354	*/
            DMPAPER_B5 = 13,                 /* B5 (JIS) 182 x 257 mm */
            DMPAPER_FOLIO = 14,              /* Folio 8-1/2 x 13 in	*/
            DMPAPER_QUARTO = 15,             /* Quarto 215 x 275 mm	*/
            DMPAPER_10X14 = 16,              /* 10x14 in		*/
            DMPAPER_11X17 = 17,              /* 11x17 in		*/
            DMPAPER_NOTE = 18,               /* Note 8-1/2 x 11 in	*/
            DMPAPER_ENV_9 = 19,              /* Env #9 3-7/8 x 8-7/8 */
            DMPAPER_ENV_10 = 20,             /* Env #10 4-1/8 x 9-1/2 */
            DMPAPER_ENV_11 = 21,             /* Env #11 4-1/2 x 10-3/8 */
            DMPAPER_ENV_12 = 22,             /* Env #12 4-3/4 x 11 */
            DMPAPER_ENV_14 = 23,             /* Env #14 5 x 11-1/2	*/
            DMPAPER_CSHEET = 24,             /* C size sheet		*/
            DMPAPER_DSHEET = 25,             /* D size sheet		*/
            DMPAPER_ESHEET = 26,             /* E size sheet		*/
            DMPAPER_ENV_DL = 27,             /* Env DL 110 x 220mm	*/
            DMPAPER_ENV_C5 = 28,             /* Env C5 162 x 229 mm	*/
            DMPAPER_ENV_C3 = 29,             /* Env C3  324 x 458 mm */
            DMPAPER_ENV_C4 = 30,             /* Env C4  229 x 324 mm */
            DMPAPER_ENV_C6 = 31,             /* Env C6  114 x 162 mm */
            DMPAPER_ENV_C65 = 32,            /* Env C65 114 x 229 mm */
            DMPAPER_ENV_B4 = 33,             /* Env B4  250 x 353 mm */
            DMPAPER_ENV_B5 = 34,             /* Env B5  176 x 250 mm */
            DMPAPER_ENV_B6 = 35,             /* Env B6  176 x 125 mm */
            DMPAPER_ENV_ITALY = 36,          /* Env 110 x 230 mm	*/
            DMPAPER_ENV_MONARCH = 37,        /* Env Monarch 3.875 x 7.5 in */
            DMPAPER_ENV_PERSONAL = 38,       /* 6 3/4 Envelope 3.625 x 6.5 in */
            DMPAPER_FANFOLD_US = 39,         /* US Std Fanfold 14.875 x 11 in  */
            DMPAPER_FANFOLD_STD_GERMAN = 40, /* German Std Fanfold 8.5 x 12 in */
            DMPAPER_FANFOLD_LGL_GERMAN = 41, /* German Legal Fanfold 8.5 x 13 in */

            DMPAPER_FIRST = DMPAPER_LETTER,
            DMPAPER_LAST = DMPAPER_FANFOLD_LGL_GERMAN,
        }

        /// <summary>
        /// Two code sets share this enum: positive DMBIN_ values are paper sources for
        /// dmDefaultSource, and negative DMRES_ values are resolution levels for dmPrintQuality.
        /// Codes 12 and 13 are not listed between LARGECAPACITY and CASSETTE.
        /// </summary>
        public enum DMPAPERSOURCE : short
        {
            DMBIN_UPPER = 1,                        /* Upper Paper Source */
            DMBIN_LOWER = 2,                        /* Lower Paper Source */
            DMBIN_MIDDLE = 3,                       /* Middle Paper Source */
            DMBIN_MANUAL = 4,                       /* Manual Paper Source */
            DMBIN_ENVELOPE = 5,                     /* Envelope Paper Source */
            DMBIN_ENVMANUAL = 6,                    /* Manual Envelope Paper Source */
            DMBIN_AUTO = 7,                     /* Auto Paper Source */
            DMBIN_TRACTOR = 8,                      /* Tractor Paper Source */
            DMBIN_SMALLFMT = 9,                     /* Small Format Paper Source */
            DMBIN_LARGEFMT = 10,                    /* Large Format Paper Source */
            DMBIN_LARGECAPACITY = 11,               /* Large Capacity Paper Source */
            DMBIN_CASSETTE = 14,                    /* Cassette Paper Source */
            DMBIN_FORMSOURCE = 15,                  /* Form Source */

            DMRES_DRAFT = (-1),                     /* Device draft resolution */
            DMRES_LOW = (-2),                     /* Device low resolution */
            DMRES_MEDIUM = (-3),                     /* Device medium resolution */
            DMRES_HIGH = (-4),                     /* Device high resolution */
        }

        /// <summary>
        /// Bits of PORT_INFO_2W.fPortType, combinable with OR.
        /// </summary>
        [FlagsAttribute]
        public enum PortType : int
        {
            Write = 0x1,
            Read = 0x2,
            Redirected = 0x4,
            NetAttached = 0x8
        }

        /// <summary>
        /// Access masks for PRINTER_DEFAULTS.DesiredAccess. Each ALL_ACCESS value ORs 0x000F0000
        /// with its specific bits: PRINTER_ALL_ACCESS is 0xF0000 | 0x4 | 0x8 = 0x000F000C, and
        /// SERVER_ALL_ACCESS is 0xF0000 | 0x1 | 0x2 = 0x000F0003. Opening with an ALL_ACCESS mask
        /// needs administrative rights, so calls using it fail for callers without them.
        /// </summary>
        [Flags]
        public enum Printer_Access_Rights : int
        {
            READ_CONTROL = 0x00020000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            SERVER_ACCESS_ADMINISTER = 0x00000001,
            SERVER_ACCESS_ENUMERATE = 0x00000002,
            PRINTER_ACCESS_ADMINISTER = 0x00000004,
            PRINTER_ACCESS_USE = 0x00000008,
            PRINTER_ALL_ACCESS = (0x000F0000 | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE),
            SERVER_ALL_ACCESS = (0x000F0000 | SERVER_ACCESS_ADMINISTER | SERVER_ACCESS_ENUMERATE),
        }

        /// <summary>
        /// Bits naming which parts of a security descriptor a call handles; OWNER | GROUP | DACL is
        /// 0x1 | 0x2 | 0x4 = 7.
        /// </summary>
        [Flags]
        public enum SECURITY_INFO : int
        {
            OWNER_SECURITY_INFORMATION = 0x00000001,
                    GROUP_SECURITY_INFORMATION = 0x00000002,
                    DACL_SECURITY_INFORMATION = 0x00000004,
                    SACL_SECURITY_INFORMATION = 0x00000008,
                    LABEL_SECURITY_INFORMATION = 0x00000010,
                    ATTRIBUTE_SECURITY_INFORMATION = 0x00000020,
                    SCOPE_SECURITY_INFORMATION = 0x00000040,
        }

#endregion

#region methods
        /// <summary>
        /// Treats the printer as present when Natives.OpenPrinter succeeds with PRINTER_ALL_ACCESS,
        /// and closes the handle at once. Any failure to open gives false, including a printer that
        /// exists but cannot be opened with full access. The defaults buffer is freed in finally on
        /// both outcomes, and the installers call this repeatedly while polling.
        /// </summary>
        public static bool isPrinterInstalled(string PrinterName)
        {
            Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ALL_ACCESS);
            IntPtr ptrPrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
            try
            {
                Marshal.StructureToPtr(pd, ptrPrinterDefaults, false);
                IntPtr phPrinter;
                if (Natives.OpenPrinter(PrinterName, out phPrinter, ptrPrinterDefaults))
                {
                    Natives.ClosePrinter(phPrinter);
                    return true;
                }
            }
            finally
            {
                if (ptrPrinterDefaults != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptrPrinterDefaults);
                }
            }
            return false;
        }

        /// <summary>
        /// Looks through the level 6 drivers the local spooler reports for the current environment
        /// and returns true at the first pName equal to driverName, using ordinal, case-sensitive
        /// comparison. The driver installers poll it once a second.
        /// </summary>
        public static bool isDriverInstalled(string driverName, string infFilename=null, string version=null)
        {
            bool retval = false;

            Winspool.DRIVER_INFO_6W[] drivers = EnumPrinterDrivers();

            foreach (DRIVER_INFO_6W drv in drivers)
            {
                if (drv.pName == driverName)
                {
                    return true;
                }
            }

            return retval;
        }

        /// <summary>
        /// Matches portname exactly, case included, against the ports EnumPorts returns for the
        /// local machine. EnumPorts throws on failure, so an enumeration error surfaces as an
        /// exception, not as false.
        /// </summary>
        public static bool isLocalPortInstalled(string portname)
        {
            bool retval = false;

            Winspool.PORT_INFO_2W[] ports = EnumPorts();

            foreach (PORT_INFO_2W port in ports)
            {
                if (port.pPortName == portname)
                {
                    return true;
                }
            }

            return retval;
        }

        // A wrapper function for adding printer
        
        public static void AddPrinter(Winspool.PRINTER_INFO_2W pInfo)
        {
            // Adds the printer on the local machine, named by the empty server string, from a
            // level 2 record, and keeps no handle: a zero handle means failure, and a valid one is
            // closed straight away. The last-error code picks the exception text: 1796 unknown
            // port, 1797 unknown driver, 1798 unknown print processor, 1801 invalid name, 1802
            // duplicate name. Any other code is reported by number, as in An error occured.
            // Errorcode: 5.
            IntPtr hPrinter = Natives.AddPrinterW("", 2, ref pInfo);
            if (hPrinter == IntPtr.Zero)
            {
                int cc = Marshal.GetLastWin32Error();
                switch (cc)
                {
                    case 1796:
                        throw new System.Exception("The specified port is unknown");
                    case 1797:
                        throw new System.Exception("Printer driver is unknown or not loaded");
                    case 1798:
                        throw new System.Exception("The print processor is unknown");
                    case 1801:
                        throw new System.Exception("Printer name is invalid");
                    case 1802:
                        throw new System.Exception("Printer name already exists");
                    default:
                        throw new System.Exception("An error occured. Errorcode: " + cc);
                }
            }

            Natives.ClosePrinter(hPrinter);
        }

        /// <summary>
        /// Asks the port monitor behind portName for its IPAddress value through an XcvPort handle
        /// and returns it, or an empty string on any failure, since exceptions are caught here. The
        /// handle name is ,XcvPort P locally and S\,XcvPort P for server S, so serverName \\host
        /// with portName P1 gives \\host\,XcvPort P1.
        /// </summary>
        public static string getIPAdress(string serverName, string portName)
        {
            string xcvPortName = null;

            if (string.IsNullOrEmpty(serverName))
            {
                xcvPortName = ",XcvPort " + portName;
            }
            else
            {
                xcvPortName = serverName + "\\,XcvPort " + portName;
            }
            
            IntPtr hPrinter = IntPtr.Zero;

            PRINTER_DEFAULTS printerDefaults = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.SERVER_ACCESS_ADMINISTER);
            string retVal = string.Empty;
            // A 1000-byte output buffer holds 499 UTF-16 characters plus the terminating null; it
            // is read as a string only when XcvDataW reports success.
            const int cbBuf = 1000;
            IntPtr pszBuf = Marshal.AllocHGlobal(cbBuf);

            try
            {
                // The OpenPrinter helper throws when the XcvPort handle cannot be opened with
                // administer access, and the catch below turns that into an empty result.
                hPrinter = OpenPrinter(xcvPortName, printerDefaults);
                uint pcbNeeded, pdwStatus;

                bool result = Natives.XcvDataW(hPrinter, "IPAddress", IntPtr.Zero, 0, pszBuf, cbBuf, out pcbNeeded, out pdwStatus);
                if (result)
                {
                    retVal = Marshal.PtrToStringUni(pszBuf);
                }
            }
            catch(Exception ex)
            {
                int x = Marshal.GetLastWin32Error();
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);
                }
                if (pszBuf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pszBuf);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Creates a port through the Local Port monitor by sending AddPort to its XcvMonitor
        /// handle, and returns the status the monitor writes to dwStatus, 0 meaning success. The
        /// name is sent as UTF-16 with its terminating null counted, so LPT9 becomes five
        /// characters and cbXcvData is 10 bytes. Failing to open the monitor throws with the
        /// last-error code appended; the defaults buffer, handle and data buffer are released in
        /// finally.
        /// </summary>
        public static int AddLocalPort(string portName)
        {
            PRINTER_DEFAULTS printerDefaults = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.SERVER_ACCESS_ADMINISTER);
            IntPtr printerDefaultsBuffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(printerDefaults));
            Marshal.StructureToPtr(printerDefaults, printerDefaultsBuffer, false);
            IntPtr hMon = IntPtr.Zero, pXcvData = IntPtr.Zero;

            int retVal;

            try
            {
                if (!Natives.OpenPrinter(",XcvMonitor Local Port", out hMon, printerDefaultsBuffer))
                {
                    int res = Marshal.GetLastWin32Error();
                    throw new Exception("Could not open XcvMonitor Local Port" + res);
                }

                // The terminator is added only when missing, so a name that already ends in one is
                // not given a second.
                if (!portName.EndsWith("\0"))
                    portName += '\0';

                uint cbXcvData = (uint)portName.Length * sizeof(char);

                pXcvData = Marshal.AllocHGlobal((int)cbXcvData);

                // Copies every character, the null included, as raw UTF-16 units into the
                // unmanaged buffer sized just above.
                Marshal.Copy(portName.ToCharArray(), 0, pXcvData, portName.Length);

                uint dwStatus;
                uint pcbNeeded;

                Natives.XcvDataW(hMon, "AddPort", pXcvData, cbXcvData, IntPtr.Zero, 0, out pcbNeeded, out dwStatus);
                retVal = (int)dwStatus;
            }
            finally
            {
                if (printerDefaultsBuffer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(printerDefaultsBuffer);
                if (hMon != IntPtr.Zero)
                    Natives.ClosePrinter(hMon);
                if (pXcvData != IntPtr.Zero)
                    Marshal.FreeHGlobal(pXcvData);
            }
            return retVal;
        }

        /// <summary>
        /// Creates a Standard TCP/IP port in raw mode for address and port by filling a PortData
        /// block and sending it as AddPort to that monitor's XcvMonitor handle. It returns the
        /// monitor status: 0 on success, or the code of a failed AddPort, which is logged and
        /// returned rather than thrown. Only failing to open the monitor throws. All unmanaged
        /// resources are released in finally.
        /// </summary>
        public static int AddTCPPort(string portName, string address, int port)
        {
            PRINTER_DEFAULTS printerDefaults = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.SERVER_ALL_ACCESS);
            IntPtr printerDefaultsBuffer = Marshal.AllocCoTaskMem(Marshal.SizeOf(printerDefaults));
            Marshal.StructureToPtr(printerDefaults, printerDefaultsBuffer, false);
            IntPtr hMon = IntPtr.Zero, pXcvData = IntPtr.Zero;
            Winspool.PortData portData;
            uint dwStatus   = 0;
            uint pcbNeeded  = 0;

            try
            {
                if (!Natives.OpenPrinter(",XcvMonitor Standard TCP/IP Port", out hMon, printerDefaultsBuffer))
                {
                    int res = Marshal.GetLastWin32Error();
                    throw new Exception("Could not open XcvMonitor Local Port" + res);
                }

                // Version 1 and protocol 1 with the caller's TCP port number; SNMP is off, though
                // community public and device index 1 are still filled in, and Reserved is left
                // null.
                portData = new Winspool.PortData();
                portData.dwVersion = 1;
                portData.dwProtocol = 1; // raw
                portData.dwPortNumber = (uint) port;
                portData.dwReserved = 0;
                portData.sztPortName = portName;
                portData.sztHostAddress = address;
                // The same address fills both the host and IP fields. The IP field keeps at most
                // 15 characters and the host field 48, so a host name of 20 characters is stored
                // whole in the host field but cut off in the IP field.
                portData.sztIPAddress = address;
                portData.sztSNMPCommunity = "public";
                portData.dwSNMPEnabled = 0; //FALSE
                portData.dwSNMPDevIndex = 1;

                // Marshal.SizeOf depends only on the layout, not on field values, so cbSize can be
                // taken before the struct is copied out and matches the byte count sent.
                uint cbXcvData = (uint)Marshal.SizeOf(portData);
                portData.cbSize = cbXcvData;

                pXcvData = Marshal.AllocHGlobal((int)cbXcvData);

                Marshal.StructureToPtr(portData, pXcvData, true);

                try
                {
                    Natives.XcvDataW(hMon, "AddPort", pXcvData, cbXcvData, IntPtr.Zero, 0, out pcbNeeded, out dwStatus);
                    // A non-zero status is raised as a Win32Exception only to be caught just
                    // below, where it is logged and kept as the return value.
                    if (dwStatus != ERROR_SUCCESS)
                    {
                        throw new System.ComponentModel.Win32Exception((int)dwStatus);
                    }

                }
                catch (System.ComponentModel.Win32Exception w32ex)
                {
                    dwStatus = (uint)w32ex.NativeErrorCode;
                    // Port might already be there. Continue.
                    SimpleLog.Log.Error("{0}", w32ex);
                }
            }
            finally
            {
                if (printerDefaultsBuffer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(printerDefaultsBuffer);
                if (hMon != IntPtr.Zero)
                    Natives.ClosePrinter(hMon);
                if (pXcvData != IntPtr.Zero)
                    Marshal.FreeHGlobal(pXcvData);
            }
            return (int) dwStatus;
        }

        /// <summary>
        /// Lists level 6 drivers for the local server and current environment with the two-call
        /// pattern. The first call passes no buffer and only reports the byte count, so if it
        /// succeeds there is nothing to read and null is returned. After the second call, entries
        /// sit back to back at the start of the buffer and are read at a stride of
        /// Marshal.SizeOf(DRIVER_INFO_6W), entry i at pAddr + i × size, with strings copied out
        /// before the buffer is freed. A failed second call returns null.
        /// </summary>
        public static Winspool.DRIVER_INFO_6W[] EnumPrinterDrivers()
        {
            uint pcbNeeded = 0;
            uint pcReturned = 0;

            if (Natives.EnumPrinterDriversW(null, null, 6, IntPtr.Zero, 0, out pcbNeeded, out pcReturned))
            {
                return null;
            }
            
            IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

            if (Natives.EnumPrinterDriversW(null, null, 6, pAddr, pcbNeeded, out pcbNeeded, out pcReturned))
            {
                Winspool.DRIVER_INFO_6W[] retval = new Winspool.DRIVER_INFO_6W[pcReturned];
                retval[0] = (Winspool.DRIVER_INFO_6W)Marshal.PtrToStructure(pAddr, typeof(Winspool.DRIVER_INFO_6W));
                long addr = pAddr.ToInt64();
                Type type = typeof(Winspool.DRIVER_INFO_6W);
                int size = Marshal.SizeOf(type);
                for (int i = 0; i < pcReturned; i++)
                {
                    retval[i] = (Winspool.DRIVER_INFO_6W)Marshal.PtrToStructure(new System.IntPtr(addr), type);
                    addr += size;
                }

                Marshal.FreeHGlobal(pAddr);
                return retval;

            }

            return null;
        }

        /// <summary>
        /// Lists level 1 printer records for the given printerEnum flags and name. The attribute
        /// demands AllPrinting permission from callers where code access security is enforced. It
        /// returns null when the size query succeeds or the fill call fails; otherwise it returns
        /// one record per returned entry, read at the struct's marshalled size.
        /// </summary>
        [PrintingPermission(SecurityAction.Demand, Level = PrintingPermissionLevel.AllPrinting, Unrestricted = true)]
        public static Winspool.PRINTER_INFO_1W[] EnumPrinters1(UInt32 printerEnum, string name)
        {
            uint cbNeeded = 0;
            uint cReturned = 0;
            IntPtr pAddr = IntPtr.Zero;

            if (Natives.EnumPrintersW(printerEnum, name, 1, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                Marshal.GetLastWin32Error();
                return null;
            }
            Marshal.GetLastWin32Error();
            
            // Pads the reported size by 2000 bytes, so 1,500 becomes a 3,500-byte buffer; the
            // second call still succeeds if the needed size grows by up to 2000 bytes between the
            // calls.
            cbNeeded += 2000;
            pAddr = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)cbNeeded);

            if (Natives.EnumPrintersW(printerEnum, name, 1, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
            {
                Winspool.PRINTER_INFO_1W[] retval = new Winspool.PRINTER_INFO_1W[cReturned];
                retval[0] = (Winspool.PRINTER_INFO_1W)Marshal.PtrToStructure(pAddr, typeof(Winspool.PRINTER_INFO_1W));
                long addr = pAddr.ToInt64();
                Type type = typeof(Winspool.PRINTER_INFO_1W);
                int size = Marshal.SizeOf(type);
                for (int i = 0; i < cReturned; i++)
                {
                    retval[i] = (Winspool.PRINTER_INFO_1W)Marshal.PtrToStructure(new System.IntPtr(addr), type);
                    addr += size;
                }

                Marshal.FreeHGlobal(pAddr);
                return retval;
            }

            Marshal.GetLastWin32Error();

            return null;
        }

        /// <summary>
        /// Level 2 printer enumeration, used by ClonePrinter with PRINTER_ENUM_LOCAL and an empty
        /// name. name must not be null, since Encoding.UTF8.GetBytes throws on null. It returns
        /// null when the size query succeeds or the fill call fails; otherwise it returns records
        /// read at a stride of their marshalled size, with strings copied before the buffer is
        /// freed.
        /// </summary>
        public static Winspool.PRINTER_INFO_2W[] EnumPrinters(UInt32 printerEnum, string name)
        {
            UInt32 cbNeeded = 0;
            UInt32 cReturned = 0;

            byte[] tempArray = System.Text.Encoding.UTF8.GetBytes(name);
            IntPtr temp = Marshal.AllocHGlobal(name.Length + 1);
            Marshal.Copy(tempArray, 0, temp, name.Length);
            if (Natives.EnumPrintersW(printerEnum, name, 2, IntPtr.Zero, 0, ref cbNeeded, ref cReturned))
            {
                return null;
            }

            Marshal.GetLastWin32Error();

            cReturned = Natives.GetLastError();
            
            IntPtr pAddr = Marshal.AllocHGlobal((int)cbNeeded);

            if (Natives.EnumPrintersW(printerEnum, name, 2, pAddr, cbNeeded, ref cbNeeded, ref cReturned))
            {
                Winspool.PRINTER_INFO_2W[] retval = new Winspool.PRINTER_INFO_2W[cReturned];
                retval[0] = (Winspool.PRINTER_INFO_2W)Marshal.PtrToStructure(pAddr, typeof(Winspool.PRINTER_INFO_2W));
                long addr = pAddr.ToInt64();
                Type type = typeof(Winspool.PRINTER_INFO_2W);
                int size = Marshal.SizeOf(type);
                for (int i = 0; i < cReturned; i++)
                {
                    retval[i] = (Winspool.PRINTER_INFO_2W)Marshal.PtrToStructure(new System.IntPtr(addr), type);
                    addr += size;
                }

                Marshal.FreeHGlobal(pAddr);
                return retval;
            }

            return null;
        }

        /// <summary>
        /// Lists level 2 port records for serverName, or for the local machine when it is null.
        /// Failure throws instead of returning null: a zero size from the first call is logged and
        /// raised as a Win32Exception with the last-error code, and so is a failed second call.
        /// Entries are read at a stride of Marshal.SizeOf(PORT_INFO_2W), with strings copied before
        /// the buffer is freed.
        /// </summary>
        public static Winspool.PORT_INFO_2W[] EnumPorts(string serverName = null)
        {
            uint pcbNeeded = 0;
            uint pcReturned = 0;
            Natives.EnumPortsW(serverName, 2, IntPtr.Zero, 0, out pcbNeeded, out pcReturned);

            if (pcbNeeded == 0)
            {
                SimpleLog.Log.Error("EnumPorts: Server: {0}, no ports returned, cc: {1}", 
                    serverName,
                    Marshal.GetLastWin32Error());
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

            if (Natives.EnumPortsW(serverName, 2, pAddr, pcbNeeded, out pcbNeeded, out pcReturned))
            {
                IntPtr ptrOffset = pAddr;
                Winspool.PORT_INFO_2W[] retval = new Winspool.PORT_INFO_2W[pcReturned];
                for (int i = 0; i < pcReturned; i++)
                {
                    retval[i] = (Winspool.PORT_INFO_2W)Marshal.PtrToStructure(ptrOffset, typeof(Winspool.PORT_INFO_2W));
                    ptrOffset = new IntPtr(ptrOffset.ToInt64() + Marshal.SizeOf(typeof(PORT_INFO_2W)));
                }

                Marshal.FreeHGlobal(pAddr);
                return retval;
            }

            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), string.Format("EnumPorts: Server: {0}, failed, cc: {1}", serverName, Marshal.GetLastWin32Error()));
        }

        /// <summary>
        /// Removes the named driver from the local server and current environment. Error 1797,
        /// driver unknown, gives false rather than an exception; any other failure throws a
        /// Win32Exception, and success returns true.
        /// </summary>
        public static bool DeletePrinterDriver(string sDriverName)
        {
            
            if (!Natives.DeletePrinterDriverW(null, null, sDriverName))
            {
                if (Marshal.GetLastWin32Error() == 1797)
                {
                    // The returned error if the driver is not found
                    return false;
                }
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return true;
        }

        /// <summary>
        /// Opens the printer with full access, purges its queue if ClearQueue is set, then deletes
        /// it. It returns false only when OpenPrinter fails with 1801, an invalid printer name,
        /// returns true on success and throws a Win32Exception for every other failure. Purging
        /// first means the deletion is not held pending until queued jobs finish. The defaults
        /// buffer and handle are released in finally, on the early false return too.
        /// </summary>
        public static bool DeletePrinter(string sPrinter, bool ClearQueue = true, int timeout = 5)
        {
            IntPtr hPrinter = IntPtr.Zero;
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ALL_ACCESS);
            IntPtr ptrPrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
            Marshal.StructureToPtr(pd, ptrPrinterDefaults, false);
            try
            {
                if (!Natives.OpenPrinter(sPrinter, out hPrinter, ptrPrinterDefaults))
                {
                    // returned if the printer doesn't exist
                    if (Marshal.GetLastWin32Error() == 1801)
                    {
                        return false;
                    }
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                if (ClearQueue)
                {
                    // A purge command at level 0 does not read the printer record, so an empty
                    // PRINTER_INFO_2W is enough.
                    PRINTER_INFO_2W pInfo = new PRINTER_INFO_2W();

                    if (!Natives.SetPrinterW(hPrinter, 0, ref pInfo, PRINTER_CONTROL_PURGE))
                    {
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }

                    
                    
                }


                if (!Natives.DeletePrinter(hPrinter))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (ptrPrinterDefaults != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptrPrinterDefaults);

                }

                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);
                    
                }

            }
            

            return true;
        }

        /// <summary>
        /// Runs a PrintUIEntryW command line inside this process and returns its result. An
        /// exception is logged and yields 0, the same value a successful call returns.
        /// </summary>
        private static int printUiInterface(string cmd)
        {
            SimpleLog.Log.Debug("Winspool PrinterUI: {0}", cmd);
            int retval = 0;
            try
            {
                retval = Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmd, 0);
            }
            catch (System.Exception ex2)
            {
                SimpleLog.Log.Error("Winspool: PrinterUI exception", ex2.Message);
            }
            return retval;
            
        }

        /// <summary>
        /// Creates destinationprintername on the existing port destinationportname, copying the
        /// source printer's driver, comment, location, print processor, separator file, parameters,
        /// data type and security descriptor, with both priorities set to 1. It returns false when
        /// the source printer or the port is not found or when any step inside the try throws, and
        /// true otherwise. With copyconfig it also copies the printer settings by running printui
        /// twice through rundll32.
        /// </summary>
        public static bool ClonePrinter(string sourceprintername, string destinationprintername, string destinationportname, bool copyconfig = false)
        {
            Winspool.PRINTER_INFO_2W[] printers = EnumPrinters((uint)Winspool.PRINTER_ENUM_LOCAL, string.Empty);
            Winspool.PORT_INFO_2W[] ports = EnumPorts();
            
            string rundll32fullpath = null;
            
            // The rundll32 path is chosen by Win32Utils.Is64BitProcess.
            if (NetworkUtils.Win32Utils.Is64BitProcess)
            {
                rundll32fullpath = "c:\\Windows\\sysWow64\\rundll32.exe";
            }
            else
            {
                rundll32fullpath = "c:\\Windows\\system32\\rundll32.exe";
            }
            // SingleOrDefault on a struct array yields a default struct when nothing matches, so a
            // null pPrinterName means not found. Two entries with the same name make it throw, and
            // that happens outside the try block.
            Winspool.PRINTER_INFO_2W source  = printers.SingleOrDefault(p => p.pPrinterName == sourceprintername);
            if (source.pPrinterName != null)
            {
                Winspool.PORT_INFO_2W port = ports.SingleOrDefault(p => p.pPortName == destinationportname);
                if (port.pPortName == null)
                {
                    SimpleLog.Log.Error("Seaching for a port that doesn'e exists: {0}", destinationportname);
                    return false;
                }

                Winspool.PRINTER_INFO_2W destination = new Winspool.PRINTER_INFO_2W();
                destination.pPrinterName = destinationprintername;
                destination.pPortName = destinationportname;
                destination.pComment = source.pComment;
                destination.pDriverName = source.pDriverName;
                destination.pLocation = source.pLocation;
                destination.pPrintProcessor = source.pPrintProcessor;
                destination.pSepFile = source.pSepFile;
                destination.pParameters = source.pParameters;
                destination.Priority = 1;
                destination.DefaultPriority = 1;
                destination.pDatatype = source.pDatatype;
                try
                {
                    // The source handle needs only use access. Its level 2 buffer must stay
                    // allocated until AddPrinter has run, because the copied pSecurityDescriptor
                    // points into that buffer; only then does the finally block free it and close
                    // the handle.
                    IntPtr hSource = OpenPrinter(sourceprintername, new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ACCESS_USE));
                    IntPtr pSourceInfo = IntPtr.Zero;
                    try
                    {
                        destination.pSecurityDescriptor = GetPrinter(hSource, out pSourceInfo).pSecurityDescriptor;
                        AddPrinter(destination);
                    }
                    finally
                    {
                        if (pSourceInfo != IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(pSourceInfo);
                        }
                        Natives.ClosePrinter(hSource);
                    }
                    if (copyconfig)
                    {
                        // Settings pass through a temporary file: /Ss saves them from the source
                        // and /Sr restores them to the destination, with the same trailing flags.
                        // Double quotes are removed from the names so they cannot end the quoted
                        // /n argument early. Each process is waited on without a time limit, and
                        // the file is deleted afterwards.
                        string configFile = Path.GetTempFileName();
                        SimpleLog.Log.Debug("Winspool: Clone Printer, create temp file: {0}", configFile);
                        String fileName = rundll32fullpath;
                        String args = String.Format("printui.dll,PrintUIEntry /Ss /n\"{0}\" /a\"{1}\" c d u", sourceprintername.Replace("\"", string.Empty), configFile);
                        using (Process p = new Process())
                        {
                            p.StartInfo = new ProcessStartInfo(fileName, args);
                            p.StartInfo.RedirectStandardOutput = false;
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.CreateNoWindow = false;
                            p.StartInfo.Verb = "runas";

                            SimpleLog.Log.Debug("Winspool: Clone Printer, Saved configuration");
                            p.Start();
                            p.WaitForExit();
                        }
                        args = String.Format("printui.dll,PrintUIEntry /Sr /n\"{0}\" /a\"{1}\" c d u", destinationprintername.Replace("\"", string.Empty), configFile);
                        using (Process p = new Process())
                        {
                            p.StartInfo = new ProcessStartInfo(fileName, args);
                            p.StartInfo.RedirectStandardOutput = false;
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.CreateNoWindow = false;
                            p.StartInfo.Verb = "runas";

                            SimpleLog.Log.Debug("Winspool: Clone Printer, Saved configuration");
                            p.Start();
                            p.WaitForExit();
                        }
                        File.Delete(configFile);
                    }

                    return true;
                }
                catch 
                {
                    // Every exception gives false, including one raised after AddPrinter
                    // succeeded, so the new printer can exist even when the result is false.
                    return false;
                }

            }
            else
            {
                return false;
            }            
        }

        /// <summary>
        /// PrintTestPagePrintUI2 Print test page
        /// 
        /// </summary>
        /// <param name="printername"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static void PrintTestPagePrintUI2(string printername, int timeout = 30, Action<int> getidcmd = null)
        {
            // Runs printui /k /n for the quoted printer name in a separate rundll32 process.
            // getidcmd, when given, receives the process id right after Start and before the wait.
            // The wait lasts timeout seconds, 30 giving 30,000 ms; if the process is still running
            // it is killed, given up to 10 seconds to exit, and a timeout exception is thrown.
            String runargs = "/k /n \"" + printername + "\" ";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "rundll32";
                process.StartInfo.Arguments = "printui.dll,PrintUIEntry " + runargs;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                if (getidcmd != null)
                {
                    getidcmd(process.Id);
                }
                process.WaitForExit(1000 * timeout);
                if (process.HasExited == false)
                {
                    process.Kill();
                    process.WaitForExit(10000);
                    throw new System.Exception("Timed out waiting for printing command to return");
                }
            }
        }

        /// <summary>
        /// InstallPrinterFromInfPrintUI Install printer
        /// 
        /// </summary>
        /// <param name="printername"></param>
        /// <param name="infpath"></param>
        /// <param name="drivername"></param>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static void InstallPrinterFromInfPrintUI(string printername, string infpath, string drivername, string url, int timeout = 300)
        {
            // Installs the printer inside this process through PrintUIEntryW, then polls
            // isPrinterInstalled every 2 seconds up to timeout times, so the default 300 allows
            // about 600 seconds. On Win32NT version 5.1, timeout is doubled first, giving 600
            // polls, about 1,200 seconds. A non-zero PrintUIEntryW result throws a Win32Exception
            // with the last error, and reaching the poll limit throws a timeout exception.
            OperatingSystem os = Environment.OSVersion;

            if (os.Platform == PlatformID.Win32NT && os.Version.Major==5 && os.Version.Minor == 1)
            {
                // Windows XP double initial timeout, as it is slow
                timeout *= 2;                
            }
            string infDir = Path.GetDirectoryName(infpath);
            // Every path and name is wrapped in double quotes; the printer name goes into both /b
            // and /n, and the URL into /r.
            string args = "/if " + "/f \"" + infpath + "\" " + "/l \"" + infDir + "\" " + "/m \"" + drivername + "\" " + "/b \"" + printername + "\" " + "/x " + "/n \"" + printername + "\" " + "/r \"" + url + "\" " + "/u " + "/z " + "/q" + "";
            SimpleLog.Log.Debug("Install PrinterUI: {0}", args);

            int cc = Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, args, 0);
            if (cc != 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            for (int i = 0; i < timeout; i++)
            {
                if (isPrinterInstalled(printername))
                {
                    return;
                }
                Thread.Sleep(2 * 1000);
            }

            throw new System.Exception("Timed out waiting for driver to finish installing");

        }

        /// <summary>
        /// InstallPrinterFromInfPrintUI2 Use rundll32 printui.dll to install printer
        /// printui.dll is located in c:\\Windows\\System32 folder
        /// </summary>
        /// <param name="printername"></param>
        /// <param name="infpath"></param>
        /// <param name="drivername"></param>
        /// <param name="url"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static void InstallPrinterFromInfPrintUI2(string printername, string infpath, string drivername, string url, int timeout = 300)
        {
            // Runs the same install in a separate rundll32 process without the trailing /q. It
            // waits up to timeout seconds for the process to exit and then polls
            // isPrinterInstalled once a second up to timeout times, so the default 300 allows
            // about 600 seconds in all, and success is decided by the poll alone. If the process
            // is still running after the wait, it is killed, and the exception says whether it
            // exited within 10 seconds.
            using (Process process = new Process())
            {
                string infDir = Path.GetDirectoryName(infpath);
                process.StartInfo.FileName = "rundll32";
                process.StartInfo.Arguments = "printui.dll,PrintUIEntry /if " + "/f \"" + infpath + "\" " + "/l \"" + infDir + "\" " + "/m \"" + drivername + "\" " + "/b \"" + printername + "\" " + "/x " + "/n \"" + printername + "\" " + "/r \"" + url + "\" " + "/u " + "/z ";
                SimpleLog.Log.Debug("Install PrinterUI2: {0}", process.StartInfo.Arguments);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Worst case the timeout should be 2 times the value

                process.WaitForExit(1000 * timeout);
                if (process.HasExited == true)
                {
                    for (int i = 0; i < timeout; i++)
                    {
                        if (isPrinterInstalled(printername))
                        {
                            return;
                        }
                        Thread.Sleep(1000);
                    }
                    throw new System.Exception("Timed out waiting for printer to be installed");
                }
                else
                {
                    process.Kill();
                    process.WaitForExit(10000);
                    if (process.HasExited == true)
                    {
                        throw new System.Exception("Timed out waiting for printui command to return");
                    }
                    else
                    {
                        throw new System.Exception("Could not kill printui command");
                    }
                }
            }
        }

        /// <summary>
        /// Installs drivername from infpath and returns the inf path actually used. When
        /// driverInStore is false, the package is first uploaded to the driver store and the
        /// store's copy of the inf replaces infpath; when true, infpath is used as given.
        /// InstallPrinterDriverFromPackageW then installs the driver with overwrite passed as flag
        /// 1 or 0. A result of 0 returns the path; anything else throws a Win32Exception with the
        /// last error.
        /// </summary>
        public static string InstallPrinterDriverFromInfAPI(string infpath, string drivername, bool overwrite, int timeout, bool driverInStore)
        {
            string installInfPath = infpath;
            int cc = 0;


            /*
             *  Win7x64:
             * C:\inf\prnms001.inf
             * C:\Windows\System32\spool\drivers\x64\3\prnms001.inf
             * C:\Windows\System32\spool\drivers\x64\3\prnms001.inf <- upload with InstallPrinterDriverFromPackage
             */

            /* WinXPx86
             
             * c:\inf\prnmh125.inf
             * C:\WINDOWS\system32\DriverStore\FileRepository\prnmh125.inf_e510c274\prnmh125.inf <- upload with 
             * C:\WINDOWS\inf\prnmh125.inf                          <- use full inf path via InstallPrinterDriverFromPackageW
            */

            
            if (driverInStore == false)
            {
                // Go ahead and upload the inf driver to the driver store. Instead of using pnputil command, use UploadPrinterDriverPackage()

                uint cbBuf2 = 1000;
                // The upload writes the path of the inf inside the driver store into this
                // 1000-byte buffer, and pcchInfPath carries the buffer capacity into the call.
                IntPtr pNewInfPath2 = Marshal.AllocCoTaskMem((int)cbBuf2);
                IntPtr pcchInfPath = Marshal.AllocCoTaskMem(8);   // any pointer should be of size 4 on 32-bit and 8 on 64-bit windows
                Marshal.WriteInt64(pcchInfPath, (Int64)cbBuf2);
                int cc2 = 0;

                cc2 = Natives.UploadPrinterDriverPackageW(null, infpath, null, (uint)(UPDP_CHECK_DRIVERSTORE | UPDP_SILENT_UPLOAD), IntPtr.Zero, pNewInfPath2, pcchInfPath);

                SimpleLog.Log.Debug("UploadPrinterDriver: cc = {0}", cc2);
                installInfPath = Marshal.PtrToStringUni(pNewInfPath2);

                Marshal.FreeCoTaskMem(pNewInfPath2);
                Marshal.FreeCoTaskMem(pcchInfPath);

                // A non-zero upload result falls back to pnputil -a, waited on for timeout seconds
                // and killed if still running. The store copy is then looked up by file name
                // through InstallerUtilities.FindInfPathStore. An empty result throws, and a found
                // path is returned at once, so on this path InstallPrinterDriverFromPackageW is
                // not called.
                if (cc2 != 0)
                {
                    // Try the pnputil.exe 
                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = "pnputil";
                        process.StartInfo.Arguments = "-a \"" + infpath + "\"";
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();

                        process.WaitForExit(1000 * timeout);
                        if (process.HasExited == false)
                        {
                            process.Kill();
                            process.WaitForExit(10000);
                        }
                    }

                    installInfPath = InstallerUtils.InstallerUtilities.FindInfPathStore(Path.GetFileName(infpath));
                    if (String.IsNullOrEmpty(installInfPath))
                    {
                        SimpleLog.Log.Debug("UploadPrinterDriver: Failed, Dropping printer install");
                        throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                    }
                    else
                    {
                        SimpleLog.Log.Debug("UploadPrinterDriver: New inf: {0}", installInfPath);
                        return installInfPath;
                    }
                }
            }







            cc = Natives.InstallPrinterDriverFromPackageW(null, installInfPath, drivername, null, (uint)(overwrite == true ? 1 : 0));
            SimpleLog.Log.Debug("InstallPrinterDriver: cc = {0}", cc);
            
            if (cc == 0)
            {
                return installInfPath;                
            }
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// InstallPrinterDriverFromInfPrintUI1 Install Driver based on an inf driver
        /// 
        /// </summary>
        /// <param name="infpath"></param>
        /// <param name="drivername"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        /// 
        public static void InstallPrinterDriverFromInfPrintUI1(string infpath, string drivername, bool overwrite = true, int timeout = 30)
        {
            // Adds the driver inside this process with PrintUIEntryW. A null infpath leaves out
            // the /f part, so driver D with no inf gives /ia /m "D" /q. A non-zero result throws;
            // otherwise isDriverInstalled is polled once a second up to timeout times, and a
            // timeout exception follows if the driver never appears.
            String args = "/ia " + ((infpath != null) ? ("/f \"" + infpath + "\" ") : "") + "/m \"" + drivername + "\" /q";
            SimpleLog.Log.Debug("Install PrinterDriverUI: {0}", args);

            int cc = Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, args, 0);
            if (cc != 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            for (int i = 0; i < timeout; i++)
            {
                if (isDriverInstalled(drivername))
                {
                    return;
                }
                Thread.Sleep(1000);
            }

            throw new System.Exception("Timed out waiting for driver to finish installing");
        }

        /// <summary>
        /// InstallPrinterDriverFromInfPrintUI2 Install printer based on an infpath
        /// 
        /// </summary>
        /// <param name="infpath"></param>
        /// <param name="drivername"></param>
        /// <param name="overwrite"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static int InstallPrinterDriverFromInfPrintUI2(string infpath, string drivername, bool overwrite=true, int timeout=30)
        {
            // Adds the driver in a separate rundll32 process and returns a code instead of
            // throwing. It returns 0 when the process exits with 0, or when it exits with another
            // code but isDriverInstalled finds the driver within timeout polls a second apart. It
            // returns -1 when the process exits non-zero and the driver never appears, or when it
            // overran timeout seconds and was killed, and -2 when it is still running 10 seconds
            // after the kill.
            string infDir = Path.GetDirectoryName(infpath);
            using (Process process = new Process())
            {
                process.StartInfo.FileName = "rundll32";
                process.StartInfo.Arguments = "printui.dll,PrintUIEntry /ia " + "/f \"" + infpath + "\" " + "/l \"" + infDir + "\" " + "/m \"" + drivername + "\"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                // Worst case the timeout should be 2 times the value

                process.WaitForExit(1000 * timeout);
                if (process.HasExited == true)
                {
                    int exitCode = process.ExitCode;
                    if (exitCode != 0)
                    {
                        exitCode = -1;
                        for (int i = 0; i < timeout; i++)
                        {
                            if (isDriverInstalled(drivername))
                            {
                                return 0;
                            }
                            Thread.Sleep(1000);
                        }
                    }
                    return exitCode;

                }
                else
                {
                    process.Kill();
                    process.WaitForExit(10000);
                    return (process.HasExited == true) ? -1 : -2;
                }
            }
        }

        public static void InstallMonitor(string aMonitorDLL)
        {
            // Registers a level 2 port monitor on the local machine under the fixed name
            // ControlPrint for environment Windows NT x86, loading aMonitorDLL. AddMonitor returns
            // 0 on failure, which is reported with the last-error code and that 0.
            Winspool.MONITOR_INFO_2 Mi2;
            StringBuilder sb = new StringBuilder();


            Mi2 = new MONITOR_INFO_2();
            Mi2.pName = "ControlPrint";
            Mi2.pEnvironment = "Windows NT x86";
            Mi2.pDLLName = aMonitorDLL;

            int RetVal = Natives.AddMonitor(null, 2, ref Mi2);

            if (RetVal == 0)
            {
                throw new Exception("Failed to add monitor. Error:" + Marshal.GetLastWin32Error() + " : " + RetVal);
            }
        }



        /// <summary>
        /// Opens pPrinterName with the given defaults and hands the handle to the caller, who must
        /// release it with Natives.ClosePrinter. The defaults are marshalled into a CoTaskMem
        /// buffer that finally frees whether the open succeeds or not. Failure throws an exception
        /// naming the printer and the last-error code, so the method returns only after a
        /// successful open.
        /// </summary>
        public static IntPtr OpenPrinter(string pPrinterName, PRINTER_DEFAULTS pDefault)
        {
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr ptrPrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(pDefault));
            Marshal.StructureToPtr(pDefault, ptrPrinterDefaults, false);
            try
            {
                if (!Natives.OpenPrinter(pPrinterName, out hPrinter, ptrPrinterDefaults))
                {
                    int cc = Marshal.GetLastWin32Error();
                    throw new System.Exception("Could not open printer " + pPrinterName + " got error code: " +  cc.ToString());
                }
            }
            finally
            {
                if (ptrPrinterDefaults != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptrPrinterDefaults);                   
                }
            }
            return hPrinter;
        }

        /// <summary>
        /// Reads the level 2 record for an open handle with the two-call pattern; a zero size from
        /// the first call throws, and a failed second call throws a Win32Exception. The filled
        /// buffer goes back through pInfo and is not freed here. The caller must free it with
        /// Marshal.FreeHGlobal, and must keep it until it has finished with the returned pDevMode
        /// and pSecurityDescriptor, which point into it.
        /// </summary>
        public static PRINTER_INFO_2W GetPrinter(IntPtr hPrinter, out IntPtr pInfo)
        {
            uint cdByteNeeded = 0;
            PRINTER_INFO_2W PrinterInfo = new PRINTER_INFO_2W();

            Natives.GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out cdByteNeeded);
            pInfo = IntPtr.Zero;
            if (cdByteNeeded == 0)
            {   //Exception here is proper!!!
                throw new System.Exception("Could not get size of PRINTER_INFO_2W");
            }

            IntPtr ptrPrinterInfo = Marshal.AllocHGlobal((int)cdByteNeeded);
            if (!Natives.GetPrinterW(hPrinter, 2, ptrPrinterInfo, cdByteNeeded, out cdByteNeeded))
            {
                int cc = Marshal.GetLastWin32Error();
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            pInfo = ptrPrinterInfo;
            PrinterInfo = (PRINTER_INFO_2W)Marshal.PtrToStructure(ptrPrinterInfo, typeof(PRINTER_INFO_2W));
            return PrinterInfo;
        }

        /// <summary>
        /// This function use the wmi service to reset the printer location
        /// Using SetPrinterW in C++ would have no effect
        /// </summary>
        /// <param name="printerName"></param>
        /// <param name="location"></param>
        public static void SetPrinterLocation(string printerName, string location)
        {
            // WMI is Windows only; elsewhere the location stays unset
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            // Every call waits 5 seconds before connecting to WMI in the default namespace.
            Thread.Sleep(5000);
            ManagementScope objScope = new ManagementScope(ManagementPath.DefaultPath);
            objScope.Connect();

            SelectQuery selectQuery = new SelectQuery();
            // Escapes the name for a WQL string literal. Backslashes are doubled before
            // apostrophes gain a backslash, so the added backslashes are not doubled again:
            // \\srv\Lab's becomes \\\\srv\\Lab\'s. A null name becomes an empty literal.
            string escapedPrinterName = (printerName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            selectQuery.QueryString = string.Format("SELECT * FROM Win32_Printer Where Name='{0}'", escapedPrinterName);

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(objScope, selectQuery);

            ManagementObjectCollection printerCollection = searcher.Get();

            List<ManagementObject> printers = new List<ManagementObject>();
            try
            {
                // Each matching Win32_Printer gets its Location property set and committed with
                // Put. Exceptions raised here are only logged, while failures in connecting or
                // querying above reach the caller.
                foreach (ManagementObject printer in printerCollection)
                {
                    printer.Properties["Location"].Value = location;
                    printer.Put();
                }
            }

            catch (Exception ex)
            {
                SimpleLog.Log.Debug("SetPrinterLocation: exception {0}", ex.Message);
            }
        }

        /// <summary>
        /// Starts a document at level 1 and returns the spooler's job id, which GetJob and SetJob
        /// then take as dwJobHandle. A returned 0 means failure and becomes an exception carrying
        /// the last-error code.
        /// </summary>
        public static uint StartDocPrinter(IntPtr hPrinter, Winspool.DOC_INFO_1W psDocInfo)
        {
            uint lpdwJob;

            lpdwJob = Natives.StartDocPrinterW(hPrinter, 1, psDocInfo);
            if (lpdwJob == 0)
            {
                int cc = Marshal.GetLastWin32Error();
                throw new System.Exception("Can't perform StartDocPrinter got error code: " + cc.ToString());
            }
            return lpdwJob;
        }

        /// <summary>
        /// Reads the level 2 record of job dwJobHandle with the two-call pattern: a zero size from
        /// the first call throws, and a failed second call throws a Win32Exception. Only strings
        /// and numbers are copied into the returned object before finally frees the buffer, so its
        /// pDevMode and pSecurityDescriptor are not usable pointers afterwards, which is why
        /// PrintRAW zeroes them before SetJob.
        /// </summary>
        public static JOB_INFO_2W GetJob(IntPtr hPrinter, uint dwJobHandle)
        {
            uint cbNeeded = 0;
            Winspool.JOB_INFO_2W ji2 = new JOB_INFO_2W();

            Natives.GetJobW(hPrinter, dwJobHandle, 2, IntPtr.Zero, 0, out cbNeeded);
            if (cbNeeded == 0)
            {
                throw new System.Exception("Could not get size of JOB_INFO_2W");
            }

            IntPtr ptrJobInfo = Marshal.AllocHGlobal((int)cbNeeded);
            try
            {
                if (!Natives.GetJobW(hPrinter, dwJobHandle, 2, ptrJobInfo, cbNeeded, out cbNeeded))
                {
                    int cc = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }

                ji2 = (JOB_INFO_2W)Marshal.PtrToStructure(ptrJobInfo, typeof(Winspool.JOB_INFO_2W));
            }
            finally
            {                
                if (ptrJobInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrJobInfo);
                }
            }
            return ji2;
        }

        /// <summary>
        /// GetDriverInf retrieve DRIVER_INFO_8 from the printer,
        /// and get its OEM driver inf location
        /// 
        /// </summary>
        /// <param name="pPrinterName"></param>
        /// <returns></returns>
        public static string GetDriverInf(string pPrinterName)
        {

            // Returns the inf path from the printer's level 8 driver record, or an empty string
            // when the record has no driver name or reading it throws, which is logged. The handle
            // is opened with administer access before the try block, so a failure to open reaches
            // the caller as the helper's exception; an opened handle is closed in finally.
            Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(System.IntPtr.Zero, System.IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ACCESS_ADMINISTER);
            IntPtr hPrinter = OpenPrinter(pPrinterName, pd);

            try
            {
                Winspool.DRIVER_INFO_8 driverInfo = GetPrinterDriver(hPrinter);
                if (String.IsNullOrEmpty(driverInfo.pName)==false)
                {
                    return driverInfo.pszInfPath;
                }

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WinSpool: Get Printer Driver: Exception: {0}", ex.Message);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);                   
                }                
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Reads the level 8 driver record for an open printer handle, where a null environment
        /// means the current one. A zero size from the first call throws, a failed second call
        /// throws a Win32Exception, and the strings are copied into the returned struct before
        /// finally frees the buffer.
        /// </summary>
        public static DRIVER_INFO_8 GetPrinterDriver(IntPtr hPrinter)
        {

            uint cdByteNeeded = 0;
            Winspool.DRIVER_INFO_8 printerInfo = new DRIVER_INFO_8();

            Natives.GetPrinterDriverW(hPrinter, null, 8, IntPtr.Zero, 0, out cdByteNeeded);
            if (cdByteNeeded == 0)
            {
                throw new System.Exception("Could not get size of DRIVER_INFO_8");
            }

            IntPtr driverInfoX = Marshal.AllocHGlobal((int)cdByteNeeded);
            try
            {
                if (!Natives.GetPrinterDriverW(hPrinter, null, 8, driverInfoX, cdByteNeeded, out cdByteNeeded))
                {
                    int cc = Marshal.GetLastWin32Error();
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                printerInfo = (DRIVER_INFO_8)Marshal.PtrToStructure(driverInfoX, typeof(Winspool.DRIVER_INFO_8));

            }
            finally
            {
                if (driverInfoX != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(driverInfoX);
                }
            }

            return printerInfo;
        }

        /// <summary>
        /// Copies psJobInfo2 into a fresh unmanaged buffer of its marshalled size and passes it at
        /// level 2 with Command to SetJobW. Command 0 only applies the record; a JOB_CONTROL_ value
        /// such as JOB_CONTROL_PAUSE (1) also acts on the job. Failure throws with the job id and
        /// last-error code, and the buffer is freed in finally.
        /// </summary>
        public static void SetJob(IntPtr hPrinter, uint dwJobHandle, JOB_INFO_2W psJobInfo2, uint Command)
        {
            IntPtr ptrJobInfo = Marshal.AllocHGlobal(Marshal.SizeOf(psJobInfo2));
            try
            {
                Marshal.StructureToPtr(psJobInfo2, ptrJobInfo, false);
                if (!Natives.SetJobW(hPrinter, dwJobHandle, 2, ptrJobInfo, Command))
                {
                    int cc = Marshal.GetLastWin32Error();
                    throw new System.Exception("Can't SetJob on " + dwJobHandle.ToString() + " got error code: " + cc.ToString());
                }
            }
            finally
            {
                if (ptrJobInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrJobInfo);
                }
            }
        }

        /// <summary>
        /// Writes aSize bytes of aBytes, starting at aIndex, to the open document through an
        /// unmanaged buffer of exactly aSize bytes. Marshal.Copy throws when aIndex + aSize runs
        /// past the end of the array. It returns the byte count the spooler reports written, and a
        /// failed write throws with the last-error code.
        /// </summary>
        public static uint WritePrinter(IntPtr hPrinter, Byte[] aBytes, int aIndex, int aSize)
        {
            IntPtr pUnmanagedBytes = new IntPtr(0);
            uint WrittenBytes = 0;
            // ALLOCATE UNMANAGED MEMORY TO THE SIZE OF THE BUFFER.
            pUnmanagedBytes = Marshal.AllocHGlobal(aSize);
            try
            {
                // COPY THE MANAGED BYTE ARRAY TO THE UNMANAGED MEMORY.
                Marshal.Copy(aBytes, aIndex, pUnmanagedBytes, aSize);
                // SEND DATA TO PRINTER
                if (!Natives.WritePrinter(hPrinter, pUnmanagedBytes, (uint)(aSize), out WrittenBytes))
                {
                    int cc = Marshal.GetLastWin32Error();
                    throw new System.Exception("Can't WritePrinter got error code: " + cc.ToString());
                }
            }
            finally
            {
                if (pUnmanagedBytes != IntPtr.Zero)
                    // RELEASE ALLOCATED UNMANAGED MEMORY.
                    Marshal.FreeHGlobal(pUnmanagedBytes);
            }
            return WrittenBytes;
        }

        /// <summary>
        /// Ends the document that StartDocPrinter began on the same handle; failure throws with the
        /// last-error code.
        /// </summary>
        public static void EndDocPrinter(IntPtr hPrinter)
        {
            if (!Natives.EndDocPrinter(hPrinter))
            {
                int cc = Marshal.GetLastWin32Error();
                throw new System.Exception("Can't EndDocPrinter got error code: " + cc.ToString());
            }
        }

        /// <summary>
        /// Reports whether the printer opens with use access, a lower bar than isPrinterInstalled's
        /// full access. The helper throws on failure, so false comes through the catch, which logs
        /// the last error and the message; a handle that was opened is closed in finally.
        /// </summary>
        public static bool testPrinter(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            bool retVal = false;

            try
            {
                Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(System.IntPtr.Zero, System.IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ACCESS_USE);
                hPrinter = OpenPrinter(printerName, pd);
                if (hPrinter != IntPtr.Zero)
                {
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WinSpool:testPrinter failed. cc: {0}, ex: {1}", 
                    Marshal.GetLastWin32Error(),
                    ex.Message);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Fills manufacturer, driver name and hardware id from the printer's level 8 driver record
        /// and infers a page description language from the driver name. Outputs start as empty
        /// strings and keep that value for anything not reached. True means the record was read;
        /// false means opening or reading threw, which is logged.
        /// </summary>
        public static bool getPrinterDrvMfg(string printerName, out string mfg, out string drvName, out string hwId, out string pdl)
        {
            IntPtr hPrinter = IntPtr.Zero;
            bool retVal = false;
            mfg = string.Empty;
            drvName = string.Empty;
            hwId = string.Empty;
            pdl = string.Empty;
            try
            {
                Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(System.IntPtr.Zero, System.IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ACCESS_USE);
                hPrinter = OpenPrinter(printerName, pd);
                if (hPrinter != IntPtr.Zero)
                {
                    Winspool.DRIVER_INFO_8 info = GetPrinterDriver(hPrinter);
                    mfg = info.pszMfgName;
                    drvName = info.pName;
                    hwId = info.pszHardwareID;

                    // A null driver name throws here, and the catch turns that into false after
                    // mfg was already set. Tests run in order on the lowercased name and the first
                    // match wins, so names that contain others come first: pcl6 and pclxl before
                    // pcl, and xps before ps. Example PCL6 Class gives PCLXL, Example XPS Class
                    // gives XPS, and a name matching nothing leaves pdl empty.
                    string upperCaseDrivername = drvName.ToLower();
                    if (upperCaseDrivername.Contains("pcl6") || upperCaseDrivername.Contains("pclxl"))
                    {
                        pdl = "PCLXL";
                    }
                    else if (upperCaseDrivername.Contains("pcl"))
                    {
                        pdl = "PCL5";
                    }
                    else if (upperCaseDrivername.Contains("postscript"))
                    {
                        pdl = "POSTSCRIPT";
                    }
                    else if (upperCaseDrivername.Contains("pdf"))
                    {
                        pdl = "PDF";
                    }
                    else if (upperCaseDrivername.Contains("xps"))
                    {
                        pdl = "XPS";
                    }
                    else if (upperCaseDrivername.Contains("ps"))
                    {
                        pdl = "POSTSCRIPT";
                    }



                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WinSpool:getPrinterDrvMfg failed. cc: {0}, ex: {1}",
                    Marshal.GetLastWin32Error(),
                     ex.Message);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Opens the printer with use access, reads job jobId at level 2 and returns the record, or
        /// null when opening or reading throws, which is logged. The handle is closed in finally.
        /// </summary>
        public static JOB_INFO_2W OpenGetJob(string pPrinterName, int jobId)
        {
            Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ACCESS_USE);
            IntPtr hPrinter = IntPtr.Zero;
            JOB_INFO_2W job2 = null;

            try
            {
                hPrinter = OpenPrinter(pPrinterName, pd);
                job2 = GetJob(hPrinter, (uint)jobId);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WinSpool:OpenGetJob failed. cc: {0}, ex: {1}", 
                    Marshal.GetLastWin32Error(),
                    ex.Message);
                job2 = null;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);
                }
            }

            return job2;
        }

        /// <summary>
        /// Spools inStream to pPrinterName as one RAW document called pDocumentName and records
        /// pUserName as the job's user. One handle carries a fixed order: OpenPrinter,
        /// StartDocPrinter for the job id, GetJob and SetJob to update the record, WritePrinter per
        /// chunk, then EndDocPrinter. It returns the job record read just after the document
        /// started, or null when any step throws, which is logged; the handle is closed in finally
        /// either way.
        /// </summary>
        public static JOB_INFO_2W PrintRAW(string pPrinterName, string pDocumentName, string pUserName, Stream inStream)
        {
            Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ACCESS_USE);
            IntPtr hPrinter = IntPtr.Zero;
            string pDataType = "RAW";
            JOB_INFO_2W job2 = null;

            try
            {
                hPrinter = OpenPrinter(pPrinterName, pd);

                Winspool.DOC_INFO_1W doc1 = new DOC_INFO_1W();
                doc1.pDocName = pDocumentName;
                doc1.pDatatype = pDataType;
                doc1.pOutputFile = null;

                uint jobid = StartDocPrinter(hPrinter, doc1);
                // JOB_INFO_2W is a class, so job2 and jobinfo2 are the same object, and the
                // caller's result carries the user name and cleared fields set below. Position
                // JOB_POSITION_UNSPECIFIED keeps the queue place. Both pointers are zeroed because
                // GetJob has already freed the buffer they referred to, and SetJob with Command 0
                // applies the record without acting on the job.
                Winspool.JOB_INFO_2W jobinfo2 = GetJob(hPrinter, jobid);
                job2 = jobinfo2;
                jobinfo2.Position = Winspool.JOB_POSITION_UNSPECIFIED;
                jobinfo2.pDevMode = IntPtr.Zero;
                jobinfo2.pSecurityDescriptor = IntPtr.Zero;
                jobinfo2.pUserName = pUserName;
                SetJob(hPrinter, jobid, jobinfo2, 0);

                // The stream is read until Read returns 0, in 102,400-byte chunks, and only count
                // bytes of each are written: a 250,000-byte stream goes out as 102,400, 102,400
                // and 45,200 bytes.
                byte[] buffer = new byte[1024 * 100]; //Read in 100KB chunks
                int count = 0;
                while ((count = inStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Winspool.WritePrinter(hPrinter, buffer, 0, count);
                }
                Winspool.EndDocPrinter(hPrinter);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("WinSpool:PrintRAW failed. cc: {0}, ex: {1}", 
                    Marshal.GetLastWin32Error(),
                    ex.Message);
                job2 = null;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                {
                    Natives.ClosePrinter(hPrinter);
                }
            }

            return job2;
        }

        /// <summary>
        /// Builds SECURITY_ATTRIBUTES around a native descriptor converted from one of two SDDL
        /// strings at revision 1. The second string is chosen when Win32Utils.GetOSVersion contains
        /// WIN_7 or WIN_2008R2, and the first otherwise. The descriptor is allocated by the native
        /// conversion for release with LocalFree and passes to the caller. Conversion failure
        /// throws a plain Exception, and bInheritHandle is false.
        /// </summary>
        public static SECURITY_ATTRIBUTES GetUserFullRigthSA()
        {

            string OSEverEyoneFullControl = "D:(A;;LCSWDTSDRCWDWO;;;AU)(A;OICIIO;GA;;;AU)(A;OIIO;GA;;;CO)(A;OIIO;GA;;;AC)(A;;SWRC;;;WD)(A;CIIO;GX;;;WD)(A;;SWRC;;;AC)(A;CIIO;GX;;;AC)(A;;LCSWDTSDRCWDWO;;;BA)(A;OICIIO;GA;;;BA)";
            string OSWin7FullControl = "O:SYG:SYD:(A;;LCSWSDRCWDWO;;;LA)(A;OIIO;RPWPSDRCWDWO;;;LA)(A;OIIO;GA;;;CO)(A;;SWRC;;;WD)(A;CIIO;GX;;;WD)(A;;LCSWSDRCWDWO;;;BA)(A;OICIIO;GA;;;BA)";

            string OSVersion = NetworkUtils.Win32Utils.GetOSVersion();
            string strSecurityDescriptor = OSEverEyoneFullControl;

            if (OSVersion.Contains("WIN_7") || OSVersion.Contains("WIN_2008R2"))
            {
                strSecurityDescriptor = OSWin7FullControl;
            }
            IntPtr psd;
            psd = IntPtr.Zero;
            if (!Natives.ConvertStringSecurityDescriptorToSecurityDescriptor(strSecurityDescriptor, 1, out psd, IntPtr.Zero))
            {
                throw new System.Exception();
            }
            Winspool.SECURITY_ATTRIBUTES securityAttributes = new Winspool.SECURITY_ATTRIBUTES();
            securityAttributes.nLength = Marshal.SizeOf(securityAttributes);
            securityAttributes.lpSecurityDescriptor = psd;
            securityAttributes.bInheritHandle = false;
            return securityAttributes;
        }

        /// <summary>
        /// Replaces the printer's security descriptor with the one from GetUserFullRigthSA, using
        /// SetPrinterBin at level 3, whose record holds only that pointer. If the printer cannot be
        /// opened with full access the method returns quietly, and a failed set is only logged with
        /// GetLastError, so the caller gets no signal either way. The defaults buffer, the level 3
        /// buffer and the handle are released in finally.
        /// </summary>
        public static void setPrinterSecurity(string name)
        {
            IntPtr handle = IntPtr.Zero;
            IntPtr pdata = IntPtr.Zero;
            PRINTER_DEFAULTS _PrinterDefaults = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS);
            IntPtr hPrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(_PrinterDefaults));
            Marshal.StructureToPtr(_PrinterDefaults, hPrinterDefaults, false);

            try
            {

                if (!Natives.OpenPrinter(name, out handle, hPrinterDefaults))
                {
                    return;
                }

                PRINTER_INFO_3W _Pinfo3;
                _Pinfo3 = new PRINTER_INFO_3W();

                // The returned SECURITY_ATTRIBUTES only carries the descriptor pointer, which goes
                // into the level 3 record marshalled into CoTaskMem memory for SetPrinterBin.
                SECURITY_ATTRIBUTES sd = GetUserFullRigthSA();
                _Pinfo3.pSecurityDescriptor = sd.lpSecurityDescriptor;

                pdata = Marshal.AllocCoTaskMem(Marshal.SizeOf(_Pinfo3));
                Marshal.StructureToPtr(_Pinfo3, pdata, false);


                if (!Natives.SetPrinterBin(handle, 3, pdata, 0))
                {
                    uint cc = Natives.GetLastError();
                    SimpleLog.Log.Debug("SetSecurity: {0}", cc);
                }
            }
            finally
            {
                if (hPrinterDefaults != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(hPrinterDefaults);
                }
                if (pdata != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pdata);
                }

                if (handle != IntPtr.Zero)
                {
                    Natives.ClosePrinter(handle);
                }
            }
        }

        /// <summary>
        /// Logs the printer's security descriptor as an SDDL string and returns nothing. It reads
        /// level 3 with the two-call pattern and converts the descriptor at revision 1 with flag
        /// value 119. _pInfo is a 1000-byte buffer whose first pointer-sized slot receives the
        /// address of the converted string. If the printer cannot be opened with full access, it
        /// returns without logging.
        /// </summary>
        public static void getPrinterSecurity(string name)
        {
            IntPtr handle = IntPtr.Zero;
            IntPtr _pInfo = IntPtr.Zero;
            IntPtr _pData = IntPtr.Zero;
            IntPtr hPrinterDefaults = IntPtr.Zero;

            PRINTER_DEFAULTS _PrinterDefaults = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS);
            hPrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(_PrinterDefaults));
            Marshal.StructureToPtr(_PrinterDefaults, hPrinterDefaults, false);
            try
            {

                if (!Natives.OpenPrinter(name, out handle, hPrinterDefaults))
                {
                    return;
                }
                PRINTER_INFO_3W _Pinfo3;
                _Pinfo3 = new PRINTER_INFO_3W();
                _pInfo = Marshal.AllocCoTaskMem(1000);

                uint needed;
                // The first call with no buffer only yields needed; the second fills a buffer of
                // exactly that size, from which the level 3 record's pointer is read.
                Natives.GetPrinter3(handle, 3, IntPtr.Zero, 0, out needed);
                _pData = Marshal.AllocCoTaskMem((int)needed);
                Natives.GetPrinter3(handle, 3, _pData, needed, out needed);

                _Pinfo3 = (PRINTER_INFO_3W)Marshal.PtrToStructure(_pData, typeof(PRINTER_INFO_3W));
                Natives.ConvertSecurityDescriptorToStringSecurityDescriptor(_Pinfo3.pSecurityDescriptor, 1, 119, _pInfo, IntPtr.Zero);
                // ReadIntPtr takes the string address the conversion stored in _pInfo, and
                // PtrToStringAuto reads it as UTF-16 on Windows NT.
                IntPtr p = Marshal.ReadIntPtr(_pInfo);
                String acl = Marshal.PtrToStringAuto(p);
                SimpleLog.Log.Debug("ACE: printer {0}, string {1}", name, acl);
            }
            finally
            {
                if (_pData != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(_pData);
                }
                if (_pInfo != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(_pInfo);
                }

                if (handle != IntPtr.Zero)
                {
                    Natives.ClosePrinter(handle);
                }
            }
        }

        /// <summary>
        /// Makes printerName the current user's default printer and returns the native result; on
        /// false the last-error code is logged at debug level.
        /// </summary>
        public static bool setDefaultPrinter(string printerName)
        {
            SimpleLog.Log.Info("WinSpool: set default printer, {0}", printerName);
            bool retVal = Natives.SetDefaultPrinter(printerName);
            if (retVal == false)
            {
                SimpleLog.Log.Debug("WinSpool: set default printer, {0}, cc: {1}", 
                    printerName,
                    Marshal.GetLastWin32Error());
            }

            return retVal;
        }

        /// <summary>
        /// Two-call lookup with three outcomes: null if the size query with a null buffer succeeds,
        /// the printer name when the second call succeeds, and an empty string when either call
        /// fails with any error other than ERROR_INSUFFICIENT_BUFFER on the first. The first call
        /// sets bufferSize to the needed character count, terminator included, and that sizes the
        /// StringBuilder.
        /// </summary>
        public static string getDefaultPrinter()
        {
            int bufferSize = 0;

            // pretest to that buffersize will have the right size
            if (Natives.GetDefaultPrinter(null, ref bufferSize) == true)
            {
                return null;
            }
            else
            {
                int cc = Marshal.GetLastWin32Error();
                // Any other error means the size query itself failed, so no second call is made.
                if (cc == Winspool.ERROR_INSUFFICIENT_BUFFER)
                {
                    StringBuilder sb = new StringBuilder(bufferSize);
                    if (Natives.GetDefaultPrinter(sb, ref bufferSize) == true)
                    {
                        SimpleLog.Log.Info("WinSpool: get default printer, {0}", sb.ToString());
                        return sb.ToString();
                    }
                    else
                    {
                        SimpleLog.Log.Error("getDefaultPrinter: Error : {0}", Marshal.GetLastWin32Error());
                    }
                }
                else
                {
                    SimpleLog.Log.Error("getDefaultPrinter(1): Error : {0}", Marshal.GetLastWin32Error());
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Requests a test page inside this process through PrintUIEntryW with /k /n and the quoted
        /// name, so printer Lab gives /k /n"Lab"; nothing is returned to the caller.
        /// </summary>
        public static void printTestPage(string printerName)
        {
            string print = string.Format("/k /n\"{0}\"", printerName);

            Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, print, 0); 
        }

        /// <summary>
        /// Forces colour or monochrome and duplex or simplex for printerName in two places: the
        /// spooler's printer record through SetPrinterW at level 2, and registry copies of the
        /// DEVMODE. It returns false when the printer cannot be opened, has no DEVMODE, has no
        /// per-user DEVMODE in any user hive, or an exception occurs. A failed SetPrinterW is only
        /// logged and leaves the result true. All buffers and the handle are released in finally.
        /// </summary>
        public static bool setDEVMODE(string printerName, bool forceBW, bool forceDuplex)
        {
            Winspool.DEVMODEW newDevMode = new DEVMODEW();

            IntPtr ptrPrinterDefaults = IntPtr.Zero;
            IntPtr ptrPrinterInfo = IntPtr.Zero;
            IntPtr ptrHandle = IntPtr.Zero;
            bool retVal = true;

            try
            {

                Winspool.PRINTER_DEFAULTS pd = new Winspool.PRINTER_DEFAULTS(System.IntPtr.Zero, System.IntPtr.Zero, (uint)Winspool.Printer_Access_Rights.PRINTER_ALL_ACCESS);
                ptrPrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
                Marshal.StructureToPtr(pd, ptrPrinterDefaults, false);

                if (!Natives.OpenPrinter(printerName, out ptrHandle, ptrPrinterDefaults))
                {
                    SimpleLog.Log.Error("setDEVMODE: Not able to open printer: {0}", printerName);
                    return false;
                }

                Winspool.PRINTER_INFO_2W pInfo = GetPrinter(ptrHandle, out ptrPrinterInfo);

                if (pInfo.pDevMode != IntPtr.Zero)
                {
                    uint lastError;

                    // The DEVMODE lies inside the GetPrinter buffer, so changing it in place and
                    // then writing pInfo back over that same buffer gives SetPrinterW a record
                    // whose pDevMode already holds the new values.
                    newDevMode = (DEVMODEW)Marshal.PtrToStructure(pInfo.pDevMode, typeof(Winspool.DEVMODEW));

                    // dmColor=1 forces BW, dmColor=2 forces Colors
                    newDevMode.dmColor = (forceBW == false ? (short)Winspool.DMCOLOR.DMCOLOR_COLOR : (short)Winspool.DMCOLOR.DMCOLOR_MONOCHROME);
                    // dmDuplex=1 one side, dmDuplex=2 duplex
                    newDevMode.dmDuplex = (forceDuplex == true ? (short)Winspool.DMDUPLEX.DMDUP_VERTICAL : (short)Winspool.DMDUPLEX.DMDUP_SIMPLEX);

                    // A null security descriptor in a level 2 SetPrinter record leaves the
                    // printer's security unchanged, so only the other fields are written.
                    pInfo.pSecurityDescriptor = IntPtr.Zero;

                    Marshal.StructureToPtr(newDevMode, pInfo.pDevMode, false);
                    Marshal.StructureToPtr(pInfo, ptrPrinterInfo, false);

                    if (!Natives.SetPrinterW(ptrHandle, 2, ptrPrinterInfo, 0))
                    {
                        lastError = Natives.GetLastError();
                        SimpleLog.Log.Debug("SetDEVMODE: Error: {0}", lastError);
                    }
                    
                }
                else
                {
                    SimpleLog.Log.Error("setDEVMODE: Not able to get printer: {0}", printerName);
                    return false;
                }

                // getRegistryDEVMODE returns a registry DEVMODE blob already patched with
                // newDevMode. The same bytes then go to the machine's printer key as Default
                // DevMode, to the current user's per-user value, and to every subkey of
                // Registry.Users except .DEFAULT.
                byte[] update = getRegistryDEVMODE(printerName, newDevMode);

                if (update == null)
                {
                    return false;
                }

                setRegistryDEVMODE(Registry.LocalMachine, string.Format("SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\{0}", printerName), "Default DevMode", update);
                setRegistryDEVMODE(Registry.CurrentUser, "Printers\\DevModePerUser", printerName, update);

                foreach (string regUser in Registry.Users.GetSubKeyNames())
                    {
                        if (!regUser.Equals(".DEFAULT"))
                        {
                            setRegistryDEVMODE(Registry.Users, string.Format("{0}\\Printers\\DevModePerUser", regUser), printerName, update);
                        }
                    }

                

               
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Info("setDEVMODE: Exception {0}", ex.Message);
                retVal = false;
            }
            finally
            {
                if (ptrPrinterDefaults != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptrPrinterDefaults);
                }

                if (ptrPrinterInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrPrinterInfo);
                }

                if (ptrHandle != IntPtr.Zero)
                {
                    Natives.ClosePrinter(ptrHandle);
                }
            }

            return retVal;

        }

        /// <summary>
        /// Writes devMode as the value element under path of RegKey. A missing key is skipped
        /// silently and any exception is logged, so one unwritable hive does not stop the loop in
        /// setDEVMODE; the opened subkey is closed in finally.
        /// </summary>
        static void setRegistryDEVMODE(RegistryKey RegKey, string path, string element, byte[] devMode)
        {
            RegistryKey subkey = null;

            try
            {
                subkey = RegKey.OpenSubKey(path, writable: true);
                if (subkey == null)
                {
                    return;
                }


                subkey.SetValue(element, devMode);

            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("setRegistryDEVMODE: ex {0}", ex.Message);
            }
            finally
            {
                if (subkey != null)
                {
                    subkey.Close();
                }
            }
        }



        /// <summary>
        /// Finds the first subkey of Registry.Users other than .DEFAULT whose
        /// Printers\DevModePerUser key holds a value named printerName, and uses that byte array as
        /// a template. Its first Marshal.SizeOf(DEVMODEW) bytes are overwritten with devMode, any
        /// longer tail of driver bytes is kept as stored, and the patched array is written back and
        /// returned. Null means no user had the value; an exception is logged and the array as read
        /// so far is returned.
        /// </summary>
        private static byte[] getRegistryDEVMODE(string printerName, DEVMODEW devMode)
        {
            RegistryKey usersRegistrySubKey = null;
            byte[] devModeRegValue = null;
            string printerRegPath = string.Empty;

            IntPtr ptrDevMode = IntPtr.Zero;

            try
            {

                foreach (string regUser in Registry.Users.GetSubKeyNames())
                {
                    if (!regUser.Equals(".DEFAULT"))
                    {
                        printerRegPath = string.Format("{0}\\Printers\\DevModePerUser", regUser);

                        usersRegistrySubKey = Registry.Users.OpenSubKey(printerRegPath, writable: true);

                        if (usersRegistrySubKey != null)
                        {
                            devModeRegValue = (byte[])usersRegistrySubKey.GetValue(printerName);
                            if (devModeRegValue != null)
                            {
                                break;
                            }
                        }
                    }
                }

                if (devModeRegValue == null)
                {
                    return null;
                }

                ptrDevMode = Marshal.AllocCoTaskMem(Marshal.SizeOf(devMode));
                Marshal.StructureToPtr(devMode, ptrDevMode, false);

                Marshal.Copy(ptrDevMode, devModeRegValue, 0, Marshal.SizeOf(devMode));

                usersRegistrySubKey.SetValue(printerName, devModeRegValue);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("getRegistryDEVMODE: ex {0}",
                     ex.Message);
            }
            finally
            {
                if (usersRegistrySubKey != null)
                {
                    usersRegistrySubKey.Close();
                }

                if (ptrDevMode != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(ptrDevMode);
                }
            }

            return devModeRegValue;
        }
#endregion
    }
}
