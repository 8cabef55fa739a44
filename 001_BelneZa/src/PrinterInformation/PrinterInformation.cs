using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Management;
using System;
using System.Collections.Generic;

namespace PrinterInformation
{
    /// <summary>
    /// Clone is shallow. The copy shares the same driverInfo list and pdls array, so changing
    /// either one affects both objects.
    /// </summary>
    public class PrinterInfo : ICloneable
    {
        public string ID { get; set; }
        public string networkID { get; set; }
        public string signId { get; set; }
        public bool active { get; set; }
        public bool autoInstall { get; set; }
        public printerType type { get; set; }
        public string manufacturer { get; set; }
        public string model { get; set; }
        public string name { get; set; }
        public string serverName { get; set; }
        public string portName { get; set; }
        public int printPort { get; set; }
        public int snmpPort { get; set; }
        public List<PrinterDriverInfo> driverInfo;
        public string macAddress { get; set; }
        public string location { get; set; }
        public string ipAddress { get; set; }
        public string[] pdls { get; set; }
        public bool colorSupport { get; set; }
        public bool duplexSupport { get; set; }
        public bool defaultMono { get; set; }
        public bool defaultDuplex { get; set; }
        public bool a3Support { get; set; }
        public bool scanSupport { get; set; }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// serverName gets a UNC-style prefix, e.g. "\\PC01". The list and array start empty rather
        /// than null.
        /// </summary>
        public PrinterInfo()
        {
            serverName = "\\\\" + Environment.MachineName;
            type = printerType.NETWORK;
            portName = String.Empty;
            networkID = String.Empty;
            driverInfo = new List<PrinterDriverInfo>();
            pdls = new string[] { };
        }
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
    /// <summary>
    /// Groups the drivers for one operating system. Drivers is never null after construction.
    /// </summary>
    public class PrinterDriverInfo
        {
            public string operatingSystem { get; set; }
            public List<DriverInfo> Drivers;
            public PrinterDriverInfo()
            {
                Drivers = new List<DriverInfo>();
            }
        }

        public class DriverInfo
        {
            public string name { get; set; }
            public string downloadUrl { get; set; }
            public string driverpath { get; set; }
            public string version { get; set; }
            public bool isSigned { get; set; }
            public List<string> languages { get; set; }
            /// <summary>
            /// Both constructors start languages empty, unlike ServerDriverInfo.
            /// </summary>
            public DriverInfo()
            {
                this.languages = new List<string>();
            }
            public DriverInfo(string name, string downloadUrl, string driverpath)
            {
                this.name = name;
                this.downloadUrl = downloadUrl;
                this.driverpath = driverpath;
                this.languages = new List<string>();
            }
        }

        /// <summary>
        /// Maps the JSON object "_embedded" onto this dictionary. Each key holds a list of
        /// printers.
        /// </summary>
        public class PrinterInfoAllJSON
        {
            [Newtonsoft.Json.JsonProperty("_embedded")]
            public Dictionary<string, List<ServerPrinterInfo>> printers;
        }

        /// <summary>
        /// Server-side shape of a printer. Each driver carries its own operatingSystem instead of
        /// being grouped. It has hostName but no serverName, portName or ports.
        /// </summary>
        public class ServerPrinterInfo
        {
            public string ID { get; set; }
            public string networkID { get; set; }
            public string signId { get; set; }
            public bool active { get; set; }
            public bool autoInstall { get; set; }
            public printerType type { get; set; }
            public string manufacturer { get; set; }
            public string model { get; set; }
            public string name { get; set; }
            public List<ServerDriverInfo> driverInfo;
            public string macAddress { get; set; }
            public string location { get; set; }
            public string hostName { get; set; }
            public string ipAddress { get; set; }
            public string[] pdls { get; set; }
            public bool colorSupport { get; set; }
            public bool duplexSupport { get; set; }
            public bool defaultMono { get; set; }
            public bool defaultDuplex { get; set; }
            public bool a3Support { get; set; }
            public bool scanSupport { get; set; }

            public override string ToString()
            {
                return name;
            }

            public ServerPrinterInfo()
            {
                driverInfo = new List<ServerDriverInfo>();
            }
        }

        public class ServerPrinterModel
        {
            public string modelName { get; set; }
            public bool tonerLevelSupport { get; set; }
            public string manufacturer { get; set; }
            public bool colorSupport { get; set; }
            public bool duplexSupport { get; set; }
            public bool a3Support { get; set; }
            public bool scanSupport { get; set; }
            public int monoSpeedPPM { get; set; }
            public int colorSpeedPPM { get; set; }
            public int wattPrint { get; set; }
            public int wattReady { get; set; }
            public int wattSleep { get; set; }
        }

        public class ServerDriverInfo
        {
            public string operatingSystem { get; set; }
            public string name { get; set; }
            public string downloadUrl { get; set; }
            public string driverpath { get; set; }
            public string version { get; set; }
            public bool signed { get; set; }
            public List<string> languages { get; set; }
            /// <summary>
            /// languages starts as ["en"]. With Newtonsoft's default object creation handling, the
            /// existing list is reused, so deserialized entries are added after "en".
            /// </summary>
            public ServerDriverInfo()
            {
                languages = new List<string>();
                languages.Add("en");
            }
        }
}
