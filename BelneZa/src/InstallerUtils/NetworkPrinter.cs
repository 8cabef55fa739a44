/*
 * Describes a printer found on the network and controls how it is written as JSON. Json.NET writes
 * only the attributed fields, and two write-only converters turn the network address and MAC
 * address into strings. The other fields hold per-printer settings and working data that are never
 * serialized. The nested comparer treats two printers as equal when their addresses are equal, so
 * printers can be de-duplicated by address in sets or LINQ.
 */
using System;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using NetworkUtils;

namespace InstallerUtils
{
    /// <summary>
    /// With opt-in serialization, only members marked with JsonProperty reach the JSON; all the
    /// others, from color down to availableProtocols, are left out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class NetworkPrinter
    {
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

        [JsonProperty("IP"), JsonConverter(typeof(NetworkAddressJsonConverter))]
        public NetworkAddress address;

        [JsonProperty("MAC"), JsonConverter(typeof(PhysicalAddressJsonConverter))]
        public PhysicalAddress MACaddress;

        [JsonProperty("SN")]
        public string serialNumber;

        [JsonProperty("ieee1284")]
        public string IEEE1284;

        /// <summary>
        /// When this is null the key is left out of the JSON entirely, instead of being written as
        /// null; duplexSupport below works the same way.
        /// </summary>
        [JsonProperty(NullValueHandling=NullValueHandling.Ignore)]
        public bool? colorSupport;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? duplexSupport;

        /// <summary>
        /// These nullable flags and the plain flags after them are not part of the JSON.
        /// </summary>
        public bool? color;
        public bool? duplex;
        public bool? staple;

        public bool colorEnabled;
        public bool duplexEnabled;
        public bool stapleEnabled;

        public string addressPostfix;

        public string DeviceURI;
        public Dictionary<string, object> cupsProperties;

        public string shareName;
        public string serverName;
        public string driverName;
        public string portName;

        public bool isDefaultPrinter;

        public bool discard;

        public Dictionary<string, string> printerProperties;

        /// <summary>
        /// Field initializers run for both constructors, so this dictionary and availablePDLs are
        /// never null on a new instance.
        /// </summary>
        public Dictionary<string, ushort> availableProtocols = new Dictionary<string, ushort>();

        [JsonProperty("PDLs")]
        public HashSet<string> availablePDLs = new HashSet<string>();

        /// <summary>
        /// Only this constructor creates cupsProperties.
        /// </summary>
        public NetworkPrinter()
        {
            cupsProperties = new Dictionary<string, object>();
        }

        public NetworkPrinter(string manufacturer, string model, NetworkAddress address)
        {
            this.manufacturer = manufacturer;
            this.model = model;
            this.address = address;
        }

        public virtual string ToString()
        {
            // Fields appear in the fixed order address, manufacturer, model, ID, name; a null
            // string argument is formatted as empty text between the commas.
            var str = string.Format("{0}, {1}, {2}, {3}, {4}", address.ToString(false), manufacturer, model, ID, name);
            if (String.IsNullOrEmpty(str))
            {
                throw new Exception("NetworkPrinter malformed");
            }

            return str.ToString();
        }

        /// <summary>
        /// Equality rests on the address alone, so two entries with different names or models but
        /// the same address count as one printer.
        /// </summary>
        public class Comparer : IEqualityComparer<NetworkPrinter>
        {
            public bool Equals(NetworkPrinter x, NetworkPrinter y)
            {
                //Check whether the compared objects reference the same data.
                if (Object.ReferenceEquals(x, y))
                {
                    return true;
                }

                //Check whether any of the compared objects is null.
                if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                {
                    return false;
                }

                //Check whether the addresses are equal.
                return x.address.Equals(y.address);
            }

            // If Equals() returns true for a pair of objects
            // then GetHashCode() must return the same value for these objects.

            public int GetHashCode(NetworkPrinter x)
            {
                //Check whether the object is null
                if (Object.ReferenceEquals(x, null)) return 0;

                //Get hash code for the the field.
                int hashAddress = x.address == null ? 0 : x.address.GetHashCode();
                return hashAddress;
            }
        }
    }

    /// <summary>
    /// CanConvert accepts any type, so this converter only takes effect where a JsonConverter
    /// attribute attaches it to a field.
    /// </summary>
    class NetworkAddressJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            NetworkAddress na = (NetworkAddress)value;
            writer.WriteValue(na.ToString(false));
        }

        /// <summary>
        /// With CanRead false, Json.NET never calls ReadJson, so these fields are not read back
        /// through the converter.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                return false;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }

    class PhysicalAddressJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            PhysicalAddress pa = (PhysicalAddress)value;
            // The address bytes are written as uppercase hex without separators: for example,
            // bytes 00-1A-2B-3C-4D-5E become "001A2B3C4D5E".
            writer.WriteValue(BitConverter.ToString(pa.GetAddressBytes()).Replace("-", ""));
        }

        public override bool CanRead
        {
            get
            {
                return false;
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
