/*
 * Describes a printer found on the network and serialises it to JSON. Only fields carrying
 * JsonProperty are written: vendor, model, ID, name, location, IP, MAC, SN, ieee1284, PDLs and the
 * two nullable support flags. The nested Comparer treats printers as equal when their addresses
 * match, so sets and Distinct calls drop repeated finds of the same device.
 */
using System;
using System.Net.Sockets;
using System.Printing;
using System.Collections.Generic;
using SimpleLog;
using System.Net.NetworkInformation;
using PixTools;
using System.Management;

using Torrario.WMI.Base;
using Newtonsoft.Json;

namespace InstallerUtils
{
    [JsonObject(MemberSerialization.OptIn)]
    public class NetworkPrinter
    {
        /// <summary>
        /// Not serialised, because opt-in serialisation skips fields that lack JsonProperty.
        /// </summary>
        public Dictionary<string, ushort> availableProtocols = new Dictionary<string, ushort>();
        [JsonProperty("vendor")]
        public string manufacturer;
        [JsonProperty]
        public string model;
        [JsonProperty]
        public string ID;
        [JsonProperty]
        public string name;
        [JsonProperty]
        public string location;
        [JsonProperty("IP")]
        [JsonConverter(typeof(NetworkAddressJsonConverter))]
        public NetworkAddress address;
        [JsonProperty("MAC")]
        [JsonConverter(typeof(PhysicalAddressJsonConverter))]
        public PhysicalAddress MACaddress;
        [JsonProperty("SN")]
        public string serialNumber;
        [JsonProperty("ieee1284")]
        public string IEEE1284;
        [JsonProperty("PDLs")]
        public HashSet<string> availablePDLs = new HashSet<string>();

        /// <summary>
        /// When the flag is null, the key is left out of the JSON instead of being written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? colorSupport;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? duplexSupport;


        public bool? color;
        public bool? duplex;
        public bool? staple;

        public bool colorEnabled;
        public bool duplexEnabled;
        public bool stapleEnabled;

        public string addressPostfix;
        public string DeviceURI;
        public Dictionary<string, object> cupsProperties;

        public string shareName, serverName;
        public string driverName, portName;

        public bool isDefaultPrinter;

        public bool discard;

        public class Comparer : IEqualityComparer<NetworkPrinter>
        {
            /// <summary>
            /// Only the address counts: two printers at the same address are equal even if their
            /// model or name differ. Two printers with null addresses are also equal, because
            /// object.Equals(null, null) is true.
            /// </summary>
            public bool Equals(NetworkPrinter x, NetworkPrinter y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if ((ReferenceEquals(x, null) == true) || (ReferenceEquals(y, null) == true))
                    return false;

                return object.Equals(x.address, y.address);
            }
            /// <summary>
            /// Returns 0 for a null printer or a null address, which matches Equals, where two null
            /// addresses compare equal.
            /// </summary>
            public int GetHashCode(NetworkPrinter x)
            {
                if (ReferenceEquals(x, null))
                    return 0;

                int hc = x.address == null ? 0 : x.address.GetHashCode();

                return hc;
            }
        }

        public NetworkPrinter()
        {
            cupsProperties = new Dictionary<string, object>();
        }

        /// <summary>
        /// This constructor leaves cupsProperties null, unlike the parameterless one, so callers
        /// using it must create that dictionary themselves before adding to it.
        /// </summary>
        public NetworkPrinter(string manufacturer, string model, NetworkAddress address)
        {
            this.manufacturer = manufacturer;
            this.model = model;
            this.address = address;
        }
       

        /// <summary>
        /// The address must be set, because address.ToString(false) is called on it directly and a
        /// null address throws.
        /// </summary>
        public virtual string ToString()
        {
            string str = String.Format(
                    "{0}, {1}, {2}, {3}, {4}",
                    address.ToString(false),
                    manufacturer,
                    model,
                    ID,
                    name
                );

            if (String.IsNullOrEmpty(str))
            {
                throw new Exception("NetworkPrinter malformed");
            }

            return str.ToString();
        }

        public Dictionary<string, string> printerProperties;
    }
}
