/*
 * Finds Windows print queues and gives each one a network address, edits each user's default
 * printer in the registry, and resends stored jobs, either as PDF through an external viewer or as
 * XPS written straight into a spool queue. findWindowsPrinters turns PrinterInfoUtils queue data
 * into PrinterDetails. It then runs the private probes getTorrarioQueue, getTCP, getWSD, getHTTP
 * and getCirrato in turn; the WSD probe follows chains of registry keys. findSharePrinters then
 * fills UNC share entries from a list like the one findWindowsPrinters returns. getDefaultsReplace
 * calls getDefaultQueues, and its output has the shape setDefaults writes back. The only shared
 * state is the static list of system hive names skipped when reading defaults.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Microsoft.Win32;
using NetworkUtils;
using ConfigurationUtils;
using PrinterInformation;
using JobInformation;
using System.Diagnostics;
using System.Management;
using System.IO;
using Windowsspool;
using System.Printing;
using System.Windows.Xps.Packaging;

namespace Windowsspool
{
    /// <summary>
    /// Every member is static and no instance state exists, so callers use the class only through
    /// its static methods.
    /// </summary>
    public class WindowsPrinters
    {
        /// <summary>
        /// Subkeys of HKEY_USERS that getDefaultQueues skips: the default-profile hive and the
        /// well-known SIDs of LocalSystem, LocalService and NetworkService, which have no
        /// interactive user default printer to read.
        /// </summary>
        private static List<string> systemUsers = new List<string>() { ".DEFAULT", "S-1-5-18", "S-1-5-19", "S-1-5-20" };

        /// <summary>
        /// Matches each UNC share of the form \\server\queue against pQs by queue name. For each
        /// match it returns a new PrinterDetails that carries the matched entry's ids, location,
        /// port, model, driver and address, with serverName set to the full UNC string. shares is
        /// passed by ref and rewritten, so afterwards it holds only the matched strings, in their
        /// original order. Example: "\\srv\Laser" splits into ["srv","Laser"] and matches a pQs
        /// entry named "Laser".
        /// </summary>
        public static List<PrinterDetails> findSharePrinters(List<PrinterDetails> pQs, ref List<string> shares)
        {
            List<PrinterDetails> sharesToAdd = new List<PrinterDetails>();
            List<string> sharesToBePrinted = new List<string>();
            foreach (string s in shares) {
                // Strings not starting with a double backslash are never matched and so end up
                // removed from shares.
                if (s.StartsWith(@"\\")) {
                    // Empty entries are removed, so "\\srv\q" gives ["srv","q"]; "\\srv\a\b" gives
                    // three parts and is skipped by the check below.
                    string[] parts = s.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2) {
                        PrinterDetails prt = new PrinterDetails();
                        prt.serverName = s;
                        prt.name = parts[1];
                        // The match is exact and case-sensitive; if several entries share the
                        // name, Find returns the first one.
                        PrinterDetails pd = pQs.Find(q => !string.IsNullOrEmpty(q.name) && q.name.Equals(prt.name));
                        if (pd != null) {
                            prt.signId = pd.signId;
                            prt.resId = pd.resId;
                            prt.networkID = pd.networkID;
                            prt.location = pd.location;
                            prt.portName = pd.portName;
                            prt.model = pd.model;
                            prt.driverInfo = pd.driverInfo;
                            prt.ipAddress = pd.ipAddress;
                            // Both lists grow together, so the returned details and the surviving
                            // share strings line up by index.
                            sharesToAdd.Add(prt);
                            sharesToBePrinted.Add(s);
                        }
                    }
                }
            }
            // Clearing and refilling, rather than assigning a new list, changes the caller's own
            // list object; shares with no matching queue disappear here.
            shares.Clear();
            foreach (string s in sharesToBePrinted) {
                shares.Add(s);
            }
            return sharesToAdd;
        }
        /// <summary>
        /// Builds PrinterDetails for every Windows queue and keeps only those that end up with a
        /// usable address and a driver. With onlyUSB, only queues on USB, DOT4 or COM ports are
        /// kept, and each gets the host \\localhost\&lt;name&gt; instead of a probed IP. Otherwise
        /// each queue goes through the address probes. Entries start with discard set to true. Two
        /// FindAll passes filter them: first on discard, then again after entries with no IPs and
        /// no hosts, or with null driverInfo, have been marked.
        /// </summary>
        public static List<PrinterDetails> findWindowsPrinters(bool onlyUSB = false)
        {
            List<PrinterDetails> lpd = new List<PrinterDetails>();
            List<QueueInfo> queues = PrinterInfoUtils.getAllQueuesWin(false);

            foreach (QueueInfo q in queues) {
                PrinterDetails pd = new PrinterDetails();
                // Starts discarded; only a found address clears the flag, so queues that every
                // probe misses are dropped at the first FindAll.
                pd.discard = true;
                pd.name = q.name;
                if (q.printer != null) {
                    pd.printerID = q.printer.ID;
                    pd.location = q.printer.location;
                }
                pd.isTorrarioQueue = false;
                if (q.portName != null) {
                    string[] p = q.portName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length > 3 && p[2].Equals("ipp")) {
                        pd.isTorrarioQueue = true;
                    }
                }
                pd.portName = q.portName;
                // model and serverName start empty; in the non-USB path getTorrarioQueue may later
                // set serverName for UNC connections.
                pd.model = string.Empty;
                pd.serverName = string.Empty;
                pd.attr = q.attr;
                pd.driverInfo = q.driverInfo;
                pd.ipAddress = null;

                // USB mode skips every network probe. Matching is by substring, so any port name
                // containing USB0 or DOT4_0 qualifies, such as USB001, and a COM port must also
                // end with a colon, as in COM1:.
                if (onlyUSB) {
                    if (pd.portName != null && (pd.portName.Contains("USB0") || pd.portName.Contains("DOT4_0") ||
                        (pd.portName.StartsWith("COM") && pd.portName.EndsWith(":")))) {
                        // Example: a queue named "Label" gets the host "\\localhost\Label" and no
                        // IP.
                        string hst = string.Format(@"\\localhost\{0}", pd.name);
                        pd.ipAddress = new NetworkAddress();
                        pd.ipAddress.addHost(hst);
                        pd.discard = false;
                        lpd.Add(pd);
                    }
                }
                else {
                    // The probes run in a fixed order and the first non-null address wins. A
                    // non-local queue resolved by getTorrarioQueue is never checked for TCP, WSD,
                    // HTTP or Cirrato ports.
                    if ((q.attr & PrintQueueAttr.Local) == 0) {
                        // getTorrarioQueue rewrites a UNC name in place: "\\srv\q" becomes name
                        // "q" with serverName "\\srv\q". Every later probe and the logged name
                        // then use the short form.
                        pd.ipAddress = getTorrarioQueue(pd);
                    }
                    // Each probe runs only while no address has been found. getTCP and getWSD
                    // swallow their own exceptions and getCirrato logs its own, so a failed probe
                    // just falls through to the next one.
                    if (pd.ipAddress == null) {
                        pd.ipAddress = getTCP(pd);
                    }
                    if (pd.ipAddress == null) {
                        pd.ipAddress = getWSD(pd);
                    }
                    if (pd.ipAddress == null) {
                        pd.ipAddress = getHTTP(pd);
                    }
                    if (pd.ipAddress == null) {
                        pd.ipAddress = getCirrato(pd);
                    }

                    // Non-USB queues are added whether or not a probe succeeded; the discard flag
                    // alone decides whether they survive the filter below.
                    if (pd.ipAddress != null) {
                        pd.discard = false;
                    }
                    lpd.Add(pd);
                }
            }

            // This first pass removes every entry still marked discard, so pd.ipAddress is
            // non-null for each entry in the loop below.
            lpd = lpd.FindAll(x => x.discard == false);
            foreach (PrinterDetails pd in lpd) {
                // An address object can exist and still hold neither IPs nor hosts; such entries
                // are dropped, and so are entries whose driverInfo is null.
                if (pd.ipAddress.getIPs().Count() == 0 && pd.ipAddress.getHosts().Count() == 0) {
                    pd.discard = true;
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Discard, NO IPs found", pd.name);
                }
                else if (pd.driverInfo == null) {
                    pd.discard = true;
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Discard, NO drivers found", pd.name);
                }
            }

            // The second pass applies the discards set in the loop above.
            lpd = lpd.FindAll(x => x.discard == false);


            return lpd;
        }
        /// <summary>
        /// Handles non-local connections whose name is a two-part UNC path. It looks up the short
        /// queue name in PrinterInfoUtils.getQueues and parses that queue's printer address.
        /// Returns null when the name is not UNC, has other than two parts, or the lookup finds no
        /// queue or a queue without a printer. The rewrite of name and serverName is kept even when
        /// the lookup then fails.
        /// </summary>
        private static NetworkAddress getTorrarioQueue(PrinterDetails print)
        {
            if (print.name.StartsWith(@"\\") == true) {
                string[] p = print.name.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 2) {
                    print.serverName = print.name;
                    print.name = p[1];
                    // The queue list is fetched afresh on each call, that is, once for every
                    // non-local queue being probed.
                    List<QueueInfo> qs = PrinterInfoUtils.getQueues();
                    // The comparison is exact and case-sensitive on the short name, and the first
                    // matching queue wins.
                    QueueInfo q = qs.Find(x => !string.IsNullOrEmpty(x.name) && x.name.Equals(print.name));
                    if (q != null) {
                        if (q.printer != null) {
                            return NetworkAddress.Parse(q.printer.ipAddress, false);
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Asks Winspool for the IP behind the queue's port, passing an empty server string. An
        /// empty result gives null, and any exception, including one thrown while parsing, is
        /// swallowed and also gives null.
        /// </summary>
        private static NetworkAddress getTCP(PrinterDetails print)
        {
            NetworkAddress address = null;
            try {
                string IPAddress = Winspool.getIPAdress(string.Empty, print.portName);
                if (string.IsNullOrEmpty(IPAddress) == false) {
                    address = NetworkAddress.Parse(IPAddress, false);
                    // Logged only after parsing succeeds, so a logged IP is always one that was
                    // assigned to address.
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, TCP Port: {1}, IP: {2}, attr: {3}", print.name, print.portName, address.ToString(false), print.attr);
                }
            }
            catch (Exception) {
            }
            return address;
        }
        /// <summary>
        /// Reads the string IPAddress value of the queue's port under a print monitor's Ports key
        /// in HKLM. A missing key returns null at once. Any exception is logged at error level and
        /// also gives null.
        /// </summary>
        private static NetworkAddress getCirrato(PrinterDetails print)
        {
            NetworkAddress address = null;

            RegistryKey RegKey = null;
            try {
                string rKeyStr = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Cirrato\Ports\{0}", print.portName);
                RegKey = Registry.LocalMachine.OpenSubKey(rKeyStr);
                if (RegKey == null)
                    return null;
                // The cast throws if the value exists but is not a string, for example a DWORD;
                // the catch turns that into a logged null result.
                string IPAddress = (string)RegKey.GetValue("IPAddress", null);
                if (string.IsNullOrEmpty(IPAddress) == false) {
                    address = NetworkAddress.Parse(IPAddress, false);
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, Cirrato Port: {1}, IP: {2}, attr: {3}", print.name, print.portName, address.ToString(false), print.attr);
                }
            }
            catch (Exception ex) {
                SimpleLog.Log.Error("WindowPrinters: getCirrato: Ex: {0}", ex.Message);
            }
            finally {
                if (RegKey != null) {
                    RegKey.Close();
                }
            }

            return address;
        }
        /// <summary>
        /// Looks up a WSD device address through getWSDIPAdress using the queue name, not the port
        /// name. An empty host or any exception, including registry cast errors thrown by the
        /// helpers, gives null.
        /// </summary>
        private static NetworkAddress getWSD(PrinterDetails print)
        {
            NetworkAddress address = null;
            try {
                string IPAddress = getWSDIPAdress(print.name);
                if (string.IsNullOrEmpty(IPAddress) == false) {
                    address = NetworkAddress.Parse(IPAddress, false);
                    SimpleLog.Log.Debug("WindowPrinters: Name: {0}, WSD Port: {1}, IP: {2}, attr: {3}", print.name, print.portName, address.ToString(false), print.attr);
                }
            }
            catch (Exception) {
            }
            return address;
        }
        // http://localhost:21339/ipp/DBC500192 --> 127.0.0.1
        // http(s)://10.2.1.110/ipp/print          --> 10.2.1.110
        private static NetworkAddress getHTTP(PrinterDetails print)
        {
            NetworkAddress address = null;
            if (print.portName != null && (print.portName.StartsWith("http://") || print.portName.StartsWith("https://"))) {
                if (print.portName.Contains("localhost")) {
                    address = new NetworkAddress("127.0.0.1");
                }
                else {
                    string[] p = print.portName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Count() > 1) {
                        string[] pp = p[1].Split(new char[] { ':' });
                        address = NetworkAddress.Parse(pp.First(), false);
                    }
                }
                // Only the logged port text is shortened; the fixed local prefix is stripped, and
                // any other port name is logged whole.
                string smallPortName = print.portName.Replace("http://localhost:21339/ipp/", "");
                if (address != null) {
                    if (address.Equals("127.0.0.1")) {
                        SimpleLog.Log.Debug("WindowPrinters: Name: {0}, IPP Port: {1}, attr: {2}", print.name, smallPortName, print.attr);
                    }
                    else {
                        SimpleLog.Log.Debug("WindowPrinters: Name: {0}, IPP Port: {1}, IP: {2}, attr: {3}", print.name, smallPortName, address.ToString(false), print.attr);
                    }
                }
            }
            return address;
        }
 
        private static string getWSDIPAdressV2(string prtName)
        {
            string ret = string.Empty;
            string regPath = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}\PnPData", prtName);
            RegistryKey regValKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if (regValKey == null)
                return ret;
            // A missing value comes through the cast as null, and the empty check below handles
            // it.
            string deviceInstanceId = (string)regValKey.GetValue("DeviceInstanceId");
            regValKey.Close();
            if (string.IsNullOrEmpty(deviceInstanceId))
                return ret;
            regPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\{0}", deviceInstanceId);
            regValKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if (regValKey == null) {
                return ret;
            }
            string locationInformation = (string)regValKey.GetValue("LocationInformation");
            regValKey.Close();
            if (string.IsNullOrEmpty(locationInformation))
                return ret;
            SimpleLog.Log.Debug("WindowPrinters: getWSDIPAdressV2, location: {0}", locationInformation);
            // The scheme check ignores case, but https locations are rejected, so only plain-http
            // device addresses yield a host.
            if (!locationInformation.ToLower().StartsWith("http://")) {
                return string.Empty;
            }
            try {
                Uri locationUri = new Uri(locationInformation);
                ret = locationUri.Host;
            }
            catch (Exception ex) {
                SimpleLog.Log.Error("WindowPrinters: getWSDIPAdressV2, ex: {0}", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Main WSD lookup, a chain of registry reads: the queue key's QueueInstanceId leads to the
        /// SWD\PRINTENUM device, whose ContainerID leads to a DAFWSDProvider device, whose
        /// LocationInformation URL supplies the host. Without a QueueInstanceId it defers to
        /// getWSDIPAdressV2, and any other missing link returns empty. Each key is closed before
        /// the next one is opened.
        /// </summary>
        private static string getWSDIPAdress(string prtName)
        {
            string ret = string.Empty;
            string regPath = string.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", prtName);
            RegistryKey regValKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if (regValKey == null)
                return ret;
            string queueInstanceId = (string)regValKey.GetValue("QueueInstanceId");
            regValKey.Close();
            if (string.IsNullOrEmpty(queueInstanceId)) {
                return getWSDIPAdressV2(prtName);
            }
            regPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\PRINTENUM\{0}", queueInstanceId);
            regValKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if (regValKey == null) {
                return ret;
            }
            string containerId = (string)regValKey.GetValue("ContainerID");
            regValKey.Close();
            // ContainerID is expected to be wrapped in one character at each end, normally braces.
            // Strings shorter than 3 have no inner part and are rejected before Substring could
            // throw.
            if (string.IsNullOrEmpty(containerId) || containerId.Length < 3) {
                return ret;
            }
            // Example: "{1234-ab}" becomes "urn:uuid:1234-ab" and "uuid:1234-ab"; the provider key
            // is tried under the first name, then under the second.
            string uuid1 = string.Format(@"urn:uuid:{0}", containerId.Substring(1, containerId.Length - 2));
            string uuid2 = string.Format(@"uuid:{0}", containerId.Substring(1, containerId.Length - 2));

            regPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\{0}", uuid1);
            regValKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            if(regValKey == null) {
                regPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\SWD\DAFWSDProvider\{0}", uuid2);
                regValKey = Registry.LocalMachine.OpenSubKey(regPath, false);
            }
            if (regValKey == null) {
                return ret;
            }
            string locationInformation = (string)regValKey.GetValue("LocationInformation");
            regValKey.Close();
            if (string.IsNullOrEmpty(locationInformation))
                return ret;
            SimpleLog.Log.Debug("WindowPrinters: getWSDIPAdress, location: {0}", locationInformation);
            if (!locationInformation.ToLower().StartsWith("http://")) {
                return string.Empty;
            }
            try {
                Uri locationUri = new Uri(locationInformation);
                ret = locationUri.Host;
            }
            catch (Exception ex) {
                SimpleLog.Log.Error("WindowPrinters: getWSDIPAdress, ex: {0}", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Collects each loaded user hive's default printer string, which is the Device value under
        /// that hive's Windows NT\CurrentVersion\Windows key, keyed by the hive name (a SID).
        /// System hives and the *_Classes companion hives are skipped, and so are users with no
        /// Device value. The user name from Volatile Environment is read only for logging. Any
        /// exception ends the scan early, is logged at info level, and whatever was gathered so far
        /// is returned.
        /// </summary>
        public static Dictionary<string, string> getDefaultQueues()
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            try {
                string[] subKeys = Registry.Users.GetSubKeyNames();
                foreach (string name in subKeys) {
                    if (systemUsers.Contains(name) || name.EndsWith("_Classes"))
                        continue;

                    string regPath;
                    RegistryKey regValKey;
                    regPath = string.Format(@"{0}\Software\Microsoft\Windows NT\CurrentVersion\Windows", name);
                    regValKey = Registry.Users.OpenSubKey(regPath);
                    if (regValKey != null) {
                        string prt = (string)regValKey.GetValue("Device", null);
                        regValKey.Close();
                        if (!string.IsNullOrEmpty(prt)) {
                            // see if we can get the user name
                            string _username = string.Empty;
                            regPath = string.Format(@"{0}\Volatile Environment", name);
                            regValKey = Registry.Users.OpenSubKey(regPath);
                            if (regValKey != null) {
                                _username = (string)regValKey.GetValue("USERNAME", string.Empty);
                                regValKey.Close();
                            }
                            SimpleLog.Log.Debug("getDefaultQueues: user: {0}, {1}, prt: {2}", name, _username, prt);
                            // Hive names are unique subkey names, so Add never meets a duplicate
                            // key here.
                            ret.Add(name, prt);
                        }
                    }
                }
            }
            catch (Exception ex) {
                SimpleLog.Log.Info("getDefaultQueues: Exception {0}", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Returns every user's Device string. Those whose first comma-separated field equals
        /// oldQueue are rewritten to newQueue, and the rest are copied unchanged, so the result can
        /// be passed whole to setDefaults. Example: "OldQ,winspool,Ne01:" becomes
        /// "NewQ,winspool,Ne01:". An exception part way through returns only the users already
        /// copied.
        /// </summary>
        public static Dictionary<string, string> getDefaultsReplace(string oldQueue, string newQueue)
        {
            Dictionary<string, string> defaults = getDefaultQueues();
            Dictionary<string, string> ret = new Dictionary<string, string>();
            try {
                foreach (KeyValuePair<string, string> p in defaults) {
                    var prt = p.Value;
                    string[] p2 = prt.Split(new char[] { ',' });
                    // The queue-name match is exact and case-sensitive.
                    if (p2.Count() > 0 && p2[0].Equals(oldQueue)) {
                        // Replace swaps every occurrence of the old name in the whole string, not
                        // only the one in the first field.
                        prt = prt.Replace(p2[0], newQueue);
                        SimpleLog.Log.Debug("getDefaultReplace: user: {0}, newQueue: {1}", p.Key, prt);
                    }
                    ret.Add(p.Key, prt);
                }
            }
            catch (Exception ex) {
                SimpleLog.Log.Info("getDefaultReplace: Exception {0}", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Writes each value back as the Device value of the hive named by its key, opening the key
        /// writable. Hives whose key does not exist are skipped silently. The first exception stops
        /// the loop and is logged at info level; writes already made stay in place.
        /// </summary>
        public static void setDefaults(Dictionary<string, string> dps)
        {
            try {
                foreach (KeyValuePair<string, string> p in dps) {
                    string regPath;
                    RegistryKey regValKey;
                    regPath = string.Format(@"{0}\Software\Microsoft\Windows NT\CurrentVersion\Windows", p.Key);
                    regValKey = Registry.Users.OpenSubKey(regPath, true);
                    if (regValKey != null) {
                        regValKey.SetValue("Device", p.Value);
                        regValKey.Close();
                        SimpleLog.Log.Debug("setDefaultPrinter: user: {0}, prt: {1}", p.Key, p.Value);
                    }
                }
            }
            catch (Exception ex) {
                SimpleLog.Log.Info("setDefaultPrinter: Exception {0}", ex.Message);
            }
        }
        // Reprint args list - https://github.com/sumatrapdfreader/sumatrapdf/wiki/Command-line-arguments
        // -print-to <printer>                   ... doesn't support UNC printer names
        // -print-to-default                    ... print to the default printer
        // -print-settings <settings> [<printer>]  ... doesn't support UNC printer names
        // Printer settings entries
        // n      - Copies(number)
        // noscale, shrink, fit - Force's scaling
        // landscape - orientationtype
        // portrait  - orientationtype
        // color, monochrome - printcolortype
        // simplex, duplex, duplexlong, duplexshort - printduplextype
        // paper=legal, paper=letter, paper=a4, paper=A2 paper=statement, paper=tabloid ... Paper sizes
        public static void reprintPDF(QueueInfo queue, JobData jd, string fileName, printJobParameters parms)
        {
            // Builds a comma-separated settings string and launches the PDF viewer found under
            // <root>\sPdf to print fileName to the queue's sign-id name. If the folder or the
            // executable is missing, it logs and returns. Explicit parms override the queue and
            // job defaults; with parms, duplex falls back to simplex and color to monochrome. The
            // process is started and not waited for, and disposing the Process object does not end
            // it.
            string rootDir = ZalneRen.DefaultValues.getRootProgramDir(null);
            rootDir = Path.Combine(rootDir, "sPdf");
            if (!Directory.Exists(rootDir)) {
                SimpleLog.Log.Error("reprintPDF: No sPDF found");
                return;
            }
            rootDir = Path.Combine(rootDir, "SumatraPDF.exe");
            if (!File.Exists(rootDir)) {
                SimpleLog.Log.Error("reprintPDF: No sPDF found");
                return;
            }

            // queue.printer is dereferenced without a check; the target name combines printer
            // type, queue name and signId through PrinterInfoUtils.
            string printQueue = PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, queue.printer.signId);
            // "C:\Program Files\SumatraPDF\SumatraPDF.exe" -print-settings "color,duplex,1x,paper=A4,portrait" -print-to "TESTPS" "c:\temp\Document_21.pdf" 
            string printCMD = string.Empty;
            if (parms != null) {
                SimpleLog.Log.Debug("reprintPDF: Using printJobParameters");
                // duplexlong, duplexshort, simplex
                printCMD = "simplex,";
                if (parms.duplex != null) {
                    if (parms.duplex == printDuplex.duplexlong) {
                        printCMD = "duplexlong,";
                    }
                    else if (parms.duplex == printDuplex.duplexshort) {
                        printCMD = "duplexshort,";
                    }
                }
                // monochrome, color
                if (parms.color != null) {
                    if ((bool)parms.color) {
                        printCMD = printCMD + "color,";
                    }
                    else {
                        printCMD = printCMD + "monochrome,";
                    }
                }
                else {
                    printCMD = printCMD + "monochrome,";
                }
            }
            else {
                // Without parms, duplex is on if the queue defaults to duplex or the job asked for
                // long or short edge; the job's edge choice refines it. Example: defaultDuplex
                // true with a simplex job gives plain "duplex,". jd.jobinfo must be non-null on
                // this path.
                if (queue.defaultDuplex || (jd.jobinfo.extDuplex == printDuplex.duplexlong || jd.jobinfo.extDuplex == printDuplex.duplexshort)) {
                    printCMD = "duplex,";
                    if (jd.jobinfo.extDuplex == printDuplex.duplexlong) {
                        printCMD = "duplexlong,";
                    }
                    else if (jd.jobinfo.extDuplex == printDuplex.duplexshort) {
                        printCMD = "duplexshort,";
                    }
                }
                else {
                    printCMD = "simplex,";
                }
                // Color here comes only from the queue default; the job's own color setting is not
                // consulted.
                if (queue.defaultMono) {
                    printCMD = printCMD + "monochrome,";
                }
                else {
                    printCMD = printCMD + "color,";
                }
            }
            // The copy count is fixed at one on every path.
            printCMD = printCMD + "1x,";
            // Orientation comes from parms when set, otherwise from the job's orientation string
            // matched without regard to case; any other value adds nothing.
            if (parms != null && parms.orientation != null) {
                if (parms.orientation == printOrientation.portrait) {
                    printCMD = printCMD + "portrait,";
                }
                if (parms.orientation == printOrientation.landscape) {
                    printCMD = printCMD + "landscape,";
                }
            } else if(!string.IsNullOrEmpty(jd.jobinfo.orientation)) {
                if (jd.jobinfo.orientation.ToLower() == "portrait") {
                    printCMD = printCMD + "portrait,";
                }
                if (jd.jobinfo.orientation.ToLower() == "landscape") {
                    printCMD = printCMD + "landscape,";
                }
            }
            // A parms paper size wins over the job's. Sizes with no entry below, such as A0, A1,
            // A4 extra and executive, add no paper= setting.
            Nullable<PaperSize> paperSize = null;
            if(parms != null && parms.paperSize != null) {
                paperSize = parms.paperSize;
            } else if (jd.jobinfo.paperSize != null) {
                paperSize = jd.jobinfo.paperSize;
            }
            if (paperSize != null) {
                switch (paperSize) {
                    case PaperSize.a0:
                    case PaperSize.isoa0:
                    case PaperSize.a1:
                    case PaperSize.isoa1:
                        break;
                    case PaperSize.a2:
                    case PaperSize.isoa2:
                        printCMD = printCMD + "paper=A2,";
                        break;
                    case PaperSize.a3:
                    case PaperSize.isoa3:
                        printCMD = printCMD + "paper=A3,";
                        break;
                    case PaperSize.a4:
                    case PaperSize.isoa4:
                        printCMD = printCMD + "paper=A4,";
                        break;
                    case PaperSize.a5:
                    case PaperSize.isoa5:
                        printCMD = printCMD + "paper=A5,";
                        break;
                    case PaperSize.a6:
                    case PaperSize.isoa6:
                        printCMD = printCMD + "paper=A6,";
                        break;
                    case PaperSize.letter:
                        printCMD = printCMD + "paper=letter,";
                        break;
                    case PaperSize.legal:
                        printCMD = printCMD + "paper=legal,";
                        break;
                    case PaperSize.isoa4extra:
                        break;
                    case PaperSize.statement:
                        printCMD = printCMD + "paper=statement,";
                        break;
                    case PaperSize.tabloid:
                        printCMD = printCMD + "paper=tabloid,";
                        break;
                    case PaperSize.executive:
                        break;
                    default:
                        break;
                }
            }
            
            // Scaling is the last entry and gets no trailing comma. An unrecognised value becomes
            // noscale, and with no parms or an empty scaling nothing is added. Example:
            // "simplex,monochrome,1x,portrait,paper=A4,fit".
            if (parms != null && !string.IsNullOrEmpty(parms.scaling)) {
                switch (parms.scaling.ToLower()) {
                    case "noscale":
                    case "shrink":
                    case "fit":
                        printCMD = printCMD + parms.scaling.ToLower();
                        break;
                    default:
                        printCMD = printCMD + "noscale";
                        break;
                }
            }
            
            // Embedded double quotes are backslash-escaped so the queue name and the file path
            // each stay a single quoted argument.
            string safeQueue = printQueue == null ? printQueue : printQueue.Replace("\"", "\\\"");
            string safeFile = fileName == null ? fileName : fileName.Replace("\"", "\\\"");
            printCMD = string.Format(@"-print-settings ""{0}"" -print-to ""{1}"" ""{2}""", printCMD, safeQueue, safeFile);
            using (Process p = new Process()) {
                // Use ProcessStartInfo class
                p.StartInfo = new ProcessStartInfo(rootDir, printCMD);
                p.StartInfo.RedirectStandardOutput = false;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = false;
                p.StartInfo.Verb = "runas";          // admin 
                SimpleLog.Log.Debug("reprintPDF: running command: {0} {1}", rootDir, printCMD);
                p.Start();
            }
        }
        /// <summary>
        /// Starts from the queue's DefaultPrintTicket and sets color, duplex, orientation and media
        /// size, taking upParms over parms; with neither, the default ticket is returned as it is.
        /// Under upParms, any duplex mode other than onesided or twosidedlongedge becomes short
        /// edge, and any orientation other than portrait, null included, becomes landscape. Under
        /// parms, missing values fall back to one-sided and portrait. Media names outside A0 to A5
        /// map by substring to Letter, Legal or Executive, and otherwise the size is left
        /// unchanged.
        /// </summary>
        private static PrintTicket makePrintTicket(PrintQueue wq, printJobParameters parms, UPParameters upParms)
        {
            PrintTicket tic = wq.DefaultPrintTicket;
            if (upParms != null) {
                // Monochrome and grayscale both map to Grayscale here, while the parms branch
                // below uses Monochrome.
                if (upParms.configuration.colorMode.ToLower() == "monochrome" || 
                    upParms.configuration.colorMode.ToLower() == "grayscale") {
                    tic.OutputColor = OutputColor.Grayscale; 
                } else {
                    tic.OutputColor = OutputColor.Color; 
                }
                if(upParms.configuration.duplexMode.ToLower() == "onesided") {
                    tic.Duplexing = Duplexing.OneSided;
                } else if(upParms.configuration.duplexMode.ToLower() == "twosidedlongedge") {
                    tic.Duplexing = Duplexing.TwoSidedLongEdge;
                } else {
                    tic.Duplexing = Duplexing.TwoSidedShortEdge;
                }           
                if(upParms.configuration.orientation != null && upParms.configuration.orientation.ToLower() == "portrait") {
                    tic.PageOrientation = PageOrientation.Portrait;
                } else {
                    tic.PageOrientation = PageOrientation.Landscape; 
                }
                if(!string.IsNullOrEmpty(upParms.configuration.mediaSize)) {
                    // The A-series names match case-sensitively, so a lowercase "a4" falls to the
                    // default branch and, containing none of the substrings, sets no size.
                    switch (upParms.configuration.mediaSize) {
                        case "A0":
                        case "ISOA0":
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA0);
                            break;
                        case "A1":
                        case "ISOA1":
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA1);
                            break;
                        case "A2":
                        case "ISOA2":
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA2);
                            break;
                        case "A3":
                        case "ISOA3":
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA3);
                            break;
                        case "A4":
                        case "ISOA4":
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                            break;
                        case "A5":
                        case "ISOA5":
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA5);
                            break;
                        default:
                            string m = upParms.configuration.mediaSize.ToLower();
                            if (m.Contains("letter")) {
                                tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaLetter);
                            } else if (m.Contains("legal")) {
                                tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaLegal);
                            } else if (m.Contains("executive")) {
                                tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaExecutive);
                            }
                            break;
                    }
                }
            }
            else if (parms != null) {
                if(parms.color != null && (bool)parms.color) {
                    tic.OutputColor = OutputColor.Color;
                } else {
                    tic.OutputColor = OutputColor.Monochrome;
                }
                if(parms.duplex != null && parms.duplex == printDuplex.duplexlong) {
                    tic.Duplexing = Duplexing.TwoSidedLongEdge;
                } else if(parms.duplex != null && parms.duplex == printDuplex.duplexshort) {
                    tic.Duplexing = Duplexing.TwoSidedShortEdge;
                } else {
                    tic.Duplexing = Duplexing.OneSided;
                }
                if (parms.orientation != null && parms.orientation == printOrientation.landscape) {
                    tic.PageOrientation = PageOrientation.Landscape;
                } else {
                    tic.PageOrientation = PageOrientation.Portrait;
                }
                if(parms.paperSize != null) {
                    switch (parms.paperSize) {
                        case PaperSize.a0:
                        case PaperSize.isoa0:
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA0);
                            break;
                        case PaperSize.a1:
                        case PaperSize.isoa1:
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA1);
                            break;
                        case PaperSize.a2:
                        case PaperSize.isoa2:
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA2);
                            break;
                        case PaperSize.a3:
                        case PaperSize.isoa3:
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA3);
                            break;
                        case PaperSize.a4:
                        case PaperSize.isoa4:
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
                            break;
                        case PaperSize.a5:
                        case PaperSize.isoa5:
                            tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA5);
                            break;
                        default:
                            // The enum name is lowercased, so letter, legal and executive map by
                            // name; statement, tabloid and isoa4extra match nothing and keep the
                            // default size.
                            string m = parms.paperSize.ToString().ToLower();
                            if (m.Contains("letter")) {
                                tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaLetter);
                            } else if (m.Contains("legal")) {
                                tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaLegal);
                            } else if (m.Contains("executive")) {
                                tic.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmericaExecutive);
                            }
                            break;
                    }                    
                }
                
            }
            return tic;
        }
        public static void reprintXPS(QueueInfo queue, string fileName, printJobParameters parms, UPParameters upParms)
        {
            // Only the file's own name, without its directory, is used as the print job name.
            string xpsOutputFile = Path.GetFileName(fileName);
            LocalPrintServer pServer = null;
            // Creating the print server is retried every two seconds, restarting the spooler if
            // needed between tries, with no retry limit, so this call blocks until the spooler
            // answers.
            while (true) {
                try {
                    pServer = new LocalPrintServer();
                    break;
                }
                catch (Exception ex) {
                    SimpleLog.Log.Debug("ReprintXPS: Get printserver exception {0}", ex.Message);
                    System.Threading.Thread.Sleep(2000);
                    InstallerUtilities.RestartSpoolerIfNeeded();
                }
            }
            // Same sign-id naming as reprintPDF; computed outside the try, so a null queue.printer
            // is not caught here.
            string queueName = PrinterInfoUtils.makeNameWithSignId(queue.printer.type, queue.name, queue.printer.signId);
            PrintQueueCollection myPrintQueues = null;
            try {
                // Both local queues and connections are listed, so network connections can be
                // matched by name too.
                EnumeratedPrintQueueTypes[] enumerationFlags = { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };
                myPrintQueues = pServer.GetPrintQueues(enumerationFlags);
                PrintQueue myPrintQueue = null;
                foreach (PrintQueue pq in myPrintQueues) {
                    // The name comparison is ordinal and case-sensitive, and the first match is
                    // used.
                    if (pq.Name == queueName) {
                        myPrintQueue = pq;
                        break;
                    }
                }
                if (myPrintQueue == null) {
                    SimpleLog.Log.Debug("ReprintXPS: Windows print queue not found, queue: {0}", queueName);
                    return;
                }
                try {
                    // The ticket comes from makePrintTicket, so upParms takes priority over parms
                    // here as well.
                    PrintTicket tic = makePrintTicket(myPrintQueue, parms, upParms);
                    using (StreamReader reader = new StreamReader(fileName)) {
                        // The true argument commits the job when the stream closes, so the job is
                        // submitted as the inner using block ends. Copying the reader's BaseStream
                        // passes raw bytes with no text decoding.
                        using (PrintQueueStream queueStream = new PrintQueueStream(myPrintQueue, xpsOutputFile, true, tic)) {
                            reader.BaseStream.CopyTo(queueStream);
                        }
                    }
                }
                catch (Exception ex) {
                    // Ticket, file or stream failures are logged at debug level only; the caller
                    // gets no signal that the job was not queued.
                    SimpleLog.Log.Debug("ReprintXPS: {0} could not be added to the print queue, queue: {1}, ex: {2}", xpsOutputFile, queueName, ex.Message);
                    return;
                }
            }
            catch (Exception ex) {
                SimpleLog.Log.Debug("ReprintXPS(1): {0} could not be added to the print queue, queue: {1}, ex: {2}", xpsOutputFile, queueName, ex.Message);
                return;
            }
        }
    }
}
