// Stand-in for Lextm.SharpSnmpLib (no registry here serves it): the SNMP data types that the device code
// uses, with their BER encoding (X.690) and SNMP's tag numbers (RFC 1157, RFC 3416).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: InternalsVisibleTo("Tests")]

namespace Lextm.SharpSnmpLib
{
    public enum SnmpType
    {
        Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, IPAddress = 0x40, Counter32 = 0x41,
        Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46, NoSuchObject = 0x80, NoSuchInstance = 0x81,
        EndOfMibView = 0x82, GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, ResponsePdu = 0xA2, GetBulkRequestPdu = 0xA5
    }

    /// <summary>The numbers are the message's version field: v1 = 0, v2c = 1, v3 = 3.</summary>
    public enum VersionCode { V1 = 0, V2 = 1, V3 = 3 }

    /// <summary>The SNMPv3 msgFlags bits (RFC 3412).</summary>
    [Flags]
    public enum Levels { None = 0, Authentication = 1, Privacy = 2, Reportable = 4 }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }
        /// <summary>The whole encoding: tag, length, content.</summary>
        byte[] ToBytes();
    }

    public class SnmpException : Exception
    {
        public SnmpException(string message) : base(message) { }
    }

    public sealed class OctetString : ISnmpData
    {
        internal readonly byte[] raw;
        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text ?? "")) { }
        internal OctetString(byte[] raw) { this.raw = raw; }
        public SnmpType TypeCode { get { return SnmpType.OctetString; } }
        public byte[] ToBytes() { return Ber.Tlv(0x04, raw); }
        public override string ToString() { return Encoding.UTF8.GetString(raw); }
    }

    public sealed class Integer32 : ISnmpData
    {
        readonly int value;
        internal Integer32(int value) { this.value = value; }
        public SnmpType TypeCode { get { return SnmpType.Integer32; } }
        public int ToInt32() { return value; }
        public byte[] ToBytes() { return Ber.Tlv(0x02, Ber.Int(value)); }
        public override string ToString() { return value.ToString(); }
    }

    /// <summary>Its text starts with a dot: ".1.3.6.1.2.1.1.1.0".</summary>
    public sealed class ObjectIdentifier : ISnmpData
    {
        internal readonly uint[] ids;
        public ObjectIdentifier(string text) { ids = text.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray(); }
        internal ObjectIdentifier(uint[] ids) { this.ids = ids; }
        public SnmpType TypeCode { get { return SnmpType.ObjectIdentifier; } }
        public override string ToString() { return "." + string.Join(".", ids); }

        public byte[] ToBytes()
        {
            List<byte> o = new List<byte>();
            IEnumerable<uint> subs = new[] { ids[0] * 40 + (ids.Length > 1 ? ids[1] : 0) }.Concat(ids.Skip(2));
            foreach (uint id in subs)
            {
                Stack<byte> s = new Stack<byte>();
                s.Push((byte)(id & 0x7F));
                for (uint v = id >> 7; v > 0; v >>= 7)
                    s.Push((byte)(0x80 | v & 0x7F));
                o.AddRange(s);
            }
            return Ber.Tlv(0x06, o.ToArray());
        }

        internal static ObjectIdentifier Decode(byte[] c)
        {
            List<uint> ids = new List<uint>();
            uint s = 0;
            foreach (byte x in c)
            {
                s = s << 7 | (uint)(x & 0x7F);
                if ((x & 0x80) != 0)
                    continue;
                if (ids.Count == 0)
                    ids.AddRange(s < 80 ? new[] { s / 40, s % 40 } : new[] { 2u, s - 80 });
                else
                    ids.Add(s);
                s = 0;
            }
            return new ObjectIdentifier(ids.ToArray());
        }

        internal int CompareTo(ObjectIdentifier o)
        {
            for (int i = 0; i < Math.Min(ids.Length, o.ids.Length); i++)
                if (ids[i] != o.ids[i])
                    return ids[i].CompareTo(o.ids[i]);
            return ids.Length.CompareTo(o.ids.Length);
        }

        internal bool StartsWith(ObjectIdentifier root) { return ids.Length > root.ids.Length && ids.Take(root.ids.Length).SequenceEqual(root.ids); }
        public static bool operator ==(ObjectIdentifier a, ObjectIdentifier b) { return ReferenceEquals(a, b) || (a is object && b is object && a.CompareTo(b) == 0); }
        public static bool operator !=(ObjectIdentifier a, ObjectIdentifier b) { return !(a == b); }
        public override bool Equals(object obj) { return this == obj as ObjectIdentifier; }
        public override int GetHashCode() { return ToString().GetHashCode(); }
    }

    public sealed class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new Value(SnmpType.Null, new byte[0])) { }
        internal Variable(ObjectIdentifier id, ISnmpData data) { Id = id; Data = data; }
        public ObjectIdentifier Id { get; private set; }
        public ISnmpData Data { get; private set; }
    }

    /// <summary>Any other decoded value: numbers, addresses, Null and the v2c exceptions.</summary>
    internal sealed class Value : ISnmpData
    {
        readonly byte[] raw;
        internal Value(SnmpType type, byte[] raw) { TypeCode = type; this.raw = raw; }
        public SnmpType TypeCode { get; private set; }
        public byte[] ToBytes() { return Ber.Tlv((byte)TypeCode, raw); }

        public override string ToString()
        {
            switch (TypeCode)
            {
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.TimeTicks:
                case SnmpType.Counter64:
                    return raw.Aggregate(0UL, (v, x) => v << 8 | x).ToString();
                case SnmpType.IPAddress:
                    return new IPAddress(raw).ToString();
                case SnmpType.Opaque:
                    return BitConverter.ToString(raw);
                default:
                    return TypeCode.ToString();
            }
        }
    }

    internal static class Ber
    {
        internal static byte[] Tlv(byte tag, byte[] content)
        {
            List<byte> o = new List<byte> { tag };
            byte[] len = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
            if (content.Length >= 0x80)
                o.Add((byte)(0x80 | len.Length));
            o.AddRange(content.Length < 0x80 ? new[] { (byte)content.Length } : len);
            o.AddRange(content);
            return o.ToArray();
        }

        internal static byte[] Seq(byte tag, params byte[][] parts) { return Tlv(tag, parts.SelectMany(p => p).ToArray()); }

        /// <summary>Shortest two's complement, high byte first.</summary>
        internal static byte[] Int(long v)
        {
            List<byte> b = new List<byte>();
            do
            {
                b.Insert(0, (byte)v);
                v >>= 8;
            } while (!(v == 0 && b[0] < 0x80 || v == -1 && b[0] >= 0x80));
            return b.ToArray();
        }

        internal static long ToLong(byte[] c) { return c.Aggregate(c.Length > 0 && c[0] >= 0x80 ? -1L : 0L, (v, x) => v << 8 | x); }

        /// <summary>Reads the element at pos and moves pos past it; returns its tag.</summary>
        internal static byte Read(byte[] b, ref int pos, out byte[] content)
        {
            byte tag = b[pos++];
            int len = b[pos++];
            if (len > 0x80)
                for (int n = len & 0x7F, i = len = 0; i < n; i++)
                    len = len << 8 | b[pos++];
            content = new byte[len];
            Array.Copy(b, pos, content, 0, len);
            pos += len;
            return tag;
        }

        internal static ISnmpData Decode(byte tag, byte[] c)
        {
            switch (tag)
            {
                case 0x02: return new Integer32((int)ToLong(c));
                case 0x04: return new OctetString(c);
                case 0x06: return ObjectIdentifier.Decode(c);
                default: return new Value((SnmpType)tag, c);
            }
        }
    }
}
