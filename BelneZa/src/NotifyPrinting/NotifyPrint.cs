using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Newtonsoft.Json;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using UiC = UICommunication.UIComm;

namespace NotifyPrinting
{
    /// <summary>
    /// Notice about a print job: target printer, job name, and whether it is to be printed later.
    /// </summary>
    public class NotifyPrint
    {
        public string printer { get; set; }
        public bool printLater { get; set; }
        public string jobName { get; set; }
    }

    /// <summary>
    /// Notice about a job that was cancelled: whether it went directly or via the cloud, and
    /// whether the cloud could not be reached.
    /// </summary>
    public class NotifyPrintCancelled : NotifyPrint
    {
        public bool viaTheCloud { get; set; }
        public bool stateNoNetwork { get; set; }
    }

    /// <summary>
    /// Goes out with a job name and comes back as printLaterRsp.
    /// </summary>
    public class printLaterReq
        {
            public string sess { get; set; }
            public string jobName { get; set; }
            /// <summary>
            /// The method the question starts on (the user's setting); serverIsOffline when the
            /// cloud cannot be reached.
            /// </summary>
            public bool printLater { get; set; }
            public bool serverIsOffline { get; set; }
        }

    public class printLaterRsp
        {
            public string sess { get; set; }
            public bool printLater { get; set; }
        }

    /// <summary>
    /// Asks the user for another printer while the cloud is offline: the queue the job was sent
    /// to and the queues that can print it directly. The answer is
    /// directPrintAtOfflinePrintAnywhereRsp, an empty selectedResID meaning the current queue.
    /// </summary>
    public class directPrintAtOfflinePrintAnywhereReq
        {
            public class QueueInfo
            {
                public string signID { get; set; }
                public string printerLocation { get; set; }
                public string queueName { get; set; }
                public string queueResID { get; set; }
            }

            public string sess { get; set; }
            public string jobName { get; set; }
            public string currentQueueName { get; set; }
            public List<QueueInfo> compatibleQueues { get; set; } = new List<QueueInfo>();
        }

    public class directPrintAtOfflinePrintAnywhereRsp
        {
            public string sess { get; set; }
            public string selectedResID { get; set; }
        }
}
