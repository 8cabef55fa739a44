/*
 * Defines the JSON records that describe a print job. JobData is the top-level record saved to
 * disk; it wraps a JobInfo with the job's settings and a TrackingInfo with what was printed. The
 * Required attributes on JobData cause deserialization to throw when fields are missing. Print
 * mode defaults to LATER in both JobInfo and TrackingInfo.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace JobInformation
{
    public class JobInfo
    {
        /// <summary>
        /// These two fields stay in memory only; every other public field of JobInfo is serialized
        /// under its own name.
        /// </summary>
        [JsonIgnore]
        public string Printer;

        [JsonIgnore]
        public JobType jobType;

        public string printerId;
        public ModeType mode;

        public List<string> workstationIds;

        public JobState jobState;
        public DateTime submitTime;
        public DateTime restoreTime;

        public string jobName;
        public string documentName;

        public string tenantUserId;
        public string orientation;
        public string compression;

        public int? pageCount;
        public int? copies;
        public PaperSize? paperSize;
        public bool? duplex;
        public bool? color;

        public JobPDL pdl;

        /// <summary>
        /// New jobs default to the LATER mode and start with an empty workstation list, never null.
        /// </summary>
        public JobInfo()
        {
            mode = ModeType.LATER;
            workstationIds = new List<string>();
        }
    }

    public class TrackingInfo
    {
        public string printerId;
        public DateTime printTime;
        public int? pageCount;
        public int? copies;
        public PaperSize? paperSize;
        public bool? duplex;
        public bool? color;
        public PageCountStatus? pageCountStatus;
        public PrintJobStatus printJobStatus;
        public ModeType mode;

        public TrackingInfo()
        {
            mode = ModeType.LATER;
        }
    }

    public class JobData
    {
        /// <summary>
        /// AllowNull means the key must be present in the JSON but may hold null; if the key is
        /// absent, deserialization throws.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string JobID { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string JobTrkID { get; set; }

        [JsonProperty(Required = Required.AllowNull)]
        public string PrinterID { get; set; }

        /// <summary>
        /// Always means the key must be present and non-null, otherwise Json.NET throws during
        /// deserialization.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public string PrinterSignID { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string JSONfilename { get; set; }

        [JsonProperty(Required = Required.Always)]
        public string jobLocation { get; set; }

        public String unpackedJobLocation { get; set; }

        [JsonProperty(Required = Required.Always)]
        public JobInfo jobinfo { get; set; }

        [JsonProperty(Required = Required.Always)]
        public TrackingInfo trackinfo { get; set; }

        [JsonProperty(Required = Required.Always)]
        public PrintJobStatus jobStatus { get; set; }
        
        /// <summary>
        /// A TrackingInfo is created here, but a successful read always replaces it, because
        /// trackinfo is required. No JobInfo is created here.
        /// </summary>
        public JobData()
        {
            unpackedJobLocation = string.Empty;
            serverActions = new List<JobServerActions>();
            trackinfo = new TrackingInfo();
        }

        public JobServerState serverState;
        public List<JobServerActions> serverActions;
        public bool isDuplicate;
        public bool remove;
    }
}
