/*
 * Data classes for printers, queues and drivers in two shapes: the Server* classes and
 * PrinterInfoAllJSON follow the JSON the server sends, while PrinterInfo, QueueInfo and DriverInfo
 * are the client's own records. A QueueInfo points to its PrinterInfo and copies the printer ID
 * only when it is built, so the two can drift apart if either is changed later. PrinterInfo and
 * QueueInfo copy themselves with MemberwiseClone, so a clone shares every list, array and nested
 * object with the original. Most constructors and initializers create empty lists, so those
 * members start non-null instead of null.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Management;
using System;
using System.Collections.Generic;

namespace PrinterInformation
{
    /// <summary>
    /// A printer as the client keeps it. The constructor fills in the local machine as serverName,
    /// the NETWORK type and empty strings and collections. Other fields keep their defaults (null
    /// strings, 0 ports, false flags) until they are set.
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
        /// <summary>
        /// A public field, not a property. Newtonsoft.Json still reads and writes public fields by
        /// default, so it appears in the JSON like the properties around it.
        /// </summary>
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
        public int version { get; set; }
        public string aqcuireLock { get; set; }
        public string SNMPuid { get; set; }
        /// <summary>
        /// Each instance gets its own PrinterPort. A Clone does not: the copy and the original
        /// share this one object.
        /// </summary>
        public PrinterPort port { get; set; } = new PrinterPort();
        public bool homeOffice { get; set; }
        public string onDeviceInstallState { get; set; }
        public string ippPrinterAttributes { get; set; }
        public string ippHash { get; set; }
        public ippSupported ippSupport { get; set; }
        public DriverInfo defaultDriverInfo { get; set; }

        public override string ToString()
        {
            return name;
        }

        public PrinterInfo()
        {
            // The literal "\\\\" is two backslashes, so on a machine named PC01 this gives \\PC01.
            serverName = "\\\\" + Environment.MachineName;
            type = printerType.NETWORK;
            portName = String.Empty;
            networkID = String.Empty;
            driverInfo = new List<PrinterDriverInfo>();
            // An empty array rather than null, so code can loop over pdls without a null check on
            // a fresh instance.
            pdls = new string[] { };
        }
        /// <summary>
        /// Shallow copy: strings and value fields are copied, but driverInfo, pdls, port and
        /// defaultDriverInfo stay shared. Setting clone.port.printPort = 515 therefore also changes
        /// the original's port.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
    /// <summary>
    /// Drivers grouped under one operatingSystem value. The Drivers list is created empty in the
    /// constructor and is a public field.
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

        /// <summary>
        /// Client-side driver record. Both constructors create an empty languages list. config
        /// stays null until it is assigned.
        /// </summary>
        public class DriverInfo
        {
            public string name { get; set; }
            public string downloadUrl { get; set; }
            public string driverpath { get; set; }
            public string version { get; set; }
            public bool isSigned { get; set; }
            public List<string> languages { get; set; }
            public string ID { get; set; }
            public string operatingSystem { get; set; }
            public string manufacturer { get; set; }
            public string macInstallerManufacturer { get; set; }
            public string macInstallerModel { get; set; }
            public string supportedLanguage { get; set; }
            public bool allowAutoConfiguration { get; set; }
            public DriverConfig config { get; set; }
            public DriverInfo()
            {
                this.languages = new List<string>();
            }
            /// <summary>
            /// Sets only the name and the two paths. Every other member keeps its default value.
            /// </summary>
            public DriverInfo(string name, string downloadUrl, string driverpath)
            {
                this.name = name;
                this.downloadUrl = downloadUrl;
                this.driverpath = driverpath;
                this.languages = new List<string>();
            }
        }

        /// <summary>
        /// Wrapper for the server's printer list. JsonProperty maps the JSON key "_embedded" onto
        /// this field. Each key of that object becomes a dictionary key, and its array is read as a
        /// list of ServerPrinterInfo.
        /// </summary>
        public class PrinterInfoAllJSON
        {
            [Newtonsoft.Json.JsonProperty("_embedded")]
            public Dictionary<string, List<ServerPrinterInfo>> printers;
        }

        /// <summary>
        /// A printer as the server describes it. Unlike PrinterInfo it carries hostName,
        /// defaultDriverID, characteristics and its queues. It has no serverName, portName or
        /// ippHash.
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
            public int version { get; set; }
            public string aqcuireLock { get; set; }
            public string SNMPuid { get; set; }
            public string defaultDriverID { get; set; }
            public ServerDriverInfo defaultDriverInfo { get; set; }
            public bool homeOffice { get; set; }
            public string ippPrinterAttributes { get; set; }
            public ippSupported ippSupport { get; set; }
            public string onDeviceInstallState { get; set; }
            /// <summary>
            /// Newtonsoft.Json sets a property whose JSON value is null to null, so this
            /// initializer and the two below only hold when the key is missing.
            /// </summary>
            public PrinterPort port { get; set; } = new PrinterPort();
            public PrinterCharacteristics characteristics { get; set; } = new PrinterCharacteristics();
            public List<ServerQueueInfo> queues { get; set; } = new List<ServerQueueInfo>();

            public override string ToString()
            {
                return name;
            }

            /// <summary>
            /// Only driverInfo is created here. pdls and the strings stay null unless the JSON
            /// supplies them.
            /// </summary>
            public ServerPrinterInfo()
            {
                driverInfo = new List<ServerDriverInfo>();
            }
        }

        /// <summary>
        /// Model data from the server. The speed and power numbers are 0 when the server leaves
        /// them out.
        /// </summary>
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

        /// <summary>
        /// The server's driver shape. It uses signed and drvID where DriverInfo uses isSigned and
        /// ID.
        /// </summary>
        public class ServerDriverInfo
        {
            public string operatingSystem { get; set; }
            public string name { get; set; }
            public string downloadUrl { get; set; }
            public string driverpath { get; set; }
            public string version { get; set; }
            public bool signed { get; set; }
            public List<string> languages { get; set; }
            public string drvID { get; set; }
            public string manufacturer { get; set; }
            public string macInstallerManufacturer { get; set; }
            public string macInstallerModel { get; set; }
            public string supportedLanguage { get; set; }
            public bool allowAutoConfiguration { get; set; }
            /// <summary>
            /// The list starts with "en". Newtonsoft.Json, by default, adds items to an existing
            /// list it finds on a property instead of replacing it. A JSON languages of ["de"]
            /// therefore gives ["en","de"].
            /// </summary>
            public ServerDriverInfo()
            {
                languages = new List<string>();
                languages.Add("en");
            }
        }

        /// <summary>
        /// How a printer is reached: the print port and protocol from the server's portProtocol,
        /// the SNMP port and the LPR queue name.
        /// </summary>
        public class PrinterPort
        {
            public int printPort { get; set; }
            public int snmpPort { get; set; }
            public string LPRqueueName { get; set; }
            /// <summary>
            /// RAW unless set. The int ports default to 0, and the two strings to null.
            /// </summary>
            public NetworkUtils.printProtocol protocol { get; set; } = NetworkUtils.printProtocol.RAW;
            public int ippPort { get; set; }
            public string ippSupportedPath { get; set; }
        }

        /// <summary>
        /// Vendor and model of the server's printerModel; null when the server sent none.
        /// </summary>
        public class PrinterCharacteristics
        {
            public string vendorName { get; set; }
            public string modelName { get; set; }
        }

        /// <summary>
        /// A print queue of a printer as the client keeps it (Printers.json, the UI lists). The
        /// driver is the one for this operating system; resId is the last part of the ID link.
        /// Clone is shallow, like PrinterInfo's.
        /// </summary>
        public class QueueInfo : ICloneable
        {
            /// <summary>
            /// resId is not filled in by this class. DefaultValues.getResourceID gives the last
            /// part of a link, e.g. "c" from "a/b/c".
            /// </summary>
            public string ID { get; set; }
            public string resId { get; set; }
            public string name { get; set; }
            public string portName { get; set; }
            public string printerID { get; set; }
            public int version { get; set; }
            public bool active { get; set; }
            public bool autoInstall { get; set; }
            public bool autoRemove { get; set; }
            public bool global { get; set; }
            public bool defaultMono { get; set; }
            public bool defaultDuplex { get; set; }
            public bool alwaysReprint { get; set; }
            public bool mobilePrint { get; set; }
            public bool releaseFromOtherNetworks { get; set; }
            public bool ignoreSecurePrint { get; set; }
            public bool convertAnywherePS { get; set; }
            /// <summary>
            /// These four lists start empty, not null. MemberwiseClone shares them with any clone.
            /// </summary>
            public List<string> groups { get; set; } = new List<string>();
            public List<string> autoInstallGroups { get; set; } = new List<string>();
            public List<string> defaultQueueGroups { get; set; } = new List<string>();
            public List<string> releaseNetworks { get; set; } = new List<string>();
            public PrintQueueAttr attr { get; set; }
            public PrinterStatus status { get; set; }
            public DriverInfo driverInfo { get; set; }
            public PrinterInfo printer { get; set; }

            /// <summary>
            /// Builds a new, empty PrinterInfo. Its ID is null, so printerID also starts null.
            /// </summary>
            public QueueInfo() : this(new PrinterInfo())
            {
            }

            /// <summary>
            /// printerID is copied from prt.ID once. If prt.ID changes later, printerID keeps the
            /// old value. A null prt throws NullReferenceException on the second line.
            /// </summary>
            public QueueInfo(PrinterInfo prt)
            {
                printer = prt;
                printerID = prt.ID;
            }

            public override string ToString()
            {
                return name;
            }

            /// <summary>
            /// Shallow, like PrinterInfo.Clone. The clone shares printer, attr, status, driverInfo
            /// and the group lists, so clone.printer is the same object as the original's.
            /// </summary>
            public object Clone()
            {
                return this.MemberwiseClone();
            }
        }

        /// <summary>
        /// A queue as the server sends it; the driver and its configuration are those of this
        /// operating system.
        /// </summary>
        public class ServerQueueInfo
        {
            /// <summary>
            /// A server queue. driverID and configID name the driver and configuration, and
            /// driverInfo and driverConf hold them as objects when the server includes them.
            /// </summary>
            public string ID { get; set; }
            public string name { get; set; }
            public string printerID { get; set; }
            public int version { get; set; }
            public bool active { get; set; }
            public bool autoInstall { get; set; }
            public bool autoRemove { get; set; }
            public bool global { get; set; }
            public bool defaultMono { get; set; }
            public bool defaultDuplex { get; set; }
            public bool alwaysReprint { get; set; }
            public bool mobilePrint { get; set; }
            public bool releaseFromOtherNetworks { get; set; }
            public bool ignoreSecurePrint { get; set; }
            public bool convertAnywherePS { get; set; }
            public List<string> groups { get; set; } = new List<string>();
            public List<string> autoInstallGroups { get; set; } = new List<string>();
            public List<string> defaultQueueGroups { get; set; } = new List<string>();
            public List<string> releaseNetworks { get; set; } = new List<string>();
            public string driverID { get; set; }
            public string configID { get; set; }
            public ServerDriverInfo driverInfo { get; set; }
            public ServerDriverConfiguration driverConf { get; set; }
        }

        /// <summary>
        /// A driver configuration as the server sends it; downloadUrl is its self link.
        /// </summary>
        public class ServerDriverConfiguration
        {
            public string downloadUrl { get; set; }
            public string name { get; set; }
            public string version { get; set; }
        }

        /// <summary>
        /// The driver configuration of a queue's driver; configuration holds the downloaded body.
        /// </summary>
        public class DriverConfig
        {
            public string name { get; set; }
            public string version { get; set; }
            public string driverConfigUrl { get; set; }
            /// <summary>
            /// Typed as object. Newtonsoft.Json therefore gives a JSON token such as JObject here,
            /// not a typed class.
            /// </summary>
            public object configuration { get; set; }
        }
}
