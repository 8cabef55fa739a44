/*
 * Runs a dedicated worker thread that drains a queue of UI events and reacts to each one. Events
 * come from the service connection and from this class's own timers. Reactions include updating
 * the Avalonia data contexts, opening auxiliary windows, launching browser sign-ins, and
 * forwarding messages to the service. Start probes for an Azure primary refresh token on Windows,
 * then spawns the thread. UITasks waits for the GUI, wires two timers, and loops on the queue
 * until a stop request or thread interrupt ends it. The user info, the client state bits and the
 * open auxiliary windows are shared between this thread and code run through
 * Dispatcher.UIThread.Invoke. Invoke blocks the loop until the UI thread has run the delegate.
 * Some other data-context properties are set directly from the worker thread.
 */
using Avalonia.Input.TextInput;
using StateController;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;

namespace BelneZa
{
    /// <summary>
    /// Owns one event-loop thread at a time. All mutable fields below are read and written mainly
    /// by that thread, by timer callbacks that only enqueue events, and by delegates marshalled to
    /// the UI thread.
    /// </summary>
    class UITaskThread
    {
        #region Private Data
        /// <summary>
        /// Null whenever no loop is running. Start and Stop test it to decide whether a previous
        /// thread must be shut down first.
        /// </summary>
        private Thread _UITaskThread = null;
        /// <summary>
        /// Signals the loop to finish. Start resets it, and Stop or a caught
        /// ThreadInterruptedException sets it. The do-while condition checks it after every handled
        /// or skipped event.
        /// </summary>
        ManualResetEventSlim _UITaskThreadStopRequest = new ManualResetEventSlim(false);
        /// <summary>
        /// One-shot timeout for the silent Azure and kiosk sign-ins. Those paths set a 30-second
        /// interval and start it. When it elapses it only enqueues LoginTimeout, and
        /// DoLoginContinue stops it once the sign-in completes.
        /// </summary>
        System.Timers.Timer loginTimer = new System.Timers.Timer();
        /// <summary>
        /// Repeating one-minute timer whose handler enqueues a certificate-trust check on macOS
        /// only. On other platforms its ticks do nothing.
        /// </summary>
        System.Timers.Timer checkServerCertificateTrustTimer = new System.Timers.Timer();
        /// <summary>
        /// Computed once per Start and read by DoLogin, DoLoginContinue and the diagnostics window.
        /// It stays false on non-Windows platforms unless the probe is never run.
        /// </summary>
        bool azurePrtAvailable = false;
        /// <summary>
        /// Time of the last certificate-trust notification. Null means the user has not been asked
        /// since this object was created, so the first untrusted check always notifies.
        /// </summary>
        protected DateTime? lastAskTrustNotificationTime = null;
        /// <summary>
        /// Single client state from the most recent StateUpdated event. ShowInstallPage switches on
        /// it to pick the second line of the no-printers text.
        /// </summary>
        private stateManager.stateValue state;
        /// <summary>
        /// Bitmask where bit n is set when the stateValue with numeric value n applies.
        /// UpdateUIByClientState tests the cloudOffline and accessBlocked bits to choose icon and
        /// title.
        /// </summary>
        private int stateValues;
        /// <summary>
        /// Current user as last received from the service. User and SetUser replace the whole
        /// object, control actions mutate single flags, and the result is serialized back to the
        /// service after each control action.
        /// </summary>
        private UserInformation.UserInfo Userinfo = new UserInformation.UserInfo();

        /// <summary>
        /// The comparer handed to the queue reports two events as matching only when both are
        /// repopulateQueues. Any other pair is treated as distinct.
        /// </summary>
        InstallerUtils.EventQueue<UICommunication.UIComm.UIEvent> EvtQ = new InstallerUtils.EventQueue<UICommunication.UIComm.UIEvent>(EventComparer);
        #endregion

        #region Start and Stop UI Task Thread
        /// <summary>
        /// Restarting is allowed: an existing thread is stopped and joined first, so at most one
        /// loop started here runs at a time. The Azure probe runs synchronously on the caller's
        /// thread before the loop starts, so azurePrtAvailable is settled before any login event is
        /// handled.
        /// </summary>
        public void Start()
        {
            if (_UITaskThread != null)
            {
                Stop();
            }

            azurePrtAvailable = false;
            if (OperatingSystem.IsWindows())
            {
                azurePrtAvailable = TestAzurePrt();
            }

            // The stop event may still be set from the previous Stop or interrupt. Without this
            // reset the new loop would exit after its first event.
            _UITaskThreadStopRequest.Reset();
            _UITaskThread = new Thread(UITasks);
            _UITaskThread.Name = "UI Tasks Thread";
            // UITasks ignores its parameter, so null is passed.
            _UITaskThread.Start(null);
        }

        /// <summary>
        /// Both signals are needed. The set flag ends the loop at its next condition check, and
        /// Interrupt wakes the thread if it is blocked in a managed wait such as the startup
        /// Thread.Sleep. The resulting ThreadInterruptedException is caught inside the loop.
        /// </summary>
        public void Stop()
        {
            if (_UITaskThread != null)
            {
                SimpleLog.Log.Debug("Stopping UITasks thread");
                _UITaskThreadStopRequest.Set();
                _UITaskThread.Interrupt();
                
                // The wait for the thread is bounded to 5 seconds. Whether or not it finished, the
                // reference is cleared below so a later Start always creates a fresh thread.
                if (!_UITaskThread.Join(5000))
                {
                    SimpleLog.Log.Warning("Timed out waiting for the UITasks Thread to stop!");
                }
                else
                {
                    SimpleLog.Log.Debug("UITasks Thread Stopped");
                }

                _UITaskThread = null;
            }
        }

        /// <summary>
        /// Public entry point for other code, such as windows and the service connection, to post
        /// events to this loop. The onlyOneInstance flag is passed straight through to the queue
        /// together with the comparer given at construction.
        /// </summary>
        public void EnqEvent(UICommunication.UIComm.UIEvent evt ,bool onlyOneInstance)
        {
            EvtQ.EnqEvent(evt, onlyOneInstance);
        }
        /// <summary>
        /// Example: a new and an old repopulateQueues event give true. Two StateUpdated events give
        /// false, as does a repopulateQueues paired with anything else.
        /// </summary>
        private static bool EventComparer(UICommunication.UIComm.UIEvent newEvent, UICommunication.UIComm.UIEvent oldEvent)
        {
            if ((newEvent.type == oldEvent.type) && (newEvent.type == UICommunication.UIComm.UItasks.repopulateQueues))
            {
                return true;
            }

            return false;
        }
        #endregion
        #region Azure Checks
        /// <summary>
        /// A configuration override short-circuits to true. Otherwise the probe runs only when the
        /// OS version string contains one of the listed tokens. It runs "cmd /C dsregcmd /status"
        /// hidden with stdout redirected and scans lines until the first one containing
        /// "AzureAdPrt". The result is true only if that same line also contains "YES". Other OS
        /// versions, start failures and exceptions all yield false.
        /// </summary>
        private static bool TestAzurePrt()
        {
            bool PrtFound = false;

            if (ZalneRen.DefaultValues.getForceAzure())
            {
                PrtFound = true;
                SimpleLog.Log.Info("Azure: Token available (force) = true");
                return PrtFound;
            }

            string os = NetworkUtils.Win32Utils.GetOSVersion();

            if (os.Contains("WIN_10") || os.Contains("WIN_11") || os.Contains("WIN_2016") || os.Contains("WIN_2019") || os.Contains("WIN_2022"))
            {
                try
                {
                    string fileName = "cmd";
                    string args = "/C dsregcmd /status";
                    // The using block disposes the Process object. There is no WaitForExit:
                    // reading ends at end-of-stream or at the first matching line.
                    using (Process p = new Process())
                    {
                        p.StartInfo = new ProcessStartInfo(fileName, args);
                        p.StartInfo.RedirectStandardOutput = true;
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;

                        bool started = false;
                        // A start failure is logged here and leaves started false, so the else
                        // branch below records that no output was read.
                        try { started = p.Start(); } catch (Exception e)
                        {
                            SimpleLog.Log.Error("Azure: not able to start DSREGCMD, ex: {0}", e.Message);
                        }

                        if (started)
                        {
                            SimpleLog.Log.Debug("Azure: program running, start reading the output");
                            string? output;
                            int lineProc = 0;
                            while ((output = p.StandardOutput.ReadLine()) != null)
                            {
                                lineProc++;
                                // Example: a line "AzureAdPrt : YES" sets the flag and stops
                                // reading. A line "AzureAdPrt : NO" stops reading with the flag
                                // still false, so later lines are never examined.
                                if (output.Contains("AzureAdPrt"))
                                {
                                    if (output.Contains("YES"))
                                    {
                                        PrtFound = true;
                                    }
                                    break;
                                }
                            }

                            SimpleLog.Log.Debug("Azure: program running, read {0} lines", lineProc);
                        }
                        else
                        {
                            SimpleLog.Log.Debug("Azure: program not running");
                            PrtFound = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("Azure (e): not able to start DSREGCMD, ex: {0}", e.Message);
                }
                finally
                {
                    SimpleLog.Log.Info("Azure: Token available = {0}", PrtFound.ToString());
                }
            }

            return PrtFound;
        }
        #endregion
        #region Private Routines
        /// <summary>
        /// Body of the worker thread. The local flags live only for this run. isHiddenForInstall is
        /// set by HideUIAfterInstall and steers the install-page cases. loginBlockRegistration is
        /// set by login requests and cleared by DoQuit and ContinueLogin; while it is set,
        /// preparePrinterInstallInterface is turned into a login request.
        /// </summary>
        void UITasks(object parm)
        {
            bool runningVDI = false;
            bool isHiddenForInstall = false;
            bool loginBlockRegistration = false;
            
            SimpleLog.Log.Debug("UITasks: Waiting for GUI to be created");
            // Polls every 10 ms and adds 10 per pass, so it gives up after about 1000 passes
            // (roughly 10 seconds). The loop continues even if the GUI never appeared; only the
            // initial hide is skipped.
            for (int waitCount = 0; (Program.IsGUICreated() == false) && (waitCount < 10000); waitCount += 10)
            {
                Thread.Sleep(10);
            }

            if (Program.IsGUICreated() == true)
            {
                SimpleLog.Log.Debug("UITasks: Initial hide of main window");
                Program.CurrMainWindow.SetVisibility(false);
            }

            SimpleLog.Log.Debug("UITasks: Doing initial setup");
            // Cached captions from an earlier run are applied right away. With none cached, labels
            // stay as they are until a CaptionInfo event arrives.
            if (!String.IsNullOrEmpty(CaptionInformation.CaptionInfoUtils.ReadCaptionInfo()))
            {
                TranslateComponents();
            }

            // AutoReset false makes the login timer fire once per Start call. The handlers are
            // added here and removed when the loop exits, so a restarted thread does not stack
            // duplicate handlers.
            loginTimer.AutoReset = false;
            loginTimer.Elapsed += LoginTimerEvent;
            checkServerCertificateTrustTimer.Elapsed += ServerCertCheckTimerEvent;
            // One-minute interval. System.Timers.Timer repeats by default, so the check recurs for
            // the life of the loop.
            checkServerCertificateTrustTimer.Interval = 60 * 1000;
            checkServerCertificateTrustTimer.Start();

            // Do an initial handling with the UI in default state
            ShowLoading("ConnectingToService", "Torrario");
            // The status tab text comes from the ShowLoading call just above. If the service is
            // not yet connected, this call also switches the icon and menu to the connecting-state
            // layout.
            UpdateUIByClientState();

            SimpleLog.Log.Debug("UITasks: Entering main event loop");
            do
            {
                try
                {
                    UICommunication.UIComm.UIEvent evt = EvtQ.DeqEvent();
                    // The log shows the remaining queue length and the payload size, with 0 for a
                    // null payload.
                    SimpleLog.Log.Debug("UITasks[{0}]: Received {1}, data = {2}", EvtQ.EventCount(), evt.type, evt.data != null ? evt.data.Length : 0);
                    //  Skip event if there is no connection to service
                    if (!Program.IsConnectedToService())
                    {
                        if (evt.type == UICommunication.UIComm.UItasks.ServiceDisconnected)
                        {
                            ShowLoading("ConnectingToService", "Torrario");
                            UpdateUIByClientState();
                        }

                        SimpleLog.Log.Error("UITasks: No service connection, skipping event");
                        continue;
                    }

                    // Only the LoginReq case changes this. It decides whether DoLogin may try the
                    // silent Azure route.
                    Boolean forceUI = false;
                    switch (evt.type)
                    {
                        case UICommunication.UIComm.UItasks.Environment:
                            // The payload is only logged. The default URLs are re-read from the
                            // registry path held by ZalneRen.DefaultValues.
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String env = Encoding.UTF8.GetString(evt.data);
                                SimpleLog.Log.Info("UITasks: Environment: {0}", env);
                                ZalneRen.DefaultValues.getAndSetDefaultURLs(ZalneRen.DefaultValues.RegCurrPath);
                            }
                            break;

                        case UICommunication.UIComm.UItasks.DoQuit:
                            // Shows a fetching message, then sends a fixed series of requests to
                            // the service, with the replies arriving later as separate events.
                            // Clearing loginBlockRegistration lets the next
                            // preparePrinterInstallInterface build the install list instead of
                            // re-triggering a login.
                            ShowLoading("FetchingData", null);
                            sendMessage(UICommunication.UIComm.UItasks.getClient);
                            sendMessage(UICommunication.UIComm.UItasks.DoQuit);
                            sendMessage(UICommunication.UIComm.UItasks.getUser);
                            sendMessage(UICommunication.UIComm.UItasks.QueueSubmitURL);
                            sendMessage(UICommunication.UIComm.UItasks.getPrinters);
                            sendMessage(UICommunication.UIComm.UItasks.PrinterStatus);
                            sendMessage(UICommunication.UIComm.UItasks.HideUIAfterInstall);
                            loginBlockRegistration = false;
                            break;

                        case UICommunication.UIComm.UItasks.TenantID:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                // An empty or missing tenant ID makes the next LoginReq take the
                                // hub route instead of DoLogin.
                                ZalneRen.DefaultValues.TenantID = Encoding.UTF8.GetString(evt.data);
                            }
                            break;

                        case UICommunication.UIComm.UItasks.AuthCbURL:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                // This callback URL becomes the redirect target in all three
                                // sign-in URL builders below.
                                ZalneRen.DefaultValues.BelneZaAuthCbURL = Encoding.UTF8.GetString(evt.data);
                                SimpleLog.Log.Info("UITasks: AuthCbUrl: {0}", ZalneRen.DefaultValues.BelneZaAuthCbURL);
                            }

                            break;

                        case UICommunication.UIComm.UItasks.PersistReceive:
                            // The raw payload is handed on as is, including a null or empty array.
                            InstallerUtils.PersistentRegistry.clientReceive(evt.data);
                            break;

                        case UICommunication.UIComm.UItasks.User:
                        case UICommunication.UIComm.UItasks.SetUser:
                            // An empty payload leaves the current user untouched. Otherwise the
                            // user is replaced, then updated in a set order. The secure-printing
                            // rule runs first, then the language is selected before
                            // TranslateComponents so the labels come out in the user's language.
                            // Window and tray titles follow, then ADS data is sent back and the
                            // three toggles and the menu are refreshed.
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String userJson = System.Text.Encoding.UTF8.GetString(evt.data);
                                Userinfo = Newtonsoft.Json.JsonConvert.DeserializeObject<UserInformation.UserInfo>(userJson);

                                // Automatically enable print later if configuration mandates it (i.e. it's potentially sensitive print data in the user's list of groups)
                                if (ConfigurationUtils.ConfigInfoUtils.getMustPrintSecurely(Userinfo.groups))
                                {
                                    // For users in groups that must print securely, the
                                    // print-later flag is forced to the tenant's enablePrintLater
                                    // setting, whatever value the service sent.
                                    Userinfo.printLater = ConfigurationUtils.ConfigInfoUtils.getConfiguration().enablePrintLater;
                                }

                                CaptionInformation.LanguageManager.SetSelectedLanguage(Userinfo.language);

                                // Example: with name X the title becomes CommonWindowTitle plus "
                                // (X)". With an empty or null name it is CommonWindowTitle alone.
                                String WindowTitle = String.IsNullOrEmpty(Userinfo.name) ? Program.CommonWindowTitle : Program.CommonWindowTitle + " (" + Userinfo.name + ")";
                                Program.CurrMainWindowDataContext.Title = WindowTitle;
                                Program.CurrAppDataContext.TrayToolTipText = WindowTitle;

                                TranslateComponents();

                                // Send back updated page of ADS data in case it was updated by changing user
                                Program.PlatformSpecificCalls.GetAndSendAdsInfo();

                                //  Update button toggle status based upon new data
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    Program.CurrAppDataContext.SetPrintLater(Userinfo.printLater);
                                    Program.CurrAppDataContext.SetAskAtEveryPrint(Userinfo.askEveryPrint);
                                    Program.CurrAppDataContext.SetShowPrintNotification(Userinfo.showPrintNotification);
                                });
                                
                                UpdateUIByClientState();
                            }
                            break;

