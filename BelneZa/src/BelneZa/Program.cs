using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using SimpleLog;
using System.Reflection;
using System.Diagnostics;
using InstallerUtils;
using ZalneRen;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using UICommunication;
using WinPlatformSupportForClient;

namespace BelneZa;

/********************************************************************************
/// <summary>
/// ReqName:ClientUI::Do_Subtask
/// 
/// Description:
/// This is the entry point of the Client UI.
/// </summary>
///
/// Function-Parameters:
/// None
///
/// Return-Value:
/// None
///   
///*******************************************************************************/
public static class Program
{
    public static string CommonWindowTitle = $"Northwind BelneZa"; //NOTE: We MUST use a fixed hardcoded string here, because otherwise the window title doesn't match the X11 window class/ wm_class GTK_APPLICATION_ID!

    // Holds the name of the executing Assembly. 
    private static string? _currentAssemblyName = null;

    public static IPlatformSpecificCalls? PlatformSpecificCalls = null;

    public static AppDataContext? CurrAppDataContext = null;
    public static MainWindowDataContext? CurrMainWindowDataContext = null;
    public static HowToOpenWindowDataContext? CurrHowToOpenWindowDataContext = null;
    public static PrintMethodSelectionWindowDataContext? CurrPrintMethodSelectionWindowDataContext = null;
    public static DirectPrintAtOfflinePrintAnywhereWindowDataContext? CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext = null;
    public static SpoolerJobStatusWindowDataContext? CurrSpoolerJobStatusWindowDataContext = null;
    public static JobManagerJobStatusWindowDataContext? CurrJobManagerJobStatusWindowDataContext = null;
    public static PrinterInstallClosePopUpWindowDataContext? CurrPrinterInstallClosePopUpWindowDataContext = null;
    public static DiagnosticsWindowDataContext? CurrDiagnosticsWindowDataContext = null;

    public static MainWindow? CurrMainWindow = null;

    static public bool ShowHowToOpenWindowAndStop = false;

    static private ServiceCommThread _serviceCommThread = new ServiceCommThread();
    static private UITaskThread _uiTaskThread = new UITaskThread();

    static bool isGUICreated = false;

    /// <summary>
    /// Returns the name of the currently executing assembly.
    /// </summary>
    /// 
    /// <returns>The name of the currently executing assembly. The value is cached after the first call.</returns>
    public static string GetMainAssemblyName()
    {
        if (_currentAssemblyName == null)
        {
            _currentAssemblyName = Assembly.GetExecutingAssembly().GetName().Name;
        }
        return _currentAssemblyName;
    }

