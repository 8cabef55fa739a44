/*
 * Converts one JobDataForUI record into display strings for a job row. The constructor copies the
 * printer and queue names and turns each job field, enum and time into text with ToString. Every
 * value then sits in a generated observable property that notifies bound views when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using JobInformation;

namespace BelneZa
{
    public partial class ObservableJobManagerJobInfo : ObservableObject
    {
        /// <summary>
        /// Fields start as empty strings so a row made with the parameterless constructor binds to
        /// blank text instead of null.
        /// </summary>
        [ObservableProperty]
        private string printer = "";

        [ObservableProperty]
        private string queue = "";

        [ObservableProperty]
        private string job = "";

        [ObservableProperty]
        private string mode = "";

        [ObservableProperty]
        private string pages = "";

        [ObservableProperty]
        private string size = "";

        [ObservableProperty]
        private string pdl = "";

        [ObservableProperty]
        private string serverState = "";

        [ObservableProperty]
        private string jobStatus = "";

        [ObservableProperty]
        private string submitted = "";

        [ObservableProperty]
        private string restored = "";

        public ObservableJobManagerJobInfo()
        {
        }

        public ObservableJobManagerJobInfo(JobInformation.JobDataForUI info)
        {
            Printer = info.PrinterName;
            Queue = info.QueueName;
            Job = info.jobinfo.jobName;
            Mode = info.jobinfo.mode.ToString();
            Pages = info.jobinfo.pageCount.ToString();
            // The n0 format adds group separators and no decimals, so 1234567 shows as 1,234,567
            // under a comma-grouping culture.
            Size = string.Format("{0:n0}", info.jobinfo.printJobSize);
            Pdl = info.jobinfo.pdl.ToString();
            ServerState = info.serverState.ToString();
            JobStatus = info.printJobStatus.ToString();
            Submitted = info.jobinfo.submitTime.ToString();
            Restored = info.jobinfo.restoreTime.ToString();
        }
    }
}
