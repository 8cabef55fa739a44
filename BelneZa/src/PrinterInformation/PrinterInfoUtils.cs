/*
 * Keeps a process-wide cache of configured printers in the static Printers list and answers
 * lookups on it, and also lists the local print queues and reads their driver data from the
 * registry. The cache is rebuilt by SavePrinters from a server's HAL JSON, loaded by LoadPrinters
 * from Printers.json in the configuration folder, or replaced by StorePrinters. One of these must
 * run before the lookups can return anything. Most readers go through getNetworkPrts, which hides
 * printers tied to a network other than DefaultValues.WSNetwork, and they enumerate its result
 * while holding the lock on Printers. The queue-based methods take the last '/' segment of an IPP
 * queue's port name as a sign id and join it to the cache through GetPrinterInfoBySignId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SimpleLog;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using System.Net;
using System.Web;
using ZalneRen;
using System.IO;

namespace PrinterInformation
{
    public class PrinterInfoUtils
    {

        /// <summary>
        /// The shared printer cache. Readers and writers lock on it, StorePrinters and LoadPrinters
        /// assign a new list to it, and SavePrinters clears and refills it in place.
        /// </summary>
        static List<PrinterInfo> Printers = new List<PrinterInfo>();

        /// <summary>
        /// The printer list last parsed from server JSON by SavePrinters. It is completed there
        /// with links, model data and drivers, and then copied entry by entry into Printers.
        /// </summary>
        static List<ServerPrinterInfo> ServerPrinters = new List<ServerPrinterInfo>();

        /// <summary>
        /// Returns a lazy query over Printers rather than a copy, so callers must enumerate it
        /// inside lock(Printers) for the filter to run under the lock.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<PrinterInfo> getNetworkPrts()
        {
            System.Collections.Generic.IEnumerable<PrinterInfo> ret = Printers;
            // With no workstation network set, every cached printer is visible.
            if (!string.IsNullOrEmpty(DefaultValues.WSNetwork))
            {
                // Printers with no networkID are visible on every network. For example, with
                // WSNetwork "n1", printers with networkID "" or "n1" are kept and a printer with
                // "n2" is dropped.
                ret = Printers.Where(p => string.IsNullOrEmpty(p.networkID) || p.networkID.Equals(DefaultValues.WSNetwork));
            }
            return ret;
        }

        public static List<PrinterInfo> getPrinters()
        {
            lock (Printers)
            {
                // ToList runs the filter while the lock is held and gives the caller a new list,
                // so later changes to the cache do not alter the list it holds.
                return getNetworkPrts().ToList();
            }
        }

        /// <summary>
        /// Appends without checking for an existing ID, so two entries can share an ID;
        /// UpdatePrinter and DeletePrinter then act only on the first of them.
        /// </summary>
        public static void AddPrinter(PrinterInfo info)
        {
            lock (Printers)
            {
                Printers.Add(info);
            }
        }

        public static void UpdatePrinter(PrinterInfo info)
        {
            lock (Printers)
            {
                // Matching is by ID only, so the argument need not be the cached instance.
                var matches = Printers.Where(p => p.ID.Equals(info.ID));
                // An ID that is not cached is ignored here; it is not added.
                if (matches.Any())
                {
                    // The old entry is removed and the new one appended, so an updated printer
                    // moves to the end of the list and later wins or loses first-match lookups
                    // accordingly.
                    Printers.Remove(matches.First());
                    Printers.Add(info);
                }
            }
        }

        public static void DeletePrinter(PrinterInfo info)
        {
            lock (Printers)
            {
                // Removes only the first entry with this ID.
                var matches = Printers.Where(p => p.ID.Equals(info.ID));
                if (matches.Any())
                {
                    Printers.Remove(matches.First());
                }
            }
        }


        /// <summary>
        /// Returns the ID of the first visible printer with this sign id, or null when none
        /// matches.
        /// </summary>
        public static string GetPrinterURLbySignId(string signID)
        {
            lock (Printers)
            {
                var matches = getNetworkPrts();
                matches = matches.Where(p => p.signId.Equals(signID));
                if (matches.Any())
                {
                    // The ID is what the method name calls the printer URL; SavePrinters fills it
                    // from the HAL "self" link.
                    return matches.First().ID;
                }
            }
            return null;
        }

        /// <summary>
        /// Same match as GetPrinterURLbySignId, but returns the cached object itself rather than a
        /// copy, so changes made by the caller reach the cache.
        /// </summary>
        public static PrinterInfo GetPrinterInfoBySignId(string signID)
        {
            lock (Printers)
            {
                var matches = getNetworkPrts();
                matches = matches.Where(p => p.signId.Equals(signID));
                if (matches.Any())
                {
                    return matches.First();
                }
            }
            return null;
        }


        public static string GetPrinterURLbyUri(string uri, int x = 0, bool allPrinters = false)
        {
            lock (Printers)
            {
                var matches = getNetworkPrts();
                matches = matches.Where(p => p.ID.Contains(uri));
                if (matches.Any())
                {
                    return matches.First().ID;
                }
            }
            return null;
        }

        /// <summary>
        /// Same substring rule as GetPrinterURLbyUri, but returns the cached object.
        /// </summary>
        public static PrinterInfo GetPrinterInfobyUri(string uri, int x = 0, bool allPrinters = false)
        {
            lock (Printers)
            {
                var matches = getNetworkPrts();
                matches = matches.Where(p => p.ID.Contains(uri));
                if (matches.Any())
                {
                    return matches.First();
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive match on the full ID.
        /// </summary>
        public static PrinterInfo GetPrinterInfo(string URL, int x = 0, bool allPrinters = false)
        {
            lock (Printers)
            {
                var matches = getNetworkPrts();
                matches = matches.Where(p => p.ID.Equals(URL));
                if (matches.Any())
                {
                    return matches.First();
                }
            }
            return null;
        }

        public static PrinterInfo GetPrinterInfoByIP(string IP)
        {
            lock (Printers)
            {
                foreach (PrinterInfo info in getNetworkPrts())
                {
                    // Printers without an address are skipped, so passing null never matches.
                    if (info.ipAddress != null && info.ipAddress.Equals(IP))
                    {
                        return info;
                    }
                }
            }
            return null;
        }

        public static PrinterInfo GetPrinterInfoByMAC(string MAC)
        {
            lock (Printers)
            {
                foreach (PrinterInfo info in getNetworkPrts())
                {
                    // Compared as an exact string, so the same MAC written with a different case
                    // or separator does not match.
                    if (info.macAddress != null && info.macAddress.Equals(MAC))
                    {
                        return info;
                    }
                }
            }
            return null;
        }

        [Obsolete("This method uses strings for IP represenation. Use getPrinterAddresses instead.")]
        public static List<string> getPrinterIPList()
        {
            List<string> IPList = new List<string>();
            lock (Printers)
            {
                foreach (PrinterInfo info in getNetworkPrts())
                {
                    if (info.type != printerType.VIRTUAL && info.type != printerType.FREEDOM)
                    {
                        IPList.Add(info.ipAddress);
                    }
                }
            }
            return IPList;
        }

        public static List<NetworkUtils.NetworkAddress> getPrinterAddresses()
        {
            List<NetworkUtils.NetworkAddress> AddressList = new List<NetworkUtils.NetworkAddress>();
            lock (Printers)
            {
                foreach (PrinterInfo info in getNetworkPrts())
                {
                    if (info.type != printerType.VIRTUAL && info.type != printerType.FREEDOM)
                    {
                        var add = new NetworkUtils.NetworkAddress();
                        // A failed parse throws out of this method while the lock is still held;
                        // the lock is released when the exception leaves the lock block.
                        var tmp = NetworkUtils.NetworkAddress.Parse(info.ipAddress, false);

                        foreach (var ip in tmp.getIPs())
                        {
                            add.addIPAndSubnet(new NetworkUtils.IPAndSubnet(ip, IPAddress.Parse("255.255.255.0")));
                            AddressList.Add(add);
                        }
                    }
                }
            }
            return AddressList;
        }

        public static printerType getPrinterType(string addr)
        {
            if (string.IsNullOrEmpty(addr))
            {
                return printerType.FREEDOM;
            }
            else if (addr.StartsWith("\\\\"))
            {
                return printerType.VIRTUAL;
            }
            else
            {
                return printerType.NETWORK;
            }
        }

        /// <summary>
        /// Builds the redirector URL for a shared queue named as \\host\queue, and returns null for
        /// any other form or when the host cannot be parsed.
        /// </summary>
        public static string buildRedirectUrl(string printerName, string cmd)
        {
            if (!printerName.StartsWith("\\\\"))
            {
                return null;
            }

            var tmp = printerName.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (tmp.Count() != 2)
            {
                return null;
            }

            String url = null;
            try
            {
                var tcc = NetworkUtils.NetworkAddress.Parse(tmp[0], false);

                String IP = tcc.ToString(false);
                // An IPv6 literal must be bracketed in a URL, so "fe80::1" becomes "[fe80::1]" and
                // its colons are not read as a port separator.
                if (IP.Contains(':'))
                {
                    IP = "[" + IP + "]";
                }

                // Only the queue name is URL-encoded ("Office Q" becomes "Office+Q"); cmd is
                // inserted as given, so callers pass a value that is already safe in a query
                // string.
                url = String.Format("https://{0}:{1}/Redirect?cmd={2}&qname={3}", IP, DefaultValues.RedirectorPort, cmd, HttpUtility.UrlEncode(tmp[1]));

            }
            catch (Exception e)
            {
                // Any failure is logged and url stays null, so callers get null here too.
                Log.Error("PrinterInfoUtil: exception in buildRedirectUrl, cc = {0}", e.Message);
            }
            return url;
        }

        /// <summary>
        /// Replaces the whole cache with the deserialized list, with no network filtering and no
        /// merging; null or "" leaves the cache unchanged, and a deserialization error propagates
        /// to the caller.
        /// </summary>
        public static void StorePrinters(string JSON)
        {
            if (string.IsNullOrEmpty(JSON))
            {
                return;
            }

            lock (Printers)
            {
                Printers = JsonConvert.DeserializeObject<List<PrinterInfo>>(JSON);
            }
        }

        /// <summary>
        /// Serializes only the printers visible on the current network, so this output can hold
        /// fewer entries than writeToDisk writes.
        /// </summary>
        public static string getPrintersStr()
        {
            lock (Printers)
            {
                var ret = getNetworkPrts();
                return JsonConvert.SerializeObject(ret);
            }
        }

        /// <summary>
        /// Lists the local print queues through System.Printing, and the shared ones as well when
        /// asked.
        /// </summary>
        private static System.Printing.PrintQueueCollection getPrinterQueues(bool includeShared = false)
        {
            System.Printing.LocalPrintServer server = null;
            System.Printing.PrintQueueCollection printQueuesOnLocalServer = null;

            // Retries every 2 seconds for as long as the print server cannot be opened, so the
            // call blocks while the spooler is unavailable.
            while (true)
            {
                try
                {
                    server = new System.Printing.LocalPrintServer();
                }
                catch (Exception e)
                {
                    Log.Debug("PrinterUtil: Get printserver exception {0}", e.Message);
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                break;
            }

            // A failure in either listing retries both. The collection is assigned afresh at the
            // start of each attempt, so shared queues added before a failure are not carried into
            // the retry.
            while (true)
            {
                try
                {
                    System.Printing.EnumeratedPrintQueueTypes[] enumerationFlags = { System.Printing.EnumeratedPrintQueueTypes.Local };
                    printQueuesOnLocalServer = server.GetPrintQueues(enumerationFlags);

                    if (includeShared)
                    {
                        System.Printing.EnumeratedPrintQueueTypes[] enumerationFlags2 = { System.Printing.EnumeratedPrintQueueTypes.Shared };
                        System.Printing.PrintQueueCollection moreQueues = null;
                        moreQueues = server.GetPrintQueues(enumerationFlags2);
                        foreach (var queue in moreQueues)
                        {
                            printQueuesOnLocalServer.Add(queue);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Debug("PrinterUtil: Get printQueues exception {0}", e.Message);
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                break;
            }

            return printQueuesOnLocalServer;
        }

        // The queues as the spooler's PRINTER_INFO_2 entries: on Windows from the listing above, elsewhere from the
        // spooler (winspool), where includeShared lists the printer connections as well.
        private static Windowsspool.Winspool.PRINTER_INFO_2W[] getSpoolerQueues(bool includeShared = false)
        {
            // On Windows the System.Printing listing is used; on other platforms the spooler's
            // EnumPrinters is called, with printer connections added when includeShared is true.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return getWindowsQueues(includeShared);
            uint flags = (uint)(Windowsspool.Winspool.PRINTER_ENUM_LOCAL | (includeShared ? Windowsspool.Winspool.PRINTER_ENUM_CONNECTIONS : 0));
            // A null result becomes an empty array, so callers can always iterate it.
            return Windowsspool.Winspool.EnumPrinters(flags, string.Empty) ?? new Windowsspool.Winspool.PRINTER_INFO_2W[0];
        }

        /// <summary>
        /// Converts each queue into a PRINTER_INFO_2W with only the printer, server, port, driver
        /// and location names filled in, which are the only fields the callers here read.
        /// </summary>
        private static Windowsspool.Winspool.PRINTER_INFO_2W[] getWindowsQueues(bool includeShared)
        {
            var ret = new List<Windowsspool.Winspool.PRINTER_INFO_2W>();
            foreach (System.Printing.PrintQueue printer in getPrinterQueues(includeShared))
                ret.Add(new Windowsspool.Winspool.PRINTER_INFO_2W { pPrinterName = printer.FullName, pServerName = printer.HostingPrintServer.Name,
                    pPortName = printer.QueuePort.Name, pDriverName = printer.QueueDriver.Name, pLocation = printer.Location });
            return ret.ToArray();
        }

        /// <summary>
        /// Reports the number of cached printers visible on this network (conf), the number of
        /// local queues (total), and how many of those queues are IPP virtual queues (torrario).
        /// </summary>
        public static void getPrintersCount(out int conf, out int total, out int torrario)
        {
            // conf is not set here because it is always assigned after the lock below, whether or
            // not the queue listing succeeded.
            total = torrario = 0;

            try
            {
                // On Windows this call can block indefinitely through the retry loops in
                // getPrinterQueues.
                var printQueuesOnLocalServer = getSpoolerQueues();

                foreach (Windowsspool.Winspool.PRINTER_INFO_2W printer in printQueuesOnLocalServer)
                {
                    string portName = printer.pPortName;

                    total += 1;

                    // Find Torrario virtual printers
                    if (portName.Contains(":" + DefaultValues.IppPrintPort + "/ipp/"))
                    {
                        torrario += 1;
                    }
                }
            }
            catch (Exception ec)
            {
                // On a spooler error the counts reached so far are kept, not reset.
                Log.Error("getPrintersCount: Unexpected exception: {0}", ec.Message);
            }

            lock (Printers)
            {
                var ret = getNetworkPrts();
                conf = ret.Count();
            }
            return;
        }

        /// <summary>
        /// Reads one driver's registry entry under Print\Environments and wraps it as a
        /// PrinterDriverInfo for the given OS label, or returns null when the key or its InfPath is
        /// missing.
        /// </summary>
        private static PrinterDriverInfo getDriver(string path, string drvName, string os)
        {
            RegistryKey key = null;
            PrinterDriverInfo drvInfo = null;

            try
            {
                string rkey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\";
                // With path "Windows x64\Drivers\Version-3" and drvName "X", the key becomes
                // "SYSTEM\CurrentControlSet\Control\Print\Environments\Windows
                // x64\Drivers\Version-3\X".
                rkey = System.IO.Path.Combine(rkey, path);
                rkey = System.IO.Path.Combine(rkey, "{0}");
                rkey = String.Format(rkey, drvName);

                key = Registry.LocalMachine.OpenSubKey(rkey, false);

                if (key != null)
                {
                    string driverFolder = (string)key.GetValue("InfPath");


                    // A key without InfPath yields no entry, even when the driver key exists.
                    if (!string.IsNullOrEmpty(driverFolder))
                    {
                        drvInfo = new PrinterDriverInfo();
                        drvInfo.operatingSystem = os;
                        // The driver is recorded under its name with its InfPath as the folder;
                        // DriverVersion is stored as read and may be null.
                        DriverInfo DrvInfo = new DriverInfo(drvName, String.Empty, driverFolder);
                        DrvInfo.version = (string)key.GetValue("DriverVersion");
                        drvInfo.Drivers.Add(DrvInfo);
                    }
                }
            }
            finally
            {
                // The key is closed on both the success path and the error path; registry
                // exceptions still propagate to the caller.
                if (key != null) key.Close();
            }
            return drvInfo;
        }

        /// <summary>
        /// Looks up a driver name under the x86 and x64 environments, versions 3 and 4, and returns
        /// up to four entries, each tagged with a 32-bit or 64-bit OS label.
        /// </summary>
        private static List<PrinterDriverInfo> getDriverInfo(String driverName)
        {
            string OSversion = NetworkUtils.Win32Utils.GetOSVersion();
            // Derives both labels from the current OS string. For example, "W10_64" gives OSstring
            // "W10_32" and OSstring64 "W10_64", and "W10_32" gives the same pair.
            String OSstring = OSversion.EndsWith("_32") ? OSversion : OSversion.Replace("_64", "_32");
            String OSstring64 = OSversion.EndsWith("_32") ? OSversion.Replace("_32", "_64") : OSversion;

            var Drivers = new List<PrinterDriverInfo>();
            PrinterDriverInfo drvInfo = new PrinterDriverInfo();

            RegistryKey key = null;
            try
            {
                // paths to local_machine drivers
                if (string.IsNullOrEmpty(driverName))
                {
                    // A queue with no driver name gets an empty driver list.
                    return Drivers;
                }

                drvInfo = getDriver("Windows NT x86\\Drivers\\Version-3", driverName, OSstring);

                if (drvInfo != null)
                {
                    Drivers.Add(drvInfo);
                }

                drvInfo = getDriver("Windows NT x86\\Drivers\\Version-4", driverName, OSstring);

                if (drvInfo != null)
                {
                    Drivers.Add(drvInfo);
                }

                drvInfo = getDriver("Windows x64\\Drivers\\Version-3", driverName, OSstring64);

                if (drvInfo != null)
                {
                    Drivers.Add(drvInfo);
                }

                drvInfo = getDriver("Windows x64\\Drivers\\Version-4", driverName, OSstring64);

                if (drvInfo != null)
                {
                    Drivers.Add(drvInfo);
                }
            }
            finally
            {
                if (key != null) key.Close();
            }
            return Drivers;
        }

        /// <summary>
        /// Enumerates the spooler again on every call, so it reflects the queues installed now
        /// rather than the cache.
        /// </summary>
        public static Boolean isPrinterInstalled(String signId)
        {
            // Only IPP virtual queues are considered, because getInstalledPrinters returns only
            // those.
            foreach (PrinterInfo info in getInstalledPrinters())
            {
                if (info.signId != null && info.signId.Equals(signId))
                {
                    return true;
                }
            }
            return false;
        }

        public static Boolean anyPrintersInstalled()
        {
            // True when at least one IPP virtual queue exists; queues of other kinds do not count.
            return getInstalledPrinters().Count() > 0;
        }

        /// <summary>
        /// Describes every local queue, and the shared ones when includeShared is set, not only the
        /// IPP virtual queues, and copies the model from the cache when the port's last segment
        /// matches a sign id.
        /// </summary>
        public static List<PrinterInfo> getAllPrinters(bool includeShared = false)
        {
            List<PrinterInfo> ret = new List<PrinterInfo>();

            var printQueuesOnLocalServer = getSpoolerQueues(includeShared);

            foreach (Windowsspool.Winspool.PRINTER_INFO_2W printer in printQueuesOnLocalServer)
            {
                string portName = printer.pPortName;
                string[] tmp = portName.Split(new[] { '/' });
                // For a port such as "LPT1:" the whole name is the last segment, which normally
                // matches no sign id, so model stays unset.
                string tmpsignid = tmp.Last();
                // This takes the cache lock once for each queue.
                var printInfo = GetPrinterInfoBySignId(tmpsignid);
                PrinterInfo newPrinter = new PrinterInfo();
                if (printInfo != null)
                {
                    newPrinter.model = printInfo.model;
                }
                newPrinter.name = printer.pPrinterName;
                // The spooler gives no server name for a local queue, so this machine's UNC name,
                // such as "\\PC1", is used instead.
                newPrinter.serverName = printer.pServerName ?? "\\\\" + Environment.MachineName;    // a local queue names no server

                newPrinter.portName = printer.pPortName;
                newPrinter.driverInfo = getDriverInfo(printer.pDriverName);

                newPrinter.location = printer.pLocation;

                // Every listed queue is reported as active, whatever the cached printer says.
                newPrinter.active = true;
                ret.Add(newPrinter);
            }
            return ret;
        }


        /// <summary>
        /// Describes only the IPP virtual queues, merging each one with its cached printer when the
        /// sign id taken from the port is known.
        /// </summary>
        public static List<PrinterInfo> getInstalledPrinters()
        {
            List<PrinterInfo> ret = new List<PrinterInfo>();

            var printQueuesOnLocalServer = getSpoolerQueues();

            foreach (Windowsspool.Winspool.PRINTER_INFO_2W printer in printQueuesOnLocalServer)
            {
                string portName = printer.pPortName;

                // Find Torrario virtual printers
                if (portName.Contains(":" + DefaultValues.IppPrintPort + "/ipp/"))
                {
                    string[] tmp = portName.Split(new[] { '/' });
                    string tmpsignid = tmp.Last();
                    var printInfo = GetPrinterInfoBySignId(tmpsignid);

                    PrinterInfo newPrinter = null;
                    // Queues unknown to the cache are still returned, with only the queue-derived
                    // fields set.
                    if (printInfo == null)
                    {
                        newPrinter = new PrinterInfo();
                    }
                    else
                    {
                        // Starts from the cached entry's Clone(), then overwrites the fields that
                        // come from the queue.
                        newPrinter = (PrinterInfo)printInfo.Clone();
                    }

                    newPrinter.name = printer.pPrinterName;
                    newPrinter.serverName = printer.pServerName ?? "\\\\" + Environment.MachineName;    // a local queue names no server

                    newPrinter.portName = printer.pPortName;
                    newPrinter.driverInfo = getDriverInfo(printer.pDriverName);

                    newPrinter.location = printer.pLocation;

                    // The sign id is set from the port even when the cache has no entry for it.
                    newPrinter.signId = tmp.Last();
                    newPrinter.active = true;
                    ret.Add(newPrinter);
                }
            }
            return ret;
        }

        /// <summary>
        /// Extracts driver entries from the "_embedded.printerdrivers" array of a HAL document.
        /// </summary>
        public static List<ServerDriverInfo> getServerDriverInfo(string JSON)
        {
            var drivers = new List<ServerDriverInfo>();

            try
            {
                var parser = new HalClient.Net.Parser.HalJsonParser();

                var rootResource = parser.ParseResource(JSON);

                if (rootResource.Embedded.ContainsKey("printerdrivers"))
                {
                    foreach (var driverObject in rootResource.Embedded["printerdrivers"])
                    {
                        var driverInfo = new ServerDriverInfo();

                        try
                        {
                            // All four properties are required; a missing one throws, and the
                            // entry is skipped without affecting the others.
                            driverInfo.operatingSystem = driverObject.State["operatingSystem"].Value;
                            driverInfo.driverpath = driverObject.State["driverpath"].Value;
                            driverInfo.version = driverObject.State["version"].Value;
                            driverInfo.downloadUrl = driverObject.State["downloadUrl"].Value;
                        }
                        catch (Exception e)
                        {
                            Log.Debug("getDriverInfo: JsonConvert failed {0}", e);
                            continue;
                        }
                        drivers.Add(driverInfo);
                    }
                }
            }
            catch (Exception EE)
            {
                Log.Debug("GetDriverInfo: Error in driverInfo content", EE);
                Log.Error("GetDriverInfo: Printer data Error: {0}", JSON);
            }
            return drivers;
        }

        private void findDifference(PrinterInfo oldPrt, PrinterInfo newPrt)
        {
        }

        /// <summary>
        /// Compares two printers by their full JSON serialization, so any differing field,
        /// including the order of driver lists, counts as changed.
        /// </summary>
        private static ZalneRen.DefaultValues.ErrorCodes matchTwoPrinters(PrinterInfo oldPrt, PrinterInfo newPrt)
        {
            var json1 = JsonConvert.SerializeObject(oldPrt);
            var json2 = JsonConvert.SerializeObject(newPrt);
            if (!json1.Equals(json2))
            {
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }
            return DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Reports whether the rebuilt cache differs from the snapshot. Entries are paired by sign
        /// id, so list order alone does not count as a change. For example, old [A,B] against new
        /// [B,A] is OK, while old [A,B] against new [A,C] is OBJECTS_CHANGED.
        /// </summary>
        private static ZalneRen.DefaultValues.ErrorCodes matchPrinterLists(List<PrinterInfo> oldList, List<PrinterInfo> newList)
        {
            if (oldList.Count != newList.Count)
            {
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            foreach (var oldPrt in oldList)
            {
                // Uses == so that a null sign id pairs with a null sign id; with duplicate sign
                // ids, only the first new entry is compared.
                var newPrt = newList.Find(p => p.signId == oldPrt.signId);
                if (newPrt == null)
                {
                    return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
                }

                if (matchTwoPrinters(oldPrt, newPrt) != DefaultValues.ErrorCodes.OK)
                {
                    return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
                }
            }

            return DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Case-insensitive through ToLower: "T" and "1" give true; "", "0", "F" and "null" give
        /// false; any other value, such as "yes", throws InvalidCastException. A null argument
        /// throws at ToLower.
        /// </summary>
        public static Boolean ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                case "t":
                case "1":
                    return true;
                case "":
                case "0":
                case "false":
                case "f":
                case "null":
                    return false;
                default:
                    throw new InvalidCastException("You can't cast a weird value to a bool!");
            }
        }


        /// <summary>
        /// FileMode.Create truncates an existing Printers.json, and the whole unfiltered cache is
        /// written as UTF-8 without a byte-order mark.
        /// </summary>
        public static void writeToDisk()
        {
            using (var stream = File.Open(System.IO.Path.Combine(ZalneRen.DefaultValues.ConfPath, "Printers.json"), FileMode.Create, FileAccess.Write))
            {
                // The file is opened before the lock is taken, so a failure to open the file never
                // holds the lock.
                lock (Printers)
                {
                    var json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Printers));
                    stream.Write(json, 0, json.Length);
                }
            }
        }

        /// <summary>
        /// Rebuilds the cache from a server's HAL JSON and reports OK only when the result equals
        /// the previous cache; malformed input returns UNKNOWN_PARAMETERS and leaves Printers
        /// unchanged.
        /// </summary>
        public static ZalneRen.DefaultValues.ErrorCodes SavePrinters(string JSON)
        {
            if (string.IsNullOrEmpty(JSON))
            {
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            PrinterInfoAllJSON Deserialized;
            try
            {
                // The first pass reads the plain printer fields; the HAL parse below adds the
                // links and embedded objects that this type does not carry.
                Deserialized = JsonConvert.DeserializeObject<PrinterInfoAllJSON>(JSON);
            }
            catch (Exception e)
            {
                Log.Debug("ConfigSync: Error in printer content", e);
                Log.Error("ConfigSync: Printer data Error: {0}", JSON);
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            try
            {
                // A missing "printers" key throws and is caught below. ServerPrinters is already
                // replaced at this point even if the method then fails.
                ServerPrinters = Deserialized.printers["printers"];

                var parser = new HalClient.Net.Parser.HalJsonParser();

                var rootResource = parser.ParseResource(JSON);

                // Some QA check
                if (ServerPrinters.Count() != rootResource.Embedded.SelectMany(x => x.Value).Count())
                {
                    Log.Debug("PROBLEM: SavePrinters, counts doesnt match: {0}, {1}",
                        ServerPrinters.Count(), rootResource.Embedded.SelectMany(x => x.Value).Count());
                }

                if (rootResource.Embedded.ContainsKey("printers"))
                {
                    int count = 0;
                    // The i-th embedded HAL printer is paired with ServerPrinters[i] by position,
                    // so both parses must list printers in the same order. An embedded list longer
                    // than ServerPrinters throws out of range, which the catch below turns into
                    // UNKNOWN_PARAMETERS.
                    foreach (var printerObject in rootResource.Embedded["printers"])
                    {
                        // Every printer needs a "self" link; its href becomes the ID that lookups
                        // such as GetPrinterInfo match on.
                        ServerPrinters[count].ID = printerObject.Links["self"].First().Href.ToString();
                        // Without a network link the networkID is empty, which getNetworkPrts
                        // shows on every network.
                        if (printerObject.Links.ContainsKey("px:network"))
                        {
                            ServerPrinters[count].networkID = printerObject.Links["px:network"].First().Href.ToString();
                        }
                        else
                        {
                            ServerPrinters[count].networkID = string.Empty;
                        }

                        ServerPrinterModel model = new ServerPrinterModel();

                        try
                        {
                            if (printerObject.Embedded.ContainsKey("printerModel"))
                            {
                                if (printerObject.Embedded["printerModel"].First().State.ContainsKey("manufacturer")) { model.manufacturer = printerObject.Embedded["printerModel"].First().State["manufacturer"].Value; }
                                if (printerObject.Embedded["printerModel"].First().State.ContainsKey("modelName")) { model.modelName = printerObject.Embedded["printerModel"].First().State["modelName"].Value; }
                                // ToBoolean can throw here. The catch then keeps the model fields
                                // set before the failing flag and leaves the later ones at their
                                // defaults.
                                if (printerObject.Embedded["printerModel"].First().State.ContainsKey("colorSupport")) { model.colorSupport = ToBoolean(printerObject.Embedded["printerModel"].First().State["colorSupport"].Value); }
                                if (printerObject.Embedded["printerModel"].First().State.ContainsKey("duplexSupport")) { model.duplexSupport = ToBoolean(printerObject.Embedded["printerModel"].First().State["duplexSupport"].Value); }
                                if (printerObject.Embedded["printerModel"].First().State.ContainsKey("a3Support")) { model.a3Support = ToBoolean(printerObject.Embedded["printerModel"].First().State["a3Support"].Value); }
                                if (printerObject.Embedded["printerModel"].First().State.ContainsKey("scanSupport")) { model.scanSupport = ToBoolean(printerObject.Embedded["printerModel"].First().State["scanSupport"].Value); }
                            }
                        }
                        catch (Exception)
                        {
                            Log.Error("SavePrinters: Exception in printerModel data: {0}", JSON);
                        }

                        if (string.IsNullOrEmpty(ServerPrinters[count].name))
                        {
                            if (model.modelName == null)
                            {
                                // When there is neither a name nor a model name, the list position
                                // is used, so the fourth printer becomes "Torrario Printer: 3".
                                ServerPrinters[count].name = "Torrario Printer: " + count.ToString();
                            }
                            else
                            {
                                // Without a server-side name, the model name serves as the name.
                                ServerPrinters[count].name = model.modelName;
                            }
                        }

                        if (model.modelName == null)
                        {
                            // Printers without a model name get a fixed default model string.
                            ServerPrinters[count].model = "Torrario Printer";
                        }
                        else
                        {
                            ServerPrinters[count].model = model.modelName;
                        }

                        // A FREEDOM printer keeps its name unchanged; any other type gets its sign
                        // id as a prefix, so sign id "S7" with name "Lobby" becomes "S7 Lobby".
                        if (ServerPrinters[count].type == printerType.FREEDOM)
                        {
                            ServerPrinters[count].name = ServerPrinters[count].name;
                        }
                        else
                        {
                            ServerPrinters[count].name = ServerPrinters[count].signId + " " + ServerPrinters[count].name;
                        }

                        ServerPrinters[count].colorSupport = model.colorSupport;
                        ServerPrinters[count].duplexSupport = model.duplexSupport;
                        ServerPrinters[count].a3Support = model.a3Support;
                        ServerPrinters[count].scanSupport = model.scanSupport;
                        ServerPrinters[count].manufacturer = model.manufacturer;

                        if (printerObject.Embedded.ContainsKey("drivers"))
                        {
                            foreach (var driverObject in printerObject.Embedded["drivers"])
                            {
                                // Each state row is keyed by an OS name, and its value is a JSON
                                // array of drivers for that OS.
                                foreach (var row in driverObject.State)
                                {
                                    ServerDriverInfo[] tempdriver = null;

                                    try
                                    {
                                        // A row whose value deserializes to null, or is not valid
                                        // driver JSON, is skipped; the other rows are still read.
                                        tempdriver = JsonConvert.DeserializeObject<ServerDriverInfo[]>(row.Value.Value);
                                        if (tempdriver == null)
                                        {
                                            continue;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Debug("SavePrinter: JsonConvert failed {0}", e);
                                        continue;
                                    }
                                    foreach (var driver in tempdriver)
                                    {
                                        driver.operatingSystem = row.Key;
                                        // Drivers that list no languages default to English only.
                                        if (driver.languages == null)
                                        {
                                            driver.languages = new List<String>();
                                            driver.languages.Add("en");
                                        }
                                        ServerPrinters[count].driverInfo.Add(driver);
                                    }
                                }
                            }
                        }
                        count++;
                    }
                }
            }
            catch (Exception EE)
            {
                Log.Debug("ConfigSync: Error in printer content", EE);
                Log.Error("ConfigSync: Printer data Error: {0}", JSON);
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            // The deep copy is taken before the cache is cleared, so matchPrinterLists compares
            // against the state as it was before this call.
            var previousPrinters = InstallerUtils.InstallerUtilities.DeepClone(Printers);

            lock (Printers)
            {
                // The cache is rebuilt in place, so a printer not in the server's list disappears
                // from it.
                Printers.Clear();

                foreach (var printer in ServerPrinters)
                {
                    PrinterInfo prt = new PrinterInfo();

                    prt.driverInfo = new List<PrinterDriverInfo>();

                    prt.name = printer.name;
                    prt.ID = printer.ID;
                    prt.networkID = printer.networkID;
                    // Default ports apply unless a NETWORK address below supplies its own.
                    prt.printPort = DefaultValues.printPort;
         
                    prt.snmpPort = DefaultValues.snmpPort;
                    // FREEDOM printers, and printers whose server address is empty, keep an empty
                    // ipAddress.
                    prt.ipAddress = String.Empty;
                    prt.type = printer.type;
                    if (!String.IsNullOrEmpty(printer.ipAddress))
                    {
                        switch (printer.type)
                        {
                            case printerType.FREEDOM:
                                // No ip address for freedom sign
                                break;
                            case printerType.VIRTUAL:
                                // Get smb printer name, change slash
                                prt.ipAddress = printer.ipAddress.Replace("/", "\\");
                                break;
                            case printerType.NETWORK:
                                // Get ipaddress and port
                                int tmpPort;
                                int tmpSnmp;
                                // Splits the address from the print and SNMP ports, and stores the
                                // ports it returns in place of the defaults.
                                prt.ipAddress = NetworkUtils.NetworkAddress.parseIPWithPorts(
                                   printer.ipAddress,out tmpPort,out tmpSnmp);
                                prt.printPort = tmpPort;
                                prt.snmpPort = tmpSnmp;
                                break;
                        }
                    }

                    prt.location = printer.location;
                    prt.manufacturer = printer.manufacturer;
                    prt.model = printer.model;
                    prt.signId = printer.signId;
                    prt.macAddress = printer.macAddress;
                    if (printer.pdls != null)
                    {
                        prt.pdls = printer.pdls;
                    }
                    prt.active = printer.active;
                    prt.autoInstall = printer.autoInstall;
                    prt.colorSupport = printer.colorSupport;
                    prt.duplexSupport = printer.duplexSupport;
                    prt.defaultMono = printer.defaultMono;
                    prt.defaultDuplex = printer.defaultDuplex;
                    prt.a3Support = printer.a3Support;
                    prt.scanSupport = printer.scanSupport;


                    // Groups the server drivers by OS. For example, drivers for W10_64, W10_64 and
                    // W7_32 yield two PrinterDriverInfo entries, the first holding two drivers.
                    foreach (var srvDrv in printer.driverInfo)
                    {
                        if (!prt.driverInfo.Exists(p => p.operatingSystem.Equals(srvDrv.operatingSystem)))
                        {
                            var drvInfo = new PrinterDriverInfo();

                            drvInfo.Drivers = new List<DriverInfo>();
                            drvInfo.operatingSystem = srvDrv.operatingSystem;
                            prt.driverInfo.Add(drvInfo);
                        }

                        var drv = new DriverInfo();
                        drv.downloadUrl = srvDrv.downloadUrl;
                        drv.driverpath = srvDrv.driverpath;
                        drv.isSigned = srvDrv.signed;
                        drv.languages = srvDrv.languages;
                        drv.name = srvDrv.name;
                        drv.version = srvDrv.version;
                        // The group for this OS exists at this point, because it was created above
                        // when missing, so First never throws here.
                        prt.driverInfo.First(p => p.operatingSystem.Equals(srvDrv.operatingSystem)).Drivers.Add(drv);

                    }
                    // Within one server list, a later printer with the same sign id replaces an
                    // earlier one.
                    if (Printers.Exists(p => p.signId.Equals(prt.signId)))
                    {
                        var removeprt = Printers.Find(p => p.signId.Equals(prt.signId));
                        Printers.Remove(removeprt);
                    }
                    Printers.Add(prt);
                }
            }

            // The file is written before the comparison, by the client's cache (the printers and
            // queues BelneZa reads) from the same server JSON. The result is OK only if the old and new lists are equal.
            ConfigurationUtils.PrinterInfoUtils.SavePrinters(JSON);
            // The comparison runs on the rebuilt cache outside the lock.
            return matchPrinterLists(previousPrinters, Printers);
        }

        /// <summary>
        /// Loads the cache from Printers.json and returns false on any failure, such as a missing
        /// file or bad JSON. The cache is assigned only at the end, so a failure leaves it
        /// unchanged.
        /// </summary>
        public static bool LoadPrinters()
        {
            string configData = null;
            try
            {
                configData = File.ReadAllText(System.IO.Path.Combine(ZalneRen.DefaultValues.ConfPath, "Printers.json"));

                lock (Printers)
                {
                    var cache = JsonConvert.DeserializeObject<ConfigurationUtils.PrinterInfoUtils.QandP>(configData);
                    foreach (var prt in cache.Printers)
                    {
                        // The client's format keeps the raw ports under port (0 when the address gave none, as
                        // in SavePrinters' defaults) and the printer's use on its queue.
                        prt.printPort = prt.port.printPort > 0 ? prt.port.printPort : DefaultValues.printPort;
                        prt.snmpPort = prt.port.snmpPort > 0 ? prt.port.snmpPort : DefaultValues.snmpPort;
                        // Each printer's queue is found by printerID equal to the printer's ID; a
                        // printer without a queue keeps its deserialized flags.
                        var queue = cache.Queues.Find(q => q.printerID == prt.ID);
                        if (queue != null)
                        {
                            prt.active = queue.active;
                            prt.autoInstall = queue.autoInstall;
                            prt.defaultMono = queue.defaultMono;
                            prt.defaultDuplex = queue.defaultDuplex;
                        }
                    }
                    // Replaces the cache with the loaded list; no network filter is applied here.
                    Printers = cache.Printers;
                }

            }
            catch (Exception e)
            {
                Log.Error("Printer: Failed to load printers, data {0}", configData);
                Log.Error("Printer: Failed to load printers", e);
                return false;
            }
            return true;
        }
    }
}
