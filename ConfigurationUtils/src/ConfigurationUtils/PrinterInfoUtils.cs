/*
 * Keeps an in-memory cache of server printers and queues in the static resources object, fills it
 * from HAL JSON sent by a server, saves it to Printers.json and mirrors each printer's identity
 * into registry keys. Server data goes through getServerPrinters, getOneServerPrinter or
 * getServerQueue into Server*Info objects; moveFromServerPrinter and moveFromServerQueue then copy
 * that data into the cached PrinterInfo and QueueInfo objects, and writeToDisk saves the file and
 * raises OnPrintQueueListChanged. LoadPrinters and LoadPrintersUI rebuild the cache from that file
 * and link each queue back to its printer by printerID. Other methods list Windows print queues
 * through the local spooler, read driver data from the registry, rewrite port URLs between http
 * and https, and filter cached queues by network and group. Code that reads or changes the cached
 * lists is expected to hold the lock on resources.
 */
using HalClient.Net.Parser;
using InstallerUtils;
using JobInformation;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using Newtonsoft.Json;
using NetworkUtils;
using ZalneRen;
using PrinterInformation;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using UserInformation;
using WSConfigurationInfo;

namespace ConfigurationUtils
{
    public class PrinterInfoUtils
    {
        /// <summary>
        /// Container whose shape is the content of Printers.json. writeToDisk serializes it whole,
        /// LoadPrinters and LoadPrintersUI deserialize it, and SavePrinters deep-clones it to keep
        /// a snapshot for comparison.
        /// </summary>
        public class QandP
        {
            public List<PrinterInfo> Printers;
            public List<QueueInfo> Queues;

            /// <summary>
            /// Both lists start empty, so a new cache can be iterated and serialized at once. A
            /// deserialized file can still set either list to null, which is why LoadPrintersUI
            /// checks both after loading.
            /// </summary>
            public QandP()
            {
                Printers = new List<PrinterInfo>();
                Queues = new List<QueueInfo>();
            }
        }

        /// <summary>
        /// The shared cache of server printers and queues. Code that touches the lists locks on
        /// this object; LoadPrinters and LoadPrintersUI replace its lists, not the instance.
        /// </summary>
        static private QandP resources = new QandP();

        /// <summary>
        /// Optional callback. NotifyPrintQueueListChanged calls it with the resIds of the cached
        /// NETWORK queues after writeToDisk succeeds and when LoadPrinters fills in missing resIds
        /// or resets the file. It runs on the calling thread while the resources lock is held.
        /// </summary>
        public static Action<IEnumerable<string>> OnPrintQueueListChanged = null;

        #region Tmp ports
        /// <summary>
        /// A port name that starts with tmpPortStart and ends with tmpPortEnd marks a temporary
        /// port. getAllQueuesWin, getInstalledQueues and getPrintersCount' callers' filters skip
        /// queues on such ports.
        /// </summary>
        public const string tmpPortStart = "Pix";
        public const string tmpPortEnd = "---";
        #endregion
        #region Filters
        /// <summary>
        /// This funtion filters out queues without connection to userGroups or wsGroups
        /// If a queue has no groups set (exclusive groups), this is regarded as a global
        /// queue and should not be removed.
        /// </summary>
        /// <param name="queues"></param>
        /// <param name="userGroups"></param>
        /// <param name="wsGroups"></param>
        public static List<QueueInfo> filterQueuesByExclusiveGroups(List<QueueInfo> queues, List<string> userGroups, List<string> wsGroups)
        {
            // Builds a new list and leaves the input unchanged, keeping input order. For example,
            // a queue with groups ["g1","g2"] and userGroups ["g2"] is kept; a queue with groups
            // ["g3"] and no match in either list is dropped; a queue with null or empty groups is
            // always kept. A null userGroups or wsGroups counts as having no groups.
            var filteredQueues = new List<QueueInfo>();
            foreach (var queue in queues)
            {
                // Each queue is added at most once, because the inner loop breaks on the first
                // group that matches either list.
                if (queue.groups != null && queue.groups.Count > 0)
                {
                    // The queue has groups
                    foreach (var group in queue.groups)
                    {
                        if (userGroups != null && userGroups.Contains(group))
                        {
                            filteredQueues.Add(queue);
                            break;
                        }

                        if (wsGroups != null && wsGroups.Contains(group))
                        {
                            filteredQueues.Add(queue);
                            break;
                        }
                    }
                }
                else
                {
                    filteredQueues.Add(queue);
                }
            }
            return filteredQueues;
        }

        /// <summary>
        /// This funtion selects all queues with autoInstall or with autoInstall groups in userGroups or wsGroups
        /// </summary>
        /// <param name="queues"></param>
        /// <param name="userGroups"></param>
        /// <param name="wsGroups"></param>
        public static List<QueueInfo> getAutoInstallQueuesByGroups(List<QueueInfo> queues, List<string> userGroups, List<string> wsGroups)
        {
            // Explicit autoInstallGroups take precedence over the autoInstall flag. For example, a
            // queue with autoInstall true and autoInstallGroups ["g5"] is left out when neither
            // group list holds "g5". A queue with no autoInstallGroups is selected only when
            // autoInstall is true.
            var autoInstallQueues = new List<QueueInfo>();
            foreach (var queue in queues)
            {
                if (queue.autoInstallGroups != null && queue.autoInstallGroups.Count > 0)
                {
                    // The Queue has AutoInstallGroups set
                    foreach (var group in queue.autoInstallGroups)
                    {
                        if (userGroups != null && userGroups.Contains(group))
                        {
                            autoInstallQueues.Add(queue);
                            break;
                        }

                        if (wsGroups != null && wsGroups.Contains(group))
                        {
                            autoInstallQueues.Add(queue);
                            break;
                        }
                    }
                }
                else
                {
                    if (queue.autoInstall)
                        autoInstallQueues.Add(queue);
                }
            }
            return autoInstallQueues;
        }

