/*
 * Holds one named IPP attribute with its list of values and converts it between .NET objects and
 * the binary attribute encoding. The name picks the value type through NameToType, and that type
 * then drives DecodeValue when bytes are read and EncodeValue when ToBytes writes. When reading,
 * the name-and-value constructor decodes the first value and AddValue appends each further one.
 * When writing, the type tag and name go out once, then each extra value follows with an empty
 * name. A name that NameToType does not know leaves the attribute marked invalid, so it prints a
 * notice and serializes to an empty array.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;

namespace IPPSharp
{
    public class IPPAttribute
    {
        /// <summary>
        /// Backing field for Name; the failure path of the constructor writes it directly because
        /// the Name setter would throw again for an unknown name.
        /// </summary>
        private string _name;
        public IPPAttributeType Type;
        /// <summary>
        /// Decoded values in arrival order; for RangeOfInteger the lower and upper bounds sit here
        /// as two separate int items, because Initialize spreads the decoded array.
        /// </summary>
        public List<object> Value;
        /// <summary>
        /// Turns false only when the name-and-value constructor catches an exception; AddValue,
        /// ToString and ToBytes all check it.
        /// </summary>
        public bool IsValid { get; private set; } = false;

        #region Property
        public string Name
        {
            get
            {
                return _name;
            }
            // Assigning a name also recomputes Type from it, so any Type set earlier is
            // overwritten, and an unknown name throws before _name changes.
            set
            {
                _name = value;
                Type = NameToType(value); // Wenn _name ein Unknown String enthält, exceptiont die NameToType()-Funktion
            }
        }
        #endregion
        /// <summary>
        /// Stores name and type and fills Value: a collection is unpacked item by item, anything
        /// else is added as one item.
        /// </summary>
        private void Initialize(string aName, IPPAttributeType aType, object aValue)
        {
            Name = aName;
            Type = aType;
            // Strings are kept whole even though a string is enumerable, otherwise "abc" would
            // become three char items; a null aValue fails on GetType, which the calling
            // constructor catches.
            if ((aValue is System.Collections.IEnumerable || aValue.GetType().IsArray) && !(aValue is string))
            {
                System.Collections.IEnumerable aList = (System.Collections.IEnumerable)aValue;
                foreach (object item in aList)
                {
                    Value.Add(item);
                }
            }
            else
            {
                Value.Add(aValue);
            }
        }

        #region Constructor
        /// <summary>
        /// Starts with an empty, valid value list; Name and Type stay unset until assigned.
        /// </summary>
        public IPPAttribute()
        {
            Value = new List<object>();
            IsValid = true;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Lists all values in brackets after type and name, for example "Keyword sides =
        /// [one-sided, two-sided]".
        /// </summary>
        public override string ToString()
        {
            if (IsValid)
            {
                StringBuilder sb = new StringBuilder("[");
                foreach (object item in Value)
                {
                    sb.Append(item.ToString());
                    sb.Append(", ");
                }
                // Only strips the trailing ", " when at least one item was appended, so an empty
                // list prints as "[]".
                if (Value.Count > 0)
                    sb.Remove(sb.Length - 2, 2);
                sb.Append("]");
                return string.Format("{0} {1} = {2}", Type, Name, sb.ToString());
            }
            return string.Format("Attribute {0} is of an unknown type.", Name);
        }

        /// <summary>
        /// Builds an attribute from its name and either an already decoded object or the raw value
        /// bytes, taking the type from the name.
        /// </summary>
        public IPPAttribute(string aName, object aValue)
            : this()
        {
            try
            {
                // The type is looked up before anything is decoded, so an unknown name fails here
                // and no decoding is attempted.
                IPPAttributeType aType = NameToType(aName);
                if(aValue is byte[])
                {
                    // Raw bytes become a typed object first, so Initialize only ever sees decoded
                    // values; a RangeOfInteger array is then spread into two items.
                    aValue = DecodeValue(aType, (byte[])aValue);
                }
                Initialize(aName, aType, aValue); 
            }
            catch (Exception)
            {
                // An unknown attribute keeps its name, so lookups by name can pass over it
                _name = aName;
                // Unknown names, byte arrays too short for their type and a null value all end
                // here, leaving Value empty.
                IsValid = false;
            }
        }

        /// <summary>
        /// Fügt der Liste ein Wert hinzu
        /// </summary>
        /// <param name="aBytes"></param>
        public void AddValue(byte[] aBytes)
        {
            // Bytes for an invalid attribute are silently dropped, since its Type was never set
            // from a known name.
            if(IsValid)
                Value.Add(DecodeValue(Type, aBytes));
        }

        /// <summary>
        /// Dekodiert die übergebenen Bytes in das angegebene Format
        /// </summary>
        /// <param name="aType"></param>
        /// <param name="aBytes"></param>
        /// <returns></returns>
        public object DecodeValue(IPPAttributeType aType, byte[] aBytes)
        {
            // Turns the raw value bytes of one attribute value into a .NET object chosen by aType;
            // each case is mirrored by the matching case in EncodeValue.
            switch (aType)
            {
                case IPPAttributeType.TextWithoutLanguage:
                case IPPAttributeType.NameWithoutLanguage:
                    return Encoding.UTF8.GetString(aBytes);

                case IPPAttributeType.Keyword:
                case IPPAttributeType.URI:
                case IPPAttributeType.URIScheme:
                case IPPAttributeType.Charset:
                case IPPAttributeType.NaturalLanguage:
                case IPPAttributeType.MimeMediaType:
                    return Encoding.ASCII.GetString(aBytes);

                case IPPAttributeType.Boolean:
                    // Reads only the first byte; any nonzero byte yields true.
                    return BitConverter.ToBoolean(aBytes, 0);

                case IPPAttributeType.Integer:
                case IPPAttributeType.Enum:
                    // Four bytes in network order, so 00 00 00 05 decodes to 5; fewer than four
                    // bytes throw.
                    return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(aBytes, 0));

                case IPPAttributeType.DateTime:
                    // Year (2 bytes), month, day, hour, minute, second, deci-second, '+' or '-', hours and minutes from UTC
                    TimeSpan fromUtc = new TimeSpan(aBytes[9], aBytes[10], 0);
                    // Needs at least 11 bytes; for example 07 DF 02 03 0A 1E 00 05 '-' 05 1E gives
                    // year 2015, 3 February 10:30:00.500 at offset minus 5 hours 30 minutes, since
                    // deci-seconds times 100 are milliseconds.
                    return new DateTimeOffset((aBytes[0] << 8) | aBytes[1], aBytes[2], aBytes[3], aBytes[4], aBytes[5], aBytes[6], aBytes[7] * 100, aBytes[8] == '-' ? -fromUtc : fromUtc);

                // 300 arrives as 00 00 01 2C, so 300x300 dpi decodes to the tuple (300, 300, 3).
                case IPPAttributeType.Resolution:
                    // Z.B. 300x300dpi: cross feed and feed (4 bytes each) and the unit (3 = dpi)
                    return Tuple.Create(IPAddress.NetworkToHostOrder(BitConverter.ToInt32(aBytes, 0)), IPAddress.NetworkToHostOrder(BitConverter.ToInt32(aBytes, 4)), aBytes[8]);

                // Returns an int array instead of a tuple, and that array is what lets Initialize
                // unpack the bounds into separate list items.
                case IPPAttributeType.RangeOfInteger:
                    // Z.B. 0-65535: lower and upper bound, 4 bytes each, as the encoder writes them
                    return new int[] { IPAddress.NetworkToHostOrder(BitConverter.ToInt32(aBytes, 0)), IPAddress.NetworkToHostOrder(BitConverter.ToInt32(aBytes, 4)) };

                case IPPAttributeType.OctetString:
                    // Nothing to do
                    return Encoding.ASCII.GetString(aBytes);

                case IPPAttributeType.BegCollection:
                    return Encoding.ASCII.GetString(aBytes);

                case IPPAttributeType.EndCollection:
                case IPPAttributeType.MemberAttrName:
                    // Encoding.Unicode reads UTF-16 little-endian, two bytes per character, the
                    // same encoding EncodeValue writes for these two types.
                    return Encoding.Unicode.GetString(aBytes);

                default:

                    // Types outside the cases above throw; inside the constructor this marks the
                    // attribute invalid.
                    throw new Exception("Could not encode unknown type: " + Enum.GetName(typeof(IPPAttributeType), aType));
            }
        }

        /// <summary>
        /// Konvertiert ein Objekt in einen enkodierten Byte Array
        /// </summary>
        /// <param name="Type">IPPAttributeType des Objektes</param>
        /// <param name="Value">Das Objekt was enkodiert werden soll</param>
        /// <returns></returns>
        public byte[] EncodeValue(IPPAttributeType Type, object Value)
        {
            // Encodes one value for aType and prefixes it with its length, yielding the
            // length-and-value part of an attribute without the type tag or name.
            byte[] encodedValue;
            try
            {
                switch (Type)
                {
                    case IPPAttributeType.TextWithoutLanguage:
                    case IPPAttributeType.NameWithoutLanguage:
                        encodedValue = Encoding.UTF8.GetBytes((string)Value);
                        break;

                    case IPPAttributeType.Keyword:
                    case IPPAttributeType.URI:
                    case IPPAttributeType.URIScheme:
                    case IPPAttributeType.Charset:
                    case IPPAttributeType.NaturalLanguage:
                    case IPPAttributeType.MimeMediaType:
                        encodedValue = Encoding.ASCII.GetBytes((string)Value);
                        break;

                    case IPPAttributeType.Boolean:
                        // BitConverter writes a bool as a single byte, 1 or 0.
                        encodedValue = BitConverter.GetBytes((bool)Value);
                        break;

                    case IPPAttributeType.Integer:
                    case IPPAttributeType.Enum:
                        // Writes 5 as 00 00 00 05; the cast to UInt32 keeps the same four bytes.
                        encodedValue = BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((int)Value));
                        break;

                    case IPPAttributeType.DateTime:
                        // Z.B. 3.2.2015, as the 11 bytes the decoder reads
                        DateTimeOffset date = (DateTimeOffset)Value;
                        // Duration drops the sign of the offset, which goes out separately as a
                        // '+' or '-' byte.
                        TimeSpan fromUtc = date.Offset.Duration();
                        // 2015 splits into 07 and DF; 500 milliseconds becomes deci-second 5, so
                        // any milliseconds below 100 are lost.
                        encodedValue = new byte[] { (byte)(date.Year >> 8), (byte)date.Year, (byte)date.Month, (byte)date.Day, (byte)date.Hour, (byte)date.Minute, (byte)date.Second,
                            (byte)(date.Millisecond / 100), (byte)(date.Offset < TimeSpan.Zero ? '-' : '+'), (byte)fromUtc.Hours, (byte)fromUtc.Minutes };
                        break;

                    case IPPAttributeType.Resolution:
                        // Z.B. 300x300dpi, as the 9 bytes the decoder reads
                        Tuple<int, int, byte> resolution = (Tuple<int, int, byte>)Value;
                        // Two four-byte big-endian ints and the unit byte, 300x300 dpi giving 00
                        // 00 01 2C 00 00 01 2C 03.
                        encodedValue = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(resolution.Item1)).Concat(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(resolution.Item2))).Concat(new[] { resolution.Item3 }).ToArray();
                        break;

                    case IPPAttributeType.RangeOfInteger:
                        // Z.B. 0-65535
                        MemoryStream stream_range = new MemoryStream();
                        // Value must be an enumerable of ints here; each is written as four
                        // bytes in network byte order.
                        foreach (object item in Value as IEnumerable) // #AssumingUsingIntList
                        {
                            byte[] intList = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)item)); // Converte der int als byte
                            stream_range.Write(intList, 0, intList.Length);
                        }
                        // All ints of the list become one value, so [1, 10] encodes to the eight
                        // bytes 00 00 00 01 00 00 00 0A.
                        encodedValue = stream_range.ToArray();
                        break;

                    case IPPAttributeType.OctetString:
                        // Nothing to do
                        encodedValue = Encoding.ASCII.GetBytes((string)Value);
                        break;

                    case IPPAttributeType.BegCollection:
                        encodedValue = Encoding.ASCII.GetBytes((string)Value);
                        break;

                    case IPPAttributeType.EndCollection:
                    case IPPAttributeType.MemberAttrName:
                        encodedValue = Encoding.Unicode.GetBytes((string)Value);
                        break;
                    default:

                        throw new Exception("Could not encode unknown type: " + Enum.GetName(typeof(IPPAttributeType), Type));
                }
            }
            catch (InvalidCastException)
            {
                // Replaces the cast error with a message naming the expected attribute type and
                // the runtime type of the value actually passed.
                throw new Exception("Invalid attribute type. Expected " + Type + " but was " + Value.GetType() + ".");
            }

            // Länge (2byte), Wert (xbyte)
            MemoryStream buffer = new MemoryStream();
            // Two-byte big-endian length before the value, so the ASCII keyword "one-sided"
            // becomes 00 09 followed by its nine bytes; the encoded value must stay below 32768
            // bytes to fit the Int16.
            buffer.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)encodedValue.Length)), 0, 2); // Leng
            buffer.Write(encodedValue, 0, encodedValue.Length); // Value
            return buffer.ToArray();
        }

        /// <summary>
        /// Kodiert Type und Name in einen Byte Array
        /// </summary>
        /// <param name="Type"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        public byte[] EncodeTypeAndName(IPPAttributeType Type, string Name)
        {
            // The name is measured in UTF-8 bytes, not characters; "copies" yields the type byte,
            // then 00 06, then the six name bytes.
            byte[] encodedName = Encoding.UTF8.GetBytes(Name);
            // Typ (1byte), Name-länge (2bytes), Name (xbytes)
            MemoryStream memory = new MemoryStream();
            memory.WriteByte((byte)Type);
            memory.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)encodedName.Length)), 0, 2); // Name uint16 length
            memory.Write(encodedName, 0, encodedName.Length); // Name
            return memory.ToArray();
        }

        /// <summary>
        /// Serializes the whole attribute; with no values, or when invalid, it returns an empty
        /// array so nothing is written for it.
        /// </summary>
        public byte[] ToBytes()
        {
            if (IsValid)
            {
                MemoryStream memory = new MemoryStream();
                if (Value.Count > 0)
                {
                    // erster Typ
                    byte[] buffer = EncodeTypeAndName(Type, Name);
                    // The type tag and real name are written only once, ahead of the first value.
                    memory.Write(buffer, 0, buffer.Length);

                    // erster Wert
                    if (Type != IPPAttributeType.RangeOfInteger)
                        buffer = EncodeValue(Type, Value[0]);
                    else
                        buffer = EncodeValue(Type, Value);
                    // For RangeOfInteger the whole list was handed to EncodeValue above, so both
                    // bounds share a single length-prefixed value.
                    memory.Write(buffer, 0, buffer.Length);

                    // weitere Werte
                    if (Value.Count > 1 && Type != IPPAttributeType.RangeOfInteger)
                    {
                        // Skipped for RangeOfInteger because its bounds are already written; for
                        // other types values 1 onward are each written as an additional value.
                        MemoryStream moreValues = new MemoryStream();
                        for (int i = 1; i < Value.Count; i++)
                        {
                            // 0Typ, 0Länge, nValue
                            buffer = EncodeTypeAndName(Type, "");
                            moreValues.Write(buffer, 0, buffer.Length);
                            buffer = EncodeValue(Type, Value[i]);
                            moreValues.Write(buffer, 0, buffer.Length);
                        }
                        buffer = moreValues.ToArray();
                        memory.Write(buffer, 0, buffer.Length);
                    }
                }
                // Holds the first value block followed by the additional-value blocks, in Value
                // order.
                return memory.ToArray();
            }
            else
                return new byte[0]; // Leerer Byte Array
        }
        #endregion
        #region Static
        /// <summary>
        /// Eine Art ENUM (Zu faul es zu erstellen)
        /// Das diese funktion eine IPPAttributeType zurückgibt, nur abhängig vom Namen ist...
        /// https://www.pwg.org/archive/Implementations/ippinfo.html
        /// http://www.cups.org/doc/spec-ipp.html#operation-attributes-tag
        /// </summary>
        /// <param name="aName"></param>
        /// <returns></returns>
        public static IPPAttributeType NameToType(string aName)
        {
            // Maps each known attribute name to the syntax of its values; matching is exact and
            // case-sensitive, and the type drives both decoding and encoding.
            switch (aName)
            {
                // Operation Attributes Tag
                case "attributes-charset":
                    return IPPAttributeType.Charset;

                case "attributes-natural-language":
                    return IPPAttributeType.NaturalLanguage;

                case "printer-uri":
                    return IPPAttributeType.URI;

                case "which-jobs":
                    return IPPAttributeType.Keyword;

                case "job-uri":
                    return IPPAttributeType.URI;

                case "job-name":
                    return IPPAttributeType.NameWithoutLanguage;

                case "job-id":
                    return IPPAttributeType.Integer;

                case "requesting-user-name":
                    return IPPAttributeType.NameWithoutLanguage;

                case "compression":
                    return IPPAttributeType.Keyword;

                case "status-message":
                    return IPPAttributeType.TextWithoutLanguage;

                case "detailed-status-message":
                    return IPPAttributeType.TextWithoutLanguage;

                case "document-format":
                    return IPPAttributeType.MimeMediaType;

                case "document-name":
                    return IPPAttributeType.TextWithoutLanguage;

                case "requested-attributes":
                    return IPPAttributeType.Keyword;

                case "limit":
                    return IPPAttributeType.Integer;

                // Job Template Attributes Tag
                case "printer-info":
                    return IPPAttributeType.TextWithoutLanguage;

                case "printer-location":
                    return IPPAttributeType.TextWithoutLanguage;

                case "printer-type":
                    return IPPAttributeType.Enum;

                case "printer-make-and-model":
                    return IPPAttributeType.TextWithoutLanguage;

                case "job-priority":
                    return IPPAttributeType.Integer;

                case "job-hold-until":
                    return IPPAttributeType.Keyword;

                case "job-sheets":
                    return IPPAttributeType.Keyword;

                case "multiple-document-handling":
                    return IPPAttributeType.Keyword;

                case "copies":
                    return IPPAttributeType.Integer;

                case "finishings":
                    return IPPAttributeType.Enum;

                case "page-ranges":
                    return IPPAttributeType.RangeOfInteger;

                case "page-ranges-supported":
                    return IPPAttributeType.Boolean;

                case "sides":
                    return IPPAttributeType.Keyword;

                case "number-up":
                    return IPPAttributeType.Integer;

                case "orientation-requested":
                    return IPPAttributeType.Enum;

                case "media":
                    return IPPAttributeType.Keyword;

                case "media-ready":
                    return IPPAttributeType.Keyword;

                case "printer-resolution":
                    return IPPAttributeType.Resolution;

                case "print-quality":
                    return IPPAttributeType.Enum;

                // Job Description Attributes Tag
                case "job-state":
                    return IPPAttributeType.Enum;

                case "job-state-message":
                    return IPPAttributeType.TextWithoutLanguage;

                case "job-state-reasons":
                    return IPPAttributeType.Keyword;

                case "job-k-octets-processed":
                    return IPPAttributeType.Integer;

                case "job-media-sheets":
                    return IPPAttributeType.RangeOfInteger;

                case "job-media-sheets-completed":
                    return IPPAttributeType.Integer;

                case "job-media-sheets-supported":
                    return IPPAttributeType.Integer;

                case "job-originating-user-name":
                    return IPPAttributeType.NameWithoutLanguage;

                case "job-printer-uri":
                    return IPPAttributeType.URI;

                case "job-more-info":
                    return IPPAttributeType.URI;

                case "job-detailed-status-messages":
                    return IPPAttributeType.TextWithoutLanguage;

                case "job-document-access-errors":
                    return IPPAttributeType.TextWithoutLanguage;

                case "number-of-documents":
                    return IPPAttributeType.Integer;

                case "output-device-assigned":
                    return IPPAttributeType.NameWithoutLanguage;

                case "time-at-creation":
                    return IPPAttributeType.Integer;

                case "time-at-processing":
                    return IPPAttributeType.Integer;

                case "time-at-completed":
                    return IPPAttributeType.Integer;

                case "job-printer-up-time":
                    return IPPAttributeType.Integer;

                case "date-time-at-creation":
                    return IPPAttributeType.DateTime;

                case "date-time-at-processing":
                    return IPPAttributeType.DateTime;

                case "date-time-at-completed":
                    return IPPAttributeType.DateTime;

                case "number-of-intervening-jobs":
                    return IPPAttributeType.Integer;

                case "job-message-from-operator":
                    return IPPAttributeType.TextWithoutLanguage;

                case "job-k-octets":
                    return IPPAttributeType.Integer;

                case "job-impressions":
                    return IPPAttributeType.Integer;

                case "job-impressions-completed":
                    return IPPAttributeType.Integer;

                // Printer Description Attributes Tag
                case "printer-uri-supported":
                    return IPPAttributeType.URI;

                case "uri-authentication-supported":
                    return IPPAttributeType.Keyword;

                case "uri-security-supported":
                    return IPPAttributeType.Keyword;

                case "copies-supported":
                    return IPPAttributeType.RangeOfInteger;

                case "printer-name":
                    return IPPAttributeType.NameWithoutLanguage;

                case "printer-more-info":
                    return IPPAttributeType.TextWithoutLanguage;

                case "printer-driver-installer":
                    return IPPAttributeType.URI;

                case "printer-more-info-manufacturer":
                    return IPPAttributeType.URI;

                case "printer-state":
                    return IPPAttributeType.Enum;

                case "printer-state-reasons":
                    return IPPAttributeType.Keyword;

                case "printer-state-message":
                    return IPPAttributeType.TextWithoutLanguage;

                case "ipp-versions-supported":
                    return IPPAttributeType.Keyword;

                case "operations-supported":
                    return IPPAttributeType.Enum;

                case "multiple-document-jobs-supported":
                    return IPPAttributeType.Boolean;

                case "charset-configured":
                    return IPPAttributeType.Charset;

                case "charset-supported":
                    return IPPAttributeType.Charset;

                case "natural-language-configured":
                    return IPPAttributeType.NaturalLanguage;

                case "generated-natural-language-supported":
                    return IPPAttributeType.NaturalLanguage;

                case "document-format-default":
                    return IPPAttributeType.MimeMediaType;

                case "document-format-supported":
                    return IPPAttributeType.MimeMediaType;

                case "printer-is-accepting-jobs":
                    return IPPAttributeType.Boolean;

                case "queued-job-count":
                    return IPPAttributeType.Integer;

                case "printer-message-from-operator":
                    return IPPAttributeType.TextWithoutLanguage;

                case "color-supported":
                    return IPPAttributeType.Boolean;

                case "reference-uri-schemes-supported":
                    return IPPAttributeType.URIScheme;

                case "pdl-override-supported":
                    return IPPAttributeType.Keyword;

                case "printer-up-time":
                    return IPPAttributeType.Integer;

                case "printer-current-time":
                    return IPPAttributeType.DateTime;

                case "multiple-operation-time-out":
                    return IPPAttributeType.Integer;

                case "compression-supported":
                    return IPPAttributeType.Keyword;

                case "job-k-octets-supported":
                    return IPPAttributeType.Boolean;

                case "job-impressions-supported":
                    return IPPAttributeType.Boolean;

                case "pages-per-minute":
                    return IPPAttributeType.Integer;

                case "pages-per-minute-color":
                    return IPPAttributeType.Integer;

                case "sides-supported":
                    return IPPAttributeType.Keyword;

                case "sides-default":
                    return IPPAttributeType.Keyword;

                case "output-mode-supported":
                    return IPPAttributeType.Keyword;

                case "output-mode-default":
                    return IPPAttributeType.Keyword;

                case "print-color-mode-supported":
                    return IPPAttributeType.Keyword;

                case "print-color-mode-default":
                    return IPPAttributeType.Keyword;

                case "media-col-supported":
                    return IPPAttributeType.Keyword;

                // Defaultfall
                default:
                    // Unknown names throw; the Name setter passes this on, while the
                    // name-and-value constructor catches it and marks the attribute invalid.
                    throw new Exception("Could not translate attribute '" + aName + "'");
            }
        }
        #endregion
    }
}