                        case UICommunication.UIComm.UItasks.UserControlAction:
                            // The first payload byte selects the action. Unknown bytes and empty
                            // payloads change nothing, but the user object is still serialized and
                            // sent back below.
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                switch (evt.data[0])
                                {
                                    case (byte)UICommunication.UIComm.UserCtrlAction.SetNoPrintLater:
                                        Userinfo.printLater = false;
                                        // Each toggle change is mirrored to the tray menu on the
                                        // UI thread before the updated user is sent to the
                                        // service.
                                        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                        {
                                            Program.CurrAppDataContext.SetPrintLater(Userinfo.printLater);
                                        });
                                        break;

                                    case (byte)UICommunication.UIComm.UserCtrlAction.SetPrintLater:
                                        Userinfo.printLater = true;
                                        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                        {
                                            Program.CurrAppDataContext.SetPrintLater(Userinfo.printLater);
                                        });
                                        break;

                                    case (byte)UICommunication.UIComm.UserCtrlAction.ToggleAskAtEveryPrint:
                                        // Flips the current value, so two identical toggle actions
                                        // in a row restore the original setting.
                                        Userinfo.askEveryPrint = !Userinfo.askEveryPrint;
                                        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                        {
                                            Program.CurrAppDataContext.SetAskAtEveryPrint(Userinfo.askEveryPrint);
                                        });
                                        break;
                                        
                                        case (byte)UICommunication.UIComm.UserCtrlAction.ToggleShowPrintNotification:
                                        Userinfo.showPrintNotification = !Userinfo.showPrintNotification;
                                        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                        {
                                            Program.CurrAppDataContext.SetShowPrintNotification(Userinfo.showPrintNotification);
                                        });
                                        break;

                                        case (byte)UICommunication.UIComm.UserCtrlAction.DismissCloseDialog:
                                        // No UI change here. The flag is read later through
                                        // GetShowPrinterInstallCloseDialog.
                                        Userinfo.ShowCloseDialog = false;
                                        break;
                                }
                            }
                            // Runs for every UserControlAction event, even when no action byte was
                            // present. The service therefore always receives the full current user
                            // object as SetUser.
                            var updatedUserJson = Newtonsoft.Json.JsonConvert.SerializeObject(Userinfo);
                            sendMessage(UICommunication.UIComm.UItasks.SetUser, Encoding.UTF8.GetBytes(updatedUserJson));
                            break;

                        case UICommunication.UIComm.UItasks.Config:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String configJson = System.Text.Encoding.UTF8.GetString(evt.data);
                                // The configuration JSON is stored first, because every later
                                // getConfiguration call in this case and in UpdateUIByClientState
                                // reads it.
                                ConfigurationUtils.ConfigInfoUtils.WriteConfigInfo(configJson, false);

                                // A missing clientHideSignId is normalized to false, so later
                                // reads such as the one in ShowInstallPage find a value.
                                if (!ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId.HasValue)
                                {
                                    ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId = false;
                                }

                                // The toggles are reapplied from the current user rather than the
                                // config. The config affects them only through the menu visibility
                                // computed in UpdateUIByClientState.
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    // Set UI toggle-switches (AskAtEveryPrint, ShowPrintNotification, UsePrintLaterByDefault) according to defaults provided by config JSON
                                    Program.CurrAppDataContext.SetAskAtEveryPrint(Userinfo.askEveryPrint);
                                    Program.CurrAppDataContext.SetShowPrintNotification(Userinfo.showPrintNotification);
                                    Program.CurrAppDataContext.SetPrintLater(Userinfo.printLater);
                                });

                                UpdateUIByClientState();
                            }
                            break;

                        case UICommunication.UIComm.UItasks.CaptionInfo: // Called when new captions arrive
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String captionInfoJson = System.Text.Encoding.UTF8.GetString(evt.data);
                                // New captions are stored before the language is reselected.
                                // Userinfo.language is then overwritten with whatever language the
                                // manager reports as selected.
                                CaptionInformation.CaptionInfoUtils.WriteCaptionInfo(captionInfoJson, false);

                                CaptionInformation.LanguageManager.SetSelectedLanguage(Userinfo.language);
                                Userinfo.language = CaptionInformation.LanguageManager.GetSelectedLanguage();

                                // Set UI logo according to configuration customized logo
                                Avalonia.Media.Imaging.Bitmap? customLogoImage = null;
                                // The logo is decoded from base64 on this worker thread. Any
                                // decode or bitmap failure leaves customLogoImage null, which
                                // selects the default logo below.
                                if (!String.IsNullOrEmpty(ConfigurationUtils.ConfigInfoUtils.getConfiguration().logo))
                                {
                                    SimpleLog.Log.Info("Loading customized logo from base64 string");
                                    try
                                    {
                                        byte[] imageData = Convert.FromBase64String(ConfigurationUtils.ConfigInfoUtils.getConfiguration().logo);
                                        using var imageStream = new MemoryStream(imageData, 0, imageData.Length);
                                        customLogoImage = new Avalonia.Media.Imaging.Bitmap(imageStream);
                                    }
                                    catch (Exception e)
                                    {
                                        SimpleLog.Log.Error("Caught exception while setting custom logo.", e);
                                        customLogoImage = null;
                                    }
                                }
                                // Only the assignment into the data context runs on the UI thread.
                                // Null selects the built-in logo and clears any previous custom
                                // bitmap.
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    if (customLogoImage != null)
                                    {
                                        SimpleLog.Log.Debug("Setting logo to custom bitmap");
                                        Program.CurrMainWindowDataContext.CustomLogo = customLogoImage;
                                        Program.CurrMainWindowDataContext.UseCustomLogo = true;
                                    }
                                    else
                                    {
                                        SimpleLog.Log.Debug("Setting logo to Torrario");
                                        Program.CurrMainWindowDataContext.UseCustomLogo = false;
                                        Program.CurrMainWindowDataContext.CustomLogo = null;
                                    }
                                });
                                
                                // Reconfigure the UI with captions and customized logo
                                TranslateComponents();
                            }
                            break;

                        case UICommunication.UIComm.UItasks.StateUpdated:
                            // Both values are parsed from the same payload. Example: if the parsed
                            // state has numeric value 3 and stateValues comes back negative, the
                            // mask becomes 1 << 3 = 8, meaning only that state's bit is set.
                            state = stateManager.getState(evt.data);
                            stateValues = stateManager.getStateValues(evt.data);
                            SimpleLog.Log.Debug("setClientState: state = {0}, stateValues = {1}", state, stateValues);

                            if (stateValues < 0)
                            {
                                stateValues = 1 << (int)state;
                            }

                            UpdateUIByClientState();
                            break;

                        case UICommunication.UIComm.UItasks.repopulateQueues:
                            // The payload is a JSON list of strings handed to LoadPrintersUI. A
                            // refresh of the install list is queued only when loading succeeded
                            // and the install tab is currently showing its no-printers view.
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String queuesJson = System.Text.Encoding.UTF8.GetString(evt.data);
                                var newPrinterList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<String>>(queuesJson);

                                bool populated = ConfigurationUtils.PrinterInfoUtils.LoadPrintersUI(newPrinterList);

                                if (populated == true)
                                {
                                    if ((Program.CurrMainWindowDataContext.SelectedTab == (int)MainWindowDataContext.SelectedTabEnum.InstallTab) && (Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters == true))
                                    {
                                        EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.StartInstallQueue), false);
                                    }
                                }
                            }
                            break;

                        case UICommunication.UIComm.UItasks.GetPrinterListJSON:
                            sendMessage(UICommunication.UIComm.UItasks.getPrinters);
                            break;

                        case UICommunication.UIComm.UItasks.LoginReq:
                            // Any login request blocks install-page preparation until
                            // ContinueLogin or DoQuit clears the flag. forceUI stays true unless
                            // the payload's first byte is 1, and only a false forceUI lets DoLogin
                            // try the silent Azure route.
                            loginBlockRegistration = true;
                            forceUI = true;
                            if ((evt.data != null) && (evt.data.Length > 0) && (evt.data[0] == 1))
                                forceUI = false;
                            SimpleLog.Log.Debug("LoginReq: ForceUI = {0}", forceUI);

                            // Three routes are possible. Kiosk mode uses the kiosk URL, and a
                            // missing tenant defers to the hub login as a separate event.
                            // Otherwise DoLogin runs, and it may choose Azure. Whichever route
                            // runs, a non-empty state GUID is sent back as LoginResp.
                            if (ZalneRen.DefaultValues.getKioskMode(false))
                            {
                                SimpleLog.Log.Debug("LoginReq: KioskMode");
                                String sess = DoLoginKiosk();
                                if (!String.IsNullOrEmpty(sess))
                                {
                                    sendMessage(UICommunication.UIComm.UItasks.LoginResp, Encoding.UTF8.GetBytes(sess));
                                }
                            }
                            else if (String.IsNullOrEmpty(ZalneRen.DefaultValues.TenantID))
                            {
                                // Enqueued rather than called directly, so the hub login is
                                // handled as its own event after anything already queued.
                                EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.LoginReqHub, (byte)0), false);
                            }
                            else
                            {
                                String session = DoLogin(forceUI);
                                if (!String.IsNullOrEmpty(session))
                                {
                                    sendMessage(UICommunication.UIComm.UItasks.LoginResp, Encoding.UTF8.GetBytes(session));
                                }
                            }
                            break;

                        case UICommunication.UIComm.UItasks.LoginReqHub:
                            // The braces give this case its own scope so session does not clash
                            // with the variable of the same name in the LoginReq case.
                            loginBlockRegistration = true;
                            {
                                String session = DoLoginHub();
                                if (!String.IsNullOrEmpty(session))
                                {
                                    sendMessage(UICommunication.UIComm.UItasks.LoginResp, Encoding.UTF8.GetBytes(session));
                                }
                            }
                            break;

                        case UICommunication.UIComm.UItasks.LoginTimeout:
                            // Payload byte 0 means forceUI stays true on the re-request. A silent
                            // Azure or kiosk attempt that never completed within 30 seconds is
                            // therefore retried on the interactive path, unless kiosk mode sends
                            // it to the kiosk route again.
                            EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.LoginReq, (byte)0));
                            break;

                        case UICommunication.UIComm.UItasks.ContinueLogin:
                            // DoLoginContinue stops the login timer first, so a pending timeout no
                            // longer fires for a sign-in that has already completed.
                            DoLoginContinue();
                            loginBlockRegistration = false;
                            break;

                        case UICommunication.UIComm.UItasks.GetPrinterSharesReq:

                            // Only Windows answers. On other platforms no GetPrinterSharesResp is
                            // sent.
                            if (OperatingSystem.IsWindows())
                            {
                                string sharedPrinterList = Newtonsoft.Json.JsonConvert.SerializeObject(ConfigurationUtils.PrinterInfoUtils.getShares());
                                sendMessage(UICommunication.UIComm.UItasks.GetPrinterSharesResp, Encoding.UTF8.GetBytes(sharedPrinterList));
                            }

                            break;

                        case UICommunication.UIComm.UItasks.DeletePrinterSharesReq:

                            // Windows only. The payload is the printer name, and a failure is
                            // logged at debug level without stopping the loop.
                            if (OperatingSystem.IsWindows())
                            {
                                String name = Encoding.UTF8.GetString(evt.data);
                                try
                                {
                                    DeletePrinter(name);
                                }
                                catch (Exception e)
                                {
                                    SimpleLog.Log.Debug("UITasks: Delete printer, ex: {0}", e.Message);
                                }
                            }
                            break;

                        case UICommunication.UIComm.UItasks.SetDefault:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                var defaultPrinter = string.Empty;
                                String resId = Encoding.UTF8.GetString(evt.data);
                                // An unknown resource ID logs an error and leaves the current
                                // default printer as it is. The break exits the switch case.
                                PrinterInformation.QueueInfo? qinfo = ConfigurationUtils.PrinterInfoUtils.GetQueueInfoByResId(resId);
                                if (qinfo == null)
                                {
                                    SimpleLog.Log.Error("SetDefaultPrinter: Queue not fornd, resId: {0}", resId);
                                    break;
                                }

                                // set the default printer
                                if (OperatingSystem.IsMacOS())
                                {
                                    defaultPrinter = UnixPrint.Cups.makeCupsID(qinfo.printer.signId, qinfo.resId);
                                    UnixPrint.Cups.executeCmd("defaults", "write ~/Library/Preferences/org.cups.PrintingPrefs.plist UseLastPrinter -bool FALSE");
                                    UnixPrint.Cups.executeCmd("lpoptions", $"-d {defaultPrinter}");
                                }
                                if (OperatingSystem.IsWindows())
                                {
                                    // On Windows the name is composed from printer type, queue
                                    // name and sign ID, then passed to doCommand with the "/y /n"
                                    // switches.
                                    defaultPrinter = ConfigurationUtils.PrinterInfoUtils.makeNameWithSignId(qinfo.printer.type, qinfo.name, qinfo.printer.signId);
                                    NetworkUtils.Win32Utils.doCommand($"/y /n\"{defaultPrinter}\"");
                                }
                                SimpleLog.Log.Debug("SetDefaultPrinter: Default queue set to: {0}", defaultPrinter);
                            }

                            break;

                        case UICommunication.UIComm.UItasks.HideUIAfterInstall:
                            // Marks the window as hidden for installation. From now on,
                            // StartInstallQueue hides the window and
                            // preparePrinterInstallInterface builds the install list.
                            isHiddenForInstall = true;
                            Program.CurrMainWindowDataContext.StatusTab_HasInfoForUser = false;
                            Program.CurrMainWindow.SetVisibility(false);
                            break;

                        case UICommunication.UIComm.UItasks.StartInstallQueue:
                        case UICommunication.UIComm.UItasks.preparePrinterInstallInterface:
                            // The checks run in order. A preparePrinterInstallInterface during a
                            // login turns into a LoginReq. If the window is not yet hidden for
                            // install, the fetching message is shown. Otherwise StartInstallQueue
                            // hides the window. Only preparePrinterInstallInterface continues to
                            // build the list.
                            if (loginBlockRegistration && (evt.type == UICommunication.UIComm.UItasks.preparePrinterInstallInterface))
                            {
                                EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.LoginReq, (byte)0));
                                break;
                            }

                            if (isHiddenForInstall == false)
                            {
                                ShowLoading("FetchingData", null);
                                Program.CurrMainWindow.SetVisibility(true);
                                break;
                            }

                            if (evt.type != UICommunication.UIComm.UItasks.preparePrinterInstallInterface)
                            {
                                Program.CurrMainWindow.SetVisibility(false);
                                break;
                            }

                            SimpleLog.Log.Debug("StartInstallQueue: runningVDI: {0}", runningVDI);
                            SimpleLog.Log.Info("PrepareInstallation: Total amount of printers: {0}", ConfigurationUtils.PrinterInfoUtils.getQueues().Count);

                            // All queues are potential queues
                            List<PrinterInformation.QueueInfo> qList = new List<PrinterInformation.QueueInfo>();
                            // Queues without driver info, driver path or driver name are skipped.
                            // The rest are cloned, so the removals below work on copies rather
                            // than on the objects returned by getQueues.
                            foreach (var q in ConfigurationUtils.PrinterInfoUtils.getQueues())
                            {
                                if ((q.driverInfo == null) || (String.IsNullOrEmpty(q.driverInfo.driverpath)) || (String.IsNullOrEmpty(q.driverInfo.name)))
                                {
                                    continue;
                                }

                                PrinterInformation.QueueInfo qClone = (PrinterInformation.QueueInfo)q.Clone();
                                qList.Add(qClone);
                            }

                            SimpleLog.Log.Info("PrepareInstallation: Found {0} queues for this OS", qList.Count);

                            // Filter out all queues to which the user has no access
                            qList = ConfigurationUtils.PrinterInfoUtils.filterQueuesByExclusiveGroups(qList, Userinfo.groups, null);

                            SimpleLog.Log.Info("PrepareInstallation: Found {0} queues after group filtering", qList.Count);

                            // Remove inactive printers unless user has admin rights
                            if (!Userinfo.isAdmin)
                            {
                                SimpleLog.Log.Info("PrepareInstallation: User is not admin, removing inactive queues");
                                // Example: from 10 queues, 2 lack driver data and 3 fail group
                                // filtering. For a non-admin with 1 inactive queue and 2 already
                                // installed, 2 queues reach the install page.
                                qList.RemoveAll(q => q.active == false);
                            }

                            // Remove all queues that are already installed
                            SimpleLog.Log.Info("PrepareInstallation: Removing queues that are already installed");
                            qList.RemoveAll(q => q.status == PrinterInformation.PrinterStatus.Installed);

                            SimpleLog.Log.Info("PrepareInstallation: {0} queues are accessible for this user", qList.Count);

                            ShowInstallPage(qList);
                            break;

                        case UICommunication.UIComm.UItasks.InstallQueues:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String installJson = System.Text.Encoding.UTF8.GetString(evt.data);
                                PrinterInformation.QueueInfo[] printerQueues = Newtonsoft.Json.JsonConvert.DeserializeObject<PrinterInformation.QueueInfo[]>(installJson);

                                List<PrinterInformation.PrinterDetails> odbKeys = new List<PrinterInformation.PrinterDetails>();
                                foreach (var pq in printerQueues)
                                {
                                    odbKeys.Add(new PrinterInformation.PrinterDetails(pq, false));
                                }

                            }
                            break;

                        case UICommunication.UIComm.UItasks.HidePrinterInstallPage:
                            // Hides the window, returns to the status tab, and tells the service
                            // that the install page was dismissed.
                            Program.CurrMainWindow.SetVisibility(false);
                            Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.StatusTab;
                            sendMessage(UICommunication.UIComm.UItasks.HidePrinterInstallPage);
                            break;

                        case UICommunication.UIComm.UItasks.SubmitFile:
                        case UICommunication.UIComm.UItasks.SubmitDocument:
                        // the add printers page's Add, Cancel and Finish go to the service's installer
                        case UICommunication.UIComm.UItasks.INSTALL_SELECTED_PRINTERS:
                        case UICommunication.UIComm.UItasks.CANCEL_PRINTER_INSTALLATION:
                        case UICommunication.UIComm.UItasks.UPDATE_CREDENTIALS_USER_INFORMATION:
                            // Just forward to service immediately.
                            sendMessage(evt.type, evt.data);
                            break;

                        case UICommunication.UIComm.UItasks.UpdateInstallProgress:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String progress = System.Text.Encoding.UTF8.GetString(evt.data);
                                // The payload is deserialized into a Progress object and handed to
                                // ShowInstallProgress, which reads its StatusValue.
                                PrinterInformation.Progress? msg = Newtonsoft.Json.JsonConvert.DeserializeObject<PrinterInformation.Progress>(progress);
                                ShowInstallProgress(msg);
                            }
                            break;

                        case UICommunication.UIComm.UItasks.UpdateInstallResults:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                String progress = System.Text.Encoding.UTF8.GetString(evt.data);
                                // The results array replaces whatever results the install tab
                                // showed before.
                                PrinterInformation.PrinterDetails[]? msg = Newtonsoft.Json.JsonConvert.DeserializeObject<PrinterInformation.PrinterDetails[]>(progress);
                                ShowInstallResults(msg);
                            }
                            break;

                        case UICommunication.UIComm.UItasks.VersionUpdate:
                            if ((evt.data != null) && (evt.data.Count() > 0))
                            {
                                var versionInfo = System.Text.Encoding.UTF8.GetString(evt.data);
                                // The payload is the version text substituted into the
                                // UpdateVersionExplanation caption of the notification.
                                Program.PlatformSpecificCalls.ShowUserNotification(Program.CommonWindowTitle, _("UpdateVersionExplanation", versionInfo), IPlatformSpecificCalls.IconTypeEnum.Information);
                            }
                            break;

                        case UICommunication.UIComm.UItasks.NotifyPrint:
                            {
                                var notification = Newtonsoft.Json.JsonConvert.DeserializeObject<NotifyPrinting.NotifyPrint>(Encoding.UTF8.GetString(evt.data));
                                // The title is chosen from the payload. With print-later and no
                                // printer it is the PrintAnywhere caption. With print-later and a
                                // printer it is PrintLater. Without print-later it is
                                // PrintDirectlyTo with the printer name. The body is the job name.
                                Program.PlatformSpecificCalls.ShowUserNotification(notification.printLater ? String.IsNullOrEmpty(notification.printer) ? _("PrintAnywhere") : _("PrintLater") : _("PrintDirectlyTo", notification.printer), notification.jobName, IPlatformSpecificCalls.IconTypeEnum.Information);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.NotifyPrintRefused:
                            {
                                var notification = Newtonsoft.Json.JsonConvert.DeserializeObject<NotifyPrinting.NotifyPrint>(Encoding.UTF8.GetString(evt.data));
                                Program.PlatformSpecificCalls.ShowUserNotification(_("PrintToIsNotAllowed", notification.printer), _("DeletedDoc", notification.jobName), IPlatformSpecificCalls.IconTypeEnum.Error);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.NotifyPrintCancelled:
                            {
                                var notification = Newtonsoft.Json.JsonConvert.DeserializeObject<NotifyPrinting.NotifyPrintCancelled>(Encoding.UTF8.GetString(evt.data));

                                // Notify on cloud-queue-unreachable.
                                if ((notification.printLater == false) && (notification.viaTheCloud == true) && (notification.stateNoNetwork == true))
                                {
                                    Program.PlatformSpecificCalls.ShowUserNotification(_("DirectPrintViaCloudFailedByOfflineState", notification.printer, notification.jobName), _("DeletedDoc", notification.jobName), IPlatformSpecificCalls.IconTypeEnum.Error);
                                }
                                break;
                            }
                        case UICommunication.UIComm.UItasks.NotifyPrintStored:
                            {
                                var notification = Newtonsoft.Json.JsonConvert.DeserializeObject<NotifyPrinting.NotifyPrint>(Encoding.UTF8.GetString(evt.data));
                                // Warning-level notification that the job was stored for later;
                                // the printer and job name go into both title and text.
                                Program.PlatformSpecificCalls.ShowUserNotification(_("OfflinePrintLaterTitle", notification.printer, notification.jobName), _("OfflinePrintLaterText", notification.printer, notification.jobName), IPlatformSpecificCalls.IconTypeEnum.Warning);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.AskForPrintMethod:
                            {
                                NotifyPrinting.printLaterReq req = new NotifyPrinting.printLaterReq();

                                // A payload that fails to deserialize is logged and the case ends
                                // without opening a window.
                                try
                                {
                                    req = Newtonsoft.Json.JsonConvert.DeserializeObject<NotifyPrinting.printLaterReq>(Encoding.UTF8.GetString(evt.data));
                                }
                                catch (Exception e)
                                {
                                    SimpleLog.Log.Error("UI: AskforPrintMethod, ex: {0}", e.Message);
                                    break;
                                }

                                SimpleLog.Log.Info("UI: AskforPrintMethod, sess: {0}, later: {1}", req.sess, req.printLater);

                                // A new window is created on the UI thread for every request and
                                // configured with that request, so several prompts can be open at
                                // once.
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    PrintMethodSelectionWindow pmsWindow = new PrintMethodSelectionWindow();
                                    pmsWindow.Configure(req);
                                    pmsWindow.Show();
                                    pmsWindow.Activate();
                                    pmsWindow.SetDefaultFocus();
                                });
                                break;
                            }
                        case UICommunication.UIComm.UItasks.printLaterAnswer:
                            {
                                sendMessage(evt.type, evt.data);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.AskForDirectPrintAtOfflinePrintAnywhere:
                            {
                                NotifyPrinting.directPrintAtOfflinePrintAnywhereReq req = new NotifyPrinting.directPrintAtOfflinePrintAnywhereReq();

                                try
                                {
                                    req = Newtonsoft.Json.JsonConvert.DeserializeObject<NotifyPrinting.directPrintAtOfflinePrintAnywhereReq>(Encoding.UTF8.GetString(evt.data));
                                }
                                catch (Exception e)
                                {
                                    SimpleLog.Log.Error("UI: AskForDirectPrintAtOfflinePrintAnywhere, ex: {0}", e.Message);
                                    break;
                                }

                                SimpleLog.Log.Info("UI: AskForDirectPrintAtOfflinePrintAnywhere, sess: {0}, numQueues: {1}", req.sess, req.compatibleQueues.Count);

                                // Same pattern as AskForPrintMethod: one new window per request,
                                // configured with the request from the payload.
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    DirectPrintAtOfflinePrintAnywhereWindow pmsWindow = new DirectPrintAtOfflinePrintAnywhereWindow();
                                    pmsWindow.Configure(req);
                                    pmsWindow.Show();
                                    pmsWindow.Activate();
                                    pmsWindow.SetDefaultFocus();
                                });
                                break;
                            }
                        case UICommunication.UIComm.UItasks.directPrintAtOfflinePrintAnywhereAnswer:
                            {
                                sendMessage(evt.type, evt.data);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.showDiagnostics:
                            {
                                // Asks the service for status first. Its replies come back as
                                // sendStatus events, which update the window only while it is
                                // open.
                                sendMessage(UICommunication.UIComm.UItasks.showDiagnostics);
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    // A single diagnostics window is reused. Its Closed handler
                                    // clears the field, so the next request creates a new one. It
                                    // is brought to the front only when the payload is exactly one
                                    // byte with value 1.
                                    if (diagnosticsWindow == null)
                                    {
                                        diagnosticsWindow = new DiagnosticsWindow();
                                        diagnosticsWindow.Configure(null, azurePrtAvailable);
                                        diagnosticsWindow.Closed += (object sender, EventArgs args) => { diagnosticsWindow = null; };
                                    }
                                    diagnosticsWindow.Show();
                                    if ((evt.data != null) && (evt.data.Length == 1) && (evt.data[0] == 1))
                                    {
                                        diagnosticsWindow.Activate();
                                        diagnosticsWindow.SetDefaultFocus();
                                    }
                                });
                                break;
                            }
                        case UICommunication.UIComm.UItasks.sendStatus:
                            {
                                if ((evt.data != null) && (evt.data.Count() > 0))
                                {
                                    StatisticalManager.StatMgrInfo? info = new StatisticalManager.StatMgrInfo();

                                    try
                                    {
                                        // The parse runs on the worker thread. The window check
                                        // runs on the UI thread, so a status that arrives after
                                        // the window closed is ignored.
                                        info = Newtonsoft.Json.JsonConvert.DeserializeObject<StatisticalManager.StatMgrInfo>(System.Text.Encoding.UTF8.GetString(evt.data));

                                        Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                        {
                                            if (diagnosticsWindow != null)
                                            {
                                                diagnosticsWindow.Update(info, azurePrtAvailable);
                                            }
                                        });
                                    }
                                    catch (Exception e)
                                    {
                                        SimpleLog.Log.Error("UI: Status, ex: {0}", e.Message);
                                    }
                                }

                                break;
                            }
                        case UICommunication.UIComm.UItasks.rotatelog:
                            {
                                if ((evt.data != null) && (evt.data.Count() > 0))
                                {
                                    // The payload is a string handed to the logger's Rotate. Empty
                                    // payloads are ignored.
                                    SimpleLog.Log.Rotate(System.Text.Encoding.UTF8.GetString(evt.data));
                                }
                                break;
                            }
                        case UICommunication.UIComm.UItasks.DriverConfigStatus:
                            {
                                // Handled only on Windows with a non-empty payload; elsewhere the
                                // event is dropped.
                                if (OperatingSystem.IsWindows() && (evt.data != null) && (evt.data.Count() > 0))
                                {
                                    String json = System.Text.Encoding.UTF8.GetString(evt.data);
                                    DriverConfigurationInfo.DriverConfigurationProgress msg = Newtonsoft.Json.JsonConvert.DeserializeObject<DriverConfigurationInfo.DriverConfigurationProgress>(json);
                                    ShowDriverConfigurationProgress(msg);
                                }
                                break;
                            }
                        case UICommunication.UIComm.UItasks.spoolerJobStatus:
                            {
                                // The request is forwarded to the service, and the window is
                                // opened or reused on the UI thread. UpdateSpoolerJobList events
                                // later fill it. Activation needs the single byte 1 payload.
                                sendMessage(evt.type, evt.data);
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    if (spoolerJobStatusWindow == null)
                                    {
                                        spoolerJobStatusWindow = new SpoolerJobStatusWindow();
                                        spoolerJobStatusWindow.Configure(null);
                                        spoolerJobStatusWindow.Closed += (object? sender, EventArgs args) => { spoolerJobStatusWindow = null; };
                                    }
                                    spoolerJobStatusWindow.Show();
                                    if ((evt.data != null) && (evt.data.Length == 1) && (evt.data[0] == 1))
                                    {
                                        spoolerJobStatusWindow.Activate();
                                        spoolerJobStatusWindow.SetDefaultFocus();
                                    }
                                });
                                break;
                            }
                        case UICommunication.UIComm.UItasks.UpdateSpoolerJobList:
                            {
                                if ((evt.data != null) && (evt.data.Count() > 0))
                                {
                                    String json = System.Text.Encoding.UTF8.GetString(evt.data);
                                    List<SpoolerInformation.spoolInfo>? info = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SpoolerInformation.spoolInfo>>(json);

                                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                    {
                                        if (spoolerJobStatusWindow != null)
                                        {
                                            spoolerJobStatusWindow.Update(info);
                                        }
                                    });
                                }
                                break;
                            }
                        case UICommunication.UIComm.UItasks.jobManagerJobStatus:
                            {
                                // Same open-or-reuse pattern as the spooler window.
                                // UpdateJobManagerJobList events feed it while it is open.
                                sendMessage(evt.type, evt.data);
                                Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                {
                                    if (jobManagerJobStatusWindow == null)
                                    {
                                        jobManagerJobStatusWindow = new JobManagerJobStatusWindow();
                                        jobManagerJobStatusWindow.Configure(null);
                                        jobManagerJobStatusWindow.Closed += (object? sender, EventArgs args) => { jobManagerJobStatusWindow = null; };
                                    }
                                    jobManagerJobStatusWindow.Show();
                                    if ((evt.data != null) && (evt.data.Length == 1) && (evt.data[0] == 1))
                                    {
                                        jobManagerJobStatusWindow.Activate();
                                        jobManagerJobStatusWindow.SetDefaultFocus();
                                    }
                                });
                                break;
                            }
                        case UICommunication.UIComm.UItasks.UpdateJobManagerJobList:
                            {
                                if ((evt.data != null) && (evt.data.Count() > 0))
                                {
                                    String json = System.Text.Encoding.UTF8.GetString(evt.data);
                                    var info = Newtonsoft.Json.JsonConvert.DeserializeObject<List<JobInformation.JobDataForUI>>(json);

                                    Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
                                    {
                                        if (jobManagerJobStatusWindow != null)
                                        {
                                            jobManagerJobStatusWindow.Update(info);
                                        }
                                    });
                                }
                                break;
                            }
                        case UICommunication.UIComm.UItasks.DriverConfigNotifyUIIsReady:
                            {
                                sendMessage(evt.type, evt.data);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.ComputerIsEnteringSleepMode:
                            {
                                SimpleLog.Log.Debug("UI: Computer is entering sleep mode, notifying service.");
                                sendMessage(evt.type, evt.data);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.ComputerIsLeavingSleepMode:
                            {
                                SimpleLog.Log.Debug("UI: Computer is leaving sleep mode, notifying service.");
                                sendMessage(evt.type, evt.data);
                                break;
                            }
                        case UICommunication.UIComm.UItasks.CheckServerCertificateTrust:
                            {
                                // The check runs only on macOS. The periodic timer enqueues this
                                // event only there too, but other senders may post it on any
                                // platform.
                                if (OperatingSystem.IsMacOS())
                                {
                                    CheckServerCertificateTrust();
                                }
                                break;
                            }
                        case UICommunication.UIComm.UItasks.SetServerCertificateTrust:
                            {
                                if (OperatingSystem.IsMacOS())
                                {
                                    // After trying to trust the certificate, the service is told
                                    // to reload its configuration, so it can report the new hash
                                    // and trust state.
                                    SetServerCertificateTrust();

                                    // Server (to reload its configuration and notify us of a new hash / if trusted or not)
                                    sendMessage(UICommunication.UIComm.UItasks.ForceConfigurationUpdate);
                                }
                                break;
                            }
                        // Listed so these types reach an explicit no-op. Types not listed anywhere
                        // in this switch are also ignored.
                        case UICommunication.UIComm.UItasks.getUser:
                        case UICommunication.UIComm.UItasks.getPrinters:
                        case UICommunication.UIComm.UItasks.getClient:
                        case UICommunication.UIComm.UItasks.ClientLogLevel:
                        case UICommunication.UIComm.UItasks.ServletLogLevel:
                        case UICommunication.UIComm.UItasks.InstallQueue:
                        case UICommunication.UIComm.UItasks.InstallQueueDataReq:
                        case UICommunication.UIComm.UItasks.PrinterStatus:
                        case UICommunication.UIComm.UItasks.ADSData:
                        case UICommunication.UIComm.UItasks.PrintJobStatus:
                        case UICommunication.UIComm.UItasks.NotifyServerClientStartComplete:
                        case UICommunication.UIComm.UItasks.LaunchDriverConfigUI_result:
                        case UICommunication.UIComm.UItasks.GetPrinterSharesResp:
                        case UICommunication.UIComm.UItasks.LoginDone:
                        case UICommunication.UIComm.UItasks.LoginResp:
                        case UICommunication.UIComm.UItasks.QueueSubmitURL:
                            // Do nothing with it here in UI.
                            break;
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // Excepted exception handling
                    SimpleLog.Log.Error("UI: Caught signal to stop.");
                    // Stop interrupts the thread. Setting the flag here as well makes the loop
                    // exit after this iteration, even when the interrupt came from somewhere other
                    // than Stop.
                    _UITaskThreadStopRequest.Set();
                }
                catch (Exception e)
                {
                    // Any other exception, for example a malformed JSON payload, costs only the
                    // current event. The loop continues with the next one.
                    SimpleLog.Log.Error("UI: Exception main pump", e);
                }
            } while (!_UITaskThreadStopRequest.IsSet);     // no wait here: a pending interrupt would throw outside the try

            try
            {
                // Handlers are detached before the timers are stopped. Exceptions are ignored so
                // shutdown always reaches the final log line.
                loginTimer.Elapsed -= LoginTimerEvent;
                loginTimer.Stop();
            }
            catch (Exception) { }

            try
            {
                checkServerCertificateTrustTimer.Elapsed -= ServerCertCheckTimerEvent;
                checkServerCertificateTrustTimer.Stop();
            }
            catch (Exception) { }

            SimpleLog.Log.Debug("UIClient: task messages stopped");
        }

        /// <summary>
        /// System.Timers.Timer raises this callback on a thread-pool thread. It only enqueues, so
        /// the timeout itself is handled in order on the loop thread.
        /// </summary>
        private void LoginTimerEvent(Object source, ElapsedEventArgs e)
        {
            EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.LoginTimeout));
        }

        /// <summary>
        /// Enqueues only on macOS. On other platforms the ticks are discarded.
        /// </summary>
        private void ServerCertCheckTimerEvent(Object source, ElapsedEventArgs e)
        {
            if (OperatingSystem.IsMacOS())
            {
                EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.CheckServerCertificateTrust));
            }
        }

        /// <summary>
        /// Picks a rundll32 path based on the process bitness. It runs printui.dll PrintUIEntry
        /// with /dn /q and the quoted printer name, waits up to 30 seconds, and kills the process
        /// if it has not exited. Failures are logged and not rethrown.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void DeletePrinter(String name)
        {
            String rundll;
            if (NetworkUtils.Win32Utils.Is64BitProcess)
            {
                rundll = "c:\\Windows\\sysWow64\\rundll32.exe";
            }
            else
            {
                rundll = "c:\\Windows\\system32\\rundll32.exe";
            }

            SimpleLog.Log.Error("UI: Delete printer {0}", name);

            try
            {
                String cmd = String.Format("printui.dll, PrintUIEntry /dn /q /n\"{0}\"", name);
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(rundll, cmd);
                    p.StartInfo.RedirectStandardOutput = false;
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.Verb = "runas";
                    p.Start();
                    p.WaitForExit(30 * 1000);
                    if (!p.HasExited)
                        p.Kill();
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("UI: Exception in deleting printer {0}", e.Message);
            }
        }

        /// <summary>
        /// Translates the enum value to its integer code for the service channel. The payload may
        /// be null.
        /// </summary>
        private void sendMessage(UICommunication.UIComm.UItasks cmd, byte[]? data = null)
        {
            Program.SendMessageToService((int)cmd, data);
        }
        /// <summary>
        /// Translation helper. Example: before any captions exist, "ConnectingToService" returns a
        /// fixed English text and ignores args. Every other key, and this key once captions exist,
        /// goes to LanguageManager.GetTranslation with the args.
        /// </summary>
        string _(string key, params string[] args)
        {
            // Look for any hard-coded keys we need to support prior to receiving captions files (a chicken-and-egg situation)
            if (!CaptionInformation.CaptionInfoUtils.hasCaptions() && key == "ConnectingToService")
            {
                return "Connecting to Torrario service";
            }
            return CaptionInformation.LanguageManager.GetTranslation(key, args);
        }
        /// <summary>
        /// Switches to the status tab and renders the text. The key and parameter are also stored
        /// on the data context, so TranslateComponents can render the same message again after a
        /// language or caption change.
        /// </summary>
        private void ShowLoading(String informationalTextKey, String informationalTextParam)
        {
            Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.StatusTab;

            Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionKey = informationalTextKey;
            Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionParam = informationalTextParam;

            // A null parameter selects the one-argument form, so the caption is looked up with no
            // substitution values.
            if (Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionParam != null)
            {
                Program.CurrMainWindowDataContext.StatusTab_InformationalText = _(Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionKey, Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionParam);
            }
            else
            {
                Program.CurrMainWindowDataContext.StatusTab_InformationalText = _(Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionKey);
            }

            Program.CurrMainWindowDataContext.StatusTab_HasInfoForUser = true;
        }
        private void SetIconsAndTitle(String iconName, String title)
        {
            Program.CurrAppDataContext.TrayIcon = new Avalonia.Controls.WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://" + Program.GetMainAssemblyName() + "/" + iconName)));
            Program.CurrMainWindowDataContext.Icon = Program.CurrAppDataContext.TrayIcon;
            Program.CurrAppDataContext.TrayToolTipText = title;
            Program.CurrMainWindowDataContext.Title = title;
        }
        /// <summary>
        /// Returns a label only when the user has exactly one external identity. Known source tags
        /// map to fixed labels, the email source is translated, and unknown tags are returned as
        /// they are. No user, no identities, or several identities all give "Unknown".
        /// </summary>
        string GetLoginMethod()
        {
            if ((Userinfo != null) && (Userinfo.extIDs != null) && (Userinfo.extIDs.Count() == 1))
            {
                switch (Userinfo.extIDs[0].source)
                {
                    case "AZURE":
                        return "Microsoft";
                    case "GOOGLE":
                        return "Google";
                    case "VERTICAL":
                        return "Vertical";
                    case "LOCAL_AD":
                    case "AD":
                        return "AD";
                    case "ONELOGIN":
                        return "OneLogin";
                    case "OKTA":
                        return "Okta";
                    case "EMAIL":
                        return CaptionInformation.LanguageManager.GetTranslation("Email");
                    case "OIDC":
                        return "OIDC";

                    default:
                        return Userinfo.extIDs[0].source;
                }
            }
            else
            {
                return "Unknown";
            }
        }
        /// <summary>
        /// Rebuilds every tray-menu and window label from the current captions and selected
        /// language. It must run after captions or language change, or labels keep the old texts.
        /// </summary>
        private void TranslateComponents()
        {
            SimpleLog.Log.Info("Applying translations to GUI");

            Program.CurrAppDataContext.ModifyPrinterListText = CaptionInformation.LanguageManager.GetTranslation("ManagePrinters");
            Program.CurrAppDataContext.ModifyPrinterListToolTip = CaptionInformation.LanguageManager.GetTranslation("OpenApplicationToAddPrinterExplanation");

            Program.CurrAppDataContext.SeeWhatsPrintingText = CaptionInformation.LanguageManager.GetTranslation("SeeWhatIsPrinting");
            Program.CurrAppDataContext.SeeWhatsPrintingToolTip = CaptionInformation.LanguageManager.GetTranslation("SeeWhatIsPrinting");

            Program.CurrAppDataContext.PrintDirectlyText = CaptionInformation.LanguageManager.GetTranslation("PreferredPrintMethodPrintDirectly");
            Program.CurrAppDataContext.PrintDirectlyToolTip = CaptionInformation.LanguageManager.GetTranslation("PrintDirectlyExplanation");

            Program.CurrAppDataContext.PrintLaterText = CaptionInformation.LanguageManager.GetTranslation("PreferredPrintMethodPrintLater");
            Program.CurrAppDataContext.PrintLaterToolTip = CaptionInformation.LanguageManager.GetTranslation("PrintLaterExplanation");

            Program.CurrAppDataContext.AskAtEveryPrintText = CaptionInformation.LanguageManager.GetTranslation("AskAtEveryPrint");
            Program.CurrAppDataContext.AskAtEveryPrintToolTip = CaptionInformation.LanguageManager.GetTranslation("AskAtEveryPrintExplanation");

            Program.CurrAppDataContext.ShowPrintNotificationText = CaptionInformation.LanguageManager.GetTranslation("ShowPrintNotification");
            Program.CurrAppDataContext.ShowPrintNotificationToolTip = CaptionInformation.LanguageManager.GetTranslation("ShowPrintNotificationExplanation");

            Program.CurrAppDataContext.LaunchTorrarioAppText = CaptionInformation.LanguageManager.GetTranslation("ReleaseDocuments");
            Program.CurrAppDataContext.LaunchTorrarioAppToolTip = CaptionInformation.LanguageManager.GetTranslation("OpenApplicationExplanation", "Torrario App");

            Program.CurrAppDataContext.SetCertificateTrustedText = CaptionInformation.LanguageManager.GetTranslation("TrustTorrarioCertificate");
            Program.CurrAppDataContext.SetCertificateTrustedToolTip = CaptionInformation.LanguageManager.GetTranslation("TrustTorrarioCertificate");

            Program.CurrAppDataContext.OpenAdministratorText = CaptionInformation.LanguageManager.GetTranslation("OpenApplication", "Torrario Administrator");
            Program.CurrAppDataContext.OpenAdministratorToolTip = CaptionInformation.LanguageManager.GetTranslation("OpenApplicationExplanation", "Torrario Administrator");

            Program.CurrAppDataContext.SignInText = CaptionInformation.LanguageManager.GetTranslation("SignIn");
            Program.CurrAppDataContext.SignInToolTip = CaptionInformation.LanguageManager.GetTranslation("SignIn");

            // These two labels are fixed English strings and do not change with the selected
            // language.
            Program.CurrAppDataContext.SeeAllManagedJobsText = @"See all managed jobs";
            Program.CurrAppDataContext.SeeAllManagedJobsToolTip = @"See all managed jobs";

            Program.CurrAppDataContext.UserManualText = CaptionInformation.LanguageManager.GetTranslation("Help");
            Program.CurrAppDataContext.UserManualToolTip = CaptionInformation.LanguageManager.GetTranslation("UserManualToolTip");

            Program.CurrAppDataContext.DiagnosticsText = CaptionInformation.LanguageManager.GetTranslation("Diagnostics");
            Program.CurrAppDataContext.DiagnosticsToolTip = CaptionInformation.LanguageManager.GetTranslation("Diagnostics");

            Program.CurrAppDataContext.UninstallText = CaptionInformation.LanguageManager.GetTranslation("Uninstall");
            Program.CurrAppDataContext.UninstallToolTip = CaptionInformation.LanguageManager.GetTranslation("Uninstall");

            // Renders the status message from the key and parameter that ShowLoading saved. A
            // message shown in one language is redrawn in the new one.
            if (Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionParam != null)
            {
                Program.CurrMainWindowDataContext.StatusTab_InformationalText = _(Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionKey, Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionParam);
            }
            else
            {
                Program.CurrMainWindowDataContext.StatusTab_InformationalText = _(Program.CurrMainWindowDataContext.StatusTab_InformationalText_CaptionKey);
            }

            Program.CurrMainWindowDataContext.InstallTab_NoPrintersText1 = CaptionInformation.LanguageManager.GetTranslation("NoPrintersToAdd");
            Program.CurrMainWindowDataContext.InstallTab_SelectPrinterToAdd = CaptionInformation.LanguageManager.GetTranslation("SelectPrinterToAdd");
            Program.CurrMainWindowDataContext.InstallTab_SearchForPrinter = CaptionInformation.LanguageManager.GetTranslation("SearchForPrinter");
            Program.CurrMainWindowDataContext.InstallTab_Add = CaptionInformation.LanguageManager.GetTranslation("Add");
            Program.CurrMainWindowDataContext.InstallTab_Cancel = CaptionInformation.LanguageManager.GetTranslation("Cancel");
            Program.CurrMainWindowDataContext.InstallTab_Finish = CaptionInformation.LanguageManager.GetTranslation("Finish");
            Program.CurrMainWindowDataContext.InstallTab_PrinterInstallationStatus = CaptionInformation.LanguageManager.GetTranslation("PrinterInstallationStatus");
        }

        /// <summary>
        /// Sets the tray icon, the title and the visibility of each menu entry in three tiers. When
        /// disconnected, only the user manual stays visible. Kiosk mode has a fixed reduced menu.
        /// Otherwise visibility comes from the configuration, the user's admin flag and groups, and
        /// whether a sign-in has completed.
        /// </summary>
        private void UpdateUIByClientState()
        {
            // Disconnected: the connecting icon and title are used. Every entry is hidden except
            // the user manual, and the function returns before any user or state data is read.
            if (Program.IsConnectedToService() == false)
            {
                String iconName = "Assets/IconsWithStatus/TorrarioLogo_ConnectingToService.ico";
                String title = Program.CommonWindowTitle + String.Format(" ({0})", _("ConnectingToService", "Torrario"));

                SetIconsAndTitle(iconName, title);

                Program.CurrAppDataContext.IsVisibleModifyPrinterList = false;
                Program.CurrAppDataContext.IsVisibleSeparator1 = false;
                Program.CurrAppDataContext.IsVisibleSeeWhatsPrinting = false;
                Program.CurrAppDataContext.IsVisibleSeeAllManagedJobs = false;
                Program.CurrAppDataContext.IsVisibleSeparator2 = false;
                Program.CurrAppDataContext.IsVisibleLaunchTorrarioApp = false;
                Program.CurrAppDataContext.IsVisibleSeparator3 = false;
                Program.CurrAppDataContext.IsVisiblePrintDirectly = false;
                Program.CurrAppDataContext.IsVisiblePrintLater = false;
                Program.CurrAppDataContext.IsVisibleSeparator4 = false;
                Program.CurrAppDataContext.IsVisibleAskAtEveryPrint = false;
                Program.CurrAppDataContext.IsVisibleSeparator5 = false;
                Program.CurrAppDataContext.IsVisibleShowPrintNotification = false;
                Program.CurrAppDataContext.IsVisibleSeparator6 = false;
                Program.CurrAppDataContext.IsVisibleSetCertificateTrusted = false;
                Program.CurrAppDataContext.IsVisibleOpenAdministrator = false;
                Program.CurrAppDataContext.IsVisibleUserManual = true;
                Program.CurrAppDataContext.IsVisibleSignIn = false;
                Program.CurrAppDataContext.IsVisibleSeparator7 = false;
                Program.CurrAppDataContext.IsVisibleDiagnostics = false;
                Program.CurrAppDataContext.IsVisibleUninstall = false;

                return;
            }

            String title0 = Program.CommonWindowTitle;
            title0 += String.IsNullOrEmpty(Userinfo.name) ? "" : " (" + Userinfo.name + ")";
            String iconName0 = "Assets/IconsWithStatus/TorrarioLogo.ico";

            // Two bits of the state mask choose icon and title suffix. Example: only the
            // cloudOffline bit gives the CloudOffline icon and a ConnectionFailed suffix. Both
            // bits give the combined icon and both captions. Neither bit keeps the plain logo with
            // the user's name in the title.
            bool networkIssues = (stateValues & (1 << (int)stateManager.stateValue.cloudOffline)) != 0;
            bool unknownNetwork = (stateValues & (1 << (int)stateManager.stateValue.accessBlocked)) != 0;
            if (networkIssues && unknownNetwork)
            {
                iconName0 = "Assets/IconsWithStatus/TorrarioLogo_CloudOffline_UnknownNetwork.ico";
                title0 = Program.CommonWindowTitle + String.Format(" ({0}, {1})", _("ConnectionFailed"), _("UnknownNetwork"));
            }
            else if (networkIssues && !unknownNetwork)
            {
                iconName0 = "Assets/IconsWithStatus/TorrarioLogo_CloudOffline.ico";
                title0 = Program.CommonWindowTitle + String.Format(" ({0})", _("ConnectionFailed"));
            }
            else if (!networkIssues && unknownNetwork)
            {
                iconName0 = "Assets/IconsWithStatus/TorrarioLogo_UnknownNetwork.ico";
                title0 = Program.CommonWindowTitle + String.Format(" ({0})", _("UnknownNetwork"));
            }
            SetIconsAndTitle(iconName0, title0);

            // The kiosk menu always shows the see-what's-printing, print-notification and
            // user-manual entries. See-all-managed-jobs needs an admin user plus the option, and
            // the trust entry is macOS-only. Sign-in, print method and administrator entries stay
            // hidden.
            if (ZalneRen.DefaultValues.getKioskMode(false))
            {
                bool seeAllManagedJobs = Userinfo.isAdmin && ZalneRen.DefaultValues.getHaveSeeAllManagedJobsOptionInUI();
                bool certificateNotTrusted = OperatingSystem.IsMacOS() && (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSServerCertHash) && (!WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted));

                Program.CurrAppDataContext.IsVisibleModifyPrinterList = false;
                Program.CurrAppDataContext.IsVisibleSeparator1 = false;
                Program.CurrAppDataContext.IsVisibleSeeWhatsPrinting = true;
                Program.CurrAppDataContext.IsVisibleSeeAllManagedJobs = seeAllManagedJobs;
                Program.CurrAppDataContext.IsVisibleSeparator2 = true;
                Program.CurrAppDataContext.IsVisibleLaunchTorrarioApp = false;
                Program.CurrAppDataContext.IsVisibleSeparator3 = false;
                Program.CurrAppDataContext.IsVisiblePrintDirectly = false;
                Program.CurrAppDataContext.IsVisiblePrintLater = false;
                Program.CurrAppDataContext.IsVisibleSeparator4 = false;
                Program.CurrAppDataContext.IsVisibleAskAtEveryPrint = false;
                Program.CurrAppDataContext.IsVisibleSeparator5 = false;
                Program.CurrAppDataContext.IsVisibleShowPrintNotification = true;
                Program.CurrAppDataContext.IsVisibleSeparator6 = true;
                Program.CurrAppDataContext.IsVisibleSetCertificateTrusted = certificateNotTrusted;
                Program.CurrAppDataContext.IsVisibleOpenAdministrator = false;
                Program.CurrAppDataContext.IsVisibleUserManual = true;
                Program.CurrAppDataContext.IsVisibleSignIn = false;

                return;
            }

            // The trust entry appears only on macOS, when a server certificate hash is configured
            // but not yet trusted.
            bool showTrustCertificateOption = OperatingSystem.IsMacOS() && (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSServerCertHash) && (!WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted));

            // Printers - ModifyPrinterList
            bool showModifyPrinterList = ConfigurationUtils.ConfigInfoUtils.getConfiguration().userMayAddPrinter || Userinfo.isAdmin;

            // Preferences - Print Method defaults
            bool showPrintLater = ConfigurationUtils.ConfigInfoUtils.getConfiguration().enablePrintLater;
            bool showSeeAllManagedJobs = Userinfo.isAdmin && ZalneRen.DefaultValues.getHaveSeeAllManagedJobsOptionInUI();

            // 3 Options for Print Method defaults
            bool showAskAtEveryPrint = false;
            bool showShowUsePrintLaterByDefault = false;
            // Printing securely hides both print-method options. When print-later is the group
            // default, only ask-at-every-print is shown. Otherwise, with print-later enabled, both
            // the direct/later pair and ask-at-every-print are shown.
            if (!ConfigurationUtils.ConfigInfoUtils.getMustPrintSecurely(Userinfo.groups))
            {
                // Either "AskAtEveryPrint" or "UsePrintLaterByDefault"
                if (ConfigurationUtils.ConfigInfoUtils.getPrintLaterByDefault(Userinfo.groups))
                {
                    // Only show AskatEveryPrint, making user not bothered by folder-selections when
                    // printing (i.e. let him have print later as the default)
                    showAskAtEveryPrint = true;
                }
                else if (ConfigurationUtils.ConfigInfoUtils.getConfiguration().enablePrintLater && !ConfigurationUtils.ConfigInfoUtils.getMustPrintSecurely(Userinfo.groups))
                {
                    // Both "AskAtEveryPrint" or "ShowUsePrintLaterByDefault"
                    // Let user toggle back and forth
                    showShowUsePrintLaterByDefault = true;
                    showAskAtEveryPrint = true;
                }
            }

            bool showShowPrintNotification = true;

            bool isSignOutView = true;

            // Make sure all menu options are disabled if we lack "Uri", which is configured automatically in extractUserInfo when doing a login
            // This fixes the issue with e.g. 'Select Tenant'-option "I don't know what kind of email address to use" showing options under the client icon before login
            if (String.IsNullOrEmpty(Userinfo.Uri))
            {
                showModifyPrinterList = false;
                isSignOutView = false;
                showSeeAllManagedJobs = false;
                showPrintLater = false;
                showShowUsePrintLaterByDefault = false;
                showAskAtEveryPrint = false;
                showShowPrintNotification = false;
            }

            Program.CurrAppDataContext.IsVisibleModifyPrinterList = showModifyPrinterList;
            Program.CurrAppDataContext.IsVisibleSeparator1 = showModifyPrinterList;

            Program.CurrAppDataContext.IsVisibleSeeWhatsPrinting = isSignOutView;
            Program.CurrAppDataContext.IsVisibleSeeAllManagedJobs = showSeeAllManagedJobs;
            // Separator 2 stays visible when either entry above it is shown. Every other separator
            // follows the single option group it closes.
            Program.CurrAppDataContext.IsVisibleSeparator2 = isSignOutView || showSeeAllManagedJobs;

            Program.CurrAppDataContext.IsVisibleLaunchTorrarioApp = showPrintLater;
            Program.CurrAppDataContext.IsVisibleSeparator3 = showPrintLater;

            Program.CurrAppDataContext.IsVisiblePrintDirectly = showShowUsePrintLaterByDefault;
            Program.CurrAppDataContext.IsVisiblePrintLater = showShowUsePrintLaterByDefault;
            Program.CurrAppDataContext.IsVisibleSeparator4 = showShowUsePrintLaterByDefault;

            Program.CurrAppDataContext.IsVisibleAskAtEveryPrint = showAskAtEveryPrint;
            Program.CurrAppDataContext.IsVisibleSeparator5 = showAskAtEveryPrint;

            Program.CurrAppDataContext.IsVisibleShowPrintNotification = showShowPrintNotification;
            Program.CurrAppDataContext.IsVisibleSeparator6 = showShowPrintNotification;

            Program.CurrAppDataContext.IsVisibleSetCertificateTrusted = showTrustCertificateOption;
            Program.CurrAppDataContext.IsVisibleOpenAdministrator = Userinfo.isAdmin;
            Program.CurrAppDataContext.IsVisibleUserManual = true;
            Program.CurrAppDataContext.IsVisibleSignIn = true;

            // With no user name the plain SignIn caption is used. Otherwise the caption names the
            // signed-in user and the login method label from GetLoginMethod.
            if (String.IsNullOrEmpty(Userinfo.name))
            {
                Program.CurrAppDataContext.SignInText = Program.CurrAppDataContext.SignInToolTip = CaptionInformation.LanguageManager.GetTranslation("SignIn");
            }
            else
            {
                Program.CurrAppDataContext.SignInText = Program.CurrAppDataContext.SignInToolTip = CaptionInformation.LanguageManager.GetTranslation("SignInAnotherSignedInWithAs", Userinfo.name, GetLoginMethod());
            }
        }

        /// <summary>
        /// Reads the timer state before stopping it. A running timer means a silent Azure or kiosk
        /// sign-in was pending. The signed-in notification is shown only in that case and only when
        /// a PRT was detected. Hiding the window and clearing the status flag happen every time.
        /// </summary>
        public void DoLoginContinue()
        {
            bool timeoutEnabled = loginTimer.Enabled;
            loginTimer.Stop();

            Program.CurrMainWindow.SetVisibility(false);

            Program.CurrMainWindowDataContext.StatusTab_HasInfoForUser = false;
            if (timeoutEnabled && azurePrtAvailable)
            {
                Program.PlatformSpecificCalls.ShowUserNotification(Program.CommonWindowTitle, _("SignedInAs", Userinfo.name), IPlatformSpecificCalls.IconTypeEnum.Information);
            }
        }

        /// <summary>
        /// Returns a fresh GUID used as the OAuth state, which the caller sends to the service as
        /// LoginResp. The silent Azure route is tried only without forceUI, with a detected PRT,
        /// and when the tenant configuration fetched from the server has azureEnabled. Any failure
        /// falls back to the normal browser login.
        /// </summary>
        public string DoLogin(bool forceUI)
        {
            bool loginMS = false;
            if (!forceUI)
            {
                if (azurePrtAvailable)
                {
                    SimpleLog.Log.Info("UI: User has Azure PRT. Checking if tenant has Azure enabled or not.");

                    ServerCommunication.ServerComm.srvResponse srvResp;

                    // The server URL template is filled with port and tenant ID. Only an OK
                    // response is parsed, and any other status keeps loginMS false.
                    srvResp = ServerCommunication.ServerComm.srvComm(String.Format(ZalneRen.DefaultValues.ServerURL, ZalneRen.DefaultValues.ServerPort, ZalneRen.DefaultValues.TenantID));

                    if (srvResp.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        try
                        {
                            ConfigInformation.ConfigInfo tenantConfigInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<ConfigInformation.ConfigInfo>(srvResp.JSON);
                            if (tenantConfigInfo.azureEnabled)
                            {
                                SimpleLog.Log.Info("UI: User has Azure PRT, and tenant has Azure enabled. Will do an MS authentication.");
                                loginMS = true;
                            }
                            else
                            {
                                SimpleLog.Log.Info("UI: User has Azure PRT, but tenant has Azure disabled. Will do a normal authentication.");
                            }
                        }
                        catch (Exception e)
                        {
                            SimpleLog.Log.Info("UI: Failed to deserialize tenant config, Exception:", e);
                        }
                    }
                    else
                    {
                        SimpleLog.Log.Info("UI: Failed to check if tenant has Azure enabled or not, status code: {0}", srvResp.StatusCode);
                    }
                }
            }

            if (!loginMS)
            {
                SimpleLog.Log.Info("UI: Starting normal authentication.");

                Guid guid = Guid.NewGuid();
                String state = guid.ToString();
                String authURL = String.Format(ZalneRen.DefaultValues.AuthURL, ZalneRen.DefaultValues.authPort, ZalneRen.DefaultValues.TenantID);
                // The authorization code request carries the new state and the configured callback
                // URL as redirect_uri.
                String params0 = String.Format("?response_type=code&client_id=BelneZa&client_secret=CLIENT_SECRET&state={0}&redirect_uri={1}", state, ZalneRen.DefaultValues.BelneZaAuthCbURL);

                authURL += params0;
                // A non-empty Uri means a user was already signed in, so prompt=login makes the
                // identity provider ask for credentials again instead of reusing the session.
                if (!String.IsNullOrEmpty(Userinfo.Uri))
                {
                    authURL += "&prompt=login";
                }
                // Shell execution opens the URL in the default browser. This method does not wait
                // for the result; completion arrives later as a ContinueLogin event.
                Process.Start(new ProcessStartInfo(authURL) { UseShellExecute = true });

                return state;
            }
            else
            {
                SimpleLog.Log.Info("UI: Starting MS authentication (Azure).");

                Guid guid = Guid.NewGuid();
                String state = guid.ToString();
                String authURL = String.Format(ZalneRen.DefaultValues.AuthMS, ZalneRen.DefaultValues.TenantID);
                // prompt=none asks the provider to sign in silently with the existing session. The
                // window is hidden and the 30-second timer started. Without a ContinueLogin in
                // time, LoginTimeout re-requests login on the interactive path.
                String params0 = String.Format("&client_id=BelneZa&state={0}&prompt=none&redirect_uri={1}", state, ZalneRen.DefaultValues.BelneZaAuthCbURL);

                authURL += params0;

                Program.CurrMainWindow.SetVisibility(false);

                Process.Start(new ProcessStartInfo(authURL) { UseShellExecute = true });
                loginTimer.Interval = 30000;
                loginTimer.Start();
                return state;
            }
        }

        /// <summary>
        /// Builds the kiosk sign-in URL with a fresh state, the callback URL, the URL-encoded
        /// current session name, the machine name and the kiosk-mode value. It opens the URL in the
        /// browser, hides the window and starts the 30-second login timer.
        /// </summary>
        public string DoLoginKiosk()
        {
            Guid guid = Guid.NewGuid();
            String state = guid.ToString();
            String authURL = String.Format(ZalneRen.DefaultValues.AuthKioskURL, ZalneRen.DefaultValues.authPort, ZalneRen.DefaultValues.TenantID);
            String params0 = String.Format("?response_type=code&client_id=TorrarioKiosk&state={0}&redirect_uri={1}", state, ZalneRen.DefaultValues.BelneZaAuthCbURL);

            params0 += String.Format("&user={0}&ws={1}", System.Web.HttpUtility.UrlEncode(ZalneRen.DefaultValues.CurrentSessName), ZalneRen.DefaultValues.MachineName());
            params0 += String.Format("&client_secret={0}", ZalneRen.DefaultValues.getKioskModeValue(false));

            authURL += params0;

            Program.CurrMainWindow.SetVisibility(false);

            Process.Start(new ProcessStartInfo(authURL) { UseShellExecute = true });
            loginTimer.Interval = 30000;
            loginTimer.Start();

            return state;
        }
        /// <summary>
        /// The hub URL receives a single intent parameter. That parameter is the callback URL with
        /// a literal "{tenantdomain}" path segment, followed by state and client ID, all
        /// URL-encoded as one value. If encoding throws, the unencoded string is used. No timeout
        /// timer is started on this route.
        /// </summary>
        public string DoLoginHub()
        {
            Guid guid = Guid.NewGuid();
            String state = guid.ToString();
            String b2cHUBURL = String.Format(ZalneRen.DefaultValues.AuthHubURL, ZalneRen.DefaultValues.authPort);

            // builds the full URL
            String b2cIntent = ZalneRen.DefaultValues.BelneZaAuthCbURL + "/" + "{tenantdomain}";
            String psState = b2cIntent + "?state=" + state + "&client_id=BelneZa";
            try
            {
                psState = System.Web.HttpUtility.UrlEncode(psState);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("DoLoginHub: Ex : {0}", e);
            };

            b2cHUBURL = b2cHUBURL + "?intent=" + psState;

            SimpleLog.Log.Debug("DoLoginHub: auth : {0}", b2cHUBURL);

            Process.Start(new ProcessStartInfo(b2cHUBURL) { UseShellExecute = true });

            return state;
        }

        /// <summary>
        /// Refreshes the list only when the install tab is not current, or shows the list before
        /// installation started, or shows the no-printers view. A running installation or a results
        /// view is left intact. In every case the window is shown and activated afterwards.
        /// </summary>
        private void ShowInstallPage(List<PrinterInformation.QueueInfo> queues)
        {
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                if ((Program.CurrMainWindowDataContext.SelectedTab != (int)MainWindowDataContext.SelectedTabEnum.InstallTab) ||
                    ((Program.CurrMainWindowDataContext.SelectedTab == (int)MainWindowDataContext.SelectedTabEnum.InstallTab) &&
                     ((Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList && (Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted == false)) ||
                      (Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters == true)
                     )
                    )
                   )
                {
                    // No queues gives the no-printers view. Its second line depends on the single
                    // state value: accessBlocked shows UnknownNetwork, cloudOffline shows
                    // ConnectionFailed, and any other state hides the line.
                    if (queues.Count <= 0)
                    {
                        // No printers to install
                        Program.CurrMainWindowDataContext.InstallTab_ShowInstallationResults = false;
                        Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList = false;
                        Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = false;
                        Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters = true;
                        Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = 0;

                        switch (state)
                        {
                            case stateManager.stateValue.accessBlocked:
                                Program.CurrMainWindowDataContext.InstallTab_NoPrintersText2 = _("UnknownNetwork");
                                Program.CurrMainWindowDataContext.InstallTab_IsVisible_NoPrintersText2 = true;
                                break;

                            case stateManager.stateValue.cloudOffline:
                                Program.CurrMainWindowDataContext.InstallTab_NoPrintersText2 = _("ConnectionFailed");
                                Program.CurrMainWindowDataContext.InstallTab_IsVisible_NoPrintersText2 = true;
                                break;

                            default:
                                Program.CurrMainWindowDataContext.InstallTab_IsVisible_NoPrintersText2 = false;
                                break;
                        }
                    }
                    else
                    {
                        // Install printers GUI
                        Program.CurrMainWindowDataContext.InstallTab_ShowInstallationResults = false;
                        Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList = true;
                        Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = false;
                        Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters = false;
                        Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = 0;
                        // Add stays disabled on a freshly built list, so no printer is added
                        // before the user makes a selection.
                        Program.CurrMainWindowDataContext.InstallTab_IsEnabled_Add = false;

                        // The sign-ID column is shown unless the config explicitly sets
                        // clientHideSignId to true. The active-mark column is visible only for
                        // admins.
                        bool hideSignId = ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId.HasValue && ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId.Value ? true : false;
                        Program.CurrMainWindowDataContext.InstallTab_IsSignIDColumnVisible = !hideSignId;
                        Program.CurrMainWindowDataContext.InstallTab_IsActiveMarkColumnVisible = Userinfo.isAdmin;

                        Program.CurrMainWindowDataContext.InstallTab_FilteredPrinterList.Clear();
                        Program.CurrMainWindowDataContext.InstallTab_AllPrinterList.Clear();

                        // Captions for each printer
                        String modelText = CaptionInformation.LanguageManager.GetTranslation("Model");
                        String driverText = CaptionInformation.LanguageManager.GetTranslation("PrinterDriver");

                        // The same item object goes into both lists. The filtered list is the one
                        // shown, and the full list is kept for search. The search box is cleared
                        // so the filtered and full lists start out identical.
                        foreach (var printerQueue in queues)
                        {
                            // Fill either arrays with new objects retaining properties of incoming PrinterQueue object
                            ObservablePrinterListItem oPrinter = new ObservablePrinterListItem(printerQueue, modelText, driverText);
                            Program.CurrMainWindowDataContext.InstallTab_FilteredPrinterList.Add(oPrinter);
                            Program.CurrMainWindowDataContext.InstallTab_AllPrinterList.Add(oPrinter);
                        }

                        Program.CurrMainWindow.InstallTab_SearchTextBox.Text = "";
                    }

                    Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.InstallTab;
                }

                Program.CurrMainWindow.SetVisibility(true);
                Program.CurrMainWindow.Activate();
            });
        }
        /// <summary>
        /// Each progress message switches to the in-progress list view, sets the percentage from
        /// StatusValue, and makes the window visible again if it was hidden.
        /// </summary>
        private void ShowInstallProgress(PrinterInformation.Progress prog)
        {
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = prog.StatusValue;

                // Set to installation page
                Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.InstallTab;
                Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters = false;
                Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList = true;
                Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = true;
                Program.CurrMainWindowDataContext.InstallTab_ShowInstallationResults = false;
                Program.CurrMainWindow.SetVisibility(true);

            });
        }

        /// <summary>
        /// Clears previous results and adds one item per installed printer detail. The percentage
        /// is reset, and the window is shown on the results view.
        /// </summary>
        private void ShowInstallResults(PrinterInformation.PrinterDetails[] results)
        {
            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                // Set to installation page
                Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.InstallTab;
                Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters = false;
                Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList = false;
                Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = false;
                Program.CurrMainWindowDataContext.InstallTab_ShowInstallationResults = true;
                Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = 0;

                // Reset the results ui
                Program.CurrMainWindowDataContext.InstallTab_InstallationResults.Clear();
                foreach (var p in results)
                {
                    Program.CurrMainWindowDataContext.InstallTab_InstallationResults.Add(new ObservablePrinterListItem(p));
                }

                Program.CurrMainWindow.SetVisibility(true);
            });
        }

        /// <summary>
        /// Read by code outside this loop. It returns false before any user is known, and otherwise
        /// the flag cleared by the DismissCloseDialog action.
        /// </summary>
        public bool GetShowPrinterInstallCloseDialog()
        {
            if (Userinfo == null)
            {
                return false;
            }

            return Userinfo.ShowCloseDialog;
        }

        /// <summary>
        /// Shows the driver configuration tab with five step captions. The current step index comes
        /// from the message keyword. Keywords not listed leave the previous step. The window is
        /// shown at the end of every message.
        /// </summary>
        private void ShowDriverConfigurationProgress(DriverConfigurationInfo.DriverConfigurationProgress msg)
        {
            SimpleLog.Log.Info("UITasks: ShowDriverConfigurationProgress: Step {0} ({1})", msg.msgKeyword, msg.printerName);

            Avalonia.Threading.Dispatcher.UIThread.Invoke(() =>
            {
                // Change view to driver configuration progress
                Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.DriverConfigTab;

                Program.CurrMainWindowDataContext.DriverConfigurationTab_Header = CaptionInformation.LanguageManager.GetTranslation("CONFIGURATION_STARTED");
                Program.CurrMainWindowDataContext.DriverConfigurationTab_Step1_Text = CaptionInformation.LanguageManager.GetTranslation("DOWNLOADING_DRIVER");
                Program.CurrMainWindowDataContext.DriverConfigurationTab_Step2_Text = CaptionInformation.LanguageManager.GetTranslation("INSTALLING_PRINTER");
                Program.CurrMainWindowDataContext.DriverConfigurationTab_Step3_Text = CaptionInformation.LanguageManager.GetTranslation("OPENING_UI", msg.printerName);
                Program.CurrMainWindowDataContext.DriverConfigurationTab_Step4_Text = CaptionInformation.LanguageManager.GetTranslation("RECEIVING_RESULT");
                Program.CurrMainWindowDataContext.DriverConfigurationTab_Step5_Text = CaptionInformation.LanguageManager.GetTranslation("REMOVING_PRINTER", msg.printerName);

                switch (msg.msgKeyword)
                {
                    case DriverConfigurationInfo.DriverConfigTaskActivity.DownloadingFiles:
                        Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 0;
                        break;
                    case DriverConfigurationInfo.DriverConfigTaskActivity.InstallingPrinter:
                        Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 1;
                        break;
                    case DriverConfigurationInfo.DriverConfigTaskActivity.OpeningPrinterUI:
                        Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 2;
                        break;
                    case DriverConfigurationInfo.DriverConfigTaskActivity.ReceivingPrinterState:
                        Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 3;
                        break;
                    case DriverConfigurationInfo.DriverConfigTaskActivity.RemovingPrinter:
                        Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 4;
                        break;
                    // On UpdateFinished the step goes to 5, one second later to 6. Two seconds
                    // after that the window is hidden, the step reset to 0 and the status tab
                    // selected, about 3 seconds after the message in total.
                    case DriverConfigurationInfo.DriverConfigTaskActivity.UpdateFinished:
                        Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 5;
                        Program.FireOnce(1000, () =>
                        {
                            Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 6;

                            // If all were okay
                            Program.FireOnce(2000, () =>
                            {
                                // Return back to original page
                                Program.CurrMainWindow.SetVisibility(false);
                                Program.CurrMainWindowDataContext.DriverConfigurationTab_CurrentStep = 0;
                                Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.StatusTab;
                            });
                        });
                        break;
                }

                Program.CurrMainWindow.SetVisibility(true);
            });
        }

        /// <summary>
        /// Runs printui.exe with "/p /n" and the quoted printer name on a BackgroundWorker, so this
        /// loop is not blocked. When the worker finishes, the profile ID and a success flag are
        /// sent back to the service as LaunchDriverConfigUI_result.
        /// </summary>
        private void LaunchPrinterUI(DriverConfigurationInfo.DriverConfigurationProgress msg)
        {
            bool result = true;

            BackgroundWorker bw = new BackgroundWorker ();
            bw.WorkerReportsProgress = false;
            bw.WorkerSupportsCancellation = false;

            bw.DoWork += delegate (object? sender, DoWorkEventArgs eventArgs)
            {
                // The process is waited on in 30-second slices. retries counts the slices in which
                // it was still running.
                int waitTime = 30;          // Wait this amount per try (above this is almost a deadlock)
                int retries = 0;
                string args = "/p /n \"" + msg.printerName + "\" "; 	// "/p" means we are opening a custom UI for the printer

                SimpleLog.Log.Info("LaunchPrinterUI: Printer {0} initiated, args: {1}", msg.printerName, args);

                try
                {
                    using (Process p = new Process())
                    {
                        p.StartInfo = new ProcessStartInfo("printui.exe", args);
                        p.StartInfo.UseShellExecute = true;
                        p.StartInfo.CreateNoWindow = true;
                        p.StartInfo.Verb = "runas";
                        p.Start();

                        SimpleLog.Log.Info("LaunchPrinterUI: Printer {0} has Started processId: {1}", msg.printerName, p.Id);

                        while (true)
                        {
                            p.WaitForExit(1000 * waitTime);

                            if (p.HasExited) 
                            {
                                // User completed the settings without error
                                SimpleLog.Log.Info("LaunchPrinterUI: Printer {0} has exited", msg.printerName);
                                break;
                            }
                            else
                            {
                                // The settings windows has waited for too long. Untimately the window will close
                                if (++retries > 20)
                                {
                                    // Max time limit reached. Kill the app.
                                    SimpleLog.Log.Info("LaunchPrinterUI: Printer {0} killed", msg.printerName);
                                    p.Kill();
                                    p.WaitForExit(1000 * 10); // and wait 10 seconds
                                    result = false;
                                    break;
                                }

                                // We have retries left before everything fails...
                                SimpleLog.Log.Info("LaunchPrinterUI: Printer {0} retry: {1}", msg.printerName, retries);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Info("LaunchPrinterUI: Printer {0} Exception: {1}", msg.printerName, e.Message);
                    result = false;
                }
                finally
                {
                    // Send message back to the service that ui is closed
                    var confirm = new DriverConfigurationInfo.DriverConfigurationUIDone(msg.profileID, result);
                    var confirmStr = Newtonsoft.Json.JsonConvert.SerializeObject(confirm);
                    sendMessage(UICommunication.UIComm.UItasks.LaunchDriverConfigUI_result, Encoding.UTF8.GetBytes(confirmStr));
                }
            };

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Each field holds at most one open window of its kind. It is set and cleared only on the
        /// UI thread, through Invoke and the window's Closed handler.
        /// </summary>
        private DiagnosticsWindow? diagnosticsWindow = null;
        private JobManagerJobStatusWindow? jobManagerJobStatusWindow = null;
        private SpoolerJobStatusWindow? spoolerJobStatusWindow = null;

        /// <summary>
        /// Clears the cached certificate settings so the file on disk is read again. When a server
        /// certificate hash is configured, it refreshes the menu, which shows or hides the trust
        /// entry. If the certificate is untrusted, it shows a notification at most once per 24
        /// hours. Exceptions are logged at debug level only.
        /// </summary>
        [SupportedOSPlatform("macos")]
        public void CheckServerCertificateTrust()
        {
            try
            {
                // Clear cached info to make sure we re-read the configured file on disk.
                WSConfigurationInfo.WSConfigInfo.ForgetCachedCertSettings();

                // Only relevant to MacOS (runs out of container and server runs without ssl)
                if (!String.IsNullOrEmpty(WSConfigurationInfo.WSConfigInfo.WSServerCertHash))
                {
                    // Based on the new state, also update the UI accordingly (e.g. showing "Trust Certificate" in menu)
                    UpdateUIByClientState();

                    if (!WSConfigurationInfo.WSConfigInfo.WSServerCertIsTrusted)
                    {
                        SimpleLog.Log.Debug("UI: Server certificate is not trusted. Should ask user to trust it for us, once per day. (Last asked: {0})", lastAskTrustNotificationTime.HasValue ? lastAskTrustNotificationTime.Value.ToString() : "Never");

                        DateTime now = DateTime.Now;
                        // Example: if the last prompt was 23 hours ago, TotalDays is below 1 and
                        // nothing is shown. At 24 hours or more, or if the user was never asked,
                        // the notification appears and the timestamp is updated.
                        if (lastAskTrustNotificationTime == null || (now - lastAskTrustNotificationTime.Value).TotalDays >= 1)
                        {
                            // Remember this were we last asked.
                            lastAskTrustNotificationTime = now;

                            SimpleLog.Log.Debug("UI: Asking user to trust cert for us");

                            Program.PlatformSpecificCalls.ShowUserNotification(_("TorrarioCertificateRequiresPermissionTitle"), _("TorrarioCertificateRequiresPermissionText"), IPlatformSpecificCalls.IconTypeEnum.Information);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("UI: Caught exception in CheckServerCertificateTrust:", e);
            }
        }

        /// <summary>
        /// Gets the root certificate and asks the certificate manager to install it as trusted.
        /// Only on success is a new trust check queued, so the menu and notifications reflect the
        /// new state. A null certificate or an exception changes nothing.
        /// </summary>
        [SupportedOSPlatform("macos")]
        private void SetServerCertificateTrust()
        {
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2? rootCert = CertManagement.CertManager.GetRootCertificate();
                if (rootCert != null)
                {
                    SimpleLog.Log.Debug("UI: Trying to set root certificate trusted.");
                    bool trustCertSucceeded = CertManagement.CertManager.InstallCertAsTrustedOnMacOS(rootCert);
                    SimpleLog.Log.Debug("UI: Finished with trying to set root certificate trusted.");

                    if (trustCertSucceeded)
                    {
                        // (Check if incoming client command causes UI and Service to conclude that we still need trust)
                        EvtQ.EnqEvent(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.CheckServerCertificateTrust));
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("UI: Caught exception while trying to set certificate trust:", e);
            }
        }
        #endregion
    }
}
