using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace NetworkUtils
{
    /// <summary>
    /// How a printer port is spoken to; parsed without regard to case from the server's protocol.
    /// </summary>
    public enum printProtocol
    {
        UNDEFINED,
        RAW,
        LPR,
        IPP,
        IPPS
    }

    /// <summary>
    /// An IP address with its subnet mask (null when unknown).
    /// </summary>
    public class IPAndSubnet
    {
        public IPAddress IP;
        public IPAddress subnet;

        public IPAndSubnet(IPAddress ip, IPAddress mask)
        {
            IP = ip;
            subnet = mask;
        }

        private byte[] maskBytes
        {
            get { return (subnet ?? new IPAddress(new byte[] { 255, 255, 255, 255 })).GetAddressBytes(); }
        }

        /// <summary>
        /// The first address of the subnet: IP AND mask.
        /// </summary>
        public IPAddress baseIP
        {
            get
            {
                byte[] ip = IP.GetAddressBytes();
                byte[] mask = maskBytes;
                for (int i = 0; i < ip.Length && i < mask.Length; i++)
                    ip[i] &= mask[i];
                return new IPAddress(ip);
            }
        }

        /// <summary>
        /// Number of addresses in the subnet, 2^(host bits).
        /// </summary>
        public int subnetSize
        {
            get
            {
                int hostBits = maskBytes.Sum(b => 8 - Convert.ToString(b, 2).Count(c => c == '1'));
                return hostBits >= 31 ? int.MaxValue : 1 << hostBits;
            }
        }

        /// <summary>
        /// Equal when the base addresses are equal.
        /// </summary>
        public class BaseIPComparer : IEqualityComparer<IPAndSubnet>
        {
            public bool Equals(IPAndSubnet x, IPAndSubnet y)
            {
                return x.baseIP.Equals(y.baseIP);
            }

            public int GetHashCode(IPAndSubnet obj)
            {
                return obj.baseIP.GetHashCode();
            }
        }
    }

    /// <summary>
    /// The addresses and host names of one network node.
    /// </summary>
    public class NetworkAddress
    {
        private readonly List<IPAndSubnet> ips = new List<IPAndSubnet>();
        private readonly List<string> hosts = new List<string>();

        public NetworkAddress()
        {
        }

        public NetworkAddress(IPAddress ip)
        {
            addIPAndSubnet(new IPAndSubnet(ip, null));
        }

        /// <summary>
        /// An IP address, or else a host name that is kept without resolving it.
        /// </summary>
        public NetworkAddress(string address)
        {
            IPAddress ip;
            string a = (address ?? string.Empty).Trim();
            if (IPAddress.TryParse(a, out ip))
                addIPAndSubnet(new IPAndSubnet(ip, null));
            else if (a.Length > 0)
                addHost(a);
        }

        public static NetworkAddress Parse(string address)
        {
            return Parse(address, true);
        }

        /// <summary>
        /// Takes an IP address or resolves a host name to its addresses. When the name does not
        /// resolve, throwOnError false gives an address that holds only the name.
        /// </summary>
        public static NetworkAddress Parse(string address, bool throwOnError)
        {
            NetworkAddress na = new NetworkAddress(address);
            if (na.hosts.Count > 0)
            {
                try
                {
                    foreach (IPAddress ip in Dns.GetHostAddresses(na.hosts[0]))
                        na.addIPAndSubnet(new IPAndSubnet(ip, null));
                }
                catch (SocketException)
                {
                    if (throwOnError)
                        throw;
                }
            }
            return na;
        }

        /// <summary>
        /// As below, but a missing print or SNMP port is the default one (9100, 161).
        /// </summary>
        public static string parseIPWithPorts(string address, out int port, out int snmpPort)
        {
            string lprQueue;
            printProtocol protocol;
            string host = parseIPWithPorts(address, out port, out snmpPort, out lprQueue, out protocol);
            port = port > 0 ? port : ZalneRen.DefaultValues.printPort;
            snmpPort = snmpPort > 0 ? snmpPort : ZalneRen.DefaultValues.snmpPort;
            return host;
        }

        /// <summary>
        /// Splits "[protocol://]host[:printPort[:snmpPort]][/lprQueue]" and returns the host part;
        /// a missing part gives 0, null or UNDEFINED. An IPv6 host with ports is written in [].
        /// </summary>
        public static string parseIPWithPorts(string address, out int port, out int snmpPort, out string lprQueue, out printProtocol protocol)
        {
            port = 0;
            snmpPort = 0;
            lprQueue = null;
            protocol = printProtocol.UNDEFINED;
            string rest = (address ?? string.Empty).Trim();

            int scheme = rest.IndexOf("://", StringComparison.Ordinal);
            if (scheme > 0)
            {
                printProtocol p;
                if (Enum.TryParse(rest.Substring(0, scheme), true, out p))
                    protocol = p;
                rest = rest.Substring(scheme + 3);
            }
            int slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                lprQueue = rest.Substring(slash + 1);
                rest = rest.Substring(0, slash);
            }

            string host = rest;
            string[] ports = new string[0];
            if (rest.StartsWith("["))
            {
                int end = rest.IndexOf(']');
                host = rest.Substring(1, end - 1);
                ports = rest.Substring(end + 1).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else if (rest.Count(c => c == ':') <= 2)
            {
                string[] parts = rest.Split(':');
                IPAddress v6;
                if (!(parts.Length > 2 && IPAddress.TryParse(rest, out v6)))
                {
                    host = parts[0];
                    ports = parts.Skip(1).ToArray();
                }
            }
            if (ports.Length > 0)
                int.TryParse(ports[0], out port);
            if (ports.Length > 1)
                int.TryParse(ports[1], out snmpPort);
            return host;
        }

        /// <summary>
        /// The same node: an IP address in common (with an IPAddress: one of the IPs), else without IPs a host name in common.
        /// </summary>
        public override bool Equals(object obj)
        {
            NetworkAddress other = obj is IPAddress ? new NetworkAddress((IPAddress)obj) : obj as NetworkAddress;
            if (other == null)
                return false;
            if (ips.Count > 0 || other.ips.Count > 0)
                return getIPs().Intersect(other.getIPs()).Any();
            return hosts.Intersect(other.hosts, StringComparer.OrdinalIgnoreCase).Any();
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public void addHost(string host)
        {
            if (!hosts.Contains(host, StringComparer.OrdinalIgnoreCase))
                hosts.Add(host);
        }

        public void addIPAndSubnet(IPAndSubnet address)
        {
            if (!ips.Any(a => a.IP.Equals(address.IP)))
                ips.Add(address);
        }

        public List<IPAddress> getIPs()
        {
            return ips.Select(a => a.IP).ToList();
        }

        public List<IPAndSubnet> getIPsAndSubnets()
        {
            return ips.ToList();
        }

        public List<string> getHosts()
        {
            return hosts.ToList();
        }

        /// <summary>
        /// Adds the names the addresses resolve to (reverse DNS); an address without a name adds none.
        /// </summary>
        public void setHostNames()
        {
            foreach (IPAddress ip in getIPs())
            {
                try
                {
                    addHost(Dns.GetHostEntry(ip).HostName);
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// The first host name, else the first IP address; all names and addresses when all is true.
        /// </summary>
        public string ToString(bool all)
        {
            List<string> names = hosts.Concat(ips.Select(a => a.IP.ToString())).ToList();
            if (all)
                return string.Join(", ", names);
            return names.FirstOrDefault() ?? string.Empty;
        }

        public override string ToString()
        {
            return ToString(false);
        }
    }
}
