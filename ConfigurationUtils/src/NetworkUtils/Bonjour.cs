/*
 * Discovers printing and web services on the local network through Bonjour (Mono.Zeroconf),
 * resolves host names to IP addresses from a cache filled by those services, and publishes local
 * printer queues as IPPS services. Start checks that the daemon initialises and opens one browser
 * per service type. SvcAdded and SvcRemoved then keep the services list and the host cache current
 * from browser callbacks. resolveHostnameWithBonjour reads the cache first; otherwise it asks a
 * matching service to resolve and waits on syncEvent for resolver to fill the cache. Browse state
 * is guarded by syncRoot, while the publishing methods lock the publishedPrinters list itself.
 */
using Mono.Zeroconf.Providers.Bonjour;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;

namespace NetworkUtils
{
    public class Bonjour 
    {
        /// <summary>
        /// Guards services and bonjourCache, which browser and resolve callbacks change while
        /// public lookups read them.
        /// </summary>
        static object syncRoot = new Object();
        /// <summary>
        /// Auto-reset, so each Set releases a single waiter in resolveHostnameWithBonjour. It is
        /// shared by all resolves, so a Set left over from an earlier resolve can end a later wait
        /// at once.
        /// </summary>
        static AutoResetEvent syncEvent = new AutoResetEvent(false);