        /// <summary>
        /// A queue counts as global when its global flag is set, or when releaseFromOtherNetworks
        /// is set and releaseNetworks holds one of the network uids from WSConfigInfo.nwGetUids.
        /// releaseNetworks must be non-null whenever releaseFromOtherNetworks is true.
        /// getServerQueueResource fills releaseNetworks only when the link section is present.
        /// </summary>
        public static bool isQueueGlobal(QueueInfo queue)
        {
            // Check if queue is global
            if (queue.global)
                return true;

            // Check if releaseFromOtherNetworks is enabled and network from company is included
            if (queue.releaseFromOtherNetworks)
            {
                // The uids are read again on every call. The filters below call this once for each
                // queue, inside the resources lock.
                var uids = WSConfigInfo.nwGetUids();
                foreach (var uid in uids)
                {
                    if (queue.releaseNetworks.Contains(uid))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns a new list of cached queues that can be used here: global queues, queues whose
        /// printer has no networkID, and queues whose printer's network WSConfigInfo.nwFound
        /// reports as registered. A non-global queue with a null printer is dropped.
        /// </summary>
        public static List<QueueInfo> getNWFilteredQueues()
        {
            // Safety net, if no resources, start with empty lists
            if (resources.Printers == null || resources.Queues == null)
            {
                resources = new QandP();
                return resources.Queues;
            }

            var retQueues = new List<QueueInfo>();
            // Read once before the loop. When no network exists, only global queues and queues on
            // printers without a network are returned.
            bool checkNw = WSConfigInfo.nwExist();
            lock (resources)
            {
                foreach (var queue in resources.Queues)
                {
                    if (isQueueGlobal(queue))             // global queue or releaseFromOtherNetworks
                    {
                        retQueues.Add(queue);
                    }
                    else if (queue.printer != null)       // Local queue, check network
                    {
                        // An empty networkID means the printer belongs to no network, so it is
                        // treated as local and always kept.
                        if (string.IsNullOrEmpty(queue.printer.networkID))
                        {
                            // No network set, local printer
                            retQueues.Add(queue);
                        }
                        else if (checkNw && WSConfigInfo.nwFound(queue.printer.networkID))
                        {
                            // network printer, check if registred here
                            retQueues.Add(queue);
                        }
                    }
                }
            }
            return retQueues;
        }

        /// <summary>
        /// Returns a new list of printers usable here. A printer on an unregistered network is
        /// still included when any of its queues is global, so a globally released queue's printer
        /// remains visible.
        /// </summary>
        public static List<PrinterInfo> getNWFilteredPrts()
        {
            // Safety net, if no resources, start with empty lists
            if (resources.Printers == null || resources.Queues == null)
            {
                resources = new QandP();
                return resources.Printers;
            }

            var retPrinters = new List<PrinterInfo>();
            bool checkNw = WSConfigInfo.nwExist();
            lock (resources)
            {
                foreach (var prt in resources.Printers)
                {
                    if (string.IsNullOrEmpty(prt.networkID))
                    {
                        // No network set, local printer
                        retPrinters.Add(prt);
                    }
                    else if (checkNw && WSConfigInfo.nwFound(prt.networkID))
                    {
                        // network printer, check if registred here
                        retPrinters.Add(prt);
                    }
                    else 
                    {
                        // network printer, not registred here, check if it has a global queue
                        foreach (var queue in resources.Queues)
                        {
                            if ((isQueueGlobal(queue)) && // global queue or releaseFromOtherNetworks
                                 !string.IsNullOrEmpty(queue.printerID) && 
                                 queue.printerID.Equals(prt.ID))
                            {
                                retPrinters.Add(prt);
                                break;
                            }
                        }
                    }
                }
            }

            return retPrinters;
        }
        #endregion

        /// <summary>
        /// Returns the live cached list, not a copy. Callers that iterate or change it should hold
        /// the resources lock, as the lookup methods below do. Those methods take the lock and then
        /// call this.
        /// </summary>
        public static List<QueueInfo> getQueues()
        {
            if (resources == null)
                resources = new QandP();
            return resources.Queues;
        }

        /// <summary>
        /// Returns the live cached printer list. The same locking rule as getQueues applies.
        /// </summary>
        public static List<PrinterInfo> getPrinters()
        {
            if (resources == null)
                resources = new QandP();
            return resources.Printers;
        }

        #region Parse JSON from sever
        /// <summary>
        /// Parses the JSON of a single printer with its embedded queues and merges it into the
        /// cache. It then returns the cached queue whose ID contains queueId, or null when the JSON
        /// is empty, cannot be parsed, or no queue matches. The cache is changed here but not
        /// written to disk.
        /// </summary>
        public static QueueInfo GetQueueInfoFromServer(string JSON, string queueId, string queueName)
        {
            QueueInfo retQueue = null;
            if (String.IsNullOrEmpty(JSON))
            {
                return null;
            }
            ServerPrinterInfo srvPrt = getOneServerPrinter(JSON);
            if (srvPrt == null) 
            {
                return null;
            }

            lock (resources)
            {
                // A printer not yet cached is added. A cached one is overwritten only when the
                // server version is strictly higher, so an equal version keeps the cached data.
                var fnd = resources.Printers.Find(p => p.ID == srvPrt.ID);
                if (fnd == null)
                {
                    fnd = new PrinterInfo();
                    moveFromServerPrinter(srvPrt, fnd);
                    resources.Printers.Add(fnd);
                }
                else if (srvPrt.version > fnd.version)
                {
                    moveFromServerPrinter(srvPrt, fnd);
                }

                foreach (var srvQ in srvPrt.queues)
                {
                    // Queues are merged by full ID with the same rule: new ones are added,
                    // existing ones are replaced only by a higher version. New queues are linked
                    // to the cached printer object.
                    var queue = resources.Queues.Find(q => q.ID == srvQ.ID);
                    if (queue == null)
                    {
                        queue = new QueueInfo(fnd);
                        moveFromServerQueue(srvQ, queue);
                        resources.Queues.Add(queue);
                    }
                    else if (srvQ.version > queue.version)
                    {
                        moveFromServerQueue(srvQ, queue);
                    }

                    // queueId is matched as a substring of the server queue ID. If several queues
                    // match, the last one in the server's list is returned.
                    if (srvQ.ID != null && srvQ.ID.Contains(queueId))
                    {
                        retQueue = queue;
                    }
                }
            }
            return retQueue;
        }

        /// <summary>
        /// Exact, case-sensitive match on signId. The first printer in cache order wins, and
        /// printers without a signId are skipped. The lock on resources can be taken again by the
        /// same thread, so callers already holding it do not block here.
        /// </summary>
        public static PrinterInfo GetPrinterInfoBySignId(string signId)
        {
            if (!String.IsNullOrEmpty(signId))
            {
                lock (resources)
                {
                    var prts = PrinterInfoUtils.getPrinters();
                    if (prts != null && prts.Any())
                    {
                        return prts.FirstOrDefault(p => !String.IsNullOrEmpty(p.signId) && p.signId.Equals(signId));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Compares the cached ipAddress as an exact string. moveFromServerPrinter strips ports
        /// from that value, so IP must be passed without them. A null or empty IP never matches.
        /// </summary>
        public static PrinterInfo GetPrinterInfoByIP(string IP)
        {
            lock (resources)
            {
                var prts = PrinterInfoUtils.getPrinters();
                if (prts != null && prts.Any())
                {
                    return prts.FirstOrDefault(p => !String.IsNullOrEmpty(p.ipAddress) && p.ipAddress == IP);
                }
            }
            return null;
        }

        /// <summary>
        /// Exact match on resId, the short resource ID that moveFromServerQueue derives from the
        /// full queue ID.
        /// </summary>
        public static QueueInfo GetQueueInfoByResId(string resId)
        {
            if (!String.IsNullOrEmpty(resId))
            {
                lock (resources)
                {
                    var queues = PrinterInfoUtils.getQueues();
                    if (queues != null && queues.Any())
                    {
                        return queues.FirstOrDefault(q => !String.IsNullOrEmpty(q.resId) && q.resId.Equals(resId));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the full ID of the first cached queue whose ID contains uri as a substring, or
        /// null. A short or partial uri can therefore match an unintended queue that happens to
        /// contain the same text.
        /// </summary>
        public static string GetQueueURLbyUri(string uri)
        {
            if (!String.IsNullOrEmpty(uri))
            {
                lock (resources)
                {
                    var queues = PrinterInfoUtils.getQueues();
                    if (queues != null && queues.Any())
                    {
                        var queue = queues.FirstOrDefault(q => !String.IsNullOrEmpty(q.ID) && q.ID.Contains(uri));
                        if (queue != null)
                        {
                            return queue.ID;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first cached printer whose ID contains uri as a substring, or null when uri
        /// is empty or nothing matches.
        /// </summary>
        public static PrinterInfo GetPrinterInfobyUri(string uri)
        {
            if (!String.IsNullOrEmpty(uri))
            {
                lock (resources)
                {
                    var prts = PrinterInfoUtils.getPrinters();
                    if (prts != null && prts.Any())
                    {
                        return prts.FirstOrDefault(p => !String.IsNullOrEmpty(p.ID) && p.ID.Contains(uri));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Substring match on the queue ID, like GetQueueURLbyUri, but returns the queue object
        /// itself.
        /// </summary>
        public static QueueInfo GetQueueInfobyUri(string uri)
        {
            if (!String.IsNullOrEmpty(uri))
            {
                lock (resources)
                {
                    var queues = PrinterInfoUtils.getQueues();
                    if (queues != null && queues.Any())
                    {
                        return queues.FirstOrDefault(q => !String.IsNullOrEmpty(q.ID) && q.ID.Contains(uri));
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Narrows the candidates by substring match on the ID. For example, with no match it
        /// returns null. With exactly one match it returns that queue whatever queueName is. With
        /// two or more matches it returns the one whose name equals queueName exactly, or null.
        /// </summary>
        public static QueueInfo GetQueueInfobyUri(string uri, string queueName)
        {
            if (!String.IsNullOrEmpty(uri))
            {
                lock (resources)
                {
                    var queues = PrinterInfoUtils.getQueues();
                    QueueInfo queue = null;
                    if (queues != null && queues.Any())
                    {
                        queues = queues.FindAll(q => (!String.IsNullOrEmpty(q.ID) && q.ID.Contains(uri)));
                        if (queues == null || queues.Count() == 0)
                        {
                            return null;
                        }

                        if (queues.Count() == 1)
                        {
                            return queues[0];
                        }

                        queue = queues.Find(q => q.name.Equals(queueName));

                        return queue;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first queue whose linked printer has this signId. Queues with no linked
        /// printer are skipped.
        /// </summary>
        public static QueueInfo GetQueueInfoBySignID(string signId)
        {
            if (!String.IsNullOrEmpty(signId))
            {
                lock (resources)
                {
                    var queues = PrinterInfoUtils.getQueues();
                    if (queues != null)
                    {
                        return queues.FirstOrDefault(q => q.printer != null && q.printer.signId.Equals(signId));
                    }
                }
            }
            return null;
        }  

        /// <summary>
        /// Builds a list of network addresses for cached NETWORK-type printers that have a
        /// networkID. FREEDOM and VIRTUAL printers are skipped. With a null or empty nwUids every
        /// network is accepted; otherwise the printer's network resource ID must be in the list.
        /// </summary>
        public static List<NetworkAddress> getPrinterAddresses(List<string> nwUids)
        {
            var ret = new List<NetworkAddress>();
            lock(resources)
            {
                var prts = PrinterInfoUtils.getPrinters();
                foreach (var prt in prts)
                {
                    if (prt.type != printerType.VIRTUAL && 
                        prt.type != printerType.FREEDOM &&
                        !String.IsNullOrEmpty(prt.networkID))
                    {
                        // The networkID is a full resource link, so its short resource ID is
                        // extracted before it is compared with nwUids.
                        var nwUid = ZalneRen.DefaultValues.getResourceID(prt.networkID);
                        if (nwUids == null || nwUids.Count() <= 0 || nwUids.Contains(nwUid))
                        {
                            var addr = new NetworkAddress();
                            var netAddr = NetworkAddress.Parse(prt.ipAddress, false);
                            foreach (IPAddress ip in netAddr.getIPs())
                            {
                                addr.addIPAndSubnet(new IPAndSubnet(ip, IPAddress.Parse("255.255.255.0")));
                                ret.Add(addr);
                            }
                        }
                    }
                }
            }
            return ret;
        }

        #endregion
        #region Printer queue APIs
        public static PrinterInformation.printerType getPrinterType(string addr)
        {
            if(String.IsNullOrEmpty(addr))
                return PrinterInformation.printerType.FREEDOM;
             
            if (addr.StartsWith("\\\\"))
                return PrinterInformation.printerType.VIRTUAL;

            return PrinterInformation.printerType.NETWORK;            
        }

        public static bool isTorrarioPort(string portName)
        {
            if (portName.Contains(":" + ZalneRen.DefaultValues.IppPrintPort.ToString() + "/ipp/") ||
                portName.Contains(":" + ZalneRen.DefaultValues.WebServerSecurePort.ToString() + "/ipp/"))
                return true;

            return false;
        }

        public static string buildRedirectUrl(string printerName, string cmd)
        {
            // Printer name must be in UNC format, start with '\\'
            if (!printerName.StartsWith("\\\\"))
                return null;

            // Now get the share name and computer name separately
            var parts = printerName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Empty entries are removed, so the leading backslashes leave no parts. A name such as
            // "\\\\srv\\q\\x" gives three parts and is rejected.
            if (parts.Count() != 2)
                return null;

            string url = null;
            try
            {
                var na = NetworkAddress.Parse(parts[0], false);
                if (na == null || na.getIPs().Count() == 0)
                {
                    return null;
                }

                // Prefers the address's own text form. If that is empty, it falls back to the
                // first resolved IP whose text is non-empty.
                var host = na.ToString(false);
                if (String.IsNullOrEmpty(host))
                {
                    SimpleLog.Log.Error("BuildRedirectedURL: host not found, IP's: {0}", na.getIPs().Count());
                    foreach(var ip in na.getIPs())
                    {
                        SimpleLog.Log.Error("BuildRedirectedURL: IP: {0}", ip.ToString() == null ? "null" : ip.ToString());
                        if (!String.IsNullOrEmpty(ip.ToString()))
                        {
                            host = ip.ToString();
                            break;
                        }
                    }
                    if (String.IsNullOrEmpty(host))
                    {
                        return null;
                    }
                }

                // Check if special format - use outside brackets for IPv6
                if (host.Contains(":"))
                    host = "[" + host + "]";

                // HttpUtility.UrlEncode encodes the share name so that spaces and reserved
                // characters survive in the query string.
                string queue = System.Web.HttpUtility.UrlEncode(parts[1]);

                url = String.Format("https://{0}:{1}/Redirect?cmd={2}&qname={3}",
                            host,
                            ZalneRen.DefaultValues.RedirectorPort,
                            cmd,
                            queue);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("PrinterInfoUtil: exception in buildRedirectUrl, cc = {0}", e.Message);
            }
            return url;
        }

        /// <summary>
        /// Lists the distinct FullNames of the connection queues only (queues connected from other
        /// print servers). Local queues are excluded because onlyConnections is true.
        /// </summary>
        public static List<string> getShares()
        {
            var queues = getPrinterQueues(false, true);
            var shares = new List<string>();
            foreach (var queue in queues)
            {
                if (!String.IsNullOrEmpty(queue.FullName) && !shares.Contains(queue.FullName))
                {
                    shares.Add(queue.FullName);
                }
            }
            return shares;
        }

        /// <summary>
        /// Always returns a collection. Both loops retry every two seconds with no limit, so a
        /// spooler that stays unavailable blocks the caller indefinitely.
        /// </summary>
        private static PrintQueueCollection getPrinterQueues(bool includeShared = false, bool onlyConnections = false)
        {
            LocalPrintServer prtServer = null;
            PrintQueueCollection queues = null;

            while (true)
            {
                try
                {
                    // Creating the local print server fails while the spooler is down. After each
                    // failure the loop waits and asks InstallerUtilities to restart the spooler if
                    // needed.
                    prtServer = new LocalPrintServer();
                    break;
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Debug("PrinterUtil: Get printserver exception {0}", e.Message);
                    System.Threading.Thread.Sleep(2000);
                    InstallerUtilities.RestartSpoolerIfNeeded();
                }
            }
            while (true)
            {
                try
                {
                    EnumeratedPrintQueueTypes[] enumerationFlags;
                    if (onlyConnections)
                    {
                        // Only connection queues are asked for, so local queues are not listed.
                        enumerationFlags = new[] { EnumeratedPrintQueueTypes.Connections };
                    }
                    else
                    {
                        enumerationFlags = new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };
                    }

                    // Shared queues are fetched separately and appended to the same collection
                    // when includeShared is set.
                    queues = prtServer.GetPrintQueues(enumerationFlags);
                    if (includeShared)
                    {
                        enumerationFlags = new[] { EnumeratedPrintQueueTypes.Shared };
                        PrintQueueCollection prtQueues = null;

                        prtQueues = prtServer.GetPrintQueues(enumerationFlags);
                        foreach (var q in prtQueues)
                        {
                            queues.Add(q);
                        }
                    }
                    break;
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Debug("PrinterUtil: Get printQueues exception {0}", e.Message);
                    System.Threading.Thread.Sleep(2000);
                }
            }


            return queues;
        }

        /// <summary>
        /// Sets total to the number of local and connection queues the spooler lists, torrario to
        /// those whose port passes isTorrarioPort, and conf to the number of cached server
        /// printers. A failure while listing queues is logged and leaves total and torrario at
        /// their partial counts, but conf is still set.
        /// </summary>
        public static void getPrintersCount(out int conf, out int total, out int torrario)
        {
            total = torrario = 0;
            // Count torrario and all queues installed
            try
            {
                var queues = getPrinterQueues();
                foreach (var queue in queues)
                {
                    var port = queue.QueuePort;
                    total = total + 1;
                    if (port != null && !String.IsNullOrEmpty(port.Name) && isTorrarioPort(port.Name))
                    {
                        torrario = torrario + 1;
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("getPrintersCount: Unexpected exception: {0}", e.Message);
            }

            // Conf printers
            lock (resources)
            {
                var prts = getPrinters();
                conf = prts.Count();
            }
        }

        /// <summary>
        /// Builds the key path from the environment path and the driver name. For example, path
        /// "Windows x64\\Drivers\\Version-3" and drvName "X" give
        /// "SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\Windows
        /// x64\\Drivers\\Version-3\\X". Returns null when the key is missing or has no InfPath. The
        /// version comes from DriverVersion and may be null.
        /// </summary>
        private static DriverInfo getDriver(string path, string drvName, string os)
        {
            RegistryKey regKeyEnvironments = null; // PrinterDriver
            DriverInfo drvInfo = null;
            try
            {
                string keyPath = "SYSTEM\\CurrentControlSet\\Control\\Print\\Environments\\";
                keyPath = Path.Combine(keyPath, path);
                keyPath = Path.Combine(keyPath, "{0}");
                keyPath = String.Format(keyPath, drvName);

                regKeyEnvironments = Registry.LocalMachine.OpenSubKey(keyPath, false);
                if (regKeyEnvironments != null)
                {
                    var infPath = (string)regKeyEnvironments.GetValue("InfPath");
                    if (!String.IsNullOrEmpty(infPath))
                    {
                        drvInfo = new DriverInfo(drvName, string.Empty, infPath);
                        drvInfo.operatingSystem = os;
                        drvInfo.version = (string)regKeyEnvironments.GetValue("DriverVersion");
                    }
                }
            }
            finally
            {
                if (regKeyEnvironments != null)
                {
                    regKeyEnvironments.Close();
                }
            }
            return drvInfo;
        }

        /// <summary>
        /// Takes the name of a printer driver and searches for the following registry keys:
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-3\<printerDrv>
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-4\<printerDrv>
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\<printerDrv>
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-4\<printerDrv>
        /// 
        /// For each that is found a DriverInfo object is populated with the driver information (version,
        /// name, inf-path and operating system) and added to a list.
        /// </summary>
        /// <param name="driverName"></param>
        /// <returns></returns>
        public static List<DriverInfo> getDriverInfoALL(string driverName)
        {
            // Derives both OS labels from the local one. For example, "WIN_10_64" gives OS32
            // "WIN_10_32" and OS64 "WIN_10_64", and "WIN_10_32" gives OS64 "WIN_10_64". Each
            // DriverInfo is tagged with the label for its architecture.
            var local_os = NetworkUtils.Win32Utils.GetOSVersion();
            var OS32 = local_os.EndsWith("_32") ? local_os : local_os.Replace("_64", "_32");
            var OS64 = local_os.EndsWith("_32") ? local_os.Replace("_32", "_64") : local_os;
            var drvList = new List<DriverInfo>();
            DriverInfo drvInfo = new DriverInfo();
            RegistryKey regKeyEnvironments = null; // PrinterDriver
            try
            {
                // An empty driver name returns an empty list without touching the registry.
                if (String.IsNullOrEmpty(driverName))
                {
                    return drvList;
                }

                // The list order is fixed: x86 Version-3, x86 Version-4, x64 Version-3, x64
                // Version-4. Only drivers that are found are included.
                drvInfo = getDriver("Windows NT x86\\Drivers\\Version-3", driverName, OS32);
                if (drvInfo != null)
                {
                    drvList.Add(drvInfo);
                }
                drvInfo = getDriver("Windows NT x86\\Drivers\\Version-4", driverName, OS32);
                if (drvInfo != null)
                {
                    drvList.Add(drvInfo);
                }
                drvInfo = getDriver("Windows x64\\Drivers\\Version-3", driverName, OS64);
                if (drvInfo != null)
                {
                    drvList.Add(drvInfo);
                }
                drvInfo = getDriver("Windows x64\\Drivers\\Version-4", driverName, OS64);
                if (drvInfo != null)
                {
                    drvList.Add(drvInfo);
                }
            }
            finally
            {
                if (regKeyEnvironments != null)
                {
                    regKeyEnvironments.Close();
                }
            }
            return drvList;
        }

        /// <summary>
        /// Takes the name of a printer driver and searches for the following registry keys:
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-3\<printerDrv>
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows NT x86\Drivers\Version-4\<printerDrv>
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-3\<printerDrv>
        /// SYSTEM\CurrentControlSet\Control\Print\Environments\Windows x64\Drivers\Version-4\<printerDrv>
        /// 
        /// Only driver version for operating system is checked
        /// </summary>
        /// <param name="driverName"></param>
        /// <returns></returns>
        public static DriverInfo getDriverInfoOS(string driverName)
        {
            // Looks only in the environment for the local OS's bitness and tries Version-3 before
            // Version-4. It never returns null: when neither key is found, it returns an empty
            // DriverInfo. Callers test its fields instead of testing for null.
            var local_os = NetworkUtils.Win32Utils.GetOSVersion();
            DriverInfo drvInfo;
            // Check 32 bit
            if (local_os.EndsWith("_32"))
            {
                drvInfo = getDriver("Windows NT x86\\Drivers\\Version-3", driverName, local_os);
                if (drvInfo == null)
                {
                    drvInfo = getDriver("Windows NT x86\\Drivers\\Version-4", driverName, local_os);
                    if (drvInfo == null)
                    {
                        drvInfo = new DriverInfo();
                    }
                }
            }
            else
            {
                drvInfo = getDriver("Windows x64\\Drivers\\Version-3", driverName, local_os);
                if (drvInfo == null)
                {
                    drvInfo = getDriver("Windows x64\\Drivers\\Version-4", driverName, local_os);
                    if (drvInfo == null)
                    {
                        drvInfo = new DriverInfo();
                    }
                }
            }
            return drvInfo;
        }

        /// <summary>
        /// Asks the spooler for the installed queues on every call and returns the Windows name of
        /// the first queue whose resId equals resId, or an empty string when none matches.
        /// </summary>
        public static string getRealQueueName(string resId)
        {
            var queues = getInstalledQueues();
            foreach(var queue in queues)
            {
                if (queue.resId == resId)
                    return queue.name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Also enumerates the spooler each time. The resId comes from the queue's port name, so
        /// only queues on ports recognized by getInstalledQueues can match.
        /// </summary>
        public static bool isQueueInstalled(string resId)
        {
            var queues = getInstalledQueues();
            foreach (var queue in queues)
            {
                if (!String.IsNullOrEmpty(queue.resId) && queue.resId.Equals(resId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when at least one queue on a recognized ipp port is installed. Queues on other
        /// ports do not count.
        /// </summary>
        public static bool anyPrintersInstalled()
        {
            return getInstalledQueues().Count() > 0;
        }

        /// <summary>
        /// Unlike getInstalledQueues, this keeps queues on any non-temporary port, and includes
        /// shared queues on request. For a port that follows the ipp URL shape, it fills signId
        /// and, when the split gives exactly five parts, resId and the cached queue data.
        /// </summary>
        public static List<QueueInfo> getAllQueuesWin(bool includeShared = false)
        {
            var queues = new List<QueueInfo>();
            var printerQueues = getPrinterQueues(includeShared);
            SimpleLog.Log.Debug("getAllQueuesWin: Found {0} installed queues", printerQueues.Count());

            foreach (var printerQueue in printerQueues)
            {
                var prtInfo = new QueueInfo();
                var resId = string.Empty;

                // Ignore queues without port
                var port = printerQueue.QueuePort;
                if (port == null || String.IsNullOrEmpty(port.Name) ||
                    port.Name.StartsWith(tmpPortStart) && port.Name.EndsWith(tmpPortEnd))
                    continue;

                var parts = port.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 3 && parts[2].Equals("ipp"))
                {
                    var signId = parts[3];

                    if (parts.Length == 5)     // Atleast 5 parts to find ResId
                    {
                        resId = parts[4];
                        var oldQueue = GetQueueInfoByResId(resId);
                        if (oldQueue != null)
                        {
                            // The cached queue is deep-cloned, so that the port, name and driver
                            // fields set below do not change the entry in the cache.
                            prtInfo = InstallerUtilities.DeepClone<QueueInfo>(oldQueue);
                        }
                    }

                    // Links the cached printer with this signId. If none is found, only the signId
                    // is recorded on the queue's existing printer object.
                    var printer = GetPrinterInfoBySignId(signId);
                    if (printer != null)
                    {
                        prtInfo.printer = printer;
                    }
                    else
                        prtInfo.printer.signId = signId;
                }

                // These fields always come from Windows, so they override any values copied from
                // the cached queue.
                prtInfo.attr = (PrintQueueAttr)printerQueue.QueueAttributes;
                prtInfo.resId = resId;
                prtInfo.name = printerQueue.FullName;
                prtInfo.portName = printerQueue.QueuePort.Name;
                // Driver data is read from the registry for the local OS by the spooler's driver
                // name. When nothing is found, it is an empty DriverInfo, never null.
                prtInfo.driverInfo = getDriverInfoOS(printerQueue.QueueDriver.Name);
                prtInfo.active = true;
                queues.Add(prtInfo);
            }

            return queues;
        }

        /// <summary>
        /// Lists only spooler queues whose port passes isTorrarioPort and has the ipp URL shape.
        /// Each is returned as a QueueInfo that starts from a clone of the cached queue when one
        /// matches its resId. Fresh objects are returned each time, so changing them does not
        /// affect the cache.
        /// </summary>
        public static List<QueueInfo> getInstalledQueues()
        {
            var queues = new List<QueueInfo>();

            var printerQueues = getPrinterQueues();
       
            foreach (var printerQueue in printerQueues)
            {
                var port = printerQueue.QueuePort;

                // Ignore queues without port
                if (port == null || String.IsNullOrEmpty(port.Name) || 
                    (port.Name.StartsWith(tmpPortStart) && port.Name.EndsWith(tmpPortEnd)))
                    continue;

                if (!isTorrarioPort(port.Name))
                    continue;

                var parts = port.Name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // At least four parts are needed, so that parts[3] (the signId) exists. Shorter
                // port names are skipped.
                if (parts.Length < 4)
                    continue;
               
                // The third part must be the literal "ipp". The length check before it is always
                // true at this point.
                if (parts.Length > 2 && !parts[2].Equals("ipp"))
                    continue;

                var prtInfo = new QueueInfo();
                var resId = string.Empty;
                var signId = parts[3];

                // Five or more parts means a resId is present at parts[4]. Any further parts are
                // ignored.
                if (parts.Length > 4)     // Atleast 5 parts to find ResId
                {
                    resId = parts[4];
                    var oldQueue = GetQueueInfoByResId(resId);
                    if (oldQueue != null)
                    {
                        prtInfo = InstallerUtilities.DeepClone<QueueInfo>(oldQueue);
                    }
                }

                prtInfo.attr = (PrintQueueAttr)printerQueue.QueueAttributes;
                prtInfo.resId = resId;
                prtInfo.name = printerQueue.FullName;
                prtInfo.portName = printerQueue.QueuePort.Name;
                prtInfo.driverInfo = getDriverInfoOS(printerQueue.QueueDriver.Name);

                // The printer link is set after the other fields, so it replaces whatever printer
                // the cloned cache entry carried with the current cached printer for this signId.
                var printer = GetPrinterInfoBySignId(signId);
                if (printer != null)
                {
                    prtInfo.printer = printer;
                }
                else
                    prtInfo.printer.signId = signId;

                prtInfo.active = true;
                queues.Add(prtInfo);
            }         
            return queues;
        }
        #endregion

        #region Local registry
        /// <summary>
        /// Compares one old and one new queue field by field and returns OBJECTS_CHANGED at the
        /// first difference: name, presence of driver info, driver name, driver version, presence
        /// of printer, printer ID, printer IP (not for FREEDOM) and active flag. If all of these
        /// match, it returns OK. Other fields, such as groups, are not compared.
        /// </summary>
        private static ZalneRen.DefaultValues.ErrorCodes matchTwoPrinters(QueueInfo oldQueue, QueueInfo newQueue)
        {
            // This will be called as part of an iteration, we can not do a lock(PrinterUtils.resources) here
            // We could create a separate list, but for now, we trust the caller and iterates over a cloned object
            if (oldQueue.name != newQueue.name)
            {
                SimpleLog.Log.Debug("MatchQueues(0): {0}, {1}", oldQueue.name, newQueue.name);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            if (newQueue.driverInfo == null || oldQueue.driverInfo == null)
            {
                SimpleLog.Log.Debug("MatchQueues(2): {0}, {1}", oldQueue.driverInfo == null ? "null" : "X", newQueue.driverInfo == null ? "null" : "X");
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            if (oldQueue.driverInfo.name != newQueue.driverInfo.name)
            {
                SimpleLog.Log.Debug("MatchQueues(3): {0}, {1}", oldQueue.driverInfo.name, newQueue.driverInfo.name);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            if (oldQueue.driverInfo.version != newQueue.driverInfo.version)
            {
                SimpleLog.Log.Debug("MatchQueues(4): {0}, {1}", oldQueue.driverInfo.name, newQueue.driverInfo.name);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            if (oldQueue.printer == null || newQueue.printer == null)
            {
                SimpleLog.Log.Debug("MatchQueues(5): {0}, {1}", oldQueue.printer == null ? "null" : "X", newQueue.printer == null ? "null" : "X");
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }


            if (oldQueue.printer.ID != newQueue.printer.ID)
            {
                SimpleLog.Log.Debug("MatchQueues(6): {0}, {1}", oldQueue.printer.ID, newQueue.printer.ID);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            // FREEDOM printers have no IP address (moveFromServerPrinter leaves it empty), so
            // their addresses are not compared.
            if ((oldQueue.printer.type != printerType.FREEDOM) && (oldQueue.printer.ipAddress != newQueue.printer.ipAddress))
            {
                SimpleLog.Log.Debug("MatchQueues(7): {0}, {1}", oldQueue.printer.ipAddress, newQueue.printer.ipAddress);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            if (oldQueue.active != newQueue.active)
            {
                SimpleLog.Log.Debug("MatchQueues(5): {0}, {1}", oldQueue.active, newQueue.active);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            return DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Compare two lists of Queue Infos
        /// </summary>
        /// <param name="oldResources"></param>
        /// <param name="newResources"></param>
        /// <returns></returns>
        private static ZalneRen.DefaultValues.ErrorCodes matchQueueLists(QandP oldResources, QandP newResources)
        {
            // This will be called as part of an iteration, we can not do a lock(PrinterUtils.resources) here
            // We expect caller to use other lists than resouces or atleast locking resources.

            if (oldResources.Queues.Count != newResources.Queues.Count)
            {
                SimpleLog.Log.Debug("MatchQueues: OC: {0}, NC: {1}", oldResources.Queues.Count, newResources.Queues.Count);
                return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            foreach (var oldQueue in oldResources.Queues)
            {
                // Queues are paired by resId, not by list position, so a reordered list still
                // compares as OK.
                var newQueue = newResources.Queues.Find(q => q.resId == oldQueue.resId);
                if (newQueue == null)
                {
                    SimpleLog.Log.Debug("MatchQueues: NP: null, SI: {0}", oldQueue.resId);
                    return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
                }

                if (matchTwoPrinters(oldQueue, newQueue) != DefaultValues.ErrorCodes.OK)
                    return DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            return DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Convert string to boolean, yea, missing in .NET
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                case "t":
                case "1":
                    return true;
                case "false":
                case "f":
                case "0":
                case "":
                case "null":
                    return false;
                default:
                    throw new InvalidCastException("You can't cast a weird value to a bool!");
            }
        }
        #region Etag
        /// <summary>
        /// Sets the etag for current Printers json
        /// </summary>
        /// <param name="Etag"></param>
        public static void setCurrentPrinterEtag(string Etag)
        {
            RegistryKey regHomeSub = null;
            try
            {
                string keyName = DefaultValues.RegPrnPath;
                regHomeSub = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (regHomeSub == null)
                {
                    regHomeSub = Registry.LocalMachine.CreateSubKey(keyName);
                    if (regHomeSub == null)
                    {
                        SimpleLog.Log.Error("setCurrentPrinterEtag: Not able to create reg path: {0}", keyName);
                        return;
                    }
                }

                regHomeSub.SetValue("prtEtag", Etag);
            }
            finally
            {
                if (regHomeSub != null)
                {
                    regHomeSub.Close();
                }
                regHomeSub = null;
            }
        }

        /// <summary>
        /// Gets the etag from registry for current printers.json
        /// </summary>
        /// <returns></returns>
        public static string getCurrentPrinterEtag()
        {
            RegistryKey regHomeSub = null;
            var ret = string.Empty;

            try
            {
                var fileName = Path.Combine(DefaultValues.ConfPath, "Printers.json");
                if (!File.Exists(fileName))
                {
                    return ret;
                }

                var fi = new FileInfo(fileName);
                if (fi.Length < 10)
                {
                    return ret;
                }

                string keyName = DefaultValues.RegPrnPath;
                regHomeSub = Registry.LocalMachine.OpenSubKey(keyName, true);
                if (regHomeSub == null)
                {
                    SimpleLog.Log.Error("setCurrentPrinterEtag: Not able to create reg path: {0}", keyName);
                    return ret;
                }

                ret = (string)regHomeSub.GetValue("prtEtag", string.Empty);
            }
            finally
            {
                if (regHomeSub != null)
                {
                    regHomeSub.Close();
                }
                regHomeSub = null;
            }

            return ret;
        }
        /// <summary>
        /// Renames a registry subkey by coping key to new key and deleting old key
        /// </summary>
        private static void RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            CopyKey(parentKey, subKeyName, newSubKeyName);
            parentKey.DeleteSubKeyTree(subKeyName);
        }

        /// <summary>
        /// Do a deep copy of the registry subkey
        /// </summary>
        private static void CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey = parentKey.CreateSubKey(newKeyName);

            //Open the sourceKey we are copying from
            RegistryKey sourceKey = parentKey.OpenSubKey(keyNameToCopy);

            RecurseCopyKey(sourceKey, destinationKey);
        }

        /// <summary>
        /// Depth-first copy. Values keep their registry kinds (string, multi-string, binary and so
        /// on), and subkeys are created under the destination with the same names before being
        /// filled.
        /// </summary>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all of the values in current level
            foreach (string valueName in sourceKey.GetValueNames())
            {
                object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //Recurse all subkeys
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);

                //create a destination key sub key
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);

                //recurse source sub key in to destination sub key
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
        }

        /// <summary>
        /// Rename provider name under hopefully wpprndrsrv
        /// </summary>
        /// <param name="value"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        private static void RenameProvider(string value, string from, string to)
        {
            RegistryKey providersKey = null;
            string regKeyPath = DefaultValues.RegWinProviders;
            try
            {
                providersKey = Registry.LocalMachine.OpenSubKey(regKeyPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                var newValue = value.Replace(from, to);
                RenameSubKey(providersKey, value, newValue);
            }
            finally
            {
                if (providersKey != null)
                {
                    providersKey.Close();
                }
            }
        }

        /// <summary>
        /// Rewrites a multi-string value. Each element that starts with from has from replaced by
        /// to, and the other elements are kept as they are. The array is written back whenever it
        /// was non-empty, even if no element changed. A missing key or value is left alone.
        /// </summary>
        private static void ConvertValueArray(string path, string keyWord, string from, string to)
        {
            RegistryKey regSub = null;
            try
            {
                regSub = Registry.LocalMachine.OpenSubKey(path, true);
                if (regSub != null)
                {
                    string[] value = (string[])regSub.GetValue(keyWord);
                    var valueList = new List<string>();
                    if (value != null && value.Count() > 0)
                    {
                        foreach (var s in value)
                        {
                            if (s.StartsWith(from))
                            {
                                valueList.Add(s.Replace(from, to));
                            }
                            else
                            {
                                valueList.Add(s);
                            }
                        }

                        regSub.SetValue(keyWord, valueList.ToArray());
                    }
                }
            }
            finally
            {
                if (regSub != null)
                {
                    regSub.Close();
                }
            }
        }
        /// <summary>
        /// Replaces from with to in a string value only when the value starts with from. It returns
        /// the value as it was before the change, or null when the key or value is missing or does
        /// not start with from. ConvertPrintQueues uses a non-null result to know that this
        /// printer's port was converted.
        /// </summary>
        private static string ConvertValue(string path, string keyWord, string from, string to)
        {
            RegistryKey regSub = null;
            string ret = null;
            try
            {
                regSub = Registry.LocalMachine.OpenSubKey(path, true);
                if (regSub != null)
                {
                    string value = (string)regSub.GetValue(keyWord);
                    if (!String.IsNullOrEmpty(value) && value.StartsWith(from))
                    {
                        ret = value;
                        value = value.Replace(from, to);
                        regSub.SetValue(keyWord, value);
                    }
                }
            }
            finally
            {
                if (regSub != null)
                {
                    regSub.Close();
                }
            }
            return ret;
        }

        /// <summary>
        /// Moves every Windows print queue whose port begins with
        /// "&lt;fromProtocol&gt;://localhost:&lt;fromPort&gt;" to the target protocol and port. For
        /// each matching queue it rewrites the printer's port value, the DsSpooler portName array
        /// and the HttpData UIRealNetworkName, and renames the matching provider subkey. The
        /// spooler is restarted once at the end, and only if any queue was converted. Exceptions
        /// are logged.
        /// </summary>
        private static void ConvertPrintQueues(string fromProtocol, string toProtocol, int fromPort, int toPort)
        {
            RegistryKey regKey = null;
            var fromString = String.Format("{0}://localhost:{1}", fromProtocol, fromPort);
            var toString = String.Format("{0}://localhost:{1}", toProtocol, toPort);
            var propertiesCngd = false;

            try
            {
                string regKeyPath = DefaultValues.RegWinPrinters;
                regKey = Registry.LocalMachine.OpenSubKey(regKeyPath, true);
                if (regKey != null)
                {
                    var keyNames = regKey.GetSubKeyNames();

                    foreach (var name in keyNames)
                    {
                        var subKeyPath = regKeyPath + "\\" + name;

                        string port;
                        // The port value returned here is the old one. RenameProvider needs that
                        // old name to find the provider subkey to rename.
                        if ((port = ConvertValue(subKeyPath, "port", fromString, toString)) != null)
                        {
                            SimpleLog.Log.Debug("ConvertPrintQueues:  Converting {0}", port);

                            var wprintPath = subKeyPath + "\\" + "DsSpooler";
                            ConvertValueArray(wprintPath, "portName", fromString, toString);

                            wprintPath = subKeyPath + "\\" + "HttpData";
                            ConvertValue(wprintPath, "UIRealNetworkName", fromString, toString);
                
                            RenameProvider(port, fromString, toString);
                            propertiesCngd = true;
                        }
                    }
                }

                if (propertiesCngd)
                {
                    InstallerUtilities.RestartSpooler();
                }
            }
            catch(Exception e)
            {
                SimpleLog.Log.Error("ConvertPrintQueues:  Exception converting, ex: {0}", e.Message);
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
        }
        /// <summary>
        /// Moves queues from the plain IPP port over http to the secure web server port over https.
        /// </summary>
        public static void ConvertHTTPPrintQueues()
        {
            ConvertPrintQueues("http", "https", DefaultValues.IppPrintPort, DefaultValues.WebServerSecurePort);
        }

        /// <summary>
        /// The reverse of ConvertHTTPPrintQueues: moves queues from the https port back to the http
        /// IPP port.
        /// </summary>
        public static void ConvertHTTPSPrintQueues()
        {
            ConvertPrintQueues("https", "http", DefaultValues.WebServerSecurePort, DefaultValues.IppPrintPort);
        }

        /// <summary>
        /// Update local cache of printers etc in TORRARIO_CONF_PRINTERS regkey, which points
        /// to the relevant JSON files
        ///                  
        /// Remove old printers. Remove old non existing queues (still active within printer)
        /// </summary>
        public static void testAndUpdateQueueRegistry()
        {
            RegistryKey regKey = null;
            RegistryKey regPqKey = null;
            lock (resources)
            {
                cleanupRegistry();

                foreach (var prt in resources.Printers)
                {
                    try
                    {
                        var created = false;
                        var keyPath = ZalneRen.DefaultValues.RegPrnPath + prt.signId;
                        regKey = Registry.LocalMachine.OpenSubKey(keyPath, true);
                        if (regKey == null)
                        {
                            regKey = Registry.LocalMachine.CreateSubKey(keyPath);
                            created = true;
                            if (regKey == null)
                            {
                                SimpleLog.Log.Error("testAndUpdateQueueRegistry: Not able to create reg path: {0}", keyPath);
                                // Failing to create one printer's key returns from the whole
                                // method, so the remaining printers and the removal step are
                                // skipped.
                                return;
                            }
                            SimpleLog.Log.Debug("testAndUpdateQueueRegistry: Add registry printer: {0}", keyPath);
                        }

                        // Patch for old systems, do not add empty "NetworkId"
                        if (!String.IsNullOrEmpty(prt.networkID))
                        {
                            InstallerUtils.PersistentRegistry.SetValue(regKey, "NetworkId", prt.networkID, Microsoft.Win32.RegistryValueKind.String);
                        }
                        InstallerUtils.PersistentRegistry.SetValue(regKey, "TenantId", ZalneRen.DefaultValues.TenantID, Microsoft.Win32.RegistryValueKind.String);

                        var oldPrtID = (string)regKey.GetValue("PrinterId", string.Empty);
                        // A changed PrinterId for an existing signId key is only logged; the new
                        // ID then overwrites it.
                        if ((!created) && !oldPrtID.Equals(prt.ID))
                        {
                            SimpleLog.Log.Debug("testAndUpdateQueueRegistry: PrinterID different. Old ID {0}, new ID {1}", oldPrtID, prt.ID);                         
                        }
                        InstallerUtils.PersistentRegistry.SetValue(regKey, "PrinterId", prt.ID, Microsoft.Win32.RegistryValueKind.String);
                        // A null IP is stored as an empty string, so readers such as getRegistryPQ
                        // see an empty value (FREEDOM) instead of a missing one.
                        var ipAddr = prt.ipAddress == null ? string.Empty : prt.ipAddress;
                        InstallerUtils.PersistentRegistry.SetValue(regKey, "IpAddress", ipAddr, Microsoft.Win32.RegistryValueKind.String);
                        regKey.Close();
                        regKey = null;
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Error("testAndUpdateQueueRegistry: Exception (prt): {0}", e.Message);
                        if (regKey != null)
                        {
                            regKey.Close();
                        }
                        regKey = null;
                    }
                }

                string basePath = DefaultValues.RegPrnPath;
                regKey = Registry.LocalMachine.OpenSubKey(basePath, true);
                if (regKey == null)
                {
                    SimpleLog.Log.Error("testAndUpdateQueueRegistry: No Printers??");
                    return;
                }

                // Now remove odd paths
                foreach (var signId in regKey.GetSubKeyNames())
                {
                    try
                    {
                        var keyPath = basePath + "\\" + signId;
                        regPqKey = Registry.LocalMachine.OpenSubKey(keyPath, true);
                        if (regPqKey != null)
                        {
                            // The signId is matched case-insensitively, as registry key names are.
                            var printerKnown = resources.Printers.Exists(p => p.signId.Equals(signId, StringComparison.OrdinalIgnoreCase));
                            if (printerKnown == true)
                            {
                                regPqKey.Close();
                                regPqKey = null;
                                continue;
                            }

                            SimpleLog.Log.Debug("testAndUpdateQueueRegistry: Delete registry Printer: {0}", keyPath);

                            // There may be queue code paths left, this is because
                            //   - Can't delete key with open sub key
                            //   - Bug in RegOpenKeyEx, if binary reg value is larger than buffer given
                            //     it will not set return buffer being null terminated. Ref MS Print job subscriber clean
                            if (regPqKey.SubKeyCount > 0)
                            {
                                InstallerUtils.PersistentRegistry.DeleteSubKeyTreeService(regKey, signId, true);
                            } 
                            else
                            {
                                InstallerUtils.PersistentRegistry.DeleteSubKeyService(regKey, signId);
                            }
                            regPqKey.Close();
                            regPqKey = null;
                        }
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Error("testAndUpdateQueueRegistry: Exception (req): {0}", e.Message);
                        if (regPqKey != null)
                        {
                            regPqKey.Close();
                        }
                        regPqKey = null;
                    }
                }
                regKey.Close();
                regKey = null;
            }
        }

        /// <summary>
        /// Writes the same values as testAndUpdateQueueRegistry, but for one queue's printer. It
        /// returns true when all values were written and false when the key could not be created or
        /// an exception was logged. The registered flag is true only when the key was newly
        /// created, and only an existing key logs a PrinterId change.
        /// </summary>
        public static bool registerPrinter(QueueInfo queue)
        {
            RegistryKey regKey = null;
            var registered = false;
            try
            {
                var regPath = DefaultValues.RegPrnPath + queue.printer.signId;
                regKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                if (regKey == null)
                {
                    regKey = Registry.LocalMachine.CreateSubKey(regPath);
                    if (regKey == null)
                    {
                        SimpleLog.Log.Error("registerPrinter: Not able to create reg path: {0}", regPath);
                        return false;
                    }
                    registered = true;
                }

                // Patch for old systems, do not add empty "NetworkId"
                if (!String.IsNullOrEmpty(queue.printer.networkID))
                {
                    InstallerUtils.PersistentRegistry.SetValue(regKey, "NetworkId", queue.printer.networkID, Microsoft.Win32.RegistryValueKind.String);
                }
                InstallerUtils.PersistentRegistry.SetValue(regKey, "TenantId", ZalneRen.DefaultValues.TenantID, Microsoft.Win32.RegistryValueKind.String);

                var oldPrtID = (string)regKey.GetValue("PrinterId", string.Empty);
                if ((!registered) && !oldPrtID.Equals(queue.printer.ID))
                {
                    SimpleLog.Log.Debug("testAndUpdateQueueRegistry: PrinterID different. Old ID {0}, new ID {1}", oldPrtID, queue.printer.ID);
                }
                InstallerUtils.PersistentRegistry.SetValue(regKey, "PrinterId", queue.printer.ID, Microsoft.Win32.RegistryValueKind.String);
                var ipAddr = queue.printer.ipAddress == null ? string.Empty : queue.printer.ipAddress;
                InstallerUtils.PersistentRegistry.SetValue(regKey, "IpAddress", ipAddr, Microsoft.Win32.RegistryValueKind.String);
    
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("registerPrinter: Ex: {0}", e.Message);
                return false;
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes the registry key for the queue's printer, including any queue subkeys under it.
        /// It returns false when the key does not exist or deletion throws.
        /// </summary>
        public static bool deRegisterPrinter(QueueInfo queue)
        {
            RegistryKey regKey = null;
            string regPath = null;

            try
            {
                regPath = DefaultValues.RegPrnPath + queue.printer.signId;
                regKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                if (regKey == null)
                {
                    SimpleLog.Log.Error("deRegisterPrinter: No Printer registred: {0}", regPath);
                    return false;
                }

                // There may be queues left, delete those, to prevent RegOpenKeyEx bug with too long sub-key data
                var subKeys = regKey.SubKeyCount;

                // The printer key is closed before it is deleted through its parent, because a key
                // with an open handle beneath it cannot be removed. Only the subkey count is kept
                // from it.
                regKey.Close();
                regKey = null;

                regPath = DefaultValues.RegPrnPath;
                regKey = Registry.LocalMachine.OpenSubKey(regPath, true);
                if (subKeys == 0 )
                    InstallerUtils.PersistentRegistry.DeleteSubKeyService(regKey, queue.printer.signId);
                else
                    InstallerUtils.PersistentRegistry.DeleteSubKeyTreeService(regKey, queue.printer.signId, true);

                regKey.Close();
                regKey = null;
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("deRegisterQueue: path: {0}, Ex: {1}", regPath, e.Message);
                return false;
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the printer's IpAddress and, when resId is given, the queue's name from the resId
        /// subkey. It derives type from the IP with the same rules as getPrinterType. It returns
        /// false only when the printer key is missing or reading throws; a missing queue subkey
        /// still returns true with an empty name.
        /// </summary>
        public static bool getRegistryPQ(string signId, string resId, out string ip, out string name, out PrinterInformation.printerType type)
        {
            RegistryKey regKey = null;
            var ret = true;
            ip = string.Empty;
            name = string.Empty;
            type = PrinterInformation.printerType.FREEDOM;
            try
            {
                var regPath = DefaultValues.RegPrnPath + signId;
                regKey = Registry.LocalMachine.OpenSubKey(regPath);
                if (regKey == null)
                {
                    // Not found
                    return false;
                }

                ip = (string)regKey.GetValue("IpAddress", string.Empty);
                regKey.Close();
                regKey = null;

                if (!String.IsNullOrEmpty(resId))
                {
                    var regQPath = regPath + "\\" + resId;
                    regKey = Registry.LocalMachine.OpenSubKey(regQPath);
                    if (regKey != null)
                    {
                        name = (string)regKey.GetValue("name", string.Empty);
                        regKey.Close();
                    }
                    regKey = null;
                }

                // Setup the type, using the ip
                if (String.IsNullOrEmpty(ip))
                {
                    type = printerType.FREEDOM;
                }
                else if (ip.StartsWith("\\\\"))
                {
                    type = printerType.VIRTUAL;
                }
                else
                {
                    type = printerType.NETWORK;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("getRegistryPQ: signId: {0}, Ex: {1}", signId, e.Message);
                ret = false;
            }
            finally
            {
                if (regKey != null)
                {
                    regKey.Close();
                }
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// Go through all reg printers, remove dublets and printers no longer relevant
        /// </summary>
        private static void cleanupRegistry()
        {
            RegistryKey regTorrario = null;
            RegistryKey regWindows = null;
            RegistryKey regKey = null;

            try
            {
                string regKeyPath = DefaultValues.RegPrnPath;
                regTorrario = Registry.LocalMachine.OpenSubKey(regKeyPath, true);
                if (regTorrario == null)
                    return;

                foreach (string signId in regTorrario.GetSubKeyNames())
                {
                    string subKeyPath = regKeyPath + "\\" + signId;
                    regKey = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
                    if (regKey != null)
                    {
                        var prtId = (string)regKey.GetValue("PrinterId");
                        // Keys without a PrinterId are kept. Only keys that name a printer unknown
                        // to the cache are removed.
                        if (!String.IsNullOrEmpty(prtId) && getPrinters().Exists(p => p.ID == prtId) == false)
                        {
                            // Delete registry printer, it is not registred at server
                            
                            if (regKey.SubKeyCount > 0)
                            {
                                InstallerUtils.PersistentRegistry.DeleteSubKeyTreeService(regTorrario, signId, true);
                            }
                            else
                            {
                                InstallerUtils.PersistentRegistry.DeleteSubKeyService(regTorrario, signId);
                            }
                            regKey.Close();
                            regKey = null;
                        }
                        else
                        {
                            regKey.Close();
                            regKey = null;
                        }
                    }
                }
                regTorrario.Close();
                regTorrario = null;

                // Check the installed queues and, remove Torrario ports not neeed anymore, Windows portmon
                regKeyPath = DefaultValues.RegWinPrinters;
                var ports = new List<string>();
                regTorrario = Registry.LocalMachine.OpenSubKey(regKeyPath, true);
                if (regTorrario != null)
                {
                    foreach (string resId in regTorrario.GetSubKeyNames())
                    {
                        string subKeyPath = regKeyPath + "\\" + resId;
                        regKey = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
                        if (regKey != null)
                        {
                            var port = (string)regKey.GetValue("Port", string.Empty);
                            if (!String.IsNullOrEmpty(port) && isTorrarioPort(port))
                                ports.Add(port);
                            regKey.Close();
                            regKey = null;
                        }
                    }
                    SimpleLog.Log.Debug("cleanupRegistry:  Found {0} Torrario ports", ports.Count());
                    regTorrario.Close();
                    regTorrario = null;
                }

                regKeyPath = DefaultValues.RegWinProviders;
                regWindows = Registry.LocalMachine.OpenSubKey(regKeyPath, true);
                if (regWindows != null)
                {
                    foreach (string portName in regWindows.GetSubKeyNames())
                    {
                        if (isTorrarioPort(portName))
                        {
                            bool found = false;

                            // Check ports found
                            if (ports.Contains(portName))
                            {
                                found = true;
                            }

                            // Check Provider ports vs installed Queues
                            if (!found)
                            {
                                // The caller testAndUpdateQueueRegistry already holds this lock;
                                // the same thread can take it again without blocking.
                                lock (resources)
                                {
                                    foreach (var queue in resources.Queues)
                                    {
                                        // A provider port is also kept if its name contains the
                                        // resId of a cached queue, even when no Windows printer
                                        // uses it at the moment.
                                        if (!String.IsNullOrEmpty(queue.resId) && portName.Contains(queue.resId))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (!found)
                            {
                                string subKeyPath = regKeyPath + "\\" + portName;
                                regKey = Registry.LocalMachine.OpenSubKey(subKeyPath, true);
                                if (regKey != null)
                                {
                                    if (regKey.SubKeyCount > 0)
                                    {
                                        // Left over subkeys when portmon crash on a delete, this will trigger an exception,  so continue
                                        regWindows.DeleteSubKeyTree(portName);
                                    } 
                                    else
                                    {
                                        // Should be faster than deleted with subkeys
                                        regWindows.DeleteSubKey(portName);
                                    }
                                }
                                regKey.Close();
                                regKey = null;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("cleanupRegistry:  Ex: {0}", e.Message);
            }
            finally
            {
                if (regKey != null)
                    regKey.Close();
                if (regWindows != null)
                    regWindows.Close();
                if (regTorrario != null)
                    regTorrario.Close();
            }
        }
        #endregion
        #region Other utils
        /// <summary>
        /// Maps the local OS label to the label the server uses for driver lists. Any label
        /// starting with "MAC" becomes "MAC_OS"; "WIN_11_64" becomes "WIN_10_64"; "WIN_2019_64" and
        /// "WIN_2022_64" become "WIN_2016_64"; all other labels pass through unchanged.
        /// getServerPrinterResource and getServerQueueResource match driver entries by this value.
        /// </summary>
        public static string getCorrespondingOS()
        {
            var os = NetworkUtils.Win32Utils.GetOSVersion();

            if (os.StartsWith("MAC"))
                os = "MAC_OS";
            else
            {
                switch (os)
                {
                    // Windows 11 is reported from server as Win 10
                    case "WIN_11_64":
                        os = "WIN_10_64";
                        break;
                    case "WIN_2019_64":
                    case "WIN_2022_64":
                        os = "WIN_2016_64";
                        break;
                }
            }
            return os;
        }

        /// <summary>
        /// Adds the signId to the name only once. A name that already starts with "&lt;signId&gt; "
        /// or ends with " &lt;signId&gt;" is returned unchanged, so calling this again on its own
        /// output has no effect. FREEDOM printers never get the signId.
        /// </summary>
        public static string makeNameWithSignId(printerType type, string name, string signId)
        {
            // If freedom, do not include signid
            if (type == printerType.FREEDOM || name.StartsWith(signId + " ") || name.EndsWith(" " + signId))
                return name;

            // Put a space between default "torrario" becomes "torrario 123-456-789"
            if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.SIGNID_BEFORE)
            {
                // Example: with SIGNID_BEFORE, "torrario" and "123-456-789" give "123-456-789
                // torrario". Any other format setting leaves the name unchanged.
                return signId + " " + name;
            }
            else if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.SIGNID_AFTER)
            {
                return name + " " + signId;
            }

            return name;
        }
        #endregion
        #region Manager Client operations
        /// <summary>
        /// Saves the whole cache to Printers.json. First each queue's status is set from the
        /// locally installed printers, then the file is rewritten. It retries every second after a
        /// failure, and on success raises OnPrintQueueListChanged. If every attempt fails, only
        /// errors are logged.
        /// </summary>
        public static void writeToDisk()
        {
            // the printers installed here (their queue's port names the sign ID), whose queues are marked below
            var installed = PrinterInformation.PrinterInfoUtils.getInstalledPrinters().Select(p => p.signId).ToList();
            int fail = 1;
            bool writeOk = false;
            do
            {
                try
                {
                    // FileMode.Create truncates an existing file, so a partial earlier write does
                    // not leave trailing data.
                    using (FileStream fs = File.Open(Path.Combine(DefaultValues.ConfPath, "Printers.json"), FileMode.Create, FileAccess.Write))
                    {
                        // The status update and serialization share one lock, so the file matches
                        // the status set just before it.
                        lock (resources)
                        {
                            // The UIs' add printers pages leave out the queues marked installed.
                            resources.Queues.ForEach(q => q.status = q.printer != null && installed.Contains(q.printer.signId) ? PrinterStatus.INSTALLED : PrinterStatus.NOT_INSTALLED);
                            // Encoding.GetBytes does not emit the byte order mark, so the file
                            // holds plain UTF-8 JSON of the QandP object.
                            byte[] info = new UTF8Encoding(true).GetBytes(JsonConvert.SerializeObject(resources));
                            fs.Write(info, 0, info.Length);
                        }
                        writeOk = true;
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("SavePrinterContent: Failed to save data {0}, retry: {1}", e.Message, fail++);
                    System.Threading.Thread.Sleep(1000);
                }
            } while (!writeOk && fail < 30);

            if (writeOk)
            {
                NotifyPrintQueueListChanged();
            }
        }

        /// <summary>
        /// Does nothing when no handler is set. Otherwise it passes the resIds of cached queues
        /// whose printer is NETWORK, holding the resources lock during the call.
        /// </summary>
        static private void NotifyPrintQueueListChanged()
        {
            if (OnPrintQueueListChanged != null)
            {
                lock (PrinterInfoUtils.resources)
                {
                    var networkQueues = PrinterInfoUtils.resources.Queues.Where(q => q.printer != null && q.printer.type == printerType.NETWORK).Select(q => q.resId).ToList();
                    SimpleLog.Log.Debug("NotifyPrintQueueListChanged: NumNetworkQueues={0}", networkQueues.Count.ToString());
                    OnPrintQueueListChanged(networkQueues);
                }
            }
        }

        /// <summary>
        /// v3 of JSON: The Printers.json files is a current view of printers/queues on a manager added here.
        /// </summary>        
        /// 
        #region Get Printers from MA
        private static List<string> getReleaseNetworks(ResourceObjectBase queue, string section)
        {
            var retVal = new List<String>();
            foreach (LinkObject link in queue.Links[section])
            {
                // The relase network is a part of the ID
                var nwUri = link.Href.ToString();
                if (!String.IsNullOrEmpty(nwUri))
                {
                    var nwId = DefaultValues.getResourceID(nwUri);
                    if (!retVal.Contains(nwId))
                    {
                        retVal.Add(nwId);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns distinct short group IDs from the link section, or an empty list when it is
        /// missing. The result is never null, which the group filters rely on when they check
        /// Count.
        /// </summary>
        private static List<string> getQueueGroups(ResourceObjectBase queue, string section)
        {
            List<string> retVal = new List<string>();
            if (queue.Links.ContainsKey(section))
            {
                foreach (LinkObject link in queue.Links[section])
                {
                    // The group is a part of the ID
                    var groupUri = link.Href.ToString();
                    if (!String.IsNullOrEmpty(groupUri))
                    {
                        string groupId = DefaultValues.getResourceID(groupUri);
                        if (!retVal.Contains(groupId))
                        {
                            retVal.Add(groupId);
                        }
                    }
                }
            }
            return retVal;
        }
        /// <summary>
        /// Parse printerDrivers or defaultDrivers section in resource and update cache
        /// </summary>
        /// <param name="res"></param>
        /// <param name="section"></param>
        /// <param name="srvDrv"></param>
        private static void getDriverResources(ResourceObjectBase res, string section, List<ServerDriverInfo>srvDrv)
        {
            if (res.Embedded.ContainsKey(section))
            {
                foreach (EmbeddedResourceObject driver in res.Embedded[section])
                {
                    ServerDriverInfo srv = new ServerDriverInfo();
                    try
                    {
                        srv.drvID = getLink(driver, "self");
                        srv.name = getString(driver, "name");
                        srv.manufacturer = getString(driver, "manufacturer");
                        srv.downloadUrl = getString(driver, "downloadUrl");
                        srv.driverpath = getString(driver, "driverpath");
                        srv.operatingSystem = getString(driver, "operatingSystem");
                        srv.macInstallerManufacturer = getString(driver, "macInstallerManufacturer");
                        srv.macInstallerModel = getString(driver, "macInstallerModel");

                        srv.version = getString(driver, "version");
                        srv.supportedLanguage = getString(driver, "supportedLanguage");
                        srv.allowAutoConfiguration = getBool(driver, "allowAutoConfiguration");
                        srvDrv.Add(srv);
       
                    }
                    catch (Exception x)
                    {
                        SimpleLog.Log.Debug("getDriverResources: JsonConvert failed {0}", x);
                    } 
                }
            }
        }
        
        /// <summary>
        /// Parse driverConfig section in resource and update cache
        /// </summary>
        /// <param name="res"></param>
        /// <param name="section"></param>
        /// <param name="srvCfg"></param>
        private static void getDriverConfigResources(ResourceObjectBase res, string section, List<ServerDriverConfiguration> srvCfg)
        {
            if (res.Embedded.ContainsKey(section))
            {
                foreach (EmbeddedResourceObject driver in res.Embedded[section])
                {
                    ServerDriverConfiguration srv = new ServerDriverConfiguration();
                    try
                    {
                        srv.downloadUrl = getLink(driver, "self");
                        srv.name = getString(driver, "name");
                        srv.version = getString(driver, "version");
                        srvCfg.Add(srv);
                    }
                    catch (Exception x)
                    {
                        SimpleLog.Log.Debug("GetDriverConfig: JsonConvert failed {0}", x);
                    }
                }
            }
        }
        
        /// <summary>
        /// Fills srvPrt from a printer resource. Everything runs in one try, so the first exception
        /// stops filling and keeps whatever fields were already set. Drivers must be parsed into
        /// srvDrv before this call, because the default driver is looked up there.
        /// </summary>
        private static void getServerPrinterResource(ResourceObjectBase prt, ServerPrinterInfo srvPrt, List<ServerDriverInfo> srvDrv)
        {
            try
            {
                srvPrt.version = getInt(prt, "version");
                srvPrt.ID = getLink(prt, "self");
                srvPrt.networkID = getLink(prt, "px:network");
                srvPrt.aqcuireLock = getLink(prt, "px:acquireLock");
                // The SNMP and cache has been renamed to agent
                srvPrt.SNMPuid = getLink(prt, "px:snmpConfiguration");
                if (!String.IsNullOrEmpty(srvPrt.SNMPuid))
                {
                    // The SNMP link is reduced to its short resource ID before it is stored.
                    srvPrt.SNMPuid = DefaultValues.getResourceID(srvPrt.SNMPuid);
                }

                if (prt.Embedded.ContainsKey("defaultDrivers"))
                {
                    string OS = getCorrespondingOS();
                    // Only default drivers whose operatingSystem equals getCorrespondingOS() are
                    // considered, and the first one is used. Its operatingSystem is set to that
                    // label on the shared ServerDriverInfo.
                    var OSDriverList = prt.Embedded["defaultDrivers"].Where(d => d.State.ContainsKey("operatingSystem") && d.State["operatingSystem"].Value == OS);

                    if (OSDriverList.Any())
                    {
                        // Only one default driver per OS should exist
                        var OSDriver = OSDriverList.First();
                        srvPrt.defaultDriverID = getLink(OSDriver, "self");
                        if (!String.IsNullOrEmpty(srvPrt.defaultDriverID))
                        {
                            srvPrt.defaultDriverInfo = srvDrv.Find(d => d.drvID.Equals(srvPrt.defaultDriverID));
                            if (srvPrt.defaultDriverInfo != null)
                                srvPrt.defaultDriverInfo.operatingSystem = OS;
                        }
                    }
                    else
                    {
                        // When defaultDrivers exists but holds nothing for this OS, the default
                        // driver ID is cleared. When the section is missing, the field keeps
                        // whatever it had.
                        srvPrt.defaultDriverID = null;
                    }
                }

                srvPrt.signId = getString(prt, "signId");
                srvPrt.manufacturer = getString(prt, "manufacturer");
                srvPrt.name = getString(prt, "name");
                srvPrt.macAddress = getString(prt, "macAddress");
                srvPrt.location = getString(prt, "location");
                srvPrt.hostName = getString(prt, "hostName");
                srvPrt.ipAddress = getString(prt, "ipAddress");
                srvPrt.colorSupport = getBool(prt, "colorSupport");
                srvPrt.duplexSupport = getBool(prt, "duplexSupport");
                srvPrt.a3Support = getBool(prt, "a3Support");
                srvPrt.scanSupport = getBool(prt, "scanSupport");
                srvPrt.homeOffice = getBool(prt, "homeOffice");

                var ippSupported = getString(prt, "ippSupported");
                if (!String.IsNullOrEmpty(ippSupported))
                {
                    // If something wrong, set to NONE
                    PrinterInformation.ippSupported ippS = PrinterInformation.ippSupported.NONE;
                    // The enum name must match exactly; this overload does not ignore case.
                    Enum.TryParse(ippSupported, out ippS);
                    srvPrt.ippSupport = ippS;
                }

                srvPrt.ippPrinterAttributes = getString(prt, "ippPrinterAttributes");
                srvPrt.onDeviceInstallState = getString(prt, "onDeviceInstallState");

                if (prt.State.ContainsKey("pdls"))
                {
                    // The pdls state value is itself a JSON array string, so it is deserialized
                    // separately into a string array.
                    srvPrt.pdls = JsonConvert.DeserializeObject<string[]>(prt.State["pdls"].Value);
                }

                if (prt.State.ContainsKey("type"))
                {
                    // Type text is compared with the enum names exactly. An unknown value leaves
                    // the type unchanged.
                    if (prt.State["type"].Value == PrinterInformation.printerType.FREEDOM.ToString())
                    {
                        srvPrt.type = PrinterInformation.printerType.FREEDOM;
                    }
                    else if (prt.State["type"].Value == PrinterInformation.printerType.NETWORK.ToString())
                    {
                        srvPrt.type = PrinterInformation.printerType.NETWORK;
                    }
                    else if (prt.State["type"].Value == PrinterInformation.printerType.VIRTUAL.ToString())
                    {
                        srvPrt.type = PrinterInformation.printerType.VIRTUAL;
                    }
                }

                if (prt.Embedded.ContainsKey("printerModel"))
                {
                    // Only the first embedded printerModel entry is read.
                    var printModel = prt.Embedded["printerModel"].First();
                    srvPrt.characteristics.vendorName = getString(printModel, "manufacturer");
                    srvPrt.characteristics.modelName = getString(printModel, "modelName");
                }

                if (prt.Embedded.ContainsKey("portProtocol"))
                {
                    var protocol = prt.Embedded["portProtocol"].First();
                    srvPrt.port.printPort = getInt(protocol, "port");
                    srvPrt.port.LPRqueueName = getString(protocol, "queueName");
                    srvPrt.port.ippSupportedPath = getString(protocol, "ippSupportedPath");
                    // The protocol name is parsed ignoring case. A missing, empty or unknown value
                    // gives RAW.
                    srvPrt.port.protocol = getEnum<NetworkUtils.printProtocol>(protocol, "protocol", NetworkUtils.printProtocol.RAW);

                    // Use above port as ippPort, since we have a protocol reference, backward compability
                    if (srvPrt.port.protocol == NetworkUtils.printProtocol.IPP ||
                        srvPrt.port.protocol == NetworkUtils.printProtocol.IPPS)
                    {
                        // For IPP and IPPS, the protocol's port also serves as the IPP port.
                        srvPrt.port.ippPort = srvPrt.port.printPort;
                    }
                }
            }
            catch (Exception)
            {
                // Work is allredy done...
                SimpleLog.Log.Error("getServerPrinterResource: Exception in printerModel.");
            }
        }

        /// <summary>
        /// Fills srvQ from a queue resource. It has no try block of its own, so a parse error (for
        /// example from getBool) goes up to the caller. Drivers and configurations must already be
        /// collected in srvDrv and srvCfg.
        /// </summary>
        private static void getServerQueueResource(ResourceObjectBase queue, ServerQueueInfo srvQ, List<ServerDriverInfo> srvDrv, List<ServerDriverConfiguration> srvCfg)
        {
            srvQ.version = getInt(queue, "version"); 
            srvQ.ID = getLink(queue, "self");
            srvQ.defaultDuplex = getBool(queue, "defaultDuplex");
            srvQ.defaultMono = getBool(queue, "defaultMono");
            srvQ.alwaysReprint = getBool(queue, "alwaysReprint");
            srvQ.active = getBool(queue, "active");
            srvQ.global = getBool(queue, "global");
            srvQ.autoInstall = getBool(queue, "autoInstall");
            srvQ.autoRemove = getBool(queue, "autoRemove");
            srvQ.name = getString(queue, "name");
            srvQ.mobilePrint = getBool(queue, "mobilePrint");
            srvQ.releaseFromOtherNetworks = getBool(queue, "releaseFromOtherNetworksEnabled");
            srvQ.ignoreSecurePrint = getBool(queue, "ignoreSecurePrint");
            srvQ.convertAnywherePS = getBool(queue, "convertAnywherePS");

            if (queue.Embedded.ContainsKey("driversAndConfigs"))
            {
                string OS = getCorrespondingOS();
                // Queue driver entries carry the OS under "os", unlike printer default drivers,
                // which use "operatingSystem".
                var OSConfDriverList = queue.Embedded["driversAndConfigs"].Where(d => d.State.ContainsKey("os") && d.State["os"].Value == OS);

                if (OSConfDriverList.Any())
                {
                    var OSConfDriver = OSConfDriverList.First();
                    srvQ.driverID = getLink(OSConfDriver, "px:driver");
                    if (!String.IsNullOrEmpty(srvQ.driverID))
                    {
                        srvQ.driverInfo = srvDrv.Find(d => d.drvID.Equals(srvQ.driverID));
                        if (srvQ.driverInfo != null)
                            srvQ.driverInfo.operatingSystem = OS;
                    }

                    srvQ.configID = getLink(OSConfDriver, "px:driverConfig");
                    if (!String.IsNullOrEmpty(srvQ.configID))
                    {
                        // Configurations are found by their self link, which
                        // getDriverConfigResources stored in downloadUrl.
                        srvQ.driverConf = srvCfg.Find(d => d.downloadUrl.Equals(srvQ.configID));
                    }
                }
                else
                {
                    // No entry for this OS clears the driver and configuration.
                    // moveFromServerQueue then falls back to the printer's default driver.
                    srvQ.driverID = null;
                    srvQ.driverConf = null;
                }
            }

            if (srvQ.releaseFromOtherNetworks && queue.Links.ContainsKey("px:releaseFromOtherNetwork"))
            {
                // releaseNetworks is filled only when releaseFromOtherNetworks is set and the link
                // section exists; otherwise it keeps its initial value.
                srvQ.releaseNetworks = getReleaseNetworks(queue, "px:releaseFromOtherNetwork");
            }

            srvQ.groups = getQueueGroups(queue, "px:group");
            srvQ.autoInstallGroups = getQueueGroups(queue, "px:autoInstallGroup");
            srvQ.defaultQueueGroups = getQueueGroups(queue, "px:defaultForGroup");
            if (srvQ.groups.Count() > 0 || srvQ.autoInstallGroups.Count() > 0 || srvQ.defaultQueueGroups.Count() > 0)
            {
                SimpleLog.Log.Debug("getServerQueueResource, name: {0}, exclusive {1}, autoInstall {2} defaults {3}", srvQ.name, srvQ.groups.Count(), srvQ.autoInstallGroups.Count(), srvQ.defaultQueueGroups.Count());
            }
        }
        /// <summary>
        /// Returns value by ID, usefull for getting self, documents and groupings and other links
        /// </summary>
        /// <param name="res"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string getLink(ResourceObjectBase res, string name)
        {
            if (res.Links.ContainsKey(name))
            {
                return res.Links[name].First().Href.ToString();
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the raw state value, or an empty string when the attribute is missing.
        /// </summary>
        private static string getString(ResourceObjectBase res, string attrib)
        {
            if (res.State.ContainsKey(attrib))
            {
                return res.State[attrib].Value;
            }
            return String.Empty;
        }

        /// <summary>
        /// A missing attribute gives false. A present one goes through ToBoolean, which throws on
        /// values it does not recognize.
        /// </summary>
        private static bool getBool(ResourceObjectBase res, string attrib)
        {
            if (res.State.ContainsKey(attrib))
            {
                return ToBoolean(res.State[attrib].Value);
            }
            return false;
        }

        /// <summary>
        /// A missing attribute gives 0. int.TryParse also sets ret to 0 when the text is not a
        /// number, so "abc" gives 0.
        /// </summary>
        private static int getInt(ResourceObjectBase res, string attrib)
        {
            int ret = 0;
            if (res.State.ContainsKey(attrib))
            {
                int.TryParse(res.State[attrib].Value, out ret);
            }
            return ret;
        }

        /// <summary>
        /// Returns defaultValue when the attribute is missing or empty, when the text is not a name
        /// of T (the match ignores case), or when an exception is thrown.
        /// </summary>
        public static T getEnum<T>(ResourceObjectBase res, string attrib, T defaultValue) where T : struct
        {
            T value;
            try
            {
                if (!res.State.ContainsKey(attrib))
                    value = defaultValue;
                else if (String.IsNullOrEmpty(res.State[attrib].Value))
                    value = defaultValue;
                else if (!Enum.TryParse<T>(res.State[attrib].Value, true, out value))
                    value = defaultValue;
            }
            catch (Exception)
            {
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Returns a printer only when the JSON yields exactly one. Zero or several printers, or
        /// unparsable JSON, give null.
        /// </summary>
        private static ServerPrinterInfo getServerPrinter(string JSON)
        {
            ServerPrinterInfo ret = null;
            var prts = getServerPrinters(JSON);
            if (prts != null && prts.Count() == 1)
            {
                ret = prts[0];
            }
            return ret;
        }

        /// <summary>
        /// Reads a single queue from JSON, both as a plain object and as a HAL resource for its
        /// links and embedded content. It returns null when the queue's printer is not cached or
        /// parsing throws. Drivers and configurations embedded in the same JSON are collected
        /// first, so that getServerQueueResource can resolve them.
        /// </summary>
        private static ServerQueueInfo getServerQueue(string JSON)
        {
            ServerQueueInfo ret = null;

            var srvDrv = new List<ServerDriverInfo>();
            var srvCfg = new List<ServerDriverConfiguration>();

            try
            {
                // Generate json objects using Newtonsoft JSON
                ret = JsonConvert.DeserializeObject<ServerQueueInfo>(JSON);

                // Get the _embedded content using HalClient
                var p = new HalJsonParser();
                var apiRoot = p.ParseResource(JSON);

                getDriverResources(apiRoot, "px:printerDriverResources", srvDrv);
                getDriverConfigResources(apiRoot, "px:driverConfigurationResources", srvCfg);

                if (apiRoot.Embedded.ContainsKey("px:printerQueueResources"))
                {
                    {
                        var queueRes = apiRoot.Embedded["px:printerQueueResources"].First();
                        var prtID = getLink(queueRes, "px:printer");

                        lock (resources)
                        {
                            // A queue is accepted only for a printer already in the cache, so
                            // updateQueue's CREATE can always find the parent printer.
                            if (String.IsNullOrEmpty(prtID) || resources.Printers.Exists(prt => !String.IsNullOrEmpty(prt.ID) && prt.ID.Equals(prtID)) == false)
                            {
                                SimpleLog.Log.Debug("PrinterInfoUtils: getServerQueue, Printer not found: ID: {0}",prtID);
                                return null;
                            }
                        }

                        ret.printerID = prtID;
                        getServerQueueResource(queueRes, ret, srvDrv, srvCfg);
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("PrinterInfoUtils: getServerPrinter, exception: {0}", e.Message);
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Applies a server change notice to the cache under the resources lock. DELETE takes the
        /// printer ID as data; CREATE and UPDATE take printer JSON. It returns true and rewrites
        /// the file only when the cache changed. An unknown operation returns false without
        /// changes.
        /// </summary>
        public static bool updatePrinter(string data, string operation)
        {
            lock (resources)
            {
                var retVal = false;
                if (operation.Equals("DELETE"))
                {
                    // Find the local printer message
                    var prt = resources.Printers.Find(p => p.ID != null && p.ID.Equals(data));
                    if (prt == null)
                    {
                        SimpleLog.Log.Error("PrinterInfoUtils: updatePrinter(DELETE): Printer not found, ID: {0}", data);
                        return false;
                    }

                    SimpleLog.Log.Debug("PrinterInfoUtils: updatePrinter(DELETE): Delete printer: {0}, ID: {1}", prt.signId, prt.ID);
                    // Queues are removed with their printer, matched by printerID.
                    var queues = resources.Queues.FindAll(q => q.printerID == prt.ID);
                    foreach (var q in queues)
                    {
                        resources.Queues.Remove(q);
                    }
                    resources.Printers.Remove(prt);
                    retVal = true;
                }
                else
                {
                    var srvPrt = getServerPrinter(data);
                    if (srvPrt == null)
                    {
                        SimpleLog.Log.Error("PrinterInfoUtils: updatePrinter({0}): Printer not found, JSON: {1}", operation, data);
                        return false;
                    }

                    PrinterInfo prt = null;
                    switch (operation)
                    {
                        case "CREATE":
                            if (!resources.Printers.Exists(p => p.ID != null && p.ID.Equals(srvPrt.ID)))
                            {
                                SimpleLog.Log.Debug("PrinterInfoUtils: updatePrinter(CREATE): Printer: {0}, ID: {1}", srvPrt.signId, srvPrt.ID);

                                // Check if old printer is present
                                var oldPrt = resources.Printers.Find(p => p.signId.Equals(srvPrt.signId));
                                if (oldPrt != null)
                                {
                                    SimpleLog.Log.Debug("PrinterInfoUtils: updatePrinter(CREATE): Old Printer found: {0}, ID: {1}", oldPrt.signId, oldPrt.ID);
                                    var queues = resources.Queues.FindAll(q => q.printerID == oldPrt.ID);
                                    foreach (var q in queues)
                                    {
                                        resources.Queues.Remove(q);
                                    }
                                    resources.Printers.Remove(oldPrt);
                                }

                                prt = new PrinterInfo();
                                moveFromServerPrinter(srvPrt, prt);
                                resources.Printers.Add(prt);

                                foreach (var srvQ in srvPrt.queues)
                                {
                                    if (!resources.Queues.Exists(q => q.ID != null && q.ID.Equals(srvQ.ID)))
                                    {
                                        SimpleLog.Log.Debug("PrinterInfoUtils: updateQueue(CREATE): Add queue: {0}, ID: {1}", srvQ.name, srvQ.ID);
                                        var queue = new QueueInfo(prt);
                                        moveFromServerQueue(srvQ, queue);
                                        resources.Queues.Add(queue);
                                    }
                                    else
                                    {
                                        SimpleLog.Log.Error("PrinterInfoUtils: updatePrinter(CREATE) Queue already found: {0}, ID: {1}", srvQ.name, srvQ.ID);
                                    }
                                }
                                retVal = true;
                            }
                            else
                            {
                                SimpleLog.Log.Error("PrinterInfoUtils: updatePrinter(CREATE) Printer already found: {0}, ID: {1}", srvPrt.signId, srvPrt.ID);
                                return false;
                            }
                            break;
                        case "UPDATE":
                            // Find the local printer message
                            prt = resources.Printers.Find(p => p.ID != null && p.ID.Equals(srvPrt.ID));
                            if (prt == null)
                            {
                                SimpleLog.Log.Error("PrinterInfoUtils: updatePrinter(UPDATE): Printer not found: {0}, ID: {1}", srvPrt.signId, srvPrt.ID);
                                return false;
                            }

                            // UPDATE changes nothing unless the server version is strictly higher.
                            // An equal or older version returns false and nothing is written.
                            if (srvPrt.version > prt.version)
                            {
                                SimpleLog.Log.Debug("PrinterInfoUtils: updatePrinter(UPDATE): Update printer: {0}, ID: {1}", srvPrt.signId, srvPrt.ID);
                                moveFromServerPrinter(srvPrt, prt);
                                foreach (var srvQ in srvPrt.queues)
                                {
                                    var queue = resources.Queues.Find(q => q.ID == srvQ.ID);
                                    if (queue == null)
                                    {
                                        queue = new QueueInfo(prt);
                                        moveFromServerQueue(srvQ, queue);
                                        resources.Queues.Add(queue);
                                    }
                                    else if (srvQ.version > queue.version)
                                    {
                                        moveFromServerQueue(srvQ, queue);
                                    }
                                }
                                retVal = true;
                            }
                            break;
                        default:
                            break;
                    }
                }

                if (retVal)
                {
                    writeToDisk();
                }

                return retVal;
            }
        }

        /// <summary>
        /// Applies a queue change notice under the resources lock. DELETE takes the queue ID as
        /// data; CREATE and UPDATE take queue JSON. updatedQueue is set only for UPDATE on a found
        /// queue, even when its version was not newer and false is returned.
        /// </summary>
        public static bool updateQueue(string data, string operation, out QueueInfo updatedQueue)
        {
            lock (resources)
            {
                var retVal = false;
                updatedQueue = null;

                // For DELETE, the ID of the queue is sent in the data and nothing more
                if (operation.Equals("DELETE"))
                {
                    // Remove queue from list with data=ID
                    var queue = resources.Queues.Find(q => q.ID != null && q.ID.Equals(data));
                    if (queue == null)
                    {
                        SimpleLog.Log.Error("PrinterInfoUtils: updateQueue(DELETE): Queue not found, ID: {0}", data);
                        return false;
                    }

                    SimpleLog.Log.Debug("PrinterInfoUtils: updateQueue(DELETE): Delete queue: {0}, ID: {1}", queue.name, data);
                    resources.Queues.Remove(queue);                    
                    retVal = true;
                }
                else
                {
                    // For CREATE and UPDATE, the JSON format is returned in the data field
                    var srvQ = getServerQueue(data);
                    if (srvQ == null)
                    {
                        SimpleLog.Log.Error("PrinterInfoUtils: updateQueue({0}) Queue Error / Printer not found, JSON: {1}", operation, data);
                        return false;
                    }

                    QueueInfo queue = null;
                    switch (operation)
                    {
                        case "CREATE":
                            if (!resources.Queues.Exists(q => q.ID != null && q.ID.Equals(srvQ.ID)))
                            {
                                SimpleLog.Log.Debug("PrinterInfoUtils: updateQueue(CREATE): Add queue: {0}, ID: {1}", srvQ.name, srvQ.ID);
                                // getServerQueue has already checked that this printer is cached,
                                // so the new queue is linked to it.
                                var parentPrinter = resources.Printers.Find(p => !String.IsNullOrEmpty(p.ID) && p.ID.Equals(srvQ.printerID));
                                queue = new QueueInfo(parentPrinter);
                                moveFromServerQueue(srvQ, queue);
                                resources.Queues.Add(queue);
                                retVal = true;
                            }
                            else
                            {
                                SimpleLog.Log.Error("PrinterInfoUtils: updateQueue(CREATE) Queue already found: {0}, ID: {1}", srvQ.name,srvQ.ID);
                                return false;
                            }
                            break;
                        case "UPDATE":
                            queue = resources.Queues.Find(q => q.ID != null && q.ID.Equals(srvQ.ID));
                            if (queue == null)
                            {
                                SimpleLog.Log.Error("PrinterInfoUtils: updateQueue(UPDATE): Queue not found, ID: {0}", srvQ.ID);
                                return false;
                            }
                            // Only a strictly higher server version replaces the cached queue.
                            if (srvQ.version > queue.version)
                            {
                                SimpleLog.Log.Debug("PrinterInfoUtils: updateQueue(UPDATE): Update queue: {0}, ID: {1}", srvQ.name, srvQ.ID);
                                moveFromServerQueue(srvQ, queue);
                                retVal = true;
                            }
                            updatedQueue = queue;
                            break;
                        default:
                            break;
                    }
                }

                if (retVal)
                {
                    writeToDisk();
                }

                return retVal;
            }
        }
    
        /// <summary>
        /// Parses a list of printers with embedded queues. It returns null for empty JSON or when
        /// parsing the root fails, and otherwise a list, possibly empty. Drivers and configurations
        /// at the root are collected first, so that every printer and queue can resolve its driver
        /// by link.
        /// </summary>
        private static List<ServerPrinterInfo> getServerPrinters(string JSON)
        {
            // Local copy of queues retreived from server
            List<ServerPrinterInfo> srvPrts = new List<ServerPrinterInfo>();
            var srvCfg = new List<ServerDriverConfiguration>();
            var srvDrv = new List<ServerDriverInfo>();

            if (String.IsNullOrEmpty(JSON))
            {
                return null;
            }

            try
            {
                // Get the _embedded content using HalClient
                var p = new HalJsonParser();
                var apiRoot = p.ParseResource(JSON);
                
                getDriverConfigResources(apiRoot, "driverConfigs", srvCfg);
                getDriverResources(apiRoot, "drivers", srvDrv);

                if (apiRoot.Embedded.ContainsKey("printers"))
                {
                    int devNo = 0;
                    foreach (EmbeddedResourceObject prt in apiRoot.Embedded["printers"])
                    {
                        ServerPrinterInfo srvPrt = new ServerPrinterInfo();
                        getServerPrinterResource(prt, srvPrt, srvDrv);

                        // A queue that fails to parse stops reading the rest of that printer's
                        // queues. The printer is still added with the queues read so far.
                        try
                        {
                            // Get queues if any embedded
                            if (prt.Embedded.ContainsKey("queues"))
                            {
                                foreach (EmbeddedResourceObject queue in prt.Embedded["queues"])
                                {
                                    ServerQueueInfo srvQ = new ServerQueueInfo();
                                    srvQ.printerID = srvPrt.ID;
                                    getServerQueueResource(queue, srvQ, srvDrv, srvCfg);
                                    srvPrt.queues.Add(srvQ);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Work is allredy done...
                            SimpleLog.Log.Error("SavePrinters: Exception in printerModel data: {0}", JSON);
                        }

                        // Set some defaults
                        if (String.IsNullOrEmpty(srvPrt.name))
                        {
                            if (srvPrt.characteristics.modelName == null)
                            {
                                srvPrt.name = "Torrario Printer: " + devNo.ToString();
                            }
                            else
                            {
                                srvPrt.name = srvPrt.characteristics.modelName;
                            }
                        }

                        if (srvPrt.characteristics.modelName == null)
                        {
                            srvPrt.model = "Torrario Printer";
                        }
                        else
                        {
                            srvPrt.model = srvPrt.characteristics.modelName;
                        }

                        // Now test to include SignId in name for clients
                        srvPrt.name = makeNameWithSignId(srvPrt.type, srvPrt.name, srvPrt.signId);
                        srvPrt.manufacturer = srvPrt.characteristics.vendorName;
                        srvPrts.Add(srvPrt);
                    }
                }
            }
            catch (Exception x)
            {
                // This is actually a valid case of empty content
                SimpleLog.Log.Debug("ConfigSync: Error in printer content", x);
                SimpleLog.Log.Error("ConfigSync: Printer data Error: {0}", JSON);
                return null;
            }

            return srvPrts;
        }

        /// <summary>
        /// Like getServerPrinters, but the JSON root itself is the printer resource, and its queues
        /// are embedded directly under it.
        /// </summary>
        private static ServerPrinterInfo getOneServerPrinter(string JSON)
        {
            ServerPrinterInfo srvPrt = new ServerPrinterInfo();

            var srvCfg = new List<ServerDriverConfiguration>();
            var srvDrv = new List<ServerDriverInfo>();

            if (String.IsNullOrEmpty(JSON))
            {
                return null;
            }

            try
            {
                // Get the _embedded content using HalClient
                var p = new HalJsonParser();
                var apiRoot = p.ParseResource(JSON);

                getDriverConfigResources(apiRoot, "driverConfigs", srvCfg);
                getDriverResources(apiRoot, "drivers", srvDrv);
                getServerPrinterResource(apiRoot, srvPrt, srvDrv);

                try
                {
                    // Get queues if any embedded
                    if (apiRoot.Embedded.ContainsKey("queues"))
                    {
                        foreach (EmbeddedResourceObject queue in apiRoot.Embedded["queues"])
                        {
                            ServerQueueInfo srvQ = new ServerQueueInfo();
                            srvQ.printerID = srvPrt.ID;
                            getServerQueueResource(queue, srvQ, srvDrv, srvCfg);
                            srvPrt.queues.Add(srvQ);
                        }
                    }
                }
                catch (Exception)
                {
                    // Work is allredy done...
                    SimpleLog.Log.Error("getServerPrinter: Exception in printerModel data: {0}", JSON);
                }

                // Set some defaults
                if (String.IsNullOrEmpty(srvPrt.name))
                {
                    if (srvPrt.characteristics.modelName == null)
                    {
                        srvPrt.name = "Torrario Printer:0";
                    }
                    else
                    {
                        srvPrt.name = srvPrt.characteristics.modelName;
                    }
                }

                if (srvPrt.characteristics.modelName == null)
                {
                    srvPrt.model = "Torrario Printer";
                }
                else
                {
                    srvPrt.model = srvPrt.characteristics.modelName;
                }

                // Now test to include SignId in name for clients
                srvPrt.name = makeNameWithSignId(srvPrt.type, srvPrt.name, srvPrt.signId);
                srvPrt.manufacturer = srvPrt.characteristics.vendorName;
            }
            catch (Exception x)
            {
                // This is actually a valid case of empty content
                SimpleLog.Log.Debug("getServerPrinter: Error in printer content", x);
                SimpleLog.Log.Error("getServerPrinter: Printer data Error: {0}", JSON);
                return null;
            }

            return srvPrt;
        }

        /// <summary>
        /// Copies server printer data into a cached PrinterInfo, overwriting earlier values. An
        /// empty server networkID leaves the cached networkID unchanged. The stored ipAddress
        /// depends on the type: empty for FREEDOM, slashes turned into backslashes for VIRTUAL (for
        /// example "//srv/q" becomes "\\srv\q"), and for NETWORK the address with port, SNMP port,
        /// LPR queue name and protocol split off into prt.port.
        /// </summary>
        private static void moveFromServerPrinter(ServerPrinterInfo srvPrt, PrinterInfo prt)
        {
            prt.version = srvPrt.version;
            prt.name = srvPrt.name;
            prt.ID = srvPrt.ID;

            // Patch for old systems, do not add empty "NetworkId"
            if (!String.IsNullOrEmpty(srvPrt.networkID))
            {
                prt.networkID = srvPrt.networkID;
            }

            prt.aqcuireLock = srvPrt.aqcuireLock;
            prt.SNMPuid = srvPrt.SNMPuid; 
            prt.type = srvPrt.type;
            prt.port = srvPrt.port;
            // ipAddrOrPath: strip off port numbers and LPD queue name from server data
            prt.ipAddress = String.Empty;
            if (!String.IsNullOrEmpty(srvPrt.ipAddress))
            {
                switch (srvPrt.type)
                {
                    case printerType.FREEDOM:
                        break;
                    case printerType.VIRTUAL:
                        prt.ipAddress = srvPrt.ipAddress.Replace("/", "\\");
                        break;
                    case printerType.NETWORK:
                        {
                            int port, snmpport;
                            string LPRqueueName;
                            printProtocol protocol;

                            // Values found in the address text override the port settings from the
                            // server. Zero ports, an empty queue name and UNDEFINED protocol leave
                            // the server values unchanged.
                            prt.ipAddress = NetworkUtils.NetworkAddress.parseIPWithPorts(srvPrt.ipAddress, out port, out snmpport, out LPRqueueName, out protocol);
                            // override port from server with port from ip, most likely backward compat.
                            if (port > 0)
                            {
                                prt.port.printPort = port;
                            }
                            if (snmpport > 0)
                            {
                                prt.port.snmpPort = snmpport;
                            }
                            if (!String.IsNullOrEmpty(LPRqueueName))
                            {
                                prt.port.LPRqueueName = LPRqueueName;
                            }
                            if (protocol != NetworkUtils.printProtocol.UNDEFINED)
                            {
                                prt.port.protocol = protocol;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            prt.location = srvPrt.location;
            prt.manufacturer = srvPrt.manufacturer;
            prt.model = srvPrt.model;
            prt.signId = srvPrt.signId;
            prt.macAddress = srvPrt.macAddress;
            if (srvPrt.pdls != null)
            {
                prt.pdls = srvPrt.pdls;
            }
            prt.colorSupport = srvPrt.colorSupport;
            prt.duplexSupport = srvPrt.duplexSupport;
            prt.a3Support = srvPrt.a3Support;
            prt.scanSupport = srvPrt.scanSupport;
            prt.homeOffice = srvPrt.homeOffice;
            prt.onDeviceInstallState = srvPrt.onDeviceInstallState;
            prt.ippPrinterAttributes = srvPrt.ippPrinterAttributes;
            prt.ippSupport = srvPrt.ippSupport;

            // ippHash is the MD5 of the UTF-8 attribute text as 32 uppercase hex characters, two
            // per byte of the 16-byte hash. It is null when there are no attributes, so that two
            // printers can be checked for identical attributes by comparing hashes.
            prt.ippHash = null;
            if (!String.IsNullOrEmpty(prt.ippPrinterAttributes))
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(prt.ippPrinterAttributes));
                    // Convert the byte array to hexadecimal string
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < hash.Length; i++)
                    {
                        sb.Append(hash[i].ToString("X2"));  // To X2 as capital with 0 prefix hex
                    }

                    prt.ippHash = sb.ToString();
                }                
            }

            // Default Driver with Hash
            if (!String.IsNullOrEmpty(srvPrt.defaultDriverID))
            {
                var srvDrv = srvPrt.defaultDriverInfo;
                if (srvDrv != null)
                {
                    var drv = new DriverInfo();
                    drv.ID = srvPrt.defaultDriverID;
                    drv.operatingSystem = srvDrv.operatingSystem;
                    drv.downloadUrl = srvDrv.downloadUrl;
                    drv.driverpath = srvDrv.driverpath;
                    drv.name = srvDrv.name;
                    drv.manufacturer = srvDrv.manufacturer;
                    drv.macInstallerManufacturer = srvDrv.macInstallerManufacturer;
                    drv.macInstallerModel = srvDrv.macInstallerModel;
                    drv.version = srvDrv.version;
                    drv.supportedLanguage = srvDrv.supportedLanguage;
                    drv.allowAutoConfiguration = srvDrv.allowAutoConfiguration;
                    prt.defaultDriverInfo = drv;
                }
            }
        }

        /// <summary>
        /// Copies server queue data into a cached QueueInfo. resId is derived from the full ID
        /// here, so it always follows ID. The driver is rebuilt from the server data each time;
        /// when none is available, the linked printer's default driver is used, which requires the
        /// queue to have been created with its printer.
        /// </summary>
        private static void moveFromServerQueue(ServerQueueInfo srvQ, QueueInfo queue)
        {
            queue.version = srvQ.version;
            queue.ID = srvQ.ID;
            queue.resId = DefaultValues.getResourceID(queue.ID);
            queue.name = srvQ.name;
            queue.active = srvQ.active;
            queue.autoInstall = srvQ.autoInstall;
            queue.autoRemove = srvQ.autoRemove;
            queue.global = srvQ.global;
            queue.defaultMono = srvQ.defaultMono;
            queue.defaultDuplex = srvQ.defaultDuplex;
            queue.alwaysReprint = srvQ.alwaysReprint;
            queue.mobilePrint = srvQ.mobilePrint;
            queue.releaseFromOtherNetworks = srvQ.releaseFromOtherNetworks;
            queue.ignoreSecurePrint = srvQ.ignoreSecurePrint;
            queue.convertAnywherePS = srvQ.convertAnywherePS;
            queue.groups = srvQ.groups;
            queue.autoInstallGroups = srvQ.autoInstallGroups;
            queue.defaultQueueGroups = srvQ.defaultQueueGroups;
            queue.releaseNetworks = srvQ.releaseNetworks;

            queue.driverInfo = null;
            if (!String.IsNullOrEmpty(srvQ.driverID))
            {
                var srvDrv = srvQ.driverInfo;
                if (srvDrv != null)
                {
                    var drv = new DriverInfo();
                    drv.ID = srvQ.driverID;
                    drv.operatingSystem = srvDrv.operatingSystem;
                    drv.downloadUrl = srvDrv.downloadUrl;
                    drv.driverpath = srvDrv.driverpath;
                    drv.name = srvDrv.name;
                    drv.manufacturer = srvDrv.manufacturer;
                    drv.macInstallerManufacturer = srvDrv.macInstallerManufacturer;
                    drv.macInstallerModel = srvDrv.macInstallerModel;
                    drv.version = srvDrv.version;
                    drv.supportedLanguage = srvDrv.supportedLanguage;
                    drv.allowAutoConfiguration = srvDrv.allowAutoConfiguration;

                    // The driver configuration is attached only when the server named one and it
                    // was found. Its configuration content is left null at this point.
                    if (!String.IsNullOrEmpty(srvQ.configID))
                    {
                        var srvCfg = srvQ.driverConf;
                        if (srvCfg != null)
                        {
                            var cfg = new DriverConfig();
                            cfg.name = srvCfg.name;
                            cfg.version = srvCfg.version;
                            cfg.driverConfigUrl = srvCfg.downloadUrl;
                            cfg.configuration = null;
                            drv.config = cfg;
                        }
                    }
                    queue.driverInfo = drv;
                }
            }

            if (queue.driverInfo == null && queue.printer != null)
            {
                queue.driverInfo = queue.printer.defaultDriverInfo;
            }
        }

        /// <summary>
        /// Takes JSON input and saves printer setup to disk, JSON format
        /// </summary>
        /// <param name="JSON"></param>
        /// <param name="isHomeOfficePrinters"></param>
        /// <returns></returns>
        public static ZalneRen.DefaultValues.ErrorCodes SavePrinters(string JSON, bool isHomeOfficePrinters = false)
        {
            // Keep track of all queues and printers retreived from server
            var retError = ZalneRen.DefaultValues.ErrorCodes.OK;

            List<ServerPrinterInfo> srvPrts = null;
            if (String.IsNullOrEmpty(JSON))
            {
                return ZalneRen.DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;               
            }

            srvPrts = getServerPrinters(JSON);
            if (srvPrts == null)
            {
                // This is actually a valid case of empty content
                SimpleLog.Log.Debug("ConfigSync: Error in printer content");
                return ZalneRen.DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            int homeOffice = srvPrts.FindAll(p => p.homeOffice).Count();
            SimpleLog.Log.Debug("ConfigSync: Saving {0} printers, homeOffice: {1}", srvPrts.Count(), homeOffice);

            lock (resources)
            {

                // OK lets go, from edge of knowledge keep old on one side
                var oldResources = InstallerUtilities.DeepClone<QandP>(resources);
                // The snapshot's queues are linked to the snapshot's printers by printerID, so
                // matchTwoPrinters compares the old printer data and not the new.
                foreach (var queue in oldResources.Queues)
                {
                    queue.printer = oldResources.Printers.Find(p => p.ID.Equals(queue.printerID));
                }

                if (isHomeOfficePrinters)
                {
                    // First remove home Office printers
                    var oldHOPrts = resources.Printers.FindAll(p => p.homeOffice);
                    SimpleLog.Log.Debug("ConfigSync: Removing {0} homeOffice printers", oldHOPrts.Count());
                    foreach (var prt in oldHOPrts)
                    {
                        // Remove queues if any
                        var queues = resources.Queues.FindAll(q => q.printer != null && q.printer.ID == prt.ID);

                        foreach (var q in queues)
                        {
                            resources.Queues.Remove(q);
                        }

                        resources.Printers.Remove(prt);
                    }
                }
                else
                {
                    // Clear current printers
                    resources.Printers.Clear();
                    resources.Queues.Clear();
                }

                foreach (var srvPrt in srvPrts)
                {
                    var newPrt = new PrinterInfo();
                    moveFromServerPrinter(srvPrt, newPrt);

                    // Remove old printers with same signId
                    if (resources.Printers.Exists(p => p.signId.Equals(newPrt.signId)))
                    {
                        var oldPrt = resources.Printers.Find(p => p.signId.Equals(newPrt.signId));
                        resources.Printers.Remove(oldPrt);
                    }

                    // Add new printer
                    resources.Printers.Add(newPrt);

                    foreach (var srvQ in srvPrt.queues)
                    {
                        var newQ = new QueueInfo(newPrt);
                        moveFromServerQueue(srvQ, newQ);
                        resources.Queues.Add(newQ);
                    }
                }   

                retError = matchQueueLists(oldResources, resources);

                writeToDisk();
            }

            return retError;
        }

        /// <summary>
        /// Returns the text of Printers.json, or an empty string when the file does not exist or
        /// all 29 read attempts, one second apart, fail.
        /// </summary>
        private static string getPrinterContent()
        {
            string content = string.Empty;

            string fileName = Path.Combine(ZalneRen.DefaultValues.ConfPath, "Printers.json");
            if (File.Exists(fileName))
            {
                bool loadOk = false;
                int fail = 1;

                do
                {
                    try
                    {
                        content = File.ReadAllText(fileName);
                        loadOk = true;
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Error("GetPrinterContent: Failed to get data {0}, retry: {1}", e.Message, fail++);
                        System.Threading.Thread.Sleep(1000);
                    }
                } while (!loadOk && fail < 30);
            }

            return content;
        }

        /// <summary>
        /// Loads 'printers.json' and sets up our lists
        /// </summary>
        /// <returns>true if load was successful</returns>
        public static bool LoadPrinters()
        {
            string content = null;
            var fileName = Path.Combine(ZalneRen.DefaultValues.ConfPath, "Printers.json");

            try
            {
                lock (resources)
                {
                    content = getPrinterContent();
                    if (content.Length > 0)
                    {
                        // Load resources to work on
                        var loaded = JsonConvert.DeserializeObject<QandP>(content);
                        resources.Printers = loaded.Printers;
                        resources.Queues = loaded.Queues;

                        // Lets test JSON...
                        if (resources.Printers != null)
                        {
                            foreach (var prt in resources.Printers)
                            {
                                int port, snmpport;
                                string LPRqueueName;
                                printProtocol protocol;


                                // Addresses loaded from the file are parsed again, so that ports
                                // or queue names still embedded in them are moved into prt.port,
                                // as moveFromServerPrinter does for server data.
                                prt.ipAddress = NetworkUtils.NetworkAddress.parseIPWithPorts(prt.ipAddress, out port, out snmpport, out LPRqueueName, out protocol);
                                // override port from server with port from ip, most likely backward compat.
                                if (port > 0)
                                {
                                    prt.port.printPort = port;
                                }
                                if (snmpport > 0)
                                {
                                    prt.port.snmpPort = snmpport;
                                }
                                if (!String.IsNullOrEmpty(LPRqueueName))
                                {
                                    prt.port.LPRqueueName = LPRqueueName;
                                }
                                if (protocol != NetworkUtils.printProtocol.UNDEFINED)
                                {
                                    prt.port.protocol = protocol;
                                }
                            }
                        }

                        if (resources.Queues != null)
                        {
                            bool saveReq = false;

                            // Add queue IDs if missing, LoadPrinter will be called when new queues are fetched.
                            foreach (var q in resources.Queues)
                            {
                                // Queue-to-printer links are not kept in the file, so they are
                                // rebuilt by printerID. A queue whose printer is missing gets a
                                // null printer.
                                q.printer = resources.Printers.Find(p => p.ID.Equals(q.printerID));
                                if(String.IsNullOrEmpty(q.resId))
                                { 
                                    q.resId = DefaultValues.getResourceID(q.ID);
                                    saveReq = true;
                                }
                            }

                            // Listeners are notified when a resId had to be filled in. The file
                            // itself is not rewritten here.
                            if (saveReq)
                            {
                                NotifyPrintQueueListChanged();
                            }
                        }

                        return true;       
                    }
                    SimpleLog.Log.Error("LoadPrinter: File Not found or no content: {0}", content == null ? "--" : content);
                    resources.Printers = new List<PrinterInfo>();
                    resources.Queues = new List<QueueInfo>();
                    content = JsonConvert.SerializeObject(resources);
                    System.IO.File.WriteAllText(fileName, content);
                    NotifyPrintQueueListChanged();
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("LoadPrinter: Failed to load QandP {0}, {1}", content == null ? "--" : content, e.Message );
                resources.Printers = new List<PrinterInfo>();
                resources.Queues = new List<QueueInfo>();
                if(System.IO.File.Exists(fileName))
                {
                    System.IO.File.Delete(fileName);
                }
                content = JsonConvert.SerializeObject(resources);
                System.IO.File.WriteAllText(fileName, content);
                NotifyPrintQueueListChanged();
            }

            return false;
        }
       
        /// <summary>
        /// Same rule as isQueueGlobal, but checks against the given network IDs instead of the
        /// networks registered through WSConfigInfo.
        /// </summary>
        static private bool isQueueGlobalUI(QueueInfo queue, List<string> nwIds)
        {
            // Check if queue is global
            if (queue.global)
                return true;

            // Check if releaseFromOtherNetworks is enabled and network from company is included
            if (queue.releaseFromOtherNetworks)
            {
                foreach (string nwId in nwIds)
                {
                    if (queue.releaseNetworks.Contains(nwId))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Works like getNWFilteredQueues, but with the given network IDs. The printer's networkID
        /// is reduced to its short resource ID before it is compared, and an empty nwIds list keeps
        /// only global queues and queues whose printer has no network.
        /// </summary>
        static private List<QueueInfo> getNWFilteredQueuesUI(List<string> nwIds)
        {
            var retQueues = new List<QueueInfo>();
            bool checkNw = (nwIds.Count == 0) ? false : true;
            lock (resources)
            {
                foreach (var queue in resources.Queues)
                {
                    if (isQueueGlobalUI(queue, nwIds))             // global queue or releaseFromOtherNetworks
                    {
                        retQueues.Add(queue);
                    }
                    else if (queue.printer != null)       // Local queue, check network
                    {
                        if (String.IsNullOrEmpty(queue.printer.networkID))
                        {
                            // No network set, local printer
                            retQueues.Add(queue);
                        }
                        else if (checkNw && nwIds.Contains(DefaultValues.getResourceID(queue.printer.networkID)))
                        {
                            // network printer, check if registred here
                            retQueues.Add(queue);
                        }
                    }
                }
            }
            return retQueues;
        }

        /// <summary>
        /// Works like getNWFilteredPrts, with the given network IDs. A printer on another network
        /// is kept when any of its queues is global for these IDs.
        /// </summary>
        static private List<PrinterInfo> getNWFilteredPrtsUI(List<string> nwIds)
        {
            var retPrinters = new List<PrinterInfo>();
            bool checkNw = (nwIds.Count == 0) ? false : true;
            lock (resources)
            {
                foreach (var prt in resources.Printers)
                {
                    if (String.IsNullOrEmpty(prt.networkID))
                    {
                        // No network set, local printer
                        retPrinters.Add(prt);
                    }
                    else if (checkNw && nwIds.Contains(DefaultValues.getResourceID(prt.networkID)))
                    {
                        // network printer, check if registred here
                        retPrinters.Add(prt);
                    }
                    else
                    {
                        // network printer, not registred here, check if it has a global queue
                        foreach (var queue in resources.Queues)
                        {
                            if ((isQueueGlobalUI(queue, nwIds)) && // global queue or releaseFromOtherNetworks
                                 !String.IsNullOrEmpty(queue.printerID) &&
                                 queue.printerID.Equals(prt.ID))
                            {
                                retPrinters.Add(prt);
                                break;
                            }
                        }
                    }
                }
            }

            return retPrinters;
        }

        /// <summary>
        /// Loads Printers.json and narrows the cache to what the given networks can use. It returns
        /// true when the file had content, including when a list in it was null, in which case both
        /// lists are reset to empty. When the file is empty it returns false and leaves the cache
        /// unchanged. On an exception it logs, empties the cache and returns false. Unlike
        /// LoadPrinters it neither writes the file nor notifies listeners.
        /// </summary>
        public static bool LoadPrintersUI(List<string> nwIds)
        {
            string content = null;

            try
            {
                lock (resources)
                {
                    content = getPrinterContent();
                    if (content.Length > 0)
                    {
                        // Load resources to work on
                        var loaded = JsonConvert.DeserializeObject<QandP>(content);
                        resources.Printers = loaded.Printers;
                        resources.Queues = loaded.Queues;

                        // Lets test JSON...
                        if (resources.Printers == null || resources.Queues == null)
                        {
                            resources.Printers = new List<PrinterInfo>();
                            resources.Queues = new List<QueueInfo>();
                            return true;
                        }

                        if (resources.Queues != null)
                        {
                            // Add queue IDs if missing, LoadPrinter will be called when new queues are fetched.
                            foreach (var q in resources.Queues)
                            {
                                q.printer = resources.Printers.Find(p => p.ID.Equals(q.printerID));
                                if (String.IsNullOrEmpty(q.resId))
                                {
                                    q.resId = DefaultValues.getResourceID(q.ID);
                                }
                            }
                        }

                        // Printers are filtered first. The queue filter reads the full queue list,
                        // which is only replaced after it.
                        resources.Printers = getNWFilteredPrtsUI(nwIds);
                        resources.Queues = getNWFilteredQueuesUI(nwIds);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("LoadPrinterUI: Failed to load QandP {0}, {1}", content == null ? "--" : content, e.Message);
                resources.Printers = new List<PrinterInfo>();
                resources.Queues = new List<QueueInfo>();
            }
       
            return false;
        }

        /// <summary>
        /// Returns the active NETWORK queues on registered networks that the user may use and that
        /// can take the job's PDL directly. Non-PDF and non-image jobs need the printer's pdls to
        /// list the job's PDL. PDF and image jobs are accepted unless alwaysReprint is set or pdls
        /// lacks the PDL, and a queue refused that way is still accepted when it is installed here.
        /// An empty list is returned when the PDL is NONE, no network exists, or an exception is
        /// thrown.
        /// </summary>
        public static List<QueueInfo> getDirectPrintCompatibleQueues(JobInfo job, UserInfo ui)
        {
            // Direct printable queues involves in number of use cases to satisfy 
            // 1) Queue is assigned to one of the 'free' user groups
            // 2) Queue is assigned to a printer, which have native support for PDL
            // 3) The Queue must have active network connection, meaning network + groups
            // 4) ForceReprint must not be set
            List<QueueInfo> retVal = new List<QueueInfo>();
            List<QueueInfo> installed = null;

            // No job PDL, nothing can be found
            if (job.pdl == JobPDL.NONE)
            {
                SimpleLog.Log.Warning("getDirectPrintCompatibleQueues: Job PDL is unknown, can't collect compatible queues!");
                return retVal;
            }

            // Collect all queues that have complete network access
            try
            {
                if (WSConfigInfo.nwExist())
                {
                    lock (resources)
                    {
                        foreach (var q in resources.Queues)
                        {
                            // If queue is inactive, skip it!
                            if (!q.active)
                                continue;

                            // Only network queues on a network registered here
                            if (q.printer.type == printerType.NETWORK)
                            {
                                if (String.IsNullOrEmpty(q.printer.networkID) || !WSConfigInfo.nwFound(q.printer.networkID))
                                {
                                    continue;
                                }

                                // I don't blame you for thinking that this code is a duplicate code of 
                                // PrinterUtils.filterQueuesByExclusiveGroups
                                // But this code must be evaluated within the lock(resource) 
                                // because q.printer may change underway
                                bool accessDenied = true;
                                if (q.groups != null && q.groups.Count > 0)
                                {
                                    // The queue has groups, check if user have groups
                                    foreach (var group in q.groups)
                                    {
                                        if (ui.groups.Contains(group))
                                        {
                                            accessDenied = false;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // The queue is free for all
                                    accessDenied = false;
                                }

                                if (!accessDenied)
                                {
                                    // Queue group check SUCCESS
                                    if (job.pdl != JobPDL.PDF && job.pdl != JobPDL.IMAGE)
                                    {
                                        // Check printers supported pdl's
                                        if (q.printer.pdls != null && q.printer.pdls.Contains(job.pdl.ToString()))
                                        {
                                            retVal.Add(q);
                                        }
                                    }
                                    else
                                    {
                                        // Check that queue may be reprinted before
                                        // refusing the job due to its PDL
                                        bool refuse = q.alwaysReprint;

                                        if (!refuse && q.printer.pdls != null)
                                        {
                                            refuse = !q.printer.pdls.Contains(job.pdl.ToString());
                                        }
                                        if (refuse)
                                        {
                                            // Pick up installed queues, if present
                                            // Avoid Win32 print queue enum
                                            if (installed == null)
                                            {
                                                installed = PrinterInfoUtils.getInstalledQueues();
                                            }

                                            bool queueInstalled = false;
                                            foreach (var q2 in installed)
                                            {
                                                if (!String.IsNullOrEmpty(q2.resId) && q2.resId.Equals(q.resId))
                                                {
                                                    queueInstalled = true;
                                                    break;
                                                }
                                            }
                                            if (queueInstalled)
                                            {
                                                retVal.Add(q);
                                            }
                                        }
                                        else
                                        {
                                            retVal.Add(q);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("getDirectPrintCompatibleQueues: Caught exception: {0}", e.Message);
            }

            return retVal;
        }
        #endregion
#endregion
    }
}
