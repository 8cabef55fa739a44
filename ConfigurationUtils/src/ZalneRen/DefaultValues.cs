/*
 * Holds process-wide settings for three install roots. These are fixed install and data paths,
 * file and executable names, local and remote ports, registry locations and value names, and the
 * service endpoint templates. The endpoint fields are mutable statics. getAndSetDefaultURLs picks
 * the API and auth hosts from environment variables and then from the Environment registry value,
 * and buildURLs with buildAuthURLs rewrites the templates from those hosts, so that step has to
 * run before any endpoint is formatted. SetRootPath derives and creates the log, configuration and
 * job folders. Most other methods are typed get/set wrappers over Registry.LocalMachine values
 * that go through getRegistry and setRegistry, plus caching of the workstation values in WSId and
 * WSNetwork.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;

namespace ZalneRen
{
    public static class DefaultValues
    {
        /// <summary>
        /// Both ports default to 443, the standard HTTPS port, which matches the https scheme used
        /// by the endpoint templates below.
        /// </summary>
        public static int authPort = 443;
        public static int ServerPort = 443;
        public static int WSManagerRetry = 259200000; //3 days (72 hours *3600000)
        /// <summary>
        /// 3600000 is one hour on the millisecond scale that the WSManagerRetry comment uses.
        /// </summary>
        public static int UpgradeManagerRetry = 3600000;
        /// <summary>
        /// RootPath and the three paths derived from it stay null until SetRootPath runs, so code
        /// that combines them with a file name must run after it.
        /// </summary>
        public static string RootPath { get; set; }
        public static string LogPath { get; set; }
        public static string JobPath { get; set; }
        public static string ConfPath { get; set; }
        /// <summary>
        /// No method in this class assigns the tenant or session fields. WSId and WSNetwork are
        /// filled by getWSinRegistry, getNetworkinRegistry and setWSAndNetworkinRegistry.
        /// </summary>
        public static string TenantID = null;
        public static string TenantName = null;
        public static string CurrentSessName = null;
        public static string WSId = null;
        public static string WSNetwork = null;
        public static int configSyncRetry = 300000;
        public static int taskManagerRetry = 30000;
        /// <summary>
        /// getstartAsVDI does not write this field, because its local variable of the same name
        /// shadows it, so the field keeps VDI_DISABLED unless it is assigned directly.
        /// </summary>
        public static VDITypes VDIType = VDITypes.VDI_DISABLED;
        public static bool runningAsVDI = false;
        public static bool WebServerSecure = false;

        /// <summary>
        /// getRootProgramDir chooses one of these three roots by registry path, and ImagesPath is
        /// built from ClientRootPath.
        /// </summary>
        public const string ClientRootPath = "C:\\Program Files\\Torrario.net\\Torrario Client";
        public const string RedirRootPath = "C:\\Program Files\\Torrario.net\\Torrario Redirector";
        public const string ConfigRootPath = "C:\\Program Files\\Torrario.net\\Torrario Configurator";

        /// <summary>
        /// These are the default data roots. getRootDataDir falls back to one of them and writes it
        /// to the DataDir value when no value is stored.
        /// </summary>
        public const string ClientDataPath = "C:\\ProgramData\\Torrario.net\\Torrario Client";
        public const string RedirDataPath = "C:\\ProgramData\\Torrario.net\\Torrario Redirector";
        public const string ConfigDataPath = "C:\\ProgramData\\Torrario.net\\Torrario Configurator";

        public const string method = "https";
        public const bool useHttps = false;
        public const string UImethod = "http";

        /// <summary>
        /// 9100, 515 and 161 are the well-known raw printing, LPD and SNMP ports, while ippPort
        /// reuses 443.
        /// </summary>
        public const int printPort = 9100;
        public const int ippPort = 443;
        public const int lprPort = 515;
        public const int snmpPort = 161;

        /// <summary>
        /// These are subkeys of Registry.LocalMachine. RegPath ends in a backslash, so RegPath +
        /// "WS" and RegPath + "CurrentVersion" name the same paths as RegWSPath and RegCurrPath,
        /// only without the trailing separator.
        /// </summary>
        public static string RegPath = @"SOFTWARE\torrario.net\Torrario Client\";
        public static string RegTNPath = @"SOFTWARE\torrario.net\Torrario Client\Tenant\";
        public static string RegCurrPath = @"SOFTWARE\torrario.net\Torrario Client\CurrentVersion\";
        public static string RegWSPath = @"SOFTWARE\torrario.net\Torrario Client\WS\";
        public static string RegUserPath = @"SOFTWARE\torrario.net\Torrario Client\Users\";
        public static string RegPrnPath = @"SOFTWARE\torrario.net\Torrario Client\Printers\";
        public static string RegPathRT = @"SOFTWARE\torrario.net\Torrario Client\RT";
        /// <summary>
        /// The {0} slot in these per-user templates takes a subkey name through string formatting.
        /// RegUserNamePath keeps a trailing backslash and RegUserMess does not.
        /// </summary>
        public static string RegUserRTPath = @"SOFTWARE\torrario.net\Torrario Client\Users\{0}\RT";
        public static string RegUserSettPath = @"SOFTWARE\torrario.net\Torrario Client\Users\{0}\Settings";
        public static string RegUserNamePath = @"SOFTWARE\torrario.net\Torrario Client\Users\{0}\";
        public static string RegUninstPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{CFA22547-4465-4382-B960-B4ADF6819041}_is1";
        public static string RegPoliciesPath = @"SOFTWARE\Policies\torrario.net\Torrario Client\";
        public static string RegUserMess = @"SOFTWARE\torrario.net\Torrario Client\Users\{0}";
        public static string RegUILaunch = @"SOFTWARE\torrario.net\Torrario Client\Users\LaunchUI\";
        /// <summary>
        /// These are registry value names, not paths. Many are read or written below under RegPath.
        /// ForceOfflineMode is read under RegPoliciesPath, WSToken and NetworkToken under the WS
        /// subkey, and environment under whatever path getAndSetDefaultURLs receives.
        /// </summary>
        public const string RunToken = "PixWindowsUI";
        public const string WSToken = "WSId";
        public const string NetworkToken = "WSNetwork";
        public const string WSGroups = "WSGroups";
        public const string WSCertRenewal = "WSCertRenewal";
        public const string WSRootCertHash = "WSRootCertHash";
        public const string WSServerCertHash = "WSServerCertHash";
        public const string StartAsVDI = "StartAsVDI";
        public const string KioskMode = "KioskMode";
        public const string DisableHTTPPrint = "DisableHTTPPrinting";
        public const string useGroupPerm = "useGroupPermissions";
        public const string forceAzurePrt = "forceAzurePrt";
        public const string DiscoverPrtDNS = "DiscoverPrintersByHostname";
        public const string DisableScannedDocumentEncryption = "DisableScannedDocumentEncryption";
        public const string KeepScannedDocumentsAfterUpload = "KeepScannedDocumentsAfterUpload";
        public const string ShowAllCompatiblePrintersAtOfflineModePrintAnywhere = "ShowAllCompatiblePrintersAtOfflineModePrintAnywhere";
        public const string HaveSeeAllManagedJobsOptionInUI = "HaveSeeAllManagedJobsOptionInUI";
        public const string ForceOfflineMode = "ForceOfflineMode";
        public const string NSDDisable = "NSDDisable";
        public const string NSDTimeIntervalSecs = "NSDTimeIntervalSecs";
        public const string NSDReconnectLimit = "NSDReconnectLimit";
        public const string userNameFormat = "UserNameFormat";
        public const string environment = "Environment";
        /// <summary>
        /// These paths lie outside the product's own keys. setBrowserVersioninRegistry writes to
        /// BrowserPath and setUninstallData writes to RegUninstPath.
        /// </summary>
        public static string RunPath = @"SOFTWARE\microsoft\windows\currentversion\run";
        public static string BrowserPath = @"SOFTWARE\microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
        public static string SessionData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\SessionData";
        public static string RegHttpDisabled = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers";
        public static string RegWinPrinters = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
        public static string RegWinTCPPorts = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";
        public static string RegWinProviders = @"SYSTEM\CurrentControlSet\Control\Print\Providers\Internet Print Provider\Ports\";

        public static string RedirRegPath = @"SOFTWARE\torrario.net\Torrario Redirector\";
        public static string RedirRegCurrPath = @"SOFTWARE\torrario.net\Torrario Client\CurrentVersion\";
        public static string RedirRegTNPath = @"SOFTWARE\torrario.net\Torrario Redirector\Tenant\";
        public static string RedirRegSettPath = @"SOFTWARE\torrario.net\Torrario Redirector\Settings\";
        public static string ConfigRegPath = @"SOFTWARE\torrario.net\Torrario Configurator\";
        public static string ConfigRegCurrPath = @"SOFTWARE\torrario.net\Torrario Configurator\CurrentVersion\";
        /// <summary>
        /// IppPrintPort and CallBackPort share 21339, and taskManagementPort and PDPBroadcastPort
        /// share 21337. AuthCbURL hard-codes 21339, so changing CallBackPort alone leaves AuthCbURL
        /// unchanged.
        /// </summary>
        public static int FtpServerPort = 21321;
        public static int JobforwardPort = 21335;
        public static int RedirectorPort = 21336;
        public static int pipePort = 21338;
        public static int taskManagementPort = 21337;
        public static int IppPrintPort = 21339;
        public static int CallBackPort = 21339;
        public static int PDPBroadcastPort = 21337;
        public static int WebServerSecurePort = 21343;

        /// <summary>
        /// These are the compiled defaults. getAndSetDefaultURLs may replace AuthServer, and
        /// buildURLs together with buildAuthURLs then overwrites every template in this group
        /// except UpgradeURL. A {0} that follows a colon is a port slot, and {1} follows the tenant
        /// segment of the path.
        /// </summary>
        public static string AuthServer = "auth.torrario.net";
        public static string AuthURL = "https://auth.torrario.net:{0}/oauth/authorize/tenant/{1}";
        public static string AuthHubURL = "https://sign-in.torrario.net:{0}/tenanthub";
        public static string AuthKioskURL = "https://auth.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
        public static string TokenURL = "https://auth.torrario.net:{0}/oauth/token";
        public static string ClientAuthURL = "https://auth.torrario.net:{0}/oauth/client";
        public static string AuthOnBehalf = "https://auth.torrario.net/oauth/{0}/onBehalfOf/token";
        public static string AuthMS = "https://auth.torrario.net/identity-providers/azure-login/signin?tenant_id={0}";
        public static string AuthSucces = "https://sign-in.torrario.net/response/{0}/success";
        public static string UpgradeURL = "https://torrario.s3-eu-west-1.amazonaws.com/tenants/{0}/clients/{1}";

        /// <summary>
        /// buildURLs rebuilds ServerURL from ApiServer. The empty URL fields that follow are
        /// assigned nowhere in this class. The relative paths carry their own {0} for a
        /// workstation, task or payload value.
        /// </summary>
        public static string ApiServer = "api.torrario.net";
        public static string ServerURL = "https://api.torrario.net:{0}/v1/tenants/{1}";
        public static string ConfigURL = "";
        public static string PrinterURL = "";
        public static string QueuesURL = "";
        public static string PrinterDrvUploadURL = "/printerdriver";
        public static string SoftwareDownloadURL = "";
        public static string UserURL = "";
        public static string JobURL = "";
        public static string WSURL = "";
        public static string NetworkURL = "";
        public static string PrinterDrvQueryURL = "/internal/printerinfo/advertiseDrivers";
        public static string TaskURL = "/internal/tasks?workstation={0}";
        public static string JobStatusURL = "command/printjob/state";
        public static string TaskTestURL = "/internal/tasks/{0}/acquireExclusiveAccess";
        public static string TaskDoneURL = "/internal/tasks/{0}/completed";
        public static string TaskProgressURL = "/internal/tasks/{0}/progress";
        public static string TaskErrorURL = "/internal/tasks/{0}/failed";
        public static string ProxyDoneURL = "/internal/proxy/payload/{0}/delivered";
        public static string ProxyErrorURL = "/internal/proxy/payload/{0}/failed";
        public static string AuditURL = "";
        public static string ScanURL = "";
        public static string CertURL = "";
        public static string ScanErrorURL = "";
        public static string ErrorURL = "/internal/error/reportErrorResponse";
        /// <summary>
        /// buildURLs sets this to the https scheme plus ApiServer, with no port and no path.
        /// </summary>
        public static string IPPAttribUrl = "";

        /// <summary>
        /// These are constants, so the environment selection in getAndSetDefaultURLs never changes
        /// them.
        /// </summary>
        public const string CaptionInfoURL = "https://assets.torrario.net/captions/Caption_Client_ALL.json";
        public const string ps2pdfURL = "https://assets.torrario.net/3rdpartysoftware/PS2PDF/WindowsVersion.json";
        public const string SumatraPDFURL = "https://assets.torrario.net/3rdpartysoftware/SumatraPDF/WindowsVersion.json";
        public const string mDNSURL = "https://assets.torrario.net/3rdpartysoftware/mDNS/WindowsVersion.json";
        public const string RicohInstURL = "https://assets.torrario.net/ricohInstaller/WindowsVersion{0}.json";
        public const string AppURL = "http://app.torrario.net";
        public const string CodeName = "BelneZaWindows.zip";
        public const string VersionName = "WindowsClientVersion.json";
        public const string RedirCodeName = "TorrarioRedirector.zip";
        public const string RedirVersionName = "TorrarioRedirectorVersion.json";
        public const string ConfigCodeName = "TorrarioConfigurator.exe";
        public const string AuthCbURL = "http://localhost:21339/oauth/authorize";
        /// <summary>
        /// The OAuth redirect the UI gives; the service sends it to the UI (UItasks.AuthCbURL).
        /// </summary>
        public static string BelneZaAuthCbURL = AuthCbURL;
        /// <summary>
        /// {0} takes a host, {1} a port and {2} the last path segment; the scheme is always https.
        /// </summary>
        public const string TransferURL = "https://{0}:{1}/file/{2}";

        public const string psDir = "ps";
        public const string ps2pdfDLL = "ps2pdf.dll";
        public const string pdfDir = "sPdf";
        public const string pdfExe = "SumatraPDF.exe";
        public const string mDNSDir = "mDNS";
        public const string mDNS32Exe = "bj86.msi";
        public const string mDNS64Exe = "bj64.msi";
        public const string riDir = "ri";
        public const string ServiceName = "DorbeDex";
        public const string ClientName = "BelneZa";
        public const string RedirectorName = "TorrarioRedirector";
        public const string ServiceExe = "DorbeDex.exe";
        public const string ClientExe = "BelneZa.exe";
        /// <summary>
        /// Folder of the client's notification images (NotifyIcon.png, Information.png, ...).
        /// </summary>
        public static string ImagesPath = ClientRootPath + "\\Images";
        public const string LogFileMaxSize = "LogFileMaxSize";
        public const string LogFileMaxNumber = "LogFileMaxNumber";

        public enum JobMessages
        {
            OK
        }

        /// <summary>
        /// The owner of this process; a Windows service runs as SYSTEM.
        /// </summary>
        public static string UserName()
        {
            return Environment.UserName;
        }
        public const string RedirectorExe = "TorrarioRedirector.exe";
        public const string RicohInstExe = @"TorrarioGoRicohInstaller\TorrarioGoRicohInstaller.exe";
        public const string UnInsPortsExe = "uninsports.exe";
        public const string UnInstallExe = "unins000.exe";
        public const string TorrarioPackage = "TorrarioPackage.txt";
        public const string ServiceSchTask = "DorbeDexTask.xml";
        public const string ConfigFile = "Config.json";
        public const string CaptionInfoFile = "CaptionInfo.json";
        public const string CaptionTypesFile = "CaptionTypes.json";
        public const string PrinterFile = "Printers.json";
        public const string AdsFile = "Ads.json";
        public const string nwFile = "Networks.json";
        public const string PrinterUsageHistoryFile = "PrinterUsageHistory.json";
        public const string LogDir = "Logs";
        public const string JobDir = "Jobs";
        public const string ConfDir = "Configuration";

        /// <summary>
        /// Under the Win32 contract, lpnSize carries the buffer capacity in and the copied or
        /// required length back out. MachineName relies on this for its retry.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetComputerNameEx(COMPUTER_NAME_FORMAT NameType, StringBuilder lpBuffer, ref uint lpnSize);

        /// <summary>
        /// The members map by position to the native values 0 through 7, so their order must not
        /// change.
        /// </summary>
        enum COMPUTER_NAME_FORMAT
        {
            ComputerNameNetBIOS,
            ComputerNameDnsHostname,
            ComputerNameDnsDomain,
            ComputerNameDnsFullyQualified,
            ComputerNamePhysicalNetBIOS,
            ComputerNamePhysicalDnsHostname,
            ComputerNamePhysicalDnsDomain,
            ComputerNamePhysicalDnsFullyQualified
        }

        /// <summary>
        /// Returns the DNS host name of this machine, falling back to Environment.MachineName when
        /// the native call fails twice. Off Windows (no kernel32) it is Environment.MachineName, the host name.
        /// </summary>
        public static string MachineName()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Environment.MachineName;
            // The first attempt uses a 260-character capacity, and the ref size tells the API how
            // much room the StringBuilder has.
            uint sizemachinename = 260;
            StringBuilder machinename = new StringBuilder((int)sizemachinename);
            bool success = GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname, machinename, ref sizemachinename);
            if (!success)
            {
                // After a failed call the API may have written the required length into
                // sizemachinename. The second buffer is therefore sized from that value rather
                // than from 260, which lets a name longer than the first buffer succeed on the
                // retry.
                machinename = new StringBuilder((int)sizemachinename);
                success = GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsHostname, machinename, ref sizemachinename);
            }
            if (!success)
            {
                return Environment.MachineName;
            }
            else {
                return machinename.ToString();
            }
        }

        /// <summary>
        /// StringEnumConverter makes Newtonsoft.Json write and read these as their names, so
        /// JOB_NOT_FOUND appears as "JOB_NOT_FOUND". Renaming a member changes the JSON text.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum ErrorCodes
        {
            OK,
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
            ALREADY_EXISTS,
            UPLOADED_CLOUD
        }

        /// <summary>
        /// JSON uses the names, but getstartAsVDI maps the registry DWORD by the numeric values 0,
        /// 1 and 2. The member order is therefore part of the stored format as well.
        /// </summary>
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public enum VDITypes
        {
            VDI_DISABLED,
            VDI_ENABLED,
            VDI_ENABLED_UPGRADE
        }

        /// <summary>
        /// Host selection runs in three stages, and later stages win. First come the compiled
        /// defaults, then the two environment variables, then the Environment value read from path.
        /// The resulting ApiServer and AuthServer always go to buildURLs, so this method must run
        /// before any endpoint template is formatted.
        /// </summary>
        public static void getAndSetDefaultURLs(string path) {
            //overwrites for dev only. if env is set, will overwrite above defaults
            string api = System.Environment.GetEnvironmentVariable("XXX_TORRARIO_API");
            string auth = System.Environment.GetEnvironmentVariable("XXX_TORRARIO_AUTH");
            // An unset or empty variable leaves the current host in place.
            if (string.IsNullOrEmpty(api)) {
                api = ApiServer;
            }
            else {
                ApiServer =  api;
            }
            if (string.IsNullOrEmpty(auth)) {
                auth = AuthServer;
            }
            else {
                AuthServer = auth;
            }
            // getCVRegistry returns an empty string when the key or the value is missing, so an
            // absent Environment value skips every override. The comparisons are exact and
            // case-sensitive: "Prod" matches none of them and leaves the hosts as set above.
            string env = DefaultValues.getCVRegistry(path, DefaultValues.environment);
            if (!string.IsNullOrEmpty(env)) {
                // The names are distinct, so at most one of these separate ifs can match. Together
                // they behave like an else-if chain.
                if (env.Equals("prod")) {
                    ApiServer =  "api.torrario.net";
                    AuthServer = "auth.torrario.net";
                }
                if (env.Equals("prod.us")) {
                    ApiServer =  "api.us.torrario.net";
                    AuthServer = "auth.us.torrario.net";
                }
                if (env.Equals("devenv")) {
                    ApiServer =  "api.devenv.torrario.net";
                    AuthServer = "auth.devenv.torrario.net";
                }
                if (env.Equals("devenv.us")) {
                    ApiServer =  "api.devenv.us.torrario.net";
                    AuthServer = "auth.devenv.us.torrario.net";
                }
                if (env.Equals("testenv")) {
                    ApiServer =  "api.testenv.torrario.net";
                    AuthServer = "auth.testenv.torrario.net";
                }
                if (env.Equals("testenv.us")) {
                    ApiServer =  "api.testenv.us.torrario.net";
                    AuthServer = "auth.testenv.us.torrario.net";
                }
                if (env.Equals("testenv2")) {
                    ApiServer =  "api2.testenv.torrario.net";
                    AuthServer = "auth2.testenv.torrario.net";
                }
                // The pattern matches only "dev" followed by exactly two digits as the whole
                // value. So "dev07" selects the api.dev07 and auth.dev07 hosts on the .dev domain,
                // while "dev7" or "dev123" change nothing. None of the fixed names above match it.
                Regex r = new System.Text.RegularExpressions.Regex(@"^(?<env>dev\d{2})$");
                if (r.IsMatch(env))
                {
                    ApiServer = "api." + env + ".torrario.dev";
                    AuthServer = "auth." + env + ".torrario.dev";                 
                }

            }
            // This runs even when nothing was overridden, so the templates are always derived from
            // the current ApiServer and AuthServer.
            buildURLs(ApiServer, AuthServer);
        }

        /// <summary>
        /// Only the three sign-in-related templates are set here, with their hosts chosen by the
        /// suffix of auth. The tests run from the most to the least specific suffix. A host ending
        /// in the devenv US suffix also ends in each shorter suffix tested later, so moving a
        /// broader test earlier would send it to the wrong sign-in host.
        /// </summary>
        public static void buildAuthURLs(string auth) {
            if (auth.EndsWith(".devenv.us.torrario.net"))
            {
                AuthHubURL = "https://sign-in.devenv.us.torrario.net:{0}/tenanthub";
                AuthSucces = "https://sign-in.devenv.us.torrario.net/response/{0}/success";
                AuthKioskURL = "https://auth.devenv.us.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
            }
            else if (auth.EndsWith(".devenv.torrario.net"))
            {
                AuthHubURL = "https://sign-in.devenv.torrario.net:{0}/tenanthub";
                AuthSucces = "https://sign-in.devenv.torrario.net/response/{0}/success";
                AuthKioskURL = "https://auth.devenv.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
            }
            else if (auth.EndsWith(".testenv.us.torrario.net"))
            {
                AuthHubURL = "https://sign-in.testenv.us.torrario.net:{0}/tenanthub";
                AuthSucces = "https://sign-in.testenv.us.torrario.net/response/{0}/success";
                AuthKioskURL = "https://auth.testenv.us.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
            }
            else if (auth.EndsWith(".testenv.torrario.net"))
            {
                AuthHubURL = "https://sign-in.testenv.torrario.net:{0}/tenanthub";
                AuthSucces = "https://sign-in.testenv.torrario.net/response/{0}/success";
                AuthKioskURL = "https://auth.testenv.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
            }
            else if (auth.EndsWith(".us.torrario.net"))
            {
                AuthHubURL = "https://sign-in.us.torrario.net:{0}/tenanthub";
                AuthSucces = "https://sign-in.us.torrario.net/response/{0}/success";
                AuthKioskURL = "https://auth.us.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
            }
            else if (auth.EndsWith(".torrario.net"))
            {
                AuthHubURL = "https://sign-in.torrario.net:{0}/tenanthub";
                AuthSucces = "https://sign-in.torrario.net/response/{0}/success";
                AuthKioskURL = "https://auth.torrario.net:{0}/oauth/authorize/tenant/{1}/kiosk";
            }
            else if (auth.EndsWith(".torrario.dev"))
            {
                // The pattern pulls the devNN label from between two dots: for a host containing
                // ".dev07." the group captures "dev07", which is then reused for the sign-in and
                // auth hosts.
                Regex r = new System.Text.RegularExpressions.Regex(@"\.(?<env>dev\d{2})\.");
                if (r.IsMatch(auth))
                {
                    string env = r.Match(auth).Groups["env"].Value;
                    AuthHubURL = "https://sign-in." + env + ".torrario.dev:{0}/tenanthub";
                    AuthSucces = "https://sign-in." + env + ".torrario.dev/response/{0}/success";
                    AuthKioskURL = "https://auth." + env + ".torrario.dev:{0}/oauth/authorize/tenant/{1}/kiosk";
                }
                else {
                    // When no branch applies, the three templates keep the values they already
                    // had, either the compiled defaults or those from an earlier call.
                    SimpleLog.Log.Error("Cannot determine environment from URL: " + auth);
                }
            }
            else
            {
                SimpleLog.Log.Error("Cannot determine environment from URL: " + auth);
            }
        }

        public static void buildURLs(string api, string auth) {
            SimpleLog.Log.Info("Running with API: {0}, AUTH: {1}", api, auth);
            ServerURL = "https://" + api + ":{0}/v1/tenants/{1}";
            AuthURL = "https://" + auth + ":{0}/oauth/authorize/tenant/{1}";
            // For a host with an unrecognized suffix, buildAuthURLs only logs an error, and the
            // templates assigned in this method are still rebuilt.
            buildAuthURLs(auth);
            TokenURL = "https://" + auth + ":{0}/oauth/token";
            ClientAuthURL = "https://" + auth + ":{0}/oauth/client";
            // AuthOnBehalf and AuthMS have no port slot, so their {0} is a path or query value
            // rather than a port.
            AuthOnBehalf = "https://" + auth + "/oauth/{0}/onBehalfOf/token";
            AuthMS = "https://" + auth + "/identity-providers/azure-login/signin?tenant_id={0}";
            IPPAttribUrl = "https://" + api;
        }


        /// <summary>
        /// The three sub-paths are derived first and then created. Directory.CreateDirectory also
        /// creates missing parents, so a root "D:\Data" yields "D:\Data\Logs",
        /// "D:\Data\Configuration" and "D:\Data\Jobs", and existing folders are left alone. A null
        /// root makes Path.Combine throw before anything is created.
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
        /// This is the central read helper. It opens path read-only and returns the raw object, or
        /// null when the key cannot be opened or the value is absent. Callers cast the result
        /// themselves, so the stored kind must match what they expect. With doLog false, both the
        /// error log and the value log are silent. There is no catch, so exceptions reach the
        /// caller, but the key is closed first in finally.
        /// </summary>
        private static object getRegistry(string path, string keyName, bool doLog = true)
        {
            RegistryKey key = null;
            object val = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(path, false);
                if (key == null)
                {
                    if (doLog)
                        SimpleLog.Log.Error("getRegistry: Not able to open path: {0}", path);
                }
                else
                {
                    val = key.GetValue(keyName);
                }
                // The value log runs in both cases and prints "null" when the path failed to open.
                if (doLog)
                    SimpleLog.Log.Info("getRegistry: {0} = {1}", keyName, val == null ? "null" : val);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            return val;
        }

        /// <summary>
        /// This is the write counterpart. It opens the key writable but never creates it, so a
        /// missing path returns false without writing anything. The info log still runs on that
        /// failure and shows the value that was not written. An exception from SetValue propagates
        /// after the key is closed.
        /// </summary>
        public static bool setRegistry(string path, string keyName, object value, RegistryValueKind kind, bool doShow = true)
        {
            RegistryKey key = null;
            bool success = true;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(path, true);
                if (key == null)
                {
                    SimpleLog.Log.Error("setRegistry: Not able to open path: {0}", path);
                    success = false;
                }
                else
                {
                    key.SetValue(keyName, value, kind);
                }
                if (doShow)
                    SimpleLog.Log.Info("setRegistry: {0} = {1}", keyName, value);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            return success;
        }

        /// <summary>
        /// This writes the DWORD 10000 under the ClientExe name in BrowserPath. The key must
        /// already exist; otherwise only an error is logged.
        /// </summary>
        public static void setBrowserVersioninRegistry()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(BrowserPath, true);
            if (key == null)
            {
                SimpleLog.Log.Error("setBrowserVersioninRegistry: Not able to open registry");
                return;
            }
            key.SetValue(ZalneRen.DefaultValues.ClientExe, 10000, RegistryValueKind.DWord);
            SimpleLog.Log.Info("setBrowserVersioninRegistry: Browser version: 10000");
            key.Close();
        }

        /// <summary>
        /// The default data root is chosen by comparing regPath with RedirRegPath and ConfigRegPath
        /// as whole strings, and otherwise the client path is used. A stored DataDir value then
        /// overrides the default. The key is opened writable and created when missing, and an empty
        /// DataDir is filled with the default, so the first call persists it. Example: RedirRegPath
        /// with nothing stored returns RedirDataPath and writes it. Only SecurityException is
        /// caught, and in that case the default is returned.
        /// </summary>
        public static string getRootDataDir(string regPath)
        {
            RegistryKey key = null;
            string dataPath = ClientDataPath;
            if (regPath != null) {
                if (regPath == RedirRegPath) {
                    dataPath = RedirDataPath;
                }
                else
                if (regPath == ConfigRegPath)
                {
                    dataPath = ConfigDataPath;
                }
            }
            try
            {
                // The registry paths compared above end with a backslash, so appending
                // "CurrentVersion" names their child key.
                key = Registry.LocalMachine.OpenSubKey(regPath + "CurrentVersion", true);
                if (key == null)
                {
                    key = Registry.LocalMachine.CreateSubKey(regPath + "CurrentVersion");
                }
                if (key != null)
                {
                    string path = (string)key.GetValue("DataDir");
                    if (string.IsNullOrEmpty(path))
                    {
                        key.SetValue("DataDir", dataPath);
                    }
                    else
                    {
                        dataPath = path;
                    }
                }
            }
            catch (System.Security.SecurityException ex)
            {
                SimpleLog.Log.Error("SecurityException in getRootDir. ex: {0}", ex.Message);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            return dataPath;
        }

        /// <summary>
        /// This is a pure lookup with no registry access. It uses the same exact-match rule as
        /// getRootDataDir, and null or any other path gives ClientRootPath.
        /// </summary>
        public static string getRootProgramDir(string regPath = null)
        {
            //default and client
            string pRootPath = ClientRootPath;
            if (regPath != null)
            {
                if (regPath == RedirRegPath)
                {
                    pRootPath = RedirRootPath;
                }
                else
                if (regPath == ConfigRegPath)
                {
                    pRootPath = ConfigRootPath;
                }
            }
            return pRootPath;
        }

        /// <summary>
        /// Returns the text after the last '/', so "/internal/tasks/42" gives "42". A URL ending in
        /// '/' gives an empty string because the last split element is empty. A URL without '/' is
        /// returned unchanged, and null or empty input gives string.Empty.
        /// </summary>
        public static string getResourceID(string URL)
        {
            if (string.IsNullOrEmpty(URL)) {
                return string.Empty;
            }
            if (URL.Contains('/')) {
                char[] spliter = new char[] { '/' };
                string[] splitted = URL.Split(spliter);
                if (splitted.Length > 1)
                {
                    return splitted[splitted.Length - 1];
                }
            }
            return URL;
        }

        /// <summary>
        /// Reads a string value from RegCurrPath.
        /// </summary>
        public static string getCVRegistry(string keyName)
        {
            return getCVRegistry(RegCurrPath, keyName);
        }

        /// <summary>
        /// The cast expects a string value. A null from a missing key or value becomes
        /// string.Empty, so callers can test the result with IsNullOrEmpty.
        /// </summary>
        public static string getCVRegistry(string path, string keyName)
        {
            string val = string.Empty;
            val = (string)getRegistry(path, keyName);
            if (val == null)
                val = string.Empty;
            return val;
        }

        /// <summary>
        /// setRegistry never creates keys, so this returns false when RegCurrPath does not exist.
        /// </summary>
        public static bool setCVRegistry(string keyName, string value)
        {
            return setRegistry(RegCurrPath, keyName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// The `is int` test makes a value of any other kind read as 0. Only a positive DWORD
        /// enables hostname discovery.
        /// </summary>
        public static bool getDiscoverPrtDNS()
        {
            int val = 0;
            object setting = getRegistry(RegPath, DiscoverPrtDNS);
            if (setting != null && setting is int)
                val = (int)setting;
            SimpleLog.Log.Info("getDiscoverPrtDNS: DNS lookup is {0}", val == 0 ? "disabled" : "enabled");
            if (val <= 0)
                return false;
            return true;
        }

        public static bool setDiscoverPrtDNS(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, DiscoverPrtDNS, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Any positive DWORD means HTTP printing is disabled, and a missing value means it is
        /// enabled. The cast expects a DWORD.
        /// </summary>
        public static bool getHTTPPrintDisabled()
        {
            int val = 0;
            object setting = getRegistry(RegPath, DisableHTTPPrint);
            if (setting != null)
                val = (int)setting;
            SimpleLog.Log.Info("getHTTPPrintDisabled: HTTP print is {0}", val > 0 ? "disabled" : "enabled");
            if (val <= 0)
                return false;
            return true;
        }

        public static bool setHTTPPrintDisabled(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, DisableHTTPPrint, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Returns true for any non-empty string in KioskMode; the content itself is only available
        /// through getKioskModeValue. The read is silent unless doShow is true.
        /// </summary>
        public static bool getKioskMode(bool doShow = false)
        {
            string val = getKioskModeValue(doShow);
            if (string.IsNullOrEmpty(val))
                return false;
            return true;
        }

        public static string getKioskModeValue(bool doShow = false)
        {
            return (string)getRegistry(RegPath, KioskMode, doShow);
        }

        public static bool setKioskModeValue(string value)
        {
            return setRegistry(RegPath, KioskMode, value, RegistryValueKind.String);
        }

        /// <summary>
        /// There are two modes. With testDefined, the result says whether the value exists at all:
        /// a missing value becomes -1 and returns false, and a stored value returns true. Without
        /// testDefined, only a stored 1 gives true, so 0, 2 or a missing value give false. Example:
        /// a stored 2 returns true with testDefined and false without it.
        /// </summary>
        public static bool getUseQueuePermission(bool testDefined = false)
        {
            int val = 0;
            object setting = getRegistry(RegPath, useGroupPerm);
            if (setting == null) {
                if (testDefined)
                {
                    val = -1;
                }
            }
            else
                val = (int)setting;
            if (testDefined)
            {
                if (val != -1) //1 or 0
                    return true;
                return false;
            }
            if (val != 1)
                return false;
            return true;
        }

        public static bool setUseQueuePermission(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, useGroupPerm, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// A missing value counts as VDI_DISABLED. Stored values 0, 1 and 2 map to the members with
        /// those numbers, and any other number, such as 5 or -1, falls through to VDI_ENABLED.
        /// </summary>
        public static VDITypes getstartAsVDI()
        {
            VDITypes VDIType = VDITypes.VDI_DISABLED;
            int val = 0;
            object setting = getRegistry(RegPath, StartAsVDI);
            if (setting == null)
                val = (int)VDITypes.VDI_DISABLED;
            else
                val = (int)setting;
            switch (val)
            {
                case (int)VDITypes.VDI_DISABLED:
                    VDIType = VDITypes.VDI_DISABLED;
                    break;
                case (int)VDITypes.VDI_ENABLED:
                    VDIType = VDITypes.VDI_ENABLED;
                    break;
                case (int)VDITypes.VDI_ENABLED_UPGRADE:
                    VDIType = VDITypes.VDI_ENABLED_UPGRADE;
                    break;
                default:
                    VDIType = VDITypes.VDI_ENABLED;
                    break;
            }
            SimpleLog.Log.Info("StartAsVDI: Value: {0}", VDIType.ToString());
            return VDIType;
        }

        public static bool setStartAsVDI(VDITypes value)
        {
            return setRegistry(RegPath, StartAsVDI, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// A positive DWORD forces the setting on. The log shows the raw number rather than the
        /// decision.
        /// </summary>
        public static bool getForceAzure()
        {
            int val = 0;
            object setting = getRegistry(RegPath, forceAzurePrt);
            if (setting != null)
                val = (int)setting;
            SimpleLog.Log.Info("forceAzurePrt Registry: {0}", val);
            if (val <= 0)
                return false;
            else
                return true;
        }

        public static bool setForceAzure(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, forceAzurePrt, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The read is silent because doLog is false. A positive DWORD means scanned documents are
        /// kept after upload.
        /// </summary>
        public static bool getKeepScannedDocumentsAfterUpload()
        {
            int val = 0;
            object setting = getRegistry(RegPath, KeepScannedDocumentsAfterUpload, false);
            if (setting != null)
                val = (int)setting;
            if (val <= 0)
                return false;
            return true;
        }

        public static bool setKeepScannedDocumentsAfterUpload(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, KeepScannedDocumentsAfterUpload, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Only the exact DWORD 111 reads as true; 1, a missing value or any other number read as
        /// false. setDisableScannedDocumentEncryption writes 111 or 0 to match this rule.
        /// </summary>
        public static bool getDisableScannedDocumentEncryption()
        {
            int val = 0;
            object setting = getRegistry(RegPath, DisableScannedDocumentEncryption, false);
            if (setting != null)
                val = (int)setting;
            if (val != 111)
                return false;
            return true;
        }

        public static bool setDisableScannedDocumentEncryption(bool value)
        {
            int v = value ? 111 : 0;
            return setRegistry(RegPath, DisableScannedDocumentEncryption, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Acts only when the uninstall entry already has a DisplayVersion, so nothing is created
        /// for an absent entry. It then writes the version, the local date as the year followed by
        /// a two-digit month and day, and the first two dot-separated parts as DWORDs. Example:
        /// "3.12.5" writes MajorVersion 3 and MinorVersion 12, "3" writes neither, and "3.x" writes
        /// only MajorVersion. The setRegistry results are ignored.
        /// </summary>
        public static void setUninstallData(string version)
        {
            object key = getRegistry(RegUninstPath, "DisplayVersion");
            if (key != null)
            {
                SimpleLog.Log.Info("setUninstallData: " + version);
                setRegistry(RegUninstPath, "DisplayVersion", version, RegistryValueKind.String);
                DateTime now = DateTime.Now;

                string installdate = now.Year.ToString() + now.Month.ToString("00") + now.Day.ToString("00");
                setRegistry(RegUninstPath, "InstallDate", installdate, RegistryValueKind.String);
                string[] ver = version.Split('.');
                if (ver.Length > 1)
                {
                    int ver_number;
                    if (int.TryParse(ver[0], out ver_number))
                        setRegistry(RegUninstPath, "MajorVersion", ver_number, RegistryValueKind.DWord);
                    if (int.TryParse(ver[1], out ver_number))
                        setRegistry(RegUninstPath, "MinorVersion", ver_number, RegistryValueKind.DWord);
                }
            }
        }

        /// <summary>
        /// This value is read from RegPoliciesPath, not RegPath. A positive DWORD forces offline
        /// mode.
        /// </summary>
        public static bool getForceOfflineMode()
        {
            int val = 0;
            object setting = getRegistry(RegPoliciesPath, ForceOfflineMode, false);
            if (setting != null)
                val = (int)setting;
            if (val <= 0)
                return false;
            return true;
        }

        public static bool setShowAllCompatiblePrintersAtOfflineModePrintAnywhere(bool value) {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, ShowAllCompatiblePrintersAtOfflineModePrintAnywhere, v, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Here any non-zero DWORD, negative ones included, counts as true, unlike the readers that
        /// require a positive value. getHaveSeeAllManagedJobsOptionInUI and
        /// getNetworkStormDetectionDisabled follow the same rule.
        /// </summary>
        public static bool getShowAllCompatiblePrintersAtOfflineModePrintAnywhere()
        {
            int val = 0;
            object setting = getRegistry(RegPath, ShowAllCompatiblePrintersAtOfflineModePrintAnywhere, false);
            if (setting != null)
                val = (int)setting;
            if (val == 0)
                return false;
            return true;
        }

        public static bool setHaveSeeAllManagedJobsOptionInUI(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, HaveSeeAllManagedJobsOptionInUI, v, RegistryValueKind.DWord);
        }
        public static bool getHaveSeeAllManagedJobsOptionInUI()
        {
            int val = 0;
            object setting = getRegistry(RegPath, HaveSeeAllManagedJobsOptionInUI, false);
            if (setting != null)
                val = (int)setting;
            if (val == 0)
                return false;
            return true;
        }

        public static bool setNetworkStormDetectionDisabled(bool value)
        {
            int v = value ? 1 : 0;
            return setRegistry(RegPath, NSDDisable, v, RegistryValueKind.DWord);
        }
        public static bool getNetworkStormDetectionDisabled()
        {
            int val = 0;
            object setting = getRegistry(RegPath, NSDDisable, false);
            if (setting != null)
                val = (int)setting;
            if (val == 0)
                return false;
            return true;
        }
        public static bool setNetworkStormDetectionTimeIntervalSecs(int value)
        {
            return setRegistry(RegPath, NSDTimeIntervalSecs, value, RegistryValueKind.DWord);
        }
        /// <summary>
        /// returns seconds
        /// </summary>
        public static int getNetworkStormDetectionTimeIntervalSecs()
        {
            // A missing value gives 60. A stored 0 is returned as 0 and is not replaced by the
            // default.
            int val = 0;
            object setting = getRegistry(RegPath, NSDTimeIntervalSecs, false);
            if (setting != null)
                val = (int)setting;
            else
                val = 60;
            return val;
        }

        public static bool setNetworkStormDetectionReconnectLimit(int value)
        {
            return setRegistry(RegPath, NSDReconnectLimit, value, RegistryValueKind.DWord);
        }
        public static int getNetworkStormDetectionReconnectLimit()
        {
            // A missing value gives 10. Stored values, including 0 or negatives, are returned
            // unchanged.
            int val = 0;
            object setting = getRegistry(RegPath, NSDReconnectLimit, false);
            if (setting != null)
                val = (int)setting;
            else
                val = 10;
            return val;
        }

        /// <summary>
        /// Bytes of one log file before it rotates; 0 when not set.
        /// </summary>
        public static int getLogFileMaxSize()
        {
            object setting = getRegistry(RegPath, LogFileMaxSize, false);
            return setting == null ? 0 : (int)setting;
        }

        /// <summary>
        /// Number of log files kept by the rotation; 0 when not set.
        /// </summary>
        public static int getLogFileMaxNumber()
        {
            object setting = getRegistry(RegPath, LogFileMaxNumber, false);
            return setting == null ? 0 : (int)setting;
        }

        /// <summary>
        /// Reads under RegPath + "CurrentVersion", which is RegCurrPath without its trailing
        /// backslash, and always logs. It returns string.Empty when the key is missing. Unlike
        /// getCVRegistry, it does not turn a null value into an empty string.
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
        /// As a side effect this refreshes the static WSId. Afterwards WSId holds the stored id or
        /// an empty string, never null.
        /// </summary>
        public static string getWSinRegistry()
        {
            DefaultValues.WSId = doGetWSinRegistry(DefaultValues.WSToken);
            SimpleLog.Log.Info("getWSinRegistry: WSId: {0}", DefaultValues.WSId);
            return DefaultValues.WSId;
        }

        /// <summary>
        /// Follows the same pattern for WSNetwork: the static is replaced by the stored value or an
        /// empty string.
        /// </summary>
        public static string getNetworkinRegistry()
        {
            DefaultValues.WSNetwork = doGetWSinRegistry(DefaultValues.NetworkToken);
            SimpleLog.Log.Info("getNetworkinRegistry: Network: {0}", DefaultValues.WSNetwork);
            return DefaultValues.WSNetwork;
        }

        /// <summary>
        /// Writes both values to the WS subkey, creating it when missing, and only then updates
        /// WSId and WSNetwork, so the statics change only after both writes. If the key can neither
        /// be opened nor created, the statics keep their old values.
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
    }
}
