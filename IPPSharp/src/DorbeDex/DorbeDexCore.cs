/*
 * Runs a Windows service core that starts a named-pipe link to per-user UI processes and an IPP
 * web server, then drives start-up, sign-in, printer installation and shutdown from one event
 * queue consumed by the "Start Service Thread". UI messages arrive through messageFromClient on
 * the pipe server's callbacks; quick requests are answered there, and slower ones become
 * StartUpEvents that ClientMain handles in order. The worker components (spooler, job manager,
 * proxy, task manager and others) are built once, on the first StartServers event. StopWorkers
 * posts Stopping, which ends the loop and stops each component that was created. testPackage must
 * run before StartService, because ClientMain reads DefaultValues.TenantID and TenantName at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

using AdsInformation;
using CaptionInformation;
using CompCommunication;
using ConfigInformation;
using DeviceManagement;
using InstallerUtils;
using JobManagement;
using LDAPManager;
using PixRegistryAccess;
using Newtonsoft.Json;
using PixAuthenticationComm;
using PixAuthenticationHandler;
using PixConfigSynchronization;
using ZalneRen;
using PrinterInformation;
using PrinterInstaller;
using ZalnoNix;
using ProxyConnection;
using ServerCommunication;
using SimpleLog;
using StateController;
using StatisticalManager;
using Spooler;
using TaskManagement;
using UpgradeManager;
using UserInformation;
using UserInfoUtil = ConfigurationUtils.UserInfoUtil;
using WebServerService;
using static UICommunication.UIComm;

namespace DorbeDex
{
    /// <summary>
    /// Static state and handlers shared by the service thread, the pipe server's callbacks, the web
    /// server's auth event and background workers; the only cross-thread handoffs it synchronizes
    /// are the event queue, loginStates and _awaitLogin.
    /// </summary>
    internal static class DorbeDexCore
    {
        /// <summary>
        /// One unit of work for ClientMain's loop: which step to take, the pipe connection it
        /// belongs to, and an optional JSON payload.
        /// </summary>
        public class StartUpEvent
        {
            /// <summary>
            /// Client and installer events come from messageFromClient and the Installer callbacks;
            /// StartServers, Stopping and GetUploadPrintersReq are raised by the service itself;
            /// Init and Timeout are never enqueued or handled here.
            /// </summary>
            public enum StartUpEventID
            {
                ClientConnect,
                ClientDisConnect,
                Init,
                Continue,
                // Messages from / to UI
                LoginRsp,
                GetUserSettings,
                GetUploadPrintersReq,
                StartServers,
                Stopping,
                BeginInstall,
                DoneInstall,
                CancelInstall,
                InstallerDone,
                Timeout
            }

            /// <summary>
            /// Same value as the -1 that getHandle and getFirstHandle return when no connection
            /// matches, and that LoginRsp and GetUploadPrintersReq events carry as their handle.
            /// </summary>
            public const int noUIHandle = -1;
            public StartUpEventID ID { get; set; }
            /// <summary>
            /// Pipe-server handle of the UI connection the event came from or must answer; 0 when
            /// the caller passes none.
            /// </summary>
            public Int32 handle { get; set; }
            /// <summary>
            /// Payload only for LoginRsp (serialized AuthEventArgs), BeginInstall (the printer
            /// list) and InstallerDone (the installer's result); null otherwise.
            /// </summary>
            public String JSON { get; set; }

            public StartUpEvent(StartUpEventID _ID, Int32 _handle=0, String _JSON = null)
            {
                ID = _ID;
                handle = _handle;
                JSON = _JSON;
            }
        }

        // For now, we hardcode the tenant

        private static string replaceTenantID = "00000000-0000-0000-0000-000000000000~aveANewNuclearWarToDealWithOrDidIReallyMeanWorldWar";
        /// <summary>
        /// Each value must keep a '~' after the tenant part: testPackage splits on '~' and keeps
        /// only the text before it.
        /// </summary>
        private static string replaceTenantName = "sampletenant.example~ OVER THE LAZY DOG'S BACK 1234567890";

        /// <summary>
        /// Both comparison values are built from a char plus a string, so they are different
        /// literals from replaceTenantID and replaceTenantName even where the text matches.
        /// </summary>
        private static string testTenantID = 'W'+ "eHaveToFindAndReplaceThisOrElseWellHaveANewNuclearWarToDealWithOrDidIReallyMeanWorldWar";
        private static string testTenantName = 'T' + "HE QUICK BROWN FOX JUMPED OVER THE LAZY DOG'S BACK 1234567890";

        /// <summary>
        /// Finds the tenant this package was made for. With setup, also records it in the
        /// registry and DefaultValues and prepares the web settings, once at start.
        /// </summary>
        public static bool testPackage(out string TenantId, out string TenantName, bool setup, string forcedTenantID = null)
        {
            // The out values stay null if a replaced value holds no '~', because Split then
            // returns one element and the branch below is skipped.
            TenantId = null;
            TenantName = null;

            // The workstation and network IDs reach StatMgr from the registry before any tenant
            // check, so statistics have them even when setup is false.
            StatMgr.setWSId(DefaultValues.getWSinRegistry());
            StatMgr.setNetworkId(DefaultValues.getNetworkinRegistry());

            string[] res;

            // True once the placeholder has been replaced.
            if (!replaceTenantID.Equals(testTenantID))
            {
                // Example: "abc~rest" splits into { "abc", "rest" }, so TenantId becomes "abc".
                res = replaceTenantID.Split('~');
                if (res.Count() > 1)
                {
                    TenantId = res[0];
                }
            }

            // Only for desperate test persons ...
            else if (forcedTenantID != null)
            {
                TenantId = forcedTenantID;
            }
            
            // Default test tenant, used to test deployment.
            else
            {
                TenantId = "00000000-0000-0000-0000-000000000000";
            }

            // True once the placeholder has been replaced.
            if (!replaceTenantName.Equals(testTenantName))
            {
                res = replaceTenantName.Split('~');
                if (res.Count() > 1)
                {
                    TenantName = res[0];
                }
            }
            else
            {
                // Unlike the ID, the name has no forced override: if the compare matches, the
                // fixed demo name is used.
                TenantName = "Demo.example Test Client";
            }
            
            // Without setup the method only reports the tenant; the registry, DefaultValues and
            // network settings below are left untouched.
            if (!setup)
            {
                return true;
            }

            // Handle tenant.. especially if the placeholders were not replaced
            RegistryKey regTenant = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "Tenant", true);
            // The key is opened writable so the stored TenantId can be replaced; if neither open
            // nor create works, the registry step is skipped and start-up continues.
            if (regTenant == null)
            {
                regTenant = Registry.LocalMachine.CreateSubKey(DefaultValues.RegPath + "Tenant");
                if (regTenant == null)
                    Log.Error("DorbeDex: Not able to create tenant in registry");
            }
            if (regTenant != null)
            {
                // A missing value counts as a different tenant, so a first run also clears the
                // workstation and network IDs.
                string tenantInReg = (string) regTenant.GetValue("TenantId");

                // We have a tenant difference - needs to clean up
                if (tenantInReg == null || !tenantInReg.Equals(TenantId))
                {
                    Log.Debug("DorbeDex: Clearing WS");
                    // The stored workstation and network belong to the previous tenant, so both
                    // are emptied before the new ID is saved, and StatMgr is re-read so statistics
                    // report the emptied values.
                    DefaultValues.setWSAndNetworkinRegistry(String.Empty, String.Empty);
                    regTenant.SetValue("TenantId",TenantId);
                    StatMgr.setWSId(DefaultValues.getWSinRegistry());
                    StatMgr.setNetworkId(DefaultValues.getNetworkinRegistry());
                }
                
                regTenant.Close();
            }

            // ClientMain and GetTenantIdReq read these process-wide values, so they must be set
            // before StartService.
            DefaultValues.TenantID = TenantId;
            DefaultValues.TenantName = TenantName;

            // Remote verification of certificates
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;

            // The TLS protocols are the ones the system allows
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

            // Raises the per-host connection limit to Int32.MaxValue, so outgoing HTTP requests to
            // one host are not queued behind a default cap.
            ServicePointManager.DefaultConnectionLimit = Int32.MaxValue;

            // Example: with 4 processors the pool allows up to 40 worker and 40 I/O threads and
            // keeps 8 of each ready without injection delay.
            int processors = Environment.ProcessorCount;
            ThreadPool.SetMaxThreads(10 * processors, 10 * processors);
            ThreadPool.SetMinThreads(2 * processors, 2 * processors);
            // Both paths return true.
            return true;
        }

        /// <summary>
        /// Certificate callback for all HTTPS requests of the process: a clean chain passes; with a
        /// name mismatch or chain error, HttpWebRequest senders are matched against known ports and
        /// subjects; every other sender or error is refused.
        /// </summary>
        public static Boolean ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.Info("ValidateCertificate: Policy = {0}", sslPolicyErrors);

            // SslPolicyErrors is a flags value, so None means no error bit at all.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // We recognize 2 known errors/policies - we need many variations of errors to fine tune this ( I think ) 
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch
                || (sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // We verify the subject as signed when creating 
                if (sender.GetType() == typeof(HttpWebRequest))
                {
                    HttpWebRequest req = (HttpWebRequest)sender;

                    // This is the verification of the Redirector
                    Log.Debug("ValidateCertificate: 1");
                    // Both the port and the subject suffix must match; for example, a redirector
                    // certificate reached on the task-management port does not pass here.
                    if (req.RequestUri.Port == DefaultValues.RedirectorPort && certificate.Subject.EndsWith(CompCommHeader.RedirSubject))
                    {
                        return true;
                    }

                    // This is the verification of the task management endpoint .. endpoint to be called ?!?
                    Log.Debug("ValidateCertificate: 2");
                    if (req.RequestUri.Port == DefaultValues.taskManagementPort && certificate.Subject.EndsWith(CompCommHeader.subject))
                    {
                        return true;
                    }

                    // Clients with no UI cannot be verified for their printserver port
                    Log.Debug("ValidateCertificate: 4");
                    if (req.ContentType == "application/ipp")
                    {
                        return true;
                    }
                    
                    return false;
                }
                else
                {
                    // Senders that are not HttpWebRequest, such as other TLS streams, are always
                    // refused once any policy error exists.
                    return false;
                }
            }
            Log.Error("ValidateCertificate: SSL validation failed");
            return false;
        }

        /// <summary>
        /// Set by StopWorkers on another thread and read by the initial-configuration wait in
        /// ClientMain, which checks it at most every 10 seconds.
        /// </summary>
        private static bool stopping = false;
        /// <summary>
        /// Single consumer (ClientMain); producers are the pipe callbacks, the web server's auth
        /// event, Installer callbacks, background workers and ClientMain itself.
        /// </summary>
        private static EventQueue<StartUpEvent> EvtQ = new EventQueue<StartUpEvent>();
        /// <summary>
        /// Blocks loginUI until a LoginRsp gets a token; AutoResetEvent releases one waiter per Set
        /// and then resets.
        /// </summary>
        private static AutoResetEvent _awaitLogin = new AutoResetEvent(false);

        /// <summary>
        /// Cleared by a UI's Init message and set when the UI reports DoneInstall.
        /// </summary>
        public static Boolean InstallationDone = false;

        private static ServerComm _ServerComm = null;
        private static WebSrv _WebServer = null;
        private static WSProperties.WSManager _WSManager = null;
        private static DeviceManager _DevManager = null;
        private static JobManager _JobManager = null;
        private static Spool _Spooler = null;
        private static CompCommServer _CompCommServer = null;
        private static ConfigSync _ConfigSync = null;
        private static Proxy _Proxy = null;
        private static LDAPmgr _LDAPManager = null;
        private static Probe _Probe = null;
        private static TaskManager _TaskManager = null;
        private static UpgradeMgr _UpgradeMgr = null;

        /// <summary>
        /// Kept so loginUI can tell whether it is running on the thread that consumes the event
        /// queue.
        /// </summary>
        private static Thread ServiceThread = null;

        /// <summary>
        /// Sent to every UI on connect and passed to GetToken as the redirect; the two must be the
        /// same URL for the token exchange to match the sign-in request.
        /// </summary>
        private const string authCbURL = "http://localhost:21339/oauth/authorize";
        // BelneZa's sign-in state (LoginResp) -> the user of its connection
        private static Dictionary<string, string> loginStates = new Dictionary<string, string>();

        /// <summary>
        /// StateUpdated's data (stateManager): the current state, then the set of states as an int.
        /// </summary>
        private static byte[] stateData(stateManager.stateValue state)
        {
            // Example: a state whose value is 3 gives { 3, 8, 0, 0, 0 } on a little-endian
            // machine: the value byte, then 1 << 3 as four BitConverter bytes.
            return new byte[] { (byte)state }.Concat(BitConverter.GetBytes(1 << (int)state)).ToArray();
        }

        /// <summary>
        /// StateUpdated's data for the service's view of the cloud (ServerComm.isOnline).
        /// </summary>
        private static byte[] cloudState()
        {
            // Reads ServerComm.isOnline at call time, so each connect or OnlineChanged message
            // reports the current state.
            return stateData(ServerComm.isOnline ? stateManager.stateValue.online : stateManager.stateValue.cloudOffline);
        }

        /// <summary>
        /// repopulateQueues' data: the workstation's network IDs, by which BelneZa filters the printer cache.
        /// </summary>
        private static byte[] networkIds()
        {
            // The IDs are sent as a UTF-8 JSON array; both getPrinters and PrintersChanged use
            // this same payload.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(WSConfigurationInfo.WSConfigInfo.nwGetUids()));
        }

        public static void StartService(Boolean _cmdline = false)
        {
            // All start-up and the event loop run on this thread; the caller returns at once, and
            // _cmdline is not used.
            ServiceThread = new Thread(ClientMain);
            ServiceThread.Name = "Start Service Thread";
            ServiceThread.Start();
        }

        public static Boolean SendMessage(Int32 handle, Int32 cmd, Byte[] data)
        {
            // cmd is cast to UItasks only so the log shows the task name; a null payload logs as
            // length 0.
            Log.Info("ServiceUI[{0}]: Sending {1}, data = {2}", handle, (UItasks)cmd, (data!= null)? data.Length:0);
            
            // Throws if called before ClientMain has created _CompCommServer.
            return _CompCommServer.SendMessage(handle, cmd, data);
        }

        /// <summary>
        /// Runs on the pipe server's callback: quick reads are answered here, while steps that need
        /// the service thread or may block are queued as StartUpEvents; it returns true whatever
        /// the command.
        /// </summary>
        public static Boolean messageFromClient(Int32 handle, Int32 cmd, Byte[] data)
        {
            Log.Debug("ServiceUI: Received {0}, data = {1}", (UItasks)cmd, (data != null) ? data.Length : 0);

            string JSON = String.Empty;

            UserInfo userInfo = null;

            switch ((UItasks)cmd)
            {
                case UItasks.Init:
                    // A reconnecting UI resets the flag until it again reports DoneInstall.
                    InstallationDone = false;
                    break;

                case UItasks.GetTenantIdReq:
                    SendMessage(handle, (int)UItasks.GetTenantIdRsp, Encoding.UTF8.GetBytes(DefaultValues.TenantID));
                    break;

                case UItasks.GetUserSettingsReq:
                    // Queued rather than answered here, because the user lookup may wait up to 20
                    // s for credentials and contacts the server.
                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.GetUserSettings, handle));
                    break;

                case UItasks.GetConfigurationReq:
                    JSON = ConfigInfoUtils.ReadConfigInfo();
                    SendMessage(handle, (int)UItasks.GetConfigurationRsp, Encoding.UTF8.GetBytes(JSON));
                    break;

                case UItasks.GetCaptionsInfoReq:
                    JSON = CaptionInfoUtils.ReadCaptionInfo();
                    SendMessage(handle, (int)UItasks.GetCaptionsInfoRsp, Encoding.UTF8.GetBytes(JSON));
                    break;

                case UItasks.SetAdsInformationInd:
                    // data is not null-checked; the decoded text is saved only when it is not
                    // empty.
                    JSON = Encoding.UTF8.GetString(data);
                    if (!String.IsNullOrEmpty(JSON))
                    {
                        AdsInfoUtils.SaveAds(JSON);
                    }
                    break;

                case UItasks.SetUserSettingsInd:
                    JSON = Encoding.UTF8.GetString(data);
                    userInfo = JsonConvert.DeserializeObject<UserInfo>(JSON);
                    // The settings are stored under the user that owns this pipe connection, not a
                    // name carried in the JSON.
                    UserInfoUtil.setUserInfo(_CompCommServer.getUserName(handle), userInfo);
                    break;

                case UItasks.Continue:
                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.Continue, handle));
                    break;

                case UItasks.GetPrinterReq:
                    JSON = PrinterInfoUtils.getPrintersStr();
                    SendMessage(handle, (int)UItasks.GetPrinterRsp, Encoding.UTF8.GetBytes(JSON));
                    break;

                case UItasks.GetInstalledPrintersReq:
                    List<PrinterInfo> answer = new List<PrinterInfo>();
                    // Each installed printer is looked up again by signId; printers with no
                    // current info are left out, so the reply can be shorter than the installed
                    // list.
                    foreach (PrinterInfo printer in PrinterInfoUtils.getInstalledPrinters())
                    {
                        PrinterInfo info = null;
                        if ((info = PrinterInfoUtils.GetPrinterInfoBySignId(printer.signId)) != null)
                        {
                            answer.Add(info);
                        }
                    }
                    JSON = JsonConvert.SerializeObject(answer);
                    SendMessage(handle, (int)UItasks.GetInstalledPrintersRsp, Encoding.UTF8.GetBytes(JSON));
                    break;

                case UItasks.AskForPrintMethodDone:
                    _WebServer.askForPrintMethodDone(data);
                    break;

                // HTML Client communication
                case UItasks.StatusReq:
                    JSON = StatMgr.getStatData();
                    SendMessage(handle, (int)UItasks.StatusRsp, Encoding.UTF8.GetBytes(JSON));
                    break;

                // Printer Installer
                case UItasks.StartInstall:
                    // These three installer messages are accepted and ignored.
                    break;
                case UItasks.StartInstallPrinter:
                    break;
                case UItasks.InstallProgress:
                    break;
                case UItasks.DoneInstall:
                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.DoneInstall, handle));
                    break;

                case UItasks.BeginInstall:
                    // The payload is the PrinterDetails[] JSON that the BeginInstall event
                    // deserializes on the service thread.
                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.BeginInstall, handle, Encoding.UTF8.GetString(data)));
                    break;

                case UItasks.InstallCancel:
                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.CancelInstall, handle));
                    break;

                // BelneZa: the state of its sign-in page comes back in the callback, so it names the user
                case UItasks.LoginResp:
                    // The payload is the state string of the UI's sign-in page; it is mapped to
                    // this connection's user so LoginRsp can name the user when the web callback
                    // returns only the state.
                    lock (loginStates) { loginStates[Encoding.UTF8.GetString(data)] = _CompCommServer.getUserName(handle); }
                    break;

                // BelneZa ends its start (DoQuit) with this; the answer hides its loading page
                case UItasks.HideUIAfterInstall:
                    // The command is echoed back with no payload.
                    SendMessage(handle, (int)UItasks.HideUIAfterInstall, null);
                    break;

                case UItasks.ForceConfigurationUpdate:
                    // The configuration is resent to this UI only when the forced reload succeeds.
                    if (ConfigSync.LoadSetup(true))
                    {
                        SendMessage(handle, (int)UItasks.Config, Encoding.UTF8.GetBytes(ConfigInfoUtils.ReadConfigInfo()));
                    }
                    break;

                case UItasks.PersistentRegistryData:
                    PersistentRegistry.serviceReceive(data);
                    break;

                case UItasks.jobManagerJobStatus:
                    // The job manager exists only after StartServers, so earlier requests get no
                    // reply.
                    if (_JobManager != null)
                    {
                        SendMessage(handle, (int)UItasks.UpdateJobManagerJobList, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_JobManager.getJobsForUI())));
                    }
                    break;

                case UItasks.spoolerJobStatus:
                    if (_Spooler != null)
                    {
                        SendMessage(handle, (int)UItasks.UpdateSpoolerJobList, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_Spooler.getJobsForUI())));
                    }
                    break;

                case UItasks.directPrintAtOfflinePrintAnywhereAnswer:
                    _WebServer.directPrintAtOfflinePrintAnywhereDone(data);
                    break;

                case UItasks.ComputerIsEnteringSleepMode:
                    // Both sleep handlers run on the pipe callback thread, not the service thread.
                    OnSleepModeStart();
                    break;

                case UItasks.ComputerIsLeavingSleepMode:
                    OnSleepModeEnd();
                    break;

                // BelneZa's printer list: it reads the printer cache (Printers.json) for these networks
                case UItasks.getPrinters:
                    SendMessage(handle, (int)UItasks.repopulateQueues, networkIds());
                    break;
            }
            return true;
        }

        /// <summary>
        /// Raised by the web server when a sign-in callback arrives; the handle is -1 because that
        /// callback has no pipe connection, and LoginRsp finds the handle later by user name.
        /// </summary>
        private static void LoginResponse(object sender, WebSrv.AuthEventArgs e)
        {
            string JSON = JsonConvert.SerializeObject(e);
            EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.LoginRsp, -1, JSON));
        }

        /// <summary>
        /// Called by UpgradeMgr: only the first connected UI is told to start the new version, and
        /// the 1 s sleep gives the message time to leave before the caller goes on; with no UI it
        /// returns false.
        /// </summary>
        private static Boolean restartUI(string versionName = null)
        {
            Int32 handle;
            if ((handle = _CompCommServer.getFirstHandle()) != -1)
            {
                SendMessage(handle, (int)UItasks.StartNewVersion, Encoding.UTF8.GetBytes(versionName));
                Thread.Sleep(1000);
                return true;
            }
            return false;
        }

        private static Boolean ConfigChanged()
        {
            // ALLClients broadcasts to every connected UI.
            SendMessage(CompCommServer.ALLClients, (int)UItasks.ConfigurationChanged, null);
            return true;
        }
        /// <summary>
        /// A printers change also resends the network IDs, so every UI rebuilds its queue list from
        /// the printer cache.
        /// </summary>
        private static Boolean PrintersChanged()
        {
            SendMessage(CompCommServer.ALLClients, (int)UItasks.PrintersChanged, null);
            SendMessage(CompCommServer.ALLClients, (int)UItasks.repopulateQueues, networkIds());
            return true;
        }

        /// <summary>
        /// Pipe-server callback: connects and disconnects are only queued, so all replies for a new
        /// UI come from the service thread in order.
        /// </summary>
        public static Boolean UIConnectionEvent(Int32 handle, Boolean connected)
        {
            if (connected)
            {
                EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.ClientConnect, handle));
            }
            else
            {
                EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.ClientDisConnect, handle));
            }
            return true;
        }

        public static void Progress(int handle, Installer.instAction action, String JSON)
        {
            SendMessage(handle, (int)UItasks.InstallProgress, Encoding.UTF8.GetBytes(JSON));
        }
        /// <summary>
        /// Only install results are queued, so other actions send no InstallDone.
        /// </summary>
        public static void Done(int handle, Installer.instAction action, String JSON)
        {
            if (action == Installer.instAction.install)
            {
                EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.InstallerDone, handle, JSON));
            }
        }

        /// <summary>
        /// Callback for AuthenticationComm: asks the user's UI to sign in and, off the service
        /// thread, blocks until a LoginRsp gets a token; it returns false when that user has no UI
        /// or when called on the service thread.
        /// </summary>
        public static Boolean loginUI(string userName)
        {
            Int32 handle = -1;

            // No User is Waiting login
            if ((handle = _CompCommServer.getHandle(userName)) == -1)
            {
                return false;
            }

            // If the request cannot be sent, the method returns true without waiting.
            if (SendMessage(handle, (int)UItasks.LoginReq, null))
            {
                // Check to see if the login thread is not the service thread
                if (Thread.CurrentThread.ManagedThreadId == ServiceThread.ManagedThreadId)
                {
                    return false;
                }
                else
                {
                    // login thread - so we are OK to block
                    _awaitLogin.WaitOne();
                }
            }
            return true;
        }

        /// <summary>
        /// Start-up sequence: logging, leftover upgrade files, UI autostart, pipe and web servers,
        /// configuration wait, a credential check that may queue StartServers, then the event loop
        /// until Stopping.
        /// </summary>
        private static void ClientMain()
        {
            Boolean serviceUp = false;
            bool loop = true;
            bool serversStarted = false;
            bool userInfoInProgress = false;
            WebSrv.AuthEventArgs info = null;
            Installer PrinterSetup = null;
            PrinterDetails[] printers = null;

            // Setup statistics
            string productVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            // Tenant values come from DefaultValues, so testPackage with setup must have run
            // first.
            StatMgr.setTorrarioVersion(productVersion);
            StatMgr.setTorrarioTenant(DefaultValues.TenantID, DefaultValues.TenantName);

            // Startup
            Log.SetFileListener(Path.Combine(DefaultValues.LogPath, "DorbeDex.log"));
            Log.Info("-------------------------------------------------------------------------");
            Log.Info("                  DorbeDex starting");
            Log.Info("                  TenantName     : [{0}]", DefaultValues.TenantName);
            Log.Info("                  TenantId       : [{0}]", DefaultValues.TenantID);
            Log.Info("                  Service version: [{0}]", productVersion);
            Log.Info("-------------------------------------------------------------------------");

            // the HTTP proxy stored with DorbeDex -p
            HttpProxyInformation.HttpProxyInfoUtils.UseHttpProxyInfo();

            // The executable's own folder is both the cleanup target and the base for the UI path
            // written to the Run key.
            string executablePath = Process.GetCurrentProcess().MainModule.FileName;
            string execPath = Path.GetDirectoryName(executablePath);

            //
            // Cleanup module executable
            //
            foreach (var fileinfo in Directory.GetFiles(execPath))
            {
                try
                {
                    // A failure on one file is logged and the loop goes on to the next.
                    string filename = Path.GetFileName(fileinfo);

                    // The upgrade procedure will name files with .$$<multiple upgrade #> - we delete them here
                    if (Path.GetExtension(filename).Contains("$$"))
                    {
                        Log.Debug("Service: Startup, Removing file {0}", fileinfo);
                        File.Delete(fileinfo);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Service: Cleanup not allowed, {0}", e.Message);
                }
            }

            // Make sure UI starts after login
            RegistryKey regRun = Registry.LocalMachine.OpenSubKey(DefaultValues.RunPath, true);
            if (regRun != null)
            {
                // Example: "dir\DorbeDex.exe" becomes "\"dir\BelneZa.exe\" -console", quoted so
                // paths with spaces still run.
                string auto = "\"" + executablePath.Replace("DorbeDex.exe", "BelneZa.exe") + "\"";
                auto += " -console";
                regRun.SetValue("PixWindowsUI", auto);
                regRun.Close();
            }
            else
            {
                Log.Debug("Not able to access RUN in HKLM");
            }

            // The pipe server and WSManager exist before the configuration wait, so UIs can
            // connect while the service is still unconfigured.
            _CompCommServer = new CompCommServer();
            _WSManager = new WSProperties.WSManager();

            // Provide call back to UI for acquire user 
            AuthenticationComm.setCallback(loginUI);

            // Start Communication server
            _CompCommServer.Start(DefaultValues.pipePort, false, UIConnectionEvent, messageFromClient);

            _WebServer = new WebSrv(null, _CompCommServer);
            // The web server starts before configuration so sign-in callbacks can arrive, but it
            // gets a job manager only once the servers start.
            _WebServer.Start(DefaultValues.IppPrintPort, 5, false);

            // Check for login response from UI
            WebSrv.AuthEvent += LoginResponse;
            // the UIs learn when the cloud goes offline and comes back
            ServerComm.OnlineChanged = online => SendMessage(CompCommServer.ALLClients, (int)UItasks.StateUpdated, cloudState());

            PixAuthHandler.AuthHandlerInit();

            // We try to be able to use registered settings (for testing pupose)
            Boolean NeedConfig = true;

            // See if we have a tenant and a configuration file
            if (ConfigSync.LoadSetup(false))
            {
                // A loaded setup counts as valid only if its Printers text contains the current
                // tenant ID; a setup from another tenant forces a fresh fetch.
                if (ConfigInfoUtils.getConfiguration().Printers != null && ConfigInfoUtils.getConfiguration().Printers.ToString().Contains(DefaultValues.TenantID))
                {
                    NeedConfig = false;
                }
            }
            // Try to load any printers without server/ports
            ConfigSync.LoadPrinterSetup(false, false, false);

            // If we dont have a valid configuration - we wait for one     
            // We do NOT set the printers on - not until after login .. waiting for userdata.
            if (NeedConfig)
            {
                // Retries every 10 s until a setup arrives; StopWorkers breaks the wait by setting
                // stopping.
                do
                {
                    serviceUp = ConfigSync.GetSetup();
                    if (!serviceUp)
                    {
                        Log.Info("Service: Waiting for initial configuration");
                        Thread.Sleep(10000);
                    }
                } while (!serviceUp && !stopping);


                // The event loop never ran, so its Stopping handling cannot shut things down; this
                // path stops the two servers itself.
                if (stopping)
                {
                    // stop the servers started above, release queue and return (this thread is its
                    // only consumer, so nobody is left to signal)
                    _CompCommServer.Stop();
                    _WebServer.Stop();
                    EvtQ.Dispose();
                    Log.Info("Service: Stopped");
                    return;
                }
            }

            // This one ensures we actually try the credentials for the user
            if (AuthenticationComm.TestCredentials(PixAuthenticationHandler.PixAuthHandler.Auth.AuthUser, null, -1))
            {
                //  and this one for the client login
                if (AuthenticationComm.TestCredentials(PixAuthenticationHandler.PixAuthHandler.Auth.AuthClient, null, -1))
                {
                    // We got a client - but also a printserver
                    ConfigSync.GetPrinters(_WSManager.isServer(), true, false);

                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.StartServers));
                }
                else
                {
                    // Without client credentials the workstation is checked first, so the workers
                    // can get the client's credentials later.
                    _WSManager.testWS();
                    // the workstation now exists, so the workers can get the client's credentials
                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.StartServers));
                }
            }
    
            // Main loop
            do
            {
                try
                {
                    // A null event is skipped; in a do-while, continue jumps to the loop test, so
                    // a pending Stopping still ends the loop.
                    StartUpEvent evt = EvtQ.DeqEvent();
                    if (evt == null)
                    {
                        continue;
                    }
                    
                    Log.Info("Service[{0}]: got event: {1}", EvtQ.EventCount(), evt.ID);

                    switch (evt.ID)
                    {
                        case StartUpEvent.StartUpEventID.ClientConnect:
                            Log.Debug("Sending Init to Client");
                            // The order matters to the UI: Init first, then tenant, callback URL,
                            // configuration, captions and state, and DoQuit and the completion
                            // notice last.
                            SendMessage(evt.handle, (int)UItasks.Init, null);
                            // BelneZa waits for these (the old UI asks for its data after Init)
                            SendMessage(evt.handle, (int)UItasks.TenantID, Encoding.UTF8.GetBytes(DefaultValues.TenantID));
                            SendMessage(evt.handle, (int)UItasks.AuthCbURL, Encoding.UTF8.GetBytes(authCbURL));
                            SendMessage(evt.handle, (int)UItasks.Config, Encoding.UTF8.GetBytes(ConfigInfoUtils.ReadConfigInfo()));
                            SendMessage(evt.handle, (int)UItasks.CaptionInfo, Encoding.UTF8.GetBytes(CaptionInfoUtils.ReadCaptionInfo()));
                            SendMessage(evt.handle, (int)UItasks.StateUpdated, cloudState());
                            // BelneZa then asks for the user (getUser) and its printers
                            SendMessage(evt.handle, (int)UItasks.DoQuit, null);
                            SendMessage(evt.handle, (int)UItasks.NotifyServerClientStartComplete, null);
                            break;

                        case StartUpEvent.StartUpEventID.Continue:
                            // Continue always requests StartServers; the serversStarted check
                            // makes repeats harmless.
                            EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.StartServers));
                            SendMessage(evt.handle, (int)UItasks.Continue, null);
                            break;

                        case StartUpEvent.StartUpEventID.LoginRsp:
                            info = JsonConvert.DeserializeObject<WebSrv.AuthEventArgs>(evt.JSON);
                            // If the user field holds a state saved by LoginResp, it is swapped
                            // for the mapped user name; otherwise the name is used as received.
                            lock (loginStates) { if (loginStates.Remove(info.user, out string stateUser)) { info.user = stateUser; } }
                            Log.Info("Service: Received login Rsp, user = {0}, token.length = {1}", info.user, info.token.Length);

                            // Looked up after the swap, so the reply reaches the user's own
                            // connection; -1 if that user has no UI.
                            Int32 handle = _CompCommServer.getHandle(info.user);
                            try
                            {
                                if (AuthenticationComm.GetToken(info.token, authCbURL, false, PixAuthHandler.Auth.AuthUser, info.user))
                                {
                                    // Releases a loginUI caller blocked for this sign-in.
                                    _awaitLogin.Set();

                                    SendMessage(handle, (int)UItasks.LoginContinue, null);
                                    // At most one user-info fetch runs at a time; a second sign-in
                                    // during a fetch gets no info of its own from this branch.
                                    if (!userInfoInProgress)
                                    {
                                        userInfoInProgress = true;
                                        BackgroundWorker backgroundWorker = new BackgroundWorker();
                                        backgroundWorker.DoWork += (sender, eventArgs) =>
                                        {
                                            Log.Info("Service: Trying to get UserInfo from server");
                                            getAndSendUserInfoToClient(handle, info.user);
                                            userInfoInProgress = false;                                
                                        };
                                        backgroundWorker.RunWorkerAsync();
                                    }

                                    // Updated on every successful sign-in, before StartServers is
                                    // queued.
                                    _WSManager.updateWS();
                                    // A signed-in user lets the workers start (once), as at start-up
                                    EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.StartServers));
                                }
                            }
                            catch (AuthenticationComm.authException ex)
                            {
                                Log.Info("Service: Received login Rsp, user = {0}, Ex = {1}", info.user, ex.StatusCode);
                                // A failed token exchange asks the UI to sign in again instead of
                                // failing the connection.
                                SendMessage(handle, (int)UItasks.LoginReq, null);
                            }
                            break;

                        case StartUpEvent.StartUpEventID.GetUserSettings:
                            {
                                string username = _CompCommServer.getUserName(evt.handle);

                                if (String.IsNullOrEmpty(username))
                                {
                                    Log.Error("Service: ERROR, userName Empty. Skipping request");
                                    break;
                                }

                                // Waits up to 20 s for valid user credentials.
                                if (! AuthenticationComm.TestCredentials(PixAuthHandler.Auth.AuthUser, username, 20000))
                                {
                                    // Dont even try if we did not have a token
                                    if (String.IsNullOrEmpty(PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthUser, username)))
                                    {
                                        SendMessage(evt.handle, (int)UItasks.LoginReq, null);
                                    }
                                    break;
                                }

                                // false here means the server answered 404 for the configuration,
                                // which is taken as the user needing to sign in again.
                                if (!getAndSendUserInfoToClient(evt.handle, username))
                                {
                                    SendMessage(evt.handle, (int)UItasks.LoginReq, null);
                                }
                                break;
                            }

                        case StartUpEvent.StartUpEventID.StartServers:
                            // StartServers can come from start-up, Continue and each sign-in, but
                            // the flag builds and starts the workers only once.
                            if (!serversStarted)
                            {
                                Log.Info("Starting Services");
                                serversStarted = true;

                                _WSManager.Start();

                                _DevManager = new DeviceManager();
                                _Spooler = new Spool();
                                // The job manager takes the spooler, and the task manager below
                                // takes most other components, so the construction order follows
                                // these dependencies.
                                _JobManager = new JobManager(_Spooler);
                                _JobManager.JobNotification += JobNotification;

                                _WebServer.setJobManager(_JobManager);

                                // ConfigSync gets the two broadcast callbacks, so configuration
                                // and printer changes reach all UIs.
                                _ConfigSync = new ConfigSync(_WSManager.isServer(), ConfigChanged, PrintersChanged);
                                _WSManager.setConfigSynch(_ConfigSync);

                                _ServerComm = new ServerComm();

                                _Proxy = new Proxy(_WSManager);
                                _LDAPManager = new LDAPmgr();

                                _UpgradeMgr = new UpgradeMgr(restartUI);
                                _Probe = new Probe();

                                _TaskManager = new TaskManager(_Proxy, _JobManager, _DevManager, _LDAPManager, _Probe, _ConfigSync, _WSManager, _UpgradeMgr, SendMessage);

                                // Components are started only after all of them exist; the device
                                // manager, LDAP manager, probe, ServerComm and WSManager (started
                                // above) get no Start here.
                                _ConfigSync.Start();
                                _Spooler.Start();
                                _JobManager.Start();
                                _Proxy.Start();
                                _UpgradeMgr.Start();
                                _TaskManager.Start();

                                // We needed Proxy up and PrinterSetup done before starting.
                                EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.GetUploadPrintersReq, -1));
                            }
                            break;

                        case StartUpEvent.StartUpEventID.Stopping:
                            loop = false;

                            // The UIs are told to quit first; the 500 ms sleep gives the message
                            // time to go out before the pipe server stops.
                            SendMessage(CompCommServer.ALLClients, (int)UItasks.Quit, null);
                            Thread.Sleep(500);

                            // Each component is null-checked because Stopping can come before
                            // StartServers ever ran.
                            if (_CompCommServer != null) { _CompCommServer.Stop(); }
                            if (_WebServer != null) { _WebServer.Stop(); }
                            // WSManager runs only once the servers started; stopping it waits for its thread
                            if (_WSManager != null && serversStarted) { _WSManager.Stop(); }
                            if (_Spooler != null) { _Spooler.Stop(); }
                            if (_JobManager != null) { _JobManager.Stop(); }
                            if (_ConfigSync != null) { _ConfigSync.Stop(); }
                            if (_Proxy != null) { _Proxy.Stop(); }
                            if (_UpgradeMgr != null) { _UpgradeMgr.Stop(); }
                            if (_TaskManager != null) { _TaskManager.Stop(); }
                            break;

                        // 
                        // Printer handling ( install of printers is this thread.
                        //
                        case StartUpEvent.StartUpEventID.BeginInstall:
                            // The installer runs on this thread, and each BeginInstall replaces
                            // the previous installer reference.
                            PrinterSetup = new Installer(evt.handle);
                            PrinterSetup.ProgressMessage += Progress;
                            PrinterSetup.DoneMessage += Done;
                            printers = JsonConvert.DeserializeObject<PrinterDetails[]>(evt.JSON);
                            PrinterSetup.BeginInstall(Installer.instAction.install, printers);
                            break;

                        case StartUpEvent.StartUpEventID.CancelInstall:
                            // A cancel with no active install is ignored.
                            if (PrinterSetup != null) { PrinterSetup.CancelInstallation(); }
                            break;
                        case StartUpEvent.StartUpEventID.DoneInstall:
                            // This drops the installer reference without detaching its handlers;
                            // InstallerDone is where they are detached.
                            PrinterSetup = null;
                            InstallationDone = true;
                            break;

                        case StartUpEvent.StartUpEventID.InstallerDone:
                            // The installer's JSON result goes to the connection that started the
                            // install.
                            SendMessage(evt.handle, (int)UItasks.InstallDone, Encoding.UTF8.GetBytes(evt.JSON));
                            // the UIs' add printers pages no longer offer what was installed
                            PrintersChanged();
                            if (PrinterSetup != null)
                            {
                                PrinterSetup.ProgressMessage -= Progress;
                                PrinterSetup.DoneMessage -= Done;
                            }
                            PrinterSetup = null;
                            break;

                        case StartUpEvent.StartUpEventID.GetUploadPrintersReq:
                            {
                                // The credential wait and the upload run on a background worker so
                                // the event loop is not held up.
                                BackgroundWorker backgroundWorker = new BackgroundWorker();
                                backgroundWorker.DoWork += (sender, eventArgs) =>
                                {
                                    // Without client credentials within 1 s, the worker sleeps 20
                                    // s and queues the request again, so it retries about every 21
                                    // s until credentials exist.
                                    if (AuthenticationComm.TestCredentials(PixAuthHandler.Auth.AuthClient, String.Empty, 1000))
                                    {
                                        UploadDrivers.UploadDriver uploadDriver = new UploadDrivers.UploadDriver();
                                        uploadDriver.getUploadDrivers();
                                    }
                                    else
                                    {
                                        Log.Info("Service: Upload drivers delayed while waiting for user to login");
                                        Thread.Sleep(20000);
                                        EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.GetUploadPrintersReq, -1));
                                    }
                                };
                                backgroundWorker.RunWorkerAsync();
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    // One failing event is logged and the loop moves to the next event.
                    Log.Error("ClientMain: Exception", ex);
                }
            }
            // We will never go negative on this LOOOOP
            while (loop);

            Log.Debug("ClientMain: Stopped");
        }

        // Get the user object from a user, and send it to the client
        private static bool getAndSendUserInfoToClient(Int32 handle, string username)
        {
            // Call the configuration URL
            ServerComm.srvResponse res = null;
            string JSON = String.Empty;

            // The stored settings remain the result when the server gives no user link or an empty
            // body.
            UserInfo userInfo = UserInfoUtil.getUserInfo(username);

            res = ServerComm.srvComm(DefaultValues.ConfigURL, false, true, username, String.Empty, true, "GET", false);
            // res is not null-checked; any status other than 404, errors included, goes on to the
            // link search.
            if (res.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
            JSON = res.JSON;

            // Search the links and find the one I need
            string UserQuotaURL = ConfigInfoUtils.findCurrentUser(JSON);

            // Just a sanity
            if (!String.IsNullOrEmpty(UserQuotaURL))
            {
                // Now - get the user
                res = ServerComm.srvComm(UserQuotaURL, false, true, username, String.Empty, true, "GET", false);
                JSON = res.JSON;
                // set and fetch it as a user object
                if (!String.IsNullOrEmpty(JSON))
                {
                    // The server data replaces the stored settings only when the second call
                    // returns a body.
                    userInfo = UserInfoUtil.formatUserInfoFromServer(JSON, username);
                }
            }

            // did we find one ?
            if (userInfo != null)
            {
                // Send it to the UI
                JSON = JsonConvert.SerializeObject(userInfo);
                SendMessage(handle, (int)UItasks.SetUserSettingsInd, Encoding.UTF8.GetBytes(JSON));
            }
            else
            {
                Log.Error("GetCurrentUser: Not able to get data from server");
            }
            // Returns true even when no user info could be found or sent.
            return true;
        }

        /// <summary>
        /// A job's outcome (JobManager) goes to its user's UI as that UI's notification message.
        /// </summary>
        private static void JobNotification(UItasks task, string user, NotifyPrinting.NotifyPrint notice)
        {
            Int32 handle = _CompCommServer.getHandle(user);
            if (handle != -1)
            {
                SendMessage(handle, (int)task, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(notice)));
            }
        }

        /// <summary>
        /// Called from outside the service thread: the flag stops the configuration wait, and the
        /// Stopping event stops the main loop.
        /// </summary>
        public static void StopWorkers()
        {
            stopping = true;
            EvtQ.EnqEvent(new StartUpEvent(StartUpEvent.StartUpEventID.Stopping));
        }

        public static void OnSleepModeStart()
        {
            Log.Info("Service: Computer enters sleep mode");
        }

        /// <summary>
        /// After sleep the network may be another one, so the workstation is updated.
        /// </summary>
        public static void OnSleepModeEnd()
        {
            Log.Info("Service: Computer leaves sleep mode");
            if (_WSManager != null)
            {
                _WSManager.updateWS();
            }
        }
    }
}
