using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using System.Text;
using System.Threading;

using CertManagement;
using HttpProxyInformation;
using InstallerUtils;
using ZalneRen;
using PixRegistryAccess;
using SimpleLog;
using NetworkUtils;

namespace DorbeDex
{
    /// <summary>
    /// Shared entry logic. It parses switches, elevates, prepares paths and logging, then either
    /// stores proxy settings, installs or uninstalls the Windows service, or runs the service until
    /// stopped. Return codes: 0 handled, -1 elevation declined or already running, 255 install
    /// failed, -17 unhandled exception.
    /// </summary>
    internal static class DorbeDexApp
    {
        // Indicator that the service needs to stop.
        public static ManualResetEvent _quit = new ManualResetEvent(false);

        [STAThread]
        public static int PlatformIndependentMain(string[] args)
        {
            // A console launch is interactive and runs the service in-process. Under the Service
            // Control Manager this is false, so ServiceBase.Run is used unless -d is given.
            bool debugOption = Environment.UserInteractive;
            bool install = false;
            bool uninstall = false;
            bool attemptContinueAfterUninstall = false;
            bool setProxyConfig = false;

            try
            {
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHandler);

                // -------------------------------------------
                //  Windows commandline parameter processing
                // -------------------------------------------
                if (args.Length > 0)
                {
                    // Switches are matched exactly and case-sensitively. Any other argument,
                    // including proxy values, is ignored here.
                    for (int i = 0; i < args.Length; i++)
                    {
                        string arg = args[i];

                        switch (arg)
                        {
                            // Command line parameters with or without leading minus +
                            case "-d": debugOption = true; break;

                            case "-i":
                            // Install always implies uninstall first, so an existing registration
                            // is removed before sc create runs.
                            case "-install": uninstall = true; install = true; break;

                            case "-u":
                            case "-uninstall": uninstall = true; break;

                            case "-p":
                            case "-proxy": setProxyConfig = true;

                                // Configuring HTTP proxy requires admin rights
                                // as it writes sensitive information (proxy user password) to ProgramData\.Torrario.net folder
                                if (!Win32Utils.IsUserAdministrator())
                                {
                                    Console.WriteLine("Error: Configuring HTTP proxy settings requires administrator rights.");
                                    // This exits before logging is set up, so the refusal shows
                                    // only on the console.
                                    return 0;
                                }
                                break;
                        }

                    }
                }
                // ---------------------------------

                // Restart in admin mode  
                // Exception: When the user needs to configure HTTP proxy settings, perhaps an admin has to help him.
                if (!setProxyConfig && !Win32Utils.IsUserAdministrator())
                {
                    // Run it with same args, but as administrator
                    ProcessStartInfo startInfo = new ProcessStartInfo();

                    // Add args
                    foreach (var item in args)
                    {
                        startInfo.Arguments += item;
                        startInfo.Arguments += " ";
                    }

                    // The "runas" verb only works through the shell, so UseShellExecute must be
                    // true.
                    startInfo.UseShellExecute = true;
                    startInfo.ErrorDialog = true;

                    startInfo.WorkingDirectory = Environment.CurrentDirectory;
                    startInfo.FileName = Process.GetCurrentProcess().MainModule.FileName;
                    startInfo.Verb = "runas";

                    try
                    {
                        // The elevated copy is not awaited; this instance returns 0 at once and
                        // does no further work.
                        Process.Start(startInfo);
                    }
                    catch
                    {
                        // catched when User choses NO in UAC Dialog windows(only on Windows)
                        if (OperatingSystem.IsWindows())
                        {
                            UserNotification.ShowWarningMessageBox(
                                "The installer seems to be running without administrative rights. Printer installation is likely to fail. Restart the application as administrator by right-clicking and choosing \"Run as administrator\" or switch to a different account.",
                                "Administrative rights"
                            );
                        }
                        return -1;
                    }

                    return 0;
                }

                // Init pathes
                ZalneRen.DefaultValues.SetRootPath(ZalneRen.DefaultValues.getRootDataDir(ZalneRen.DefaultValues.RegPath));

                #region createDirectoryIfNotExist
                if (OperatingSystem.IsMacOS())
                {
                    // Workaround: Setting .Torrario.net folder with 777 Permissions to handle all cases like below.
                    // if file is generated by DorbeDex(root), the update is not possible, when the application is started by a logged in User in Client mode

                    // Also the Auto Update works recently(last two years).
                    // But if there exists files which are not writeable then the update is impossible.
                    // The upgradeManager runs no longer as root, and that why we need this Chmod here.
                    Chmod.chmod("/Users/Shared/.Torrario.net", "777");

                    // Log folder
                    Chmod.chmod(ZalneRen.DefaultValues.LogPath, "777");
                }

                if (OperatingSystem.IsWindows())
                {
                    // Set the color of Edge for simple setup, in App Package Mode
                    ZalneRen.DefaultValues.setBrowserVersioninRegistry();
                }

                #endregion createDirectoryIfNotExist

                #region Init logging
                int maxSize = DefaultValues.getLogFileMaxSize();
                // Rotation limits have floors of 1 MiB per file and two files. For example, a
                // configured 500000 bytes becomes 1048576.
                if (maxSize < 1 * 1024 * 1024)
                    maxSize = 1 * 1024 * 1024;
                int maxNumber = DefaultValues.getLogFileMaxNumber();
                if (maxNumber < 2)
                    maxNumber = 2;

                Log.SetFileListener(Path.Combine(DefaultValues.LogPath, "DorbeDex.log"), maxSize, maxNumber, true);

                Log.SetLogLevel(LogLevel.DEBUG);
                Log.SetUnhandledExceptionLogging(true);

                Log.Info("-------------------------------------------------------------------------");
                // Only the first argument is logged.
                Log.Info("                  DorbeDex starting, parm: {0}", (args.Length > 0) ? args[0] : "none");
                Log.Info("-------------------------------------------------------------------------");

                // Now the log file is initialized, we can do registry migration, if necessary
                if (OperatingSystem.IsMacOS() && RegistryKey.CanMigrateFromOldRegistry())
                {
                    Log.Info("RegistryMigration: Starting migration of registry keys");
                    if (RegistryKey.MigrateFromOldRegistry())
                    {
                        Log.Info("RegistryMigration: Migration finished");
                    }
                    else
                    {
                        Log.Warning("RegistryMigration: Migration failed. Old settings could not be migrated!");
                    }
                }
                #endregion Init logging

                DefaultValues.CurrentSessName = DefaultValues.UserName();

                //  - - - - - - - - - - - - - - - - - - - - - - - 
                //              good time to check and save the tenant data once at the startup
                string xid;
                string xname;
                // The result and out values are discarded here; only the call's side effects
                // matter at startup.
                DorbeDexCore.testPackage(out xid, out xname, true);

                // - - - - - - - - - - - - - - - - - - - - - - -
                // >= vers 8.68
                //
                // write back all the default configs into the new TorrarioCentral Registry
                // - - - - - - - - - - - - - - - - - - - - - - - 
                DefaultValues.getAndSetDefaultURLs(DefaultValues.RegCurrPath);

                // This branch would define the tenant configuration itself, before Torrario's network connection goes to shut down intentionally.
                if (setProxyConfig)
                {
                    // Process HTTP proxy config settings
                    ProcessSetHttpProxyConfigParameters(args);
                    // This branch returns before the duplicate-instance check and before any
                    // service start.
                    return 0;
                }

                // Check if the service already is running
                if (OperatingSystem.IsWindows())
                {
                    Log.Debug("Current Process: {0}, Pid: {1}", Process.GetCurrentProcess().ProcessName, Process.GetCurrentProcess().Id);
                    // Search for currentProcess which has the same ProcessName, twice is already running
                    var pList = Process.GetProcesses().Where(p => p.ProcessName.Equals(Process.GetCurrentProcess().ProcessName));
                    // The current process always matches its own name, so more than one match
                    // means another instance exists.
                    if (pList.Count() > 1) // If there is more than one, than it is already running.
                    {
                        foreach (var p in pList)
                        {
                            Log.Debug("Running Process: {0}, Pid: {1}", p.ProcessName, p.Id);
                        }

                        if (!uninstall)
                        {
                            Log.Debug("The process is already running, Stopping this instance");
                            return -1;
                        }

                        // Prevent it from creating a livelock when uninstalling the old service in bulk with Tanium,
                        // and then installing a new service will prevent a restart because the old service by the 
                        // unregister function has not yet been completely destroyed.
                        attemptContinueAfterUninstall = true;
                    }
                }

                if (OperatingSystem.IsWindows())
                {
                    if (uninstall == true)
                    {
                        // UninstallWindowsService reports failure by returning false rather than
                        // throwing, so the client app and certificate steps still run after a
                        // failed sc delete. An exception from either of those steps skips whatever
                        // follows it.
                        try
                        {
                            Log.Info("Uninstalling service");
                            UninstallWindowsService();
                            Log.Info("Uninstalled service");

                            Log.Info("Uninstalling client app");
                            UninstallWindowsClientApp();
                            Log.Info("Uninstalled client app");

                            Log.Info("Uninstalling Certificates");
                            CertManager.cleanUpCertificates();
                            Log.Info("Uninstalled Certificates");

                        }
                        catch (Exception ex)
                        {
                            Log.Info("UnInstallation failed", ex);
                        }

                        // "Continue Uninstall" branch
                        if (attemptContinueAfterUninstall)
                        {
                            // No additional install part happened
                            Log.Info("Only Uninstall of service");
                            // While another instance is still running, the install half of
                            // -install is skipped, and 0 is still returned.
                            return 0;
                        }

                        if (install)
                        {
                            try
                            {
                                Log.Info("Installing service");
                                // 255 is returned when the install reports failure or an
                                // exception escapes.
                                if (!InstallWindowsService())
                                {
                                    Log.Info("Installation failed");
                                    return 255;
                                }
                                Log.Info("Installed Service");
                            }
                            catch (Exception ex)
                            {
                                Log.Info("Installation failed", ex);
                                return 255;
                            }
                        }

                        // The service itself is never started after an install or uninstall.
                        return 0;
                    }
                }

                // Real start of the service
                if (!OperatingSystem.IsWindows())
                {
                    Log.Info("DorbeDex: Starting service");
                    // Ctrl+C and SIGTERM end the main loop
                    Console.CancelKeyPress += (sender, a) => { a.Cancel = true; _quit.Set(); };
                    using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; _quit.Set(); });
                    // Blocks on _quit until it is set, then stops the workers on this same thread.
                    DorbeDexCore.StartService();

