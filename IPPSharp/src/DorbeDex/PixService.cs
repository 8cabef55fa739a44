/*
 * Runs the core workers as a Windows service and relays service control events to them. OnStart
 * calls DorbeDexCore.StartService. OnStop calls StopWorkers, then kills the process tree below the
 * current process and reports exit code 0. Suspend and automatic resume power events are forwarded
 * to the core. Session changes and shutdown are only logged.
 */
using System;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

using NetworkUtils;
using SimpleLog;

namespace DorbeDex
{
    /// <summary>
    /// Hosts the core workers under the Service Control Manager, or in console mode through
    /// StartAsCommandLine and StopCommandLine. ServiceName must stay identical to the "DorbeDex"
    /// name passed to sc create and sc delete in DorbeDexApp.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class PixService : ServiceBase
    {
        /// <summary>
        /// Created in InitializeComponent and disposed only when Dispose runs with disposing set to
        /// true.
        /// </summary>
        private IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ServiceName = "DorbeDex";
        }

        /// <summary>
        /// These flags tell the Service Control Manager which callbacks to deliver: OnPowerEvent,
        /// OnShutdown, OnStop and OnSessionChange. AutoLog makes ServiceBase write start and stop
        /// entries to the Application event log.
        /// </summary>
        public PixService()
        {
            InitializeComponent();
            AutoLog = true;
            CanHandlePowerEvent = true;
            CanShutdown = true;
            CanStop = true;
            CanHandleSessionChangeEvent = true;
        }

        /// <summary>
        /// Passes an empty argument array so console mode takes the same start path the Service
        /// Control Manager uses; pair it with StopCommandLine.
        /// </summary>
        public void StartAsCommandLine()
        {
            OnStart(new string[] { });
        }

        public void StopCommandLine()
        {
            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Log.Info("PixService OnStart");

            DorbeDexCore.StartService();
        }

        protected override void OnStop()
        {
            // The service's own PID is the root of the process tree that is walked below.
            int currentPID = Process.GetCurrentProcess().Id;

            Log.Info("PixService onStop, id: {0}", currentPID);

            // Workers are stopped first; any child processes still left after that are then
            // killed.
            DorbeDexCore.StopWorkers();

            if (OperatingSystem.IsWindows())
            {
                // Ensure that all child processes are stopped
                Log.Debug("PixService onStop, Killing children of service (PID {0})", currentPID );

                KillChildProcesses(currentPID);

                // The Service Control Manager reads this value when the service stops.
                ExitCode = 0;   // ERROR_SUCCESS
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Log.Info("PixService OnPowerEvent: {0}", powerStatus);

            // Only Suspend and ResumeAutomatic reach the core; every other status is just logged
            // by the line above.
            switch (powerStatus)
            {
                case PowerBroadcastStatus.Suspend:
                    Log.Debug("PixService: Computer enters sleep mode.");
                    DorbeDexCore.OnSleepModeStart();
                    break;

                case PowerBroadcastStatus.ResumeAutomatic:
                    Log.Debug("PixService: Computer leaves sleep mode.");
                    DorbeDexCore.OnSleepModeEnd();
                    break;
            }

            // The return value is ignored
            return true;
        }

        /// <summary>
        /// Only logs; StopWorkers and the child cleanup in OnStop are not called from this path.
        /// </summary>
        protected override void OnShutdown()
        {
            Log.Info("PixService OnShutdown");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Every reason is only logged with its session id; no state changes here.
            switch (changeDescription.Reason)
            {
                case SessionChangeReason.SessionLogon:
                    Log.Debug("PixService OnSessionChange: SessionLogon[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.SessionLogoff:
                    Log.Debug("PixService OnSessionChange: SessionLogoff[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.ConsoleConnect:
                    Log.Debug("PixService OnSessionChange: ConsoleConnect[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.ConsoleDisconnect:
                    Log.Debug("PixService OnSessionChange: ConsoleDisconnect[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.RemoteConnect:
                    Log.Debug("PixService OnSessionChange: RemoteConnect[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.RemoteDisconnect:
                    Log.Debug("PixService OnSessionChange: RemoteDisconnect[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.SessionLock:
                    Log.Debug("PixService OnSessionChange: SessionLock[{0}]", changeDescription.SessionId);
                    break;

                case SessionChangeReason.SessionUnlock:
                    Log.Debug("PixService OnSessionChange: SessionUnlock[{0}]", changeDescription.SessionId);
                    break;

                //Windows 7 onwards
                case SessionChangeReason.SessionRemoteControl:
                    Log.Debug("PixService OnSessionChange: SessionRemoteControl[{0}]", changeDescription.SessionId);
                    break;

                default:
                    Log.Debug("PixService OnSessionChange: Unknown Event[{0}]: {1}", changeDescription.SessionId, changeDescription.Reason);
                    break;
            }
        }

        /// <summary>
        /// Helper method to identify child processes of a particular process, recursively
        /// and stop any non-busy ones. This is needed to stop the child processes of a
        /// service so that the uninstaller can do its work.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private void KillChildProcesses(int pid)
        {
            try
            {
                // Each recursive call takes its own snapshot of all processes, so the work grows
                // with tree depth times the process count.
                Process[] processes = Process.GetProcesses();

                List<Process> children = new List<Process>();

                foreach (Process process in processes)
                {
                    Process parent = null;
                    // Reading Handle or the parent can throw, for example when access is denied;
                    // such processes count as having no parent and are never selected.
                    try
                    {
                        parent = Win32Utils.GetParentProcess(process.Handle);
                    }
                    catch (Exception)
                    {
                        // This exception mean we are not interested by parent
                    }

                    // For example, with pid 1200, a process whose parent is 1200 is collected,
                    // while one whose parent is 3400 is ignored at this level.
                    if ((parent != null) && (parent.Id == pid))
                    {
                        children.Add(process);
                    }
                }

                Log.Debug("KillChildProcesses: PID {0} : Number of children is {1}", pid, children.Count);

                if (children.Count > 0)
                {
                    foreach (Process child in children)
                    {
                        // Exclude torrario auto-update (BelneZaUpgrade) as work can cause deadlock
                        if (child.ProcessName.StartsWith("CLIENT_") && child.ProcessName.Contains("_AutoUpgrade_"))
                        {
                            // The continue comes before the recursive call, so a skipped process
                            // such as "CLIENT_x_AutoUpgrade_y" keeps its whole subtree alive.
                            Log.Debug("KillChildProcesses: PID {0} : Child '{1}' (PID={2}) : Do not kill, skip.", pid, child.ProcessName, child.Id);
                            continue;
                        }

                        // Recursively do this method
                        Log.Debug("KillChildProcesses: PID {0} : Child '{1}' (PID={2}) : Kill its children first.", pid, child.ProcessName, child.Id);
                        // Descendants are handled before the child itself, so the tree is removed
                        // from the bottom up.
                        KillChildProcesses(child.Id);

                        // Stop child process
                        try
                        {
                            Log.Debug("KillChildProcesses: PID {0} : Child '{1}' (PID={2}) : Kill it.", pid, child.ProcessName, child.Id);
                            // A failed Kill is logged and the loop moves on to the next child.
                            child.Kill();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(string.Format("KillChildProcesses: Caught exception while killing PID={0}", child.Id), ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error outside the per-process handling ends only this level; the caller's
                // loop goes on with its remaining children.
                Log.Error(string.Format("KillChildProcesses: Caught exception while dealing with PID={0}", pid), ex);
            }
        }
    }
}
