/*
 * Installs or removes printer queues on a background worker, and reports progress and final
 * per-printer results as JSON through two events tagged with the caller's handle. BeginInstall
 * sets up a BackgroundWorker whose DoWork, under a lock shared by every Installer in the process,
 * runs InstallPrinters or RemovePrinters. ProgressChanged and RunWorkerCompleted then serialize a
 * Progress object or the PrinterDetails array for the subscribers. For each selected printer, the
 * install finds a driver inf either in downloaded and extracted packages or in the driver store,
 * installs the driver, creates ports and the queue, and then sets security and location.
 * Cancellation is checked between stages, and a failure on one printer records a status and error
 * on that printer before the loop moves to the next one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Runtime.Serialization.Json;
using System.Management;
using System.Xml.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using System.Security.Permissions;
using System.ServiceModel;

using InstallerUtils;
using static InstallerUtils.InstallerUtilities;
using ZalneRen;
using Windowsspool;
using Newtonsoft.Json;
using PrinterInformation;

using SimpleLog;
using static SimpleLog.Log;
using PrinterInstaller;
using NetworkUtils;

namespace PrinterInstaller
{
    public class Installer
    {
        /// <summary>
        /// BackgroundWorker that remembers the thread running DoWork, so that Abort can interrupt
        /// that thread while the work is in progress.
        /// </summary>
        public class AbortableBackgroundWorker : BackgroundWorker
        {
            /// <summary>
            /// Set when OnDoWork starts and cleared by Abort; while it is null, Abort does nothing.
            /// </summary>
            private Thread workerThread;

            protected override void OnDoWork(DoWorkEventArgs e)
            {
                // Captured before the DoWork handlers run, so that Abort targets the thread
                // actually executing the work.
                workerThread = Thread.CurrentThread;
                try { base.OnDoWork(e); }
                catch (ThreadAbortException)
                {
                    e.Cancel = true; //We must set Cancel property to true!
                    Thread.ResetAbort(); //Prevents ThreadAbortException propagation
                }
            }

            /// <summary>
            /// Aborts the captured thread once; clearing the field makes a second call, or a call
            /// before work starts, a no-op.
            /// </summary>
            public void Abort()
            {
                if (workerThread != null)
                {
                    workerThread.Abort();
                    workerThread = null;
                }
            }
        }



        /// <summary>
        /// Plain holder pairing an inf path with its version string.
        /// </summary>
        public struct infFiles
        {
            public string infPath;
            public string Version;

            public infFiles(string inf, string ver)
            {
                infPath = inf;
                Version = ver;
            }
        }

        /// <summary>
        /// Chooses which worker path BeginInstall runs and is passed back with every message, so
        /// listeners can tell an install from a removal.
        /// </summary>
        public enum instAction
        {
            install,
            remove
        }
        /// <summary>
        /// The handle is never interpreted here; it is only echoed as the first argument of every
        /// ProgressMessage and DoneMessage call.
        /// </summary>
        public Installer(int _handle)
        {
            handle = _handle;
        }

        /// <summary>
        /// JSON holds a serialized Progress for progress messages and the serialized PrinterDetails
        /// array for the done message.
        /// </summary>
        public delegate void InstallMsgHandler(int handle, instAction action, string JSON);

        private int handle;
        /// <summary>
        /// Worker from the latest BeginInstall call; WaitForInstallation and CancelInstallation act
        /// on it, so BeginInstall must have run first.
        /// </summary>
        private BackgroundWorker bgw;
        private InstallMsgHandler _progressMessage;
        private InstallMsgHandler _doneMessage;

        /// <summary>
        /// Lock-free subscription: each accessor reads the current delegate list, builds the
        /// combined list, and publishes it with CompareExchange only if the field still holds the
        /// list it read; if another thread changed the field in between, the loop retries with the
        /// newer value.
        /// </summary>
        public event InstallMsgHandler ProgressMessage
        {
            add
            {
                InstallMsgHandler _inst;

                InstallMsgHandler _temp = _progressMessage;

                do
                {
                    _inst = _temp;
                    InstallMsgHandler _replace = (InstallMsgHandler)Delegate.Combine(_inst, value);
                    // CompareExchange returns the value it found in the field, so equality with
                    // _inst means this thread's swap took effect.
                    _temp = System.Threading.Interlocked.CompareExchange(ref _progressMessage, _replace, _inst);
                } while ((object)_temp != (object)_inst);
            }
            remove
            {
                InstallMsgHandler _inst;

                InstallMsgHandler _temp = _progressMessage;

                do
                {
                    _inst = _temp;
                    // Removing a handler that was never added gives back the same list, so the
                    // swap succeeds and the loop ends after one pass.
                    InstallMsgHandler _replace = (InstallMsgHandler)Delegate.Remove(_inst, value);
                    _temp = System.Threading.Interlocked.CompareExchange(ref _progressMessage, _replace, _inst);
                } while ((object)_temp != (object)_inst);
            }
        }

        /// <summary>
        /// Same retry pattern as ProgressMessage, applied to the completion delegate.
        /// </summary>
        public event InstallMsgHandler DoneMessage
        {
            add
            {
                InstallMsgHandler _inst;

                InstallMsgHandler _temp = _doneMessage;

                do
                {
                    _inst = _temp;
                    InstallMsgHandler _replace = (InstallMsgHandler)Delegate.Combine(_inst, value);
                    _temp = System.Threading.Interlocked.CompareExchange(ref _doneMessage, _replace, _inst);
                } while ((object)_temp != (object)_inst);
            }
            remove
            {
                InstallMsgHandler _inst;

                InstallMsgHandler _temp = _doneMessage;

                do
                {
                    _inst = _temp;
                    InstallMsgHandler _replace = (InstallMsgHandler)Delegate.Remove(_inst, value);
                    _temp = System.Threading.Interlocked.CompareExchange(ref _doneMessage, _replace, _inst);
                } while ((object)_temp != (object)_inst);
            }
        }

        /// <summary>
        /// Static, so install and remove runs from different Installer instances in the same
        /// process wait for each other instead of changing the spooler at the same time.
        /// </summary>
        public static object syncRoot = new object();

        /// <summary>
        /// Returns at once, and results arrive only through the events. Each call creates a new
        /// worker and replaces bgw, so Wait and Cancel afterwards act only on the newest run. The
        /// Details array is changed in place by the worker, and that same array becomes the result.
        /// </summary>
        public void BeginInstall(instAction action, PrinterDetails[] Details)
        {
            bgw = new BackgroundWorker();
            bgw.WorkerReportsProgress = true;
            bgw.WorkerSupportsCancellation = true;
            bgw.DoWork += new DoWorkEventHandler((sender, eventArgs) =>
            {
                lock (syncRoot) {                 
                    // For an action other than install or remove, Result stays null and the done
                    // message carries a serialized null.
                    if (action == instAction.install) eventArgs.Result = InstallPrinters(Details, bgw);
                    else if (action == instAction.remove) eventArgs.Result = RemovePrinters(Details, bgw);
                }
            });

            // UserState is the stage key string passed to ReportProgress, such as
            // "DownloadDriver", and ProgressPercentage is the running percentage computed by the
            // worker.
            bgw.ProgressChanged += new ProgressChangedEventHandler((sender, e) =>
            {
                Progress toJSON = new Progress();
                toJSON.StatusText = (string)(e.UserState);
                toJSON.StatusValue = e.ProgressPercentage;
                // A null field means nobody subscribed, so the message is dropped.
                if (_progressMessage != null)
                    _progressMessage(handle, action, JsonConvert.SerializeObject(toJSON));
            });

            bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, e) =>
            {
                // The array here is the same one the caller passed in, now carrying a status and
                // possibly an error on each printer.
                PrinterDetails[] result = (PrinterDetails[])e.Result;
                if (_doneMessage != null)
                    _doneMessage(handle, action, JsonConvert.SerializeObject(result));
            });

            bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Polls once per second, so timeout counts seconds: with 3 it sleeps at most three times
        /// and then stops waiting. The default of -1 is decremented away from zero and so keeps
        /// waiting until the worker is no longer busy.
        /// </summary>
        public bool WaitForInstallation(int timeout = -1)
        {

            while (bgw.IsBusy)
            {
                if (timeout == 0)break;
                timeout--;
                Thread.Sleep(1000);
            }

            return false;
        }

        /// <summary>
        /// Only sets CancellationPending; the worker notices it at its next CleanUpIfCancelled
        /// check, so a running download or driver install finishes first.
        /// </summary>
        public void CancelInstallation()
        {
            bgw.CancelAsync();
        }

        public static string makePrinterURL(string signId)
        {
            return String.Format("http://localhost:{0}/ipp/{1}", ZalneRen.DefaultValues.IppPrintPort, signId);
        }

        /// <summary>
        /// Returns the array it was given, with status and error set on each processed printer;
        /// unselected printers are left untouched. When self is null, no progress is reported and
        /// cancellation is never seen.
        /// </summary>
        public PrinterDetails[] InstallPrinters(PrinterDetails[] installDetails, BackgroundWorker self)
        {
            int progress = 0;

            // A deferred query, so both Count() and the foreach loop run the selected filter over
            // the array again.
            var toInstall = installDetails.Where(p => p.selected == true);
            if (toInstall.Count() == 0)
            {
                Log.Debug("Installer: No Printers selected, stopping install");
                return installDetails;
            }

            // Progress share for each of a printer's four stages: download, extract, driver and
            // queue. With 3 printers, 99/3 = 33 and 33/4 = 8, so each stage adds 8. With more than
            // 24 printers the integer division gives 0, and the percentage stays at 0 until the
            // final 99.
            int prcs = (99 / toInstall.Count() / 4);

            // Fixed folder under the temp path that is not deleted here, so a package downloaded
            // in an earlier run is reused by the File.Exists check below.
            string DRIVERCACHE = Path.Combine(Path.GetTempPath(), "Torrario-drivercache");

            foreach (PrinterDetails p in toInstall)
            {
                // A queue for the signId alone does not cause a skip; an installed printer must
                // also have the same name, compared without case. Otherwise the install goes
                // ahead.
                if (PrinterInfoUtils.isPrinterInstalled(p.signId))
                {
                    bool skip = false;
                    List<PrinterInfo> pl = PrinterInfoUtils.getInstalledPrinters();
                    foreach (PrinterInfo pi in pl)
                    {
                        if (pi.name.ToLower().Equals(p.name.ToLower()))
                        {
                            Log.Info("Installer: Printer is already installed, skipping {0}", p.name);
                            p.status = PrinterStatus.ALREADY_INSTALLED;
                            skip = true;
                            break;
                        }
                    }
                    if (skip) continue;
                }

                // if for some reason the IP is blank try and get it
                if (p.ipAddress == null || p.ipAddress.getIPs().Count() == 0)
                {
                    // Only a network-type entry supplies an address; otherwise ipAddress stays
                    // empty, and the queue is later created directly on the IPP port.
                    PrinterInfo pdi = PrinterInfoUtils.GetPrinterInfoBySignId(p.signId);
                    if (pdi != null && pdi.type == printerType.NETWORK)
                    {
                        p.ipAddress = NetworkAddress.Parse(pdi.ipAddress, false);
                    }
                }

                bool isBuiltInInf = true;

                // Drivers are taken only from the first driver group, and an out-of-range index
                // falls back to the first driver. The Count guard keeps this line safe when the
                // list is empty.
                if (p.drivers.Count > 0 && p.driverIndex >= p.drivers[0].Drivers.Count()) p.driverIndex = 0;

                if (p.drivers.Count == 0)
                {
                    Log.Error("Installer: Printer DOES not have any drivers associated, skipping {0}", p.name);
                    p.status = PrinterStatus.NO_DRIVERS;
                    continue;
                }

                DriverInfo pdfi;
                string info_path = null;

                pdfi = p.drivers[0].Drivers[p.driverIndex];
                string printerURL = makePrinterURL(p.signId);
                // Unique random folder for this printer's extraction; it is created only on the
                // download path, and DeleteDriverTemp accepts it when it does not exist.
                string TEMPDIR = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

                try
                {
                    if (string.IsNullOrEmpty(pdfi.driverpath) || string.IsNullOrEmpty(pdfi.name))
                    {
                        // Thrown inside the try block, so the outer catch logs it and removes the
                        // temp folder without changing the printer's status.
                        throw new System.ArgumentException("FilePath invalid: " + pdfi.driverpath + " Name: " + pdfi.name);
                    }

                    string fp = System.IO.Path.GetFileName(pdfi.driverpath);

                    // Only a file name ending in ".inf" (case-sensitive) is treated as a Windows
                    // driver; anything else marks the printer NOT_INSTALLED and skips it.
                    if (!fp.EndsWith(".inf"))
                    {
                        Log.Info("Install: This is NOT a Windows driver: {0}", fp);
                        p.status = PrinterStatus.NOT_INSTALLED;
                        continue;
                    }

                    string printerDriverName = pdfi.name;

                    // First cancellation point, before any download; no temp folder exists yet.
                    if (CleanUpIfCancelled(self, installDetails, progress)) return installDetails;
                    progress += prcs;
                    ReportProgress(self, progress, "DownloadDriver");

                    // by default we will always install a driver.
                    // unless it can be found in the driver store
                    // then we wont need to install one, just add to printer
                    List<string> localPath = new List<string>();

                    // downloadUrl may hold several URLs separated by ';'. An empty value or the
                    // literal "NULL" sends the printer down the driver-store path instead.
                    if (!string.IsNullOrEmpty(pdfi.downloadUrl) && !pdfi.downloadUrl.Equals("NULL"))
                    {
                        string[] urls = pdfi.downloadUrl.Split(';');
                        foreach (string url in urls)
                        {
                            // Once one URL has failed all its attempts, the remaining URLs are
                            // skipped.
                            if (p.status != PrinterStatus.FAILED_DOWNLOAD)
                            {
                                string filePath = new Uri(url).AbsolutePath;
                                filePath = filePath.Replace("/", "\\");

                                if (filePath.StartsWith("\\"))
                                {
                                    filePath = filePath.Substring(1);
                                }

                                string fn = System.IO.Path.Combine(DRIVERCACHE, filePath);
                                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fn));

                                // Kept so that a failed attempt followed by a successful one
                                // restores the earlier status instead of leaving FAILED_DOWNLOAD.
                                var statusBeforeDownload = p.status;
                                // Up to three attempts: a failed download continues the loop,
                                // while a success or an already cached file ends it.
                                for (int i = 0; i < 3; i++)
                                {
                                    if (!File.Exists(fn))
                                    {
                                        Log.Info("Download driver {0} from '{1}'", printerDriverName, url);

                                        int progBefore = progress;
                                        System.Action<DownloadProgressChangedEventArgs> showProgressAction =
                                            (e) =>
                                            {
                                                // Scales the download percentage into this stage's
                                                // share: with prcs 8 and 50% downloaded, it reports
                                                // progress + 4. progBefore suppresses reports for an
                                                // unchanged value.
                                                int newProgressValue = progress + (prcs * e.ProgressPercentage / 100);
                                                if (progBefore != newProgressValue)
                                                {
                                                    progBefore = newProgressValue;
                                                    ReportProgress(self, newProgressValue, "DownloadDriver");
                                                }
                                            };

                                        try
                                        {
                                            // Downloads into a .tmp file that is renamed only when
                                            // complete, so an interrupted download never leaves a
                                            // file at fn that a later run would take as cached.
                                            File.Delete(fn + ".tmp");
                                            InstallerUtilities.DownloadToFile(url, fn + ".tmp", showProgressAction);
                                            File.Move(fn + ".tmp", fn);
                                            localPath.Add(fn);
                                            p.status = statusBeforeDownload;
                                            break;
                                        }
                                        catch (System.Exception e)
                                        {
                                            Log.Error("Failed to download driver {0} with from {1} : {2}", pdfi.driverpath, pdfi.downloadUrl, e.Message);
                                            p.status = PrinterStatus.FAILED_DOWNLOAD;
                                            p.error = e;
                                            continue;
                                        }
                                    }
                                    else
                                    {
                                        localPath.Add(fn);
                                        break; // we have the file 
                                    }
                                }
                            }
                        }
                        // Checked after all URLs are tried; the status and error from the last
                        // failed attempt stay on the printer.
                        if (p.status == PrinterStatus.FAILED_DOWNLOAD)
                        {
                            Log.Error("Failed to download driver for printer {0}", pdfi.name);
                            continue;
                        }

                        progress += prcs;
                        ReportProgress(self, progress, "ExtractingDriver");

                        // Created explicitly because ExtractToTemp creates a folder only when it
                        // is given none.
                        Directory.CreateDirectory(TEMPDIR);

                        foreach (string filepath in localPath)
                        {
                            Log.Info("Extract driver {0} to temp folder", filepath);

                            try
                            {
                                // Extract to temp folder
                                ExtractToTemp(filepath, TEMPDIR);
                                if (string.IsNullOrEmpty(TEMPDIR)) continue;
                            }
                            catch (Exception e)
                            {
                                // On an extraction failure, the cached package is deleted so that
                                // the next run downloads it again; the loop still goes on to the
                                // other files.
                                Log.Error("Failed to extract driver {0}: {1}", filepath, e);
                                p.status = PrinterStatus.FAILED_EXTRACT;
                                File.Delete(filepath);
                                DeleteDriverTemp(TEMPDIR);
                            }
                        }

                        Log.Info("Driver extracted to temp folder {0} ", TEMPDIR);

                        isBuiltInInf = false;

                        // Searches the extracted tree for the inf by file name. The result is used
                        // as a directory, and the file name is appended to it below.
                        info_path = FindInfPath(TEMPDIR, Path.GetFileName(fp));

                        if (!string.IsNullOrEmpty(info_path))
                        {
                            info_path = Path.Combine(info_path, Path.GetFileName(fp));
                        }
                    }
                    else
                    {
                        // No download: the inf is looked up in the driver store by name and
                        // version, and the driver install step is skipped because the driver is
                        // already present.
                        isBuiltInInf = true;
                        info_path = InstallerUtilities.FindInfPathStore(fp, pdfi.version);
                    }

                    // Second cancellation point, after download and extraction and before any
                    // spooler change.
                    if (CleanUpIfCancelled(self, installDetails, progress, TEMPDIR))
                    {
                        DeleteDriverTemp(TEMPDIR);
                        return installDetails;
                    }

                    // Without an inf path, neither driver nor queue can be installed, so the
                    // printer is marked FAILED_DRIVER_INSTALL.
                    if (string.IsNullOrEmpty(info_path))
                    {
                        p.status = PrinterStatus.FAILED_DRIVER_INSTALL;
                        Log.Error("Install: find driver inf {0} failed", fp);
                        DeleteDriverTemp(TEMPDIR);
                        continue;
                    }

                    //Install the printer driver
                    progress += prcs;
                    ReportProgress(self, progress, "InstallingDriver");

                    if (isBuiltInInf)
                    {
                        Log.Info("Install driver skipped. Driver is already in store {0}", info_path);
                    }
                    else
                    {
                        Log.Info("Install driver {0} from inf file {1}", printerDriverName, info_path);
                        try
                        {
                            // The returned path replaces info_path, and the queue install below
                            // uses that path. The value 300 is passed as the timeout argument.
                            info_path = Winspool.InstallPrinterDriverFromInfAPI(info_path, printerDriverName, false, 300, isBuiltInInf);
                        }
                        catch (Win32Exception e)
                        {
                            Log.Error("Failed to install printer driver (Inf) {0}, cc: {1}: {2}", printerDriverName, e.ErrorCode, e.Message);
                            // These two error codes are reported as the model missing from the
                            // inf; any other Win32 error counts as a general install failure.
                            if (e.ErrorCode == -2147023099 ||
                                e.ErrorCode == -2147467259)
                                p.status = PrinterStatus.FAILED_PRINTER_NOT_IN_INF;
                            else
                                p.status = PrinterStatus.FAILED_PRINTER_INSTALL;

                            p.error = e;
                            DeleteDriverTemp(TEMPDIR);
                            continue;
                        }
                        catch (Exception e)
                        {
                            // ResetAbort cancels the automatic rethrow of an abort, so the loop
                            // can continue with the next printer instead of ending the worker.
                            if (e.GetType() == typeof(System.Threading.ThreadAbortException))
                            {
                                Thread.ResetAbort();
                            }
                            Log.Error("Failed to install printer driver '{0}': {1}", p.name, e.Message);
                            p.status = PrinterStatus.FAILED_PRINTER_INSTALL;
                            p.error = e;
                            DeleteDriverTemp(TEMPDIR);
                            continue;
                        }

                        // Runs after a new driver is added, before the queue that uses it is
                        // created.
                        InstallerUtilities.RestartSpoolerIfNeeded();
                    }

                    // Third cancellation point, after the driver install and before the queue is
                    // created.
                    if (CleanUpIfCancelled(self, installDetails, progress, TEMPDIR))
                    {
                        DeleteDriverTemp(TEMPDIR);
                        return installDetails;
                    }

                    //Install the printer queue with the realport port
                    progress += prcs;
                    ReportProgress(self, progress, "InstallingPrinter");

                    Log.Info("Install Printer {0} with driver {1} to port {2} from inf file {3}", p.signId, printerDriverName, printerURL, info_path);
                    try
                    {
                        // FREEDOM and VIRTUAL printers, and printers without an address, get their
                        // queue directly on the IPP port. Other printers first get a queue on a
                        // temporary TCP port.
                        if (p.type == printerType.FREEDOM ||
                            p.type == printerType.VIRTUAL ||
                            p.ipAddress == null ||
                            string.IsNullOrEmpty(p.ipAddress.ToString(false)))
                        {
                            if (!doMakeIPPPort(printerURL))
                            {
                                Log.Error("Install Printer {0} with driver {1} failed (IPPport)", p.signId, printerDriverName);
                                continue;
                            }

                            Winspool.InstallPrinterFromInfPrintUI(p.name, info_path, printerDriverName, printerURL, 300);
                            Winspool.setDEVMODE(p.name, p.defaultMono, p.defaultDuplex);
                        }
                        else
                        {
                            const string GUID = "Pix";
                            Guid g = Guid.NewGuid();
                            // The temporary port name combines a fixed prefix, a fresh GUID and
                            // trailing dashes, so it is unique for this install.
                            string TCPMONPORT = GUID + g.ToString() + "-------------";

                            if (!doMakeTCPMonPort(TCPMONPORT, p.ipAddress.ToString(false)))
                            {
                                Log.Error("Install Printer {0} with driver {1} failed (TCPport)", p.signId, printerDriverName);
                                continue;
                            }

                            if (!doMakeIPPPort(printerURL))
                            {
                                Log.Error("Install Printer {0} with driver {1} failed (port)", p.signId, printerDriverName);
                                continue;
                            }

                            // The order matters: create the queue on the TCP port, set its
                            // DEVMODE, repoint it to the IPP URL, and only then delete the TCP
                            // port, so the queue never refers to a port that is already gone.
                            Winspool.InstallPrinterFromInfPrintUI(p.name, info_path, printerDriverName, TCPMONPORT, 300);
                            Winspool.setDEVMODE(p.name, p.defaultMono, p.defaultDuplex);
                            doConvertPort(p.name, printerURL);
                            doDeleteTCPMonPort(TCPMONPORT);
                        }

                        // Restarted if needed so that the spooler picks up the port change before
                        // the printer's security and location are set.
                        InstallerUtilities.RestartSpoolerIfNeeded();
                    }
                    catch (Win32Exception e)
                    {
                        Log.Error("Failed to install printer (Inf) '{0}': {1}", p.name, e);
                        if (e.ErrorCode == -2147023099)
                            p.status = PrinterStatus.FAILED_PRINTER_NOT_IN_INF;
                        else
                            p.status = PrinterStatus.FAILED_PRINTER_INSTALL;

                        p.error = e;
                        DeleteDriverTemp(TEMPDIR);
                        continue;
                    }
                    catch (Exception e)
                    {
                        if (e.GetType() == typeof(System.Threading.ThreadAbortException))
                        {
                            Thread.ResetAbort();
                        }
                        Log.Error("Failed to install printer '{0}': {1}", p.name, e);
                        p.status = PrinterStatus.FAILED_PRINTER_INSTALL;
                        p.error = e;
                        DeleteDriverTemp(TEMPDIR);
                        continue;
                    }

                    // Security and location are applied only after the queue has been created.
                    Winspool.setPrinterSecurity(p.name);

                    if (!String.IsNullOrEmpty(p.location))
                    {
                        Winspool.SetPrinterLocation(p.name, p.location);
                    }

                    // INSTALLED is set only here; every path that leaves through continue keeps
                    // the status set by the failure, or the earlier status.
                    p.status = PrinterStatus.INSTALLED;

                    DeleteDriverTemp(TEMPDIR);
                }
                catch (Exception e)
                {
                    // The status is left as it was before the attempt, so the printer shows
                    // whatever value it had, for example UNKNOWN.
                    Log.Error("Exception during install of {0}", p.name);
                    Log.Error("Exception: ", e);
                    Log.Debug("Trying to delete driver cache before continuing");

                    DeleteDriverTemp(TEMPDIR);
                }
            }

            // close off the install process and return the details
            ReportProgress(self, 99, "Done");
            // Restarts the spooler whenever the loop finishes, even when every printer was
            // skipped; cancelled runs return earlier and do not reach this.
            InstallerUtilities.RestartSpooler();
            // the printer cache, read back, is written again with the printers installed now marked
            if (ConfigurationUtils.PrinterInfoUtils.LoadPrinters()) ConfigurationUtils.PrinterInfoUtils.writeToDisk();
            return installDetails;
        }

        /// <summary>
        /// Creates a raw TCP/IP port for the given address on DefaultValues.printPort. Off Windows
        /// it uses the spooler call and treats a result of 0 as success. On Windows it creates a
        /// Win32_TCPIPPrinterPort through WMI, and UpdateOrCreate overwrites any existing port of
        /// the same name. Any exception is logged and gives false.
        /// </summary>
        private bool doMakeTCPMonPort(string portName, string ipAddr)
        {

            try
            {
                // WMI is Windows only; elsewhere the spooler's own port monitor makes the same raw port
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return Winspool.AddTCPPort(portName, ipAddr, DefaultValues.printPort) == 0;
                ManagementClass portObj = new ManagementClass("Win32_TCPIPPrinterPort");
                ManagementObject mo = portObj.CreateInstance();

                mo["Name"] = portName;
                mo["HostAddress"] = ipAddr;
                mo["PortNumber"] = DefaultValues.printPort;
                mo["Protocol"] = 1;              // Use raw port for smart devices
                mo["SNMPCommunity"] = "public";
                // SNMP is turned off, so the community and device index values are only stored and
                // not used for queries.
                mo["SNMPEnabled"] = false;
                mo["SNMPDevIndex"] = 1;

                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                mo.Put(options);
            }
            catch (Exception e)
            {
                Log.Error("doMakePort: ex {0}", e.Message);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Registers a port under the Internet Print Provider's Ports key and creates that key if
        /// it is missing. An existing subkey for the same URL counts as success, and its values are
        /// left untouched. A new port gets Authentication 0 with empty binary UserName and
        /// Password. Both keys are closed in finally.
        /// </summary>
        private bool doMakeIPPPort(string portName)
        {
            RegistryKey PROVIDERS = null, key = null;

            try
            {
                string regkeyPath = @"SYSTEM\CurrentControlSet\Control\Print\Providers\Internet Print Provider\Ports\";
                PROVIDERS = Registry.LocalMachine.OpenSubKey(regkeyPath, true);
                if (PROVIDERS == null)
                    PROVIDERS = Registry.LocalMachine.CreateSubKey(regkeyPath);
                if (PROVIDERS == null)
                {
                    Log.Error("Install Printer, make IPP port failed, key failure: {0}", regkeyPath);
                    return false;
                }

                // Opened only to test whether the port already exists; its values are not read.
                key = PROVIDERS.OpenSubKey(portName);

                if (key != null)
                {
                    return true;
                }

                key = PROVIDERS.CreateSubKey(portName);

                if (key == null)
                {
                    Log.Error("Install Printer, make IPP port failed, key failure: {0}", portName);
                    return false;
                }

                byte[] userIdByteArray = new byte[0];

                key.SetValue("Authentication", 0, RegistryValueKind.DWord);
                key.SetValue("Password", userIdByteArray, RegistryValueKind.Binary);
                key.SetValue("UserName", userIdByteArray, RegistryValueKind.Binary);

            }
            catch (Exception ex)
            {
                Log.Error("Install Printer, make IPP port failed, ex: {0}", ex.Message);
            }
            finally
            {
                if (key != null)
                    key.Close();
                if (PROVIDERS != null)
                    PROVIDERS.Close();
            }
            return true;
        }

        /// <summary>
        /// Repoints an existing queue to newPort. Off Windows it goes through the spooler API: it
        /// reads PRINTER_INFO_2, swaps the port, and writes the structure back. On Windows it
        /// writes the registry values the spooler and the client display read: Port,
        /// HttpData\UIRealNetworkName, and DsSpooler\portName. A missing printer key returns false.
        /// </summary>
        private bool doConvertPort(string printerName, string newPort)
        {
            RegistryKey k = null;
            try
            {
                // off Windows the spooler keeps its own settings: the port is set through it
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    IntPtr h, buf;
                    if (!Natives.OpenPrinter(printerName, out h, IntPtr.Zero)) return false;
                    Winspool.PRINTER_INFO_2W pi = Winspool.GetPrinter(h, out buf);
                    pi.pPortName = newPort;
                    // A null security descriptor in level-2 SetPrinter leaves the printer's
                    // existing security unchanged.
                    pi.pSecurityDescriptor = IntPtr.Zero;
                    bool ok = Natives.SetPrinterW(h, 2, ref pi, 0);
                    Natives.ClosePrinter(h);
                    // The buffer filled by GetPrinter is released only after SetPrinterW and
                    // ClosePrinter have run.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buf);
                    return ok;
                }
                // we are hacking the ipp port into place, which then kills http port 
                // as the port stored in the driver is a local port! This makes driver 
                // version mismatch forcing a reinstall. We wont use http, its just display
                // so we will write it in the registry too to keep the client believing in us!
                String regkeyPath = String.Format(@"SYSTEM\CurrentControlSet\Control\Print\Printers\{0}", printerName);
                k = Registry.LocalMachine.OpenSubKey(regkeyPath, true);
                if (k == null) return false;

                RegistryKey http = k.CreateSubKey("HttpData");
                if (http == null) return false;

                http.SetValue("UIRealNetworkName", newPort);
                http.Close();

                k.SetValue("Port", newPort);
                // Closed here because k is reopened for the DsSpooler subkey below; the finally
                // block closes whichever key k holds last.
                k.Close();

                regkeyPath += @"\DsSpooler";
                k = Registry.LocalMachine.OpenSubKey(regkeyPath, true);
                if (k == null) return false;

                // portName is stored as an array with one element, the new port.
                String[] ppn = { newPort };
                k.SetValue("portName", ppn);

            }
            catch (Exception ex)
            {
                Log.Error("doConvertPort: Ex: {0}", ex.Message);
            }
            finally
            {
                if (k != null) k.Close();
            }

            return true;
        }

        /// <summary>
        /// Deletes the temporary port's subkey from the Standard TCP/IP Port monitor's Ports key. A
        /// missing monitor key means there is nothing to delete, and errors are only logged.
        /// </summary>
        private void doDeleteTCPMonPort(string portName)
        {
            RegistryKey PROVIDERS = null;
            try
            {
                string regkeyPath = String.Format(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports");
                PROVIDERS = Registry.LocalMachine.OpenSubKey(regkeyPath, true);

                if (PROVIDERS == null) return;

                PROVIDERS.DeleteSubKey(portName);

            }
            catch (Exception ex)
            {
                Log.Error("doDeleteTCPPort: Ex: {0}", ex.Message);
            }
            finally
            {
                if (PROVIDERS != null)
                    PROVIDERS.Close();
            }
        }
        /// <summary>
        /// Deletes each queue by name, and each printer adds an equal share of 99: with 4 printers
        /// that is 24 each, so the last report is 96. There is no cancellation check. The first
        /// exception stops the loop and returns without rewriting the printer cache, so later
        /// printers keep their status.
        /// </summary>
        public PrinterDetails[] RemovePrinters(PrinterDetails[] Details, BackgroundWorker self)
        {
            // Returning early on an empty array also avoids a division by zero below.
            if (Details.Count() == 0) return Details;
            int progress = (99 / Details.Count());
            int Pprogress = 0;
            foreach (PrinterDetails p in Details)
            {
                // Set before the delete, so a printer whose delete throws is reported as still
                // INSTALLED.
                p.status = PrinterStatus.INSTALLED;
                Pprogress += progress;
                ReportProgress(self, Pprogress, "RemovingPrinter");

                try
                {
                    bool result = Winspool.DeletePrinter(p.name, false, 30);
                }
                catch (Exception e)
                {
                    Log.Error("Exception during uninstall of printer {0}", p.name);
                    Log.Error("Exception: ", e);
                    return Details;
                }

                p.status = PrinterStatus.NOT_INSTALLED;
            }
            // Rewrites the printer cache, as at the end of an install, only when loading it
            // succeeds.
            if (ConfigurationUtils.PrinterInfoUtils.LoadPrinters()) ConfigurationUtils.PrinterInfoUtils.writeToDisk();
            return Details;
        }

        /// <summary>
        /// Deletes the folder recursively and ignores a null, empty or missing path. Failures are
        /// only logged as warnings, so cleanup never stops the install loop.
        /// </summary>
        private static void DeleteDriverTemp(string path)
        {
            try
            {
                if (!String.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to clean up driver temp: {0}", ex);
            }
        }

        /// <summary>
        /// Decompresses into tmpdir, creating a random temp folder when none is given; a folder
        /// passed in must already exist. Returns an empty string when decompression reports
        /// failure, and otherwise the folder path.
        /// </summary>
        public static string ExtractToTemp(string zipFile, string tmpdir = null)
        {
            if (tmpdir == null)
            {
                tmpdir = System.IO.Path.Combine(Path.GetTempPath(), System.IO.Path.GetRandomFileName());
                Directory.CreateDirectory(tmpdir);
            }

            if (!Decompression.Decompress.decompress(zipFile, tmpdir)) return string.Empty;
            return tmpdir;
        }

        /// <summary>
        /// Does nothing for a null worker, so the install and remove methods can also be called
        /// directly without progress reporting.
        /// </summary>
        private void ReportProgress(BackgroundWorker bgw, int progress, string txt)
        {
            if (bgw == null) return;

            bgw.ReportProgress(progress, txt);
        }

        /// <summary>
        /// When cancellation is pending, reports it, deletes the given folder, and marks every
        /// printer still UNKNOWN as FAILED_PRINTER_INSTALL. Printers already finished or skipped
        /// keep their status. Callers return as soon as this gives true, which skips the final
        /// spooler restart and the cache write.
        /// </summary>
        private bool CleanUpIfCancelled(BackgroundWorker bgw, PrinterDetails[] install, int progress, string path = null)
        {
            if (bgw == null) return false;

            if (bgw.CancellationPending)
            {
                bgw.ReportProgress(progress, "CancellingInstallation");
                if (!String.IsNullOrEmpty(path)) DeleteDriverTemp(path);
                foreach (PrinterDetails p in install) if (p.status == PrinterStatus.UNKNOWN) p.status = PrinterStatus.FAILED_PRINTER_INSTALL;
                return true;
            }

            return false;
        }
    }
}
