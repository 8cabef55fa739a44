/*
 * Installs or uninstalls this executable as a Windows service, or runs it either as a console
 * program or under the service control manager. Main parses the flags, and if the user is not an
 * administrator it relaunches itself elevated with the same arguments. Otherwise it sets up root
 * paths, logging and default URLs before acting. A second running copy exits unless install or
 * uninstall was requested, in which case it only uninstalls. The static _quit event is what
 * console mode waits on.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Reflection;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using InstallerUtils;
using System.Windows.Forms;
using System.IO;


namespace WindowsService
{
    public static class Program
    {
               /// <summary>
               /// Starts unsignaled; in console mode Main blocks on it after starting the service
               /// and returns only once it is set.
               /// </summary>
               public static ManualResetEvent _quit = new ManualResetEvent(false);

        [STAThread]
        public static int Main(string[] args)
        {
            // Interactive launches default to console mode, while a process started by the service
            // control manager is not interactive and takes the ServiceBase.Run path. "-d" forces
            // console mode.
            bool debugMode = Environment.UserInteractive;
            bool install = false, uninstall = false, reinstall=false;
            string tenantname = null;            
            if (args.Length > 0) {              
                for (var i = 0; i < args.Length; i++) {
                    var arg = args[i];
                    switch (arg) {
                    case "-d":
                        debugMode = true;                       
                        break;
                    case "-i":
                    case "-install":
                        // Install also sets uninstall, so any existing registration is removed
                        // first and the install runs inside the uninstall branch.
                        install = uninstall = true;
                        break;
                    case "-u":
                    case "-uninstall":
                        uninstall = true;
                        break;
                    case "-t":
                    case "-tenant":
                        // Consumes the next argument as the tenant name; if "-t" is the last
                        // argument, tenantname stays null.
                        i++;
                        if (i < args.Length)
                            tenantname = args[i];                        
                        break;
                    }
                }
            }
            if(!Win32Utils.IsUserAdministrator()) {

                ProcessStartInfo processInfo = new ProcessStartInfo();
                // Rebuilds the command line with a space after each argument, e.g. {"-t", "x"}
                // becomes "-t x ".
                foreach(string eachArg in args) {
                    processInfo.Arguments += eachArg;
                    processInfo.Arguments += " ";
                }
                processInfo.UseShellExecute = true;
                processInfo.ErrorDialog = true;
                processInfo.WorkingDirectory = Environment.CurrentDirectory;
                processInfo.FileName = Application.ExecutablePath;
                // With UseShellExecute, the "runas" verb asks for elevation. This copy returns 0
                // at once and leaves the work to the elevated copy. If the prompt is refused or
                // the launch fails, Process.Start throws and the warning is shown instead.
                processInfo.Verb = "runas";
                try {
                    Process.Start(processInfo);
                    return 0;
                }
                catch {
                    MessageBox.Show("The installer seems to be running without administrative rights. Printer installation is likely to fail. Restart the application as administrator by right-clicking and choosing \"Run as administrator\" or switch to a different account.", "Administrative rights", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return -1;
                }                
            }                      
            // The root path is resolved and applied before the log file is placed under LogPath.
            string root = ZalneRen.DefaultValues.getRootDir();
            ZalneRen.DefaultValues.SetRootPath(root);
            ZalneRen.DefaultValues.setBrowserVersioninRegistry();
            SimpleLog.Log.SetFileListener(Path.Combine(ZalneRen.DefaultValues.LogPath, "DorbeDex.log"), 1048576, 5, true);
            SimpleLog.Log.SetLogLevel(SimpleLog.LogLevel.TRACE);
            SimpleLog.Log.SetUnhandledExceptionLogging(true);
            SimpleLog.Log.Info("-------------------------------------------------------------------------");
            SimpleLog.Log.Info("                  DorbeDex starting, parm: {0}", args.Length > 0 ? args[0] : "none");
            SimpleLog.Log.Info("-------------------------------------------------------------------------");

            ZalneRen.DefaultValues.CurrentSessName = Environment.UserName;           
            ZalneRen.DefaultValues.getAndSetDefaultURLs();

            // The match includes this process itself, so a count above one means another copy with
            // the same process name is already running.
            var runningProcesses = Process.GetProcesses().Where(p => p.ProcessName.Equals(Process.GetCurrentProcess().ProcessName));
            if(runningProcesses.Count() > 1)
            {
                foreach (var item in runningProcesses)
                    SimpleLog.Log.Debug("Process: {0}",item.ProcessName);
                // With another copy running, an install or uninstall request sets reinstall, which
                // stops after the uninstall step.
                if (!(install || uninstall))
                {
                    SimpleLog.Log.Debug("The process is already running, Stopping this instance");
                    return -1;
                }
                else
                    reinstall = true;
            }

            if (debugMode)
            {
                SimpleLog.Log.SetConsoleListener(true);
            }

            if (uninstall)
            {
                // Failures during uninstall are swallowed so that an install can still follow, for
                // example when the service was never registered.
                try
                {
                    SimpleLog.Log.Info("Uninstalling service");
                    // "/u" runs the assembly's installers in uninstall mode, and the empty
                    // /LogFile= gives the installer no log file.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", "/LogToConsole=false", "/LogFile=", Assembly.GetExecutingAssembly().Location });
                    SimpleLog.Log.Info("Uninstalled service");
                    //to remove the run
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(ZalneRen.DefaultValues.RunPath, true);
                    if (key != null)
                    {
                        // The "PixWindowsUI" Run entry is deleted only if present, because
                        // DeleteValue throws when the value does not exist.
                        string rund = (string)key.GetValue("PixWindowsUI");
                        if (rund != null)
                        {
                            key.DeleteValue("PixWindowsUI");
                        }
                        key.Close();
                        SimpleLog.Log.Info("Uninstalled Client RUN");
                    }
                    else
                        SimpleLog.Log.Debug("Not able to access RUN in HKLM");
                }
                catch
                {
                }
                if (reinstall)
                {
                    SimpleLog.Log.Info("Only Uninstall of service");
                    return 0;
                }

                // Reached after the uninstall attempt; an installer exception is logged and the
                // process returns 255.
                if (install)
                {
                    try
                    {
                        SimpleLog.Log.Info("Installing service");
                        ManagedInstallerClass.InstallHelper(new[] { "/LogToConsole=true", "/LogFile=", Assembly.GetExecutingAssembly().Location });

                        SimpleLog.Log.Info("Installed Service");
                    }
                    catch (Exception ex)
                    {
                        SimpleLog.Log.Info("Installation failed", ex);
                        return 255;
                    }
                }
                return 0;
            }

            {
                if (debugMode)
                {
                    SimpleLog.Log.Warning("Debugging mode is enabled");
                    // In console mode the service is built with true and started directly, then
                    // this thread blocks on _quit.
                    var service = new PixService(true, tenantname);
                    
                    service.StartAsCommandLine();
                    _quit.WaitOne();
                }
                else
                {
                    SimpleLog.Log.Info("Running service Debugging mode is disabled");
                    // Blocks until the service control manager stops the service, then falls
                    // through to log the stop.
                    ServiceBase.Run(new ServiceBase[] { new PixService(false, tenantname) });
                }
                SimpleLog.Log.Info("DorbeDex Stopped");
                return 0;
            }

        }
    }
}
