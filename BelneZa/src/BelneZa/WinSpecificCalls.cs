/*
 * Windows implementation of the platform-calls interface for the desktop UI client. The
 * constructor registers the process's app user model ID and hooks session ending. The only state
 * is a toast notifier, created lazily on the first ShowUserNotification after a per-user
 * registration is written to the registry. The startup helpers return true when the caller should
 * stop this instance: in session 0, after relaunching as the session's user when running as
 * SYSTEM, or when another same-named instance in this session does not exit. Other methods check a
 * Windows service, send domain information to the service as JSON, and change native window styles
 * through user32.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Avalonia.Platform;
using Avalonia.Threading;
using InstallerUtils;
using Microsoft.Win32;
using Newtonsoft.Json;
using ZalneRen;
using SimpleLog;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using static SimpleLog.Log;
using static StateController.WsPrintSrvComm;

namespace BelneZa;



/// <summary>
/// Apart from the lazily created toast notifier, every member calls straight into Win32, WMI,
/// Active Directory, the registry or helper classes.
/// </summary>
public class WinSpecificCalls : IPlatformSpecificCalls
{

    /// <summary>
    /// The process ID, the registry subkey name and the notifier all use this one value, so the
    /// shell can tie toasts to the registered display name and icon.
    /// </summary>
    private const string AppUserModelId = "ObviVan.Torrario.WinClientUI";

    [DllImport("shell32.dll", SetLastError = true)]
    protected static extern void SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string AppID);


    public WinSpecificCalls()
    {
        // Set in the constructor, before any toast or window exists, so everything the process
        // shows is grouped under this ID.
        SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
#pragma warning disable CA1416
        // Subscribed once per instance; the handler removes itself on its first call.
        SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnded);
#pragma warning restore CA1416
    }

    /// <summary>
    /// Stays null until the first ShowUserNotification calls CreateToastNotifier; no other path
    /// sets it.
    /// </summary>
    protected ToastNotifier? toastNotifier = null;

    
    /// <summary>
    /// Writes the registration under HKCU\Software\Classes\AppUserModelId\&lt;id&gt;, then creates
    /// the notifier. A registry or file exception is logged and swallowed, so the notifier is still
    /// created after a failed registration. An exception from CreateToastNotifier itself is not
    /// caught here.
    /// </summary>
    protected void CreateToastNotifier()
    {
        try
        {
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey("Software\\Classes\\AppUserModelId\\" + AppUserModelId, true))
            {
                    
                if ( regKey != null )
                {
                    regKey.SetValue("DisplayName", Program.CommonWindowTitle, RegistryValueKind.String);
                    regKey.SetValue("IconBackgroundColor", "FFDDDDDD", RegistryValueKind.String);
                        // Icon for Settings, banner is not displayed here anymore
                    string iconPath = Path.Combine(DefaultValues.ImagesPath, "NotifyIcon.png");
                    // The icon is copied from the embedded asset only when no file exists at that
                    // path, so an existing file is reused as it is.
                    if ( !File.Exists(iconPath) )
                        {
                            using (Stream asset = AssetLoader.Open(new Uri("avares://" + Program.GetMainAssemblyName() + "/Assets/TorrarioLogoIcon.png"))) 
                                {
                                // FileMode.Create truncates a file left at that path before the
                                // copy.
                                using (FileStream destination = new FileStream(iconPath, FileMode.Create))
                                    {
                                    asset.CopyTo(destination);
                                    }
                                }
                        }                           

                    // Holds the local file path, not the avares URI, and is written whether or not
                    // the copy ran.
                    regKey.SetValue("IconUri", iconPath, RegistryValueKind.String);
                    }

                }
        }
        catch ( Exception ex )
        {
            Error("CreateToastNotifier: Caught exception:", ex);
        }
        // Outside the try, so it runs even when the registration step failed.
        toastNotifier = ToastNotificationManager.CreateToastNotifier(AppUserModelId);
    }    

    /// <summary>
    /// Index -16 selects the window's style word in GetWindowLong and SetWindowLong.
    /// </summary>
    protected const int GWL_STYLE = -16;
    /// <summary>
    /// System-menu command ID of the Close item, passed to EnableMenuItem together with
    /// MF_BYCOMMAND.
    /// </summary>
    protected const uint SC_CLOSE = 0xF060;
    protected const uint MF_BYCOMMAND = 0;
    protected const uint MF_ENABLED = 0;
    protected const uint MF_GRAYED = 1;
    protected const uint MF_DISABLED = 2;

    /// <summary>
    /// Standard Win32 style bits. Only WS_MINIMIZEBOX and WS_MAXIMIZEBOX are used in this class.
    /// </summary>
    [Flags]
    protected enum WindowStyles : uint
    {
        WS_BORDER = 0x800000,
        WS_CAPTION = 0xc00000,
        WS_CHILD = 0x40000000,
        WS_CLIPCHILDREN = 0x2000000,
        WS_CLIPSIBLINGS = 0x4000000,
        WS_DISABLED = 0x8000000,
        WS_DLGFRAME = 0x400000,
        WS_GROUP = 0x20000,
        WS_HSCROLL = 0x100000,
        WS_MAXIMIZE = 0x1000000,
        WS_MAXIMIZEBOX = 0x10000,
        WS_MINIMIZE = 0x20000000,
        WS_MINIMIZEBOX = 0x20000,
        WS_OVERLAPPED = 0x0,
        /// <summary>
        /// Combined value is 0xC00000 | 0x80000 | 0x40000 | 0x20000 | 0x10000 = 0xCF0000. C# allows
        /// the members defined further down to be referenced here.
        /// </summary>
        WS_OVERLAPPEDWINDOW = WS_OVERLAPPED | WS_CAPTION | WS_SYSMENU | WS_SIZEFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX,
        WS_POPUP = 0x80000000u,
        /// <summary>
        /// Combined value is 0x80000000 | 0x800000 | 0x80000 = 0x80880000.
        /// </summary>
        WS_POPUPWINDOW = WS_POPUP | WS_BORDER | WS_SYSMENU,
        WS_SIZEFRAME = 0x40000,
        WS_SYSMENU = 0x80000,
        WS_TABSTOP = 0x00010000,
        WS_VISIBLE = 0x10000000,
        WS_VSCROLL = 0x200000,
    }

    /// <summary>
    /// Declared as uint so the high style bit (WS_POPUP, 0x80000000) fits without a sign.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    protected static extern UInt32 GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    protected static extern UInt32 SetWindowLong(IntPtr hwnd, int index, UInt32 newStyle);
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    protected static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    protected static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);
#pragma warning disable CA1416
    /// <summary>
    /// Runs when Windows reports a logoff or shutdown. It unsubscribes first so a second
    /// SessionEnding cannot run it again. It then kills every other process of the same name in
    /// this session and closes the main window.
    /// </summary>
    protected void SystemEvents_SessionEnded(object sender, SessionEndingEventArgs e)
    {
        SystemEvents.SessionEnding -= new SessionEndingEventHandler(SystemEvents_SessionEnded);
        Error("UI: SESSION Ended, reason = {0}", e.Reason);
        // The match is by process name within the current session only. The current process is
        // excluded from this set.
        Process currentProcess = Process.GetCurrentProcess();
        // The query is lazy, so Count() and the foreach each call Process.GetProcesses() again and
        // may see different lists.
        var allProcesses = Process.GetProcesses().Where(p => p.ProcessName.Equals(currentProcess.ProcessName) && p.SessionId == currentProcess.SessionId && p.Id != currentProcess.Id);
        if ( allProcesses.Count() > 0 )
            {
            foreach (var prcs in allProcesses)
                {
                try
                    {
                        // Kill throws for a process that has already exited or cannot be opened.
                        // That is logged and the loop goes on with the rest.
                        prcs.Kill();
                    }
                    catch (Exception)
                    {
                        Error("UI: Not able to terminate process {0}", prcs.Id);
                    }
                 }
            }
        // Window calls must run on the UI thread. Invoke blocks this event thread until Close
        // returns.
        Dispatcher.UIThread.Invoke(new Action(() =>
            {
                Info("UI: Closing main window programmatically");
                Program.CurrMainWindow.Close();
            }));
    }
#pragma warning restore CA1416

    [SupportedOSPlatform("windows")]
    public void alwaysUnregisterInRegistry() {
            RegistryKey? rk;
            rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(DefaultValues.RunPath, true);
            if ( rk != null )
                {
#pragma warning disable CA1416
                // GetValue returns null for a missing value, so DeleteValue, which throws on a
                // missing name, runs only when the value exists.
                if ( (string?)rk.GetValue("PixWindowsUI") != null )
                    {
                    rk.DeleteValue("PixWindowsUI");
                    }
#pragma warning restore CA1416
                rk.Close();
                }
            else
                {
                Log.Debug("Not able to access RUN in currentUser");
                }
            return;
        }


//
// Starting with winXP each session has its own desktop, so if the user decides to use
// fast user switching the desktop will be lost and Torrario will be missed in the systray.
// To avoid this, we stop if running in session 0 and relaunch as the logged in user if running as SYSTEM
//
[SupportedOSPlatform("windows")]
public bool RestartIfNeededBySessionOrUserName() {
    // Returns true when the caller should stop: in session 0, and always after the SYSTEM branch,
    // whatever its outcome. Returns false only for a non-SYSTEM user in a non-zero session.
    Process currentProcess = Process.GetCurrentProcess();
    Info("We're running in Session {0}, User: {1}.", currentProcess.SessionId, DefaultValues.UserName());
    // Kept as uint because StartProcessAndBypassUAC takes the session as uint.
    uint sessionID = (uint) currentProcess.SessionId;
    if ( sessionID == 0 ) {
        Warning("Running in session 0, stopping this instance.");
        return true;
    }
    if ( DefaultValues.UserName().Equals("SYSTEM", StringComparison.CurrentCultureIgnoreCase))
        //
        // In service mode there will be no Torrario isntance running, so we won't receive any Spooler infos
        // and will never know when a new user logs in. So we have to relaunch our client as the user who
        // has logged in onto this session
        //
        {
        Info("Have to restart in same session but different user");
        //
        // Get the user name who is logged in on this session ( username is without domain part )
        //
        string sessUserName = ApplicationLoader.GetUsernameBySessionId((int)sessionID, false);
        // Case-insensitive. If the session's user name equals the current user name, relaunching
        // would give the same user, so the method stops without launching anything.
        if ( string.Compare(sessUserName, DefaultValues.UserName(), true) == 0 )
            {
            Warning("The logged in user of session {0} is {1}, so simple restart would not result in different user. Stopping this instance!", sessionID, sessUserName);
            return true;
            }
        //
        // Get the info out of the current process we need to start the new process
        //
        ApplicationLoader.EnablePrivelege();
        ApplicationLoader.ProcessInfo pInfo = ApplicationLoader.ExGetProcessInfoByPID(currentProcess.Id);
        //
        // Get the current process path and with it the current installation directory
        //
        String exeFile = Process.GetCurrentProcess().MainModule.FileName;

        Info("Launch ourselves in session: {0}, file: {1}", sessionID, exeFile);
        if (File.Exists(exeFile) == true)
            {
            ApplicationLoader.PROCESS_INFORMATION  procInfo;
            // procInfo is read only when the call reports success.
            if (ApplicationLoader.StartProcessAndBypassUAC(sessionID, exeFile, out procInfo))
                {
                Info("New process started (PID = {0}), We're stopping this instance (PID = {1})", procInfo.dwProcessId, currentProcess.Id);
                    //
                    // Store the current sessname in our default classes, as soon our parent process exits
                    // we're not able to ask windows.
                    // 
                DefaultValues.CurrentSessName = ApplicationLoader.GetUsernameBySessionId((int) sessionID, false);
                Info("Current Session Name set to {0}", DefaultValues.CurrentSessName); 
                }
            else
                {
                Error("Failed to start new process!");
                }
            }
        else
            {
            Error("Executable file not found: {0}", exeFile);
            }
        Info("Stopping this instance.");
        // Returns true even when the launch failed or the executable was missing, so an instance
        // running as SYSTEM never carries on.
        return true;
        }
    return false;
}    // RestartIfNeededBySessionOrUserName


//
// Allow client to autostart in all other sessions as the one the service is running in
// 
[SupportedOSPlatform("windows")]
public void StartInAllSessions() {
    Process currentProcess = Process.GetCurrentProcess();
    Info("StartInAllSessions: We're running in Session {0}, User: {1}.", currentProcess.SessionId, DefaultValues.UserName());
    // Sessions equal to this one are skipped. For example, running in session 1 with users in
    // sessions 1, 2 and 3 launches copies in 2 and 3 only.
    int sessionID = currentProcess.SessionId;
    //
    // Enable the needed privilege and get all sessions with a logged in user
    //
    ApplicationLoader.EnablePrivelege();
    List<int> sessions = ApplicationLoader.GetSessionsWithLoggedInUser();
    // A null session list means nothing is launched and nothing is logged.
    if ( sessions != null ) {
        foreach ( int sess in sessions ) {
            if ( sess != sessionID ) {
                //
                // Get the current process path and with it the current installation directory
                //
                String exeFile = Process.GetCurrentProcess().MainModule.FileName;
                Info("StartInAllSessions: Launch ourselves in session: {0}, file: {1}", sess, exeFile);
                if (File.Exists(exeFile) == true)
                    {
                    ApplicationLoader.PROCESS_INFORMATION  procInfo;
                    if (ApplicationLoader.StartProcessAndBypassUAC((uint) sess, exeFile, out procInfo))
                        {
                        Info("StartInAllSessions: New process started (PID = {0})", procInfo.dwProcessId);
                        }
                    else
                        {
                        Error("StartInAllSessions: Failed to start new process!");
                        }
                    }
                else
                    {
                    Error("StartInAllSessions: Executable file not found: {0}", exeFile);
                    }
                }
            }
        }
    }    // StartInAllSessions

//
// Make sure that there is no other instance of this program running in this session
//
[SupportedOSPlatform("windows")]
public bool EnsureOnlyOneInstanceIsRunning()
{
    // Polls once a second, up to 30 times, until no other same-named process remains in this
    // session. Returns true (stop) if one is still there after the last pass. Otherwise it removes
    // the Run value and returns false.
    bool allDone = false;
    int iterations = 0;
    Process currentProcess = Process.GetCurrentProcess();
    do {
        String? processName = currentProcess.ProcessName;
        // The result includes the current process, so a session count above 1 means at least one
        // other instance.
        var allProcesses = Process.GetProcessesByName(processName);
        Log.Debug("Found {0} processes with name: {1}", allProcesses.Count(), processName);

        var processesInCurrentSession = new List<Process>();
        foreach (var process in allProcesses)
        {          
            // Only this session counts, so instances in other users' sessions do not hold this one
            // back.
            if (process.SessionId == currentProcess.SessionId)
                {
                processesInCurrentSession.Add(process);
                }
        }
        //
        // First one for current sessions is allways ourselves
        //
        Log.Debug("Found {0} processes with name {1} in this session (SessionId = {2})", processesInCurrentSession.Count(), processName, currentProcess.SessionId);
        // For example, if another instance exits after about 3 seconds, the fourth pass counts 1,
        // allDone becomes true and iterations stays 3.
        if (processesInCurrentSession.Count() > 1)
            {
            Log.Debug("The process is already running {0} instances in session {1}, Waiting 1 sec.", processesInCurrentSession.Count(), currentProcess.SessionId);
            Thread.Sleep(1*1000);
            iterations++;
            } else
            {
            allDone = true;
            }
        } while ( !allDone && iterations < 30 ); 
    // iterations reaches 30 only when every pass found another instance. Any pass that finds none
    // ends the loop with allDone set.
    if ( iterations > 29 )
        {
        Log.Debug("The process didn't go away after 30 sec. Stopping this instance.");
        return true;
        }
    alwaysUnregisterInRegistry();
    return false;
}       // EnsureOnlyOneInstanceIsRunning

        

/// <summary>
/// Checks the state of the Windows service named "DorbeDex". When it is stopped, a warning is
/// written to the Windows event log. Any exception, such as one for a service that is not
/// installed, is logged at debug level, and nothing is returned.
/// </summary>
[SupportedOSPlatform("windows")]
public void CheckIfDorbeDexIsRunning()
{

    try
    {
        //
        // Check the status of the service
        //
        SimpleLog.Log.Debug("UIClient Intercommunication: Check if DorbeDex is available and running");
        var sc = new ServiceController("DorbeDex");
        if (sc != null)
        {
            // Refresh drops any cached state, so the Status read below asks the service control
            // manager.
            sc.Refresh();
            SimpleLog.Log.Debug("UIClient Intercommunication: DorbeDex status: {0}", sc.Status);
            if (sc.Status == ServiceControllerStatus.Stopped)
            {
                string strLogName = "BelneZa";
                string strMsg = "Torrario Service Unavailable";
                // Event id 249 is written under the source "BelneZa". Writing fails and falls
                // into the catch if that source cannot be used or created with the current rights.
                EventLog.WriteEntry(strLogName, strMsg, EventLogEntryType.Warning, 249);
            }
        }
    }
    catch (Exception ex)
    {
        SimpleLog.Log.Debug("UIClient Intercommunication: CheckIfDorbeDexIsRunning Exception1:", ex);
    }
} //CheckIfDorbeDexIsRunning

    [SupportedOSPlatform("windows")]
    public void GetAndSendAdsInfo() {
            string sendResult = "";
            List<AdsInformation.AdsInfo> adsInformationList = new List<AdsInformation.AdsInfo>();

            AdsInformation.AdsInfo adsInfo = new AdsInformation.AdsInfo();

            using ( ManagementObjectSearcher query =  new ManagementObjectSearcher (new SelectQuery("Win32_ComputerSystem")) ) {
                foreach (ManagementObject computerSystem in query.Get ()) {
                    // If WMI returns several rows, each overwrites the same adsInfo, so the last
                    // row wins.
                    if ( (bool) computerSystem["partofdomain"] == false) {
                        adsInfo.domainName = computerSystem["workgroup"].ToString();
                        Log.Debug("Workgroup: {0} ", adsInfo.domainName);
                    } else {
                        adsInfo.domainName = computerSystem["domain"].ToString();
                        Log.Debug("Domain: {0} ", adsInfo.domainName);
                        // RootDSE binds to the current security context's domain. The bind happens
                        // on the first Properties access, inside the try, so a lookup failure is
                        // logged and the domain name is still sent.
                        DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://RootDSE");
                        {
                            try {
                                if (directoryEntry != null) {
                                    // Each attribute is copied only when present. A missing one
                                    // keeps its default in AdsInfo.
                                    if ( directoryEntry.Properties ["defaultNamingContext"].Value != null )
                                        adsInfo.context = directoryEntry.Properties ["defaultNamingContext"].Value.ToString ();
                                    if ( directoryEntry.Properties ["serverName"].Value != null )
                                        adsInfo.serverName = directoryEntry.Properties ["serverName"].Value.ToString ();
                                    if ( directoryEntry.Properties ["dnsHostName"].Value != null )
                                        adsInfo.DNSName = directoryEntry.Properties ["dnsHostName"].Value.ToString ();
                                    if ( directoryEntry.Properties["ldapServiceName"].Value != null)
                                        adsInfo.LDAPService = directoryEntry.Properties ["ldapServiceName"].Value.ToString();
                                    Log.Debug ("   Default naming context: " + adsInfo.context);
                                    Log.Debug ("   DNS host name: "          + adsInfo.DNSName);
                                    Log.Debug ("   LDAP Service name: "      + adsInfo.LDAPService);
                                    Log.Debug ("   Server name: "            + adsInfo.serverName);
                                } else {
                                    Log.Error("GetAdInfo: AD lookup, root = null");
                                }
                            } catch ( Exception ex ) {
                                Log.Error("GetAdInfo: AD lookup exception", ex);
                            }
                        }
                    } 
                }
                // Added once after the loop, so the list always holds exactly one entry, even if
                // WMI returned no rows.
                adsInformationList.Add(adsInfo);
            }
            
            sendResult = JsonConvert.SerializeObject(adsInformationList);
            Program.SendMessageToService(MessagesToService.AdsDataResult, Encoding.UTF8.GetBytes(sendResult));
    }

    public string? GetClientVersion() {
        // Returns the entry assembly's version as text, or null when it has no version.
        return System.Reflection.Assembly.GetEntryAssembly().GetName().Version?.ToString();
    }


    

    /// <summary>
    /// Builds the ToastGeneric XML by hand. The first text element is the title, then one text
    /// element for each "\n"-separated part of the message, then an image with placement
    /// appLogoOverride.
    /// </summary>
    public void ShowUserNotification(string title, string message, IPlatformSpecificCalls.IconTypeEnum iconType)
    {

        XmlDocument toastXml = new XmlDocument();
        // toast
        XmlElement toast = toastXml.CreateElement("toast");
            toastXml.AppendChild(toast);
            // visual
            XmlElement visual = toastXml.CreateElement("visual");
                toast.AppendChild(visual);
                // binding
                XmlElement binding = toastXml.CreateElement("binding");
                visual.AppendChild(binding);
                XmlAttribute template = toastXml.CreateAttribute("template");
                    template.Value = "ToastGeneric";
                    binding.SetAttributeNode(template);
                    // text nodes
                    XmlElement txt = toastXml.CreateElement("text");
                        binding.AppendChild(txt);

                        txt.InnerText = title;

                    // For example, title "A" with message "x\ny" gives three text elements: A, x,
                    // y. An empty message adds one empty text element.
                    string[] messageComponents = message.Split("\n");
                    foreach ( string messageComponent in messageComponents )
                        {
                        txt = toastXml.CreateElement("text");
                            binding.AppendChild(txt);
                            txt.InnerText = messageComponent;    
                        }

                    // image
                    string iconFile, iconAssetFile;
                    // Any value other than the three named ones falls back to the Information
                    // icon.
                    switch ( iconType )
                        {
                            case IPlatformSpecificCalls.IconTypeEnum.Information:
                                iconFile = Path.Combine(DefaultValues.ImagesPath, "Information.png");
                                iconAssetFile = "avares://" + Program.GetMainAssemblyName() + "/Assets/NotificationIcons/Information.png";
                                break;
                                
                            case IPlatformSpecificCalls.IconTypeEnum.Warning:
                                iconFile = Path.Combine(DefaultValues.ImagesPath, "Warning.png");
                                iconAssetFile = "avares://" + Program.GetMainAssemblyName() + "/Assets/NotificationIcons/Warning.png";
                                break;
                            
                            case IPlatformSpecificCalls.IconTypeEnum.Error:
                                iconFile = Path.Combine(DefaultValues.ImagesPath, "Error.png");
                                iconAssetFile = "avares://" + Program.GetMainAssemblyName() + "/Assets/NotificationIcons/Error.png";
                                break;
                            default:
                                iconFile = Path.Combine(DefaultValues.ImagesPath, "Information.png");
                                iconAssetFile = "avares://" + Program.GetMainAssemblyName() + "/Assets/NotificationIcons/Information.png";
                                break;
                        }
                        // As with the notify icon, each icon is copied from the assets into
                        // ImagesPath once, and an existing file is reused.
                        if ( !File.Exists(iconFile) )
                            {
                                using (Stream asset = AssetLoader.Open(new Uri(iconAssetFile))) 
                                    {
                                    using (FileStream destination = new FileStream(iconFile, FileMode.Create))
                                        {
                                        asset.CopyTo(destination);
                                        }
                                    }
                            }                           
                        XmlElement image = toastXml.CreateElement("image");
                            binding.AppendChild(image);
                            XmlAttribute attrPlacement = toastXml.CreateAttribute("placement");
                                attrPlacement.Value = "appLogoOverride";
                                image.SetAttributeNode(attrPlacement);
                            XmlAttribute attrSrc = toastXml.CreateAttribute("src");
                                // Holds a local file path, like the IconUri registry value.
                                attrSrc.Value = iconFile;
                                image.SetAttributeNode(attrSrc);
                    
        // The first toast also writes the registry registration, through CreateToastNotifier.
        if ( toastNotifier == null ) {
            CreateToastNotifier();
        }
        ToastNotification notification = new ToastNotification(toastXml);
        toastNotifier.Show(notification);

    }

    /// <summary>
    /// Empty on Windows: the callbacks are never stored or called.
    /// </summary>
    [SupportedOSPlatform("macos")]
    public void SubscribeToSleepModeChanges(Action onEnterSleepMode, Action onLeaveSleepMode)
    {

    }
    
    [SupportedOSPlatform("macos")]
    public bool IsAltMenuKeyPressed()
    {
        // Always false on Windows.
        return false;
    }

    /// <summary>
    /// Clears only the two box bits and writes the word back, leaving all other bits as they were.
    /// For example, 0x16CF0000 &amp; ~0x30000 gives 0x16CC0000.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void DisableMinimizeMaximizeOfWindow(IntPtr hwnd)
    {
        // Change the window style to not show a minimize or maximize button
        uint value = GetWindowLong(hwnd, GWL_STYLE);
        value &= ~(uint) WindowStyles.WS_MINIMIZEBOX;
        value &= ~(uint) WindowStyles.WS_MAXIMIZEBOX;
        SetWindowLong(hwnd, GWL_STYLE, value);
    }


    [SupportedOSPlatform("windows")]
    public void DisableCloseOfWindow(IntPtr hwnd)
    {
        // Grays and disables the Close command in the window's system menu, looked up by command
        // ID. The combined flags are 0 | 1 | 2 = 3.
        EnableMenuItem(GetSystemMenu(hwnd, false), SC_CLOSE, MF_BYCOMMAND | MF_GRAYED | MF_DISABLED);
    }
}
