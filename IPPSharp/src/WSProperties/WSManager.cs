/*
 * Keeps the server's record of this workstation current. It gathers the machine type, power state,
 * IP addresses, DNS suffixes, SSID and per-adapter DHCP and gateway details into one shared WSData
 * object, then creates or PATCHes a matching resource on the server. A single worker thread
 * started by Start drains an event queue. A periodic timer, OS network-address and power-mode
 * callbacks, and several public methods only queue events or restart a one-shot hysteresis timer,
 * so a burst of changes collapses into one notification after a quiet period. The constructor runs
 * WSManagerInit first, so _data already holds type and an address snapshot when the thread sends
 * its first notification. Server replies decide the tenant-network flag and the network id that is
 * stored in the registry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using InstallerUtils;
using ZalneRen;
using SimpleLog;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using HalClient.Net.Parser;
using PixConfigSynchronization;
using NetworkUtils;

namespace WSProperties
{
    /*
     * WS Management thread
     */
    public class WSManager
    {
        /// <summary>
        /// Loop flag for WSManagerRun. It is set just before the loop and cleared by Stop; the loop
        /// checks it after each dequeue, so it ends once the current event has been handled.
        /// </summary>
        private bool running;
        /// <summary>
        /// Set by TimeEvent when it queues a Timeout event. It is cleared after that event, or any
        /// exception, has been handled, so at most one Timeout event waits in the queue however
        /// often the update timer fires.
        /// </summary>
        private bool timeoutActive;
        private System.Threading.Thread WSManagerThread;
        /// <summary>
        /// One-shot debounce timer; WSManagerRun sets AutoReset to false. hystRestart restarts it
        /// on every change, and its expiry queues one WSSendNotification.
        /// </summary>
        private System.Timers.Timer hystTimer = new System.Timers.Timer();
        /// <summary>
        /// Window in milliseconds; hystRestart resets the interval to this value on each restart.
        /// </summary>
        private const int hystTimeout = 10000; // 10 sek
        /// <summary>
        /// Sticky flag for the current hysteresis window. It is set if any restart in the window
        /// came from an address change, passed to the queued notification, and cleared when the
        /// timer fires.
        /// </summary>
        private bool hystIPChanged;
        /// <summary>
        /// Shared workstation state, serialized as the server payload. It is written from the
        /// worker thread and from the network and power event threads, which is why most reads and
        /// writes lock on this object.
        /// </summary>
        private WSData _data = new WSData();
        /// <summary>
        /// May stay null. Network changes then only update the registry and skip the printer-list
        /// refresh.
        /// </summary>
        private ConfigSync cfg;
        /// <summary>
        /// Hands events from the timers, OS callbacks and public methods to the single worker
        /// thread, which handles them one at a time.
        /// </summary>
        private InstallerUtils.EventQueue<WSEvent> EvtQ = new InstallerUtils.EventQueue<WSEvent>();
        /// <summary>
        /// Becomes true after a PATCH is answered with OK. From then on SendWSNotification skips
        /// sends that bring neither a new IP configuration nor presence on the tenant network, as
        /// long as a WS id is stored.
        /// </summary>
        private bool haveWeSentUpdate;

        /// <summary>
        /// Matched as substrings of the OS version string in WSManagerInit. Any OS string
        /// containing, for example, "2012" is classed as a server.
        /// </summary>
        static List<string> ServerVersions = new List<string>() { "NT3.51", "NT4.0", "2000", "2008", "2012" };

        /*
         *  Constructor
         */
        public WSManager()
        {
            // Detection runs synchronously, so type, power and address data exist before Start
            // spawns the worker thread.
            WSManagerInit();
        }

        // Update configSynch reference
        public void setConfigSynch(ConfigSync _cfg)
        {
            // Used later by SendWSNotification and WSManagerNewNetwork to refresh the printer list
            // when the server reports a different network.
            cfg = _cfg;
        }

        /*
         * Main for WSManager thread, runs and listens to timer events
         */
        private void WSManagerRun()
        {
            Log.Info("WSManager running");

            // Guard counter around SendWSNotification. It goes up before the call and down after
            // it, and the catch resets it to zero so an exception thrown mid-send cannot leave it
            // raised and block later notifications.
            int sendNotification = 0;

            // Periodic re-check timer. Each tick only queues a Timeout event; the actual re-scan
            // runs on this worker thread.
            System.Timers.Timer updateTimer = new System.Timers.Timer();
            updateTimer.Elapsed += new ElapsedEventHandler(TimeEvent);
            updateTimer.Interval = (double)DefaultValues.WSManagerRetry;
            updateTimer.Start();

            // With AutoReset false the hysteresis timer fires once per restart, so each burst of
            // changes yields a single notification.
            hystTimer.AutoReset = false;
            hystTimer.Interval = hystTimeout;
            hystTimer.Elapsed += new ElapsedEventHandler(hystTimeoutEvent);

            Log.Info("WSManager: Listening for IP address / Powermode changes.");
            // From here on, address and power callbacks can run on other threads and touch _data
            // while this loop is running.
            powerModeEvents(true);
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(AddressChangedCallback);

            // Initial notification, queued without an IP-change flag. Because haveWeSentUpdate is
            // still false, it is sent as long as the startup scan found an IP address.
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSSendNotification, false));
            running = true;
            do
            {
                try
                {
                    // Events are handled strictly one after another, so server exchanges triggered
                    // through the queue never overlap on this thread.
                    WSEvent evt = EvtQ.DeqEvent();
                    if (evt != null)
                    {
                        Log.Info("WSManager[{0}]: Event {1}",EvtQ.EventCount(), evt.ID);
                        switch (evt.ID)
                        {
                            case WSEvent.WSEventID.Timeout:

                                Log.Info("WSManager: Reinitialize WS type , IP and power");
                                // Re-reads power state and addresses. A detected change, or an
                                // unconfirmed tenant network, only restarts the hysteresis timer;
                                // the send itself follows later as its own event.
                                WSManagerUpdate(false);
                                // Cleared only after the re-scan, so timer ticks during a slow
                                // scan do not pile up extra Timeout events.
                                timeoutActive = false;
                                break;

                            case WSEvent.WSEventID.WSNewNetwork:
                                WSManagerNewNetwork(evt);
                                break;

                            case WSEvent.WSEventID.WSSendNotification:
                                if (sendNotification <= 1)
                                {
                                    sendNotification++;
                                    // The whole server exchange runs synchronously, so events
                                    // queued in the meantime wait until it returns.
                                    SendWSNotification(evt);
                                    sendNotification--;
                                }

                                break;

                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("WSManager: ERROR, exeption: ", ex);
                    sendNotification = 0;
                    // Also released here, so a failed re-scan does not stop the update timer from
                    // queuing further Timeout events.
                    timeoutActive = false;
                }
            } while (running);

            Log.Info("WSManager: Stop timer, remove Listening for IP address / Powermode changes.");
            // Unsubscribing runs on the worker thread after the loop ends. Removing with newly
            // created delegates works because delegates for the same target and method compare
            // equal.
            powerModeEvents(false);
            NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(AddressChangedCallback);
            updateTimer.Elapsed -= new ElapsedEventHandler(TimeEvent);
            updateTimer.Stop();
            hystTimer.Elapsed -= new ElapsedEventHandler(hystTimeoutEvent);
            hystTimer.Stop();

            Log.Info("WSManager stopped");
        }

        /*
         * Get workstation type and default values at start
         */
        public void WSManagerInit()
        {
            // Must be set before the server check below, which matches ServerVersions against this
            // string.
            _data.operatingSystem = Win32Utils.GetOSVersion();
            Log.Info("WSManager: using OS string: {0}", _data.operatingSystem);
            Log.Info("WSManager: Running Client version: {0}", FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion);

            _data.taskManagementPort = DefaultValues.taskManagementPort;

            bool onPowerLine, hasBattery;
            // Battery presence separates desktops from laptops on non-server OSes. A server is
            // treated as mains-powered even if a battery is reported.
            Win32Utils.GetPowerStatus(out onPowerLine, out hasBattery);
            if (ServerVersions.Any(s => _data.operatingSystem.Contains(s)))
            {
                _data.type = WSData.WSType.SERVER;
                _data.powerState = WSData.PowerState.POWER;
            }
            else if (!hasBattery)
            {
                _data.type = WSData.WSType.DESKTOP;
                _data.powerState = WSData.PowerState.POWER;
            }
            else
            {
                // The power state of a laptop is read from the power line by WSManagerUpdate,
                // which runs next.
                _data.type = WSData.WSType.LAPTOP;
            }
            // With initial true, AddressChangedCallback records the snapshot without starting the
            // hysteresis timer, since the worker thread is not running yet.
            WSManagerUpdate(true);
        }

        /// <summary>
        /// Refreshes power state (laptops only; desktops and servers stay at POWER), the machine
        /// name and the address snapshot. With initial true it passes a null sender and null args,
        /// so no timer starts. Otherwise it passes "Timeout" as sender, which lets a detected
        /// change restart the hysteresis timer.
        /// </summary>
        public void WSManagerUpdate(bool initial = false)
        {
            if (_data.type == WSData.WSType.LAPTOP)
            {
                // Laptop can change state
                bool onPowerLine, hasBattery;
                Win32Utils.GetPowerStatus(out onPowerLine, out hasBattery);
                if (onPowerLine)
                {
                    _data.powerState = WSData.PowerState.POWER;
                }
                else
                {
                    _data.powerState = WSData.PowerState.BATTERY;
                }
            }

            _data.name = Environment.MachineName;
            AddressChangedCallback((initial)?null:"Timeout", null);
        }

        /// <summary>
        /// Runs netsh wlan show interfaces and returns the text after the first colon on the first
        /// line matching the SSID pattern, trimmed of spaces and line endings. Returns an empty
        /// string when there is no match, no output, or the process fails.
        /// </summary>
        private string getWirelessSSID()
        {
            // Reads all output
            string SSID = string.Empty;
            StreamReader processStreamReader = null;
            Process Proc = null;
            string cmd = "netsh";
            string args = "wlan show interfaces";
            try
            {
                Proc = new Process();
                Proc.StartInfo.FileName = cmd;
                Proc.StartInfo.Arguments = args;
                Proc.StartInfo.UseShellExecute = false;
                Proc.StartInfo.RedirectStandardOutput = true;
                Proc.StartInfo.RedirectStandardError = false;
                Proc.Start();
                processStreamReader = Proc.StandardOutput;

                // Output is read completely before WaitForExit, so the child process cannot block
                // on a full pipe while this thread waits for it.
                string rsp = Proc.StandardOutput.ReadToEnd();
                Proc.WaitForExit();
                if (!string.IsNullOrEmpty(rsp))
                {
                    string[] lines = rsp.Split('\n');
                    foreach (string line in lines)
                    {
                        if (!string.IsNullOrEmpty(line))
                        {
                            Log.Debug("WSManager: Wireless: {0}", line.TrimEnd(new char[] { ' ', '\r', '\n', '\t' }));
                            // The pattern needs a space directly before SSID, so a BSSID line does
                            // not match. For example, "    SSID   : Office" yields "Office".
                            System.Text.RegularExpressions.Regex myRegex = new System.Text.RegularExpressions.Regex("( *? SSID)( *?:)");
                            System.Text.RegularExpressions.Match myMatch = myRegex.Match(line);
                            if (myMatch.Success)
                            {
                                // Only the first colon is used as the split point, so an SSID that
                                // itself contains colons stays whole.
                                SSID = line.Substring(line.IndexOf(':') + 1);
                                SSID = SSID.TrimStart(new char[] { ' ' }).TrimEnd(new char[] { ' ', '\r', '\n', '\t' });
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("WSManager: Internal error in process", ex.Message);
            }
            finally
            {
                if (Proc != null)
                {
                    Proc.Close();
                }
                if (processStreamReader != null)
                {
                    processStreamReader.Close();
                }
            }
            return SSID;
        }

        /// <summary>
        /// Joins the separator-split octets without separators, uppercased, padding one-character
        /// octets with a leading zero. For example, "0-1b-c3-d4-5-f6" with '-' gives
        /// "001BC3D405F6". An empty octet, as from a trailing separator, becomes "0".
        /// </summary>
        private string makeMac(string mac, char sep)
        {
            string str = string.Empty;
            string[] arr = mac.Split(sep);
            foreach (string octet in arr)
            {
                if (octet.Length < 2)
                {
                    str = str + "0" + octet.ToUpper();
                }
                else
                {
                    str += octet.ToUpper();
                }
            }
            return str;
        }

        /// <summary>
        /// Looks up the MAC for an IP by running arp -a for that IP and taking the first output
        /// line that contains the IP text. The first whitespace-separated token on that line
        /// containing '-' is normalised by makeMac. Returns an empty string when arp has no entry
        /// or fails.
        /// </summary>
        private string getMACofIPAddress(string ip)
        {
            // Reads all output
            string mac = string.Empty;
            StreamReader processStreamReader = null;
            Process Proc = null;
            string args = string.Format("-a {0}", ip);
            string cmd = "arp";
            string pattern = ip;
            char sep = '-';
            try
            {
                Proc = new Process();
                Proc.StartInfo.FileName = cmd;
                Proc.StartInfo.Arguments = args;
                Proc.StartInfo.UseShellExecute = false;
                Proc.StartInfo.RedirectStandardOutput = true;
                Proc.StartInfo.RedirectStandardError = false;
                Proc.Start();
                processStreamReader = Proc.StandardOutput;

                string rsp = Proc.StandardOutput.ReadToEnd();
                Proc.WaitForExit();
                if (!string.IsNullOrEmpty(rsp))
                {
                    string[] lines = rsp.Split('\n');
                    // First throws when no line contains the IP; the catch below turns that into
                    // an empty result.
                    string line = lines.First(l => l.Contains(pattern));
                    if (!string.IsNullOrEmpty(line))
                    { 
                        string[] tokens = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string token in tokens)
                        {
                            // The IP token itself has no '-', so the first token with '-' is taken
                            // as the hardware address.
                            if (token.Contains(sep))
                            {
                                mac = makeMac(token, sep);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("WSManager: Internal error in process", ex.Message);
            }
            finally
            {
                if (Proc != null)
                {
                    Proc.Close();
                }
                if (processStreamReader != null)
                {
                    processStreamReader.Close();
                }
            }
            return mac;
        }
        /// <summary>
        /// Compares the stored and freshly scanned adapter sets. Missing data on either side, a
        /// different adapter count or a different SSID counts as a change. Otherwise every old
        /// adapter must find a new adapter with equal DHCP and gateway IPs and names. Adapter order
        /// does not matter, and MACs are not compared.
        /// </summary>
        private bool testNetworkConfig(network oldNet, network newNet)
        {
            // return true -> config has changed
            if (oldNet == null || oldNet.adapters == null) return true;
            if (newNet == null || newNet.adapters == null) return true;
            if (oldNet.adapters.Count != newNet.adapters.Count) return true;
            if (!oldNet.ssid.Equals(newNet.ssid)) return true;
            foreach (networkInterface oldAdap in oldNet.adapters)
            {
                if (!newNet.adapters.Exists(newAdap => 
                    newAdap.dhcp.ip.Equals(oldAdap.dhcp.ip) &&
                    newAdap.dhcp.name.Equals(oldAdap.dhcp.name) &&
                    newAdap.gateway.ip.Equals(oldAdap.gateway.ip) &&
                    newAdap.gateway.name.Equals(oldAdap.gateway.name))) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs ipconfig getoption with the adapter and option name, trims the reply and parses it
        /// into a NetworkAddress with resolved host names. With no output, or on failure, the
        /// default NetworkAddress is returned.
        /// </summary>
        private NetworkAddress getMacNetworkIP(string adapter, string type)
        {
            // Reads all output
            NetworkAddress netIP = new NetworkAddress();
            StreamReader processStreamReader = null;
            Process Proc = null;
            string cmd = "ipconfig";
            string args = string.Format("getoption {0} {1}", adapter, type);
            try
            {
                Proc = new Process();
                Proc.StartInfo.FileName = cmd;
                Proc.StartInfo.Arguments = args;
                Proc.StartInfo.UseShellExecute = false;
                Proc.StartInfo.RedirectStandardOutput = true;
                Proc.StartInfo.RedirectStandardError = false;
                Proc.Start();
                processStreamReader = Proc.StandardOutput;

                string rsp = Proc.StandardOutput.ReadToEnd();
                Proc.WaitForExit();
                if (!string.IsNullOrEmpty(rsp))
                {
                    string line = rsp.TrimStart(new char[] { ' ' });
                    rsp = line.TrimEnd(new char[] { ' ', '\n' });
                    netIP = new NetworkAddress(rsp);
                    netIP.setHostNames();
                    return netIP;
                }
            }
            catch (Exception ex)
            {
                Log.Error("WSManager: Internal error in process(Mac)", ex.Message);
                // return empty default address ("0.0.0.0")
            }
            finally
            {
                if (Proc != null)
                {
                    Proc.Close();
                }
                if (processStreamReader != null)
                {
                    processStreamReader.Close();
                }
            }
            return netIP;
        }

        /// <summary>
        /// Turns either a DHCP-server address collection or a gateway collection into one
        /// networkValues entry. Addresses are split by family, and the first IPv4 address wins over
        /// any IPv6 one. For IPv4 the MAC is looked up through arp and the first resolved host name
        /// is kept; IPv6 gets only IP and host name. Any other collection type, or one with no v4
        /// or v6 address, yields an empty networkValues.
        /// </summary>
        private networkValues doMakeNetworkSetting(object coll)
        {
            NetworkAddress netIP = new NetworkAddress();
            networkValues netSetting = new networkValues();
            List<System.Net.IPAddress> IPv4 = new List<System.Net.IPAddress>();
            List<System.Net.IPAddress> IPv6 = new List<System.Net.IPAddress>();

            // Exact type checks pick the branch. The caller passes DhcpServerAddresses or
            // GatewayAddresses from an adapter's IP properties.
            if (coll.GetType() == typeof(System.Net.NetworkInformation.IPAddressCollection))
            {
                var matches = ((System.Net.NetworkInformation.IPAddressCollection)coll).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (matches != null) IPv4 = matches.ToList();
                matches = ((System.Net.NetworkInformation.IPAddressCollection)coll).Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                if (matches != null) IPv6 = matches.ToList();
            }
            if (coll.GetType() == typeof(System.Net.NetworkInformation.GatewayIPAddressInformationCollection))
            {
                var gateways = ((System.Net.NetworkInformation.GatewayIPAddressInformationCollection)coll).Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (gateways != null)
                {
                    foreach (var gtw in gateways)
                    {
                        // Gateway entries wrap the address in GatewayIPAddressInformation, so
                        // .Address is unwrapped here to match the DHCP branch.
                        IPv4.Add(gtw.Address);
                    }
                }
                gateways = ((System.Net.NetworkInformation.GatewayIPAddressInformationCollection)coll).Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                if (gateways != null)
                {
                    foreach (var gtw in gateways)
                    {
                        IPv6.Add(gtw.Address);
                    }
                }
            }
            if (IPv4 != null && IPv4.Count() > 0)
            {
                // IP V4 address found, use it
                netIP = new NetworkAddress(IPv4.First());
                netIP.setHostNames();
                netSetting.ip = netIP.getIPs()[0].ToString();
                if (!string.IsNullOrEmpty(netSetting.ip))
                {
                    // Each lookup starts a separate arp process, so an adapter with both a DHCP
                    // server and a gateway can trigger two arp runs.
                    netSetting.mac = getMACofIPAddress(netSetting.ip);
                }
                if (netIP.getHosts().Count() > 0)
                {
                    netSetting.name = netIP.getHosts()[0];
                }
            }
            else if (IPv6 != null && IPv6.Count() > 0)
            { 
                // IP V6 address found, use it
                netIP = new NetworkAddress(IPv6.First());
                netIP.setHostNames();
                netSetting.ip = netIP.getIPs()[0].ToString();
                if (netIP.getHosts().Count() > 0)
                {
                    netSetting.name = netIP.getHosts()[0];
                }
            }
            return netSetting;
        }

        /// <summary>
        /// Rebuilds the address snapshot and decides whether a notification is due. It serves both
        /// as the NetworkAddressChanged handler, on an OS-driven thread, and as a direct call from
        /// WSManagerUpdate. A null sender with null args marks the initial call, which records data
        /// but starts no timer.
        /// </summary>
        private void AddressChangedCallback(object sender, EventArgs e)
        {
            List<string> ipaddr4 = new List<string>();
            List<string> ipaddr6 = new List<string>();
            List<string> DNSSuffix = new List<string>();
            network newNetwork = new network();


            // The SSID is part of the comparison in testNetworkConfig, so switching wireless
            // networks counts as a change even when the addresses stay the same.
            newNetwork.ssid = getWirelessSSID();

            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in adapters)
            {
                Log.Info("Interface:   {0} is {1}", adapter.Name, adapter.OperationalStatus);
                // Only adapters that are up and not of loopback, tunnel or unknown type count.
                // Their unicast addresses go into the flat lists, and their DHCP and gateway data
                // into per-adapter records.
                if ((adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                    (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                    (adapter.NetworkInterfaceType != NetworkInterfaceType.Unknown) &&
                    (adapter.OperationalStatus == OperationalStatus.Up))
                {

                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        // A failure on one address is logged and skipped, so the rest of the
                        // adapter is still scanned.
                        try
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                Log.Info(" IPAddress ........ : {0:x}", ip.Address.ToString());
                                ipaddr4.Add(ip.Address.ToString());
                            }
                            if (ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                Log.Info(" IPAddressV6....... : {0:x}", ip.Address.ToString());
                                ipaddr6.Add(ip.Address.ToString());
                            }

                        }
                        catch (Exception ex)
                        {
                            Log.Info("Interface(ex): {0}, Family: {1}, ex: {2}", adapter.Name, ip.Address.AddressFamily, ex.Message);
                        }
                    }

                    var IPIfaceProp = adapter.GetIPProperties();
                    Log.Info(" DNSSuffix......... : {0}", IPIfaceProp.DnsSuffix);
                    // One suffix is added per counted adapter, in adapter order, including empty
                    // ones.
                    DNSSuffix.Add(IPIfaceProp.DnsSuffix);

                    NetworkAddress netIP = new NetworkAddress();
                    NetworkAddress netGtw = new NetworkAddress();
                    networkInterface NetSetting = new networkInterface();

                    // PhysicalAddress.ToString gives hex digits without separators, the same shape
                    // makeMac produces for DHCP and gateway MACs.
                    NetSetting.mac = adapter.GetPhysicalAddress().ToString();
                    var ipProperties = adapter.GetIPProperties();
                    var dhcpServAddr = ipProperties.DhcpServerAddresses;
                    var gatewayAddr = ipProperties.GatewayAddresses;

                    if (dhcpServAddr.Count() > 0)
                    {
                        // DHCP server found, use it
                        NetSetting.dhcp = doMakeNetworkSetting(dhcpServAddr);
                    }
                    if (gatewayAddr.Count() > 0)
                    { 
                        NetSetting.gateway = doMakeNetworkSetting(gatewayAddr);
                    }

                    // Adapters with neither a DHCP server IP nor a gateway IP are left out of the
                    // network comparison.
                    if (!string.IsNullOrEmpty(NetSetting.dhcp.ip) || !string.IsNullOrEmpty(NetSetting.gateway.ip))
                    {
                        newNetwork.adapters.Add(NetSetting);
                    }
                }
            }

            List<string> ipaddr = new List<string>();

            // With no IPv4 or IPv6 address the list stays empty, which later makes
            // SendWSNotification discard notifications.
            if (ipaddr4.Count > 0 || ipaddr6.Count > 0)
            {
                // Add hostName first
                try
                {
                    IPHostEntry host = null;
                    // The resolved host name goes first, then the IPv4 and then the IPv6
                    // addresses; a DNS failure only drops the name.
                    host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                    if (host != null && !string.IsNullOrEmpty(host.HostName))
                    {
                        ipaddr.Add(host.HostName);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Getting hostname failed", ex);
                }
                ipaddr = ipaddr.Concat(ipaddr4).Concat(ipaddr6).ToList<string>();
            }

            // Locked because the same data is written by the worker thread and by OS event
            // threads.
            lock (_data)
            {
                bool changed = false;
                if (_data.ipAddresses.Count() == ipaddr.Count())
                {
                    bool equal = true;
                    foreach (string tmpIp in ipaddr)
                    {
                        if (!_data.ipAddresses.Contains(tmpIp))
                        {
                            equal = false;
                            break;
                        }
                    }
                    if (!equal) changed = true;
                }
                else
                { 
                    changed = true;
                }
                // Matching address lists still count as changed when adapters, SSID, DHCP or
                // gateway details differ.
                if (!changed) changed = testNetworkConfig(_data.networking, newNetwork);

                // Addresses and suffixes are stored even when nothing changed, so _data always
                // holds the latest scan.
                _data.ipAddresses = ipaddr;
                _data.DNSSuffixes = DNSSuffix;

                // Returning here keeps the old networking record. When the tenant network is not
                // confirmed, the code falls through and restarts the timer even without a change,
                // so periodic Timeout scans keep retrying.
                if (!changed && _data.onTenantNetwork)
                {
                    return;
                }
                _data.networking = newNetwork;
                if (sender == null && e == null)
                {
                    // Called from WSManagerUpdate, no immediate call to send notification
                    return;
                }
                // Marks the coming notification as an IP change; the send happens after the
                // hysteresis delay, on the worker thread.
                hystRestart(true);
            }
        }

        // Power mode events come from Windows' SystemEvents, which only Windows has.
        private void powerModeEvents(bool subscribe)
        {
            // Returns before touching SystemEvents on other platforms, so both subscribe and
            // unsubscribe do nothing there.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            if (subscribe)
                Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(PowerModeCallback);
            else
                Microsoft.Win32.SystemEvents.PowerModeChanged -= new PowerModeChangedEventHandler(PowerModeCallback);
        }

        private void PowerModeCallback(object sender, PowerModeChangedEventArgs e)
        {
            // Only StatusChange, such as mains being plugged in or removed, is handled; suspend
            // and resume modes are ignored.
            if (e.Mode == PowerModes.StatusChange)
            {
                lock (_data)
                {
                    // Set power state in WS data from the power line if laptop
                    if (_data.type == WSData.WSType.LAPTOP)
                    {
                        bool onPowerLine, hasBattery;
                        Win32Utils.GetPowerStatus(out onPowerLine, out hasBattery);
                        _data.powerState = onPowerLine ? WSData.PowerState.POWER : WSData.PowerState.BATTERY;
                    }
                }
                // Restarts the debounce without setting the IP flag, but a flag already set by an
                // address change in the same window is kept.
                hystRestart(false);
            }
        }

        /// <summary>
        /// Try find some known clients (servers or own printers) in arbitrary config file, ping all found IPs and check OS on those that responds
        /// </summary>
        /// <returns>False if not found on tenant network</returns>
        private bool testLocation()
        {
            bool onTenantNetwork = false;
            List<string> IPs;
            try
            {
                IPs = ConfigInformation.ConfigInfoUtils.getServerIPList();
                IPs = IPs.Concat(PrinterInformation.PrinterInfoUtils.getPrinterIPList()).ToList();
                if (IPs.Count == 0) return onTenantNetwork;
                // Candidates are server IPs followed by printer IPs, capped at the first 10 of
                // that combined list.
                if (IPs.Count() > 10) IPs = IPs.GetRange(0, 10);

                Pinger pc = new Pinger();
                Dictionary<string, DefaultValues.ErrorCodes> result = pc.doPing(IPs, false, 1500, 10);
                int found = result.Count(i => i.Value == DefaultValues.ErrorCodes.OK);
                bool found2 = false;
                if (found > 0)
                {
                    foreach (KeyValuePair<string, DefaultValues.ErrorCodes> ip in result)
                    {
                        if (ip.Value == DefaultValues.ErrorCodes.OK)
                        { 
                            // Yes, we have found something
                            // Now check if it is a PIX printer
                            var prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfoByIP(ip.Key);
                            // Reachability alone is not enough. A reachable IP only counts if it
                            // has a printer record whose queried MAC matches a known printer, so
                            // reachable servers without a printer record are skipped here.
                            if (prt == null)
                            {
                                Log.Debug("WSManager: testLocation, prt == null");
                                continue;
                            }
                            var address = NetworkAddress.Parse(prt.ipAddress, false);
                            if (address == null || address.getIPs().Count() == 0)
                            {
                                Log.Debug("WSManager: testLocation, ip == {0}", address);
                                continue;
                            }

                            // Asks the device itself for its MAC; the answer is keyed by the
                            // CollectData name checked below.
                            DeviceManagement.DeviceQuery deviceQuery = new DeviceManagement.DeviceQuery(address.getIPs()[0],
                                                                                                        prt.manufacturer,
                                                                                                        false,
                                                                                                        prt.snmpPort,
                                                                                                        2000,
                                                                                                        1,
                                                                                                        null);
                            Dictionary<string, string> retval = deviceQuery.doDeviceQuery("GET_MAC");                   
                            if (retval.ContainsKey(DeviceManagement.CollectData.PRINTER_MAC_ADDRESS.ToString()))
                            {
                                string prtMAC = retval[DeviceManagement.CollectData.PRINTER_MAC_ADDRESS.ToString()];
                                var printer = PrinterInformation.PrinterInfoUtils.GetPrinterInfoByMAC(prtMAC);
                                if (printer != null)
                                {
                                    onTenantNetwork = true;
                                    found2 = true;
                                    // Stops at the first confirmed printer.
                                    break;
                                }
                            }
                        }
                    }
                }
                if (!found2 || found == 0)
                {
                    onTenantNetwork = false;
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a failing config read or device query, leaves the result
                // false.
                Log.Debug("WSManager: Exception in testLocation", e);
            }
            return onTenantNetwork;
        }

        /// <summary>
        /// Creates the workstation resource by POSTing the serialized _data with a user access
        /// token. OK, Created and Conflict are all treated as success: the reply's onTenantNetwork
        /// is adopted, the HAL self link becomes the WS id and the optional px:network link the
        /// network id. Both are stored in the registry, and then a client RF is requested. The
        /// response is returned in every case; parse failures are only logged.
        /// </summary>
        private ServerCommunication.ServerComm.srvResponse createWS()
        {
            Log.Info("WSManager: Create WS resource");
            string userAT = PixAuthenticationHandler.PixAuthHandler.getAnyUserAT();
            string json;
            lock(_data)
            {
                _data.onTenantNetwork = true;   // We only call this if username and password works
                json = JsonConvert.SerializeObject(_data);
                // Reset right after serializing, so only the payload carries true. _data keeps
                // false until a successful reply supplies the server's value.
                _data.onTenantNetwork = false;
            }

            ServerCommunication.ServerComm.srvResponse srvRsp = ServerCommunication.ServerComm.srvComm(DefaultValues.WSURL, false, true, userAT, json, true, "POST", false);
            if (srvRsp.StatusCode == HttpStatusCode.OK || srvRsp.StatusCode == HttpStatusCode.Created || srvRsp.StatusCode == HttpStatusCode.Conflict)
            {
                WSDataResponse dataRsp = null;
                try
                {
                    dataRsp = JsonConvert.DeserializeObject<WSDataResponse>(srvRsp.JSON);
                    lock(_data)
                    {
                        _data.onTenantNetwork = dataRsp.onTenantNetwork;
                    }

                    HalJsonParser cParser = new HalJsonParser();
                    RootResourceObject cRoot = cParser.ParseResource(srvRsp.JSON);
                    // Throws if the reply has no self link; that lands in the catch, leaving the
                    // registry unchanged.
                    string WSId = cRoot.Links["self"].First().Href.ToString();
                    // Stays empty when the reply has no px:network link, and that empty value is
                    // then stored.
                    string networkId = string.Empty;
                    if (cRoot.Links.ContainsKey("px:network"))
                    {
                        networkId = cRoot.Links["px:network"].First().Href.ToString();
                    }
                    Log.Info("WSManager: Network set to: {0}, onTenantNetwork = {1}", DefaultValues.getResourceID(networkId), dataRsp.onTenantNetwork);
                    DefaultValues.setWSAndNetworkinRegistry(WSId, networkId);
                    StatisticalManager.StatMgr.setWSId(WSId);

                    if (!ServerCommunication.ServerComm.srvGetClientRF())
                    {
                        Log.Error("WSManager: Not able to create client RF");
                    }
                }
                catch (Exception e)
                {
                    Log.Error("WSManager: Error parsing WS resource from Server: {0} \n {1}", e.Message, srvRsp.JSON);
                    return srvRsp;
                }
            }
            return srvRsp;
        }

        /// <summary>
        /// Sends one notification. It is skipped when no IP is known; otherwise tenant presence may
        /// be re-tested, an existing WS resource is PATCHed, and a missing id leads to createWS.
        /// </summary>
        private void SendWSNotification(WSEvent evt)
        {
            ServerCommunication.ServerComm.srvResponse srvRsp = null;
            string patchJson = string.Empty;

            lock (_data)
            {
                // An empty list means the last scan found no IPv4 or IPv6 address.
                if (_data.ipAddresses.Count() == 0)
                {
                    // Not even IP addr, discard notification
                    return;
                }
            }

            // testLocation pings hosts and queries devices, so it runs only for an IP change or
            // while tenant presence is unconfirmed.
            if (evt.newIPConfig || !_data.onTenantNetwork)
            {
                _data.onTenantNetwork = testLocation();
            }
            // Example: a notification without an IP change, made off the tenant network with a
            // stored WS id after an earlier successful PATCH, returns here. The first send after
            // start is not skipped here, since haveWeSentUpdate starts false.
            if (!evt.newIPConfig && !_data.onTenantNetwork)
            {
                Log.Info("WSManager: No new IP for WS, and OnTenantNetwork is false");
                if (!string.IsNullOrEmpty(DefaultValues.WSId) && haveWeSentUpdate)
                {
                    // Not on tenant network and no endpoint moement, do nothing until we actually have any physical printers or a new network
                    return;
                }
            }

            lock (_data)
            {
                // The client version is refreshed before every send.
                _data.clientVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion;
                if (!string.IsNullOrEmpty(DefaultValues.WSId))
                {
                    // Patch JSON is built only for an existing resource; createWS serializes the
                    // whole _data itself.
                    patchJson = WSData.WSDataPatchJSON(_data);
                }
            }
            if (!string.IsNullOrEmpty(DefaultValues.WSId))
            {
                Log.Info("WSManager: Update WS resource: newConfig: {0}, onNetwork: {1}", evt.newIPConfig, _data.onTenantNetwork);
                srvRsp = ServerCommunication.ServerComm.srvComm(DefaultValues.WSId, false, false, string.Empty, patchJson, true, "PATCH", false);
                // Statuses other than OK, NotFound and Forbidden get no handling here and only
                // reach the error log below.
                switch (srvRsp.StatusCode)
                {
                    case HttpStatusCode.OK:
                        WSDataResponse dataRsp = null;
                        // Only an OK reply marks haveWeSentUpdate. The server's onTenantNetwork
                        // then replaces the value that testLocation set.
                        haveWeSentUpdate = true;
                        try
                        {
                            dataRsp = JsonConvert.DeserializeObject<WSDataResponse>(srvRsp.JSON);
                            lock(_data)
                            {
                                _data.onTenantNetwork = dataRsp.onTenantNetwork;
                            }

                            HalJsonParser cParser = new HalJsonParser();
                            RootResourceObject cRoot = cParser.ParseResource(srvRsp.JSON);
                            string WSId = cRoot.Links["self"].First().Href.ToString();
                            string networkId = string.Empty;
                            if (cRoot.Links.ContainsKey("px:network"))
                            {
                                networkId = cRoot.Links["px:network"].First().Href.ToString();
                            }
                            // On a difference from the stored network id, the registry keeps the
                            // WS id, takes the new network id, and then the printer list is
                            // refreshed.
                            if (!DefaultValues.WSNetwork.Equals(networkId))
                            {
                                // New Network
                                Log.Info("WSManager: Network has changed. old: {0}, new: {1}, onTenantNetwork = {2}", DefaultValues.getResourceID(DefaultValues.WSNetwork), DefaultValues.getResourceID(networkId), dataRsp.onTenantNetwork);
                                DefaultValues.setWSAndNetworkinRegistry(DefaultValues.WSId, networkId);
                                if (cfg != null)
                                {
                                    // Restart everything with new credentials
                                    cfg.updatePrinterList();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("WSManager: Error parsing WS resource from Server: {0} \n {1}", e.Message, srvRsp.JSON);
                        }
                        break;

                    case HttpStatusCode.NotFound:
                        // Well, we need to made a new one then
                        Log.Error("WSManager: WS resource NOT found, clear registry");
                        // The ids are cleared before createWS, so a failed create leaves no stale
                        // id and the next send tries to create again.
                        DefaultValues.setWSAndNetworkinRegistry(string.Empty, string.Empty);
                        srvRsp = createWS();
                        break;

                    case HttpStatusCode.Forbidden:
                        // Maybe we have a new RF?
                        if (!ServerCommunication.ServerComm.srvGetClientRF())
                        {
                            break;
                        }
                        // Try update WS again
                        srvRsp = ServerCommunication.ServerComm.srvComm(DefaultValues.WSId, false, false, string.Empty, patchJson, true, "PATCH", false);
                        break;
                }
            }
            else
            {
                srvRsp = createWS();
            }

            if(srvRsp.StatusCode != HttpStatusCode.OK && srvRsp.StatusCode != HttpStatusCode.Created)
            {
                Log.Error("WSManager: Not able to create/update WS resource, cc: {0}", srvRsp.StatusCode);
            }
        }

        /// <summary>
        /// Handles WSNewNetwork events that carry a network id. An empty id is rejected. Only a
        /// different id updates the registry, refreshes the printer list and adopts the event's
        /// onTenantNetwork; with the same id the tenant flag is left as it is.
        /// </summary>
        private void WSManagerNewNetwork(WSEvent evt)
        {
            if (string.IsNullOrEmpty(evt.networkId))
            {
                Log.Error("WSManager: Network ID not correct");
                return;
            }
            if (!DefaultValues.WSNetwork.Equals(evt.networkId))
            {
                // New Network
                Log.Info("WSManager: Network has changed(s). old: {0}, new: {1}, onTenantNetwork = {2}", DefaultValues.getResourceID(DefaultValues.WSNetwork), DefaultValues.getResourceID(evt.networkId), evt.onTenantNetwork);
                DefaultValues.setWSAndNetworkinRegistry(DefaultValues.WSId, evt.networkId);
                if (cfg != null)
                {
                    // Restart everything with new credentials
                    cfg.updatePrinterList();
                }
                lock (_data)
                {
                    _data.onTenantNetwork = evt.onTenantNetwork;
                }
            }
        }

        /// <summary>
        /// Checks the stored WS resource with a GET using a user access token. OK and the server
        /// errors 500 and 503 keep the resource, and 403 is only logged. A 404, any other status,
        /// or a missing id leads to createWS, whose response is returned instead. Runs on the
        /// caller's thread, not through the event queue.
        /// </summary>
        public ServerCommunication.ServerComm.srvResponse testWS()
        {
            ServerCommunication.ServerComm.srvResponse srvRsp = null;
            string userAT = PixAuthenticationHandler.PixAuthHandler.getAnyUserAT();

            if (!string.IsNullOrEmpty(DefaultValues.WSId))
            {
                // We have a WS, so see if it is still there
                Log.Info("WSManager: test WS resource");
                srvRsp = ServerCommunication.ServerComm.srvComm(DefaultValues.WSId, false, true, userAT, string.Empty, true, "GET", false);
                Log.Info("WSManager: test WS resource rsp: {0}", srvRsp.StatusCode);
                switch (srvRsp.StatusCode)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.InternalServerError:
                    case HttpStatusCode.ServiceUnavailable:
                        // Access OK, our wars done
                        break;
                    case HttpStatusCode.Forbidden:
                        // Should not happen
                        Log.Error("WSManager: WS resource access not allowed. Should not happen");
                        break;
                    case HttpStatusCode.NotFound:
                        // Well, we need to made a new one then
                        Log.Error("WSManager: WS resource NOT found, try create a new WS");
                        return createWS();

                    default:
                        Log.Error("WSManager: WS resource access error. Try create a new WS");
                        return createWS();
                }
            }
            else
            {
                // We have no WS, so create one
                srvRsp = createWS();
            }

            return srvRsp;
        }
       
        /// <summary>
        /// Timer hysteresis handling
        /// </summary>
        /// <param name="ipChanged">true == ip changed</param>
        private void hystRestart(bool ipChanged = false)
        {
            // Save IP changed flag
            if (ipChanged)
            {
                hystIPChanged = ipChanged;
            }
            // Stop followed by Start restarts the full window, so the notification fires 10 s
            // after the last change. Changes at 0 s and 4 s give one send at about 14 s, with the
            // IP flag set if either was an address change.
            hystTimer.Stop();
            hystTimer.Interval = hystTimeout;
            hystTimer.Start();
            Log.Debug("WSManager: Restart hyst timer");
        }

        private void hystTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread and only queues the event carrying the flag collected over
            // the window, then clears the flag for the next window.
            Log.Debug("WSManager: Hyst timeout, ipChanged: {0}", hystIPChanged);
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSSendNotification, hystIPChanged));
            hystIPChanged = false;
        }

        private void TimeEvent(Object source, ElapsedEventArgs e)
        {
            // Make sure to avoid overflow
            if (!timeoutActive)
            {
                timeoutActive = true;
                EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.Timeout));
            }
        }

        public void updateWS()
        {
            // Queues a notification without an IP-change flag; it is sent later, on the worker
            // thread.
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSSendNotification));
        }

        public DefaultValues.ErrorCodes setNetwork(string networkId, bool onTenantNetwork)
        {
            // Rejects an empty id. Otherwise the method queues a notification and returns OK at
            // once, before any server exchange, so OK does not mean the server accepted anything.
            if (string.IsNullOrEmpty(networkId))
            {
                Log.Error("WSManager: Network ID not correct");
                return DefaultValues.ErrorCodes.INVALID_PARAMETERS;
            }
            // Just fire away and send notification that this is off-tenant network
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSSendNotification));

            return DefaultValues.ErrorCodes.OK;
        }

        public void proxyState(bool connected)
        {
            // Records proxy connectivity and queues a notification only when the value actually
            // changes; repeated calls with the same state do nothing.
            lock (_data)
            {
                if (_data.proxy == connected) return;
                _data.proxy = connected;
            }
            EvtQ.EnqEvent(new WSEvent(WSEvent.WSEventID.WSSendNotification));
        }

        public bool isServer()
        {
            // type is set in WSManagerInit and not changed elsewhere in this class, so the answer
            // is fixed after construction.
            return _data.type == WSData.WSType.SERVER;
        }

        /*
        * Spawn WSManagerThread
        */
        public void Start()
        {
            Log.Info("Starting WS Manager");
            // Each call creates and starts a new worker thread running WSManagerRun.
            WSManagerThread = new System.Threading.Thread(WSManagerRun);
            WSManagerThread.Name = "WSManager Thread";
            WSManagerThread.Start();
        }

        /*
        * Stop WSManagerThread
        */
        public void Stop()
        {
            Log.Info("Stopping WS Manager");
            // The loop ends after its current dequeue returns; the worker thread then removes its
            // own event subscriptions and stops both timers.
            running = false;
            // The queue is disposed here on the caller's thread, while the rest of the cleanup
            // runs later on the worker thread.
            EvtQ.Dispose(true);
        }
    }
}
