/*
 * A view model for the tray icon's context menu: it holds the text, tooltip, visibility and
 * enabled state of each menu item as observable properties, plus the tray icon and four state
 * icons. The CommunityToolkit generator turns each field into a public property that raises
 * PropertyChanged, so bound menu items update when a value is assigned. The four state icons work
 * in two layers: callers set a resource key through SetPrintLater, SetAskAtEveryPrint or
 * SetShowPrintNotification, and the class's own PropertyChanged handler then loads the Bitmap for
 * that key under the current theme variant. The theme-change hook and OnGUICreated replay that
 * lookup so the bitmaps follow light or dark themes. Most OnMenuItem_ handlers log the click and,
 * only while Program reports a service connection, queue a UIEvent through Program.CreateUITask.
 * The rest open a web address in the system's default handler.
 */
using CaptionInformation;
using ConfigurationUtils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System.ComponentModel;

namespace BelneZa 
{
    public partial class AppDataContext : ObservableObject
    {
        /// <summary>
        /// Initial tray tooltip, bound through the generated TrayToolTipText property.
        /// </summary>
        [ObservableProperty]
        private string trayToolTipText = "Northwind BelneZa";

        //---------------------------------
        // MENU ITEM 1: Modify printer list
        //---------------------------------
        [ObservableProperty]
        private string modifyPrinterListText = "Modify printer list";
        [ObservableProperty]
        private string modifyPrinterListToolTip = "Modify printer list";

        /// <summary>
        /// Visibility and enabled flags come in pairs per item, so an item can stay shown but
        /// greyed out, or be hidden entirely.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleModifyPrinterList = true;
        [ObservableProperty]
        private bool isEnabledModifyPrinterList = true;

        /// <summary>
        /// Separators have their own visibility flags so a divider can be hidden together with the
        /// items around it.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleSeparator1 = true;


        //------------------------------
        // MENU ITEM 2: See what's printing
        //------------------------------
        [ObservableProperty]
        private string seeWhatsPrintingText = "See what's printing";
        [ObservableProperty]
        private string seeWhatsPrintingToolTip = "See what's printing";

        [ObservableProperty]
        private bool isVisibleSeeWhatsPrinting = true;
        [ObservableProperty]
        private bool isEnabledSeeWhatsPrinting = true;

        [ObservableProperty]
        private string seeAllManagedJobsText = "See all managed jobs";
        [ObservableProperty]
        private string seeAllManagedJobsToolTip = "See all managed jobs";

        [ObservableProperty]
        private bool isEnabledSeeAllManagedJobs = true;
        /// <summary>
        /// Starts hidden, unlike the neighbouring "See what's printing" item, so it appears only if
        /// something sets the flag to true at runtime.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleSeeAllManagedJobs = false;


        [ObservableProperty]
        private bool isVisibleSeparator2 = true;



        //----------------------------
        // MENU ITEM 3: Launch Torrario App
        //----------------------------

        [ObservableProperty]
        private string launchTorrarioAppText = "Launch Torrario.net APP";
        [ObservableProperty]
        private string launchTorrarioAppToolTip = "Launch Torrario.net APP";

        [ObservableProperty]
        private bool isVisibleLaunchTorrarioApp = true;
        [ObservableProperty]
        private bool isEnabledLaunchTorrarioApp = true;

        [ObservableProperty]
        private bool isVisibleSeparator3 = true;


        //-------------------------
        // MENU ITEM 5: Print directly
        //-------------------------
        [ObservableProperty]
        private string printDirectlyText = "Print directly";
        [ObservableProperty]
        private string printDirectlyToolTip = "Print directly";

        [ObservableProperty]
        private bool isVisiblePrintDirectly = true;
        [ObservableProperty]
        private bool isEnabledPrintDirectly = true;

        //-------------------------
        // MENU ITEM 6: Print later
        //-------------------------
        [ObservableProperty]
        private string printLaterText = "Print later";
        [ObservableProperty]
        private string printLaterToolTip = "Print later";

        [ObservableProperty]
        private bool isVisiblePrintLater = true;
        [ObservableProperty]
        private bool isEnabledPrintLater = true;

        [ObservableProperty]
        private bool isVisibleSeparator4 = true;



        //------------------------------
        // MENU ITEM 7: Ask at every print
        //------------------------------
        [ObservableProperty]
        private string askAtEveryPrintText = "Ask at every print";
        [ObservableProperty]
        private string askAtEveryPrintToolTip = "Ask at every print";

        [ObservableProperty]
        private bool isVisibleAskAtEveryPrint = true;
        [ObservableProperty]
        private bool isEnabledAskAtEveryPrint = true;

