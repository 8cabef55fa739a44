/*
 * Discovers network printers. The scan collects the machine's Windows printers, derives IPv4
 * subnets from the network adapters, found printers and configured printer addresses, pings up to
 * 512 hosts per subnet, and queries each responding host over SNMP. The SNMP answers are merged
 * into the Windows printer list by address, duplicates are removed, and the result is serialized
 * to JSON together with the Active Directory information. probeMain runs all of this on a
 * BackgroundWorker and reports through the supplied progress and result callbacks, so it returns
 * before the scan finishes. Intermediate lists live in instance fields, plus one static printer
 * list shared by all Probe instances.
 */
using AdsInformation;
using CaptionInformation;
using DeviceManagement;
using InstallerUtils;
using IPPSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ZalneRen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Windowsspool;
using PrinterInformation;
using NetworkUtils;

namespace ZalnoNix
{ 
    /// <summary>
    /// Main Class of ZalnoNix
    /// </summary>
    public class Probe
    {
        private Thread _ServiceThread;
        /// <summary>
        /// Guards the instances counter, which SNMP workers decrement from their completion
        /// handlers while doSNMP increments and polls it.
        /// </summary>
        private object @lock = new object();

        /// <summary>
        /// Number of SNMP workers started and not yet completed; doSNMP uses it to hold concurrency
        /// near 20 and to wait for the last worker.
        /// </summary>
        private int instances;
        /// <summary>
        /// Ping timeout in milliseconds, passed unchanged with ttl to every Pinger.doPing call.
        /// </summary>
        private int timeOut = 1500;
        private int ttl = 16;
        private int result;

        string taskID;
        /// <summary>
        /// Result callback taking the task ID, an error code and the JSON result, which is empty
        /// when the scan threw.
        /// </summary>
        private Func<string, ZalneRen.DefaultValues.ErrorCodes, string, bool> taskCB;
        /// <summary>
        /// Progress callback taking the task ID, a phase key, the current step and the total number
        /// of steps.
        /// </summary>
        private Func<string, string, int, int, bool> taskProgress;

        Dictionary<string, NetworkAdapter> adapters;
        List<AdsInfo> ad;
        /// <summary>
        /// Static, so every Probe instance reads and replaces the same list; each scan assigns a
        /// fresh list before ProbeService runs.
        /// </summary>
        static List<NetworkPrinter> printers;
        List<IPAddress> ippPrts;
        List<IPAddress> ippsPrts;
        List<snmpPrt> snmpPrts;
        /// <summary>
        /// Addresses that answered a ping in the current scan; doPing clears and refills it, and
        /// doSNMP queries exactly these.
        /// </summary>
        List<string> pingedIP;
        public DeviceManager DevManager = null;

        /// <summary>
        /// Looks up the translated text for the key, with args filling its placeholders.
        /// </summary>
        private string EN(string key, params string[] args)
        {
            return LanguageManager.GetTranslation(key, args);
        }

        /// <summary>
        /// Default Constructor
        /// </summary> 
        public Probe()
        {
        }

