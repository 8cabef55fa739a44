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
    /// Goes out with a job name and comes back as printLaterRsp.
    /// </summary>
    public class printLaterReq
        {
            public string sess { get; set; }
            public string jobName { get; set; }
        }

    public class printLaterRsp
        {
            public string sess { get; set; }
            public bool printLater { get; set; }
        }

}
