/*
 * Message types for the link between the UI and the service. A UIEvent pairs a UItasks code with
 * an optional byte payload and records its size. UItasks numbers the tasks, and UserCtrlAction is
 * the one-byte payload of UserControlAction. Both enums sit inside the UIComm class, so other
 * files refer to them as UIComm.UItasks, here through the UiC alias.
 */
using System;
using UiC = UICommunication.UIComm;

namespace UICommunication
{
    public class UIComm
    {
    /// <summary>
    /// Marked Serializable so a UIEvent can pass through .NET serialization as one object.
    /// </summary>
    [Serializable]
    public class UIEvent
    {
        public int size { get; set; }
        public UiC.UItasks type { get; set; }
        public byte[] data { get; set; }

        /// <summary>
        /// size is sizeof(int), which is 4, plus the payload length. A 10-byte payload gives 14.
        /// Null data gives 4 and leaves data null, so readers must check data before using it.
        /// </summary>
        public UIEvent(UiC.UItasks _type, byte[] _data = null)
        {
            size = sizeof(int);
            if(_data != null)
                size += _data.Length;
            type = _type;
            data = _data;
        }

        /// <summary>
        /// An event whose data is one byte (a flag or an action, e.g. 1 = bring the window to the
        /// front).
        /// </summary>
        public UIEvent(UiC.UItasks _type, byte _data) : this(_type, new byte[] { _data })
        {
        }
    }

    /// <summary>
    /// The one data byte of UserControlAction: what the user changed in the tray menu or dialogs.
    /// </summary>
    public enum UserCtrlAction
    {
        /// <summary>
        /// The values are fixed by hand because each one travels as a single byte, and the two
        /// sides must agree on them.
        /// </summary>
        SetNoPrintLater = 0,
        SetPrintLater = 1,
        ToggleAskAtEveryPrint = 2,
        ToggleShowPrintNotification = 3,
        DismissCloseDialog = 4
    }

    /// <summary>
    /// Init is 1 and each member after it is one higher, so UninstallTorrario is 38, Environment 39
    /// and PrintJobStatus 94. Adding or removing a member in the middle shifts every later value,
    /// and a peer using the old numbering would then misread tasks. New members are therefore
    /// safest at the end of the numbered run.
    /// </summary>
    public enum UItasks
    {
        Init = 1,
        GetTenantIdReq,
        GetTenantIdRsp,
        GetConfigurationReq,
        GetConfigurationRsp,
        GetCaptionsInfoReq,
        GetCaptionsInfoRsp,
        GetPrinterReq,
        GetPrinterRsp,
        ConfigurationChanged,
        PrintersChanged,
        GetInstalledPrintersReq,
        GetInstalledPrintersRsp,
        SetAdsInformationInd,
        Continue,
        LoginReq,
        LoginContinue,
        GetUserSettingsReq,
        GetuserSettingsRsp,
        SetUserSettings,
        SetUserSettingsInd,
        StartInstall,
        StartInstallPrinter,
        DoneInstall,
        StatusReq,
        StatusRsp,
        NewPrintjobNotification,
        AskForPrintMethod,
        AskForPrintMethodDone,
        SwapLogFiles,
        Quit,
        BeginInstall,
        InstallProgress,
        InstallCancel,
        InstallDone,
        ClientConnected,
        ClientDisConnected,
        UninstallTorrario,
        // The values of the Avalonia UI (BelneZa), numbered on from UninstallTorrario.
        Environment,
        DoQuit,
        TenantID,
        AuthCbURL,
        PersistReceive,
        PersistentRegistryData,
        User,
        UserControlAction,
        Config,
        CaptionInfo,
        StateUpdated,
        repopulateQueues,
        GetPrinterListJSON,
        LoginReqHub,
        LoginTimeout,
        LoginResp,
        LoginDone,
        GetPrinterSharesReq,
        GetPrinterSharesResp,
        DeletePrinterSharesReq,
        SetDefault,
        HideUIAfterInstall,
        StartInstallQueue,
        preparePrinterInstallInterface,
        InstallQueues,
        HidePrinterInstallPage,
        SubmitFile,
        SubmitDocument,
        NotifyPrintRefused,
        NotifyPrintCancelled,
        NotifyPrintStored,
        AskForDirectPrintAtOfflinePrintAnywhere,
        directPrintAtOfflinePrintAnywhereAnswer,
        DriverConfigStatus,
        DriverConfigNotifyUIIsReady,
        LaunchDriverConfigUI_result,
        spoolerJobStatus,
        UpdateSpoolerJobList,
        jobManagerJobStatus,
        UpdateJobManagerJobList,
        ComputerIsEnteringSleepMode,
        ComputerIsLeavingSleepMode,
        CheckServerCertificateTrust,
        SetServerCertificateTrust,
        ForceConfigurationUpdate,
        NotifyServerClientStartComplete,
        getClient,
        getPrinters,
        QueueSubmitURL,
        PrinterStatus,
        ClientLogLevel,
        ServletLogLevel,
        InstallQueue,
        InstallQueueDataReq,
        ADSData,
        PrintJobStatus,
        /// <summary>
        /// Set explicitly, so it stays 11111 however the run above it changes.
        /// </summary>
        StartNewVersion = 11111,
        // BelneZa's names for a value above: the same role and data.
        ContinueLogin = LoginContinue,
        getUser = GetUserSettingsReq,
        SetUser = SetUserSettingsInd,
        NotifyPrint = NewPrintjobNotification,
        printLaterAnswer = AskForPrintMethodDone,
        UI_TASK_PRINTLATER = AskForPrintMethodDone,
        showDiagnostics = StatusReq,
        UITASK_SERVICEINFO_CHANGED = StatusReq,
        UI_GetDiagnosticsLog = StatusReq,
        sendStatus = StatusRsp,
        rotatelog = SwapLogFiles,
        ServiceDisconnected = ClientDisConnected,
        UITASK_UNINSTALL_CLIENT = UninstallTorrario,
        VersionUpdate = StartNewVersion,
        UITASK_SHOW_LOGIN_WINDOW = LoginReq,
        UITASK_USERINFO_CHANGED = UserControlAction,
        SET_RADIO_BTN_SHOW_PRINTER_INSTALL_CLOSE_DIALOG = UserControlAction,
        UITASK_SET_SERV_CERT_TRUSTED = SetServerCertificateTrust,
        UITASK_OPEN_ADDPRINTERS = preparePrinterInstallInterface,
        SPOOLSERVICE_DIRECT_PRINT_AT_OFFLINE_PRINT_ANYWHERE_DONE = directPrintAtOfflinePrintAnywhereAnswer,
        UITASK_SEE_MANAGED_JOBS_LIST = spoolerJobStatus,
        SpoolerJobsUpdate = spoolerJobStatus,
        UITASK_SEE_ALL_MANAGED_JOBS_LIST = jobManagerJobStatus,
        GetJobManagerStatusWindowData = jobManagerJobStatus,
        SleepModeUpdate = ComputerIsEnteringSleepMode,
        WakeUpModeUpdate = ComputerIsLeavingSleepMode,
        // the add printers page: Add, Cancel, the progress and results, and Finish (done with the page)
        INSTALL_SELECTED_PRINTERS = BeginInstall,
        CANCEL_PRINTER_INSTALLATION = InstallCancel,
        UpdateInstallProgress = InstallProgress,
        UpdateInstallResults = InstallDone,
        UPDATE_CREDENTIALS_USER_INFORMATION = DoneInstall
    }
  }
}