        /// <summary>
        /// Starts the scan on a BackgroundWorker and returns at once. The caller gets the outcome
        /// only through _result: OK with the JSON string, or EXCEPTION with an empty string when
        /// the scan threw.
        /// </summary>
        public void probeMain(string _taskID, DeviceManager _DevManager, Func<string, string, int, int, bool> _progress, Func<string, DefaultValues.ErrorCodes, string, bool> _result)
        {
            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            SimpleLog.Log.Info("                  ZalnoNix starting");
            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            this.taskID = _taskID;
            this.DevManager = _DevManager;
            this.taskCB = _result;
            this.taskProgress = _progress;
            BackgroundWorker _scanWorker = new BackgroundWorker();
            _scanWorker.WorkerReportsProgress = false;
            _scanWorker.WorkerSupportsCancellation = false;
            _scanWorker.DoWork += new DoWorkEventHandler(
                delegate (object sender, DoWorkEventArgs eventArgs)
                {
                    // Scan state is rebuilt for each run, so an earlier run on this instance
                    // leaves nothing behind in these lists.
                    this.adapters = new Dictionary<string, NetworkAdapter>();
                    this.ad = AdsInfoUtils.getAds();
                    Probe.printers = new List<NetworkPrinter>();
                    this.snmpPrts = new List<snmpPrt>();
                    this.pingedIP = new List<string>();
                    // ProbeService rethrows its exceptions, so they arrive in RunWorkerCompleted
                    // as e.Error instead of as a result.
                    eventArgs.Result = ProbeService();
                }
            );
            _scanWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                delegate (object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
                {
                    if (e.Error != null)
                    {
                        SimpleLog.Log.Error("DeviceManager(info) exited with an Exception", e.Error);
                        taskCB(this.taskID, DefaultValues.ErrorCodes.EXCEPTION, string.Empty);
                    }
                    else
                    {
                        string outData;
                        // Result holds the JSON string returned by ProbeService.
                        outData = (string)e.Result;
                        //receive the printer details in JSON format after success
                        if (this.taskCB != null)
                        {
                            this.taskCB(this.taskID, DefaultValues.ErrorCodes.OK, outData);
                        }
                    }
                }
            );
            _scanWorker.RunWorkerAsync();
            SimpleLog.Log.Debug("Probe Main exit");
        }

        /// <summary>
        /// ZalnoNix Service Method
        /// </summary>
        private string ProbeService()
        {
            string retVal = string.Empty;

            SimpleLog.Log.Debug("Probe service started");

            try
            {
                // The steps depend on this order. The Windows printers feed both the subnet list
                // and the final merge, the pinged addresses feed SNMP, and the SNMP records are
                // merged last.
                WindowsPrinters _prts = new WindowsPrinters();
                Probe.printers = _prts.findWindowsPrinters();
                // Printers with no address, or with one equal to IPAddress.Loopback, are dropped
                // here, so findIPsToPing and mergePrts can call members of address directly.
                printers = printers.FindAll(p => p.address != null && !p.address.Equals(IPAddress.Loopback));   // Filter printers without address or on loopback
                doShowADInfo();
                adapters = UniversalNetworkInterface.getNetworkAdapters();
                // Subnets come from adapters, found printers and configured printer addresses; see
                // findIPsToPing.
                IPAndSubnet[] baseIPs = findIPsToPing(adapters, Probe.printers);
                doPing(baseIPs);
                snmpPrts = doSNMP(pingedIP);
                retVal = doAnalyze(Probe.printers, snmpPrts, ippPrts, ippsPrts);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("Probe service exception", e);          // Log it
                // Logged and rethrown so the worker's completion handler reports EXCEPTION to the
                // caller.
                throw;
            }

            SimpleLog.Log.Debug("Probe service stopped");
            return retVal;
        }

