/*
 * Defines a print queue attribute set whose values can be combined bitwise, and two enums that
 * Json.NET writes by member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PrinterInformation
{
    /// <summary>
    /// Each member except None is a distinct power of two, so values combine with bitwise OR; for
    /// example, Shared | Network gives 24.
    /// </summary>
    public enum PrintQueueAttr
    {
        None = 0,
        Queued = 1,
        Direct = 2,
        Default = 4,
        Shared = 8,
        Network = 16,
        Hidden = 32,
        Local = 64,
        EnableDevQuery = 128,
        KeepPrintedJobs = 256,
        ScheduleCompletedJobsFirst = 512,
        EnableBidi = 2048,
        RawOnly = 4096,
        Published = 8192,
        Fax = 16384,
        TS = 32768
    }
    /// <summary>
    /// The converter writes members as names in JSON, for example "IPPS" rather than 3.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ippSupported
    {
        NONE = 1,
        IPP = 2,
        IPPS = 3
    }
    [JsonConverter(typeof(StringEnumConverter))]
    public enum printerType
    {
        NETWORK = 1,
        VIRTUAL = 2,
        FREEDOM = 3,
        OFFLINE_PRINT_ANYWHERE_HOTFOLDER = 4
    }
}
