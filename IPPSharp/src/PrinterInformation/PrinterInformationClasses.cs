using InstallerUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System;
using NetworkUtils;

namespace PrinterInformation
{
    /// <summary>
    /// Printer details for sending printers back and forth between application and service
    /// </summary>
    public class PrinterDetails
    {
        public string signId;
        public string model;
        public string name;
        public bool active;
        public printerType type;
        public string location;
        public NetworkAddress ipAddress;
        public bool defaultMono;
        public bool defaultDuplex;
        public int driverIndex;
        public List<PrinterDriverInfo> drivers;
        /// <summary>
        /// Carries a failure for this printer; it is set on a printer entry rather than thrown.
        /// </summary>
        public Exception error;
        /// <summary>
        /// The string enum converter writes the status as its name, so the JSON shows words and not
        /// numbers.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PrinterStatus status;
        public bool selected;
        /// <summary>
        /// The queue's resource ID when the entry is built from a queue.
        /// </summary>
        public string resId;

        /// <summary>
        /// Returns the name, so a printer shows by its name wherever it is turned into text, such
        /// as in a list; a null name gives null.
        /// </summary>
        public override string ToString()
        {
            return this.name;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public PrinterDetails()
        {
            // Starts with an empty driver list so callers can add drivers without checking for
            // null.
            this.drivers = new List<PrinterDriverInfo>();
        }

        /// <summary>
        /// This constructor builds from a PrinterInfo object
        /// </summary>
        /// <param name="prt">A printer from a PrinterInfo object</param>
        /// <param name="useIpAddress">Take over the ip address of the printer</param>
        public PrinterDetails(PrinterInfo prt, bool useIpAddress = false)
        {
            this.signId = prt.signId;
            this.model = prt.model;
            this.name = prt.name;
            this.active = prt.active;
            this.type = prt.type;
            this.location = prt.location;
            // Without the flag the address stays null, so callers must pass true when they need
            // it.
            if (useIpAddress)
            {
                // An empty or null address string gives a default NetworkAddress instead of
                // failing in Parse.
                if (string.IsNullOrEmpty(prt.ipAddress))
                {
                    this.ipAddress = new NetworkAddress();
                }
                else
                {
                    this.ipAddress = NetworkAddress.Parse(prt.ipAddress, false);
                }
            }
            this.driverIndex = 0;
            // Shares the driver list of the source PrinterInfo, so changes to one list show in the
            // other.
            this.drivers = prt.driverInfo;
            this.defaultMono = prt.defaultMono;
            this.defaultDuplex = prt.defaultDuplex;
            // Entries built from a PrinterInfo start unselected; the description constructor below
            // starts them selected.
            this.selected = false;
        }

        /// <summary>
        /// This constructor builds from a queue: its printer's details under the queue's name,
        /// state and resource ID.
        /// </summary>
        public PrinterDetails(QueueInfo queue, bool useIpAddress = false) : this(queue.printer ?? new PrinterInfo(), useIpAddress)
        {
            this.name = queue.name;
            this.active = queue.active;
            this.status = queue.status;
            this.resId = queue.resId;
            // the client cache keeps the driver (of this OS) on the queue, not on its printer
            if (queue.driverInfo != null && (this.drivers == null || this.drivers.Count == 0))
            {
                this.drivers = new List<PrinterDriverInfo> { new PrinterDriverInfo { operatingSystem = queue.driverInfo.operatingSystem, Drivers = { queue.driverInfo } } };
            }
        }

        /// <summary>
        /// Constructor for printer entries with a description and a driver list
        /// </summary>
        /// <param name="_signId">Unique printer id (eg. Serial Number)</param>
        /// <param name="_desc">Description data for showing in the further application</param>
        /// <param name="_drv">Drivers of the printer</param>
        public PrinterDetails(string _signId, string _desc, List<PrinterDriverInfo> _drv)
        {
            this.signId = _signId;
            this.name = _desc;
            this.driverIndex = 0;
            // The list is taken as passed and may be null, unlike the default constructor, which
            // always makes an empty list.
            this.drivers = _drv;
            this.selected = true;
        }
    }

    /// <summary>
    /// Progress report of a text and a value; what range the value covers is set by the code that
    /// fills it.
    /// </summary>
    public class Progress
    {
        public string StatusText;
        public int StatusValue;
    }

}