        /// <summary>
        /// ZalnoNix Test Pinging
        /// </summary>
        /// <param name="baseIPs">The subnets to ping</param>
        private void doPing(IPAndSubnet[] baseIPs)
        {
            Stopwatch sw = new Stopwatch();
            // Results from the async ping
            Dictionary<string, DefaultValues.ErrorCodes> results = new Dictionary<string, DefaultValues.ErrorCodes>();
            // Ips to ping
            List<string> ips = new List<string>();

            sw = Stopwatch.StartNew();
            // Cleared so a repeated call does not keep addresses from an earlier scan.
            pingedIP.Clear();

            SimpleLog.Log.Debug("Probe: Pinging {0} subnets", baseIPs.Length);
            for (int i = 0; i < baseIPs.Count(); i++)
            {
                SimpleLog.Log.Info("Probe[{0}]: Address: {1} - {2}", i, baseIPs[i].baseIP.ToString(), baseIPs[i].subnetSize);
            }

            for (int i = 0; i < baseIPs.Count(); i++) // Build pings for each 
            {
                IPAndSubnet subnet = baseIPs[i];

                if (taskProgress != null)
                {
                    // Progress counts subnets: it reports step i of the total before subnet i is
                    // pinged.
                    taskProgress(this.taskID, "DISCOVERY_NETWORK", i, baseIPs.Count());
                }
                try
                {
                    SimpleLog.Log.Info("Probe: Pinging IpAddresses: {0} - {1}", subnet.baseIP.ToString(), subnet.subnetSize);
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("Probe: {0}", e);
                }
                // At most 512 addresses are pinged per subnet, starting at the base IP; a
                // subnetSize of 65536 still covers only the first 512.
                int rest = subnet.subnetSize > 512 ? 512 : subnet.subnetSize;
                int count = 0;

                int baseIPBin = IPAddress.NetworkToHostOrder((int)subnet.baseIP.Address);
                while (rest > 0)
                {
                    results.Clear();
                    ips.Clear();
                    // Addresses are pinged in batches of at most 255; for subnetSize 512 the
                    // batches are 255, 255 and 2.
                    if (rest > 256 - 1)
                    {
                        count = 255;
                        rest -= 255;
                    }
                    else
                    {
                        count = rest;
                        rest = 0;
                    }

                    for (int j = 0; j < count; j++)
                    {
                        // Converts back to network order and masks to the unsigned 32-bit range
                        // the IPAddress(long) constructor expects, so a negative int does not
                        // widen to a negative long.
                        long hostPart = IPAddress.NetworkToHostOrder(baseIPBin) & 0xffffffff;
                        IPAddress ip = new IPAddress(hostPart);
                        ips.Add(ip.ToString());
                        baseIPBin++;
                    }
                    Pinger _pinger = new Pinger();
                    // Every key in the returned dictionary is recorded as an active address,
                    // whatever error code it carries.
                    results = _pinger.doPing(ips, true, timeOut, ttl);
                    foreach (KeyValuePair<string, DefaultValues.ErrorCodes> result in results)
                    {
                        SimpleLog.Log.Info("Probe: Active IP {0}", result.Key);
                        pingedIP.Add(result.Key);
                    }
                }
            }
            if (taskProgress != null)
            {
                // The final report marks the network phase as complete.
                taskProgress(this.taskID, "DISCOVERY_NETWORK", baseIPs.Count(), baseIPs.Count());
            }
            sw.Stop();
            SimpleLog.Log.Debug("Finished in {0}. Found {1} active IP-addresses.", sw.Elapsed.ToString(), this.pingedIP.Count);
        }

        /// <summary>
        /// Show AD information if domainjoined
        /// </summary>
        private void doShowADInfo()
        {
            // Only a note is logged when AdsInfoUtils found no AD entries.
            if (this.ad.Count < 1)
            {
                SimpleLog.Log.Debug("No AD information found");
                return;
            }
            // WMI's Win32_ComputerSystem tells whether the machine is joined to a domain; in
            // either case only the first AD entry is logged.
            SelectQuery Sq = new SelectQuery("Win32_ComputerSystem");
            using (ManagementObjectSearcher objOSDetails = new ManagementObjectSearcher(Sq))
            {
                foreach (ManagementObject objComputer in objOSDetails.Get())
                {
                    if (!(bool)objComputer["partofdomain"])
                    {
                        SimpleLog.Log.Debug("Workgroup: {0} ", ad[0].domainName);
                        continue;
                    }
                    else
                    {
                        SimpleLog.Log.Debug("Domain: {0} ", ad[0].domainName);
                        SimpleLog.Log.Debug("   Default naming context: " + ad[0].context);
                        SimpleLog.Log.Debug("   DNS host name: " + ad[0].DNSName);
                        SimpleLog.Log.Debug("   LDAP Service name: " + ad[0].LDAPService);
                        SimpleLog.Log.Debug("   Server name: " + ad[0].serverName);
                    }
                }
            }
        }