                    // Mainloop
                    _quit.WaitOne();

                    Log.Info("DorbeDex: Cleaning up service");
                    DorbeDexCore.StopWorkers();
                    Log.Info("DorbeDex: Service stopped");
                }
                else if (OperatingSystem.IsWindows())
                {
                    if (debugOption)
                    {
                        Log.Warning("Debugging mode is enabled, press Ctrl+C to stop.");

                        // Add the handler for Strg+C to be able to execute 'OnStop()'
                        Console.CancelKeyPress += (sender, args) =>
                        {
                            // Cancelling the Ctrl+C termination keeps the process alive, so
                            // StopCommandLine can run OnStop and stop the workers.
                            args.Cancel = true;
                            _quit.Set();
                        };

                        var pixservice = new PixService();
                        pixservice.StartAsCommandLine();
                        _quit.WaitOne();
                        pixservice.StopCommandLine();
                    }
                    else
                    {
                        Log.Info("Running service Debugging mode is disabled");
                        // Blocks until the Service Control Manager stops the service.
                        ServiceBase.Run(new ServiceBase[] { new PixService() });
                    }
                }

                Log.Info("DorbeDex Stopped");
                return 0;
            }
            catch (Exception e)
            {
                try
                {
                    // write last crash with ex to log file where the console applet definetly can read...
                    string fname;
                    if (OperatingSystem.IsMacOS())
                        fname = "/users/Shared/TorrarioCrash.txt";
                    else
                        fname = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorrarioCrash.txt");

                    // FileMode.Create truncates, so the file only ever holds the most recent
                    // crash.
                    using (FileStream fs = new FileStream(fname, FileMode.Create, FileAccess.Write))
                    {
                        string crash = e.ToString();
                        byte[] bs = Encoding.UTF8.GetBytes(crash);
                        fs.Write(bs, 0, bs.Length);
                    }
                }
                catch (Exception)
                {
                }
                // Errors while writing the crash file are swallowed so that this log call still
                // runs.
                Log.Error("DorbeDex: Exception in Main, msg: {0}, ex: {1}", e.Message, e);
            }

            // Reached only after an exception.
            return -17;
        }

        private static bool toBool(string value)
        {
            // "true" and "yes" match case-insensitively; any other text, such as "0" or "on", is
            // false. value must not be null.
            return ((value == "1") || (value.ToLower() == "true") || (value.ToLower() == "yes"));
        }

        private static void ProcessSetHttpProxyConfigParameters(string[] args)
        {
            // Set tenant data depending on discovery results: 
            bool result = DorbeDexCore.testPackage(out string tenant_id, out string tenant_name, false);
            // Tenant data is replaced only when discovery succeeds and both values are non-empty.
            if (result && !string.IsNullOrEmpty(tenant_id) && !string.IsNullOrEmpty(tenant_name))
            {
                DefaultValues.TenantID = tenant_id;
                DefaultValues.TenantName = tenant_name;
            }

            HttpProxyInfo proxy = new HttpProxyInfo();

            bool matchinArg = false;
            int matchinArgIndex = 0;

            foreach (var arg in args)
            {
                if (!matchinArg)
                {
                    // Arguments before the marker are skipped. This check runs only while not
                    // matching, so a later "-p" is taken as a value.
                    if (arg.ToLower().StartsWith("-p"))
                    {
                        matchinArg = true;
                        matchinArgIndex = 0;
                    }
                    continue;
                }

                if (arg.StartsWith("BypassList=", StringComparison.InvariantCultureIgnoreCase))
                {
                    // 11 is the length of "BypassList=". The entry can appear anywhere after the
                    // marker and takes no position; "BypassList=a.com, ,b.com" gives ["a.com",
                    // "b.com"].
                    proxy.BypassList = arg.Substring(11).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    continue;
                }

                matchinArgIndex++;

                // A sixth positional argument falls through the switch and ends matching. It and
                // everything after it are ignored unless another "-p..." argument resets the
                // position.
                switch (matchinArgIndex)
                {
                    case 1:
                        {
                            proxy.ProxyServerUrl = arg;
                            continue; // Next argument
                        }
                    case 2:
                        {
                            proxy.BypassProxyOnLocal = toBool(arg);
                            continue; // Next argument
                        }
                    // Giving any of user name, password or domain turns default credentials off.
                    case 3:
                        // Disable domain credentials
                        proxy.UseDefaultCredentials = false;
                        // Set custom username
                        proxy.CustomCredential.UserName = arg;
                        continue; // Next argument
                    case 4:
                        // Disable domain credentials
                        proxy.UseDefaultCredentials = false;
                        // Set custom password
                        proxy.CustomCredential.Password = arg;
                        continue; // Next argument
                    case 5:
                        // Disable domain credentials
                        proxy.UseDefaultCredentials = false;
                        // Set custom domain
                        proxy.CustomCredential.Domain = arg;
                        continue; // Next argument
                }

                // At this point the argument parsing loop is finished
                matchinArg = false;
            }

            // An empty or missing URL is logged as running without a proxy.
            if (!string.IsNullOrEmpty(proxy.ProxyServerUrl))
            {
                Log.Info("Configuring local DorbeDex to use HTTP proxy");
            }
            else
            {
                Log.Info("Configuring local DorbeDex not to use HTTP proxy");
            }
            HttpProxyInfoUtils.SetHttpProxyInfo(proxy);
        }

        static void ExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            Log.Error("ExceptionHandler caught: {0}", e.Message);
            Log.Error("ExceptionHandler Stack:", e);
            Log.Error("ExceptionHandler Runtime terminating: {0}", args.IsTerminating);
        }

        #region Windows service install/deinstall
        [SupportedOSPlatform("windows")]
        public static void UninstallWindowsClientApp()
        {
            // Opened writable; if it can't be opened, nothing is removed.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(DefaultValues.RunPath, true);
            if (rk is not null)
            {
                if (rk.GetValue("PixWindowsUI") is not null)
                {
                    rk.DeleteValue("PixWindowsUI");
                }
                rk.Close();

                Log.Info("Uninstalled Client RUN");
            }
            else
            {
                Log.Debug("Not able to access RUN in HKLM");
            }
        }

        [SupportedOSPlatform("windows")]
        public static bool UninstallWindowsService()
        {
            bool installed = true;

            try
            {
                using (Process process = new Process())
                {
                    // Delete the windows service
                    process.StartInfo.FileName = "sc";
                    // The service name must match ServiceName in PixService.
                    process.StartInfo.Arguments = @"delete ""DorbeDex""";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    // Stdout is read to the end before WaitForExit, because waiting first can
                    // block forever once sc fills the redirected pipe.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // The result is false on a non-zero sc exit code or an exception, and true
                    // otherwise.
                    if (process.ExitCode != 0)
                    {
                        Log.Error("UninstallWindowsService: Uninstallation failed, command returned code {0}", process.ExitCode);
                        Log.Debug("UninstallWindowsService: Command output:\n{0}", output);

                        installed = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("UninstallWindowsService: Uninstallation failed", ex);
                installed = false;
            }
            return installed;
        }

        [SupportedOSPlatform("windows")]
        public static bool InstallWindowsService()
        {
            bool installed = true;
            try
            {
                // Create the windows service
                string binPath = Process.GetCurrentProcess().MainModule.FileName;
                // Every parameter needs a space after the equal sign = because sc works that way. Otherwise it fails.
                string arguments = string.Format(@"create ""DorbeDex"" binpath= ""\""{0}\"""" obj= LocalSystem DisplayName= ""{1}"" start= auto type= own", binPath, ((AssemblyTitleAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title);

                // The binpath is wrapped in escaped quotes so a path with spaces stays one token.
                // For example, C:\Program Files\X\DorbeDex.exe gives binpath= "\"C:\Program
                // Files\X\DorbeDex.exe\"". A missing AssemblyTitleAttribute throws on [0] and is
                // reported as a failed install.
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "sc";
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        Log.Error("InstallWindowsService: Installation failed, command returned code {0}", process.ExitCode);
                        Log.Debug("InstallWindowsService: Command output:\n{0}", output);

                        installed = false;
                        // A failed create returns before the description step.
                        return installed;
                    }
                }

                // We need to also configure the description after we create the service
                using (Process process2 = new Process())
                {
                    process2.StartInfo.FileName = "sc";
                    // A failed description is only a warning; the install still counts as
                    // successful.
                    process2.StartInfo.Arguments = string.Format(@"description ""DorbeDex"" ""{0}""", ((AssemblyDescriptionAttribute)Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description);
                    process2.StartInfo.UseShellExecute = false;
                    process2.StartInfo.CreateNoWindow = true;
                    process2.StartInfo.RedirectStandardOutput = true;
                    process2.Start();
                    string output2 = process2.StandardOutput.ReadToEnd();
                    process2.WaitForExit();

                    if (process2.ExitCode != 0)
                    {

                        Log.Warning("InstallWindowsService: Failed to configure service description, command returned code {0}", process2.ExitCode);
                        Log.Debug("InstallWindowsService: Command output:\n{0}", output2);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("InstallWindowsService: Installation failed", ex);
                installed = false;
            }

            return installed;
        }
        #endregion Windows service install/deinstall
    }
}
