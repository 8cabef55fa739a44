/*
 * Defines the job records kept as JSON files and the helpers that save, load and inspect them.
 * JobData is the stored unit: it wraps a JobInfo, a TrackingInfo and file locations, and
 * WriteJobData serializes it with Newtonsoft.Json to the path in its own JSONfilename, which
 * ReadJobData reverses. JobDataForUI pairs a JobInfo with printer, queue and state fields for
 * display. getReference pulls one link href out of a HAL JSON document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using HalClient.Net.Parser;
using HalClient.Net;
using SimpleLog;

namespace JobInformation
{
    public class JobInfo
    {
        /// <summary>
        /// JsonIgnore fields are neither written nor read, so Printer and jobType are lost after a
        /// save and reload and must be set again.
        /// </summary>
        [JsonIgnore]
        public string Printer;
        [JsonIgnore]
        public JobType jobType;

        // we need to get these values from the export json of ws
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
        /// Size of the print file in bytes.
        /// </summary>
        public long printJobSize;

        /// <summary>
        /// A new JobInfo defaults to ModeType.LATER and an empty, non-null workstation list;
        /// deserialization runs this constructor first, so fields absent from the JSON keep these
        /// values.
        /// </summary>
        public JobInfo()
        {
            mode = ModeType.LATER;
            workstationIds = new List<string>();
        }
    }

    public class TrackingInfo
    {
        //we need to send these for tracking reports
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

    /// <summary>
    /// A managed job as the UI lists it: the printer and queue it is for, its job info and its
    /// states.
    /// </summary>
    public class JobDataForUI
    {
        public string PrinterName { get; set; }
        public string QueueName { get; set; }
        public JobInfo jobinfo { get; set; }
        public JobServerState serverState { get; set; }
        public PrintJobStatus printJobStatus { get; set; }
    }

    public class JobData
    {
        /// <summary>
        /// AllowNull means the JSON must contain the property but it may be null; Always also
        /// forbids null. Either violation makes DeserializeObject throw, which ReadJobData turns
        /// into a deleted file.
        /// </summary>
        [JsonProperty(Required = Required.AllowNull)]
        public string JobID { get; set; }
        [JsonProperty(Required = Required.AllowNull)]
        public string JobTrkID { get; set; }
        [JsonProperty(Required = Required.AllowNull)]
        public string PrinterID { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string PrinterSignID { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string JSONfilename { get; set; }
        [JsonProperty(Required = Required.Always)]
        public string jobLocation { get; set; }
        [JsonProperty(Required = Required.Always)]
        public JobInfo jobinfo { get; set; }
        [JsonProperty(Required = Required.Always)]
        public TrackingInfo trackinfo { get; set; }
        [JsonProperty(Required = Required.Always)]
        public PrintJobStatus jobStatus { get; set; }

        public string unpackedJobLocation { get; set; }
        public JobServerState serverState;
        public List<JobServerActions> serverActions;

        public bool isDuplicate;   //is a copy and is the only copy on the workstation
        public bool remove;        //should be removed from queue
        /// <summary>
        /// trackinfo gets a non-null default here, yet it is still Required.Always, so stored JSON
        /// must carry it anyway.
        /// </summary>
        public JobData()
        {
            this.unpackedJobLocation = String.Empty;
            this.serverActions = new List<JobServerActions>();
            this.trackinfo = new TrackingInfo();
        }
    }

    public class JobInfoUtils
    {
        /// <summary>
        /// FileMode.Create overwrites any existing file at JSONfilename, so each write replaces the
        /// whole record; the bytes are UTF-8 without a byte order mark.
        /// </summary>
        public static void WriteJobData(JobData jd)
        {
            string jobstr = JsonConvert.SerializeObject(jd);
            using (FileStream jobFile = File.Open(jd.JSONfilename, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                byte[] jobarry = System.Text.Encoding.UTF8.GetBytes(jobstr);
                jobFile.Write(jobarry, 0, jobarry.Length);
            }
        }

        /// <summary>
        /// Any read or parse failure is logged and leaves info null, and the file is then deleted;
        /// a file whose JSON is just null also yields null and is deleted. Callers must handle a
        /// null result.
        /// </summary>
        public static JobData ReadJobData(string filepath)
        {
            JobData info = null;
            string job = null;
            try
            {
                job = File.ReadAllText(filepath);
                info = JsonConvert.DeserializeObject<JobData>(job);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Read JobData Error: {0}", job);
                Log.Error("JobManager: Read JobData Exception", ex);
            }
            if (info == null)
            {
                Log.Error("JobManager: Read JobData Error: {0}, path: {1}", job, filepath);
                File.Delete(filepath);
            }
            return info;
        }


        public static string getReference(string JSON, string refType)
        {

            HalJsonParser hhalParser = new HalJsonParser();

            RootResourceObject parsedResult = hhalParser.ParseResource(JSON);

            // Compares each link key with refType case-sensitively and returns the Href of the
            // first link under the matching key; for example refType "self" with one self link
            // returns that href as a string. No matching key yields an empty string.
            foreach(KeyValuePair<string, IEnumerable<LinkObject>> it in parsedResult.Links)
            {
                if(it.Key.Equals(refType))
                {
                    using (IEnumerator<LinkObject> links = it.Value.GetEnumerator())
                    {
                        links.MoveNext();
                        return links.Current.Href.ToString();
                    }
                }
            }
            return string.Empty;
        }
    }
}
