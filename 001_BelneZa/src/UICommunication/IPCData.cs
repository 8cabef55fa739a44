using System;
using UiC = UICommunication.UIComm;

namespace UICommunication
{
    public class UIComm
    {
    /// <summary>
    /// Marked with the attribute so instances can go through binary serialization.
    /// </summary>
    [Serializable]
    public class UIEvent
    {
        public int size { get; set; }
        public UiC.UItasks type { get; set; }
        public byte[] data { get; set; }

        /// <summary>
        /// size counts 4 bytes for an int plus the data length. Ten data bytes give 14, and null
        /// data gives 4.
        /// </summary>
        public UIEvent(UiC.UItasks _type, byte[] _data = null)
        {
            size = sizeof(int);
            if(_data != null)
                size += _data.Length;
            type = _type;
            data = _data;
        }
    }

    /// <summary>
    /// Numbered upward from 1, so inserting a member renumbers everything after it. StartNewVersion
    /// is fixed at 11111 and does not move.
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
        StartNewVersion = 11111
    }
  }
}