    /********************************************************************************
    /// <summary>
    /// ReqName:Main
    /// 
    /// Description:
    /// 
    /// Main entry point of the client. This method checks if an instance of
    /// the client is already running and in such case quits the client. If
    /// the client is started for the first time the GUI will be constructed
    /// and the subtask thread will be started.
    ///   
    /// Function-Parameters:
    /// string[] args:      arguments passed to main
    ///
    /// Return-Value:
    /// None
    ///   
    ///*******************************************************************************/
    [STAThread]
    public static int PlatformIndependentMain(string[] args, IPlatformSpecificCalls platformSpecificCalls)
    {
        bool userInteractive = Environment.UserInteractive;
        PlatformSpecificCalls = platformSpecificCalls;

        bool register = false;

        if (OperatingSystem.IsWindows() && args.Length > 0)
        {
            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i] == "-console")
                {
                    // do nothing, call already handled in ClientService
                    continue;
                }
                else if (args[i] == "-register")
                {
                    register = true;
                    continue;
                }
                else if (args[i] == "-unregister")
                {
                    if (OperatingSystem.IsWindows())
                    {
                        PlatformSpecificCalls.alwaysUnregisterInRegistry();
                    }
                    return 0;
                }
                else if (args[i] == "-LaunchUI")
                {
                    int CurrentSessionId = Process.GetCurrentProcess().SessionId;
                    Process[] procs = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                    int NumberOfProcessesInSession = 0;
                    foreach (var p in procs)
                    {
                        if (p.SessionId == CurrentSessionId)
                            ++NumberOfProcessesInSession;
                    }

                    Log.Debug("UI Client: Number of instances in this session: {0}", NumberOfProcessesInSession);
                    if (NumberOfProcessesInSession > 1)
                    {
                        ShowHowToOpenWindowAndStop = true;
                        Log.Info($"UI Client: Will only show HowToOpen window in this instance");
                    }

                }
            }
        }

        ZalneRen.DefaultValues.SetRootPath(ZalneRen.DefaultValues.getRootDataDir(ZalneRen.DefaultValues.RegPath));

        string sLogFile = $"BelneZa-{ZalneRen.DefaultValues.UserName()}.log";

        Log.SetFileListener(Path.Combine(ZalneRen.DefaultValues.LogPath, sLogFile), 1048576, 5, true);
        Log.SetLogLevel(LogLevel.DEBUG);
        Log.SetUnhandledExceptionLogging(true);

        Log.Info($"-------------------------------------------------------------------------");
        Log.Info("                  BelneZa starting parm: {0}", args.Length > 0 ? args[0] : "none");
        Log.Info($"-------------------------------------------------------------------------");

        ZalneRen.DefaultValues.CurrentSessName = ZalneRen.DefaultValues.UserName();

        if (ZalneRen.DefaultValues.getKioskMode(false))
        {
            string path = ZalneRen.DefaultValues.getKioskModeValue(false);

            if (path.Length > 10)
                Log.Info("BelneZa running as Kiosk, [{0}], {1}", path.Length, path.Substring(0, 6) + "....");
            else
                Log.Info("BelneZa running as Kiosk, [{0}], Length NOT correct, {1}", path.Length, path);
        }

        if (register && OperatingSystem.IsWindows())
        {
            // When started with the register parameter, start the executable in all sessions
            PlatformSpecificCalls.StartInAllSessions();
        }

        if (ShowHowToOpenWindowAndStop)
        {
            Log.Info("UI Client: Entering main GUI loop to show HowToOpen window");
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); //This blocks and continues with the code below after the Avalonia App is shut down.
            Log.Info("UI Client: Done with HowToOpen window, exiting");
            return 0;
        }
        else
        {
            if (OperatingSystem.IsWindows() && PlatformSpecificCalls.RestartIfNeededBySessionOrUserName())      // We can't use Main Loop code, because this can happen when parameter "-register" is set so MainLoop will not be dispatched. Calling Environment.Exit(0) in main loop code doesn't shut down.
            {
                return 0;
            }

            ZalneRen.DefaultValues.getAndSetDefaultURLs(ZalneRen.DefaultValues.RegCurrPath);
        }

        if (OperatingSystem.IsWindows() && PlatformSpecificCalls.EnsureOnlyOneInstanceIsRunning()) // Check if a previous instance is still around and quit in such case.
        {
            // Quit if there is another instance running.
            return -1;
        }
        Log.Info("UI Client: Starting workers");

        StartWorkers();

        Log.Info("UI Client: Entering main GUI loop");

        //Avalonia Support
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); //This blocks and continues with the code below after the Avalonia App is shut down.


        Log.Info("UI Client: Stopping workers");
        StopWorkers();
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning)
            .WithInterFont()
            .With(new Avalonia.MacOSPlatformOptions
            {
                DisableDefaultApplicationMenuItems = true,
                ShowInDock = false
            })
            .With(new Avalonia.Win32PlatformOptions
            {
                CompositionMode = new Avalonia.Win32CompositionMode[] { Avalonia.Win32CompositionMode.WinUIComposition, Avalonia.Win32CompositionMode.RedirectionSurface }
            });

    /******************************************************************************/
    /// <summary>
    /// ReqName:StartWorkers
    /// 
    /// Description:
    /// 
    /// Startup code for the workers. In this case the communication with the
    /// print service. This code will be called when the application will
    /// start.
    ///   
    /// </summary>
    /// Function-Parameters:
    /// None
    ///
    /// Return-Value:
    /// None
    ///   
    /// ***************************************************************************/
    static void StartWorkers()
    {
        Log.Info($"-------------------------------------------------------------------------");
        Log.Info($"                  BelneZa starting");
        Log.Info("                  Client version: [{0}]", PlatformSpecificCalls.GetClientVersion());
        Log.Info($"-------------------------------------------------------------------------");

        ServicePointManager.CheckCertificateRevocationList = false;
        ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);

        Log.SetConsoleListener(false);

        PersistentRegistry.Init((string data) =>
        {
            SendMessageToService((int)UIComm.UItasks.PersistentRegistryData, System.Text.Encoding.UTF8.GetBytes(data));
            return true;
        }, null);

        if (!OperatingSystem.IsWindows())
        {
            PlatformSpecificCalls.SubscribeToSleepModeChanges(
                () =>
                {  // On entering sleep mode
                    CreateUITask(new UICommunication.UIComm.UIEvent(UIComm.UItasks.SleepModeUpdate, null));
                },
                () =>
                {  // On exiting sleep mode
                    CreateUITask(new UICommunication.UIComm.UIEvent(UIComm.UItasks.WakeUpModeUpdate, null));
                }
            );
        }

        try
        {
            _serviceCommThread?.Start();
            _uiTaskThread?.Start();
        }
        catch (Exception e)
        {
            Log.Info($"UI Client Exception", e);
        }
    } //StartWorkers

    /******************************************************************************/
    /// <summary>
    /// ReqName:StopWorkers
    /// 
    /// Description:
    /// 
    /// Shutdown code for the workers. In this case the communication with the
    /// print service. This code will be called when the application is closed.
    ///   
    /// </summary>
    /// Function-Parameters:
    /// None
    ///
    /// Return-Value:
    /// None
    ///   
    /// ***************************************************************************/
    static void StopWorkers()
    {
        _uiTaskThread?.Stop();
        _serviceCommThread?.Stop();
    } //StopWorkers

    public static void CreateUITask(UIComm.UIEvent evt, bool onlyOneInstance = false)
    {
        _uiTaskThread?.EnqEvent(evt, onlyOneInstance);
    }

    public static bool IsConnectedToService()
    {
        return _serviceCommThread != null && _serviceCommThread.IsConnected();
    }

    public static void SendMessageToService(int cmd, byte[]? data)
    {
        Log.Info("UIClient: Sending to service: {0}, data = {1}", (UIComm.UItasks)cmd, data != null ? data.Length : 0);
        _serviceCommThread?.SendMessage(cmd, data);
    }

    public static bool IsGUICreated()
    {
        return isGUICreated;
    }

    public static bool GetShowPrinterInstallCloseDialog()
    {
        if (_uiTaskThread == null)
        {
            return false;
        }

        return _uiTaskThread.GetShowPrinterInstallCloseDialog();
    }

    static public void OnGUICreated()
    {
        isGUICreated = true;
        CurrAppDataContext?.OnGUICreated();
    }

    public static void BeforeWindowCreation()
    {
        CurrMainWindowDataContext = new MainWindowDataContext();
        CurrHowToOpenWindowDataContext = new HowToOpenWindowDataContext();
        CurrPrintMethodSelectionWindowDataContext = new PrintMethodSelectionWindowDataContext();
        CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext = new DirectPrintAtOfflinePrintAnywhereWindowDataContext();
        CurrSpoolerJobStatusWindowDataContext = new SpoolerJobStatusWindowDataContext();
        CurrJobManagerJobStatusWindowDataContext = new JobManagerJobStatusWindowDataContext();
        CurrPrinterInstallClosePopUpWindowDataContext = new PrinterInstallClosePopUpWindowDataContext();
        CurrDiagnosticsWindowDataContext = new DiagnosticsWindowDataContext();
    }


    /********** "Events" **********/

    /// <summary>
    /// The delays (ms) FireOnce is called with by name.
    /// </summary>
    public enum FireOnceIDs
    {
        OnPropertyChanged = 1
    }

    public static void FireOnce(int msecs, Action onElapsed)
    {
        Action? detach = null;

        var timer = new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(msecs)
        };

        EventHandler handler = (s, args) =>
        {
            onElapsed();       // ... do the one-time work
            timer.Stop();
            detach?.Invoke();  // unsubscribe from this timer only
        };

        detach = () => timer.Tick -= handler;

        timer.Tick += handler;
        timer.Start();
    }

    public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        Log.Info("ValidateCertificate: Policy = {0}", sslPolicyErrors);

        if (sslPolicyErrors == SslPolicyErrors.None)
        {
            // There are no errors, we're done!
            return true;
        }
        else
        {
            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // This is our self-signed certificate
                if (certificate.Subject.Equals(CompCommunication.CompCommHeader.subject))
                {
                    // It is our own certificate
                    return true;
                }
                else
                {
                    // There are some other errors, the certificate is no good
                    return false;
                }
            }
            else
            {
                // Errors appart from being self-signed, the certificate is no good
                Log.Error("ValidateCertificate: SSL validation failed");
                return false;
            }
        }
    }

    [STAThread]
    public static int Main(string[] args)
    {
        if (OperatingSystem.IsWindows())
            WinPlatformSupportForClient.WinPlatformSupportForClient.Initialize();

        IPlatformSpecificCalls platformSpecificCalls = OperatingSystem.IsWindows() ? new WinSpecificCalls() : new UnixSpecificCalls();
        return PlatformIndependentMain(args, platformSpecificCalls);
    }
} //class Program
