using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace NetworkUtils
{
    /// <summary>
    /// A network interface of this computer with its addresses and subnets.
    /// </summary>
    public class NetworkAdapter
    {
        public string name;
        public NetworkAddress address = new NetworkAddress();
    }

    public static class UniversalNetworkInterface
    {
        /// <summary>
        /// The interfaces that are up, except loopback, by id.
        /// </summary>
        public static Dictionary<string, NetworkAdapter> getNetworkAdapters()
        {
            var adapters = new Dictionary<string, NetworkAdapter>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                NetworkAdapter adapter = new NetworkAdapter { name = nic.Name };
                foreach (UnicastIPAddressInformation ip in nic.GetIPProperties().UnicastAddresses)
                    adapter.address.addIPAndSubnet(new IPAndSubnet(ip.Address, ip.IPv4Mask));
                adapters[nic.Id] = adapter;
            }
            return adapters;
        }
    }
}