        [ObservableProperty]
        private bool isVisibleSeparator5 = true;


        //-------------------------------------
        // MENU ITEM 8: Show print notification
        //-------------------------------------
        [ObservableProperty]
        private string showPrintNotificationText = "Show print notification";
        [ObservableProperty]
        private string showPrintNotificationToolTip = "Show print notification";
    
        [ObservableProperty]
        private bool isVisibleShowPrintNotification = true;
        [ObservableProperty]
        private bool isEnabledShowPrintNotification = true;
        
        [ObservableProperty]
        private bool isVisibleSeparator6 = true;


        //-----------------------------
        // MENU ITEM 9: Diagnostics
        //-----------------------------
        [ObservableProperty]
        private string diagnosticsText = "Diagnostics";
        [ObservableProperty]
        private string diagnosticsToolTip = "Diagnostics";

        //---------------------------
        // MENU ITEM 10: Uninstall
        //---------------------------
        [ObservableProperty]
        private string uninstallText = "Uninstall";
        [ObservableProperty]
        private string uninstallToolTip = "Uninstall";


        //---------------------------------
        // MENU ITEM 11: Set certificate trusted
        //---------------------------------
        [ObservableProperty]
        private string setCertificateTrustedText = "Enable local, secure communication with Torrario Service";
        [ObservableProperty]
        private string setCertificateTrustedToolTip = "Enable local, secure communication with Torrario Service";

        /// <summary>
        /// Hidden by default; it only shows when its visibility flag is set at runtime.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleSetCertificateTrusted = false;

        [ObservableProperty]
        private bool isEnabledSetCertificateTrusted = true;


        //---------------------------------
        // MENU ITEM 12: Open administrator
        //---------------------------------
        [ObservableProperty]
        private string openAdministratorText = "Open admin";
        [ObservableProperty]
        private string openAdministratorToolTip = "Open administrator page";

        [ObservableProperty]
        private bool isEnabledOpenAdministrator = true;
        /// <summary>
        /// The admin item also starts hidden, while its enabled flag starts true.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleOpenAdministrator = false;

        //-----------------------------
        // MENU ITEM 13: User manual
        //-----------------------------
        [ObservableProperty]
        private string userManualText = "User manual";
        [ObservableProperty]
        private string userManualToolTip = "Open user manual";

        [ObservableProperty]
        private bool isVisibleUserManual = true;
        [ObservableProperty]
        private bool isEnabledUserManual = true;

        /// <summary>
        /// Sign-in flags have no matching text fields in this block; its text and tooltip are
        /// declared further down.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleSignIn = true;
        [ObservableProperty]
        private bool isEnabledSignIn = true;

        /// <summary>
        /// Unlike the earlier separators, this one starts hidden.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleSeparator7 = false;
        //------------------------
        // MENU ITEM 14: Diagnostics
        //------------------------
        [ObservableProperty]
        private bool isEnabledDiagnostics = true;
        /// <summary>
        /// Diagnostics and Uninstall both start hidden, although their text fields are declared
        /// above.
        /// </summary>
        [ObservableProperty]
        private bool isVisibleDiagnostics = false;

        [ObservableProperty]
        private bool isEnabledUninstall = true;
        [ObservableProperty]
        private bool isVisibleUninstall = false;

        [ObservableProperty]
        private string signInText = "Sign in";
        [ObservableProperty]
        private string signInToolTip = "Sign in";


        /// <summary>
        /// Tray icon loaded from an embedded avares asset; the URI's authority is the assembly name
        /// from Program.GetMainAssemblyName, so the lookup runs against that assembly's resources.
        /// </summary>
        [ObservableProperty]
        private WindowIcon trayIcon = 
            new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/IconsWithStatus/TorrarioLogo.ico")));

        /// <summary>
        /// Both subscriptions need Application.Current to be non-null when this object is built.
        /// Listening to its own PropertyChanged is how changes to the *IconResourceName properties
        /// turn into new bitmaps. The shown code never removes either handler.
        /// </summary>
        public AppDataContext()
        {
            this.PropertyChanged += AppDataContext_PropertyChanged;
            Application.Current.ActualThemeVariantChanged += OnActualThemeVariantChanged;
        }

        /// <summary>
        /// The field initializers load light-theme PNG files. Calling this once the GUI exists
        /// replays the theme handler so all four icons are swapped for the resources matching the
        /// actual theme. Call it after the application's resources are loaded, or the lookups find
        /// nothing and the defaults stay.
        /// </summary>
        public void OnGUICreated()
        {
            OnActualThemeVariantChanged(this, null);
        }

