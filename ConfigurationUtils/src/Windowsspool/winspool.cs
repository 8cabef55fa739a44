/*
 * Installs, inspects and removes Windows printers, printer drivers, ports, port monitors and
 * forms, sends RAW print jobs, and patches stored DEVMODE blobs in the registry. Spooler functions
 * are reached through Natives, and most queries use two passes: the first call passes no buffer so
 * the spooler reports a byte count, that many bytes are allocated, and the second call fills the
 * buffer, which is then walked one record at a time with Marshal.PtrToStructure. Printer handles
 * come from OpenPrinter with a PRINTER_DEFAULTS block copied to native memory, and most methods
 * release handles and buffers in finally blocks. A RAW job runs OpenPrinter, StartDocPrinter, a
 * GetJob/SetJob round to set the owner, WritePrinter in chunks and EndDocPrinter, all on one
 * handle. Installs go through printui (in-process or in a rundll32 child), pnputil or the
 * driver-package API, and most then poll isPrinterInstalled or isDriverInstalled until the spooler
 * reports the new item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Text;
using System.Printing;
using System.Drawing.Printing;
using System.Security.Permissions;
using Microsoft.Win32;

namespace Windowsspool
{
    /// <summary>
    /// Static helpers plus the nested interop layouts and constants they use; there is no
    /// per-instance state, so every member is reached through the type name.
    /// </summary>
    public class Winspool
    {
        #region General Constants
        // Printer status values
        public const int PRINTER_STATUS_ONLINE = 0x00000000;
        /// <summary>
        /// Status bits for setPrinter: it sends this value or PRINTER_STATUS_ONLINE (zero, no bits
        /// set) with PRINTER_CONTROL_SET_STATUS to take a queue offline or put it back online.
        /// </summary>
        public const int PRINTER_STATUS_OFFLINE = 0x00000080;
        public const int PRINTER_STATUS_NOT_AVAILABLE = 0x00001000;

        // Printer Control Constants
        public const int PRINTER_CONTROL_PAUSE = 0x00000001;
        /// <summary>
        /// Command values for the last argument of SetPrinter; they are plain numbers, not flags.
        /// DeletePrinter sends PURGE to empty the queue and setPrinter sends SET_STATUS.
        /// </summary>
        public const int PRINTER_CONTROL_RESUME = 0x00000002;
        public const int PRINTER_CONTROL_PURGE = 0x00000003;
        public const int PRINTER_CONTROL_SET_STATUS = 0x00000004;

        // Error Constants
        public const int ERROR_SUCCESS = 0x0;
        /// <summary>
        /// InstallPrinterFromInfPrintUI compares the last Win32 error with this value after a
        /// failed PrintUIEntryW and, on a match, switches to the PrintServer.InstallPrintQueue
        /// fallback.
        /// </summary>
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        #endregion

        /// <summary>
        /// HKEY_USERS subkey names for the default profile and the well-known service account SIDs.
        /// </summary>
        private static List<string> systemUsers = new List<string>() { ".DEFAULT", "S-1-5-18", "S-1-5-19", "S-1-5-20" };

        /// <summary>
        /// A class rather than a struct, laid out sequentially so Marshal.StructureToPtr can copy
        /// it into the native block that OpenPrinter receives. Every caller in this class passes
        /// IntPtr.Zero for the datatype and DEVMODE and sets only DesiredAccess.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public uint DesiredAccess;

            /// <summary>
            /// The access value is taken as an unsigned int because callers cast members of
            /// Printer_Access_Rights, which is an int-based enum, to uint.
            /// </summary>
            public PRINTER_DEFAULTS(IntPtr _pDatatype, IntPtr _pDevMode, UInt32 _access)
            {
                pDatatype = _pDatatype;
                pDevMode = _pDevMode;
                DesiredAccess = _access;
            }
        }

        /// <summary>
        /// Matches the SIZE member nested inside FORM_INFO_1; field order must stay width then
        /// height.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct structSize
        {
            public Int32 width;
            public Int32 height;
        }

        /// <summary>
        /// Matches the RECTL member nested inside FORM_INFO_1; field order is left, top, right,
        /// bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct structRect
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;
        }

        /// <summary>
        /// Marshalled in both directions: EnumForms reads an array of these from the spooler buffer
        /// and setForms passes one by ref to AddForm, so field order and the LPWStr name must match
        /// the native layout exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct FORM_INFO_1
        {
            [MarshalAs(UnmanagedType.I4)]
            public UInt32 Flags;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pName;
            public structSize Size;
            public structRect ImageableArea;
        }

        /// <summary>
        /// Eight 16-bit fields, 16 bytes in total, embedded by value in the job records so the
        /// submission time is read inline rather than through a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SYSTEMTIME
        {
            public UInt16 wYear;
            public UInt16 wMonth;
            public UInt16 wDayOfWeek;
            public UInt16 wDay;
            public UInt16 wHour;
            public UInt16 wMinute;
            public UInt16 wSecond;
            public UInt16 wMilliseconds;
        }

        /// <summary>
        /// Has no StructLayout attribute, so C# sequential layout applies by default; the MarshalAs
        /// attributes make each string a UTF-16 pointer that is followed into the EnumPrinters1
        /// buffer.
        /// </summary>
        public struct PRINTER_INFO_1W
        {
            public Int32 Flags;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDescription;
            [MarshalAs(UnmanagedType.LPWStr)] public string pName;
            [MarshalAs(UnmanagedType.LPWStr)]public string pComment;
        }

        /// <summary>
        /// Level-2 printer record used for reading (EnumPrinters, GetPrinter) and writing
        /// (AddPrinter, addDriverProfilePrinter). The strings are copied into managed strings when
        /// marshalled, but pDevMode and pSecurityDescriptor stay raw pointers into the spooler's
        /// buffer, so they are only usable while that buffer is still allocated.
        /// </summary>
        public struct PRINTER_INFO_2W
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pServerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pShareName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPortName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDriverName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pComment;
            [MarshalAs(UnmanagedType.LPWStr)] public string pLocation;
            /// <summary>
            /// A raw pointer, not an embedded DEVMODE, so its size in the record is the pointer
            /// size and stepping between records with Marshal.SizeOf stays correct.
            /// </summary>
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPWStr)] public string pSepFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)] public string pParameters;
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
        /// Level-4 printer record with just the name, server and attribute bits.
        /// </summary>
        public struct PRINTER_INFO_4
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pPrinterName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pServerName;
            public uint Attributes;
        }

        /// <summary>
        /// Passed to StartDocPrinterW at level 1. PrintRAW sets pDatatype to RAW and leaves
        /// pOutputFile null so the written bytes go to the printer's port rather than to a file.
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
        /// ANSI counterpart of DOC_INFO_1W; its LPStr fields are converted with the system code
        /// page when marshalled.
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

        /*
        For each job, the job information can optionally contain devmode member, a pointer to a 
        DEVMODE structure that defines the default device settings and environment parameters for 
        the print job. Initially, the devmode member of each JOB_INFO_1 is set to NULL because 
        the structure must be cast to a JOB_INFO_2 structure to set this member correctly.
        */
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JOB_INFO_1
        {
            /// <summary>
            /// Spooler-assigned job id, the same value StartDocPrinter returns and GetJob and
            /// SetJob take.
            /// </summary>
            public UInt32 JobId;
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

            /// <summary>
            /// Inline SYSTEMTIME, so the record's size includes all 16 bytes of the timestamp.
            /// </summary>
            public SYSTEMTIME Submitted;
        }


        /// <summary>
        /// Declared as a class so GetJob can return it and OpenGetJob and PrintRAW can report
        /// failure as null. SetJob copies it with StructureToPtr, so the field order, including the
        /// trailing Time and PagesPrinted, must match the native level-2 job record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public sealed class JOB_INFO_2W
        {
            public UInt32 JobId;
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
            /// <summary>
            /// After GetJob frees its buffer this pointer no longer refers to live memory; PrintRAW
            /// sets it to IntPtr.Zero before sending the record back with SetJob.
            /// </summary>
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStatus;
            public IntPtr pSecurityDescriptor;
            public UInt32 Status;
            public UInt32 Priority;
            public UInt32 Position;
            public UInt32 StartTime;
            public UInt32 UntilTime;
            public UInt32 TotalPages;
            public UInt32 Size;

            public SYSTEMTIME Submitted;
            public UInt32 Time;
            public UInt32 PagesPrinted;


        }

        /// <summary>
        /// Level-2 job layout that embeds a DEVMODE by value where JOB_INFO_2W carries a pointer,
        /// so the two have different sizes and cannot be exchanged.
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

        /// <summary>
        /// CharSet.Auto marshals the strings as Unicode on NT-based Windows. InstallMonitor fills
        /// all three fields and passes the record to AddMonitor at level 2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_2
        {
            public string pName;
            public string pEnvironment;
            public string pDLLName;
        }

        /// <summary>
        /// Level-1 monitor record carrying only the monitor name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct MONITOR_INFO_1
        {
            public string pName;
        }

        // Data Types
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PortData
        {
            /// <summary>
            /// Fixed-width inline string buffers sized by the MAX_* constants below. With
            /// ByValTStr, SizeConst counts the terminating null, so a longer value is cut to
            /// SizeConst minus one characters; for example, a 70-character port name keeps its
            /// first 63.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN )]
            public string sztPortName;
            public uint dwVersion;
            public uint dwProtocol;
            /// <summary>
            /// AddTCPPort stores Marshal.SizeOf of the whole record here after filling the other
            /// fields, so the value equals the unmanaged byte count it submits.
            /// </summary>
            public uint cbSize;
            public uint dwReserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NETWORKNAME_LEN )]
            public string sztHostAddress;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SNMP_COMMUNITY_STR_LEN )]
            public string sztSNMPCommunity;
            public uint dwDoubleSpool;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_QUEUENAME_LEN )]
            public string sztQueue;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IPADDR_STR_LEN )]
            public string sztIPAddress;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = RESERVED_BYTE_ARRAY_SIZE )]
            public byte[] Reserved;
            public uint dwPortNumber;
            public uint dwSNMPEnabled;
            public uint dwSNMPDevIndex;

        }

        /// <summary>
        /// Character counts, terminator included, used as SizeConst in PortData. With
        /// CharSet.Unicode each character takes two bytes, so the port name field occupies 64 × 2 =
        /// 128 bytes.
        /// </summary>
        public const int MAX_PORTNAME_LEN = 64;
        public const int MAX_NETWORKNAME_LEN = 49;
        public const int MAX_SNMP_COMMUNITY_STR_LEN = 33;
        public const int MAX_QUEUENAME_LEN = 33;
        public const int MAX_IPADDR_STR_LEN = 16;
        /// <summary>
        /// Counts bytes, not characters, because it sizes the Reserved byte array rather than a
        /// string.
        /// </summary>
        public const int RESERVED_BYTE_ARRAY_SIZE = 540;

        /// <summary>
        /// Bit flags matching PORT_INFO_2W.fPortType. Combine them with OR and test them with AND;
        /// for example, Write | Read is 3.
        /// </summary>
        [Flags]
        public enum PortType : int
        {
            Write = 0x1,
            Read = 0x2,
            Redirected = 0x4,
            NetAttached = 0x8
        }

        /// <summary>
        /// Read from the EnumPorts buffer. isLocalPortInstalled compares pPortName with an exact,
        /// case-sensitive string equality.
        /// </summary>
        public struct PORT_INFO_2W
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pPortName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pDescription;
            /// <summary>
            /// Holds the PortType bits as an unsigned value; cast to PortType to test individual
            /// flags.
            /// </summary>
            public uint fPortType;
            public uint Reserved;
        }

        /// <summary>
        /// Level-2 driver record with the version and the main driver file paths.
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
        /// Level-6 driver record that EnumPrinterDrivers returns and isDriverInstalled scans by
        /// pName. The inline FILETIME and 64-bit version are counted in Marshal.SizeOf, which sets
        /// the stride used to step from one record to the next in the buffer.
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
            /// Inline FILETIME, 8 bytes, not a pointer.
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
        /// Level-8 driver record read by GetPrinterDriver and walked as an array by
        /// GetPrintProcessorName. LPTStr resolves to UTF-16 strings on NT-based Windows, matching
        /// the W functions that fill it.
        /// </summary>
        public struct DRIVER_INFO_8
        {
            public uint cVersion;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pEnvironment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDriverPath;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDataFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pConfigFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pHelpFile;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDependentFiles;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pMonitorName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pDefaultDataType;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszzPreviousNames;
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
            /// <summary>
            /// Plain 32-bit attribute bits placed between string pointers; the record offsets
            /// depend on this field keeping its uint size.
            /// </summary>
            public uint dwPrinterDriverAttributes;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pszzCoreDriverDependencies;
            public FILETIME ftMinInboxDriverVerDate;
            public UInt64 dwlMinInboxDriverVerVersion;


        }
      

        /// <summary>
        /// Standard Windows file time split into two 32-bit halves; to rebuild the 64-bit count,
        /// compute ((ulong)dwHighDateTime &lt;&lt; 32) | dwLowDateTime.
        /// </summary>
        public struct FILETIME
        {
            public UInt32 dwLowDateTime;
            public UInt32 dwHighDateTime;
        }

        public struct HWND__
        {
            public int unused;
        }

        /// <summary>
        /// Explicit layout with both fields at offset 0 models the native union: display flags and
        /// N-up are two views of the same four bytes, so writing one overwrites the other.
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
        /// Mode bits that are combined with OR, for example 8 | 2 = 10 to request both input and
        /// output use of a DEVMODE buffer.
        /// </summary>
        public const int DM_IN_BUFFER = 8;
        public const int DM_OUT_BUFFER = 2;

        /// <summary>
        /// Values for PRINTER_DEFAULTS.DesiredAccess. The ALL_ACCESS members are composites:
        /// 0x000F000C is the standard-rights block 0x000F0000 plus PRINTER_ACCESS_ADMINISTER (4)
        /// and PRINTER_ACCESS_USE (8), and SERVER_ALL_ACCESS adds server administer (1) and
        /// enumerate (2) to the same block.
        /// </summary>
        [Flags]
        public enum Printer_Access_Rights : int
        {
            WRITE_OWNER = 0x80000,
            READ_CONTROL = 0x20000,
            WRITE_DAC = 0x40000,
            SERVER_ACCESS_ADMINISTER = 0x1,
            SERVER_ACCESS_ENUMERATE = 0x2,
            PRINTER_ACCESS_ADMINISTER = 0x4,
            PRINTER_ACCESS_USE = 0x8,
            PRINTER_ALL_ACCESS = 0x000F000C,
            SERVER_ALL_ACCESS = 0x000F0003
        }

        /// <summary>
        /// Flag values that name which parts of a security descriptor a call reads or writes;
        /// combine them with OR.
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
            SCOPE_SECURITY_INFORMATION = 0x00000040
        }

        /// <summary>
        /// Managed mirror of the Unicode DEVMODE. setBWDuplex never marshals it; it only uses
        /// Marshal.OffsetOf on dmColor and dmDuplex to find positions in raw registry blobs. The
        /// 32-character device name takes 64 bytes, the four ushorts and dmFields bring the offset
        /// to 76, and the 16-byte settings union ends at 92, so dmColor sits at byte 92 and
        /// dmDuplex at 94.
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
            /// Union of the printer and display field groups. Both views are 16 bytes, so every
            /// later field has the same offset whichever view is used.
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
            /// The 4-byte union of display flags and N-up; its size keeps the offsets of the later
            /// fields fixed.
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
        /// Overlays the printer and display groups at offset 0, like the native union. Only one
        /// view is meaningful for a given DEVMODE.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DEVMODEW_SETTINGS
        {
            [FieldOffset(0)]
            public DEVMODEW_SETTINGS_PRINTER Printer;
            [FieldOffset(0)]
            public DEVMODEW_SETTINGS_DISPLAY Display;
        }


        public struct POINTL
        {
            public int x;
            public int y;
        }

        public struct DEVMODEW_SETTINGS_DISPLAY
        {
            public POINTL dmPosition;
            public uint dmDisplayOrientation;
            public uint dmDisplayFixedOutput;
        }

        /// <summary>
        /// Eight shorts, 16 bytes, the same size as the display view, so the union has one size
        /// either way.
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

        /// <summary>
        /// Level-3 record holding only a security descriptor pointer. setPrinterSecurity writes one
        /// through SetPrinterBin and getPrinterSecurity reads one through GetPrinter3.
        /// </summary>
        public struct PRINTER_INFO_3W
        {
            public IntPtr pSecurityDescriptor;
        }

        public struct PRINTER_INFO_8_9
        {
            public IntPtr pDevMode;
        }

        /// <summary>
        /// Bits for DEVMODE.dmFields that say which members carry valid values; for example, Copies
        /// | Duplex is 0x1100.
        /// </summary>
        [Flags]
        public enum DM : int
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
        /// setBWDuplex writes DMCOLOR_MONOCHROME (1) into the low byte of dmColor.
        /// </summary>
        internal enum DMCOLOR : short
        {
            DMCOLOR_UNKNOWN = 0,
            DMCOLOR_MONOCHROME = 1,
            DMCOLOR_COLOR = 2,
        }

        /// <summary>
        /// setBWDuplex writes DMDUP_VERTICAL (2) into the low byte of dmDuplex; the members are
        /// listed out of numeric order but each keeps its explicit value.
        /// </summary>
        public enum DMDUPLEX : short
        {
            DMDUP_HORIZONTAL = 3,
            DMDUP_SIMPLEX = 1,
            DMDUP_VERTICAL = 2,
        }

        /// <summary>
        /// Same bit values as DM, typed as uint so they compare directly with the uint dmFields.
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
        /// Paper size codes for dmPaperSize.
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
            DMPAPER_A4SMALL = 10,
            DMPAPER_A5 = 11,
            DMPAPER_B4 = 12,
            DMPAPER_B5 = 13,
            DMPAPER_FOLIO = 14,
            DMPAPER_QUARTO = 15,
            DMPAPER_10X14 = 16,
            DMPAPER_11X17 = 17,
            DMPAPER_NOTE = 18,
            DMPAPER_ENV_9 = 19,
            DMPAPER_ENV_10 = 20,
            DMPAPER_ENV_11 = 21,
            DMPAPER_ENV_12 = 22,
            DMPAPER_ENV_14 = 23,
            DMPAPER_CSHEET = 24,
            DMPAPER_DSHEET = 25,
            DMPAPER_ESHEET = 26,
            DMPAPER_ENV_DL = 27,
            DMPAPER_ENV_C5 = 28,
            DMPAPER_ENV_C3 = 29,
            DMPAPER_ENV_C4 = 30,
            DMPAPER_ENV_C6 = 31,
            DMPAPER_ENV_C65 = 32,
            DMPAPER_ENV_B4 = 33,
            DMPAPER_ENV_B5 = 34,
            DMPAPER_ENV_B6 = 35,
            DMPAPER_ENV_ITALY = 36,
            DMPAPER_ENV_MONARCH = 37,
            DMPAPER_ENV_PERSONAL = 38,
            DMPAPER_FANFOLD_US = 39,
            DMPAPER_FANFOLD_STD_GERMAN = 40,
            DMPAPER_FANFOLD_LGL_GERMAN = 41,
            /// <summary>
            /// FIRST and LAST are range bounds that reuse the values of LETTER (1) and
            /// FANFOLD_LGL_GERMAN (41), so converting 1 or 41 back to a name may produce either
            /// alias.
            /// </summary>
            DMPAPER_FIRST = 1,
            DMPAPER_LAST = 41,
        }

        /// <summary>
        /// Paper bin codes for dmDefaultSource; codes 12 and 13 are not listed, so CASSETTE and
        /// FORMSOURCE jump to 14 and 15.
        /// </summary>
        public enum DMPAPERSOURCE : short
        {
            DMBIN_UPPER = 1,
            DMBIN_LOWER = 2,
            DMBIN_MIDDLE = 3,
            DMBIN_MANUAL = 4,
            DMBIN_ENVELOPE = 5,
            DMBIN_ENVMANUAL = 6,
            DMBIN_AUTO = 7,
            DMBIN_TRACTOR = 8,
            DMBIN_SMALLFMT = 9,
            DMBIN_LARGEFMT = 10,
            DMBIN_LARGECAPACITY = 11,
            DMBIN_CASSETTE = 14,
            DMBIN_FORMSOURCE = 15,
            /// <summary>
            /// The negative DMRES_* values are print-quality keywords that share this enum; a field
            /// holding -1 to -4 carries a resolution keyword rather than a bin number.
            /// </summary>
            DMRES_DRAFT = -1,
            DMRES_LOW = -2,
            DMRES_MEDIUM = -3,
            DMRES_HIGH = -4,
        }

        #region fieldsFromWINDOWSapi
        /// <summary>
        /// Scope flags for the first argument of EnumPrinters1 and EnumPrinters; they can be ORed,
        /// for example LOCAL | CONNECTIONS = 6.
        /// </summary>
        public const int PRINTER_ENUM_DEFAULT = 0x00000001;
        public const int PRINTER_ENUM_LOCAL = 0x00000002;
        public const int PRINTER_ENUM_CONNECTIONS = 0x00000004;
        /// <summary>
        /// FAVORITE and CONNECTIONS share 0x4, so either name selects the same set.
        /// </summary>
        public const int PRINTER_ENUM_FAVORITE = 0x00000004;
        public const int PRINTER_ENUM_NAME = 0x00000008;
        public const int PRINTER_ENUM_REMOTE = 0x00000010;
        public const int PRINTER_ENUM_SHARED = 0x00000020;
        public const int PRINTER_ENUM_NETWORK = 0x00000040;

        public const int PRINTER_ENUM_EXPAND = 0x00004000;
        public const int PRINTER_ENUM_CONTAINER = 0x00008000;

        /// <summary>
        /// The mask 0x00ff0000 covers exactly ICON1 through ICON8, bits 16 to 23.
        /// </summary>
        public const int PRINTER_ENUM_ICONMASK = 0x00ff0000;
        public const int PRINTER_ENUM_ICON1 = 0x00010000;
        public const int PRINTER_ENUM_ICON2 = 0x00020000;
        public const int PRINTER_ENUM_ICON3 = 0x00040000;
        public const int PRINTER_ENUM_ICON4 = 0x00080000;
        public const int PRINTER_ENUM_ICON5 = 0x00100000;
        public const int PRINTER_ENUM_ICON6 = 0x00200000;
        public const int PRINTER_ENUM_ICON7 = 0x00400000;
        public const int PRINTER_ENUM_ICON8 = 0x00800000;
        public const int PRINTER_ENUM_HIDE = 0x01000000;

        /// <summary>
        /// Bits for PRINTER_INFO_2W.Attributes and the registry Attributes value.
        /// addDriverProfilePrinter sets ENABLE_BIDI | DO_COMPLETE_FIRST = 0x800 | 0x200 = 0xA00,
        /// and setNoBiDir clears ENABLE_BIDI in the registry copy.
        /// </summary>
        public const int PRINTER_ATTRIBUTE_NONE = 0x00000000;
        public const int PRINTER_ATTRIBUTE_QUEUED = 0x00000001;
        public const int PRINTER_ATTRIBUTE_DIRECT = 0x00000002;
        public const int PRINTER_ATTRIBUTE_DEFAULT = 0x00000004;
        public const int PRINTER_ATTRIBUTE_SHARED = 0x00000008;
        public const int PRINTER_ATTRIBUTE_NETWORK = 0x00000010;
        public const int PRINTER_ATTRIBUTE_HIDDEN = 0x00000020;
        public const int PRINTER_ATTRIBUTE_LOCAL = 0x00000040;
        public const int PRINTER_ATTRIBUTE_ENABLE_DEVQ = 0x00000080;
        public const int PRINTER_ATTRIBUTE_KEEPPRINTEDJOBS = 0x00000100;
        public const int PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST = 0x00000200;
        public const int PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;
        public const int PRINTER_ATTRIBUTE_ENABLE_BIDI = 0x00000800;
        public const int PRINTER_ATTRIBUTE_RAW_ONLY = 0x00001000;
        public const int PRINTER_ATTRIBUTE_PUBLISHED = 0x00002000;
        public const int PRINTER_ATTRIBUTE_FAX = 0x00004000;
        public const int PRINTER_ATTRIBUTE_TS = 0x00008000;
        public const int PRINTER_ATTRIBUTE_PUSHED_USER = 0x00020000;
        public const int PRINTER_ATTRIBUTE_PUSHED_MACHINE = 0x00040000;
        public const int PRINTER_ATTRIBUTE_MACHINE = 0x00000000;
        public const int PRINTER_ATTRIBUTE_FRIENDLY_NAME = 0x00100000;
        public const int PRINTER_ATTRIBUTE_TS_GENERIC_DRIVER = 0x00200000;

        public const int UPDP_SILENT_UPLOAD = 1;
        public const int UPDP_UPLOAD_ALWAYS = 2;
        public const int UPDP_CHECK_DRIVERSTORE = 4;

        /// <summary>
        /// PrintRAW writes this into JOB_INFO_2W.Position before SetJob so the update leaves the
        /// job's queue position as it is.
        /// </summary>
        public const int JOB_POSITION_UNSPECIFIED = 0;

        /// <summary>
        /// Command values for SetJob. They are not bit flags (CANCEL is 3 and RESTART is 4), so
        /// pass exactly one; this class calls SetJob with 0, which updates the job fields without a
        /// control action.
        /// </summary>
        public const int JOB_CONTROL_PAUSE = 1;
        public const int JOB_CONTROL_RESUME = 2;
        public const int JOB_CONTROL_RESTART = 4;
        public const int JOB_CONTROL_CANCEL = 3;
        public const int JOB_CONTROL_DELETE = 5;
        public const int JOB_CONTROL_RETAIN = 8;
        public const int JOB_CONTROL_RELEASE = 9;

        /// <summary>
        /// Same bit as DM.Duplex and DMFIELDS.DM_DUPLEX, kept as a plain int constant.
        /// </summary>
        public const int DM_DUPLEX = 0x1000;  

        #region StructsFromWINDOWSapi

        /// <summary>
        /// Unlike DEVMODEW, the device and form names here are IntPtr fields rather than inline
        /// 32-character arrays, so its size and field offsets differ and offsets taken from
        /// DEVMODEW do not apply to it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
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
        #endregion
        #endregion

        /// <summary>
        /// Strips every double quote so a value can be wrapped in quotes on a printui or pnputil
        /// command line without closing the quoted argument early; for example, My "Lab" Printer
        /// becomes My Lab Printer. Null stays null.
        /// </summary>
        private static string RemoveQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", string.Empty);
        }

        #region isPrinterInstalled
        /// <returns>Returns true if printer exists on the system. Otherwise false</returns>
        public static bool isPrinterInstalled(string PrinterName)
        {
            // We want to open it with all rights, so we can read the configuration
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                        IntPtr.Zero, // pDatatype
                        IntPtr.Zero, // pDevMode
                        (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS); // DesiredAccess

            // OpenPrinter takes a pointer to the defaults block, so the struct is copied into
            // CoTaskMem first; the finally frees it whether or not the open succeeds.
            IntPtr pdUnmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));

            try
            {
                Marshal.StructureToPtr(pd, pdUnmanaged, false);

                IntPtr hPrinter;
                // Existence is judged only by OpenPrinter returning true with full access
                // requested. The handle is closed at once because nothing else is needed, and any
                // failure falls through to false without keeping the error code.
                bool returnValue = Natives.OpenPrinter(PrinterName, out hPrinter, pdUnmanaged);
                if (returnValue)
                {
                    Natives.ClosePrinter(hPrinter);
                    return true;
                }
            }
            finally
            {
                // Release memory
                if (pdUnmanaged != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pdUnmanaged);
            }

            return false;
        }
        #endregion

        #region Is printer driver installed
        /// <summary>
        /// Check to see if printer driver is installed
        /// </summary>
        /// <returns>Returns true if driver exists on the system. Otherwise false</returns>
        public static bool isDriverInstalled(string driverName, string infFilename = null, string version = null)
        {
            DRIVER_INFO_6W[] dIn;
            // EnumPrinterDrivers returns null when the sizing call already succeeds or the fetch
            // fails, and that counts as not installed. Otherwise only pName is compared, with
            // exact, case-sensitive equality, and the first match returns true.
            dIn = EnumPrinterDrivers();

            if (dIn != null)
            {
                foreach (DRIVER_INFO_6W driver in dIn)
                {
                    if (driver.pName == driverName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Check to see if port exisits on the system
        /// </summary>
        public static bool isLocalPortInstalled(string portname)
        {
            // A null server lists the local machine's ports. EnumPorts throws Win32Exception
            // instead of returning null, so enumeration errors reach the caller rather than
            // reading as false.
            PORT_INFO_2W[] pInf = EnumPorts(null);

            foreach (PORT_INFO_2W p in pInf)
            {
                if (p.pPortName == portname)
                    return true;
            }

            return false;
        }
        #endregion

        #region AddPrinter
        public static void AddPrinter(PRINTER_INFO_2W pInfo)
        {
            // Level 2 hands the whole PRINTER_INFO_2W to the spooler; the struct goes by ref
            // because AddPrinterW takes a pointer. On success the returned handle is only closed,
            // since creation is all that matters here.
            IntPtr hPrinter = Natives.AddPrinterW("", 2, ref pInfo);
            if (hPrinter == IntPtr.Zero)
            {
                // The error is read straight after the failed call so no other call can overwrite
                // it. Each known code maps to a fixed message, and any other code falls to the
                // default message with its number.
                int rc = Marshal.GetLastWin32Error();
                switch (rc)
                {
                    case (int)PrintErrors.ERROR_INVALID_PRINTER_NAME:
                        throw new Exception("Printer name is invalid");
                    case (int)PrintErrors.ERROR_PRINTER_ALREADY_EXISTS:
                        throw new Exception("Printer name already exists");
                    case (int)PrintErrors.ERROR_INVALID_DATATYPE:
                        throw new Exception("The print processor is unknown");
                    case (int)PrintErrors.ERROR_INVALID_PRINTPROCESSOR:
                        throw new Exception("Printer driver is unknown or not loaded");
                    case (int)PrintErrors.ERROR_UNKNOWN_PORT:
                        throw new Exception("The specified port is unknown");
                    default:
                        throw new Exception("An error occured. Errorcode: " + rc);
                }
            }
            else
            {
                bool returnValue = Natives.ClosePrinter(hPrinter);
            }
        }

        #endregion

        #region Add port
        public static string getIPAdress(string serverName, string portName)
        {
            string pStr = null;
            // Builds the monitor port name: with no server it is ",XcvPort " plus the port,
            // otherwise the server name, a backslash, then the same text. For example, server
            // \\srv and port IP_1 give \\srv\,XcvPort IP_1.
            if (string.IsNullOrEmpty(serverName))
                pStr = ",XcvPort " + portName;
            else
                pStr = serverName + "\\,XcvPort " + portName;

            IntPtr hPM = IntPtr.Zero;

            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.SERVER_ACCESS_ADMINISTER);

            string ipAddress = string.Empty;

            // A fixed 1000-byte output buffer, room for 499 UTF-16 characters plus a terminator,
            // receives the address. ret1 and ret2 receive the needed byte count and the status
            // reported by the monitor.
            IntPtr intPtr = Marshal.AllocHGlobal(1000);
            try
            {
                hPM = OpenPrinter(pStr, pd);

                uint ret1, ret2;
                // The buffer is read as a null-terminated UTF-16 string only when XcvDataW itself
                // succeeds; otherwise the empty string set earlier is returned.
                bool returnValue = Natives.XcvDataW(hPM, "IPAddress", IntPtr.Zero, 0, intPtr, 1000, out ret1, out ret2);

                if (returnValue)
                    ipAddress = Marshal.PtrToStringUni(intPtr);
            }
            catch (Exception)
            {
                // Any exception, including OpenPrinter throwing because the port cannot be opened,
                // is absorbed here, so callers get an empty string rather than an error.
                var lastError = Marshal.GetLastWin32Error();
            }
            finally
            {
                if (hPM != IntPtr.Zero)
                    Natives.ClosePrinter(hPM);
                if (intPtr != IntPtr.Zero)
                    Marshal.FreeHGlobal(intPtr);
            }

            return ipAddress;
        }
        #region AddLocalPort
        public static int AddLocalPort(string portName)
        {
            // Asks the Local Port monitor to create portName through its AddPort data call. The
            // method returns the status the monitor writes to pcbStatus, where 0 means the monitor
            // accepted the port; failing to open the monitor throws.
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                IntPtr.Zero, // pDatatype
                IntPtr.Zero, // pDevMode
                (uint)Printer_Access_Rights.SERVER_ACCESS_ADMINISTER); // DesiredAccess

            IntPtr pdUnmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
            Marshal.StructureToPtr(pd, pdUnmanaged, false);

            IntPtr hPrint = IntPtr.Zero;
            IntPtr ptrStr = IntPtr.Zero;

            try
            {
                if (!Natives.OpenPrinter(",XcvMonitor Local Port", out hPrint, pdUnmanaged))
                {
                    int rc = Marshal.GetLastWin32Error();
                    throw new Exception("Could not open XcvMonitor Local Port" + rc);
                }


                // The buffer must carry a terminating null, so one is appended if it is missing;
                // for example, "COM9" becomes 5 characters.
                if (!portName.EndsWith("\0"))
                    portName += "\0";

                // Two bytes per UTF-16 character, terminator included, so "COM9" plus its null
                // takes 10 bytes.
                uint stringSize = (uint)(portName.Length * 2);
                ptrStr = Marshal.AllocHGlobal((int)stringSize);
                // Marshal.Copy from a char[] writes two bytes per character, which gives the
                // UTF-16 layout the AddPort call reads.
                Marshal.Copy(portName.ToCharArray(), 0, ptrStr, portName.Length);

                uint ret1, pcbStatus;
                Natives.XcvDataW(hPrint, "AddPort", ptrStr, stringSize, IntPtr.Zero, 0, out ret1, out pcbStatus);

                return (int)pcbStatus;
            }
            finally
            {
                // Release memory
                if (pdUnmanaged != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pdUnmanaged);

                if (hPrint != IntPtr.Zero)
                    Natives.ClosePrinter(hPrint);

                if (ptrStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrStr);
            }
        }
        #endregion

        #region AddTCPPort
        //http://www.pinvoke.net/default.aspx/winspool.XcvDataW
        public static int AddTCPPort(string portName, string address, int port)
        {
            // Creates a Standard TCP/IP port from a PortData record through the monitor's AddPort
            // call. The method returns 0 on success or the monitor's non-zero status, which is
            // also logged; failing to open the monitor throws.
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                    IntPtr.Zero, // pDatatype
                    IntPtr.Zero, // pDevMode
                    (uint)Printer_Access_Rights.SERVER_ALL_ACCESS); // DesiredAccess

            IntPtr pdUnmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
            Marshal.StructureToPtr(pd, pdUnmanaged, false);

            IntPtr hPrint = IntPtr.Zero;
            IntPtr ptrStr = IntPtr.Zero;

            try
            {
                // Requests SERVER_ALL_ACCESS on the monitor handle, where AddLocalPort asks only
                // for SERVER_ACCESS_ADMINISTER.
                if (!Natives.OpenPrinter(",XcvMonitor Standard TCP/IP Port", out hPrint, pdUnmanaged))
                {
                    int rc = Marshal.GetLastWin32Error();
                    throw new Exception("Could not open XcvMonitor Local Port" + rc);
                }

                PortData portData = new PortData();
                portData.dwVersion = 1;
                portData.dwProtocol = 1;
                // The caller's port number goes straight into the record; the same address string
                // fills both the host and IP fields below.
                portData.dwPortNumber = (uint)port;
                portData.dwReserved = 0;
                portData.sztPortName = portName;
                portData.sztHostAddress = address;
                // Both address fields are inline buffers, so an address longer than 15 characters
                // is cut in sztIPAddress (16 including the terminator) while sztHostAddress keeps
                // up to 48.
                portData.sztIPAddress = address;
                portData.sztSNMPCommunity = "public";
                portData.dwSNMPEnabled = 0;
                portData.dwSNMPDevIndex = 1;

                // The record is measured with Marshal.SizeOf, giving its unmanaged size, and
                // cbSize is set before marshalling so the submitted bytes carry their own length.
                uint dataSize = (uint)Marshal.SizeOf(portData);
                portData.cbSize = dataSize;

                ptrStr = Marshal.AllocHGlobal((int)dataSize);
                Marshal.StructureToPtr(portData, ptrStr, true);

                uint ret1, pcbStatus;

                try
                {
                    Natives.XcvDataW(hPrint, "AddPort", ptrStr, dataSize, IntPtr.Zero, 0, out ret1, out pcbStatus);
                    // A non-zero monitor status becomes a Win32Exception that is caught at once;
                    // the catch logs it with its message text and copies NativeErrorCode back, so
                    // the returned number still equals pcbStatus.
                    if (pcbStatus != 0) throw new System.ComponentModel.Win32Exception((int)pcbStatus);
                }
                catch (System.ComponentModel.Win32Exception e)
                {
                    pcbStatus = (uint)e.NativeErrorCode;
                    SimpleLog.Log.Error("{0}", e);
                }

                return (int)pcbStatus;
            }
            finally
            {
                // Release memory
                if (pdUnmanaged != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pdUnmanaged);

                if (hPrint != IntPtr.Zero)
                    Natives.ClosePrinter(hPrint);

                if (ptrStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptrStr);
            }
        }
        #endregion
        #endregion

        #region EnumPrinterDrivers
        /// <summary>
        /// The EnumPrinterDrivers function enumerates the installed printer drivers on a specified server
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/printdoc/printdoc/enumprinterdrivers.asp
        /// </summary>
        public static DRIVER_INFO_6W[] EnumPrinterDrivers()
        {
            // First of two calls: with a null buffer and size 0 the spooler only reports
            // pcbNeeded. If that call already succeeds there is nothing to read, and the method
            // returns null.
            uint pcbNeeded = 0;
            uint pcReturned = 0;

            // Get size 
            if (Natives.EnumPrinterDriversW(null, null, 6, System.IntPtr.Zero, 0, out pcbNeeded, out pcReturned))
            {
                return null;
            }

            // pcbNeeded covers the record array followed by the strings it points to, so the
            // records start at pAddr and their string data lies later in the same block.
            IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);
            if (Natives.EnumPrinterDriversW(null, null, 6, pAddr, pcbNeeded, out pcbNeeded, out pcReturned))
            {
                // Marshall the data
                DRIVER_INFO_6W[] drv = new DRIVER_INFO_6W[pcReturned];

                //Read first structure
                drv[0] = (DRIVER_INFO_6W)Marshal.PtrToStructure(pAddr, typeof(DRIVER_INFO_6W));
                long pointer = pAddr.ToInt64();

                // Read remaining structures
                Type type = typeof(DRIVER_INFO_6W);
                // Records are Marshal.SizeOf(DRIVER_INFO_6W) bytes apart; with three drivers the
                // reads happen at pAddr, pAddr + size and pAddr + 2 × size.
                int increment = Marshal.SizeOf(type);

                for (int i = 1; i < pcReturned; i++)
                {
                    pointer += increment;
                    drv[i] = (DRIVER_INFO_6W)Marshal.PtrToStructure(new IntPtr(pointer), type);
                }

                // release memory
                Marshal.FreeHGlobal(pAddr);
                // PtrToStructure has already copied each string into a managed string, so the
                // native block can be freed before the array is returned.
                return drv;
            }

            return null;
        }

        #region Enum Printer Drivers
        public static string GetPrintProcessorName(string driverName)
        {
            // Walks the level-8 driver records for the first whose pName equals driverName with an
            // ordinal, case-sensitive comparison and returns its print processor name. It returns
            // null when no driver matches, when the sizing call succeeds, or when the fetch fails.
            uint pcbNeeded = 0;
            uint pcReturned = 0;

            // Get size 
            if (Natives.EnumPrinterDriversW(null, null, 8, System.IntPtr.Zero, 0, out pcbNeeded, out pcReturned))
            {
                return null;
            }

            IntPtr pAddr = Marshal.AllocHGlobal((int)pcbNeeded);
            if (Natives.EnumPrinterDriversW(null, null, 8, pAddr, pcbNeeded, out pcbNeeded, out pcReturned))
            {
                // Marshall the data
                DRIVER_INFO_8 drv = new DRIVER_INFO_8();

                long pointer = pAddr.ToInt64();

                // Read the structures
                Type type = typeof(DRIVER_INFO_8);
                int increment = Marshal.SizeOf(type);

                for (int i = 0; i < pcReturned; i++)
                {
                    // Record i is read from pAddr + i × increment, and the pointer advances only
                    // after the name check.
                    drv = (DRIVER_INFO_8)Marshal.PtrToStructure(new IntPtr(pointer), type);

                    if (drv.pName != null && drv.pName.Equals(driverName))
                    {
                        // release memory
                        Marshal.FreeHGlobal(pAddr);

                        return drv.pszPrintProcessor;
                    }
                    pointer += increment;
                }

                // release memory
                Marshal.FreeHGlobal(pAddr);
            }
            return null;
        }
        #endregion
        #endregion // Enum Printer Drivers

        #region EnumPrinters
        /// <summary>
        /// The EnumPrinters function enumerates available printers, print servers, domains, or print providers.
        /// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/printdoc/printdoc/enumprinters.asp
        /// </summary>
        [PrintingPermissionAttribute(SecurityAction.Demand, Level = PrintingPermissionLevel.AllPrinting, Unrestricted = true)]
        public static PRINTER_INFO_1W[] EnumPrinters1(uint printerEnum, string name)
        {
            // Level-1 enumeration: printerEnum holds PRINTER_ENUM_* scope flags and name narrows
            // the scope to a server or domain. The method returns null when the sizing call
            // succeeds or the fetch fails.
            uint pcbNeeded = 0;
            uint pcbPrinters = 0;
            var pAddr = IntPtr.Zero;

            if (Natives.EnumPrintersW(printerEnum, name, 1, IntPtr.Zero, 0, ref pcbNeeded, ref pcbPrinters))
            {
                var lastError = Marshal.GetLastWin32Error();
                return null;
            }
            var lastError2 = Marshal.GetLastWin32Error();
            // Adds 2000 bytes to the reported size, so the fetch still fits if the needed size
            // grew by up to that much since the sizing call; for example, a reported 1,200 bytes
            // becomes a 3,200-byte allocation.
            pcbNeeded += 2000;
            pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

            if (Natives.EnumPrintersW(printerEnum, name, 1, pAddr, pcbNeeded, ref pcbNeeded, ref pcbPrinters))
            {
                // Marshall the data
                var prn = new PRINTER_INFO_1W[pcbPrinters];

                //Read first structure
                prn[0] = (PRINTER_INFO_1W)Marshal.PtrToStructure(pAddr, typeof(PRINTER_INFO_1W));
                var pointer = pAddr.ToInt64();

                // Read remaining structures
                var type = typeof(PRINTER_INFO_1W);
                var increment = Marshal.SizeOf(type);

                for (var i = 1; i < pcbPrinters; i++)
                {
                    pointer += increment;
                    prn[i] = (PRINTER_INFO_1W)Marshal.PtrToStructure(new IntPtr(pointer), type);
                }

                // release memory
                Marshal.FreeHGlobal(pAddr);
                return prn;
            }
            var lastError3 = Marshal.GetLastWin32Error();
            return null;
        }

        public static PRINTER_INFO_2W[] EnumPrinters(uint printerEnum, string name, out IntPtr nativeMem)
        {
            // Level-2 enumeration that hands its native buffer back through nativeMem instead of
            // freeing it, so pDevMode and pSecurityDescriptor in the results stay valid. The
            // caller releases it with Marshal.FreeHGlobal; on any null return nativeMem stays
            // IntPtr.Zero.
            uint needed = 0;
            uint count = 0;
            nativeMem = IntPtr.Zero;

            var pDest = IntPtr.Zero;
            if (name != null)
            {
                pDest = Marshal.AllocHGlobal(name.Length + 1);
                Marshal.Copy(Encoding.UTF8.GetBytes(name), 0, pDest, name.Length);
            }

            if (Natives.EnumPrintersW(printerEnum, name, 2, IntPtr.Zero, 0, ref needed, ref count))
            {
                return null;
            }
            count = Natives.GetLastError();
            var pAddr = Marshal.AllocHGlobal((int)needed);

            if (Natives.EnumPrintersW(printerEnum, name, 2, pAddr, needed, ref needed, ref count))
            {
                // Marshall the data
                var prn = new PRINTER_INFO_2W[count];

                //Read first structure
                prn[0] = (PRINTER_INFO_2W)Marshal.PtrToStructure(pAddr, typeof(PRINTER_INFO_2W));
                var pointer = pAddr.ToInt64();

                // Read the structures
                var type = typeof(PRINTER_INFO_2W);
                var increment = Marshal.SizeOf(type);

                for (var i = 0; i < count; i++)
                {
                    prn[i] = (PRINTER_INFO_2W)Marshal.PtrToStructure(new IntPtr(pointer), type);
                    pointer += increment;
                }
                // The caller releases the native memory
                nativeMem = pAddr;
                return prn;
            }

            return null;
        }

        public static PORT_INFO_2W[] EnumPorts(string serverName = null)
        {
            uint pcbNeeded = 0;
            uint pcbReturned = 0;

            // The boolean result of the sizing call is not used; a zero pcbNeeded alone is treated
            // as failure, logged and thrown as a Win32Exception.
            Natives.EnumPortsW(serverName, 2, IntPtr.Zero, 0, out pcbNeeded, out pcbReturned);

            if (pcbNeeded == 0)
            {
                SimpleLog.Log.Error("EnumPorts: Server: {0}, no ports returned, cc: {1}", serverName, Marshal.GetLastWin32Error());
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var pAddr = Marshal.AllocHGlobal((int)pcbNeeded);

            if (Natives.EnumPortsW(serverName, 2, pAddr, pcbNeeded, out pcbNeeded, out pcbReturned))
            {
                var addr = pAddr;
                //result array
                var info = new PORT_INFO_2W[pcbReturned];

                for (var i = 0; i < pcbReturned; i++)
                {
                    // Adding an int to an IntPtr advances by that many bytes, so each pass steps
                    // exactly one PORT_INFO_2W forward; the block is freed after the strings have
                    // been copied out.
                    info[i] = (PORT_INFO_2W)Marshal.PtrToStructure(addr, typeof(PORT_INFO_2W));
                    //shift the pointer for the next struct
                    addr = addr + Marshal.SizeOf(typeof(PORT_INFO_2W));
                }
                Marshal.FreeHGlobal(pAddr);
                return info;
            }
            throw new Win32Exception(Marshal.GetLastWin32Error(), string.Format("EnumPorts: Server: {0}, failed, cc: {1}", serverName, Marshal.GetLastWin32Error()));
        }
        #endregion

        #region Forms
        public static FORM_INFO_1[] EnumForms(string prtName)
        {
            // Returns an empty array, never null, when the sizing call succeeds or the fetch
            // fails. OpenPrinter throws for a printer it cannot open, and that exception
            // propagates because there is no catch here.
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr pAddr = IntPtr.Zero;

            FORM_INFO_1[] fi = new FORM_INFO_1[0];

            try
            {
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                        IntPtr.Zero, // pDatatype
                        IntPtr.Zero, // pDevMode
                        (uint)Printer_Access_Rights.PRINTER_ACCESS_ADMINISTER); // DesiredAccess
                hPrinter = OpenPrinter(prtName, pd);

                if (hPrinter == IntPtr.Zero) return fi;

                uint needed = 0;
                uint count = 0;

                if (Natives.EnumForms(hPrinter, 1, IntPtr.Zero, 0, out needed, out count))
                {
                    return fi;
                }

                pAddr = Marshal.AllocHGlobal((int)needed);

                // Second try, actually get the table
                if (Natives.EnumForms(hPrinter, 1, pAddr, needed, out needed, out count))
                {
                    fi = new FORM_INFO_1[count];

                    //Read first structure
                    fi[0] = (FORM_INFO_1)Marshal.PtrToStructure(pAddr, typeof(FORM_INFO_1));
                    long pointer = pAddr.ToInt64();

                    // Read the structures
                    Type type = typeof(FORM_INFO_1);
                    int increment = Marshal.SizeOf(type);

                    for (int i = 0; i < count; i++)
                    {
                        fi[i] = (FORM_INFO_1)Marshal.PtrToStructure(new IntPtr(pointer), type);

                        pointer += increment;
                    }
                }
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);

                // The buffer is freed in finally after PtrToStructure has copied every form name
                // into a managed string, so the returned forms hold no pointers into it.
                if (pAddr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pAddr);
            }

            return fi;
        }

        public static bool setForms(string prtName, List<FORM_INFO_1> forms)
        {

            // Replaces forms by name: every listed form is first deleted, then each one is added
            // again, so a changed size or area takes effect even for a name that already exists.
            // It returns true whenever the printer opened, whatever happened to each form.
            IntPtr hPrinter = IntPtr.Zero;

            try
            {
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                        IntPtr.Zero, // pDatatype
                        IntPtr.Zero, // pDevMode
                        (uint)Printer_Access_Rights.PRINTER_ACCESS_ADMINISTER); // DesiredAccess
                hPrinter = OpenPrinter(prtName, pd);

                if (hPrinter == IntPtr.Zero) return false;

                //Delete first
                foreach (var f in forms)
                {
                    try
                    {
                        // The result of DeleteForm is not checked, so a name that does not exist
                        // yet passes through this pass without stopping the adds.
                        Natives.DeleteForm(hPrinter, f.pName);
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Debug("Winspool: setForm delete, ex: {0}", e.Message);
                    }
                }
                //Then add
                foreach (var f in forms)
                {
                    try
                    {
                        // Copied into a local because C# does not allow a foreach iteration
                        // variable to be passed by ref.
                        var fm = f;
                        Natives.AddForm(hPrinter, 1, ref fm);
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Debug("Winspool: setForm add, ex: {0}", e.Message);
                    }
                }
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }
            return true;
        }
        #endregion // forms

        #region DeletePrinterDriver
        public static bool DeletePrinterDriver(string sDriverName)
        {
            // Null server and environment address the local machine and its current environment. A
            // failure is logged with the last error and reported as false rather than thrown.
            bool ok = Natives.DeletePrinterDriverW(null, null, sDriverName);

            if (!ok)
            {
                int cc = Marshal.GetLastWin32Error();
                SimpleLog.Log.Debug("DeletePrinterDriver: Error deleting driver: {0}, cc: {1}", sDriverName, cc);
                return false;
            }
            return true;
        }
        #endregion

        #region DeletePrinter
        public static bool DeletePrinter(string sPrinter, bool ClearQueue = true, int timeout = 5)
        {
            // Returns false only when the spooler rejects the name as an invalid printer name;
            // every other failure throws Win32Exception, and true means both the purge (when
            // requested) and the delete call succeeded.
            IntPtr hPrinter = IntPtr.Zero;

            // We want to open it with all rights, so we can read the configuration
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                            IntPtr.Zero, // pDatatype
                            IntPtr.Zero, // pDevMode
                            (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS); // DesiredAccess

            IntPtr pdUnmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));

            try
            {
                Marshal.StructureToPtr(pd, pdUnmanaged, false);

                bool ok = Natives.OpenPrinter(sPrinter, out hPrinter, pdUnmanaged);
                if (!ok)
                {
                    int err = Marshal.GetLastWin32Error();
                    if (err == (int)PrintErrors.ERROR_INVALID_PRINTER_NAME)
                        return false;
                    // GetLastWin32Error is read a second time, and it still holds the same code
                    // because nothing ran between the two reads.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // When ClearQueue is true the queue is purged of pending jobs before the delete
                // call; a failed purge throws before anything is deleted.
                if (ClearQueue)
                {
                    PRINTER_INFO_2W di2 = new PRINTER_INFO_2W();
                    ok = Natives.SetPrinterW(hPrinter, 0, ref di2, PRINTER_CONTROL_PURGE);
                    if (!ok)
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }

                // The handle stays open after DeletePrinter and is closed in finally like any
                // other.
                ok = Natives.DeletePrinter(hPrinter);
                if (!ok)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Release memory
                if (pdUnmanaged != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pdUnmanaged);

                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return true;
        }
        #endregion

        #region printui.dll support
        static int printUiInterface(string cmd)
        {
            // Runs a printui command in-process and returns the PrintUIEntryW result; when the
            // call throws, the exception is logged and 0 is returned.
            SimpleLog.Log.Debug("Winspool PrinterUI: {0}", cmd);

            int ret = 0;
            try
            {
                ret = Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmd, 0);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("Winspool: PrinterUI exception", e.Message);
            }
            return ret;
        }

        public static void PrintTestPagePrintUI2(string printername, int timeout = 30, Action<int> getidcmd = null)
        {
            // Builds the printui arguments for printing a test page (/k) to the printer named
            // after /n, with quotes removed from the name so the surrounding quotes stay balanced.
            string testPage = "/k /n \"" + RemoveQuotes(printername) + "\" ";

            using (Process p = new Process())
            {
                p.StartInfo.FileName = "rundll32";
                p.StartInfo.Arguments = "printui.dll,PrintUIEntry " + testPage;
                p.StartInfo.UseShellExecute = false; //May be needed to start hidden
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                // The child's process id is reported right after start, so the caller can follow
                // or stop it while this method waits.
                if (getidcmd != null)
                    getidcmd(p.Id);

                // Waits timeout seconds, for example the default 30 gives 30,000 ms. WaitForExit
                // with a limit only returns on timeout and does not stop the process, hence the
                // HasExited check.
                p.WaitForExit(1000 * timeout);

                if (!p.HasExited)
                {
                    p.Kill();
                    // A further wait of up to 10 seconds lets the kill finish before the exception
                    // is thrown.
                    p.WaitForExit(10000);
                    throw new Exception("Timed out waiting for printing command to return");
                }
            }
        }

        public static int InstallPrinterFromInfPrintUI(string printername, string infpath, string drivername, string url, string location = "", int timeout = 300)
        {
            // Installs a printer from an INF through in-process PrintUIEntryW. If that fails with
            // ERROR_INSUFFICIENT_BUFFER it tries PrintServer.InstallPrintQueue, then polls
            // isPrinterInstalled. It returns 0 on success, the last Win32 error when the install
            // fails, or -1 when polling times out.
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32NT)
            {
                // On NT version 5.1 the polling budget is doubled, so the default 300 becomes 600
                // iterations.
                if (os.Version.Major == 5 && os.Version.Minor == 1) //XP
                    timeout *= 2;
            }

            string dir = Path.GetDirectoryName(infpath);
            // /f names the INF, /l the INF's directory, /m the driver, /b and /n the printer name
            // and /r the port given in url. Every value goes through RemoveQuotes so an embedded
            // quote cannot close its argument.
            string cmd = "/if /f \"" + RemoveQuotes(infpath) + "\" /l \"" + RemoveQuotes(dir) + "\" /m \"" + RemoveQuotes(drivername) + "\" /b \"" + RemoveQuotes(printername) + "\" /x /n \"" + RemoveQuotes(printername) + "\" /r \"" + RemoveQuotes(url) + "\" /z /q";

            SimpleLog.Log.Debug("Install PrinterUI: {0}", cmd);

            int ret = Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmd, 0);

            if (ret != 0)
            {
                int cc = Marshal.GetLastWin32Error();

                // Only this error code leads to the fallback; any other non-zero code is returned
                // at once.
                if (cc == ERROR_INSUFFICIENT_BUFFER)
                {
                    //Try to install without extra attributes
                    PrintServer pserver = new PrintServer();
                    try
                    {
                        // Fallback queue with the WinPrint processor, no queue attributes, an
                        // empty share name, comment and separator file, the caller's location, and
                        // priority and default priority both 1. cc is reset to 0 only if this call
                        // does not throw; location reaches only this fallback and not the printui
                        // command.
                        pserver.InstallPrintQueue(printername, drivername, new string[] { url }, "WinPrint", PrintQueueAttributes.None, "", "", location, "", 1, 1);
                        cc = 0;
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Debug("Install PrinterUI: {0}", e);
                    }
                }

                if (cc != 0) return cc;
            }

            //Wait until printer detected by the system. Driver package will be added before this
            for (int i = 0; i < timeout; i++)
            {
                //Check to see if it has been installed
                if (isPrinterInstalled(printername) == true) return 0;

                // Each pass sleeps 2 seconds, so the default 300 iterations allow about 600
                // seconds of polling, or 1,200 after the 5.1 doubling.
                Thread.Sleep(2000);
            }
            SimpleLog.Log.Error("Timed out waiting for driver to finish installing");
            return -1;
        }
        #region Install printer
        public static void InstallPrinterFromInfPrintUI2(string printername, string infpath, string drivername, string url, int timeout = 300)
        {
            // Same printui install as InstallPrinterFromInfPrintUI, but run in a hidden rundll32
            // child without /q and without the fallback, and it throws on every timeout. timeout
            // is used twice, first as seconds for the child and then as iterations of a 1-second
            // poll, so the default 300 allows up to about 600 seconds in all.
            using (Process p = new Process())
            {
                string dir = Path.GetDirectoryName(infpath);

                p.StartInfo.FileName = "rundll32";
                p.StartInfo.Arguments = "printui.dll,PrintUIEntry /if /f \"" + RemoveQuotes(infpath) + "\" /l \"" + RemoveQuotes(dir) + "\" /m \"" + RemoveQuotes(drivername) + "\" /b \"" + RemoveQuotes(printername) + "\" /x /n \"" + RemoveQuotes(printername) + "\" /r \"" + RemoveQuotes(url) + "\" /z ";

                SimpleLog.Log.Debug("Install PrinterUI2: {0}", p.StartInfo.Arguments);

                // CreateNoWindow only takes effect when UseShellExecute is false.
                p.StartInfo.UseShellExecute = false; //May be needed to start hidden
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                p.WaitForExit(1000 * timeout);

                if (p.HasExited)
                {
                    //Wait until printer detected by the system. Driver package will be added before this
                    for (int i = 0; i < timeout; i++)
                    {
                        //Check to see if it has been installed
                        if (isPrinterInstalled(printername) == true) return;

                        Thread.Sleep(1000);
                    }
                    throw new Exception("Timed out waiting for printer to be installed");
                }
                else
                {
                    p.Kill();
                    p.WaitForExit(10000);
                    // HasExited after the kill tells the two errors apart: true means the child
                    // was stopped, false means the kill did not end it.
                    if (p.HasExited)
                        throw new Exception("Timed out waiting for printui command to return");
                    else
                        throw new Exception("Could not kill printui command");
                }
            }
        }
        #endregion
        #region Install printer driver from package
        public static string InstallPrinterDriverFromInfAPI(string infpath, string driverVersion, string driverName, bool overwrite, int timeout, bool driverInStore, out string newDriverName)
        {
            //First install the printer driver using pnputil to ensure the file store is setup
            string infpath_driverstore = infpath;
            // newDriverName starts as the given name and changes only when the staging path below
            // looks the driver up in the store.
            newDriverName = driverName;

            int cc = 0;

            if (!driverInStore)
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = "pnputil";
                    // When driverInStore is false, pnputil -i -a stages the INF and the method
                    // returns the staged path without calling the package install API; its exit
                    // code is not read, and a child still running after timeout seconds is killed.
                    // When true, InstallPrinterDriverFromPackageW runs on infpath directly.
                    p.StartInfo.Arguments = "-i -a \"" + RemoveQuotes(infpath) + "\"";

                    p.StartInfo.UseShellExecute = false; //May be needed to start hidden
                    p.StartInfo.CreateNoWindow = true;
                    p.Start();

                    p.WaitForExit(1000 * timeout);

                    if (!p.HasExited)
                    {
                        p.Kill();
                        p.WaitForExit(10000);
                    }
                }

                Thread.Sleep(2000);

                //New inf file in driver store name will be different
                infpath_driverstore = NetworkUtils.InstallerUtilities.FindInfPathStore(Path.GetFileName(infpath), driverVersion, driverName, out newDriverName);

                // FindInfPathStore locates the staged copy by file name, driver version and driver
                // name and may report a different driver name through newDriverName; an empty
                // result throws Win32Exception.
                if (string.IsNullOrEmpty(infpath_driverstore))
                {
                    SimpleLog.Log.Debug("InstallPrinterDriver: Failed, Dropping printer install");
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
                else
                {
                    SimpleLog.Log.Debug("InstallPrinterDriver: New inf: {0}", infpath_driverstore);
                    Thread.Sleep(2000);
                    return infpath_driverstore;
                }
            }

            //Now try to add printer driver

            cc = Natives.InstallPrinterDriverFromPackageW(null, infpath_driverstore, driverName, null, overwrite ? 1U : 0U);
            
            // Zero from InstallPrinterDriverFromPackageW means success and returns the INF path
            // used; any other value throws Win32Exception.
            SimpleLog.Log.Debug("InstallPrinterDriver: cc = {0}", cc);

            if (cc == 0)
                return infpath_driverstore;
            else
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        public static void InstallPrinterDriverFromInfPrintUI1(string infpath, string drivername, bool overwrite = true, int timeout = 30)
        {
            // The /f switch is added only when infpath is not null; for example, a null infpath
            // and driver X give /ia /m "X" /q.
            string cmd = "/ia " + (infpath != null ? "/f \"" + RemoveQuotes(infpath) + "\" " : "") + "/m \"" + RemoveQuotes(drivername) + "\" /q";
            SimpleLog.Log.Debug("Install PrinterDriverUI: {0}", cmd);
            int ret = Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, cmd, 0);

            if (ret != 0)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            //Wait until available to be installed. PrintUI command above does not wait until finished enough to call OpenPrinter
            for (int i = 0; i < timeout; i++)
            {
                //Check to see if it has been installed
                if (isDriverInstalled(drivername) == true) return;

                // Polls isDriverInstalled once a second, up to timeout times, because the driver
                // may not be listed yet when PrintUIEntryW returns.
                Thread.Sleep(1000);
            }

            throw new Exception("Timed out waiting for driver to finish installing");
        }

        public static int InstallPrinterDriverFromInfPrintUI2(string infpath, string drivername, bool overwrite = true, int timeout = 30)
        {
            // Returns 0 when rundll32 exits with 0, or when it exits non-zero but the driver
            // appears during the 1-second polling; -1 when the driver never appears after a
            // non-zero exit, or when the child had to be killed and then stopped; -2 when the kill
            // did not stop it.
            string dir = Path.GetDirectoryName(infpath);

            using (Process p = new Process())
            {
                p.StartInfo.FileName = "rundll32";
                p.StartInfo.Arguments = "printui.dll,PrintUIEntry " + "/ia /f \"" + RemoveQuotes(infpath) + "\" /l \"" + RemoveQuotes(dir) + "\" /m \"" + RemoveQuotes(drivername) + "\"";
                p.StartInfo.UseShellExecute = false; //May be needed to start hidden
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                p.WaitForExit(1000 * timeout);

                if (p.HasExited)
                {
                    int rc = p.ExitCode;
                    if (rc != 0)
                    {
                        rc = -1;

                        //Wait until available to be installed. PrintUI command above does not wait until finished enough to call OpenPrinter
                        for (int i = 0; i < timeout; i++)
                        {
                            //Check to see if it has been installed
                            if (isDriverInstalled(drivername) == true) return 0;

                            Thread.Sleep(1000);
                        }
                    }
                    return rc;
                }
                else
                {
                    p.Kill();
                    p.WaitForExit(10000);
                    return p.HasExited ? -1 : -2;
                }
            }
        }
        public static void InstallMonitor(string aMonitorDLL)
        {
            // Registers aMonitorDLL as a port monitor under a fixed name and the fixed "Windows NT
            // x86" environment through AddMonitor at level 2; a zero result throws with the last
            // Win32 error.
            MONITOR_INFO_2 monitorInfo = new MONITOR_INFO_2();

            monitorInfo.pName = "ControlPrint";
            monitorInfo.pEnvironment = "Windows NT x86";
            monitorInfo.pDLLName = aMonitorDLL;

            int result = Natives.AddMonitor(null, 2, ref monitorInfo);

            if (result == 0)
            {
                throw new Exception("Failed to add monitor. Error:" + Marshal.GetLastWin32Error() + " : " + result);
            }
        }
        #endregion
        #endregion

        #region WCF Support Methods

        public static IntPtr OpenPrinter(string pPrinterName, PRINTER_DEFAULTS pDefault)
        {
            // Throws instead of returning IntPtr.Zero when the open fails. The defaults block only
            // has to live for the call, so it is freed in finally, and the returned handle belongs
            // to the caller, who must close it with ClosePrinter.
            IntPtr nativePrinterDefaults = Marshal.AllocCoTaskMem(Marshal.SizeOf(pDefault));
            Marshal.StructureToPtr(pDefault, nativePrinterDefaults, false);

            IntPtr hPrinter;

            try
            {
                if (!Natives.OpenPrinter(pPrinterName, out hPrinter, nativePrinterDefaults))
                {
                    var rc = Marshal.GetLastWin32Error();
                    throw new Exception("Could not open printer " + pPrinterName + " got error code: " + rc);
                }
            }
            finally
            {
                if (nativePrinterDefaults != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(nativePrinterDefaults);
            }
            return hPrinter;
        }

        public static PRINTER_INFO_2W GetPrinter(IntPtr hPrinter, out IntPtr pInfo)
        {
            // Two-pass level-2 read that throws when the size query reports 0 and throws
            // Win32Exception when the fetch fails. The buffer is not freed; it is returned through
            // pInfo because pDevMode and pSecurityDescriptor in the result point into it, and the
            // caller releases it with Marshal.FreeHGlobal.
            UInt32 dwNeeded = 0;
            var pi2 = new PRINTER_INFO_2W();

            Natives.GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out dwNeeded);

            pInfo = IntPtr.Zero;

            if (dwNeeded == 0) throw new Exception("Could not get size of PRINTER_INFO_2W");

            IntPtr pAddr = Marshal.AllocHGlobal((int)dwNeeded); ;

            if (!Natives.GetPrinterW(hPrinter, 2, pAddr, dwNeeded, out dwNeeded))
            {
                Marshal.GetLastWin32Error();
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // pInfo is set only after a successful fetch, so on any exception it keeps the
            // IntPtr.Zero assigned earlier.
            pInfo = pAddr;
            pi2 = (PRINTER_INFO_2W)Marshal.PtrToStructure(pAddr, typeof(PRINTER_INFO_2W));
            return pi2;
        }

        // Use this function to set the process ID and username to use...
        // before calling WritePrinter, or it may fail
        public static UInt32 StartDocPrinter(IntPtr hPrinter, DOC_INFO_1W psDocInfo)
        {
            // The value returned at level 1 is the spooler job id, which PrintRAW passes to GetJob
            // and SetJob; zero signals failure and throws with the last Win32 error.
            UInt32 dwJobHandle = Natives.StartDocPrinterW(hPrinter, 1, psDocInfo);
            if (dwJobHandle == 0)
            {
                var rc = Marshal.GetLastWin32Error();
                throw new Exception("Can't perform StartDocPrinter got error code: " + rc);
            }

            return dwJobHandle;
        }

        public static JOB_INFO_2W GetJob(IntPtr hPrinter, UInt32 dwJobHandle)
        {
            // Two-pass level-2 read of one job that throws when the size query reports 0 or the
            // fetch fails. The buffer is freed in finally, so pDevMode and pSecurityDescriptor in
            // the result no longer point at live data.
            uint dwNeeded = 0;
            var ji2 = new JOB_INFO_2W();

            Natives.GetJobW(hPrinter, dwJobHandle, 2, IntPtr.Zero, 0, out dwNeeded);

            if (dwNeeded == 0)
                throw new Exception("Could not get size of JOB_INFO_2W");

            IntPtr pAddr = Marshal.AllocHGlobal((int)dwNeeded);

            try
            {
                if (!Natives.GetJobW(hPrinter, dwJobHandle, 2, pAddr, dwNeeded, out dwNeeded))
                {
                    Marshal.GetLastWin32Error();
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // PtrToStructure creates a new JOB_INFO_2W and copies the strings into managed
                // memory before the finally releases the block.
                ji2 = (JOB_INFO_2W)Marshal.PtrToStructure(pAddr, typeof(JOB_INFO_2W));
            }
            finally
            {
                if (pAddr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pAddr);
            }
            return ji2;
        }

        public static string GetDriverInf(string pPrinterName)
        {
            // Returns the INF path from the printer's level-8 driver record. It returns an empty
            // string when the driver name is empty or reading the driver throws (which is logged);
            // an OpenPrinter failure is outside the inner try and propagates.
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                    IntPtr.Zero, // pDatatype
                    IntPtr.Zero, // pDevMode
                    (uint)Printer_Access_Rights.PRINTER_ACCESS_ADMINISTER); // DesiredAccess

            IntPtr hPrinter = OpenPrinter(pPrinterName, pd);

            try
            {
                try
                {
                    DRIVER_INFO_8 driver_info = GetPrinterDriver(hPrinter);

                    if (!string.IsNullOrEmpty(driver_info.pName))
                        return driver_info.pszInfPath;
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("WinSpool: Get Printer Driver: Exception: {0}", e.Message);
                }
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }
            return string.Empty;
        }

        public static DRIVER_INFO_8 GetPrinterDriver(IntPtr hPrinter)
        {
            // Two-pass level-8 read of the driver bound to an already open handle; the buffer is
            // freed in finally after the strings have been copied out.
            IntPtr pAddr = IntPtr.Zero;
            DRIVER_INFO_8 info = new DRIVER_INFO_8();

            uint dwNeeded = 0;

            // A null environment asks for the driver of the current environment; a zero size from
            // this call throws before any allocation.
            Natives.GetPrinterDriverW(hPrinter, null, 8, IntPtr.Zero, 0, out dwNeeded);

            if (dwNeeded == 0)
                throw new Exception("Could not get size of DRIVER_INFO_8");

            pAddr = Marshal.AllocHGlobal((int)dwNeeded);

            try
            {
                if (!Natives.GetPrinterDriverW(hPrinter, null, 8, pAddr, dwNeeded, out dwNeeded))
                {
                    Marshal.GetLastWin32Error();
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                info = (DRIVER_INFO_8)Marshal.PtrToStructure(pAddr, typeof(DRIVER_INFO_8));
            }
            finally
            {
                Marshal.FreeHGlobal(pAddr);
            }
            return info;
        }

        public static void SetJob(IntPtr hPrinter, uint dwJobHandle, JOB_INFO_2W psJobInfo2, uint Command)
        {
            // Copies the managed record into a temporary block and passes it at level 2 together
            // with Command; with Command 0 only the job fields change, while a JOB_CONTROL_* value
            // also acts on the job. Failure throws with the job id and error code.
            IntPtr nativeJobInfo2 = Marshal.AllocHGlobal(Marshal.SizeOf(psJobInfo2));

            try
            {
                Marshal.StructureToPtr(psJobInfo2, nativeJobInfo2, false);

                if (!Natives.SetJobW(hPrinter, dwJobHandle, 2, nativeJobInfo2, Command))
                {
                    var rc = Marshal.GetLastWin32Error();
                    throw new Exception("Can't SetJob on " + dwJobHandle + " got error code: " + rc);
                }
            }
            finally
            {
                if (nativeJobInfo2 != IntPtr.Zero)
                    Marshal.FreeHGlobal(nativeJobInfo2);
            }
        }

        public static UInt32 WritePrinter(IntPtr hPrinter, byte[] aBytes, int aIndex, int aSize)
        {
            // Allocate an unmanaged block of memory and copy the contents of
            // pBytes into it. Now call WritePrinter to write to the printer.
            // Don't forget to Free the block of memory, regardless of whether
            // the call succeeds or fails.

            IntPtr nativeData = Marshal.AllocHGlobal(aSize);
            // Copies aSize bytes starting at aIndex into native memory; Marshal.Copy throws when
            // aIndex + aSize runs past the array, for example index 100 with size 50 on a 120-byte
            // array.
            UInt32 dwBytesWritten = 0;

            try
            {
                Marshal.Copy(aBytes, aIndex, nativeData, aSize);
                // Returns the byte count the spooler reports as written, which the caller can
                // compare with aSize; a false result throws with the last Win32 error.
                if (!Natives.WritePrinter(hPrinter, nativeData, (UInt32)aSize, out dwBytesWritten))
                {
                    var rc = Marshal.GetLastWin32Error();
                    throw new Exception("Can't WritePrinter got error code: " + rc);
                }
            }
            finally
            {
                if (nativeData != IntPtr.Zero)
                    Marshal.FreeHGlobal(nativeData);
            }
            return dwBytesWritten;
        }
        public static void EndDocPrinter(IntPtr hPrinter)
        {
            // Ends the document started by StartDocPrinter on the same handle; failure throws with
            // the last Win32 error.
            if (!Natives.EndDocPrinter(hPrinter))
            {
                var rc = Marshal.GetLastWin32Error();
                throw new Exception("Can't EndDocPrinter got error code: " + rc);
            }
        }

        public static bool testPrinter(string printerName)
        {
            IntPtr hPrinter = IntPtr.Zero;
            bool returnValue = false;

            try
            {
                // Asks only for PRINTER_ACCESS_USE, so true means the current user could open the
                // printer for printing; any failure is logged and reported as false.
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ACCESS_USE);
                hPrinter = OpenPrinter(printerName, pd);

                if (hPrinter != IntPtr.Zero)
                {
                    returnValue = true;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WinSpool:testPrinter failed. cc: {0}, ex: {1}", Marshal.GetLastWin32Error(), e.Message);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return returnValue;
        }

        public static bool getPrinterDrvMfg(string printerName, out string mfg, out string drvName, out string hwId, out string pdl)
        {
            // Fills the manufacturer, driver name and hardware id from the printer's level-8
            // driver record and derives a page description language from the driver name. Any
            // exception is logged and gives false, and the out values then keep whatever was
            // assigned before the failure, starting from empty strings.
            IntPtr hPrinter = IntPtr.Zero;
            bool returnValue = false;
            mfg = string.Empty;
            drvName = string.Empty;
            hwId = string.Empty;
            pdl = string.Empty;

            try
            {
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ACCESS_USE);
                hPrinter = OpenPrinter(printerName, pd);

                if (hPrinter != IntPtr.Zero)
                {
                    DRIVER_INFO_8 dr8 = GetPrinterDriver(hPrinter);
                    mfg = dr8.pszMfgName;
                    drvName = dr8.pName;
                    hwId = dr8.pszHardwareID;
                    // The tests run in order on the lower-cased name: "pcl6", "pclxl" or "pcl 6"
                    // win over plain "pcl", and "xps" is checked before the general "ps" because
                    // it also contains "ps". For example, Acme PCL 6 gives PCLXL, Acme XPS Class
                    // gives XPS, and a name matching nothing leaves pdl empty.
                    string dn = drvName.ToLower();
                    if ((dn.Contains("pcl6")) || (dn.Contains("pclxl")) || (dn.Contains("pcl 6")))
                        pdl = "PCLXL";
                    else if (dn.Contains("pcl"))
                        pdl = "PCL5";
                    else if (dn.Contains("postscript"))
                        pdl = "POSTSCRIPT";
                    else if (dn.Contains("pdf"))
                        pdl = "PDF";
                    else if (dn.Contains("xps"))
                        pdl = "XPS";
                    else if (dn.Contains("ps"))
                        pdl = "POSTSCRIPT";
                    returnValue = true;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WinSpool:getPrinterDrvMfg failed. cc: {0}, ex: {1}", Marshal.GetLastWin32Error(), e.Message);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return returnValue;
        }

        public static JOB_INFO_2W OpenGetJob(string pPrinterName, int jobId)
        {
            // Opens with use rights, reads one job at level 2 and closes the handle; any failure,
            // such as an unknown printer or job id, is logged and returns null.
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ACCESS_USE);
            IntPtr hPrinter = IntPtr.Zero;
            JOB_INFO_2W jobInfo = null;

            try
            {
                hPrinter = OpenPrinter(pPrinterName, pd);
                jobInfo = GetJob(hPrinter, (uint)jobId);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WinSpool:OpenGetJob failed. cc: {0}, ex: {1}", Marshal.GetLastWin32Error(), e.Message);
                jobInfo = null;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return jobInfo;
        }

        public static JOB_INFO_2W PrintRAW(string pPrinterName, string pDocumentName, string pUserName, Stream inStream)
        {
            // Sends a stream as one RAW job: open, StartDocPrinter, set the job owner, write the
            // bytes, EndDocPrinter. It returns the job record as last read back, or null when any
            // step throws; the handle is closed in finally either way.
            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ACCESS_USE);
            IntPtr hPrinter = IntPtr.Zero;
            string dataType = "RAW";
            JOB_INFO_2W jobInfo = null;

            try
            {
                hPrinter = OpenPrinter(pPrinterName, pd);

                DOC_INFO_1W docInfo = new DOC_INFO_1W();
                docInfo.pDocName = pDocumentName;
                docInfo.pDatatype = dataType;
                docInfo.pOutputFile = null;

                uint jobHandle = StartDocPrinter(hPrinter, docInfo);
                jobInfo = GetJob(hPrinter, jobHandle);

                //Set the job owner, retry until the spooler accepts it
                int retry = 0;
                // Makes up to three SetJob/GetJob rounds, 1 second apart, to set the job owner,
                // stopping as soon as the user name read back equals pUserName. After three
                // misses, printing continues with whatever owner the spooler kept.
                do
                {
                    // Position 0 leaves the queue place unchanged, and both pointers are cleared
                    // because the buffer they pointed into was freed by GetJob.
                    jobInfo.Position = JOB_POSITION_UNSPECIFIED;
                    jobInfo.pDevMode = IntPtr.Zero;
                    jobInfo.pSecurityDescriptor = IntPtr.Zero;
                    jobInfo.pUserName = pUserName;
                    SetJob(hPrinter, jobHandle, jobInfo, 0);
                    jobInfo = GetJob(hPrinter, jobHandle);

                    // Only the user name read back from the spooler is compared, with ordinal
                    // string equality.
                    if (jobInfo.pUserName == pUserName)
                        break;

                    SimpleLog.Log.Error("WinSpool:PrintRAW, Username: {0}, jobUser: {1}, retry: {2}", pUserName, jobInfo.pUserName, retry);
                    Thread.Sleep(1000);
                    retry++;
                } while (retry < 3);

                // Writes in 102,400-byte chunks, so a 250,000-byte stream goes out as 102,400 +
                // 102,400 + 45,200 bytes; an empty stream still produces a job with no data.
                byte[] buffer = new byte[102400];
                int bytesRead;
                while ((bytesRead = inStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    WritePrinter(hPrinter, buffer, 0, bytesRead);
                }

                EndDocPrinter(hPrinter);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WinSpool:PrintRAW failed. cc: {0}, ex: {1}", Marshal.GetLastWin32Error(), e.Message);
                jobInfo = null;
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return jobInfo;
        }

        public static bool setPrinter(string printerName, bool online)
        {
            IntPtr hPrinter = IntPtr.Zero;

            try
            {
                // Opens with full access and sends the new status; a failed status change is only
                // logged at debug level, and an exception is caught and logged at info level.
                PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(IntPtr.Zero, IntPtr.Zero, (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS);
                hPrinter = OpenPrinter(printerName, pd);

                if (hPrinter == IntPtr.Zero)
                {
                    SimpleLog.Log.Error("setPrinter: Not able to open printer: {0}", printerName);
                    return false;
                }

                // At level 0 with PRINTER_CONTROL_SET_STATUS the status travels in the pointer
                // argument itself, so new IntPtr builds a pointer-sized integer holding 0 or 0x80
                // rather than an address.
                IntPtr status = new IntPtr(online ? PRINTER_STATUS_ONLINE : PRINTER_STATUS_OFFLINE);
                if (!Natives.SetPrinterW(hPrinter, 0, status, PRINTER_CONTROL_SET_STATUS))
                {
                    uint LastError = Natives.GetLastError();
                    SimpleLog.Log.Debug("SetPrinter: Error: {0}", LastError);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Info("setPrinter: Exception {0}", e.Message);
            }
            finally
            {
                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return true;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// A class, so Marshal.SizeOf(sa) measures its native layout for nLength;
            /// setPrinterSecurity reads only lpSecurityDescriptor from it.
            /// </summary>
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }


        public static SECURITY_ATTRIBUTES GetUserFullRigthSA(string definedSddl)
        {
            // When no SDDL string is given, one of two built-in strings is chosen by the OS
            // version string, the second when it contains WIN_7 or WIN_2008R2. The chosen or given
            // string is then converted to a security descriptor at revision 1.
            string a, b;

            if (definedSddl == null)
            {
                a = "D:(A;;LCSWDTSDRCWDWO;;;AU)(A;OICIIO;GA;;;AU)(A;OIIO;GA;;;CO)(A;;SWRC;;;WD)(A;CIIO;GX;;;WD)(A;OIIO;GA;;;AC)(A;;SWRC;;;AC)(A;CIIO;GX;;;AC)(A;;LCSWDTSDRCWDWO;;;BA)" +
                 "(A;OICIIO;GA;;;BA)";
                b = "O:SYG:SYD:(A;;LCSWSDRCWDWO;;;LA)(A;OIIO;RPWPSDRCWDWO;;;LA)(A;OIIO;GA;;;CO)(A;;SWRC;;;WD)(A;CIIO;GX;;;WD)" +
                                              "(A;;LCSWSDRCWDWO;;;BA)(A;OICIIO;GA;;;BA)";

                string osVersion = NetworkUtils.Win32Utils.GetOSVersion();
                string sddl = a;

                if (osVersion.Contains("WIN_7") || osVersion.Contains("WIN_2008R2"))
                    sddl = b;

                definedSddl = sddl;
            }

            IntPtr sa_ptr;
            sa_ptr = new IntPtr();

            // A failed conversion throws a bare Exception with no message or error code.
            if (!Natives.ConvertStringSecurityDescriptorToSecurityDescriptor(definedSddl, 1, out sa_ptr, IntPtr.Zero))
                throw new Exception();

            // nLength holds the marshalled size of this class and bInheritHandle is false; only
            // the descriptor pointer carries data used later.
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(sa);
            sa.lpSecurityDescriptor = sa_ptr;
            sa.bInheritHandle = false;

            return sa;
        }

        public static void setPrinterSecurity(string name, string definedSddl = null)
        {
            // Applies the descriptor built by GetUserFullRigthSA as the printer's level-3 security
            // information. It returns silently when the printer cannot be opened with full access,
            // and a failed SetPrinterBin is logged at debug level without being thrown.
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr nativePrinterSecurity = IntPtr.Zero;

            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                                                IntPtr.Zero, // pDatatype
                                                IntPtr.Zero, // pDevMode
                                                (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS); // DesiredAccess

            IntPtr pdUnmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
            Marshal.StructureToPtr(pd, pdUnmanaged, false);

            try
            {
                if (!Natives.OpenPrinter(name, out hPrinter, pdUnmanaged))
                    return;

                // The level-3 record holds only the descriptor pointer; it is copied to CoTaskMem
                // because SetPrinterBin takes a pointer to the record.
                PRINTER_INFO_3W info3 = new PRINTER_INFO_3W();

                SECURITY_ATTRIBUTES sa = GetUserFullRigthSA(definedSddl);
                info3.pSecurityDescriptor = sa.lpSecurityDescriptor;

                nativePrinterSecurity = Marshal.AllocCoTaskMem(Marshal.SizeOf(info3));
                Marshal.StructureToPtr(info3, nativePrinterSecurity, false);

                // Command 0 means no control action, so only the level-3 data is applied.
                if (!Natives.SetPrinterBin(hPrinter, 3, nativePrinterSecurity, 0))
                {
                    uint LastError = Natives.GetLastError();
                    SimpleLog.Log.Debug("SetSecurity: {0}", LastError);
                }

            }
            finally
            {
                if (pdUnmanaged != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pdUnmanaged);


                if (nativePrinterSecurity != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(nativePrinterSecurity);

                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }
        }

        public static bool addDriverProfilePrinter(string printername, string portname, string drivername, string printprocessor)
        {
            // Fills a level-2 record with RAW datatype, priority and default priority 1, an empty
            // comment, location and parameters, and no separator file, then creates the printer
            // through AddPrinter.
            PRINTER_INFO_2W pri2 = new PRINTER_INFO_2W();

            pri2.pPrinterName = printername;
            pri2.pPortName = portname;
            pri2.pComment = String.Empty;
            pri2.pDriverName = drivername;
            pri2.pLocation = String.Empty;
            pri2.pPrintProcessor = printprocessor;
            pri2.pSepFile = null;
            pri2.pParameters = String.Empty;
            pri2.Priority = 1;
            pri2.DefaultPriority = 1;
            pri2.pDatatype = "RAW";
            pri2.pSecurityDescriptor = IntPtr.Zero;
            // ENABLE_BIDI | DO_COMPLETE_FIRST = 0x800 | 0x200 = 0xA00.
            pri2.Attributes = PRINTER_ATTRIBUTE_ENABLE_BIDI | PRINTER_ATTRIBUTE_DO_COMPLETE_FIRST;

            try
            {
                AddPrinter(pri2);
                return true;
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("addDriverProfilePrinter: Error: {0}", e.Message);
            }
            return false;
        }

        public static string getPrinterSecurity(string name)
        {
            // Reads the printer's level-3 descriptor with a two-pass GetPrinter3 and returns it as
            // SDDL text; it returns null when the printer cannot be opened with full access.
            IntPtr hPrinter = IntPtr.Zero;
            IntPtr pInfo = IntPtr.Zero;
            IntPtr pSD = IntPtr.Zero;

            PRINTER_DEFAULTS pd = new PRINTER_DEFAULTS(
                                                IntPtr.Zero, // pDatatype
                                                IntPtr.Zero, // pDevMode
                                                (uint)Printer_Access_Rights.PRINTER_ALL_ACCESS); // DesiredAccess

            IntPtr pdUnmanaged = Marshal.AllocCoTaskMem(Marshal.SizeOf(pd));
            Marshal.StructureToPtr(pd, pdUnmanaged, false);

            string sddl = string.Empty;

            try
            {
                if (!Natives.OpenPrinter(name, out hPrinter, pdUnmanaged))
                    return null;

                PRINTER_INFO_3W info3 = new PRINTER_INFO_3W();

                // This 1000-byte block only receives the pointer to the output string, which
                // ReadIntPtr fetches afterwards.
                pSD = Marshal.AllocCoTaskMem(1000);

                UInt32 dwNeeded;
                // The sizing pass supplies dwNeeded, and the second pass uses that many bytes to
                // fill pInfo.
                Natives.GetPrinter3(hPrinter, 3, IntPtr.Zero, 0, out dwNeeded);

                pInfo = Marshal.AllocCoTaskMem((int)dwNeeded);

                Natives.GetPrinter3(hPrinter, 3, pInfo, dwNeeded, out dwNeeded);
                info3 = (PRINTER_INFO_3W)Marshal.PtrToStructure(pInfo, typeof(PRINTER_INFO_3W));

                Natives.ConvertSecurityDescriptorToStringSecurityDescriptor(info3.pSecurityDescriptor, 1, 119, pSD, IntPtr.Zero);

                // The conversion writes a pointer to the text into pSD; ReadIntPtr fetches that
                // pointer and PtrToStringAuto reads the null-terminated text it points to.
                IntPtr pStr = Marshal.ReadIntPtr(pSD);

                sddl = Marshal.PtrToStringAuto(pStr);
            }
            finally
            {
                if (pInfo != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pInfo);

                if (pSD != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pSD);

                if (hPrinter != IntPtr.Zero)
                    Natives.ClosePrinter(hPrinter);
            }

            return sddl;
        }

        public static void printTestPage(string printerName)
        {
            // Builds the in-process printui test-page command for one printer; for example,
            // printer Office gives /k /n"Office", with no space between /n and the quoted name.
            // The PrintUIEntryW result is not returned.
            string sCmd = string.Format("/k /n\"{0}\"", RemoveQuotes(printerName));

            Natives.PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, sCmd, 0);
        }

        public static void setNoBiDir(string printerName)
        {
            // Clears the ENABLE_BIDI bit (0x800) in the printer's Attributes value under HKLM; for
            // example, 0xA40 becomes 0x240. Other bits are kept, a missing value is read as 0 and
            // written back, and a missing printer key leaves the registry untouched.
            string keyName = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName;

            RegistryKey registry = null;
            try
            {
                registry = Registry.LocalMachine.OpenSubKey(keyName, true);

                if (registry != null)
                {
                    // The cast expects Attributes to be stored as a DWORD; a value of another type
                    // makes it throw, and the catch logs the exception.
                    int atts = (int)registry.GetValue("Attributes", 0);
                    // AND with the complement of 0x800 clears just that one bit.
                    atts &= ~PRINTER_ATTRIBUTE_ENABLE_BIDI;
                    registry.SetValue("Attributes", atts, RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("WinSpool: exception in set Attributes, ex: {0}", e.Message);
            }
            finally
            {
                if (registry != null)
                    registry.Close();
            }
        }

        static private void setRegistryDEVMODE(RegistryKey RegKey, string path, string element, byte[] devMode)
        {
            // Writes the blob under path in the given root key; a missing subkey is skipped
            // silently, and any exception is logged rather than thrown.
            RegistryKey keyToChange = null;

            try
            {
                keyToChange = RegKey.OpenSubKey(path, true);

                if (keyToChange == null) return;

                // A byte[] written with SetValue and no explicit kind is stored as a binary value.
                keyToChange.SetValue(element, devMode);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("setRegistryDEVMODE: ex {0}", e.Message);
            }
            finally
            {
                if (keyToChange != null)
                    keyToChange.Close();
            }
        }

        public static byte[] getRegistryDEVMODE(string printerName)
        {
            // Returns the printer's Default DevMode bytes from HKLM: an empty array when the
            // printer key is missing or reading throws, and null when the key exists but has no
            // such value.
            RegistryKey registryKey = null;
            byte[] returnValue = new byte[0];

            string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", printerName);

            try
            {
                registryKey = Registry.LocalMachine.OpenSubKey(keyName);

                if (registryKey == null) return returnValue;

                returnValue = (byte[])registryKey.GetValue("Default DevMode");
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("getRegistryDEVMODE: ex {0}", e.Message);
            }
            finally
            {
                if (registryKey != null)
                    registryKey.Close();
            }

            return returnValue;
        }

        static private void setBWDuplex(RegistryKey env, string path, string keyWord, bool forceBW, bool forceDuplex)
        {
            // Patches one stored DEVMODE blob in place: it reads the binary value keyWord under
            // path, writes monochrome into dmColor and/or vertical duplex into dmDuplex, and
            // writes the blob back. A missing key or value is skipped, and exceptions are logged.
            RegistryKey keyToChange = null;
            byte[] devMode = null;

            try
            {
                keyToChange = env.OpenSubKey(path, true);

                if (keyToChange == null) return;

                devMode = (byte[])keyToChange.GetValue(keyWord);

                if (devMode == null) return;

                // Blobs shorter than the dmDuplex offset, byte 94, are left as they are.
                if ((int)Marshal.OffsetOf(typeof(DEVMODEW), "dmDuplex") > devMode.Length) return;

                int offset;
                if (forceBW)
                {
                    offset = (int)Marshal.OffsetOf(typeof(DEVMODEW), "dmColor");
                    // Writes only the low byte at offset 92; dmColor is a little-endian short, so
                    // the high byte at 93 keeps its stored value.
                    devMode[offset] = (byte)DMCOLOR.DMCOLOR_MONOCHROME; // Or 16 for early XP clients  Monochrome = 0x00000001 , Color = 0x00000002
                }

                if (forceDuplex)
                {
                    // Default is simplex
                    offset = (int)Marshal.OffsetOf(typeof(DEVMODEW), "dmDuplex");
                    // Writes 2 into the low byte at offset 94, leaving the high byte at 95 as
                    // stored.
                    devMode[offset] = (byte)DMDUPLEX.DMDUP_VERTICAL; //SHORT   (VERTICAL = 0x2, HORIZONTAL = 0x3) or (Vertical = 2, Horizontal = 3) for XP client??
                }

                // The blob is written back even when neither flag is set, which leaves its bytes
                // unchanged.
                keyToChange.SetValue(keyWord, devMode);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("setBWDuplex: Exception {0}", e.Message);
            }
            finally
            {
                if (keyToChange != null)
                    keyToChange.Close();
            }
        }

        public static bool setDEVMODE(string printerName, bool forceBW, bool forceDuplex)
        {
            // Runs setBWDuplex on the HKLM Default DevMode, then on the current user's
            // DevModePerUser and DevModes2 entries, then on DevModePerUser in every loaded
            // HKEY_USERS hive except .DEFAULT and the _Classes hives. Each setBWDuplex call
            // absorbs its own errors, so false comes only from failures outside it, such as
            // listing HKEY_USERS.
            bool returnValue = false;

            //Do local HKLM first since we really want to change this
            try
            {
                // HKLM
                string keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", printerName);
                setBWDuplex(Registry.LocalMachine, keyName, "Default DevMode", forceBW, forceDuplex);

                // HKCU - Can only change for the logged on user
                keyName = @"Printers\DevModePerUser";
                setBWDuplex(Registry.CurrentUser, keyName, printerName, forceBW, forceDuplex);

                keyName = @"Printers\DevModes2";
                setBWDuplex(Registry.CurrentUser, keyName, printerName, forceBW, forceDuplex);

                //Set second system user
                foreach (string sid in Registry.Users.GetSubKeyNames())
                {
                    // The current user's hive also appears under HKEY_USERS, so its DevModePerUser
                    // entry is patched a second time, which writes the same bytes again.
                    if (sid.Equals(".DEFAULT") == false && !sid.EndsWith("_Classes"))
                    {
                        keyName = string.Format(@"{0}\Printers\DevModePerUser", sid);
                        setBWDuplex(Registry.Users, keyName, printerName, forceBW, forceDuplex);
                    }
                }
                returnValue = true;
            }
            catch (Exception e)
            {
                SimpleLog.Log.Info("setDEVMODE: Exception {0}", e.Message);
                returnValue = false;
            }

            return returnValue;
        }

        public static bool setAllDEVMODE(string printerName, byte[] fullDM)
        {
            // Writes one complete DEVMODE blob to the same registry places setDEVMODE patches,
            // replacing each stored blob whole instead of changing single bytes.
            var result = true;
            //Do local HKLM first since we really want to change this
            try
            {
                // A null blob returns false before any registry access; per-location write errors
                // are absorbed by setRegistryDEVMODE and do not change the result.
                if (fullDM == null) return false;
                // HKLM
                var keyName = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", printerName);
                setRegistryDEVMODE(Registry.LocalMachine, keyName, "Default DevMode", fullDM);
                // HKCU - Can only change for the logged on user
                setRegistryDEVMODE(Registry.CurrentUser, @"Printers\DevModePerUser", printerName, fullDM);
                setRegistryDEVMODE(Registry.CurrentUser, @"Printers\DevModes2", printerName, fullDM);
                //Set second system user
                foreach (var sid in Registry.Users.GetSubKeyNames())
                {
                    // Same hive filter as setDEVMODE, here written with continue: the default
                    // profile and every hive whose name ends in _Classes are skipped.
                    if (sid.Equals(".DEFAULT") || sid.EndsWith("_Classes"))
                        continue;
                    keyName = string.Format(@"{0}\Printers\DevModePerUser", sid);
                    setRegistryDEVMODE(Registry.Users, keyName, printerName, fullDM);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Info("setAllDEVMODE: Exception {0}", e.Message);
                result = false;
            }

            return result;
        }
        #endregion
    }
}
