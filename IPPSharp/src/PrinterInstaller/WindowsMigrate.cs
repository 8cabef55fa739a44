/*
 * Moves existing Windows print queues that point at a known printer address onto new queues.
 * doMigrate gets the installed queues from WindowsPrinters and pairs each PrinterDetails with
 * every queue whose address matches. It names each new queue from signId plus the old name, adding
 * the server for shares, and hands the pair to doConversion. doConversion either reinstalls
 * through Installer with the packaged driver, or calls doClonePrinter. doClonePrinter registers
 * the IPP port in the registry, installs a queue that reuses the old driver, carries settings over
 * with printui commands run through cmd, and deletes the old queue. The registry helpers at the
 * end copy and rename keys and values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using PrinterInformation;
using InstallerUtils;
using Windowsspool;
using NetworkUtils;

namespace PrinterInstaller
{
    public class WindowsMigrate
    {

        /// <summary>
        /// Returns the same list it was given. Results are not written back, except that the
        /// upgrade path in doConversion renames prt and marks it selected in place. A queue is
        /// converted once for every PrinterDetails it matches, and one PrinterDetails may match
        /// several queues.
        /// </summary>
        public static List<PrinterDetails> doMigrate(List<PrinterDetails> prts, bool upgradeDrivers)
        {
            SimpleLog.Log.Info("Installer: Migrate existing windows queues, prt Count: {0}", prts.Count());

            bool doUpdateSpooler = false;
            WindowsPrinters wp = new WindowsPrinters();
            List<NetworkPrinter> windowsPrinters = wp.findWindowsPrinters();

            foreach (var d in prts)
            {
                SimpleLog.Log.Info("TorrarioPrinters: Name: {0}, IPin: {1}, IPout: {2}", d.name, d.ipAddress.ToString(true), d.ipAddress.ToString(false));
            }
            // The whole match loop and the final spooler restart run under Installer.syncRoot, so
            // other code locking the same object cannot run while queues are being removed and
            // recreated.
            lock (Installer.syncRoot)
            {
                foreach (PrinterDetails prt in prts)
                {
                    foreach (NetworkPrinter wQ in windowsPrinters)
                    {
                        // A second guard on the driver name: cloning reuses wQ.driverName, so a
                        // queue without one could not be rebuilt.
                        if (String.IsNullOrEmpty(wQ.driverName))
                        {
                            SimpleLog.Log.Debug("Migrate: Skipping printer: {0}, No driver attached", wQ.name);
                            continue;
                        }

                        // NetworkAddress.Equals alone decides the match. Queue names play no part
                        // in it.
                        if (wQ.address.Equals(prt.ipAddress))
                        {
                            string newName = String.Empty;
                            bool isShare = false;
                            if (!String.IsNullOrEmpty(wQ.serverName))
                            {
                                // The comparison ignores case and is made against "\\" plus the
                                // machine name. Any other server means the queue is a connection
                                // to a printer shared from another machine.
                                if (!wQ.serverName.ToLower().Equals("\\\\" + Environment.MachineName.ToLower()))
                                {
                                    SimpleLog.Log.Debug("Migrate: Printer is shared !!! wq: {0}, dt: {1}", wQ.serverName, @"\\" + Environment.MachineName);
                                    string nm = wQ.name;
                                    if (wQ.name.StartsWith(wQ.serverName))
                                    {
                                        // Example: wQ.name "\\srv\Office" with serverName "\\srv"
                                        // gives nm "Office". With signId "S1", newName becomes "S1
                                        // Office (srv)".
                                        nm = wQ.name.Replace(wQ.serverName + @"\", "");
                                    }
                                    newName = prt.signId + " " + nm + " (" + wQ.serverName.Replace(@"\", "") + ")";
                                    isShare = true;
                                }
                                else
                                {
                                    // For a local queue only the backslashes are removed, so
                                    // "Lobby" becomes "S1 Lobby".
                                    newName = prt.signId + " " + wQ.name.Replace(@"\", "");
                                }
                            }
                            else
                            {
                                newName = prt.signId + " " + wQ.name.Replace(@"\", "");
                            }
                            doConversion(prt, wQ, newName, upgradeDrivers, isShare);
                            // The spooler is restarted once, after all conversions, and only if at
                            // least one queue matched.
                            doUpdateSpooler = true;
                        }
                    }
                }

                if (doUpdateSpooler)
                {
                    InstallerUtilities.RestartSpooler();
                }
            }
            SimpleLog.Log.Info("Installer: Migrate existing windows queues: Done");
            return prts;
        }

        /// <summary>
        /// Converts a windows printer to Torrario printer
        /// </summary>
        /// <param name="prt">Torrario printer</param>
        /// <param name="wQ">Windows printer</param>
        private static void doConversion(PrinterDetails prt, NetworkPrinter wQ, string newPrtName, bool upGradeDrivers, bool isShare)
        {
            SimpleLog.Log.Info("MigratePrinters: Trying to convert {0} to {1}", wQ.name, prt.name);

            // With upgradeDrivers set, the old queue is removed by name first. Then prt itself,
            // renamed to newPrtName and marked selected, is installed with its own driver data. A
            // failed install is only logged, and by then the old queue is already gone.
            if (upGradeDrivers)
            {
                Installer ins = new Installer(-1);
                PrinterDetails[] prts = new PrinterDetails[1];
                // Removal needs only the queue name, so the signId and driver list are left empty.
                prts[0] = new PrinterDetails("", wQ.name, null);
                ins.RemovePrinters(prts, null);
                prts[0] = prt;
                prts[0].name = newPrtName;
                prt.selected = true;
                prts = ins.InstallPrinters(prts, null);
                if (prts[0].status != PrinterStatus.INSTALLED)
                {
                    SimpleLog.Log.Error("Migrate: Failed to install printer {0}", prt.name);
                    return;
                }
            }
            else
            {
                // Without an upgrade, the old driver is kept by cloning. The bool that
                // doClonePrinter returns is not used here.
                doClonePrinter(prt, wQ, newPrtName, isShare);
            }
        }

        /// <summary>
        /// Runs cmd with arg, which is always a "/C ..." command line, and streams its stdout line
        /// by line into the debug log. It waits up to 30 seconds and kills the process if it is
        /// still running. The exit code is not read, so a failing printui command shows up only in
        /// the log.
        /// </summary>
        private static void doPrinterSettings(string arg)
        {
            string file = "cmd";
            using (Process proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo(file, arg);
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = false;
                proc.StartInfo.Verb = "runas";
                proc.OutputDataReceived += new DataReceivedEventHandler(procStdOutput);
                SimpleLog.Log.Debug("MigratePrinters: Saved/Restored configuration, args: {0}", arg);

                proc.Start();
                // Asynchronous reading has to start after Start. It keeps the redirected stdout
                // pipe drained while WaitForExit blocks.
                proc.BeginOutputReadLine();
                proc.WaitForExit(30000);
                if (!proc.HasExited)
                {
                    proc.Kill();
                }
            }
            SimpleLog.Log.Debug("MigratePrinters: doPrintersettings, Exit");
        }

        private static void procStdOutput(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (!string.IsNullOrEmpty(outLine.Data))
            {
                SimpleLog.Log.Debug("MigratePrinter: doPrintersettings, PrintUI ouput: {0}", outLine.Data);
            }
        }

        /// <summary>
        /// Removes double quotes so a queue name can sit inside /n"..." without ending the quoted
        /// argument early; for example My "A" becomes My A. A null value is returned unchanged.
        /// </summary>
        private static string quoteSafe(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\"", "");
        }


        /// <summary>
        /// Works in a fixed order: register the IPP port, clear the default flag, install the new
        /// queue with the old driver, copy settings (local queues only), then delete the old queue.
        /// It returns false if the port registration or install fails, or if any of the later steps
        /// throws.
        /// </summary>
        private static bool doClonePrinter(PrinterDetails prt, NetworkPrinter wQ, string newName, bool isShare)
        {
            // prtUrl is both the printer URL and the name of the port key that doRegistryURL
            // creates.
            string prtUrl = Installer.makePrinterURL(prt.signId);
            string printui = null;
            if (Win32Utils.Is64BitProcess)
            {
                printui = @"c:\Windows\sysWow64\rundll32.exe printui.dll, PrintUIEntry";
            }
            else
            {
                printui = @"c:\Windows\system32\rundll32.exe printui.dll, PrintUIEntry";
            }
            SimpleLog.Log.Info("MigratePrinters: doClonePrinter, Register IPP port: {0}", prtUrl);

            if (!doRegistryURL(prtUrl))
            {
                return false;
            }

            // The old queue's default flag is dropped here and restored on every failure path
            // below. On success, the new queue becomes the default directly for shares, or through
            // /y in the restore command for local queues.
            if (wQ.isDefaultPrinter)
            {
                Winspool.setDefaultPrinter("");
            }

            try
            {
                Installer ins = new Installer(-1);
                PrinterDetails[] prts = new PrinterDetails[1];
                List<PrinterDriverInfo> driverInfoArr = new List<PrinterDriverInfo>();
                PrinterDriverInfo driverInfo = new PrinterDriverInfo();
                driverInfo.operatingSystem = Win32Utils.GetOSVersion();
                DriverInfo driver = new DriverInfo();
                driver.name = wQ.driverName;
                driver.downloadUrl = null;
                driver.driverpath = Winspool.GetDriverInf(wQ.name);
                // Only the INF file name is kept, so "C:\drv\x.inf" becomes "x.inf".
                driver.driverpath = Path.GetFileName(driver.driverpath);
                driver.version = null;
                driverInfo.Drivers.Add(driver);

                driverInfoArr.Add(driverInfo);
                // The new queue carries the signId, the new name and one driver entry built from
                // the old queue. driverIndex 0 picks that entry.
                prts[0] = new PrinterDetails(prt.signId, newName, driverInfoArr);
                prts[0].defaultDuplex = prt.defaultDuplex;
                prts[0].defaultMono = prt.defaultMono;
                prts[0].ipAddress = prt.ipAddress;
                prts[0].model = prt.model;
                prts[0].signId = prt.signId;
                // The location comes from the old queue; duplex, mono, address and model come from
                // prt.
                prts[0].location = wQ.location;
                prts[0].driverIndex = 0;
                prts = ins.InstallPrinters(prts, null);
                if (prts[0].status != PrinterStatus.INSTALLED)
                {
                    SimpleLog.Log.Error("MigratePrinters: Printer is not installed, skipping");
                    if (wQ.isDefaultPrinter)
                    {
                        Winspool.setDefaultPrinter(wQ.name);
                    }
                    return false;
                }

                // Shares skip the settings copy below, so the default has to be set here instead.
                if (isShare && wQ.isDefaultPrinter)
                {
                    Winspool.setDefaultPrinter(newName);
                }

                if (!isShare)
                {
                    // Settings are saved from the old queue into a temp file (/Ss) and restored
                    // onto the new queue (/Sr). Both steps must finish before the old queue is
                    // deleted at the end, because it is the source. The trailing letters choose
                    // which setting groups printui saves and restores.
                    string tmpFile = Path.GetTempFileName();
                    string arg = string.Format("/C {0} /Ss /n\"{1}\" /a\"{2}\" g u", printui, quoteSafe(wQ.name), tmpFile);
                    doPrinterSettings(arg);

                    arg = string.Format("/C {0} /Sr /n\"{1}\" /a\"{2}\" {3} g r p u", printui, quoteSafe(newName), tmpFile, wQ.isDefaultPrinter ? "/y" : "");
                    doPrinterSettings(arg);

                    try
                    {
                        // A temp file that cannot be deleted is only logged; it does not fail the
                        // clone.
                        File.Delete(tmpFile);
                    }
                    catch (Exception)
                    {
                        SimpleLog.Log.Error("MigratePrinters: temp file not deleted");
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("MigratePrinters: Exception in cloning printer {0}", ex.Message);
                if (wQ.isDefaultPrinter)
                {
                    Winspool.setDefaultPrinter(wQ.name);
                }
                return false;
            }
            try
            {
                // /dn removes a printer connection (the shared case) and /dl deletes a local
                // queue. Both name the old queue.
                string arg = string.Format("/C {0} /{1} /n\"{2}\"", printui, isShare ? "dn" : "dl", quoteSafe(wQ.name));
                doPrinterSettings(arg);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("MigratePrinters: Exception in deleting printer {0}", ex.Message);
                return false;
            }

            SimpleLog.Log.Info("MigratePrinters: doClonePrinter, Exit");
            return true;
        }


        /// <summary>
        /// Makes sure an Internet Print Provider port key named after URL exists under HKLM. An
        /// existing key returns true unchanged. A new key gets Authentication 0 plus empty binary
        /// UserName and Password values. Any exception is logged and returns false.
        /// </summary>
        private static bool doRegistryURL(string URL)
        {
            RegistryKey key = null;
            bool insertEntry = false;

            try
            {
                string keyPath = Path.Combine(@"SYSTEM\CurrentControlSet\Control\Print\Providers\Internet Print Provider\Ports", URL) + @"\";
                key = Registry.LocalMachine.OpenSubKey(keyPath, true);
                if (key != null)
                {
                    return true;
                }
                // CreateSubKey asks for read/write access to the whole subtree, because the values
                // below are written through this same handle.
                key = Registry.LocalMachine.CreateSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (key == null)
                {
                    return false;
                }
                insertEntry = true;
                key.SetValue("Authentication", 0, RegistryValueKind.DWord);
                key.SetValue("Password", new Byte[0], RegistryValueKind.Binary);
                key.SetValue("UserName", new Byte[0], RegistryValueKind.Binary);
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("doRegistryURL, ex: {0}", ex.Message);
                return false;
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
                // The restart sits in finally, so it runs whenever a key was created, even if
                // writing a value afterwards threw.
                if (insertEntry)
                {
                    InstallerUtilities.RestartSpooler();
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the WMI property as a string, or an empty string when the property is null.
        /// </summary>
        private static string getValue(ManagementObject oItem, string item)
        {
            if (oItem[item] != null)
            {
                return oItem[item].ToString();
            }
            return string.Empty;
        }


        /// <summary>
        /// Copies the subtree first and deletes the old one only if the copy succeeded. A failed
        /// copy leaves the original key in place.
        /// </summary>
        public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
        {
            if (!CopyKey(parentKey, subKeyName, newSubKeyName))
            {
                return false;
            }
            parentKey.DeleteSubKeyTree(subKeyName);
            return true;
        }

        /// <summary>
        /// An existing destination value is never overwritten; the method returns true and leaves
        /// both values as they are. Otherwise the value is copied with its original kind, and the
        /// source is removed only when delete is set. It returns false only when neither value
        /// exists.
        /// </summary>
        public static bool RenameElement(RegistryKey sourceKey, string Name, string newName, bool delete = false)
        {
            Object element = sourceKey.GetValue(newName);
            if (element != null)
            {
                // destination already exists
                return true;
            }
            element = sourceKey.GetValue(Name);
            if (element == null)
            {
                // source doesn't exist
                return false;
            }
            RegistryValueKind valueKind = sourceKey.GetValueKind(Name);
            sourceKey.SetValue(newName, element, valueKind);
            if (delete)
            {
                sourceKey.DeleteValue(Name);
            }
            return true;
        }

        /// <summary>
        /// Opens the source read-only and creates (or opens) the destination under the same parent,
        /// then copies recursively. Both handles are closed in finally. Exceptions are not caught
        /// here, so they reach the caller.
        /// </summary>
        public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
        {
            //Create new key
            RegistryKey destinationKey = null;
            RegistryKey sourceKey = null;
            try
            {
                sourceKey = parentKey.OpenSubKey(keyNameToCopy);
                if (sourceKey == null)
                {
                    return false;
                }

                destinationKey = parentKey.CreateSubKey(newKeyName);
                if (destinationKey == null)
                {
                    return false;
                }

                //Copy all the values
                RecurseCopyKey(sourceKey, destinationKey);
            }
            finally
            {
                if (sourceKey != null)
                {
                    sourceKey.Close();
                }
                if (destinationKey != null)
                {
                    destinationKey.Close();
                }
            }
            return true;
        }

        /// <summary>
        /// Copies depth first: first all values of this key with their kinds kept, then each
        /// subkey, created under the destination and filled by a recursive call.
        /// </summary>
        private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            //copy all the values
            foreach (string valueName in sourceKey.GetValueNames())
            {
                Object objValue = sourceKey.GetValue(valueName);
                RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                destinationKey.SetValue(valueName, objValue, valKind);
            }

            //For Each subKey 
            //Create a new subKey in destinationKey 
            //Call myself 
            foreach (string sourceSubKeyName in sourceKey.GetSubKeyNames())
            {
                RegistryKey sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                RegistryKey destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                RecurseCopyKey(sourceSubKey, destSubKey);
            }
        }
    }
}
