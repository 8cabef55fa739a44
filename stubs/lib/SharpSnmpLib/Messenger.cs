// Stand-in for Lextm.SharpSnmpLib.Messaging (no registry here serves it): SNMP v1 and v2c Get, Walk (GetNext) and
// BulkWalk (GetBulk) over UDP. SNMPv3 (USM) is not implemented: its calls fail with SnmpException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>Default walks on to the end of the agent's MIB; WithinSubtree stops at the end of the start's subtree.</summary>
    public enum WalkMode { Default, WithinSubtree }

    public interface ISnmpPdu
    {
        Integer32 ErrorStatus { get; }
        IList<Variable> Variables { get; }
    }

    public interface ISnmpMessage
    {
        ISnmpPdu Pdu();
    }

    public class ErrorException : SnmpException
    {
        ErrorException(string message) : base(message) { }

        public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
        {
            return new ErrorException(message + ": error status " + body.Pdu().ErrorStatus + " from " + agent);
        }
    }

    public static class Messenger
    {
        internal const string NoV3 = "SNMPv3 is not implemented by this stand-in";
        static int messageId, requestId = Environment.TickCount & 0xFFFFFF;
        public static int NextMessageId { get { return Interlocked.Increment(ref messageId); } }
        public static int NextRequestId { get { return Interlocked.Increment(ref requestId); } }
        public static int MaxMessageSize { get { return 65507; } }
        /// <summary>usmStatsNotInTimeWindows.0 (RFC 3414).</summary>
        public static readonly ObjectIdentifier NotInTimeWindow = new ObjectIdentifier("1.3.6.1.6.3.15.1.1.2.0");

        public static string GetErrorMessage(ObjectIdentifier error) { return "SNMPv3 report " + error; }
        public static Discovery GetNextDiscovery(SnmpType type) { return new Discovery(); }

        /// <summary>Throws ErrorException when the agent answers with an error status.</summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout, int retry)
        {
            CommunityMessage r = Send(endpoint, new CommunityMessage(version, community, SnmpType.GetRequestPdu, NextRequestId, 0, 0, variables), timeout, retry);
            if (r.Status != 0)
                throw ErrorException.Create("error in response", endpoint.Address, r);
            return r.Variables;
        }

        /// <summary>GetNext from table on, adding each variable to list; returns the count of list.</summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode, int retry)
        {
            for (ObjectIdentifier next = table; ; next = list.Last().Id)
            {
                CommunityMessage r = Send(endpoint, new CommunityMessage(version, community, SnmpType.GetNextRequestPdu, NextRequestId, 0, 0, new List<Variable> { new Variable(next) }), timeout, retry);
                if (r.Status == 2)    // noSuchName: v1's end of the MIB
                    return list.Count;
                if (r.Status != 0)
                    throw ErrorException.Create("error in response", endpoint.Address, r);
                if (!Add(r.Variables[0], table, next, list, mode))
                    return list.Count;
            }
        }

        /// <summary>GetBulk from table on (v2c), maxRepetitions rows a request (0 asks for none, so the walk ends empty).</summary>
        public static int BulkWalk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, int maxRepetitions, WalkMode mode, IPrivacyProvider privacy, ISnmpMessage report)
        {
            if (version == VersionCode.V3 || privacy != null)
                throw new SnmpException(NoV3);
            for (ObjectIdentifier next = table; ; )
            {
                CommunityMessage r = Send(endpoint, new CommunityMessage(version, community, SnmpType.GetBulkRequestPdu, NextRequestId, 0, maxRepetitions, new List<Variable> { new Variable(next) }), timeout, 0);
                if (r.Status != 0)
                    throw ErrorException.Create("error in response", endpoint.Address, r);
                foreach (Variable v in r.Variables)
                {
                    if (!Add(v, table, next, list, mode))
                        return list.Count;
                    next = v.Id;
                }
                if (r.Variables.Count == 0)
                    return list.Count;
            }
        }

        /// <summary>A walk ends at the end of the MIB, outside the subtree, or when the agent does not move on.</summary>
        static bool Add(Variable v, ObjectIdentifier table, ObjectIdentifier last, IList<Variable> list, WalkMode mode)
        {
            if (v.Data.TypeCode == SnmpType.EndOfMibView || v.Id.CompareTo(last) <= 0 || (mode == WalkMode.WithinSubtree && !v.Id.StartsWith(table)))
                return false;
            list.Add(v);
            return true;
        }

        /// <summary>Sends the request up to 1 + retry times and waits timeout ms each time for the answer with its request id.</summary>
        static CommunityMessage Send(IPEndPoint endpoint, CommunityMessage request, int timeout, int retry)
        {
            if (request.Version == VersionCode.V3)
                throw new SnmpException(NoV3);
            byte[] data = request.ToBytes(), buffer = new byte[65536];
            string failure = "timed out";
            using (Socket s = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                s.Connect(endpoint);
                for (int i = 0; i <= retry; i++)
                {
                    DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
                    try
                    {
                        s.Send(data);
                        for (int left; (left = (int)(end - DateTime.UtcNow).TotalMilliseconds) > 0 && s.Poll(left * 1000, SelectMode.SelectRead); )
                        {
                            CommunityMessage m = CommunityMessage.Parse(buffer.Take(s.Receive(buffer)).ToArray());
                            if (m.RequestId == request.RequestId)
                                return m;
                        }
                    }
                    catch (SocketException e)
                    {
                        failure = e.Message;    // e.g. an ICMP port unreachable: this attempt is lost
                    }
                }
            }
            throw new SnmpException("Request to " + endpoint + ": " + failure);
        }
    }

    /// <summary>A v1/v2c message: version, community and one PDU. For GetBulk, Status and Index carry non-repeaters and max-repetitions.</summary>
    internal sealed class CommunityMessage : ISnmpMessage, ISnmpPdu
    {
        internal readonly VersionCode Version;
        internal readonly OctetString Community;
        internal readonly SnmpType Type;
        internal readonly int RequestId, Status, Index;

        internal CommunityMessage(VersionCode version, OctetString community, SnmpType type, int requestId, int status, int index, IList<Variable> variables)
        {
            Version = version;
            Community = community;
            Type = type;
            RequestId = requestId;
            Status = status;
            Index = index;
            Variables = variables;
        }

        public IList<Variable> Variables { get; private set; }
        public Integer32 ErrorStatus { get { return new Integer32(Status); } }
        public ISnmpPdu Pdu() { return this; }

        internal byte[] ToBytes()
        {
            byte[] list = Ber.Seq(0x30, Variables.Select(v => Ber.Seq(0x30, v.Id.ToBytes(), v.Data.ToBytes())).ToArray());
            byte[] pdu = Ber.Seq((byte)Type, Ber.Tlv(2, Ber.Int(RequestId)), Ber.Tlv(2, Ber.Int(Status)), Ber.Tlv(2, Ber.Int(Index)), list);
            return Ber.Seq(0x30, Ber.Tlv(2, Ber.Int((int)Version)), Community.ToBytes(), pdu);
        }

        internal static CommunityMessage Parse(byte[] data)
        {
            byte[] message, version, community, pdu, id, status, index, list, pair, oid, value;
            int p = 0, m = 0, q = 0, v = 0;
            Ber.Read(data, ref p, out message);
            Ber.Read(message, ref m, out version);
            Ber.Read(message, ref m, out community);
            byte type = Ber.Read(message, ref m, out pdu);
            Ber.Read(pdu, ref q, out id);
            Ber.Read(pdu, ref q, out status);
            Ber.Read(pdu, ref q, out index);
            Ber.Read(pdu, ref q, out list);
            List<Variable> variables = new List<Variable>();
            while (v < list.Length)
            {
                Ber.Read(list, ref v, out pair);
                int r = 0;
                Ber.Read(pair, ref r, out oid);
                byte tag = Ber.Read(pair, ref r, out value);
                variables.Add(new Variable(ObjectIdentifier.Decode(oid), Ber.Decode(tag, value)));
            }
            return new CommunityMessage((VersionCode)Ber.ToLong(version), new OctetString(community), (SnmpType)type,
                (int)Ber.ToLong(id), (int)Ber.ToLong(status), (int)Ber.ToLong(index), variables);
        }
    }

    /// <summary>SNMPv3 engine discovery: not implemented, GetResponse fails.</summary>
    public sealed class Discovery
    {
        internal Discovery() { }
        public ReportMessage GetResponse(int timeout, IPEndPoint receiver) { throw new SnmpException(Messenger.NoV3); }
    }

    /// <summary>An SNMPv3 report; this stand-in never receives one.</summary>
    public sealed class ReportMessage : ISnmpMessage
    {
        ReportMessage() { }
        public ISnmpPdu Pdu() { throw new SnmpException(Messenger.NoV3); }
    }

    /// <summary>An SNMPv3 get: not implemented, GetResponse fails.</summary>
    public sealed class GetRequestMessage : ISnmpMessage
    {
        public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) { }
        public ISnmpPdu Pdu() { throw new SnmpException(Messenger.NoV3); }
        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) { throw new SnmpException(Messenger.NoV3); }
    }
}