        /// <summary>
        /// Pairs a started browser with the service type it browses.
        /// </summary>
        private class SvcBrowser
        {
            public ServiceBrowser browser;
            public string type;
            public bool disposed;
            public SvcBrowser(ServiceBrowser _browser, string _type)
            {
                this.browser = _browser; this.type = _type; this.disposed = false;
            }
        }
        /// <summary>
        /// One entry per service name, holding one browse event per network interface on which that
        /// name was seen. SvcRemoved drops the entry when the list becomes empty.
        /// </summary>
        private class SvcService
        {
            public string name;
            public List<ServiceBrowseEventArgs> args;
            public SvcService(ServiceBrowseEventArgs _args)
            {
                this.name = _args.Service.Name;
                this.args = new List<ServiceBrowseEventArgs> { _args };
            }
        }
        /// <summary>
        /// Cache value keyed by resolved host name. names holds the short and full service names
        /// that led to this host; testBonjourCache matches requested host names against them.
        /// </summary>
        private class cacheElement
        {
            public List<string> names;
            public IPAddress[] address;
            public DateTime lastUpdate;
            public cacheElement()
            {
                names = new List<string>(); address = new IPAddress[0];
                lastUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// Holds every browser that setupBonjour started, keeping each one referenced for the life
        /// of the process.
        /// </summary>
        private static List<SvcBrowser> browsers = new List<SvcBrowser>();
        private static List<SvcService> services = new List<SvcService>();
        private static Dictionary<string, cacheElement> bonjourCache = new Dictionary<string, cacheElement>();

        /// <summary>
        /// DNS-SD service types browsed in the local domain, one browser each.
        /// </summary>
        private static string[] types = new string[]{
                    "_ipp._tcp",
                    "_ipps._tcp",
                    "_http._tcp",
                    "_https._tcp",
                    "_pdl-datastream._tcp",
            };

 

        /// <summary>
        /// Starts a browser on all interfaces (0) and both address protocols for each type. A
        /// failure for one type is logged and the loop goes on. The one-second sleep runs after
        /// every type, so with five types the caller is blocked for about five seconds.
        /// </summary>
        private static void setupBonjour()
        {
           try
           {
            foreach (string type in types)
            {
                try
                {
                    ServiceBrowser b = new ServiceBrowser();
                    b.ServiceAdded += SvcAdded;
                    b.ServiceRemoved += SvcRemoved;
                    SvcBrowser svc = new SvcBrowser(b, type);
                    browsers.Add(svc);
                    b.Browse(0, AddressProtocol.Any, type, "local");
                }
                catch (Exception x)
                {
                    SimpleLog.Log.Debug("Bonjour: Exception: {0}", x.Message);
                }

                    Thread.Sleep(1000);
                }
           }
           catch (Exception x)
           {
            SimpleLog.Log.Debug("Bonjour(1): Exception: {0}", x.Message);
           }
        }

        /// <summary>
        /// Runs when a service resolve completes and merges the host into bonjourCache. An existing
        /// host gains any names it lacks, and its address list is replaced by the latest one. A new
        /// host gets both names and its addresses; its lastUpdate comes from the constructor.
        /// </summary>
        private static void resolver(Object o2, ServiceResolvedEventArgs args2)
        {
            BrowseService zeroService = args2.Service;
            try
            {
                string zeroname = zeroService.Name;
                string hostname = zeroService.HostEntry.HostName;
                // The full name comes in with spaces escaped as the DNS-SD sequence \032, so it is
                // unescaped here. That lets it match plain host names later.
                string fullName = zeroService.FullName.Replace("\\032"," ");
                lock (syncRoot)
                {
                    if (bonjourCache.ContainsKey(hostname))
                    {
                        if (!bonjourCache[hostname].names.Contains(zeroname))
                        { bonjourCache[hostname].names.Add(zeroname); }
                        if (!bonjourCache[hostname].names.Contains(fullName))
                        { bonjourCache[hostname].names.Add(fullName); }
                        bonjourCache[hostname].address = zeroService.HostEntry.AddressList;
                        bonjourCache[hostname].lastUpdate = DateTime.Now;
                    }
                    else
                    {
                        cacheElement el = new cacheElement();
                        el.names.Add(zeroname);
                        el.names.Add(fullName);
                        el.address = zeroService.HostEntry.AddressList;
                        bonjourCache.Add(hostname, el);

                    }

                    SimpleLog.Log.Debug("Bonjour: Resolved Service[{0}]: {1} - {2}:{3} ({4} TXT record entries)", bonjourCache.Count(), fullName,
                        zeroService.HostEntry.AddressList[0], zeroService.Port, zeroService.TxtRecord.Count);
                }
            }
            catch (ArgumentException )
            {
            }
            finally
            {
                // Runs on every exit from the method, including a swallowed ArgumentException. The
                // waiting lookup therefore wakes and rechecks the cache instead of sitting out its
                // timeout.
                syncEvent.Set();
            }

        }
        /// <summary>
        /// Merges browse results by service name. For example, printer "A" reported on interface 2
        /// and then interface 3 becomes one SvcService with two events. A second report of "A" on
        /// interface 2 is ignored.
        /// </summary>
        private static void SvcAdded(object o, ServiceBrowseEventArgs args)
        {
            lock (syncRoot)
            {
                SvcService ss = services.Find(s => s.name.Equals(args.Service.Name));
                if (ss == null)
                {
                    ss = new SvcService(args);
                    services.Add(ss);

                    SimpleLog.Log.Debug("Bonjour[{0}]: Found Service: {1}, if[{2}]: {3}", services.Count, args.Service.Name, args.Service.NetworkInterface, ss.args.Count());
                }
                else
                {
                    if (!ss.args.Exists(a => a.Service.NetworkInterface == args.Service.NetworkInterface))
                    {
                        ss.args.Add(args);
                        SimpleLog.Log.Debug("Bonjour[{0}]: Service: {1}, adding if[{2}]: {3}", services.Count, args.Service.Name, args.Service.NetworkInterface, ss.args.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the events for the reporting interface and removes the service once no interface
        /// remains. It then prunes the cache, whether or not the service was known.
        /// </summary>
        private static void SvcRemoved(object o, ServiceBrowseEventArgs args)
        {
            lock (syncRoot)
            {
                SvcService ss = services.Find(s => s.name.Equals(args.Service.Name));
                if (ss != null)
                {
                    if (ss.args.Exists(a => a.Service.NetworkInterface == args.Service.NetworkInterface))
                    {
                        ss.args.RemoveAll(a => a.Service.NetworkInterface == args.Service.NetworkInterface);
                    }
                    if (ss.args.Count == 0)
                    {
                        services.RemoveAll(s => s.name.Equals(args.Service.Name));
                        SimpleLog.Log.Debug("Bonjour[{0}]: Service removed: {1} if[{2}]:", services.Count, args.Service.Name, args.Service.NetworkInterface);
                    }
                    else
                    {
                        SimpleLog.Log.Debug("Bonjour[{0}]: Service: {1}, remove if[{2}]:s {3}", services.Count, args.Service.Name, args.Service.NetworkInterface, ss.args.Count);
                    }
                }
                // Rebuilds the cache into a new dictionary rather than deleting keys while
                // enumerating bonjourCache. Take a host whose names are "A" and
                // "A._ipp._tcp.local.": removing "A" strips both names, and the host is dropped. A
                // host that still has other names is kept.
                Dictionary<string, cacheElement> tmpCache = new Dictionary<string, cacheElement>();
                foreach (var el in bonjourCache)
                {
                    if (!el.Value.names.Contains(args.Service.Name))
                    {
                        tmpCache.Add(el.Key, el.Value);
                        continue;
                    }
                    el.Value.names.Remove(args.Service.Name);
                    el.Value.names.RemoveAll(n => n.StartsWith(args.Service.Name + "."));
                    if (el.Value.names.Count > 0)
                    {
                        tmpCache.Add(el.Key, el.Value);
                    }

                }
                bonjourCache = tmpCache;
                SimpleLog.Log.Info("BonjourCache[{0}]: Elements", tmpCache.Count());

            }
        }
        /// <summary>
        /// Flattens every cached address of every host into a new list built under the lock.
        /// Addresses shared by several hosts appear once per host.
        /// </summary>
        public static List<IPAddress> getBonjourIPs()
        {
            List<IPAddress> ipList = new List<IPAddress>();
            lock (syncRoot)
            {
                foreach (var el in bonjourCache)
                {
                    foreach (IPAddress ipaddr in el.Value.address)
                    {
                        ipList.Add(ipaddr);
                    }
                }
            }
            return ipList;
        }
        /// <summary>
        /// Returns the cached address array for the first entry in dictionary order that matches. A
        /// match is either a host key equal to hostname, or a cached name that occurs anywhere
        /// inside hostname. For example, "Office Printer._ipp._tcp.local." matches an entry holding
        /// "Office Printer". Returns null when nothing matches.
        /// </summary>
        private static IPAddress[] testBonjourCache(string hostname)
        {
            lock (syncRoot)
            {
                foreach (var el in bonjourCache)
                {
                    if (el.Key.Equals(hostname))
                    {
                        return el.Value.address;
                    }

                    foreach (string name in el.Value.names)
                    {
                        if (hostname.Contains(name))
                        {
                            return el.Value.address;
                        }
                    }
                }
                if (!hostname.Equals("localhost"))
                    SimpleLog.Log.Debug("BonjourCache[{0}]: Unable to resolve hostname! {1}", bonjourCache.Count(), hostname );
            }
            return null;
        }
        /// <summary>
        /// Returns null for a null or empty hostname. Otherwise it tries the cache, then picks the
        /// first service whose name occurs inside hostname and resolves it using the event from the
        /// first interface on which it was seen. After the wait it looks in the cache again,
        /// returning null if it still finds nothing. The lock is released before resolving because
        /// resolver needs syncRoot to update the cache.
        /// </summary>
        public static IPAddress[] resolveHostnameWithBonjour(string hostname)
        {
            IPAddress[] ipaddr = null;
            if (!String.IsNullOrEmpty(hostname))
            {
                ipaddr = testBonjourCache(hostname);
                if (ipaddr != null)
                {
                    return ipaddr;
                }

                if (services.Count > 0)
                {
                    SvcService svc;
                    ServiceBrowseEventArgs args = null;
                    lock (syncRoot)
                    {
                        svc = services.Find(s => hostname.Contains(s.name));
                        if (svc != null)
                            args = svc.args.First();
                    }
                    if (svc != null)
                    {
                        
                        // The handler is attached before Resolve so an immediate answer still
                        // reaches resolver. It is detached afterwards so later resolves of this
                        // service do not run it again through this subscription.
                        args.Service.Resolved += resolver;

                        args.Service.Resolve();

                        // Waits at most 5000 ms. The result is ignored, since the cache check that
                        // follows decides the outcome either way.
                        syncEvent.WaitOne(5000);

                        args.Service.Resolved -= resolver;
                        ipaddr = testBonjourCache(hostname);
                        if (ipaddr != null)
                        {
                            return ipaddr;
                        }
                    }
                }
            }
            return ipaddr;
        }

        /*
         * 
         * Printer publishing
         * 
         */

        private static bool haveTriedInstallation = false;

        /// <summary>
        /// One published queue. rp holds the resource path sent in the TXT record, and mPublishing
        /// is true from registration until unpublishing.
        /// </summary>
        private class publishedPrinter
        {
            public string uid;
            public string name;
            public string host;
            public string rp;
            public short port;
            public bool mPublishing;

            public RegisterService publishService;

            public publishedPrinter(string _uid, string _name, string _host, short _port, string _rp, RegisterService _svc)
            {

                uid = _uid;
                name = _name;
                host = _host;
                port = _port;
                rp = _rp;
                publishService = _svc;
            }
        
        }

        /// <summary>
        /// Also serves as the lock object for all publishing methods.
        /// </summary>
        private static List<publishedPrinter> publishedPrinters = new List<publishedPrinter>();

        /// <summary>
        /// Finds the first queue whose uid equals the given one exactly. It takes no lock, so
        /// callers hold the publishedPrinters lock.
        /// </summary>
        private static publishedPrinter findPP(string uid)
        {
             return publishedPrinters.Find(p => p.uid.Equals(uid));       
        }
        private static void removePP(string uid)
        {
            var item = publishedPrinters.Find(p => p.uid.Equals(uid));
            if (item != null)
            {
                publishedPrinters.Remove(item);
            }
        }

        /// <summary>
        /// Reports whether the Bonjour provider initialises. Any exception is logged and reported
        /// as false.
        /// </summary>
        private static Boolean testBonjour()
        {
            Boolean val = false;
            try
            {
                val = Mono.Zeroconf.Providers.Bonjour.Zeroconf.Initialize();
                SimpleLog.Log.Info("Bonjour: Test Bonjour: {0}", val);
            }
            catch (Exception x)
            { SimpleLog.Log.Debug("Bonjour: Service Error: {0}", x.Message); }
            return val;
        }

        /// <summary>
        /// Returns the uids, not the display names, of the queues currently published, copied under
        /// the lock.
        /// </summary>
        public static List<string> getBonjourQueues()
        {
            List<string> queueNames = new List<string>(); ;
            lock (publishedPrinters)
            {
                foreach (publishedPrinter p in publishedPrinters)
                {
                    queueNames.Add(p.uid);
                }
            }
            return queueNames;
        }
        /// <summary>
        /// Returns true at once if Bonjour already works. Otherwise it picks the 64- or 32-bit
        /// installer from the mDNS folder under the program root, according to process bitness,
        /// runs it elevated and tests again. If the folder or file is missing it returns false
        /// without setting haveTriedInstallation, so a later call looks again.
        /// </summary>
        public static Boolean TestAndInstallBonjour()
        {


            if (Bonjour.testBonjour())
            {
                return true;
            }
            if (haveTriedInstallation)
            {
                return false;
            }
            String pixInstallPath = ZalneRen.DefaultValues.getRootProgramDir(null);
            pixInstallPath = System.IO.Path.Combine(pixInstallPath, "mDNS");

            if (!System.IO.Directory.Exists(pixInstallPath))
            {
                SimpleLog.Log.Debug("Bonjour: No installer found");
                return false;
            }
            if (Win32Utils.Is64BitProcess)
            {
                pixInstallPath = System.IO.Path.Combine(pixInstallPath, "bj64.msi");
            }
            else
            {
                pixInstallPath = System.IO.Path.Combine(pixInstallPath, "bj86.msi");
            }

            if (!System.IO.File.Exists(pixInstallPath))
            {
                SimpleLog.Log.Debug("Bonjour: No installer found");
                return false;
            }

            String fileName = "cmd";

            // The path is quoted to survive spaces, and /quiet suppresses the installer UI. It
            // runs through cmd /C, with shell execute on so the runas verb takes effect.
            String arguments = string.Format("/C \"{0}\" /quiet", pixInstallPath);

            // Blocks until cmd, and so the installer it starts, exits. The exit code is not read;
            // the following testBonjour call decides the result.
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(fileName, arguments);
                p.StartInfo.RedirectStandardOutput = false;
                p.StartInfo.RedirectStandardError = false;
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Verb = "runas";
                SimpleLog.Log.Debug("Bonjour: run mDNS installer");
                p.Start();
                p.WaitForExit();
            }
            // Set only after the installer has actually run, limiting each process to one
            // installation attempt.
            haveTriedInstallation = true;
            return testBonjour();
        }

        /// <summary>
        /// Publishes a queue unless its uid is already published, in which case it only logs. rp is
        /// built as tenant ID / resource ID of prtID / uid. The (short) cast keeps the low 16 bits,
        /// so a port of 49152 is stored as -16384.
        /// </summary>
        public static void RegisterBonjourService(String name, String uid, String location, String prtID, bool suppColor, bool suppDupl, String host, int port)
        {
            lock (publishedPrinters)
            {
                publishedPrinter item;
                if ((item = findPP(uid)) != null)
                {
                    SimpleLog.Log.Info("Bonjour: *** Queue name = '{0}' is already published by this computer", name);
                    return;
                }

                String oneOneString = string.Format("{0}/{1}/{2}", ZalneRen.DefaultValues.TenantID, ZalneRen.DefaultValues.getResourceID(prtID), uid);

                item = new publishedPrinter(uid, name, host, (short)port, oneOneString, new RegisterService());



                item.publishService.Name = name;
                // Registers under the IPPS type together with the _universal subtype.
                item.publishService.RegType = "_ipps._tcp,_universal,_sub";
                item.publishService.ReplyDomain = "local.";
                item.publishService.Port = (short)port;
                item.publishService.HostTarget = host;


                // Apart from fixed values, the TXT entries carry per-call data in rp and UUID,
                // Color and Duplex as "T" or "F", and note, which is added only when location is
                // non-empty. Keys must be distinct, because Dictionary.Add throws on a duplicate.
                Dictionary<string, string> testRecord = new Dictionary<string, string>();

                testRecord.Add("txtvers", "1");
                testRecord.Add("qtotal", "1");
                testRecord.Add("pdl", "application/octet-stream,application/pdf,application/postscript,image/jpeg,image/png,image/urf,image/pwg-raster");
                testRecord.Add("rp", oneOneString);
                testRecord.Add("URF", "CP99,RS600,MT1-2-3-5-12,W8,SRGB24,DM1");
                if (!String.IsNullOrEmpty(location))
                {
                    testRecord.Add("note", location);
                }

                testRecord.Add("ty", "Generic PostScript Printer");
                testRecord.Add("product", "(Torrario AirPrinter)");
                testRecord.Add("printer-type", "0x3056");
                testRecord.Add("adminurl", "");
                testRecord.Add("priority", "20");
                testRecord.Add("TLS", "1.2");
                testRecord.Add("Fax", "F");
                testRecord.Add("Color", suppColor ? "T" : "F");
                testRecord.Add("Duplex", suppDupl ? "T" : "F");
                testRecord.Add("Copies", "T");
                testRecord.Add("Scan", "F");
                testRecord.Add("UUID", uid);
                testRecord.Add("kind", "document,envelope,photo");
                testRecord.Add("printer-state", "3");
                testRecord.Add("air", "username,password");

                TxtRecord txtRecord = new TxtRecord();

                foreach (KeyValuePair<string, string> s in testRecord)
                {
                    txtRecord.Add(s.Key, s.Value);
                }

                if (txtRecord != null)
                {
                    item.publishService.TxtRecord = txtRecord;
                }

                SimpleLog.Log.Info("Bonjour: *** Registering name = '{0}', type = '{1}', domain = '{2}'",
                    item.publishService.Name,
                    item.publishService.RegType,
                    item.publishService.ReplyDomain);

                // mPublishing is set before the daemon confirms anything. The registration outcome
                // is only logged by OnRegisterServiceResponse, and a conflict leaves the item in
                // the list.
                item.mPublishing = true;
                item.publishService.Response += new RegisterServiceEventHandler(OnRegisterServiceResponse);

                publishedPrinters.Add(item);

                item.publishService.Register();

            }



        }

        /// <summary>
        /// Takes the uids first because unregisterBonjourService removes items from the list, which
        /// would break a foreach running over that same list. The nested lock on publishedPrinters
        /// is re-entrant for the same thread.
        /// </summary>
        public static void StopPublishing()
        {
            SimpleLog.Log.Debug("Bonjour: Stop publishing queues");

            lock (publishedPrinters)
            {
                List<string> names = new List<string>();

                foreach (publishedPrinter item in publishedPrinters)
                {
                    names.Add(item.uid);
                }

                foreach (string uid in names)
                {
                    unregisterBonjourService(uid);
                }
                publishedPrinters.Clear();
            }
        }

        /// <summary>
        /// Only logs the registration outcome. Other error codes fall through without a message,
        /// and nothing here changes publishedPrinters.
        /// </summary>
        private static void OnRegisterServiceResponse(object o, RegisterServiceEventArgs args)
        {
            switch (args.ServiceError)
            {
                case ServiceErrorCode.NoError:
                    SimpleLog.Log.Info("Bonjour: *** Registered name = '{0}'", args.Service.Name);
                    break;

                case ServiceErrorCode.NameConflict:
                    SimpleLog.Log.Error("Bonjour: *** Name Collision! '{0}' is already registered", args.Service.Name);
                    break;

                case ServiceErrorCode.Unknown:
                    SimpleLog.Log.Error("Bonjour: *** Error registering name = '{0}'", args.Service.Name);
                    break;
            }
        }

        /// <summary>
        /// Disposes the registration to withdraw the service and drops the queue from the list. An
        /// unknown uid is only logged.
        /// </summary>
        public static void unregisterBonjourService(String uid)
        {
            lock (publishedPrinters)
            {
                publishedPrinter item;

                if ((item = findPP(uid)) != null)
                {
                    SimpleLog.Log.Debug("Bonjour: Stop publishing service, prt: {0}", item.name);
                    item.publishService.Dispose();
                    item.mPublishing = false;
                    publishedPrinters.Remove(item);
                }
                else
                {
                    SimpleLog.Log.Error("Bonjour: Stop publishing, No printer, uid: {0}", uid);
                }
            }
        }


        /// <summary>
        /// Starts browsing only when the provider initialises; it never tries the installer.
        /// Because of setupBonjour's sleeps, it returns after about five seconds.
        /// </summary>
        public static void Start()
        {
            SimpleLog.Log.Info("Bonjour: Starting Bonjour Service Manager");
            if (testBonjour())
            {
                setupBonjour();
            }
            else
            {
                SimpleLog.Log.Info("Bonjour: Not able to start Bonjour Service Manager");
            }
        }

        /// <summary>
        /// Withdraws all published queues. The browsers, services list and host cache are left as
        /// they are.
        /// </summary>
        public static void Stop()
        {
            SimpleLog.Log.Info("Stopping Bonjour Service Manager");

            StopPublishing();

            SimpleLog.Log.Info("Stopped Bonjour Service Manager");

        }
    }



}
