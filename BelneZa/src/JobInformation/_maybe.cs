/*
 * Shared value types for print jobs, printers, network interfaces and the Windows UI, with no
 * logic of their own. Enums marked with StringEnumConverter are written to and read from JSON by
 * member name, so renaming a member changes the JSON. IFF and the sockaddr structs follow the
 * BSD-style records returned by getifaddrs. RegChangeNotifyFilter holds the filter bits of
 * RegNotifyChangeKeyValue.
 */
namespace JobInformation
{
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobPDL
    {
        /// <summary>
        /// NONE is 0, so a JobPDL field that was never set reads as NONE, while UNKNOWN is the
        /// separate value 7.
        /// </summary>
        NONE = 0,
        PCL5 = 1,
        PCLXL = 2,
        POSTSCRIPT = 3,
        XPS = 4,
        PDF = 5,
        TEXT = 6,
        UNKNOWN = 7,
        IMAGE = 8,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobServerActions
    {
        /// <summary>
        /// No member is 0, so an unset field of this or the other 1-based enums holds an unnamed
        /// value, which the converter writes as the number 0.
        /// </summary>
        CREATE_JOB = 1,
        UPDATE_JOB = 2,
        TRACK_JOB = 3,
        DONE = 4,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobServerState
    {
        /// <summary>
        /// Both names equal 1, so either parses to the same value and they compare equal; writing 1
        /// emits only one of the two names.
        /// </summary>
        JOBCREATE_PENDING = 1,
        CREATE_PENDING = 1,
        CREATED = 2,
        DONE = 3,
        CLONED = 4,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobState
    {
        AWAIT_PRINT = 1,
        PRINTING = 2,
        PRINTED = 3,
        QUEUEING = 4,
        TRANSFERING = 5,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobType
    {
        PUSH_JOB = 1,
        PULL_JOB = 2,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ModeType
    {
        UNKNOWN = 0,
        NOW = 1,
        LATER = 2,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PageCountStatus
    {
        SW_COUNT = 1,
        HW_COUNT = 2,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PaperSize
    {
        A0 = 1,
        A1 = 2,
        A2 = 3,
        A3 = 4,
        /// <summary>
        /// A4 and ISOA4, like EXECUTIVE and EXEC, are distinct values and never compare equal.
        /// </summary>
        A4 = 5,
        A5 = 6,
        B4 = 7,
        B5 = 8,
        ISOA0 = 9,
        ISOA1 = 10,
        ISOA2 = 11,
        ISOA3 = 12,
        ISOA4 = 13,
        ISOA5 = 14,
        ISOB4 = 15,
        ISOB5 = 16,
        LETTER = 17,
        LEGAL = 18,
        EXECUTIVE = 19,
        EXEC = 20,
        COM10 = 21,
        MONARCH = 22,
        DL = 23,
        ANSIC = 24,
        ANSID = 25,
        ANSIE = 26,
        ARCHC = 27,
        ARCHD = 28,
        ARCHE = 29,
        UNKNOWN = 30,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PrintJobStatus
    {
        PRINT_OK = 1,
        PRINT_CANCELLED = 2,
        PRINT_FAILED = 3,
        PRINT_OK_SENT_TO_QUEUE = 4,
        PRINT_OK_SENT_TO_SERVER = 5,
        PRINT_FAILED_SENT_TO_QUEUE = 6,
        PRINT_FAILED_SENT_TO_SERVER = 7,
    }
}

namespace InstallerUtils
{
    [System.Flags]
    enum IFF : int
    {
        /// <summary>
        /// Each flag is one bit; ifa_flags is a uint while IFF is int, so test with (flags &amp;
        /// (uint)IFF.UP) != 0.
        /// </summary>
        UP = 1,
        BROADCAST = 2,
        DEBUG = 4,
        LOOPBACK = 8,
        POINTOPOINT = 16,
        NOTRAILERS = 32,
        RUNNING = 64,
        NOARP = 128,
        PROMISC = 256,
        ALLMULTI = 512,
        OACTIVE = 1024,
        SIMPLEX = 2048,
        LINK0 = 4096,
        LINK1 = 8192,
        LINK2 = 16384,
        MULTICAST = 32768,
    }

    [System.Flags]
    public enum RegChangeNotifyFilter
    {
        /// <summary>
        /// Bits combine with |, matching the name, attributes, last-set and security filters of
        /// RegNotifyChangeKeyValue.
        /// </summary>
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }

    struct ifaddrs
    {
        /// <summary>
        /// Field order must match the native record for marshaling; ifa_next links to the next
        /// entry and is IntPtr.Zero at the end of the list.
        /// </summary>
        public System.IntPtr ifa_next;
        public string ifa_name; 
        public uint ifa_flags; 
        /// <summary>
        /// ifa_addr can be zero for an interface without an address, so check it before reading a
        /// sockaddr from it.
        /// </summary>
        public System.IntPtr ifa_addr; 
        public System.IntPtr ifa_netmask; 
        public System.IntPtr ifa_dstaddr; 
        public System.IntPtr ifa_data;
    }

    struct sockaddr
    {
        public byte sa_len;
        /// <summary>
        /// sa_family is read first to decide whether the address can be read as sockaddr_in.
        /// </summary>
        public byte sa_family;
    }

    struct sockaddr_in
    {
        public byte sin_len;
        public byte sin_family; 
        /// <summary>
        /// Port and address stay in network byte order, as in the native struct.
        /// </summary>
        public ushort sin_port; 
        public uint sin_addr; 
    }
}

namespace PrinterInformation
{
    public enum PrinterStatus
    {
        NOT_INSTALLED = 0,
        INSTALLED = 1,
        ALREADY_INSTALLED = 2,
        FAILED_VALIDATE = 3,
        FAILED_VALIDATE_SSL = 4,
        FAILED_VALIDATE_SSL_EXPIRED = 5,
        FAILED_VALIDATE_SSL_SELFSIGNED = 6,
        FAILED_DOWNLOAD = 7,
        FAILED_UPLOAD = 8,
        FAILED_EXTRACT = 9,
        FAILED_DRIVER_INSTALL = 10,
        FAILED_PRINTER_INSTALL = 11,
        FAILED_UNKNOWN_ERROR = 12,
        FAILED_PRINTER_NOT_IN_INF = 13,
        UPLOADED = 14,
        DRIVERS_FOUND = 15,
        NO_APPLICABLE_DRIVERS = 16,
        NO_DRIVERS = 17,
        ALREADY_INSTALLED_NATIVE = 18,
        UNKNOWN = 19,
        // BelneZa's names: a queue installed here, and the results of an install that work
        Installed = INSTALLED,
        /// <summary>
        /// Because these aliases share values, one switch cannot hold cases for both INSTALLED and
        /// OPERATIONAL, and ToString on 1 may return any of its names.
        /// </summary>
        OPERATIONAL = INSTALLED,
        AVAILABLE = ALREADY_INSTALLED,
    }
}

namespace WindowsUI
{
    public interface IWorker
    {
        bool Start(string[] args);
        /// <summary>
        /// With no StopAction members, callers can pass only default, which is 0, or a cast
        /// integer.
        /// </summary>
        bool Stop(StopAction action);
    }

    // IWorker's stop reason; nothing in the code names a member yet.
    public enum StopAction
    {
    }

    public enum ProgressBarDisplayText
    {
        Percentage = 0,
        CustomText = 1,
    }
}
