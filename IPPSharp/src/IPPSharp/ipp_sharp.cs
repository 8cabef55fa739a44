/*
 * Reads and writes IPP messages as byte streams and builds request objects with a fixed set of
 * operation attributes. IPPBase holds what requests and responses share: version, request ID,
 * attribute groups and the attributes not recognised on read. It also supplies protected read and
 * write steps that must run in wire order: version, then a two-byte code, then request ID, then
 * attribute groups. IPPResponse parses a stream by calling those steps in that order and
 * serialises back through the matching writers. IPPClient fills new requests with its stored URI,
 * language and charset.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace IPPSharp
{
    /// <summary>
    /// An attribute group is a delimiter tag plus the attributes that follow it until the next
    /// delimiter.
    /// </summary>
    public class IPPGroup
    {
        public IPPGroupType Type;
        public List<IPPAttribute> Attributes = new List<IPPAttribute>();
        public IPPGroup(IPPGroupType aGroupType)
        {
            Type = aGroupType;
        }
        /// <summary>
        /// Stores the caller's list itself, so later changes through either reference are shared.
        /// </summary>
        public IPPGroup(IPPGroupType aType, List<IPPAttribute> aAttributes)
        {
            Type = aType;
            Attributes = aAttributes;
        }

        public void AddAttribute(string name, Object value)
        {
            Attributes.Add(new IPPAttribute(name, value));
        }

        /// <summary>
        /// Replaces all values of the single attribute with this name by one value, or appends a
        /// new attribute if none has it. SingleOrDefault throws InvalidOperationException when two
        /// attributes share the name, so duplicates added through AddAttribute make this method
        /// fail.
        /// </summary>
        public void SetAttribute(string name, Object value)
        {

            IPPAttribute ippAttribute = Attributes.SingleOrDefault(e => e.Name == name);

            if (ippAttribute != null)
            {
                ippAttribute.Value = new List<object>() { value };
            }
            else
            {
                AddAttribute(name, value);
            }
        }
    }


    public class IPPBase
    {
        public IPPVersion Version = new IPPVersion();
        public List<IPPGroup> Groups = new List<IPPGroup>();
        /// <summary>
        /// Filled during parsing with attributes whose IsValid is false; WriteAttributes later
        /// copies them into an UnsupportedAttributes group.
        /// </summary>
        public List<IPPAttribute> UnknownAttributes = new List<IPPAttribute>();
        public UInt32 RequestID;

        protected void ReadVersion(Stream aStream)
        {
            Version.Major = aStream.ReadByte();
            Version.Minor = aStream.ReadByte();
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full
        /// and throws EndOfStreamException if the stream ends first; a zero-length buffer reads
        /// nothing.
        /// </summary>
        protected static void ReadFully(Stream aStream, Byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = aStream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    throw new EndOfStreamException("Unexpected end of IPP message");
                }
                offset += read;
            }
        }

        protected void ReadRequestID(Stream aStream)
        {
            Byte[] buffer = new Byte[4];
            ReadFully(aStream, buffer);
            // The four bytes arrive big-endian and NetworkToHostOrder swaps them on little-endian
            // hosts, so 00 00 00 2A gives 42.
            RequestID = (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(buffer, 0));
        }

        /// <summary>
        /// Consumes tagged records until the EndOfAttributes tag. A byte that is a defined
        /// IPPGroupType opens a new group. Any other byte is taken as a value tag, which is read
        /// and then dropped, followed by a length-prefixed name and a length-prefixed value.
        /// </summary>
        protected void ReadAttributes(Stream aStream)
        {
            Int32 bLastValue = 0;

            do
            {
                Byte[] buffer = new Byte[1];
                ReadFully(aStream, buffer);

                bLastValue = buffer[0];

                // The EndOfAttributes byte is itself a defined group type, so it is also added as
                // an empty final group before the loop exits.
                if (Enum.IsDefined(typeof(IPPGroupType), bLastValue))
                {
                    // Start new Attributegroup
                    Groups.Add(new IPPGroup((IPPGroupType)bLastValue));
                }
                else
                {
                    if (Groups.Count == 0)
                    {
                        throw new Exception("First element in IPP response is not a IPPGroup");
                    }

                    Byte[] buffname = new Byte[2];
                    ReadFully(aStream, buffname);
                    // Lengths are signed big-endian 16-bit values, so 00 12 gives 18, while a
                    // first byte of 80 or above comes out negative and is rejected below.
                    Int32 arrayLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffname, 0));
                    if (arrayLength < 0)
                    {
                        throw new Exception("Invalid attribute name length in IPP response");
                    }
                    Byte[] bytes = new Byte[arrayLength];
                    ReadFully(aStream, bytes);
                    String sAttribName;
                    sAttribName = Encoding.UTF8.GetString(bytes);


                    // Read Value
                    Byte[] buffval = new Byte[2];
                    ReadFully(aStream, buffval);
                    Int32 alength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffval, 0));
                    if (alength < 0)
                    {
                        throw new Exception("Invalid attribute value length in IPP response");
                    }
                    Byte[] bytelist = new Byte[alength];
                    ReadFully(aStream, bytelist);


                    // A zero-length name marks one more value for the attribute before it, which
                    // is how a multi-valued attribute continues.
                    if (arrayLength > 0)
                    {
                        // Next attribute
                        IPPAttribute newAttrib = new IPPAttribute(sAttribName, bytelist);
                        // The validity check below runs on newAttrib, a second IPPAttribute built
                        // from the same name and bytes, and that object is the one added to
                        // UnknownAttributes.
                        Groups[Groups.Count - 1].Attributes.Add(new IPPAttribute(sAttribName, bytelist));

                        // Check if attribute is known
                        if (!newAttrib.IsValid)
                        {
                            UnknownAttributes.Add(newAttrib);
                        }
                    }
                    else
                    {
                        // Next value in previous attribute
                        if (Groups[Groups.Count - 1].Attributes.Count == 0)
                        {
                            throw new Exception("Additional value in IPP response without a preceding attribute");
                        }
                        // Appends to the last attribute of the current group; a group opened by a
                        // delimiter but still empty is rejected just above.
                        Groups[Groups.Count - 1].Attributes[Groups[Groups.Count - 1].Attributes.Count - 1].AddValue(bytelist);
                    }
                }
            } while (bLastValue != (Int32)Enum.Parse(typeof(IPPGroupType), "EndOfAttributes"));
        }

        protected void WriteVersion(Stream aStream)
        {
            aStream.WriteByte((Byte)Version.Major);
            aStream.WriteByte((Byte)Version.Minor);
        }

        protected void WriteRequestID(Stream aStream)
        {
            // RequestID is byte-swapped as an Int32 so the four bytes go out big-endian, mirroring
            // ReadRequestID.
            aStream.Write(BitConverter.GetBytes((UInt32)IPAddress.HostToNetworkOrder((Int32)RequestID)), 0, 4);
        }

        protected void WriteAttributes(Stream aStream)
        {
            // Parsed unknown attributes are moved into an UnsupportedAttributes group. When none
            // exists, one is created at index 1, just after the first group, and that Insert needs
            // at least one group already present. Groups is changed in place, so each call appends
            // the list again.
            if (UnknownAttributes.Count > 0)
            {
                IPPGroup unsupportedGroup = Groups.Find((IPPGroup g) => g.Type.Equals(IPPGroupType.UnsupportedAttributes));

                if (unsupportedGroup == null)
                {
                    unsupportedGroup = new IPPGroup(IPPGroupType.UnsupportedAttributes);
                    Groups.Insert(1, unsupportedGroup);
                }

                unsupportedGroup.Attributes.AddRange(UnknownAttributes);
            }

            foreach (IPPGroup group in Groups)
            {
                // Each group is written as its tag byte followed by its attributes' bytes, with
                // attribute encoding left to IPPAttribute.ToBytes.
                aStream.WriteByte((Byte)group.Type);

                foreach (IPPAttribute attrib in group.Attributes)
                {
                    Byte[] buf = attrib.ToBytes();
                    aStream.Write(buf, 0, buf.Length);
                }
            }

            // The EndOfAttributes tag is written here unless Groups already ends with it.
            if (Groups.Count == 0 || Groups[Groups.Count - 1].Type != IPPGroupType.EndOfAttributes)
                aStream.WriteByte((Byte)IPPGroupType.EndOfAttributes);
        }
    }

    public class IPPResponse : IPPBase
    {
        public IPPStatus Status;

        public IPPResponse(UInt32 aRequestID, IPPStatus aStatus, List<IPPGroup> aGroups)
        {
            RequestID = aRequestID;
            Status = aStatus;
            // Stores the caller's list itself rather than a copy.
            Groups = aGroups;
        }

        public IPPResponse(Byte[] aInput)
            : this(new MemoryStream(aInput))
        {
        }

        public IPPResponse(Stream aStream)
        {
            // Wire order: two version bytes, two status bytes, four request ID bytes, then the
            // attribute groups.
            ReadVersion(aStream);

            // Read Status
            Byte[] bytes = new Byte[2];
            ReadFully(aStream, bytes);

            Status = (IPPStatus)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(bytes, 0));

            // Any code that is not an IPPStatus member stops the parse, and the code is shown in
            // hex.
            if (!Enum.IsDefined(typeof(IPPStatus), Status))
            {
                throw new Exception("Unknown status type:" + string.Format("{0:x}", Status));
            }

            ReadRequestID(aStream);

            ReadAttributes(aStream);
        }

        public Byte[] ToBytes()
        {
            MemoryStream mem = new MemoryStream();
            WriteVersion(mem);
            // Status is written as a big-endian 16-bit value, mirroring the parse.
            mem.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)Status)), 0, 2);
            WriteRequestID(mem);
            // WriteAttributes may add an UnsupportedAttributes group to Groups as a side effect.
            WriteAttributes(mem);
            return mem.ToArray();
        }
    }

    public class IPP
    {
        public IPP()
        { }

        /// <summary>
        /// Returns an IPPRequest with only its defaults; nothing is filled in here.
        /// </summary>
        public IPPRequest generateIPPRequest()
        {
            return new IPPRequest();



        }
    }

    public class IPPClient
    {
        String printerURI;
        String naturalLanguage;
        String charset;
        /// <summary>
        /// The three strings are kept as given and copied into every request this client builds.
        /// </summary>
        public IPPClient(String printerURI, String naturalLanguage, String charset)
        {
            this.printerURI = printerURI;
            this.naturalLanguage = naturalLanguage;
            this.charset = charset;
        }

        /// <summary>
        /// Builds a version 1.0 request with one OperationAttributes group holding charset,
        /// language and printer URI in that order. It ends with an explicit EndOfAttributes group,
        /// so WriteAttributes does not append a second end tag.
        /// </summary>
        public IPPRequest GetPrinterAttributes()
        {
            IPPRequest newRequest = new IPPRequest()
            {
                Operation = IPPOperation.GetPrinterAttributes,
                Version = new IPPVersion(1, 0),
                Groups = new List<IPPGroup> {
                        new IPPGroup(IPPGroupType.OperationAttributes, new List<IPPAttribute>() {
                        new IPPAttribute("attributes-charset", charset),
                        new IPPAttribute("attributes-natural-language", naturalLanguage),
                        new IPPAttribute("printer-uri", printerURI)
                    }),
                    new IPPGroup(IPPGroupType.EndOfAttributes)
                }
            };

            return newRequest;
        }

        /// <summary>
        /// Same layout as GetPrinterAttributes, with only the operation changed.
        /// </summary>
        public IPPRequest PrintJob()
        {
            IPPRequest newRequest = new IPPRequest()
            {
                Operation = IPPOperation.PrintJob,
                Version = new IPPVersion(1, 0),
                Groups = new List<IPPGroup> {
                        new IPPGroup(IPPGroupType.OperationAttributes, new List<IPPAttribute>() {
                        new IPPAttribute("attributes-charset", charset),
                        new IPPAttribute("attributes-natural-language", naturalLanguage),
                        new IPPAttribute("printer-uri", printerURI)
                    }),
                    new IPPGroup(IPPGroupType.EndOfAttributes)
                }
            };

            return newRequest;
        }
    }


}
