/*
 * Builds the list of installed Windows print queues that can be tied to a network address.
 * findWindowsPrinters groups every queue by lower-cased server name in Servers, lists each
 * server's ports, and joins queues to ports by port name. The address source depends on the port
 * monitor: standard and HP TCP/IP ports go through Winspool.getIPAdress, WSD ports through device
 * entries in the registry (getWSDIPAdress), and Internet ports through the host in the port URL.
 * Queues with an unhandled monitor, no resolvable IP or no driver are dropped before the list is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using PrinterInformation;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using InstallerUtils;
using System.Threading;
using NetworkUtils;

namespace Windowsspool
{
    public class WindowsPrinters
    {
        public enum DiscoverMethod
        {
            TCP = 1,
            WSD = 2,
            IPP = 3
        }
        
        /// <summary>
        /// Per-server bucket, so queues are matched only against ports from their own server.
        /// </summary>
        public class srvPrtPort
        {
            public List<PrinterInfo> prts;
            public List<Winspool.PORT_INFO_2W> ports;
            public srvPrtPort()
            {
                prts = new List<PrinterInfo>();
                ports = new List<Winspool.PORT_INFO_2W>();
            }
        }
        /// <summary>
        /// Keyed by lower-cased server name. Filled anew on each findWindowsPrinters call.
        /// </summary>
        private Dictionary<String, srvPrtPort> Servers = new Dictionary<string, srvPrtPort>();

        public List<NetworkPrinter> findWindowsPrinters()
        {
            List<NetworkPrinter> df = new List<NetworkPrinter>();
            // Cleared first so queues from an earlier call on this instance are not counted twice.
            Servers.Clear();
            String defPrinter = Winspool.getDefaultPrinter();
            List<PrinterInfo> pinfoArr = PrinterInfoUtils.getAllPrinters(false);
            if (pinfoArr != null)
            {
                foreach (PrinterInfo prt in pinfoArr)
                {
                    // Lower-casing merges "\\SRV" and "\\srv" into one entry. That key is also the
                    // server passed to EnumPorts.
                    string serverName = prt.serverName.ToLower();
                    if (!Servers.ContainsKey(serverName))
                    {
                        srvPrtPort srv = new srvPrtPort();
                        Servers[serverName] = srv;
                    }
                    Servers[serverName].prts.Add(prt);
                }
            }

            foreach (KeyValuePair<String, srvPrtPort> s in Servers)
            {
                try
                {
                    // If port enumeration throws, that server keeps an empty port list, so none of
                    // its queues produce entries.
                    Winspool.PORT_INFO_2W[] pInfoArr = Winspool.EnumPorts(s.Key);
                    if (pInfoArr != null)
                    {
                        foreach (Winspool.PORT_INFO_2W pinf in pInfoArr)
                        {
                            s.Value.ports.Add(pinf);
                        }
                    }
                }
                catch
                {
                    continue;
                }
            }

            foreach (KeyValuePair<string, srvPrtPort> x in Servers)
            {
                foreach (PrinterInfo y in x.Value.prts)
                {
                    foreach (Winspool.PORT_INFO_2W p in x.Value.ports)
                    {
                        // Port names must match exactly, including case.
                        if (y.portName.Equals(p.pPortName))
                        {
                            NetworkPrinter netPrt = new NetworkPrinter();
                            // Each entry starts discarded with an empty address. Only a handled
                            // monitor clears the flag.
                            netPrt.discard = true;
                            netPrt.address = new NetworkAddress();
                            netPrt.name = y.name;
                            netPrt.location = y.location;
                            netPrt.portName = p.pPortName;
                            netPrt.serverName = y.serverName;
                            netPrt.model = String.Empty;
                            netPrt.shareName = String.Empty;

                            if (y.driverInfo.Count() > 0)
                            {
                                // The first driver of the first driver-info entry is taken as the
                                // queue's driver.
                                netPrt.driverName = y.driverInfo[0].Drivers[0].name;
                            }
                            // Default status is an exact string match against the name Winspool
                            // reports as default.
                            if (y.name.Equals(defPrinter))
                            {
                                netPrt.isDefaultPrinter = true;
                            }
                            else
                            {
                                netPrt.isDefaultPrinter = false;
                            }

                            // Standard TCP/IP ports: if getIPAdress or Parse throws, the error is
                            // swallowed and the entry stays discarded.
                            if (p.pMonitorName == "TCPMON.DLL")
                            {
                                string ipAdress = null;
                                try
                                {
                                    ipAdress = Winspool.getIPAdress(y.serverName, p.pPortName);
                                    netPrt.address = NetworkAddress.Parse(ipAdress);
                                    netPrt.discard = false;
                                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Port name: {1}, IP: {2}", netPrt.name, p.pPortName, netPrt.address.ToString(false));
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // The HP TCP/IP monitor is handled exactly like the standard one.
                            if (p.pMonitorName == "HPTCPMON.DLL")
                            {
                                string ipAdress = null;
                                try
                                {
                                    ipAdress = Winspool.getIPAdress(y.serverName, p.pPortName);
                                    netPrt.address = NetworkAddress.Parse(ipAdress);
                                    netPrt.discard = false;
                                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Port name: {1}, IP: {2}", netPrt.name, p.pPortName, netPrt.address.ToString(false));
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Unlike the TCP branches this is not wrapped in try. getWSDIPAdress
                            // returns an empty string when a registry step is missing, and such an
                            // entry is later removed by the no-IP check.
                            if (p.pMonitorName == "WSD Port Monitor")
                            {
                                netPrt.address = NetworkAddress.Parse(getWSDIPAdress(y.name));
                                netPrt.discard = false;
                                SimpleLog.Log.Debug("WindowPrinters: Name: {0}, WSD Port name: {1}, IP: {2}", netPrt.name, p.pPortName, netPrt.address.ToString(false));
                            }

                            if (p.pMonitorName == "Internet Port")
                            {
                                if (p.pPortName.Contains("localhost"))
                                {
                                    netPrt.address = new NetworkAddress("127.0.0.1");
                                }
                                else
                                {
                                    string[] strPort = p.pPortName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                                    if (strPort.Count() > 1)
                                    {
                                        netPrt.address = NetworkAddress.Parse(strPort[1].Split(new char[] { ':' }).First());
                                    }
                                }
                                netPrt.discard = false;
                                SimpleLog.Log.Debug("WindowPrinters: Name: {0}, IPP Port name: {1}, IP: {2}", netPrt.name, p.pPortName, netPrt.address.ToString(false));
                            }

                            df.Add(netPrt);
                        }
                    }
                }
            }
            // The first filter drops entries whose monitor was not handled or whose address lookup
            // failed. The loop then marks entries with no IPs or no driver, and a second filter
            // removes them.
            df = df.FindAll(x => x.discard == false);
            foreach(NetworkPrinter x in df)
            {
                if (x.address.getIPs().Count() == 0)
                {
                    x.discard = true;
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Discard, NO IPs found", x.name);
                    continue;
                }
                if (String.IsNullOrEmpty(x.driverName))
                {
                    x.discard = true;
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Discard, NO drivers found", x.name);
                    continue;
                }
            }
            df = df.FindAll(x => x.discard == false);

            return df;
        }

        /// <summary>
        /// Get the IP address of a WSD printer from its device entries in the registry
        /// </summary>
        /// <returns>IP address as string</returns>
        private string getWSDIPAdress(string prtName)
        {
            // Each registry lookup in the chain below returns this empty string when its key or
            // value is missing.
            string ipAdress = string.Empty;


            // FIND registry HKLM/SYSTEM/CurrentControlSet/Control/Print/Printers/(printer name)
            // QueueInstanceId

            string regKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", prtName);

            RegistryKey keyA = Registry.LocalMachine.OpenSubKey(regKeyPath, false);
            if (keyA == null)
            {
                return ipAdress;
            }

            // QueueInstanceId links the queue's key to its software-device entry under PRINTENUM.
            string queueInstanceId = (string)keyA.GetValue("QueueInstanceId");
            keyA.Close();
            if (String.IsNullOrEmpty(queueInstanceId))
            {
                return ipAdress;
            }

            // FIND registry HKLM/SYSTEM/CurrentControlSet/Enum/SWD/PRINTENUM/(QueueInstanceId)
            // ContainerID

            regKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM\{0}", queueInstanceId);
            keyA = Registry.LocalMachine.OpenSubKey(regKeyPath, false);
            if (keyA == null)
            {
                return ipAdress;
            }
            string containerId = (string)keyA.GetValue("ContainerID");
            keyA.Close();
            // The length check guards the Substring calls below, which strip the first and last
            // characters. For example "{ab-12}" becomes "ab-12".
            if (String.IsNullOrEmpty(containerId) || containerId.Length < 3)
            {
                return ipAdress;
            }

            // FIND registry HKLM/SYSTEM/CurrentControlSet/Enum/SWD/DAFWSDProvider/(ContainerID)
            // LocationInformation

            string uuid = string.Format("urn:uuid:{0}", containerId.Substring(1, containerId.Length - 2));
            // The WSD provider key is looked up under two name forms: "urn:uuid:..." first, then
            // "uuid:...".
            string uuidFormat2 = string.Format("uuid:{0}", containerId.Substring(1, containerId.Length - 2));
            regKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\{0}", uuid);
            keyA = Registry.LocalMachine.OpenSubKey(regKeyPath, false);
            if (keyA == null)
            {
                regKeyPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\{0}", uuidFormat2);
                keyA = Registry.LocalMachine.OpenSubKey(regKeyPath, false);
            }
            if (keyA == null)
            {
                return ipAdress;
            }

            string url = (string)keyA.GetValue("LocationInformation");
            if (String.IsNullOrEmpty(url))
            {
                return ipAdress;
            }

            SimpleLog.Log.Debug("WindowPrinters: getWSDIPAdress, location: {0}", url);

            if (!url.ToLower().StartsWith("http://"))
            {
                return String.Empty;
            }

            try
            {
                Uri tmp = new Uri(url);
                ipAdress = tmp.Host;
            }
            catch (Exception ex)
            {
                // If the URL cannot be parsed, the error is logged and the empty string is
                // returned.
                SimpleLog.Log.Error("WindowPrinters: getWSDIPAdress, ex: {0}", ex.Message);
            }
            return ipAdress;

        }
    }
}
