/*
 * Runs the desktop tray client. It sets up TLS certificate checking, then loops in GUIMain: each
 * pass builds a hidden MainForm, starts a service-communication thread and a UI-task thread, and
 * runs the WinForms message pump until the form's pump ends. ServiceComm connects to a local
 * service through CompCommClient and turns every message it reads into a UIEvent on the shared
 * EvtQ. UITasks takes events off EvtQ one at a time, answers them with sendMessage, and updates
 * the form through Invoke. Userinfo, installDetails, _CompCommClient and ShuttingDown are shared
 * across threads. When UITasks leaves its loop it starts a fresh copy of the executable and kills
 * the other processes that share this process name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Resources;
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json;
using System.Net;
using InstallerUtils;
using NetworkUtils;
using ZalneRen;
using PrinterInformation;
using SimpleLog;
using UserInformation;
using UICommunication;
using static UICommunication.UIComm;
using CompCommunication;
using CaptionInformation;
using ConfigInformation;
using AdsInformation;
using NotifyPrinting;
using StatisticalManager;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.DirectoryServices;

namespace WindowsUI
{
    /// <summary>
    /// This class contains code used in multiple forms, for managing threads and intercommunication.
    ///
    //
    //  UI thread
    //
    // 
    // wait to receive message on queue          
    // dispatch messages (events)                    
    // Repeat
    //
    //
    //  Service intercomm thread
    //
    // Wait for connection
    // Connect       
    // Wait for message
    // put received message on Queue
    // If Client disconnected, put ClientDisconnected message on queue
    // repeat

    /// </summary>
    internal static class PixWindowsClient
    {
        /// <summary>
        /// Printers already installed on this machine, rebuilt on each GetInstalledPrintersRsp. It
        /// is null until the first response, and PrepareInstallation reads it to leave those
        /// printers out of the offer.
        /// </summary>
        private static PrinterDetails[] installDetails;
        private static bool printerInstalled = false;
        /// <summary>
        /// Set by StopGUIWorkers, by the session-ending handler and by the end of UITasks.
        /// GUIMain's loop and ServiceComm's reconnect loop check it to stop.
        /// </summary>
        private static bool ShuttingDown = false;
        /// <summary>
        /// Reset to non-signalled each time GUIMain builds a new form.
        /// </summary>
        public static AutoResetEvent _awaitLogin = new AutoResetEvent(false);
        /// <summary>
        /// The executing assembly must carry an AssemblyTitleAttribute. Otherwise attributes[0]
        /// fails while the class's static fields are initialised, and every use of the class fails
        /// with it.
        /// </summary>
        private static Assembly AssInfo = Assembly.GetExecutingAssembly();
        private static object[] attributes = AssInfo.GetCustomAttributes(typeof(AssemblyTitleAttribute), true);
        public static string AssemblyName = ((AssemblyTitleAttribute)attributes[0]).Title;

        /// <summary>
        /// Certificate callback installed process-wide by StartGUIWorkers. With no policy errors
        /// the certificate is accepted. When the only error is RemoteCertificateChainErrors, it is
        /// accepted only if its subject equals CompCommHeader.subject. Any other value is rejected.
        /// Because the flags are compared with ==, a combined value such as
        /// RemoteCertificateChainErrors | RemoteCertificateNameMismatch fails both tests and ends
        /// in the rejection branch.
        /// </summary>
        public static bool ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            SimpleLog.Log.Info($"ValidateCertificate: Policy = {sslPolicyErrors}");
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors) // Error in chaining, not able to get certificate issuer / subject names
            {
                // string.Equals is an ordinal, case-sensitive comparison, so the subject text must
                // match character for character.
                if (certificate.Subject.Equals(CompCommHeader.subject))
                {
                    return true;
                }
                return false;
            }
            SimpleLog.Log.Error("ValidateCertificate: SSL validation failed");
            return false;

        }

        /// <summary>
        /// Starts the UIClient
        /// </summary>
        public static void StartGUIWorkers()
        {
            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            SimpleLog.Log.Info("                  BelneZa starting");
            SimpleLog.Log.Info("                  Client version: [{0}]", Application.ProductVersion);
            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            // ServicePointManager settings apply to every ServicePoint-based connection in the
            // process, not only to the service link, so they are set before any UI or network work
            // starts.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            // Limits negotiation to TLS 1.2 and TLS 1.1. A peer that offers only other protocol
            // versions fails the handshake.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
            // Start GUI
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                GUIMain();
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Info("UI Client Expection", ex);
            }
            SimpleLog.Log.Info("UI Client stopped");
        }

        /// <summary>
        /// Stops all threads
        /// </summary>
        public static void StopGUIWorkers()
        {
            ShuttingDown = true;
            if (_ServiceThread != null)
            {
                _ServiceThread.Abort();
            }
        }

        #region GUI and Uitasks  

        /// <summary>
        /// This is the main program, we setup communication to the service, and eventlogging, creates the UI thread, and the message pump
        /// </summary>
        private static void GUIMain()
        {
            // Captured by the RegChanged handler and flipped on every change, so the tray dialog
            // opens on the 1st, 3rd, 5th change and so on, and is skipped on the 2nd, 4th.
            bool regChangedFlipFlop = true;
            
            Thread UIThread = null;
            MainForm mainForm = null;

            // Creates the registry entry before the monitor starts watching it.
            Program.doCreateRegistry();
            RegistryMonitor RegistryMon = new RegistryMonitor(Microsoft.Win32.RegistryHive.LocalMachine, DefaultValues.RegUILaunch);
            // The handler deletes the watched registry entry on every change, whether or not the
            // dialog is shown.
            RegistryMon.RegChanged += new EventHandler((o, s) => 
            {
                Program.doDelRegistry();
                if (regChangedFlipFlop)
                {
                    if (mainForm != null)
                    {
                        // Invoke runs the dialog on the form's UI thread. Because ShowDialog is
                        // modal, the thread that raised RegChanged stays blocked until the dialog
                        // closes. The form is captured by reference, so the handler always uses
                        // whichever form the loop created last.
                        mainForm.Invoke(new MethodInvoker(() =>
                        {
                            SystemTrayDlg systemTrayDlg = new SystemTrayDlg();
                            systemTrayDlg.ShowDialog();
                        }));
                    }
                }
                regChangedFlipFlop = !regChangedFlipFlop;
            });

            RegistryMon.Start();
            // Detached again inside the handler itself, so a session end is handled once.
            Microsoft.Win32.SystemEvents.SessionEnding += new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnded);
            
            while (true)
            {
                if (ShuttingDown)
                {
                    break;
                }
                // The previous pass's form is disposed before it is replaced.
                if (mainForm != null)
                {
                    mainForm.Dispose();
                }
                mainForm = new MainForm();
                mainForm.StartPosition = FormStartPosition.Manual;
                // Placed far off-screen and hidden, so the new form does not flash on screen
                // before UITasks hides it and moves it back on-screen.
                mainForm.Location = new Point(3000, 3000);
                mainForm.doHide();
                _awaitLogin.Reset();

                // Aborts the previous UI-task thread, then polls up to 10 times at 100 ms, waiting
                // at most about 1 s for it to reach Stopped. After that the loop continues even if
                // it has not stopped.
                if (UIThread != null)
                {
                    UIThread.Abort();
                    for (int i = 0; UIThread.ThreadState != System.Threading.ThreadState.Stopped && i < 10; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        SimpleLog.Log.Debug("Await UI Thread Stopped");
                    }
                }
                // Same bounded wait of about 1 s for the previous service thread, so at most two
                // waits of roughly 1 s each happen per pass.
                if (_ServiceThread != null)
                {
                    _ServiceThread.Abort();
                    for (int i = 0; _ServiceThread.ThreadState != System.Threading.ThreadState.Stopped && i < 10; i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        SimpleLog.Log.Debug("Await Service Thread Stopped");
                    }
                }

                // Each new service thread creates its own CompCommClient in ServiceComm, replacing
                // the shared _CompCommClient that sendMessage locks on.
                _ServiceThread = new Thread(new ThreadStart(ServiceComm));
                _ServiceThread.Name = "GUI Service Thread";
                // Start the intercomm thread
                _ServiceThread.Start();
                // Start the UI tasks thread
                UIThread = new Thread(new ParameterizedThreadStart(UITasks));
                UIThread.Name = "UI Thread";
                // The form goes to UITasks as an object parameter, because
                // ParameterizedThreadStart takes object.
                UIThread.Start(mainForm);

                // Enter message pump
                Application.Run(mainForm);
                // Reached when the form closes or Application.Exit ends the pump. The loop then
                // either stops on ShuttingDown or builds everything again.
                SimpleLog.Log.Debug("Message pump stopped (Inner)");
                
            }

            RegistryMon.Stop();
            SimpleLog.Log.Debug("Message pump stopped");
        }

        /// <summary>
        /// Handles the session ending. It logs the reason, raises ShuttingDown and kills every
        /// process with this process's name. That list includes the current process, so the own
        /// Kill normally ends the process before Application.Exit is reached. A process that cannot
        /// be killed is only logged.
        /// </summary>
        private static void SystemEvents_SessionEnded(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            // Removing a newly built delegate works because delegate equality compares target and
            // method, so this matches the one added in GUIMain.
            Microsoft.Win32.SystemEvents.SessionEnding -= new Microsoft.Win32.SessionEndingEventHandler(SystemEvents_SessionEnded);
            SimpleLog.Log.Error("UI: SESSION Ended, reason = {0}", e.Reason);
            ShuttingDown = true;
            IEnumerable<Process> processes = from p in Process.GetProcesses()
                                             where p.ProcessName.Equals(Process.GetCurrentProcess().ProcessName)
                                             select p;
            // The LINQ query is deferred, so Count() and the foreach each enumerate the process
            // list again.
            if (processes.Count() > 0)
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception)
                    {
                        SimpleLog.Log.Error("UI: Not able to terminate process {0}", process.Id);
                    }
                }
            }
            Application.Exit();

        }

        #endregion
        /// <summary>
        /// Removes every Click handler from a button through WinForms internals. The static
        /// non-public Control field "EventClick" supplies the event key, and the non-public
        /// "Events" property supplies the EventHandlerList. RemoveHandler with list[obj] drops the
        /// whole combined delegate at once. If either member is not found by name, the reflection
        /// call yields null and the next use throws.
        /// </summary>
        public static void RemoveClickEvent(Button b)
        {
            FieldInfo f1 = typeof(Control).GetField("EventClick",
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic);

            object obj = f1.GetValue(b);
            PropertyInfo pi = b.GetType().GetProperty("Events",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);

            EventHandlerList list = (EventHandlerList)pi.GetValue(b, null);
            list.RemoveHandler(obj, list[obj]);
        }

        #region Intercommunication

        /// <summary>
        /// Current user settings
        /// </summary>
        public static UserInformation.UserInfo Userinfo = new UserInformation.UserInfo();

        // Queue for received UI events

        /// <summary>
        /// Global communication object, used throughout UI
        /// </summary>
        public static EventQueue<UIEvent> EvtQ = new EventQueue<UIEvent>();

        /// <summary>
        /// Created by ServiceComm. Until then it is null, and sendMessage's lock on it throws
        /// ArgumentNullException.
        /// </summary>
        private static CompCommClient _CompCommClient = null;

        /// <summary>
        /// Service connectivity flag
        /// </summary>
        public static bool _isConnected = false;

        private static Thread _ServiceThread = null;

        #endregion

        /// <summary>
        /// Sends a message to the service
        /// </summary>
        /// <param name="cmd">Command = UICommon.UIComm.UItasks</param>
        /// <param name="data">Optiona data</param>
        public static void sendMessage(int cmd, byte[] data)
        {


            SimpleLog.Log.Info("UITask: Sending {0}, data = {1}", (UICommunication.UIComm.UItasks)cmd, data != null ? data.Length : 0);
            lock (_CompCommClient)
            {

                _CompCommClient.SendMessage(cmd, data);
            }
        }

        /// <summary>
        /// Connects to the local service at DefaultValues.pipePort. After a successful connect it
        /// reads messages until Read returns false, enqueuing each one as a UIEvent. On disconnect
        /// it clears _isConnected and enqueues ClientDisConnected, so UITasks can show the
        /// connecting state. The outer loop retries with no delay of its own until ShuttingDown is
        /// set.
        /// </summary>
        private static void ServiceComm()
        {
            _CompCommClient = new CompCommClient();
            do
            {
                if (_CompCommClient.Connect("localhost", DefaultValues.pipePort, 2, 10000))
                {
                    SimpleLog.Log.Debug("UIClient Intercommunication: Connected to service");
                    _isConnected = true;
                    int type;
                    byte[] data;
                    bool res;
                    do
                    {
                        res = _CompCommClient.Read(out type, out data);
                        if (res)
                        {
                            // The raw int is cast straight to UItasks. A value with no named
                            // member matches no case in UITasks and is ignored there.
                            EvtQ.EnqEvent(new UIEvent((UItasks)type, data));
                        }
                    }
                    while (res);
                    // Get here when server disconnect 
                    _isConnected = false;
                    EvtQ.EnqEvent(new UIEvent(UItasks.ClientDisConnected, null));
                }
                SimpleLog.Log.Debug("UIClient Intercommunication: Connection failed");
            } while (!ShuttingDown);
            SimpleLog.Log.Debug("UIClient: stopping");
        }




        #region login

        /// <summary>
        /// This is the msg pump
        /// </summary>
        /// <param name="mf"></param>
        private static void UITasks(object mf)
        {
            bool loop = true;
            bool connected = false;
            bool login = false;
            PrinterDetails[] pDetails = null;
            // Invoke throws when the form has no window handle yet. That handle comes from
            // Application.Run on the GUIMain thread, which may still be starting.
            Thread.Sleep(1000);
            MainForm mainForm = mf as MainForm;

            // Runs on the UI thread. The 500 ms sleep blocks the pump briefly, then the form moves
            // from its off-screen spot to (100, 100) while still hidden.
            mainForm.Invoke(new MethodInvoker(() => {
                
                mainForm.doHide();
                mainForm.StartPosition = FormStartPosition.CenterScreen;
                Thread.Sleep(500);
                mainForm.Location = new Point(100, 100);
            }));

            do
            {
                try
                {
                    UIEvent evt = EvtQ.DeqEvent();
                    SimpleLog.Log.Debug("UITasks[{0}]: Received {1}, data = {2}", EvtQ.EventCount(), evt.type, evt.data != null ? evt.data.Length : 0);

                    // Without a live connection every event is dropped, including requests that
                    // would need the service. Only ClientDisConnected gets a visible reaction: a
                    // loading overlay saying the client is connecting.
                    if (!_CompCommClient.Connected())
                    {
                        // no connection, we can't handle any events here
                        SimpleLog.Log.Error("UITasks: No service connection, skipping event");

                        if(evt.type == UItasks.ClientDisConnected)
                        {
                            mainForm.loadingControl.showLoading(mainForm, "Connecting to service", false);

                        }

                        continue;
                    }



                    switch (evt.type)
                    {
                        
                        // Sends six requests in this order. Each reply comes back later as its own
                        // event through ServiceComm, so the order in which replies are handled
                        // depends on the service.
                        case UItasks.Init:
                            mainForm.loadingControl.showLoading(mainForm, "Fetching data", false);
                            sendMessage((int)UIComm.UItasks.GetConfigurationReq, null);
                            sendMessage((int)UIComm.UItasks.GetCaptionsInfoReq, null);
                            sendMessage((int)UIComm.UItasks.GetInstalledPrintersReq, null);
                            sendMessage((int)UIComm.UItasks.GetUserSettingsReq, null);
                            sendMessage((int)UIComm.UItasks.GetTenantIdReq, null);
                            sendMessage((int)UIComm.UItasks.GetPrinterReq, null);
                            break;
                        // Stored globally so DoLogin can put the tenant id into the authorisation
                        // URL.
                        case UItasks.GetTenantIdRsp:
                            {
                                String tenantId = Encoding.UTF8.GetString(evt.data);
                                DefaultValues.TenantID = tenantId;
                                break;
                            }
                        // Both the settings response and a settings indication replace Userinfo
                        // and apply its language. The window title shows the user name in
                        // parentheses after the fixed application name, or the fixed name alone
                        // when the name is empty. The client then sends Continue, sends directory
                        // information, and re-translates the form.
                        case UItasks.GetuserSettingsRsp:
                        case UItasks.SetUserSettingsInd:
                            {
                                string JSON = Encoding.UTF8.GetString(evt.data);
                                Userinfo = JsonConvert.DeserializeObject<UserInformation.UserInfo>(JSON);
                               
                                LanguageManager.SetSelectedLanguage(Userinfo.language);
                                string title = string.IsNullOrEmpty(Userinfo.name) ? "BelneZa" : "BelneZa (" + Userinfo.name + ")";
                                mainForm.Invoke(new MethodInvoker(() =>
                                {
                                    mainForm.Text = title;
                                }));
                                // the user is signed in: the service starts its workers and answers Continue
                                sendMessage((int)UItasks.Continue, null);
                                doGetAndSendAdsInfo();
                                mainForm.TranslateComponents();

                                break;
                            }
                            
                        // Sends the current Userinfo to the service as JSON, for example after the
                        // popup or settings have changed it.
                        case UItasks.SetUserSettings:
                            {
                                string JSON = JsonConvert.SerializeObject(Userinfo);
                                sendMessage((int)UItasks.SetUserSettingsInd, Encoding.UTF8.GetBytes(JSON));
                                break;
                            }
                        // Persists the configuration. ConfigureSetup later reads it back through
                        // ConfigInfoUtils.getConfiguration.
                        case UItasks.GetConfigurationRsp:
                            {
                                string JSON = Encoding.UTF8.GetString(evt.data);
                                ConfigInfoUtils.WriteConfigInfo(JSON);
                                break;
                            }
                        case UItasks.GetCaptionsInfoRsp:
                            {
                                string JSON = Encoding.UTF8.GetString(evt.data);
                                CaptionInfoUtils.WriteCaptionInfo(JSON, false);

                                // ConfigureSetup reads the stored configuration, so it relies on
                                // the configuration response having been handled before the
                                // captions response.
                                ConfigureSetup(mainForm);

                                break;
                            }
                        // Stores the printer catalogue. If the loading overlay or the no-printers
                        // panel is still showing, a StartInstall is queued so the waiting screen
                        // moves on.
                        case UItasks.GetPrinterRsp:
                            {
                                bool needInstall = false;
                                string JSON = Encoding.UTF8.GetString(evt.data);
                                PrinterInfoUtils.StorePrinters(JSON);
                                needInstall = mainForm.loadingControl.Visible || mainForm.installControl.panelNoPrinters.Visible;
                                if (needInstall)
                                {
                                    EvtQ.EnqEvent(new UIEvent(UItasks.StartInstall, null));
                                }
                                break;
                            }
                        // A configuration change only triggers a fresh request. The reply is
                        // handled by GetConfigurationRsp.
                        case UItasks.ConfigurationChanged:
                            {
                                sendMessage((int)UItasks.GetConfigurationReq, null);
                                break;
                            }
                        // A printer change refreshes both the installed list and the catalogue.
                        case UItasks.PrintersChanged:
                            {
                                sendMessage((int)UItasks.GetInstalledPrintersReq, null);
                                sendMessage((int)UItasks.GetPrinterReq, null);
                                break;
                            }
                        // Marks a login as pending and opens the login page. While it is pending,
                        // StartInstall re-queues LoginReq instead of installing.
                        case UItasks.LoginReq:
                            login = true;
                            DoLogin(mainForm);
                            break;
                        // Login finished: the form is reset and hidden, a loading overlay is
                        // shown, and the pending flag is cleared so later install requests
                        // proceed.
                        case UItasks.LoginContinue:

                            mainForm.Invoke(new MethodInvoker(delegate
                            {
                                mainForm.resetDlgs(true);
                                mainForm.doHide();
                            }));
                            mainForm.loadingControl.showLoading(mainForm, "Fetching data", false);
                            login = false;

                            break;

                        // The service has answered the Continue sent after the user settings
                        // arrived. From now on install requests are served, and the
                        // installed-printer list is refreshed.
                        case UItasks.Continue:

                            // Install...done
                            connected = true;
                            sendMessage((int)UIComm.UItasks.GetInstalledPrintersReq, null);

                            break;
                        // Deletes the watched registry entry, then picks one of three outcomes. A
                        // pending login reopens the login page. Not yet connected shows the
                        // loading overlay. Once connected, StartInstallPrinter builds the printer
                        // offer and plain StartInstall just resets and hides the form.
                        case UIComm.UItasks.StartInstall:
                        case UIComm.UItasks.StartInstallPrinter:
                            {


                                Program.doDelRegistry();
                                if (login)
                                {
                                    EvtQ.EnqEvent(new UIEvent(UItasks.LoginReq, null));
                                }
                                else
                                {
                                    if (!connected)
                                    {
                                        mainForm.loadingControl.showLoading(mainForm, "Fetching data", true);
                                    }
                                    else
                                    {
                                        if (evt.type == UItasks.StartInstallPrinter)
                                        {
                                            PrepareInstallation(mainForm);
                                        }
                                        else
                                        {
                                            mainForm.Invoke(new MethodInvoker(delegate
                                            {
                                                mainForm.resetDlgs(true);
                                                mainForm.doHide();
                                            }));
                                        }
                                    }
                                }
                                break;
                            }


                        // Rebuilds installDetails from the service's list, wrapping each entry
                        // with the flag false. A payload of JSON null would make the foreach
                        // throw, which the outer catch logs.
                        case UItasks.GetInstalledPrintersRsp:
                            {
                                string JSON = Encoding.UTF8.GetString(evt.data);
                                PrinterInfo[] atInstalledPrinters = JsonConvert.DeserializeObject<PrinterInfo[]>(JSON);
                                List<PrinterDetails> details = new List<PrinterDetails>();
                                foreach (PrinterInfo pi in atInstalledPrinters)
                                {
                                    details.Add(new PrinterDetails(pi, false));
                                }
                                installDetails = details.ToArray();
                                break;
                            }


                        // Hides the form, echoes DoneInstall to the service, and then asks again
                        // for the installed printers so installDetails reflects the new state.
                        case UItasks.DoneInstall:
                            mainForm.Invoke(new MethodInvoker(delegate
                            {
                                mainForm.resetDlgs(true);
                                mainForm.doHide();
                            }));
                            sendMessage((int)UItasks.DoneInstall, null);
                            sendMessage((int)UIComm.UItasks.GetInstalledPrintersReq, null);
                            break;


                        // The progress bar is set on the UI thread. ProgressBar.Value throws for a
                        // value outside Minimum..Maximum, and Invoke rethrows that here, where the
                        // outer catch logs it.
                        case UItasks.InstallProgress:
                            {
                                Progress prog = JsonConvert.DeserializeObject<Progress>(Encoding.UTF8.GetString(evt.data));
                                mainForm.Invoke(new MethodInvoker(delegate
                                {
                                    mainForm.installControl.prbStatus.Value = prog.StatusValue;

                                }));

                                break;
                            }
                        // Passes the service's result list to the install control for display.
                        case UItasks.InstallDone:
                            {
                                string JSON = Encoding.UTF8.GetString(evt.data);
                                pDetails = JsonConvert.DeserializeObject<PrinterDetails[]>(JSON);
                                mainForm.installControl.InstallationDone(mainForm, pDetails);
                                break;
                            }
                        // Reads the version of a sibling executable in the application directory
                        // and falls back to this executable when that read throws. It shows the
                        // version in a balloon tip, waits 5 s, then ends the loop so the restart
                        // code below runs.
                        case UItasks.StartNewVersion:
                            {
                                string fileName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "DorbeDex.exe");
                                FileVersionInfo version;
                                try
                                {
                                    version = FileVersionInfo.GetVersionInfo(fileName);
                                }
                                catch (Exception ex)
                                {
                                    SimpleLog.Log.Debug("startNewVersion: path: {0}, ex: {1}",fileName, ex.Message); // if we have updated the client, we need to use it.
                                    version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                                }
                                // Trailing spaces are trimmed from the version text before it is
                                // logged and shown.
                                string ver = version.FileVersion.TrimEnd(new char[] { ' ' });
                                SimpleLog.Log.Info("UI: StartNewVersion: Version: {0}", ver);
                                mainForm.Invoke(new MethodInvoker(delegate
                                {
                                    mainForm.notifyIcon1.ShowBalloonTip(2000, "BelneZa", _("UpdateVersionExplanation", ver), ToolTipIcon.Info);
                                }));
                                System.Threading.Thread.Sleep(5000);  // Let the new version run for some time so that we dont start if for every single change in the host we install
                                loop = false;
                                break;
                            }
                        // The balloon title depends on the payload. Print-later with no printer
                        // gives PrintAnywhere, print-later with a printer gives PrintLater, and
                        // otherwise PrintDirectlyTo is formatted with the printer name. The job
                        // name is the balloon text.
                        case UItasks.NewPrintjobNotification:
                            {
                                NotifyPrint np = JsonConvert.DeserializeObject<NotifyPrint>(Encoding.UTF8.GetString(evt.data));
                                mainForm.Invoke(new MethodInvoker(delegate
                                {
                                    mainForm.notifyIcon1.ShowBalloonTip(2000, np.printLater ? (string.IsNullOrEmpty(np.printer) ? _("PrintAnywhere") : _("PrintLater")) : _("PrintDirectlyTo",np.printer), np.jobName, ToolTipIcon.Info);
                                }));

                                break;
                            }

                        // If the payload cannot be parsed, the error is logged and a default
                        // printLaterReq is used, so the popup still opens with empty job and
                        // session values. The popup starts from the user's current printLater
                        // choice.
                        case UItasks.AskForPrintMethod:
                            {
                                printLaterReq req = new printLaterReq();
                                try
                                {
                                    req = JsonConvert.DeserializeObject<printLaterReq>(Encoding.UTF8.GetString(evt.data));
                                }
                                catch (Exception ex )
                                {
                                    SimpleLog.Log.Error("UI: AskforPrintMethod, ex: {0}", ex.Message);
                                }

                                popUp popup = new popUp();

                                mainForm.Invoke(new MethodInvoker(delegate
                                {
                                    popup.popUpLoad(Userinfo.printLater, req.jobName, req.sess);
                                    popup.Visible = true;
                                    popup.Show();
                                }));

                                break;
                            }
                        // The popup's answer is forwarded to the service unchanged.
                        case UItasks.AskForPrintMethodDone:
                            {
                                sendMessage((int)evt.type, evt.data);
                                break;
                            }
                        case UItasks.StatusReq:
                            {
                                sendMessage((int)UItasks.StatusReq, null);
                                break;
                            }
                        // The service's statistics JSON is shown on the status control.
                        case UItasks.StatusRsp:
                            {
                                doShowStatistics(mainForm, Encoding.UTF8.GetString(evt.data));
                                break;
                            }
                        // The payload names the log file passed to Rotate.
                        case UItasks.SwapLogFiles:
                            {
                                SimpleLog.Log.Rotate(Encoding.UTF8.GetString(evt.data));
                                break;
                            }

                    }
                }
                catch (Exception ex)
                {
                    SimpleLog.Log.Error("UI: Exception main pump", ex);
                }
            } while (loop);

            // Reached only after StartNewVersion. It raises ShuttingDown, starts a new copy of
            // this executable, and kills every process with this process name except the new one.
            // That includes the current process, so Application.Exit runs only if the own Kill
            // fails.
            SimpleLog.Log.Debug("UIClient: task messages stopping");
            ShuttingDown = true;

            SimpleLog.Log.Info("UI: UpgradeManager: Spawning new process. File: {0}", System.Windows.Forms.Application.ExecutablePath);
            Process newProcess = Process.Start(System.Windows.Forms.Application.ExecutablePath);
            SimpleLog.Log.Info("UI: UpgradeManager: New process ID is {0}", newProcess.Id);

            IEnumerable<Process> processes = from p in Process.GetProcesses()
                                             where p.ProcessName.Equals(Process.GetCurrentProcess().ProcessName)
                                             select p;
            if (processes.Count() > 0)
            {
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.Id != newProcess.Id)
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                        SimpleLog.Log.Error("UI: Not able to terminate process {0}", process.Id);
                    }
                }
            }

            Application.Exit();
        }

        /// <summary>
        /// Chooses the UI language in this order: a language saved in Userinfo; otherwise, with
        /// defaultlanguage "auto", an exact OS culture match, then a two-letter prefix match, then
        /// "en"; otherwise the configured default. Example: OS culture "de-AT" with only "de"
        /// captions fails the exact match, and "de" starts with "de", so "de" is selected. The
        /// exact match ignores case, while the prefix match uses StartsWith with the current
        /// culture.
        /// </summary>
        private static void ConfigureSetup(MainForm mainForm)
        {
            if (!String.IsNullOrEmpty(Userinfo.language)) // If we have saved a language somewhere, then we use this language always for this user
            {
                LanguageManager.SetSelectedLanguage(Userinfo.language);
            }
            else
            {
                if (ConfigInfoUtils.getConfiguration().defaultlanguage == "auto") // If we use auto language
                {
                    SimpleLog.Log.Info("Detecting system language");
                    string OSLang = CultureInfo.CurrentCulture.Name;
                    if (CaptionInfoUtils.translations.Captions.Any(t => t.LanguageCode.Equals(OSLang, StringComparison.OrdinalIgnoreCase))) // Check for full match
                    {
                        LanguageManager.SetSelectedLanguage(OSLang);
                    }
                    else
                    {
                        // Substring(0, 2) throws when the culture name is shorter than two
                        // characters, as with the invariant culture's empty name. The exception
                        // reaches UITasks' catch, and the steps below are skipped.
                        if (CaptionInfoUtils.translations.Captions.Any(t => t.LanguageCode.StartsWith(OSLang.Substring(0, 2)))) // Check for partial match
                        {
                            LanguageManager.SetSelectedLanguage(OSLang.Substring(0, 2));
                        }
                        else // use fallback
                        {
                            LanguageManager.SetSelectedLanguage("en");
                        }
                    }
                }
                else
                {
                    SimpleLog.Log.Info("Default language selected, skipping language detection");
                    LanguageManager.SetSelectedLanguage(ConfigInfoUtils.getConfiguration().defaultlanguage);
                }
                // The detected language is kept in Userinfo, so later calls take the first branch.
                // It is not sent to the service here.
                Userinfo.language = LanguageManager.GetSelectedLanguage();
            }

            // A configured logo is decoded from base64 on this thread and then set on the install
            // control through Invoke.
            if (!String.IsNullOrEmpty(ConfigInfoUtils.getConfiguration().logo))
            {
                SimpleLog.Log.Info("Loading logo from base64 string in limited setup");
                Image logo = InstallerUtilities.Base64ToImage(ConfigInfoUtils.getConfiguration().logo);
                mainForm.Invoke(new MethodInvoker(delegate
                {
                    mainForm.installControl.pbxLogo.BackgroundImage = logo;
                }));
            }

            SimpleLog.Log.Info("Applying translations to GUI");
            mainForm.TranslateComponents();
            // When the configuration forces it, the configured print-later value overrides the
            // user's own choice.
            if(ConfigInfoUtils.getConfiguration().forcePrintLater) // If flag is set to force printlater mode
            {
                Userinfo.printLater = ConfigInfoUtils.getConfiguration().enablePrintLater; // Set the printlater value to the value in the configuration
            }
        }

        // Open the browser page and wait for login
        private static void DoLogin(MainForm mainForm)
        {


            string auth = string.Format(DefaultValues.AuthURL,
                DefaultValues.authPort,
                DefaultValues.TenantID
                );

            string clientId = "<client-id>";
            string clientSecret = "<client-secret>";
            string state = DefaultValues.CurrentSessName;


            string callbackUri = "http://localhost:21339/oauth/authorize"; // Default value

            string parameters = "?response_type=code"
                  + "&client_id=" + clientId
                  + "&client_secret=" + clientSecret
                  + "&state=" + state
                  + "&redirect_uri=" + callbackUri;


            auth += parameters;


            mainForm.Invoke(new MethodInvoker(delegate
            {
                mainForm.resetDlgs(false);
                mainForm.TopMost = true;  // MAKE POPUP on NOTIFY ICON
                mainForm.web.webBrowser.Navigate(auth);
                mainForm.Show();
                mainForm.web.Show();
            }));
        }
        #endregion




        #region Common callback functions


        /// <summary>
        /// Deserialises the service's statistics and passes them to the status control.
        /// </summary>
        private static void doShowStatistics(MainForm mainForm, string JSON)
        {
            StatMgrInfo stat = new StatMgrInfo();



            stat = JsonConvert.DeserializeObject<StatMgrInfo>(JSON);

            mainForm.Status.showStatistics(mainForm, stat);
        }

        /// <summary>
        /// Returns each driver-info entry of the printer that has at least one driver listing the
        /// given language. The inner break adds an entry once even when several of its drivers
        /// match. Entries with null Drivers or null language lists are skipped.
        /// </summary>
        private static List<PrinterDriverInfo> getLanguageMatch(PrinterInfo prt, string lang)
        {
            List<PrinterDriverInfo> drvrnews = new List<PrinterDriverInfo>();

            foreach (PrinterDriverInfo pdi in prt.driverInfo)
            {
                if (pdi.Drivers != null)
                {
                    foreach (DriverInfo di in pdi.Drivers)
                    {
                        if (di.languages != null && di.languages.Any(l => l == lang))
                        {
                            drvrnews.Add(pdi);
                            break;
                        }
                    }
                }
            }
            return drvrnews;
        }



        /// <summary>
        /// Builds the printer offer for one operating system. For each catalogue printer, the first
        /// driver-info entry whose operatingSystem equals the given string is kept: the printer is
        /// cloned and the clone's driver list holds only that entry. Printers with no match are
        /// left out. Example: a printer with driver entries for two systems, asked for the second,
        /// yields a clone carrying only the second entry.
        /// </summary>
        private static List<PrinterInfo> getOSMatch(string OS)
        {
            SimpleLog.Log.Info("getOSMatch: Total amount of printers: {0}", PrinterInfoUtils.getPrinters().Count);
            List<PrinterInfo> printers = new List<PrinterInfo>();

            foreach (PrinterInfo prt in PrinterInfoUtils.getPrinters())
            {
                foreach (PrinterDriverInfo pdi in prt.driverInfo)
                {
                    if (pdi.operatingSystem.Equals(OS))  // Match
                    {
                        PrinterInfo pi = (PrinterInfo)prt.Clone(); // Clone the entry, and add only the matching OS driver
                        pi.driverInfo.Clear();
                        pi.driverInfo.Add(pdi);
                        printers.Add(pi);
                        break;
                    }
                }
            }

            SimpleLog.Log.Info("getOSMatch: Printers for this OS: {0}", printers.Count);
            return printers;

        }

        /// <summary>
        /// Filters the catalogue for the install view. It keeps the OS-matching drivers, drops
        /// inactive printers for non-admin users, and removes printers whose signId is already in
        /// installDetails. While installDetails is still null, nothing is removed at that last
        /// step.
        /// </summary>
        private static void PrepareInstallation(MainForm mainForm)
        {
            string OSVer = Win32Utils.GetOSVersion();
            List<PrinterInfo> printers = getOSMatch(OSVer);

            SimpleLog.Log.Info("PrepareInstallation: Found {0} printers for this OS!", printers.Count);
            if (!Userinfo.isAdmin)
            {
                SimpleLog.Log.Info("User is not admin");
                printers.RemoveAll(p => p.active.Equals(false));
            }
            // the printers installed on this machine are not offered again
            printers.RemoveAll(p => installDetails != null && installDetails.Any(d => d.signId == p.signId));
            SimpleLog.Log.Info("PrepareInstallation: {0} printers are accessible for this user", printers.Count);
            mainForm.installControl.doPrinters(mainForm,printers);
        }

        /// <summary>
        /// Gathers the machine's workgroup or domain name through WMI Win32_ComputerSystem. For
        /// domain members it also reads naming context, server, DNS and LDAP service names from
        /// LDAP RootDSE. The service always receives a list with exactly one AdsInfo, even when WMI
        /// or the directory lookup fails, in which case the fields stay at their defaults.
        /// </summary>
        private static void doGetAndSendAdsInfo()
        {
            
            List<AdsInfo> adsInfo = new List<AdsInfo>();
            AdsInfo adsInf = new AdsInfo();


            // Get AD info from belneza
            SelectQuery query = null;
            try
            {
                query = new SelectQuery("Win32_ComputerSystem");
            }
            catch (Exception ex) // no WMI (Mono)
            {
                SimpleLog.Log.Error("GetAdInfo: WMI lookup exception", ex);
            }

            if (query != null)
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                foreach (ManagementObject computerSystem in searcher.Get())
                {
                    // See if we are not part of a domain. A workgroup seems to ALWAYS return false for this property
                    // Net effect of this is that we determine the domain name had was workgroup/domain name
                    // If it is a domain, we log the domain controller(s).
                    if (!(bool)computerSystem["partofdomain"])
                    {
                        // For a machine outside a domain, the workgroup name goes into domainName.
                        adsInf.domainName = computerSystem["workgroup"].ToString();
                        SimpleLog.Log.Debug("Workgroup: {0} ", adsInf.domainName);
                    }
                    else
                    {
                        adsInf.domainName = computerSystem["domain"].ToString();
                        SimpleLog.Log.Debug("Domain: {0} ", adsInf.domainName);
                        // See if we are in a domain, if we are, then fetch the default context and the list of domain controllers.
                        DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                        try
                        {
                            if (rootDSE != null)
                            {
                                // Each attribute is copied only when present, so missing
                                // attributes leave those fields unset.
                                if (rootDSE.Properties["defaultNamingContext"].Value != null)
                                {
                                    adsInf.context = rootDSE.Properties["defaultNamingContext"].Value.ToString();
                                }
                                if (rootDSE.Properties["serverName"].Value != null)
                                {
                                    adsInf.serverName = rootDSE.Properties["serverName"].Value.ToString();
                                }
                                if (rootDSE.Properties["dnsHostName"].Value != null)
                                {
                                    adsInf.DNSName = rootDSE.Properties["dnsHostName"].Value.ToString();
                                }
                                if (rootDSE.Properties["ldapServiceName"].Value != null)
                                {
                                    adsInf.LDAPService = rootDSE.Properties["ldapServiceName"].Value.ToString();
                                }

                                SimpleLog.Log.Debug("   Default naming context: " + adsInf.context);
                                SimpleLog.Log.Debug("   DNS host name: " + adsInf.DNSName);
                                SimpleLog.Log.Debug("   LDAP Service name: " + adsInf.LDAPService);
                                SimpleLog.Log.Debug("   Server name: " + adsInf.serverName);
                            }
                            else
                            {
                                SimpleLog.Log.Error("GetAdInfo: AD lookup, root = null");
                            }
                        }
                        catch (Exception ex)
                        {
                            SimpleLog.Log.Error("GetAdInfo: AD lookup exception", ex);
                        }
                    }
                }
            adsInfo.Add(adsInf);

            {
                string JSON = JsonConvert.SerializeObject(adsInfo);

                sendMessage((int)UIComm.UItasks.SetAdsInformationInd, Encoding.UTF8.GetBytes(JSON));
            }
        }

        /// <summary>
        /// Translation helper: looks up the key in the selected language and passes the format
        /// arguments along.
        /// </summary>
        private static string _(string key, params string[] args)
        {
            return LanguageManager.GetTranslation(key, args);
        }
        #endregion
    }
}
