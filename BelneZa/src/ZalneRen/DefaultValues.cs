/*
 * Holds the process-wide settings as statics: fixed ports, file and folder names, server URL
 * templates and registry paths. Some of these are changed at run time. getAndSetDefaultURLs
 * rewrites the server URL templates from two environment variables or the built-in hosts.
 * SetRootPath derives the log, configuration and job folders and creates them. The remaining
 * helpers read and write values under HKLM and cache the workstation ID and network in WSId and
 * WSNetwork.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using SimpleLog;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO;
using System.Management;

namespace ZalneRen
{
    public static class DefaultValues
    {
        public const string         method          = "https";
        public const bool           useHttps        = false;
        public const string         UImethod        = "http";
        public const int            printPort       = 9100;
        public const int            snmpPort        = 161;
        public const string         RunToken        = "PixWindowsUI";
        public const string         WSToken         = "WSId";
        public const string         NetworkToken    = "WSNetwork";

        /// <summary>
        /// Mutable statics, unlike the consts above, so startup code can change them. TenantID,
        /// TenantName and CurrentSessName stay null until they are assigned.
        /// </summary>
        public static int           authPort        = 443;
        public static int           ServerPort      = 443;
        public static string        TenantID    = null;
        public static string        TenantName  = null;
        public static string        CurrentSessName  = null;

        public static string        WSId        = null;
        public static string        WSNetwork   = null;

        /// <summary>
        /// Interval values kept as plain ints. configSyncRetry is ten times taskManagerRetry, and
        /// UpgradeManagerRetry is four times WSManagerRetry.
        /// </summary>
        public static int           configSyncRetry      = 300000;
        public static int           taskManagerRetry     = 30000;
        public static int           WSManagerRetry       = 900000;
        public static int           UpgradeManagerRetry  = 3600000;
        /*
            We are using the same 'Format' for different keys.
            First key should always be without '{}' - which indicates the current Token/session for the logged on User.
            Second key should always have 'Format' - to indicate that we need to fill the Session/Token dynamically.
        */
        public static string RegPath                = @"SOFTWARE\torrario.net\BelneZa\";
        public static string RegUserPath            = @"SOFTWARE\torrario.net\BelneZa\Users\";                    // Total Path : HKLM\SOFTWARE\torrario.net\BelneZa\Users\<<next level will be userid>>
        public static string RegUserNamePath        = "SOFTWARE\\torrario.net\\BelneZa\\Users\\{0}\\";             // Total Path : HKLM\SOFTWARE\torrario.net\BelneZa\Users\<<specific user id is substituted here>>
        public static string RegUILaunch            = @"SOFTWARE\torrario.net\BelneZa\Users\LaunchUI\";
        public static string RunPath                = @"SOFTWARE\microsoft\windows\currentversion\run";
        public static string BrowserPath            = @"SOFTWARE\microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        public static string RedirRegPath           = @"SOFTWARE\torrario.net\Torrario Redirector\";

        public const string  ApiServer              = "api.vendor.example";
        public const string  AuthServer             = "auth.vendor.example";
        public static int    RedirectorPort         = 21336;
        public static int    taskManagementPort     = 21337;
        public static int    pipePort               = 21338;
        public static int    IppPrintPort           = 21339;
        /// <summary>
        /// The same number as IppPrintPort, and the port written into AuthCbURL.
        /// </summary>
        public static int    CallBackPort           = 21339;            // This is for now fixed
        public static string AuthURL                = "https://auth.vendor.example:{0}/oauth/authorize/tenant/{1}";    // Notice the Tenant in the auth server url
        public static string TokenURL               = "https://auth.vendor.example:{0}/oauth/token";
        public const string  AuthCbURL              = "http://localhost:21339/oauth/authorize";
        public static string ClientAuthURL          = "https://auth.vendor.example:{0}/oauth/client";
        public static string UpgradeURL             = "https://downloads.vendor.example/tenants/{0}/clients/{1}";  // tenant, zipname
        public const string  AppURL                 = "http://app.vendor.example";
        public const string  CaptionInfoURL         = "http://assets.vendor.example/captions/Caption_Client_ALL.json";
        public const string  GhostScriptURL         = "https://assets.vendor.example/3rdpartysoftware/GhostScript/WindowsVersion.json";
        public const string  SumatraPDFURL          = "https://assets.vendor.example/3rdpartysoftware/SumatraPDF/WindowsVersion.json";

        /// <summary>
        /// {0} is the port and {1} the tenant, both filled by string.Format. buildURLs replaces
        /// this value, so the host written here holds only until then.
        /// </summary>
        public static string ServerURL              = "https://api.vendor.example:{0}/v1/tenants/{1}";                 // Specific calls will be appended at the end
        public static string ServerAdminURL         = "https://api.vendor.example:{0}/v1/admin/tenants/{1}";           // Specific calls will be appended at the end

        public static string ConfigURL              = "";                                                           // tenant/{1}/config/client/
        public static string PrinterURL             = "";                                                           // tenant/{1}/printer/client/<<id>>
        public static string PrinterDrvUploadURL    = "/printerdriver";                                             // tenant/{1}/printerdriver/<<printerid>>
        public static string UserURL                = "";                                                           // tenant/{1}/user/<<id>>
        public static string JobURL                 = "";                                                           // tenant/{1}/job/client/{2}
        public static string WSURL                  = "";                                                           // tenant/{1}/workstation/<<id>>
        public static string PrinterDrvQueryURL     = "/internal/printerinfo/advertiseDrivers";
        public static string TaskURL                = "/internal/tasks?workstation={0}";
        public static string JobStatusURL           = "command/printjob/state";
        public static string TaskDoneURL            = "/internal/tasks/{0}/completed";
        public static string TaskProgressURL        = "/internal/tasks/{0}/progress";
        public static string TaskErrorURL           = "/internal/tasks/{0}/failed";
        public static string ProxyDoneURL           = "/internal/proxy/payload/{0}/delivered";
        public static string ProxyErrorURL          = "/internal/proxy/payload/{0}/failed";
        public static string ErrorURL               = "/internal/error/reportErrorResponse";

        /// <summary>
        /// A const with three string.Format slots ({0}, {1}, {2}). Unlike the URLs above, buildURLs
        /// does not rebuild it.
        /// </summary>
        public const string  TransferURL            = "https://{0}:{1}/file/{2}";

        /// <summary>
        /// Returns the part after the last '/'. "a/b/c" gives "c", and "a/b/" gives "" because
        /// Split leaves an empty final element. A string without '/' is returned unchanged, and
        /// null or empty gives String.Empty. Any string that contains '/' splits into at least two
        /// parts, so such input always takes the inner return.
        /// </summary>
        public static string getResourceID(string URL)
        {
            if (String.IsNullOrEmpty(URL))
                return String.Empty;
            else
            {
                if (URL.Contains('/'))
                {
                    char[] delimiter = { '/' };
                    string[] words = URL.Split(delimiter);
                    if (words.Length > 1)
                        return words[words.Length - 1];
                }
            }
            return URL;
        }

        public const string gsDir                  = "gs";
        public const string pdfDir                 = "sPdf";
        public const string ServiceExe             = "DorbeDex.exe";
        public const string ClientExe              = @"BelneZa.exe";
        public const string RedirectorExe          = "TorrarioRedirector.exe";
        public const string UnInsPortsExe          = @"uninsports.exe";
        public const string UnInstallExe           = @"unins000.exe";
        public const string ConfigFile             = @"Config.json";
        public const string CaptionInfoFile        = @"CaptionInfo.json";
        public const string CaptionTypesFile       = @"CaptionTypes.json";
        public const string PrinterFile            = @"Printers.json";
        public const string AdsFile                = @"Ads.json";
        public const string CodeName               = "BelneZaWindows.zip";
        public const string VersionName            = "WindowsClientVersion.json";
        public const string RedirCodeName          = "TorrarioRedirector.zip";
        public const string RedirVersionName       = "TorrarioRedirectorVersion.json";
        public const string LogDir                 = @"Logs";
        public const string JobDir                 = @"Jobs";
        public const string ConfDir                = @"Configuration";

        public static string RootPath               { get; set; }
        public static string LogPath                { get; set; }
        public static string JobPath                { get; set; }
        public static string ConfPath               { get; set; }

        /// <summary>
        /// StringEnumConverter writes these as names such as "JOB_NOT_FOUND" rather than numbers,
        /// so renaming a member changes the JSON text. OK is 0 and the rest count up from 1 to
        /// ALREADY_EXISTS at 14.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum ErrorCodes
        {
                OK = 0,
                OBJECTS_CHANGED,
                JOB_NOT_FOUND,
                PRINTER_NOT_FOUND,
                DEVICE_NOT_FOUND,
                SERVER_NOT_FOUND,
                UNKNOWN_PARAMETERS,
                INVALID_PARAMETERS,
                UNKNOWN_TASK,
                INVALID_STATE,
                INVALID_USER_CREDENTIALS,
                INVALID_CLIENT_TYPE,
                EXCEPTION,
                CONNECTION_FAILED,
                ALREADY_EXISTS
        }

        /// <summary>
        /// Rebuilds the five host-dependent templates from the given host names. The port and
        /// tenant placeholders are kept for later string.Format calls. TransferURL and the const
        /// URLs are left untouched.
        /// </summary>
        public static void buildURLs(string ApiServer, string AuthServer)
        {
            ServerURL = "https://" + ApiServer + ":{0}/v1/tenants/{1}";
            ServerAdminURL = "https://" + ApiServer + ":{0}/v1/admin/tenants/{1}";
            AuthURL = "https://" + AuthServer + ":{0}/oauth/authorize/tenant/{1}";    // Notice the Tenant in the auth server url
            TokenURL = "https://" + AuthServer + ":{0}/oauth/token";
            ClientAuthURL = "https://" + AuthServer + ":{0}/oauth/client";
        }

        /// <summary>
        /// Each environment variable overrides its host only when it is set and non-empty.
        /// Otherwise the built-in host is used. This must run before the URL templates are
        /// formatted, or callers still see the initial values.
        /// </summary>
        public static void getAndSetDefaultURLs()
        {
            // The locals hide the consts of the same name, so the fallback below has to name
            // DefaultValues explicitly to reach the built-in host.
            string ApiServer = Environment.GetEnvironmentVariable("XXX_TORRARIO_API");
            string AuthServer = Environment.GetEnvironmentVariable("XXX_TORRARIO_AUTH");

            if (string.IsNullOrEmpty(ApiServer))
                ApiServer = DefaultValues.ApiServer;
            if (string.IsNullOrEmpty(AuthServer))
                AuthServer = DefaultValues.AuthServer;

            SimpleLog.Log.Info("Starting with API: {0}, AUTH: {1}", ApiServer, AuthServer);
            DefaultValues.buildURLs(ApiServer, AuthServer);
        }

        /// <summary>
        /// Must run before LogPath, ConfPath or JobPath are read, since they are null until then.
        /// Directory.CreateDirectory also creates missing parent folders, and the Exists checks
        /// skip folders that are already there. For a root of C:\Data this gives C:\Data\Logs,
        /// C:\Data\Configuration and C:\Data\Jobs.
        /// </summary>
        public static void SetRootPath(string _RootPath)
        {
            RootPath = _RootPath;
            LogPath = System.IO.Path.Combine(RootPath, LogDir);
            ConfPath = System.IO.Path.Combine(RootPath, ConfDir);
            JobPath = System.IO.Path.Combine(RootPath, JobDir);
            if (!System.IO.Directory.Exists(RootPath))
                System.IO.Directory.CreateDirectory(RootPath);
            if (!System.IO.Directory.Exists(LogPath))
                System.IO.Directory.CreateDirectory(LogPath);
            if (!System.IO.Directory.Exists(ConfPath))
                System.IO.Directory.CreateDirectory(ConfPath);
            if (!System.IO.Directory.Exists(JobPath))
                System.IO.Directory.CreateDirectory(JobPath);
        }

        /// <summary>
        /// Reads a string value from the CurrentVersion key with read-only access. A missing key
        /// logs an error and returns String.Empty. A missing value returns null, because GetValue
        /// gives null and the cast keeps it. Exceptions are not caught, but the finally block
        /// closes the key first.
        /// </summary>
        public static string doGetCVRegistry(string keyName)
        {
            RegistryKey key = null;
            string sessVal = String.Empty;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "CurrentVersion", false);
                if (key==null)
                    SimpleLog.Log.Error("CurrentVersion: Not able to open directory");
                else
                    sessVal = (string)key.GetValue(keyName);
                SimpleLog.Log.Info("Registry: {0} = {1}", keyName, sessVal);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            return sessVal;
        }

        // ==========
        // Methods to access Workstation values from Registry
        // ==========
        private static string doGetWSinRegistry(string item)
        {
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "WS", true);
            if (pKey == null)
            {
                pKey = Registry.LocalMachine.CreateSubKey(DefaultValues.RegPath + "WS");
                if (pKey == null)
                {
                    SimpleLog.Log.Error("getWSinRegistry: Not able to create WS in registry");
                    return String.Empty;
                }
            }
            string pVal = (string)pKey.GetValue(item);
            if (pVal == null)
                pVal = String.Empty;
            pKey.Close();

            return pVal;
        }

        /// <summary>
        /// Stores the result in the static WSId as well as returning it, so later reads of WSId see
        /// the registry value.
        /// </summary>
        public static string getWSinRegistry()
        {
            DefaultValues.WSId = doGetWSinRegistry(DefaultValues.WSToken);
            SimpleLog.Log.Info("getWSinRegistry: WSId: {0}", DefaultValues.WSId);
            return DefaultValues.WSId;
        }

        public static string getNetworkinRegistry()
        {
            DefaultValues.WSNetwork = doGetWSinRegistry(DefaultValues.NetworkToken);
            SimpleLog.Log.Info("getNetworkinRegistry: Network: {0}", DefaultValues.WSNetwork);
            return DefaultValues.WSNetwork;
        }

        /// <summary>
        /// Writes both values, then updates the static copies. If the key cannot be opened or
        /// created, nothing is written and WSId and WSNetwork keep their old values.
        /// RegistryKey.SetValue throws ArgumentNullException for a null value.
        /// </summary>
        public static void setWSAndNetworkinRegistry(string wsId, string wsNetwork)
        {
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "WS", true);
            if (pKey == null)
            {
                pKey = Registry.LocalMachine.CreateSubKey(DefaultValues.RegPath + "WS");
                if (pKey == null)
                {
                    SimpleLog.Log.Error("setWSinRegistry: Not able to create WS in registry");
                    return;
                }
            }
            pKey.SetValue(DefaultValues.WSToken, wsId);
            pKey.SetValue(DefaultValues.NetworkToken, wsNetwork);
            DefaultValues.WSId = wsId;
            DefaultValues.WSNetwork = wsNetwork;
            SimpleLog.Log.Info("setWSinRegistry: WSId: {0}, network: {1}", DefaultValues.WSId, DefaultValues.WSNetwork);
            pKey.Close();
            return;
        }

        /// <summary>
        /// Does not create the key. If it is missing, the method only logs an error. The value is
        /// named after the client executable, so it applies to that program only.
        /// </summary>
        public static void setBrowserVersioninRegistry()
        {
            RegistryKey pKey = Registry.LocalMachine.OpenSubKey(DefaultValues.BrowserPath, true);
            if (pKey == null)
            {
                SimpleLog.Log.Error("setBrowserVersioninRegistry: Not able to open registry");
                return;
            }
            // 0x2710 is 10000 in decimal, the same figure written to the log below.
            pKey.SetValue(DefaultValues.ClientExe, 0x2710, RegistryValueKind.DWord);
            SimpleLog.Log.Info("setBrowserVersioninRegistry: Browser version: {0}", 10000);
            pKey.Close();
            return;
        }

        /// <summary>
        /// Prefers DataDir under CurrentVersion. If the key or the value is missing, it falls back
        /// to ProgramData, e.g. "C:\ProgramData\Torrario.net\BelneZa".
        /// </summary>
        public static string getRootDir()
        {
            // The returned folder is not created here. SetRootPath creates it when it is given
            // this path.
            RegistryKey pKey = null;
            pKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "CurrentVersion", true);
            if (pKey == null)
                return Path.Combine(Environment.ExpandEnvironmentVariables(@"%ProgramData%"), @"Torrario.net\BelneZa");

            string pVal = (string)pKey.GetValue("DataDir");
            if (pVal == null)
                return Path.Combine(Environment.ExpandEnvironmentVariables(@"%ProgramData%"), @"Torrario.net\BelneZa");

            pKey.Close();
            return pVal;
        }
    }
}
