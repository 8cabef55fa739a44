/*
 * Runs configuration sync on its own thread, where a loop drains an event queue fed by a timer and
 * by callers asking for printer lists. A Timeout event reloads the setup, ads and printer list,
 * trying the server before local files, and shortens the next timer interval to ten seconds when
 * any step fails. After a server printer load, network print queues may be migrated in the
 * background, missing auto-install printers are installed, printers absent from the list are
 * removed and default print settings are applied. The queue, callbacks, server flag, migration
 * flags and caption counter are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.ComponentModel;
using SimpleLog;
using PrinterInformation;
using ConfigInformation;
using ZalneRen;
using ServerCommunication;
using StatisticalManager;
using CaptionInformation;
using AdsInformation;

namespace PixConfigSynchronization {
    public class ConfigSync {

        /// <summary>
        /// CaptionsCount is decremented on each server setup load, and captions are fetched once it
        /// reaches zero or below. After a successful fetch it is set to 24, so the next fetch comes
        /// on the 24th load after that (counts 23, 22, down to 1, then 0 fetches). A failure sets
        /// it to 0, so the next load tries again.
        /// </summary>
        private const int CaptionsAlways = 0;
        private const int CaptionsNormal = 24;

        /// <summary>
        /// Static, so the most recently constructed instance sets the value all instances use; when
        /// true, it blocks queue migration in LoadPrinterSetup.
        /// </summary>
        private static bool isServer = false;

        public bool running = false;

        /// <summary>
        /// Queue shared by the producers (timer, getPrinterList, updatePrinterList, migration
        /// completion) and the consumer loop in ConfigSyncRun.
        /// </summary>
        private static InstallerUtils.EventQueue<ConfigEvent> EvtQ = new InstallerUtils.EventQueue<ConfigEvent>();
        public Thread ConfigSyncThread;

        /// <summary>
        /// Called without checking their return value when the server config or the printer set
        /// changes; either may be null.
        /// </summary>
        private static Func<bool> ConfigChange;
        private static Func<bool> PrinterChange;

        /// <summary>
        /// A queued request; taskID and callBack are only used by GetprinterList, where callBack
        /// receives taskID after the printers have been loaded.
        /// </summary>
        public class ConfigEvent {

            public enum ConfigEventID { GetprinterList, Timeout };

            public ConfigEventID ID { get; set; }
            public string taskID { get; set; }
            public Func<string, bool> callBack;

            public ConfigEvent(ConfigEventID _ID, string _taskID = null, Func<string, bool> _callBack = null) {
                ID = _ID;
                taskID = _taskID;
                callBack = _callBack;
            }
        }

        /// <summary>
        /// Set while a Timeout is being handled so the timer does not pile further Timeout events
        /// into the queue. It is reset in the catch so that an exception cannot block timer events
        /// for good.
        /// </summary>
        private bool timeoutActive = false;
        /// <summary>
        /// migrateInProgress pauses printer reconciliation while a background migration runs.
        /// migrateDone stops migration from starting again until a changed server printer list
        /// clears it.
        /// </summary>
        private static bool migrateInProgress = false;
        private static bool migrateDone = false;
        private static int CaptionsCount = 0;

        /// <summary>
        /// Only stores the arguments into static fields; nothing runs until Start.
        /// </summary>
        public ConfigSync(bool _isServer, Func<bool> _ConfigChange, Func<bool> _PrinterChange) {
            isServer = _isServer;
            ConfigChange = _ConfigChange;
            PrinterChange = _PrinterChange;
        }

        void ConfigSyncRun() {

            Log.Info("Configuration Manager running");

            // The timer fires on a pool thread and only posts events, so all loading happens on
            // this thread, one event at a time.
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += new ElapsedEventHandler(TimeEvent);
            timer.Interval = DefaultValues.configSyncRetry;
            timer.Start();
            // Queued at once so the setup loads on start instead of after the first interval.
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.Timeout));
            running = true;
            // running is tested after each dequeue, so after Stop the loop ends only once DeqEvent
            // has returned.
            do {
                try {
                    ConfigEvent E = EvtQ.DeqEvent();
                    if (E != null) {
                        Log.Info("ConfigManager[{0}]: Event {1}", EvtQ.EventCount(), E.ID);
                        switch (E.ID) {
                            case ConfigEvent.ConfigEventID.GetprinterList: {
                                    // Reloads the printer list without migration; the callback's
                                    // return value is ignored.
                                    GetPrinters(isServer, true, false);

                                    if (E.callBack != null) {
                                        E.callBack(E.taskID);
                                    }
                                    break;
                                }
                            case ConfigEvent.ConfigEventID.Timeout: {
                                    // Any failed load, or an empty printer list, sets the next
                                    // interval to 10000 ms, and otherwise configSyncRetry is used.
                                    // For example, setup and printers succeeding while ads fail
                                    // still gives 10 seconds. The count check matters because
                                    // GetPrinters reports success even when no printer file
                                    // exists.
                                    if (!timeoutActive) {
                                        timeoutActive = true;
                                        int nextTimeout = DefaultValues.configSyncRetry;
                                        if (!GetSetup()) {
                                            nextTimeout = 10000;
                                        }
                                        if (!GetAds()) {
                                            nextTimeout = 10000;
                                        }
                                        if (!GetPrinters(isServer, true, true) || PrinterInfoUtils.getPrinters().Count() == 0) {
                                            nextTimeout = 10000;
                                        }
                                        Log.Info("ConfigManager: Loaded setup, nextTimeout: {0} sec.", nextTimeout / 1000);
                                        timer.Interval = nextTimeout;
                                        timeoutActive = false;
                                    }
                                    break;
                                }
                        }
                    }
                }
                catch (Exception ex) {
                    Log.Error("ConfigSync: ERROR, exeption: ", ex);
                    timeoutActive = false;
                }
            } while (running);

            Log.Info("Configuration Manager stopped");
        }

        /// <summary>
        /// Server first, then local files when the server load fails for any reason, including a
        /// failed caption fetch.
        /// </summary>
        public static bool GetSetup() {
            bool result = LoadSetup(true);
            if (!result) {
                result = LoadSetup(false);
            }
            return result;
        }

        public static bool GetAds() {
            bool result = AdsInfoUtils.LoadAds();

            return result;
        }

        /// <summary>
        /// The local load returns true in every case, so this method returns true whatever happens;
        /// callers that need to know whether printers exist must check the list.
        /// </summary>
        public static bool GetPrinters(bool isServer, bool tryNetwork, bool doMigrate) {
            bool result = false;
            if (tryNetwork) {
                result = LoadPrinterSetup(isServer, true, doMigrate);
            }
            if (!result) {
                result = LoadPrinterSetup(isServer, false, doMigrate);
            }
            return result;
        }

        /// <summary>
        /// The server path fetches the tenant config, writes it, reports parse errors and refreshes
        /// captions on their countdown. The local path succeeds only if both the config file and
        /// the caption file exist and read back non-empty.
        /// </summary>
        public static bool LoadSetup(bool loadFromServer) {

            if (loadFromServer) {
                // Builds the config URL from the server URL format, port and tenant ID, and stores
                // it for later use.
                DefaultValues.ConfigURL = string.Format(DefaultValues.ServerURL, DefaultValues.ServerPort, DefaultValues.TenantID);

                ServerComm.srvResponse response = ServerComm.srvComm(DefaultValues.ConfigURL, false, true, string.Empty, string.Empty, false, "GET", false);

                Log.Info("Loaded remote setup file. Result {0}, URL: {1}", string.IsNullOrEmpty(response.JSON) ? "FAILED" : "OK", DefaultValues.ConfigURL);
                if (string.IsNullOrEmpty(response.JSON)) {
                    return false;
                }

                string backupUrl = ConfigInfoUtils.getPrintLaterConfig(response.JSON);

                // Defaults to true, and only a non-empty reply from the URL named in the config
                // can change it; the value is set after the config is written.
                bool forcePrintLater = true;
                if (!string.IsNullOrEmpty(backupUrl)) {
                    ServerComm.srvResponse forcePrintLaterResponse = ServerComm.srvComm(backupUrl, false, false, string.Empty, string.Empty, true, "GET", false);
                    if (!string.IsNullOrEmpty(forcePrintLaterResponse.JSON)) {
                        forcePrintLater = ConfigInfoUtils.getForcePrintLater(forcePrintLaterResponse.JSON);
                    }
                }

                DefaultValues.ErrorCodes isConfigChanged = ConfigInfoUtils.WriteConfigInfo(response.JSON);
                ConfigInfoUtils.setForcePrintLater(forcePrintLater);

                // A change notifies ConfigChange and then counts as success. Any other non-OK code
                // is logged with the raw reply and posted as a BadRequest error, but the method
                // still goes on and can return true.
                if (isConfigChanged == DefaultValues.ErrorCodes.OBJECTS_CHANGED) {
                    if (ConfigChange != null) {
                        ConfigChange();
                    }
                    isConfigChanged = DefaultValues.ErrorCodes.OK;
                }
                if (isConfigChanged != DefaultValues.ErrorCodes.OK) {
                    Log.Error("ConfigSync: Server config data Error: {0}", response.JSON);
                    ServerComm.ErrorContent errorContent = new ServerComm.ErrorContent("ConfigSync Service", System.Net.HttpStatusCode.BadRequest, isConfigChanged, "Not able to parse config content");
                    ServerComm.srvComm(DefaultValues.ErrorURL, true, false, string.Empty, errorContent.makeJSON(), true, "POST", false);
                }

                // The countdown moves only on loads that got a config reply. A failed caption
                // fetch returns false, which makes GetSetup fall back to the local files.
                if (--CaptionsCount <= 0) {
                    response = ServerComm.srvComm("http://assets.vendor.example/captions/Caption_Client_ALL.json", false, true, string.Empty, string.Empty, false, "GET", false);

                    Log.Info("Loaded remote captionInfo file. Result {0}, URL: {1}", string.IsNullOrEmpty(response.JSON) ? "FAILED" : "OK", "http://assets.vendor.example/captions/Caption_Client_ALL.json");
                    if (string.IsNullOrEmpty(response.JSON)) {
                        CaptionsCount = CaptionsAlways;
                        return false;
                    }

                    CaptionInfoUtils.WriteCaptionInfo(response.JSON, true);

                    CaptionsCount = CaptionsNormal;
                }
            }
            else {
                // Only checks that the local files exist and read back non-empty; the config text
                // read here is overwritten by the caption read and is not used further in this
                // method.
                string data = null;
                if (System.IO.File.Exists(System.IO.Path.Combine(DefaultValues.ConfPath, "Config.json"))) {
                    data = ConfigInfoUtils.ReadConfigInfo();
                    Log.Info("Loaded local config file. Result: {0}", !string.IsNullOrEmpty(data) ? "OK" : "Failed");
                    if (string.IsNullOrEmpty(data)) {
                        return false;
                    }
                }
                else {
                    return false;
                }
                if (System.IO.File.Exists(System.IO.Path.Combine(DefaultValues.ConfPath, "CaptionInfo.json"))) {
                    data = CaptionInfoUtils.ReadCaptionInfo();
                    Log.Info("Loaded local captioninfo file. Result: {0}", !string.IsNullOrEmpty(data) ? "OK" : "Failed");
                    if (string.IsNullOrEmpty(data)) {
                        CaptionsCount = CaptionsAlways;
                        return false;
                    }
                }
                else {
                    CaptionsCount = CaptionsAlways;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Loads the printer list and then reconciles installed printers with it. The local branch
        /// returns true right after its load attempt, whether or not the file exists, and skips
        /// everything after it. The server branch always goes on to reconciliation, even when the
        /// reply was empty and result is false, using the list already held.
        /// </summary>
        public static bool LoadPrinterSetup(bool isServer, bool loadFromServer, bool doMigrate) {
            DefaultValues.ErrorCodes isConfigChanged;
            ServerComm.srvResponse response = null;
            bool result = false;
            if (loadFromServer) {
                string url = null;
                if (string.IsNullOrEmpty(DefaultValues.WSNetwork)) {
                    // The query carries the OS version and asks for driver data; a configured
                    // WSNetwork adds its resource ID as a network parameter.
                    url = DefaultValues.PrinterURL + string.Format("?os={0}&embed=drivers", NetworkUtils.Win32Utils.GetOSVersion());
                }
                else {
                    url = DefaultValues.PrinterURL + string.Format("?os={0}&embed=drivers&network={1}", NetworkUtils.Win32Utils.GetOSVersion(), DefaultValues.getResourceID(DefaultValues.WSNetwork));
                }
                response = ServerComm.srvComm(url, false, false, string.Empty, string.Empty, true, "GET", false);

                Log.Info("Loaded remote printer file({0}). Result: {1}, URL: {2}", string.IsNullOrEmpty(DefaultValues.WSNetwork) ? "" : DefaultValues.getResourceID(DefaultValues.WSNetwork), string.IsNullOrEmpty(response.JSON) ? "FAILED" : "OK", DefaultValues.PrinterURL);
                if (!string.IsNullOrEmpty(response.JSON)) {
                    isConfigChanged = PrinterInfoUtils.SavePrinters(response.JSON);
                    // A changed list notifies PrinterChange and clears migrateDone, so network
                    // queues are migrated again on the next run with doMigrate.
                    if (isConfigChanged == DefaultValues.ErrorCodes.OBJECTS_CHANGED) {
                        if (PrinterChange != null) {
                            PrinterChange();
                        }
                        isConfigChanged = DefaultValues.ErrorCodes.OK;
                        migrateDone = false;
                    }
                    if (isConfigChanged != DefaultValues.ErrorCodes.OK) {
                        Log.Error("ConfigSync: Server data Error: {0}", response.JSON);
                        ServerComm.ErrorContent errorContent = new ServerComm.ErrorContent("ConfigSync Service", System.Net.HttpStatusCode.InternalServerError, isConfigChanged, "Not able to parse printer content");
                        ServerComm.srvComm(DefaultValues.ErrorURL, true, false, string.Empty, errorContent.makeJSON(), true, "POST", false);
                        result = false;
                    }
                    else {
                        result = true;
                    }
                }
            }
            else {
                if (System.IO.File.Exists(System.IO.Path.Combine(DefaultValues.ConfPath, "Printers.json"))) {
                    result = PrinterInfoUtils.LoadPrinters();
                    Log.Info("Loaded local Printer file. Result: {0}", result ? "OK" : "Failed");
                }
                return true;
            }
            int cntPushPrinters;
            int cntPullPrinters;
            int cntBonjourPrinters;

            PrinterInfoUtils.getPrintersCount(out cntPushPrinters, out cntPullPrinters, out cntBonjourPrinters);
            StatMgr.setPrinters(cntPushPrinters, cntPullPrinters, cntBonjourPrinters);

            // While a migration runs, only the list and the statistics are updated; install and
            // remove wait until the completion handler queues a new Timeout.
            if (migrateInProgress) {
                return result;
            }
            int cntNetworkPrinters = PrinterInfoUtils.getPrinters().FindAll(p => p.type == printerType.NETWORK).Count();
            // Migration is tried only for Timeout-driven loads on non-server installs with network
            // printers. If migratePrinters starts the background job, this run returns before
            // install and remove.
            if (doMigrate && cntNetworkPrinters > 0 && !migrateDone && !isServer) {
                migrateInProgress = migratePrinters();
                if (migrateInProgress) {
                    return result;
                }
            }

            List<PrinterDetails> PrtDetails = new List<PrinterDetails>();
            // The installed list is read again before each step, so removal and settings see the
            // printers just installed or removed.
            List<PrinterInfo> detectedPrinters = PrinterInfoUtils.getInstalledPrinters();

            foreach (PrinterInfo prt in PrinterInfoUtils.getPrinters().FindAll(p => p.autoInstall)) {
                if (prt.autoInstall) {
                    // Matched by exact name; each missing auto-install printer is queued as
                    // selected with status NOT_INSTALLED.
                    if (!detectedPrinters.Exists(p => p.name.Equals(prt.name))) {
                        PrinterDetails details = new PrinterDetails(prt, true);
                        details.selected = true;
                        details.status = PrinterStatus.NOT_INSTALLED;
                        Log.Info("ConfigSync: Install printer {0} automatically", prt.name);
                        PrtDetails.Add(details);
                    }
                }
            }
            if (PrtDetails.Count > 0) {
                // Installation is done while holding Installer.syncRoot.
                lock (PrinterInstaller.Installer.syncRoot) {
                    PrinterInstaller.Installer myInstaller = new PrinterInstaller.Installer(-1);
                    myInstaller.InstallPrinters(PrtDetails.ToArray(), null);
                }
                if (PrinterChange != null) {
                    PrinterChange();
                }
            }
            PrtDetails = new List<PrinterDetails>();
            detectedPrinters = PrinterInfoUtils.getInstalledPrinters();
            foreach (PrinterInfo dp in detectedPrinters) {
                bool exist = false;
                foreach (PrinterInfo dbp in PrinterInfoUtils.getPrinters()) {
                    // An installed printer is kept if its signId contains any listed printer's
                    // signId as a substring; for example, an installed "P12-a" is kept when "P12"
                    // is listed. Installed printers with no such match are removed.
                    if (dp.signId.Contains(dbp.signId)) {
                        exist = true;
                        break;
                    }
                }
                if (!exist) {
                    PrinterDetails details = new PrinterDetails(dp, true);
                    details.selected = true;
                    details.status = PrinterStatus.INSTALLED;
                    Log.Info("ConfigSync: Remove printer {0} automatically", dp.name);
                    PrtDetails.Add(details);
                }
            }
            if (PrtDetails.Count > 0) {
                PrinterInstaller.Installer myInstaller = new PrinterInstaller.Installer(-1);
                myInstaller.RemovePrinters(PrtDetails.ToArray(), null);
                if (PrinterChange != null) {
                    PrinterChange();
                }
            }

            detectedPrinters = PrinterInfoUtils.getInstalledPrinters();
            foreach (PrinterInfo prt in PrinterInfoUtils.getPrinters()) {
                foreach (PrinterInfo dp in detectedPrinters) {
                    // Settings are applied only on an exact signId match, so a printer kept by the
                    // substring rule above but not matching exactly gets no defaults.
                    if (prt.signId.Equals(dp.signId)) {
                        Log.Info("ConfigSync: SetDev on {0}, mono, duplex: [{1}, {2}]", dp.name, prt.defaultMono, prt.defaultDuplex);
                        Windowsspool.Winspool.setDEVMODE(dp.name, prt.defaultMono, prt.defaultDuplex);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the configuration allows queue migration and at least one active
        /// network printer exists, after starting the job on a BackgroundWorker. False means
        /// nothing was started, and the caller carries on with install and remove.
        /// </summary>
        static bool migratePrinters() {
            if (ConfigInfoUtils.getConfiguration().clientMigratePrintQueues) {
                List<PrinterDetails> MigrateDetails = new List<PrinterDetails>();
                foreach (PrinterInfo prt in PrinterInfoUtils.getPrinters()) {
                    if (prt.active && prt.type == printerType.NETWORK) {
                        Log.Info("ConfigManager: Migrate printer {0} name: {1}, IP: {2}", prt.signId, prt.name, prt.ipAddress);
                        MigrateDetails.Add(new PrinterDetails(prt, true));
                    }
                }
                if (MigrateDetails.Count == 0) {
                    return false;
                }
                BackgroundWorker bw = new BackgroundWorker();

                // define the event handlers
                bw.WorkerReportsProgress = false;
                bw.WorkerSupportsCancellation = false;
                // doMigrate runs on a pool thread, and its returned list replaces MigrateDetails,
                // which is not read again here.
                bw.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs eventArgs) => {
                    MigrateDetails = PrinterInstaller.WindowsMigrate.doMigrate(MigrateDetails, ConfigInfoUtils.getConfiguration().clientChangePrintDriver);
                });
                // Completion marks migration done and queues a Timeout, so the next run performs
                // the install, remove and settings steps the migration held back.
                bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs eventArgs) => {
                    migrateInProgress = false;
                    migrateDone = true;
                    EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.Timeout));
                });
                bw.RunWorkerAsync();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on a timer thread and skips queuing while the loop is handling a Timeout.
        /// </summary>
        public void TimeEvent(object source, ElapsedEventArgs e) {
            if (!timeoutActive) {
                EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.Timeout));
            }
        }

        /// <summary>
        /// Queues the request and returns true at once; cb is called with taskID on the sync thread
        /// after the printers have been reloaded.
        /// </summary>
        public bool getPrinterList(string taskID, Func<string, bool> cb) {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.GetprinterList, taskID, cb));
            return true;
        }

        public bool updatePrinterList() {
            EvtQ.EnqEvent(new ConfigEvent(ConfigEvent.ConfigEventID.GetprinterList));
            return true;
        }

        /// <summary>
        /// Each call starts a new thread running the loop, and every such loop reads from the same
        /// static queue.
        /// </summary>
        public void Start() {
            Log.Info("Starting Configuration Manager");
            ConfigSyncThread = new Thread(ConfigSyncRun);
            ConfigSyncThread.Name = "ConfigSync Thread";

            ConfigSyncThread.Start();
        }

        /// <summary>
        /// Clears running and disposes the shared queue; the loop exits at its next check of
        /// running.
        /// </summary>
        public void Stop() {
            Log.Info("Stopping Configuration Manager");
            running = false;
            EvtQ.Dispose(true);
        }
    }
}