        /// <summary>
        /// Calls the handler directly with made-up event args, one per resource-name property,
        /// rather than raising PropertyChanged, so bound views get no notification for the names
        /// themselves. Only the icon properties change. The EventArgs value is ignored, which is
        /// why OnGUICreated can pass null.
        /// </summary>
        private void OnActualThemeVariantChanged(object? sender, EventArgs? e)
        {
            AppDataContext_PropertyChanged(sender, new PropertyChangedEventArgs(nameof(PrintDirectlyIconResourceName)));
            AppDataContext_PropertyChanged(sender, new PropertyChangedEventArgs(nameof(PrintLaterIconResourceName)));
            AppDataContext_PropertyChanged(sender, new PropertyChangedEventArgs(nameof(AskAtEveryPrintIconResourceName)));
            AppDataContext_PropertyChanged(sender, new PropertyChangedEventArgs(nameof(ShowPrintNotificationIconResourceName)));

        }
        /// <summary>
        /// Maps each *IconResourceName property to its Bitmap property by looking the key up under
        /// Application.Current.ActualThemeVariant. If the key is not found, the previous bitmap
        /// stays. A found resource must be a Bitmap for the cast to succeed. Assigning an icon
        /// raises PropertyChanged again with the icon's own name, which matches no branch here, so
        /// there is no recursion.
        /// </summary>
        private void AppDataContext_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PrintDirectlyIconResourceName))
            { 
                // The theme variant is passed explicitly, so the same key can resolve to different
                // bitmaps in light and dark themes.
                if (Application.Current.TryGetResource(PrintDirectlyIconResourceName, Application.Current.ActualThemeVariant, out object? resource))
                {
                    this.PrintDirectlyIcon = (Bitmap)resource;
                }
            }
            else if (e.PropertyName == nameof(PrintLaterIconResourceName))
            {
                if (Application.Current.TryGetResource(PrintLaterIconResourceName, Application.Current.ActualThemeVariant, out object? resource))
                {
                    this.PrintLaterIcon = (Bitmap)resource;
                }
            }
            else if (e.PropertyName == nameof(AskAtEveryPrintIconResourceName))
            {
                if (Application.Current.TryGetResource(AskAtEveryPrintIconResourceName, Application.Current.ActualThemeVariant, out object? resource))
                {
                    this.AskAtEveryPrintIcon = (Bitmap)resource;
                }
            }
            else if (e.PropertyName == nameof(ShowPrintNotificationIconResourceName))
            {
                if (Application.Current.TryGetResource(ShowPrintNotificationIconResourceName, Application.Current.ActualThemeVariant, out object? resource))
                {
                    this.ShowPrintNotificationIcon = (Bitmap)resource;
                }
            }
        }

        /// <summary>
        /// Defaults: print later selected (radio on), print directly off, ask at every print off,
        /// show notification on. Each bitmap below is the light-theme file matching its default key
        /// until OnGUICreated or a key change replaces it.
        /// </summary>
        [ObservableProperty]
        private string printDirectlyIconResourceName = "MenuImageRadioOff";
        [ObservableProperty]
        private Bitmap printDirectlyIcon = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/MenuIcons/mi_RadioOff_LightTheme.png")));

        [ObservableProperty]
        private string printLaterIconResourceName = "MenuImageRadioOn";
        [ObservableProperty]
        private Bitmap printLaterIcon = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/MenuIcons/mi_RadioOn_LightTheme.png")));


        [ObservableProperty]
        private string askAtEveryPrintIconResourceName = "MenuImageCheckOff";
        [ObservableProperty]
        private Bitmap  askAtEveryPrintIcon = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/MenuIcons/mi_CheckOff_LightTheme.png")));

        [ObservableProperty]
        private string showPrintNotificationIconResourceName = "MenuImageCheckOn";
        [ObservableProperty]
        private Bitmap showPrintNotificationIcon = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/MenuIcons/mi_CheckOn_LightTheme.png")));

        /// <summary>
        /// The generated setter raises PropertyChanged only when the key actually changes. Setting
        /// the same state twice does nothing; switching it triggers a theme-aware reload in
        /// AppDataContext_PropertyChanged.
        /// </summary>
        public void SetAskAtEveryPrint(bool askAtEveryPrint)
        {
            this.AskAtEveryPrintIconResourceName = askAtEveryPrint ? "MenuImageCheckOn" : "MenuImageCheckOff";
        }

        /// <summary>
        /// Same pattern as SetAskAtEveryPrint, using the check-mark keys.
        /// </summary>
        public void SetShowPrintNotification(bool showPrintNotification)
        {
            this.ShowPrintNotificationIconResourceName = showPrintNotification ? "MenuImageCheckOn" : "MenuImageCheckOff";
        }

        /// <summary>
        /// Keeps the two radio icons mutually exclusive. For example, printLater = true sets
        /// PrintDirectly to "MenuImageRadioOff" and PrintLater to "MenuImageRadioOn", and false
        /// gives the reverse. Each changed key then reloads its own bitmap.
        /// </summary>
        public void SetPrintLater(bool printLater)
        {
            string trueResourceName = "MenuImageRadioOn";
            string falseResourceName = "MenuImageRadioOff";

            this.PrintDirectlyIconResourceName = printLater ? falseResourceName : trueResourceName;
            this.PrintLaterIconResourceName = printLater ? trueResourceName : falseResourceName;
        }


        /// <summary>
        /// Menu handlers share one pattern: log, then queue a UIEvent only when
        /// Program.IsConnectedToService() is true. When disconnected, the click is logged and
        /// otherwise dropped. Every handler returns true whatever happens.
        /// </summary>
        public bool OnMenuItem_ModifyPrinterList()
        {
            SimpleLog.Log.Info("OnMenuItem: Add printers");
            if (Program.IsConnectedToService())
            {
                // No payload is needed for this task, so the event parameter is null.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_OPEN_ADDPRINTERS, null));
            }
            return true;
        }

        public bool OnMenuItem_SeeWhatsPrinting()
        {
            SimpleLog.Log.Info("OnMenuItem: See what's printing");
            if (Program.IsConnectedToService())
            {
                // Sends byte 1 as the event parameter; the shown code does not say what receives
                // it.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_SEE_MANAGED_JOBS_LIST, (byte)1));
            }
            return true;
        }

        /// <summary>
        /// Does not depend on the service connection. It opens the first configured hosting domain
        /// as an https address. With no domains configured, or a null list, nothing is opened. The
        /// configuration getter is called again for each access.
        /// </summary>
        public bool OnMenuItem_LaunchTorrarioApp()
        {
            SimpleLog.Log.Info("OnMenuItem: Launch Torrario App");
            #pragma warning disable CS8604 // Possible null reference argument.
            if (ConfigInfoUtils.getConfiguration().hostingDomains != null  &&  ConfigInfoUtils.getConfiguration().hostingDomains.Count() > 0)
            {
                try
                {
                    string url = string.Format("https://{0}", ConfigInfoUtils.getConfiguration().hostingDomains[0]);
                    ProcessStartInfo info = new ProcessStartInfo(url);
                    // UseShellExecute must be true for Process.Start to hand a URL to the
                    // operating system's default handler instead of treating it as an executable
                    // path.
                    info.UseShellExecute = true;
                    Process.Start(info);
                }
                catch (Exception ex) { SimpleLog.Log.Error("OnMenuItem, open Client, ex: {0}", ex.Message); }
            }
            #pragma warning restore CS8604 // Possible null reference argument.
            return true;
        }

        public bool OnMenuItem_PrintDirectly()
        {
            SimpleLog.Log.Info("OnMenuItem: UserInfo, PrintDirectly");
            if (Program.IsConnectedToService())
            {
                // Sends a fixed "no print later" action instead of a toggle. This method leaves
                // the radio icons unchanged; they move only when SetPrintLater is called.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_USERINFO_CHANGED, (byte)UICommunication.UIComm.UserCtrlAction.SetNoPrintLater));
            }
            return true;
        }

        public bool OnMenuItem_PrintLater()
        {
            SimpleLog.Log.Info("OnMenuItem: UserInfo, PrintLater");
            if (Program.IsConnectedToService())
            {
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_USERINFO_CHANGED, (byte)UICommunication.UIComm.UserCtrlAction.SetPrintLater));
            }
            return true;
        }

        public bool OnMenuItem_AskAtEveryPrint()
        {
            SimpleLog.Log.Info("OnMenuItem: UserInfo, AskAtEveryPrint");
            if (Program.IsConnectedToService())
            {
                // The action is a toggle, so the new state is not sent from here; the icon follows
                // only after SetAskAtEveryPrint is called with the result.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_USERINFO_CHANGED, (byte)UICommunication.UIComm.UserCtrlAction.ToggleAskAtEveryPrint));
            }
            return true;
        }

        public bool OnMenuItem_ShowPrintNotification()
        {
            SimpleLog.Log.Info("OnMenuItem: UserInfo, ShowPrintNotification");
            if (Program.IsConnectedToService())
            {
                // Also a toggle; the check icon changes only through SetShowPrintNotification.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_USERINFO_CHANGED, (byte)UICommunication.UIComm.UserCtrlAction.ToggleShowPrintNotification));
            }
            return true;
        }

        public bool OnMenuItem_Diagnostics()
        {
            SimpleLog.Log.Info("OnMenuItem: Show diagnostics");
            if (Program.IsConnectedToService())
            {
                // Diagnostics reuses the service-info-changed task with byte 1 as its parameter
                // rather than a dedicated diagnostics task.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_SERVICEINFO_CHANGED, (byte)1));
            }
            return true;
        }

        public bool OnMenuItem_Uninstall()
        {
            SimpleLog.Log.Info("OnMenuItem: Uninstall Torrario");
            if (Program.IsConnectedToService())
            {
                // Uninstall, like the other connected actions, sends no payload and relies on the
                // receiver of the queued task.
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_UNINSTALL_CLIENT, null));
            }
            return true;
        }


        public bool OnMenuItem_SeeAllManagedJobs()
        {
            SimpleLog.Log.Info("OnMenuItem: Show all managed job list");
            if (Program.IsConnectedToService())
            {
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_SEE_ALL_MANAGED_JOBS_LIST, (byte)1));
            }
            return true;
        }

        /// <summary>
        /// Queues the certificate-trust request with no payload; as with the other tasks, nothing
        /// is sent while disconnected.
        /// </summary>
        public bool OnMenuItem_SetCertificateTrusted()
        {
            SimpleLog.Log.Info("OnMenuItem: Set server certificate trust");
            if (Program.IsConnectedToService())
            {
                Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_SET_SERV_CERT_TRUSTED, null));
            }
            return true;
        }

        public bool OnMenuItem_OpenAdministrator()
        {
            SimpleLog.Log.Info("OnMenuItem: Launch Torrario Admin");
            #pragma warning disable CS8604 // Possible null reference argument.
            if (ConfigInfoUtils.getConfiguration().hostingDomains != null  &&  ConfigInfoUtils.getConfiguration().hostingDomains.Count() > 0)
            {
                try
                {
                    string url = string.Format("https://{0}/admin", ConfigInfoUtils.getConfiguration().hostingDomains[0]);
                    ProcessStartInfo info = new ProcessStartInfo(url);
                    info.UseShellExecute = true;
                    Process.Start(info);
                }
                catch (Exception ex) { SimpleLog.Log.Error("OnMenuItem, open admin, ex: {0}", ex.Message); }
            }
            #pragma warning restore CS8604 // Possible null reference argument.
            return true;
        }

        /// <summary>
        /// Both addresses start with the same fixed default. When captions are available, both are
        /// replaced by translations. The client-printing address wins whenever it is non-empty, and
        /// the user-manual address is used only as a fallback. So if the "FullUrlClientPrinting"
        /// translation is empty, "FullUrlUserManual" is opened; if both are empty, nothing is
        /// opened.
        /// </summary>
        public bool OnMenuItem_UserManual()
        {
            String sUrl = "https://docs.vendor.example/Torrario/en_US/help/user/";
            String sClientPrintUrl = "https://docs.vendor.example/Torrario/en_US/help/user/";

            if (CaptionInfoUtils.hasCaptions())
            {
                sUrl = LanguageManager.GetTranslation("FullUrlUserManual");
                sClientPrintUrl = LanguageManager.GetTranslation("FullUrlClientPrinting");
            }
            // Both candidate addresses are logged before either is opened, which records which
            // translations were picked up.
            SimpleLog.Log.Info("OnMenuItem: Manual request {0} / {1}", sUrl, sClientPrintUrl);

            try
            {
                if (!string.IsNullOrEmpty(sClientPrintUrl))
                {
                    Process.Start(new ProcessStartInfo(sClientPrintUrl) { UseShellExecute = true });
                }
                else if (!string.IsNullOrEmpty(sUrl))
                {
                    Process.Start(new ProcessStartInfo(sUrl) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                // A failure to launch is logged and swallowed, so the handler still returns true.
                SimpleLog.Log.Error("OnMenuItem. Manual Exception:", ex);
            }
            return true;
        }


        /// <summary>
        /// The one menu handler here that skips the connection check: the login window task is
        /// always queued, with byte 0 as its parameter.
        /// </summary>
        public bool OnMenuItem_SignIn()
        {
            SimpleLog.Log.Info("OnMenuItem: SignIn");
            Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.UITASK_SHOW_LOGIN_WINDOW, (byte)0));
            return true;
        }

    }
}
