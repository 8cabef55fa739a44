/*
 * Describes the messages exchanged with a user interface: a serializable UIEvent holding a task
 * code from UItasks and an optional byte payload. Most request codes are followed by their
 * matching response code. UIComm has no state, and its constructor does nothing.
 */
using System;
using System.Timers;
using System.Management;
using System.ServiceModel;

namespace UICommunication
{
    public class UIComm
    {
        public UIComm()
        { }

        [Serializable]
        public class UIEvent
        {

            /// <summary>
            /// size counts four bytes plus the payload length: a 10-byte payload gives 14, and a
            /// null payload gives 4 and leaves data null.
            /// </summary>
            public UIEvent(UItasks _type, byte[] _data=null)
            {
                size = 4;
                if (_data != null)
                {
                    size += _data.Length;
                }
                type = _type;
                data = _data;
            }

            /// <summary>
            /// All three properties have public setters, so assigning data later leaves size as the
            /// constructor computed it.
            /// </summary>
            public int size { get; set; }
            public UItasks type { get; set; }
            public byte[] data { get; set; }
        }

        /// <summary>
        /// Codes run consecutively from 1 to 38, while StartNewVersion sits apart at 11111.
        /// </summary>
        public enum UItasks
        {
            Init = 1,
            GetTenantIdReq = 2,
            GetTenantIdRsp = 3,
            GetConfigurationReq = 4,
            GetConfigurationRsp = 5,
            GetCaptionsInfoReq = 6,
            GetCaptionsInfoRsp = 7,
            GetPrinterReq = 8,
            GetPrinterRsp = 9,
            ConfigurationChanged = 10,
            PrintersChanged = 11,
            GetInstalledPrintersReq = 12,
            GetInstalledPrintersRsp = 13,
            SetAdsInformationInd = 14,
            Continue = 15,
            LoginReq = 16,
            LoginContinue = 17,
            GetUserSettingsReq = 18,
            GetuserSettingsRsp = 19,
            SetUserSettings = 20,
            SetUserSettingsInd = 21,
            StartInstall = 22,
            StartInstallPrinter = 23,
            DoneInstall = 24,
            StatusReq = 25,
            StatusRsp = 26,
            NewPrintjobNotification = 27,
            AskForPrintMethod = 28,
            AskForPrintMethodDone = 29,
            SwapLogFiles = 30,
            Quit = 31,
            BeginInstall = 32,
            InstallProgress = 33,
            InstallCancel = 34,
            InstallDone = 35,
            ClientConnected = 36,
            ClientDisConnected = 37,
            UninstallTorrario = 38,
            StartNewVersion = 11111
        };
    };
}
