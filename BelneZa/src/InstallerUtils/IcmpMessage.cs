using System;
using System.Net;

namespace InstallerUtils
{
    /// <summary>
    /// An ICMP message (RFC 792): type, code, checksum, identifier, sequence number and data.
    /// </summary>
    public class IcmpMessage
    {
        public enum IPStat
        {
            Unknown,
            Success,
            DestinationNetworkUnreachable,
            DestinationHostUnreachable,
            DestinationUnreachable,
            BadRoute,
            TimedOut
        }

        public byte Type;
        public byte Code;
        public ushort Identifier;
        public ushort Sequence;
        public byte[] Data;

        public IcmpMessage(byte type, byte code, ushort identifier, ushort sequence, byte[] data)
        {
            Type = type;
            Code = code;
            Identifier = identifier;
            Sequence = sequence;
            Data = data ?? new byte[0];
        }

        /// <summary>
        /// Reads the message that starts at offset and is size bytes long.
        /// </summary>
        public IcmpMessage(byte[] buffer, int offset, int size)
        {
            Type = buffer[offset];
            Code = buffer[offset + 1];
            Identifier = (ushort)((buffer[offset + 4] << 8) | buffer[offset + 5]);
            Sequence = (ushort)((buffer[offset + 6] << 8) | buffer[offset + 7]);
            Data = new byte[Math.Max(0, size - 8)];
            Array.Copy(buffer, offset + 8, Data, 0, Data.Length);
        }

        /// <summary>
        /// What the message says of the address: an echo reply is Success, a destination
        /// unreachable (type 3) names the network or host, a redirect (type 5) is a bad route.
        /// </summary>
        public IPStat IPStatus
        {
            get
            {
                switch (Type)
                {
                    case 0:
                        return IPStat.Success;
                    case 3:
                        return Code == 0 ? IPStat.DestinationNetworkUnreachable : Code == 1 ? IPStat.DestinationHostUnreachable : IPStat.DestinationUnreachable;
                    case 5:
                        return IPStat.BadRoute;
                    case 11:
                        return IPStat.TimedOut;
                    default:
                        return IPStat.Unknown;
                }
            }
        }

        public byte[] GetBytes()
        {
            byte[] b = new byte[8 + Data.Length];
            b[0] = Type;
            b[1] = Code;
            b[4] = (byte)(Identifier >> 8);
            b[5] = (byte)Identifier;
            b[6] = (byte)(Sequence >> 8);
            b[7] = (byte)Sequence;
            Array.Copy(Data, 0, b, 8, Data.Length);
            // Internet checksum: one's complement of the one's complement sum of 16-bit words
            uint sum = 0;
            for (int i = 0; i < b.Length; i += 2)
                sum += (uint)((b[i] << 8) | (i + 1 < b.Length ? b[i + 1] : 0));
            while ((sum >> 16) != 0)
                sum = (sum & 0xFFFF) + (sum >> 16);
            ushort checksum = (ushort)~sum;
            b[2] = (byte)(checksum >> 8);
            b[3] = (byte)checksum;
            return b;
        }
    }

    /// <summary>
    /// The IPv4 header (RFC 791) at the start of a packet, as quoted in ICMP error messages.
    /// </summary>
    public class Ipv4Header
    {
        public IPAddress SourceAddress;
        public IPAddress DestinationAddress;

        /// <summary>
        /// Reads the header at the start of data; headerLength gets its length in bytes.
        /// </summary>
        public static Ipv4Header Create(byte[] data, ref int headerLength)
        {
            headerLength = (data[0] & 0x0F) * 4;
            Ipv4Header h = new Ipv4Header();
            h.SourceAddress = new IPAddress(new[] { data[12], data[13], data[14], data[15] });
            h.DestinationAddress = new IPAddress(new[] { data[16], data[17], data[18], data[19] });
            return h;
        }
    }
}