        /// <summary>
        /// For each interface that is not loopback take the ip-address and build a network adress for
        /// the isolated local network
        /// </summary>
        /// <param name="adapters">The network interfaces to process</param>
        /// <param name="printers">Printers to process</param>
        /// <returns>A list of network adresses</returns>
        private IPAndSubnet[] findIPsToPing(Dictionary<string, NetworkAdapter> adapters, List<NetworkPrinter> printers)
        {
            // Returns null, not an empty array, when there are no adapters.
            if (!adapters.Any())
            {
                SimpleLog.Log.Error("Probe: no adaptors found, skipping ip calculation");
                return null;
            }

            // BaseIPComparer decides which entries count as duplicates, so a subnet reached from
            // several sources is pinged once.
            HashSet<IPAndSubnet> workset = new HashSet<IPAndSubnet>(new IPAndSubnet.BaseIPComparer());

            // find subnets for all network interfaces
            foreach (KeyValuePair<string, NetworkAdapter> kv in adapters)
            {
                // NA: addresses
                foreach (IPAndSubnet address in kv.Value.address.getIPsAndSubnets())
                {
                    // Only IPv4 entries are kept, since the ping loop works on 32-bit addresses.
                    if (address.IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        workset.Add(address);
                }
            }

            // find subnets for all detected printers
            foreach (NetworkPrinter network_printer in printers)
            {
                // NP: addresses
                foreach (IPAndSubnet address in network_printer.address.getIPsAndSubnets())
                {
                    if (address.IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        if (address.subnet == null)
                        {   // Subnet not specified, use /24
                            IPAddress subnet = new IPAddress(new byte[] { 255, 255, 255, 0 });
                            workset.Add(new IPAndSubnet(address.IP, subnet));
                        }
                        else
                            workset.Add(address);
                    }
                }
            }

            // find subnets for all configured printers
            List<NetworkAddress> printerAddresses = PrinterInfoUtils.getPrinterAddresses();
            // Addresses of printers configured through PrinterInfoUtils add further IPv4 subnets
            // to the same set.
            foreach (NetworkAddress address in printerAddresses)
            {
                // PI: addresses
                foreach (IPAndSubnet ipAndSubnet in address.getIPsAndSubnets())
                {
                    if (ipAndSubnet.IP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        workset.Add(ipAndSubnet);
                }
            }

            return workset.ToArray();
        }

        /// <summary>
        /// Scan a single IP to test if it supports IPP
        /// </summary>
        /// <param name="context"></param>
        private void ippScan(Object context)
        {
            // Runs on a thread-pool thread, one call for each address queued by doIPP.
            IppScanContext state = (IppScanContext)context;

            SimpleLog.Log.Debug("ippScan! {0}", state.ip.ToString());

            try
            {
                // The job index doubles as the IPP request ID, so concurrent requests from one
                // doIPP call carry distinct IDs.
                uint requestId = state.jobIndex;

                IPPOperation operation = IPPOperation.GetPrinterAttributes;

                // A Get-Printer-Attributes request with only the charset and natural-language
                // operation attributes is used to probe whether the device answers IPP.
                List<IPPGroup> groups = new List<IPPGroup>() { new IPPGroup(IPPGroupType.OperationAttributes, new List<IPPAttribute>() {
                new IPPAttribute("attributes-charset","utf-8"),
                new IPPAttribute("attributes-natural-language","en-us")
                    })};
                IPPRequest request = new IPPRequest(requestId, operation, groups);
                byte[] data = request.ToBytes();

                // now send the request via http
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(string.Format("http{0}://{1}:{2}/", state.ssl ? "s" : "", state.ip.ToString(), state.ssl ? 443 : 631));
                // The request goes to https on port 443 when ssl is set, otherwise to http on port
                // 631, as a POST with content type application/ipp.
                wr.Method = "POST";
                wr.UserAgent = "Torrario Client";
                wr.ContentType = "application/ipp";
                wr.ContentLength = data.Length;
                Stream request_stream = wr.GetRequestStream();
                request_stream.Write(data, 0, data.Length);
                request_stream.Close();

                // Status codes other than OK add nothing. Errors such as timeouts or refused
                // connections throw and end in the catch below.
                HttpWebResponse response = (HttpWebResponse)wr.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // read the response
                    IPPResponse reply = new IPPResponse(response.GetResponseStream());
                    // this is an ipp enabled device, add it to the results
                    lock (state.resultList)
                    {
                        // The result list is shared by all scans of one doIPP call, hence the
                        // lock.
                        state.resultList.Add(state.ip);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failure only means the address is not counted; it is logged, not rethrown.
                SimpleLog.Log.Debug("Unexpected exception while scanning {0} for IPP support: {1}", state.ip, exception.Message);
            }
            finally
            {
                // signal that the scan is done, regardless of the outcome
                state.doneEvent.Set();
            }
        }

        /// <summary>
        /// Identify all ip printers that have printing services enabled.
        /// Uses the thread pool and events to scan in parallel.
        /// </summary>
        /// <param name="IPs">The IPs to scan</param>
        /// <param name="ssl">Port 443 or plain port 631?</param>
        /// <returns>The IPs that answered</returns>
        private List<IPAddress> doIPP(List<string> IPs, bool ssl = true)
        {
            // Queues one ippScan per address on the thread pool, then blocks until every event is
            // set.
            SimpleLog.Log.Info("Probe: TestingDevices for IPP: {0}", IPs.Count.ToString());
            // create the events to wait for
            ManualResetEvent[] events = new ManualResetEvent[IPs.Count];
            // Filled concurrently by ippScan and returned only after the wait below.
            List<IPAddress> results = new List<IPAddress>();
            int index = 0;
            foreach (string ip in IPs)
            {
                SimpleLog.Log.Debug("Trying IPP IP: {0}", ip);
                events[index] = new ManualResetEvent(false);
                IPAddress target;
                if (IPAddress.TryParse(ip, out target))
                {
                    // Each work item gets its own event and index, but all of them share the same
                    // results list.
                    var state = new IppScanContext()
                    {
                        jobIndex = (uint)index,
                        ip = target,
                        ssl = ssl,
                        doneEvent = events[index],
                        resultList = results
                    };

                    ThreadPool.QueueUserWorkItem(new WaitCallback(ippScan), state);
                }
                index++;
            }
            // wait for completion
            WaitHandle.WaitAll(events);
            return results;
        }

        /// <summary>
        /// Generate a list of all printers that respond to snmp.
        /// Uses backgroundworkers to run up to 20 concurrent tests, so a single
        /// slow device does not hold up the scan.
        /// </summary>
        /// <param name="IPs">The IPs to test</param>
        /// <returns>The detected printers</returns>
        private List<snmpPrt> doSNMP(List<string> IPs)
        {
            Stopwatch sw = new Stopwatch();
            // Results from the SNMP queries
            Dictionary<string, Dictionary<string, string>> res1 = new Dictionary<string, Dictionary<string, string>>();
            // List of detected Printers
            List<snmpPrt> retVal = new List<snmpPrt>();

            sw = Stopwatch.StartNew();
            this.instances = 0;

            // s1 is the progress step: every IP when there are at most 20, otherwise every
            // (snmpTotal / 20)-th IP. For example, 50 IPs give s1 = 2.
            int s1 = 1;
            // flipFlop holds the last reported step (1-based), so the closing report is sent only
            // when the loop did not reach the total. With 50 IPs the last in-loop report is 49, so
            // 50 of 50 follows after the loop.
            int flipFlop = 0;
            int snmpTotal = IPs.Count();
            if (snmpTotal > 20)
            {
                s1 = snmpTotal / 20;
            }

            SimpleLog.Log.Info("Probe: TestingDevices for SNMP: {0}", snmpTotal.ToString());
            for (int j = 0; j < snmpTotal; j++)
            {
                string ip = IPs[j];
                if (taskProgress != null && (j % s1 == 0))
                {
                    taskProgress(this.taskID, "IDENTIFY_DEVICES", j + 1, snmpTotal);
                    flipFlop = j + 1;
                }
                SimpleLog.Log.Debug("Trying SNMP IP: {0}", ip);
                // Each IP gets its own BackgroundWorker; DoWork receives the IP as its argument
                // and stores its answers in res1.
                BackgroundWorker _scanSnmp = new BackgroundWorker();
                _scanSnmp.DoWork += new DoWorkEventHandler(
                            delegate (object sender, DoWorkEventArgs eventArgs)
                            {
                        string _ip = (string)eventArgs.Argument;
                        eventArgs.Result = _ip;    // Return the IP
                        IPAddress target;
                        if (!IPAddress.TryParse(_ip, out target))
                        {
                            SimpleLog.Log.Info("SNMP: Not able to parse IP: {0}", _ip);
                            return;
                        }
                        SimpleLog.Log.Debug("Testing SNMP IP: {0}, inst: {1}", _ip, this.instances);
                                DeviceQuery _snmp = new DeviceQuery(target, String.Empty, false, DefaultValues.snmpPort, 2000, 2);
                                
                                var snmpExists = _snmp.doDeviceQuery("ISPRINTER");
                                // The DISCOVER query is skipped only when ISPRINTER explicitly
                                // answers "false"; when the key is missing, the discovery query
                                // still runs.
                                if (snmpExists.ContainsKey(CollectData.ISPRINTER.ToString()) && snmpExists[CollectData.ISPRINTER.ToString()] == "false")
                                {
                                    SimpleLog.Log.Info("SNMP: No entries for Printer MIB, IP: {0}", _ip);
                                    return;
                                }
                        var result = _snmp.doDeviceQuery("DISCOVER");
                        // Several workers can finish at once, hence the lock; a repeated IP
                        // overwrites its earlier entry.
                        lock (res1)
                                {
                            res1[_ip] = result;
                        }
                    }
                        );
                _scanSnmp.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                            delegate (object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
                            {
                                // decrease number of instances
                                lock (@lock)
                                {
                                    // Completion decrements the counter under the same lock that
                                    // guards the increment.
                                    this.instances--;
                                }
                            }
                        );
                // increase number of instances
                lock (@lock)
                {
                    // Incremented before RunWorkerAsync so the wait loops count the worker even
                    // before it starts.
                    this.instances++;
                }
                _scanSnmp.RunWorkerAsync(ip);
                // Throttle: no new worker is started while more than 20 are outstanding.
                while (this.instances > 20)
                {
                    Thread.Sleep(10);
                }
            }
            // Waits for all workers, so res1 is complete before it is read below.
            while (this.instances > 0)
            {
                Thread.Sleep(100);
            }
            if (taskProgress != null && flipFlop < snmpTotal)
            {
                taskProgress(this.taskID, "IDENTIFY_DEVICES", snmpTotal, snmpTotal);
            }
            // Each SNMP result becomes an snmpPrt, filled key by key; keys not matched below are
            // ignored.
            foreach (var item in res1)
            {
                snmpPrt res = new snmpPrt();
                Dictionary<string, string> pdls = new Dictionary<string, string>();

                res.IP = item.Key;
                res.realIP = NetworkAddress.Parse(res.IP, false);
                
                try
                {
                    foreach (KeyValuePair<string, string> pair in item.Value)
                    {
                        switch (pair.Key)
                        {
                            case "MARKER_BLACK":
                                if (!res.colorSupport.HasValue)             // Color might be detected before black in the mib table
                                {
                                    res.colorSupport = false;
                                }
                                break;
                            case "MARKER_CYAN":
                            case "MARKER_MANGENTA":
                            case "MARKER_YELLOW":
                                // Any cyan, MANGENTA or yellow marker whose value is not "-3"
                                // marks the printer as color, whether it comes before or after
                                // black. Black alone leaves the value false.
                                if (!res.colorSupport.HasValue || res.colorSupport == false)
                                {
                                    if (pair.Value != "-3")
                                {
                                    res.colorSupport = true;
                                    }
                                }
                                break;
                            case "DUPLEX_SHEETS":
                                // Any DUPLEX_SHEETS value other than "0" counts as duplex support.
                                if (pair.Value == "0")
                                {
                                    res.duplexSupport = false;
                                }
                                else
                                {
                                    res.duplexSupport = true;
                                }
                                break;
                            case "PRINTER_MAC_ADDRESS":
                                res.MAC = pair.Value;
                                break;
                            case "PRINTER_MODEL":
                                res.model = pair.Value;
                                break;
                            case "PRINTER_VENDOR":
                                res.vendor = pair.Value;
                                break;
                            case "PRINTER_SERIALNO":
                                res.SN = pair.Value;
                                break;
                            case "PRINTER_IEEE1284":
                                res.ieee1284 = pair.Value;
                                break;
                            case "PRINTER_LOCATION":
                                res.location = pair.Value;
                                break;
                        }
                        // Every key containing PRINTER_PDL adds its value, so a device reporting
                        // several PDL entries gets several values.
                        if (pair.Key.Contains("PRINTER_PDL"))
                        {
                            res.PDLs.Add(pair.Value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("Probe: Exception in SNMP", ex.Message);
                }
                // Devices whose SNMP data has no model are dropped.
                if (!String.IsNullOrEmpty(res.model))
                    retVal.Add(res);
            }
            sw.Stop();
            SimpleLog.Log.Debug("Finished in {0}. Found {1} active IP-addresses.", sw.Elapsed.ToString(), retVal.Count);

            foreach (snmpPrt item in retVal)
            {
                SimpleLog.Log.Info("SNMP probe: prt: IP: {0}, model: {1}, loc: {2}, MAC: {3}, SN: {4}, Vendor: {5}", item.IP, item.model, item.location, item.MAC, item.SN, item.vendor);
                
            }

            return retVal;
        }

        /// <summary>
        /// Merges by address in two passes. First, each Windows printer whose address equals an
        /// SNMP record's realIP takes that record's details, keeping its own location if it has
        /// one. Second, each SNMP record without such a match is appended as a new printer named
        /// after its model. Both passes compare every pair, so n printers and m records cost n × m
        /// comparisons per pass.
        /// </summary>
        private void mergePrts(List<NetworkPrinter> networksPrinters, List<snmpPrt> SNMPPrinters)
        {
            foreach (var NP in networksPrinters)
            {
                foreach (var SP in SNMPPrinters)
                {
                    // If several SNMP records share one address, the last one wins for the
                    // overwritten fields, while the PDLs of all of them accumulate.
                    if (NP.address.Equals(SP.realIP))
                    {
                        // A MAC that PhysicalAddress.Parse cannot read is stored as
                        // PhysicalAddress.None.
                        NP.MACaddress = parseMAC(SP.MAC);
                        NP.serialNumber = SP.SN;
                        foreach (var pdl in SP.PDLs)
                        {
                            NP.availablePDLs.Add(pdl);
                        }
                        NP.model = SP.model;
                        NP.manufacturer = SP.vendor;
                        NP.IEEE1284 = SP.ieee1284;
                        NP.colorSupport = SP.colorSupport;
                        NP.duplexSupport = SP.duplexSupport;
                        if (string.IsNullOrEmpty(NP.location))
                        {
                            NP.location = SP.location;
                        }
                    }
                }
            }
            foreach (var SP in SNMPPrinters)
            {
                Boolean found = false;
                foreach (var NP in networksPrinters)
                {
                    if (NP.address.Equals(SP.realIP))
                    {
                        found = true;
                    }
                }
                if (!found)
                {
                    // A new entry is built from the vendor, model and parsed address of the SNMP
                    // record.
                    NetworkPrinter NP = new NetworkPrinter(SP.vendor, SP.model, SP.realIP);
                    NP.MACaddress = parseMAC(SP.MAC);
                    NP.serialNumber = SP.SN;
                    foreach (var pdl in SP.PDLs)
                    {
                        NP.availablePDLs.Add(pdl);
                    }
                    NP.name = SP.model;
                    NP.location = SP.location;
                    NP.IEEE1284 = SP.ieee1284;
                    NP.colorSupport = SP.colorSupport;
                    NP.duplexSupport = SP.duplexSupport;
                    // Appending to the passed list makes the caller's list grow; doAnalyze reads
                    // the grown list.
                    networksPrinters.Add(NP);
                }
            }
            return;
        }

        /// <summary>
        /// Parses a MAC string, giving PhysicalAddress.None when the format is not accepted.
        /// </summary>
        private static PhysicalAddress parseMAC(string mac)
        {
            try
            {
                return PhysicalAddress.Parse(mac);
            }
            catch (FormatException)
            {
                return PhysicalAddress.None;
            }
        }

        /// <summary>
        /// Call routines to sort out the different printers found within the scans
        /// </summary>
        /// <param name="prts"></param>
        /// <param name="snmpPrts"></param>
        /// <param name="ippPrts"></param>
        /// <param name="ippsPrts"></param>
        /// <returns>a serialized JSON string of the resutls</returns>
        private string doAnalyze(List<NetworkPrinter> prts, List<snmpPrt> snmpPrts, List<IPAddress> ippPrts, List<IPAddress> ippsPrts)
        {
            SimpleLog.Log.Debug("Probe: Before merge, p:{0}, s:{1}", prts.Count(), snmpPrts.Count());
            // mergePrts changes prts in place, adding the SNMP-only printers.
            mergePrts(prts,snmpPrts);
            SimpleLog.Log.Debug("Probe: After merge, p:{0}, s:{1}", prts.Count(), snmpPrts.Count());
            // NetworkPrinter.Comparer decides which entries collapse into one.
            List<NetworkPrinter> distinctPrt = prts.Distinct(new NetworkPrinter.Comparer()).ToList();
            SimpleLog.Log.Debug("Probe: After distinct, p:{0}, s:{1}", prts.Count(), distinctPrt.Count());
            List<NetworkPrinter> prtWL = new List<NetworkPrinter>();
            foreach (var printer in distinctPrt)
            {
                                // Entries without an address are left out of the result.
                                if (printer.address != null)
                                {
                    if (String.IsNullOrEmpty(printer.manufacturer) && !String.IsNullOrEmpty(printer.model))
                    {
                        // The vendor is derived from the model string when neither SNMP nor
                        // Windows supplied one.
                        printer.manufacturer = DeviceQuery.extractVendor(printer.model);
                    }
                    SimpleLog.Log.Info("probe: prt: IP: {0}, name: {1}, model: {2}, loc: {3}, MAC: {4}, SN: {5}, Vendor: {6}", printer.address.ToString(false), printer.name, printer.model, printer.location, printer.MACaddress, printer.serialNumber, printer.manufacturer);
                    prtWL.Add(printer);
                }
            }
            // The JSON carries the AD entries and the filtered printers under the field names ads
            // and prts.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new resultProbe { ads = this.ad, prts = prtWL });
        }

        /// <summary>
        /// Structure for IPv4 address and subnet
        /// </summary> 
        private class address
        {
            /// <summary>
            /// IPv4 Address
            /// </summary>
            public string ip;
            /// <summary>
            /// IPv4 Subnet Mask
            /// </summary>
            public string subnet;
            public int ipBin;
            public int noAddr;
        }

        /// <summary>
        /// Type for IPP printers
        /// </summary>
        private class ippPrt
        {
        }

        /// <summary>
        /// Type for SNMP mib values of printers
        /// </summary>
        private class snmpPrt
        {
            /// <summary>
            /// IP is the text form taken from the SNMP results; realIP is its parsed form, used to
            /// match Windows printers.
            /// </summary>
            public string IP;
            public NetworkAddress realIP;
            public string MAC;
            public string model;
            public string vendor;
            public string location;
            public string SN;
            public string ieee1284;
            public List<string> PDLs = new List<string>();
            /// <summary>
            /// Null means no marker value was seen; doSNMP sets it only from marker entries.
            /// </summary>
            public bool? colorSupport = null;
            /// <summary>
            /// Null when no DUPLEX_SHEETS value was reported.
            /// </summary>
            public bool? duplexSupport = null;
        }

        /// <summary>
        /// Output of probe service
        /// </summary> 
        public class resultProbe
        {
            /// <summary>
            /// List of detected AD information
            /// </summary> 
            public List<AdsInfo> ads;
            /// <summary>
            /// List of detected printers
            /// </summary> 
            public List<NetworkPrinter> prts;
        }

        /// <summary>
        /// Per-address state for ippScan. As a struct it is boxed when queued, but the event and
        /// the list it refers to are shared with doIPP.
        /// </summary>
        private struct IppScanContext
        {
            public uint jobIndex;
            public IPAddress ip;
            public bool ssl;
            /// <summary>
            /// Set by ippScan in every outcome, so WaitAll in doIPP can return.
            /// </summary>
            public ManualResetEvent doneEvent;
            public List<IPAddress> resultList;
        }
    }
}
