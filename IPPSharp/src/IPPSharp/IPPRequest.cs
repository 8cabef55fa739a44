/*
 * Represents an IPP request: it reads version, operation, request id and attribute groups from a
 * stream in that order, and ToBytes writes them back in that order, with the operation as a
 * big-endian 16-bit value.
 */
using System;
using System.Net;
using System.IO;

namespace IPPSharp
{
    public class IPPRequest : IPPBase
    {
        public IPPOperation Operation;

        public bool IsValid { get; private set; } = false;

        #region Constructor
        public IPPRequest()
        {
            IsValid = true;
        }

        public IPPRequest(uint aRequestID, IPPOperation aOperation, System.Collections.Generic.List<IPPGroup> aGroups)
            : this()
        {
            RequestID = aRequestID;
            Operation = aOperation;
            Groups = aGroups;
        }

        public IPPRequest(byte[] aInput)
            : this(new MemoryStream(aInput))
        {
        }

        public IPPRequest(Stream aStream)
            : this()
        {
            ReadVersion(aStream);

            byte[] buffer = new byte[2];
            // The operation is a big-endian 16-bit value that follows the version.
            ReadFully(aStream, buffer);

            Operation = (IPPOperation)IPAddress.NetworkToHostOrder(BitConverter.ToInt16(buffer, 0));
            // An undefined operation code marks the request invalid, but parsing still continues
            // through request id and attributes.
            if (!Enum.IsDefined(typeof(IPPOperation), Operation))
            {
                IsValid = false;
            }

            ReadRequestID(aStream);
            ReadAttributes(aStream);
        }
        #endregion

        public byte[] ToBytes()
        {
            MemoryStream memory = new MemoryStream();
            WriteVersion(memory);
            // Cast to Int16 so only two bytes, in network order, are written.
            memory.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)Operation)), 0, 2);
            WriteRequestID(memory);
            WriteAttributes(memory);

            return memory.ToArray();
        }
    }
}
