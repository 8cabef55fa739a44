/*
 * Collects printer drivers installed on this machine, asks a server which of them to take, and
 * uploads those as zips with INF metadata. getUploadDrivers runs on a BackgroundWorker. It gathers
 * printers other than FREEDOM ones and keeps those with a driver file not named prn*. It
 * fingerprints each driver folder with makeSha256 and posts the list to the query URL; only
 * entries returned in the reply go on to uploadDrivers. For each driver, uploadDrivers reads INF
 * details through dism.exe (getDriverInfo, parseResult), zips the folder (makeDriverZip) and posts
 * both (uploadDriverDetailsSha256). PrinterDetails.status is reused between stages to mark which
 * printers move on.
 */
using InstallerUtils;
using Newtonsoft.Json;
using ZalneRen;
using PrinterInformation;
using ServerCommunication;
using SharpCompress.Common;
using SharpCompress.Writers;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NetworkUtils;

namespace UploadDrivers
{
    public class UploadDriver
    {
        /// <summary>
        /// Metadata parsed from dism output for one INF; it is serialized with JsonConvert as the
        /// "metadata" form field of an upload, so these field names are what the server receives.
        /// </summary>
        public class infInfo
        {
            public string os;
            public string vendor;
            public string driverpath;
            public string version;
            public List<dvrInfo> devices;
            public infInfo()
            {
                devices = new List<dvrInfo>();
            }
        }

        /// <summary>
        /// One device block from the dism output: the Description text and the short hardware IDs
        /// that parseResult kept for it.
        /// </summary>
        public class dvrInfo
        {
            public string name;
            public List<string> hwIds;
            public dvrInfo()
            {
                hwIds = new List<string>();
            }
        }

        /// <summary>
        /// Entry sent to and read back from the driver query endpoint. Entries are matched on os,
        /// driverPath (INF file name only) and version; sha256Hash is the folder fingerprint from
        /// makeSha256 as 64 uppercase hex characters.
        /// </summary>
        public class srvDriver
        {
            public string os;
            public string driverPath;
            public string version;
            public string sha256Hash;
        }



        /// <summary>
        /// Per-file entry during fingerprinting (full path, hash bytes, hex form); makeSha256 also
        /// returns one as the combined fingerprint with name unset, and makeDriverZip then reuses
        /// name for the zip path.
        /// </summary>
        public class fileInfoSha256
        {
            public string name;
            public byte[] sha256;
            public string sha256Str;
        }

        /// <summary>
        /// Returns as soon as the worker starts; all querying and uploading runs on a thread-pool
        /// thread, and completion is only logged.
        /// </summary>
        public void getUploadDrivers()
        {
            ServerComm.srvResponse response = null;
            BackgroundWorker bkg = new BackgroundWorker();
            bkg.WorkerReportsProgress = true;
            bkg.WorkerSupportsCancellation = true;


            bkg.DoWork += new DoWorkEventHandler(
            delegate (object sender, DoWorkEventArgs eventArgs)
            {
				// Get installed printers and print driver information for installed printers
				List<PrinterInfo> _printerInfo = PrinterInfoUtils.getAllPrinters(true);
				List<PrinterDetails> _details = new List<PrinterDetails>();
				
				// Printers of type FREEDOM are left out of every later stage.
				foreach (PrinterInfo printer in _printerInfo) {
				    if (printer.type == printerType.FREEDOM) {
						Log.Info ("UploadDriver: skipping freedom printer {0}", printer.name);
					} else {
						Log.Info ("UploadDriver: adding printer {0}", printer.name);
					    _details.Add (new PrinterDetails (printer, true));
					}
				}
				

                //Check to see if installed printers drivers have not been uploaded
                foreach (PrinterDetails printer in _details)
                {
                    // A printer moves on (NO_DRIVERS) as soon as one of its driver entries has a
                    // first file whose name does not start with "prn", case-sensitively; e.g.
                    // ...\prnxx001.inf keeps DRIVERS_FOUND but ...\oem12.inf flips it. Printers
                    // with no driver entries get NO_APPLICABLE_DRIVERS and stop here.
                    if (printer.drivers.Count > 0)
                    {
                        printer.status = PrinterStatus.DRIVERS_FOUND;
                        foreach (PrinterDriverInfo driver in printer.drivers)
                        {
                            String[] drv = driver.Drivers[0].driverpath.Split('\\');
                            if (!drv.Last().StartsWith("prn"))
                            {
                                printer.status = PrinterStatus.NO_DRIVERS;
                                break;
                            }
                        }
                    }
                    else
                    {
                        printer.status = PrinterStatus.NO_APPLICABLE_DRIVERS;
                    }
                }

                //Get drivers which are not uploaded
                PrinterDetails[] uploadDetails = _details.Where(p => p.status == PrinterStatus.NO_DRIVERS).ToArray();
                     
                // Builds the query list, one srvDriver per distinct (os, INF file name, version)
                // taken from the first DriverInfo of each entry; a repeat is skipped before its
                // folder would be hashed again.
                List<srvDriver> drvList = new List<srvDriver>();
                foreach (PrinterDetails printer in uploadDetails)
                {
                    if (printer.drivers != null)
                    {
                        foreach (PrinterDriverInfo drvInfo in printer.drivers)
                        {
                            if (drvInfo.Drivers != null)
                            {
                                srvDriver srv = new srvDriver();
                                // Only the INF file name is sent, not its folder, which is why the
                                // matching below compares on Path.GetFileName.
                                srv.driverPath = Path.GetFileName(drvInfo.Drivers[0].driverpath);
                                srv.version = drvInfo.Drivers[0].version;
                                srv.os = drvInfo.operatingSystem;

                                if (!drvList.Exists(
                                d => d.os.Equals(srv.os) &&
                                d.driverPath.Equals(srv.driverPath) &&
                                d.version.Equals(srv.version)))
                                {

                                    // The fingerprint covers the whole folder holding the INF;
                                    // null means that folder has neither a .cat nor an .inf file,
                                    // and the driver is then left out of the query.
                                    fileInfoSha256 srvSha256Hash = makeSha256(Path.GetDirectoryName(drvInfo.Drivers[0].driverpath));
                                    if (srvSha256Hash != null)
                                    {
                                        StringBuilder sb = new StringBuilder();
                                        // Same uppercase hex formatting as CalcSha256: 32 bytes
                                        // give 64 characters, e.g. byte 0x0A becomes "0A".
                                        for (int i = 0; i < srvSha256Hash.sha256.Length; i++)
                                        {
                                            sb.Append(srvSha256Hash.sha256[i].ToString("X2"));
                                        }

                                        srv.sha256Hash = sb.ToString();
                                        drvList.Add(srv);
                                    }
                                    else
                                    {
                                        Log.Debug("UploadDriver: Skipping driver, no .CAT file. drv: {0}", drvInfo.Drivers[0].driverpath);
                                    }
                                }
                            }
                        }
                    }
                }


                //Check if the drivers if already uploaded
                if (drvList.Count() > 0)
                {
                    foreach (srvDriver drv in drvList)
                    {
                        Log.Info("Upload Driver: Check for {0}, {1}, {2}", drv.driverPath, drv.version, drv.sha256Hash);
                    }
                    String json = JsonConvert.SerializeObject(drvList);
                    // The reply body is read as a JSON list of srvDriver; its entries, not the
                    // ones sent, choose what is uploaded below, and an empty body means none.
                    response = ServerComm.srvComm(ZalneRen.DefaultValues.PrinterDrvQueryURL, true, false, String.Empty, json, true, "POST", false);
                    String str = response.JSON;
                    try
                    {
                        if (String.IsNullOrEmpty(str))
                        {
                            drvList = new List<srvDriver>();
                        }
                        else
                        {
                            drvList = JsonConvert.DeserializeObject<List<srvDriver>>(str);

                            foreach (srvDriver drv in drvList)
                            {
                                Log.Info("Upload Driver: Missing in DB {0}, {1}, {2}", drv.driverPath, drv.version, drv.sha256Hash);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A body that cannot be read as that list ends the run: every candidate is
                        // marked FAILED_UNKNOWN_ERROR and nothing is uploaded.
                        Log.Error("Upload Driver: Not able to parse server response", str);
                        foreach (PrinterDetails printer in uploadDetails)
                        {
                            printer.status = PrinterStatus.FAILED_UNKNOWN_ERROR;
                        }

                        eventArgs.Result = uploadDetails;
                        return;
                    }
                }

                //drivers with matched driver path version and os details are found
                foreach (PrinterDetails printer in uploadDetails)
                {
                    // A printer is marked for upload (DRIVERS_FOUND) when any of its driver files,
                    // not only the first, matches a returned entry on INF file name, version and
                    // os; otherwise it goes back to NO_DRIVERS and drops out. If no query was
                    // sent, drvList is empty and every printer drops out.
                    bool updStatus = false;
                    foreach (srvDriver drv in drvList)
                    {
                        if (printer.drivers != null) {
                            foreach (PrinterDriverInfo drvInfo in printer.drivers)
                            {
                                if (drvInfo.Drivers != null) {
                                    foreach (DriverInfo driver in drvInfo.Drivers)
                                    {
                                        if ((drv.driverPath.Equals(Path.GetFileName(driver.driverpath))) && (drv.version.Equals(driver.version) && (drv.os.Equals(drvInfo.operatingSystem))))
                                        {
                                            updStatus = true;
                                        }
                                    }
                                }
                            }
                        }
					}
					if (updStatus)
					{
                        printer.status = PrinterStatus.DRIVERS_FOUND;
					}
					else
					{
                        printer.status = PrinterStatus.NO_DRIVERS;
					}

                }

				// Get drivers which are remaining to be upploaded
                uploadDetails = uploadDetails.Where(p => p.status == PrinterStatus.DRIVERS_FOUND).ToArray();


                // An empty set ends the worker; otherwise uploadDrivers runs synchronously on this
                // same worker thread, so "Done" is logged only after every upload attempt has
                // finished.
                if (uploadDetails.Count() == 0)
                {
                    Log.Debug("Upload Drivers: No new drivers found");
                    return;
                }
                else
                {
                    Log.Debug("Upload Drivers: Uploading {0} drivers", uploadDetails.Count());
                }

				//Upload missing drivers
                uploadDrivers(uploadDetails);
            }
            );

            bkg.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
            delegate (object sender, RunWorkerCompletedEventArgs e)
            {

                Log.Info("UploadDrivers: Done");

            }
            );



            bkg.RunWorkerAsync();

        }


        /// <summary>
        /// Runs dism against the live system for one INF path and lets parseResult fill a fresh
        /// infInfo from its output. A failure to start is swallowed, so the caller can get an
        /// infInfo with null fields and an empty device list.
        /// </summary>
        private infInfo getDriverInfo(String infPath)
        {
            IntPtr OldValue = IntPtr.Zero;
            // Turns off WOW64 file-system redirection so a 32-bit process reaches the real
            // system32 dism.exe. It is turned back on before this method returns.
            Win32Utils.Wow64DisableWow64FsRedirection(ref OldValue);
            infInfo inf = new infInfo();


            try
            {
                String cmd = "c:\\windows\\system32\\dism.exe";
                // /english fixes the labels parseResult switches on, such as "Manufacturer" and
                // "Hardware ID"; the quotes keep a path with spaces as one argument.
                String args = String.Format("/online /get-driverinfo /driver:\"{0}\" /english", infPath);


                using (Process pr = new Process())
                {
                    pr.StartInfo = new ProcessStartInfo(cmd, args);
                    // Output must be redirected, which needs UseShellExecute off, so parseResult
                    // can read it line by line until dism closes it.
                    pr.StartInfo.RedirectStandardOutput = true;
                    pr.StartInfo.UseShellExecute = false;
                    pr.StartInfo.CreateNoWindow = false;
                    pr.StartInfo.Verb = "runas";
                    Console.WriteLine("Analyzing {0}", infPath);
                    pr.Start();
                    parseResult(pr, infPath, inf);
                }
            }
            catch (Exception e) { }
            finally
            {
                // Runs on every path, so redirection is restored even when dism fails to start.
                Win32Utils.Wow64EnableWow64FsRedirection(ref OldValue);
            }
            return inf;
        }

        /// <summary>
        /// Reads "Key : Value" lines until the output ends. Each Manufacturer line flushes the
        /// previous device block and starts a new one; Description names the block and Hardware ID
        /// lines add short IDs. Version is one field on inf, so the last one read wins, while
        /// vendor keeps the first Manufacturer. An error is logged and leaves inf as filled so far.
        /// </summary>
        public static void parseResult(Process proc, string file, infInfo inf)
        {
            inf.driverpath = Path.GetFileName(file);
            dvrInfo currentDrv = null;

            try
            {
                String line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    line = line.Trim();
                    // Lines under 3 characters and lines without " : " are ignored; the key is the
                    // text before the first separator and the value is the text up to any second
                    // one.
                    if (line.Length >= 3)
                    {
                        String[] datas = line.Split(new string[] { " : " }, StringSplitOptions.None);

                        if (datas.Count() >= 2)
                        {
                            switch (datas[0])
                            {
                                case "Manufacturer":

                                    if (currentDrv != null)
                                    {
                                        // A block whose name is already stored is not added again;
                                        // its hardware IDs were already routed to the stored entry
                                        // by the Hardware ID case.
                                        if (!inf.devices.Exists(d => d.name.Equals(currentDrv.name)))
                                        {
                                            inf.devices.Add(currentDrv);
                                        }
                                    }
                                    if (String.IsNullOrEmpty(inf.vendor))
                                    {
                                        inf.vendor = datas[1];
                                    }
                                    currentDrv = new dvrInfo();
                                    break;

                                case "Version":
                                    inf.version = datas[1];
                                    break;
                                case "Description":
                                    currentDrv.name = datas[1];
                                    break;
                                case "Hardware ID":
                                    if (!String.IsNullOrEmpty(datas[1]))
                                    {
                                        // Drops values that are "(null)", start with "{" or
                                        // contain '&'.
                                        if (!datas[1].Equals("(null)") && !datas[1].StartsWith("{") && !datas[1].Contains('&'))
                                        {
                                            // A prefixed ID keeps only the part after the
                                            // backslash, e.g. "USBPRINT\ModelX123" becomes
                                            // "ModelX123"; a value splitting into more or fewer
                                            // than two parts, such as "A\B\C", skips the line
                                            // through continue, which resumes the read loop.
                                            if (datas[1].Contains("\\"))
                                            {
                                                String[] _dse = datas[1].Split(new string[] { "\\" }, StringSplitOptions.RemoveEmptyEntries);
                                                if (_dse.Count() != 2)
                                                {
                                                    continue;
                                                }
                                                else
                                                {
                                                    datas[1] = _dse[1];
                                                }
                                            }
                                            // IDs over 24 characters are dropped. When a device
                                            // with the current name is already stored, the ID goes
                                            // to that stored device, so repeated Description
                                            // blocks merge into one entry; otherwise it collects
                                            // on currentDrv until its flush.
                                            if (datas[1].Length <= 24)
                                            {
                                                if (inf.devices.Exists(d => d.name.Equals(currentDrv.name)))
                                                {
                                                    if (!inf.devices.Find(d => d.name == currentDrv.name).hwIds.Contains(datas[1]))
                                                    {
                                                        inf.devices.Find(d => d.name == currentDrv.name).hwIds.Add(datas[1]);
                                                    }
                                                }
                                                else
                                                {
                                                    if (!currentDrv.hwIds.Contains(datas[1]))
                                                    {
                                                        currentDrv.hwIds.Add(datas[1]);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }
                // Flushes the last block, since no further Manufacturer line will.
                if (currentDrv != null)
                {
                    if (!inf.devices.Exists(d => d.name.Equals(currentDrv.name)))
                    {
                        inf.devices.Add(currentDrv);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Uploaddriver: Error parsing driver details", e);
            }
        }


        /// <summary>
        /// Fingerprints the INF's folder and zips every file under it into a temp file. The
        /// returned entry holds the folder fingerprint and the zip path in name; an empty name
        /// tells uploadDrivers that hashing or zipping failed and there is no zip to upload or
        /// delete.
        /// </summary>
        private fileInfoSha256 makeDriverZip(String infPath)
        { 
            string driverFolder = Path.GetDirectoryName(infPath);
            List<fileInfoSha256> files = new List<fileInfoSha256>();

            // files is filled with every file under the folder, recursively, and is reused below
            // as the zip contents.
            fileInfoSha256 sha256 = makeSha256(driverFolder, files);

            if (sha256 == null)
            {
                sha256 = new fileInfoSha256();
                sha256.name = String.Empty;
                return sha256;
            }

			string temp = Path.GetTempPath();
			Directory.CreateDirectory (temp);
			
			// GetTempFileName creates an empty uniquely named file in the temp folder; combining
			// the temp path with its file name gives that same file, which OpenWrite then fills
			// with the zip.
			string destination = Path.Combine(temp, Path.GetFileName(Path.GetTempFileName()));

            sha256.name = destination;
            try
            {
                using (Stream stream = File.OpenWrite(destination))
                using (var writer = WriterFactory.Open(stream, ArchiveType.Zip, CompressionType.Deflate))
                {
                    foreach (fileInfoSha256 file in files)
                    {
                        try
                        {
                            // Entry names are paths relative to the driver folder, e.g. folder
                            // C:\d\x and file C:\d\x\amd64\a.dll give "\amd64\a.dll"; a file that
                            // fails to be written is logged and left out while the rest are still
                            // written.
                            writer.Write(file.name.Substring(driverFolder.Length), file.name);
                        }
                        catch (Exception e)
                        {
                            Log.Debug("TaskUploadLogs: Zip Writer failed for {0}.", file.name);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Log.Debug("uploadDrivers: Zip Writer failed.");
                Log.Debug("uploadDrivers: Exception", e);
                // A failure opening or finishing the archive clears name, which uploadDrivers
                // turns into FAILED_EXTRACT.
                sha256.name = String.Empty;
            }

            return sha256;
        }

        /// <summary>
        /// Posts a multipart form: the folder fingerprint as hex ("sha256"), the infInfo as JSON
        /// ("metadata") and the zip read from result.name ("file"). Returns UPLOADED only when the
        /// reply has a JSON body; a null body is also reported to the error URL, and an exception
        /// keeps FAILED_UPLOAD.
        /// </summary>
        private PrinterStatus uploadDriverDetailsSha256(infInfo inf, fileInfoSha256 result)
        {
            PrinterStatus status = PrinterStatus.FAILED_UPLOAD;
            JsonConvert.SerializeObject(DateTime.Now).Replace("\"", "");
            StringBuilder sb = new StringBuilder();
            for (int _i = 0; _i < result.sha256.Length; _i++)
            {
                sb.Append(result.sha256[_i].ToString("X2"));
            }
            Dictionary<String, Object> postParameters = new Dictionary<String, Object>();
            postParameters.Add("sha256", sb.ToString());
            postParameters.Add("metadata", JsonConvert.SerializeObject(inf));

            ServerComm.FormFile file = new ServerComm.FormFile();
            file.Name = "file";
            file.ContentType = "binary";
            file.FilePath = result.name;
            file.Stream = null;
            postParameters.Add("file", file);

            try
            {
                ServerComm.srvResponse response = ServerComm.srvCommMultiPart(ZalneRen.DefaultValues.PrinterDrvUploadURL, false, postParameters, "POST");
                if (response.JSON == null)
                {
                    Log.Debug("uploadDrivers: Upload of driver failed.");
                    ServerComm.ErrorContent err = new ServerComm.ErrorContent("UploadDriver Service", response.StatusCode, ZalneRen.DefaultValues.ErrorCodes.EXCEPTION, String.Format("Not able to upload driver: {0}", inf.driverpath));
                    ServerComm.srvComm(ZalneRen.DefaultValues.ErrorURL, true, false, String.Empty, err.makeJSON(), true, "POST", false);
                }
                else
                {
                    status = PrinterStatus.UPLOADED;
                }
            }
            catch (Exception e)
            {
                Log.Error("uploadDrivers: Upload of driver failed.");
                Log.Error("uploadDrivers: Exception", e);
            }

            return status;
        }
        /// <summary>
        /// Processes every DriverInfo of every printer and returns the same array. Each driver
        /// overwrites the printer's status, so the status left is that of the last driver tried.
        /// The temp zip is deleted after each upload attempt, whatever its outcome.
        /// </summary>
        public PrinterDetails[] uploadDrivers(PrinterDetails[] uploadDetails)
        {
            foreach (PrinterDetails srv in uploadDetails)
            {
                foreach (PrinterDriverInfo drv in srv.drivers)
                {
                    foreach (DriverInfo driver in drv.Drivers)
                    {
                        Log.Info ("UploadDriver: Uploading driver from: {0}", driver.driverpath);
                        if (!String.IsNullOrEmpty(driver.driverpath))
                        {
                            Log.Info ("UploadDriver: Getting driver info");
                            infInfo inf = getDriverInfo(driver.driverpath);
                            // os comes from the driver entry, not from dism output, because
                            // parseResult never sets it.
                            inf.os = drv.operatingSystem;

                            Log.Info ("UploadDriver: Making driver ZIP");
                            fileInfoSha256 uploadResult = makeDriverZip(driver.driverpath);

                            if (String.IsNullOrEmpty(uploadResult.name))
                            {
                                srv.status = PrinterStatus.FAILED_EXTRACT;
                            }
                            else
                            {
								Log.Info ("UploadDriver: Uploading driver, Zip: {0}", uploadResult);

                                srv.status = uploadDriverDetailsSha256(inf, uploadResult);
                                File.Delete(uploadResult.name);
                            }
                        }
                    }

                }

            }
            return uploadDetails;
        }

        /// <summary>
        /// Recursively deletes a folder when the path is non-empty and the folder exists; errors
        /// are only logged.
        /// </summary>
        static void DeleteDriverTemp(String path)
        {
            try
            {
                if (!String.IsNullOrEmpty(path))
                {
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clean up driver temp: {0}", ex.Message);
            }
        }


        /// <summary>
        /// Appends every file under dir to files, subfolders first (depth first) and then dir's own
        /// files, with only name set. An error in one folder is logged and ends that folder's
        /// listing, so the list can be partial without the caller knowing.
        /// </summary>
        private static void FindAllFilesSha256(string dir, List<fileInfoSha256> files)
        {
            try
            {
                if (Directory.GetDirectories(dir).Count() > 0)
                {
                    foreach (var d in Directory.GetDirectories(dir))
                    {
                        FindAllFilesSha256(d, files);
                    }
                }

                foreach (var f in Directory.GetFiles(dir, "*.*"))
                {
                    fileInfoSha256 fi = new fileInfoSha256();
                    fi.name = f;
                    files.Add(fi);
                }
            }
            catch (Exception ex)
            {
                Log.Error("UploadDrivers: FindAllFiles exception", ex.Message);
            }

        }

        /// <summary>
        /// Hashes each file's name, not its contents: the path with the folder prefix removed, as
        /// UTF-8, e.g. C:\d\x\a.inf under C:\d\x hashes "a.inf". The result is kept as bytes and as
        /// 64-character uppercase hex; CalcFileSha256 later replaces this for the .cat and the
        /// .inf.
        /// </summary>
        private static void CalcSha256(string dir, List<fileInfoSha256> files)
        {
            try
            {
                foreach (var f in files)
                {
                    string dname = f.name.Replace(dir + "\\", "");
                    using (var sha256 = SHA256.Create())
                    {
                        f.sha256 = sha256.ComputeHash(Encoding.UTF8.GetBytes(dname));
                    }
                    
                    StringBuilder sb = new StringBuilder();
                    for (int _i = 0; _i < f.sha256.Length; _i++)
                    {
                        sb.Append(f.sha256[_i].ToString("X2"));
                    }
                    f.sha256Str = sb.ToString();

                }
            }
            catch (Exception ex)
            {
                Log.Error("UploadDrivers: FindAllFiles exception", ex.Message);
            }

        }

        /// <summary>
        /// Replaces fn's name hash with a hash of its file contents, in both forms. makeSha256
        /// passes null when the folder has only one of a .cat or an .inf; the resulting exception
        /// is caught and logged, and nothing changes.
        /// </summary>
        private static void CalcFileSha256(fileInfoSha256 fn, List<fileInfoSha256> files)
        { 

            try
            {

                

                using (var sha256 = SHA256.Create())
                {
                    using (FileStream fileStream = File.OpenRead(fn.name))
                    {
                        fn.sha256 = sha256.ComputeHash(fileStream);
                    }
                }
                

                    StringBuilder sb = new StringBuilder();
                    for (int _i = 0; _i < fn.sha256.Length; _i++)
                    {
                        sb.Append(fn.sha256[_i].ToString("X2"));
                    }
                    fn.sha256Str = sb.ToString();

 
            }
            catch (Exception ex)
            {
                Log.Error("UploadDrivers: FindAllFiles exception", ex.Message);
            }
            
        }
        /// <summary>
        /// Orders entries by their hash bytes, compared as unsigned values from the first byte on,
        /// so the fingerprint does not depend on the order in which the folders were listed.
        /// </summary>
        private static void SortSha256(List<fileInfoSha256> fl)
        {
            fl.Sort((fi1, fi2) =>
            {


                if (fi1 == null)
                {
                    return -1;
                }

                if (fi2 == null)
                {
                    return -1;
                }

                for (int i = 0; i < Math.Min(fi1.sha256.Length, fi2.sha256.Length); i++)
                {
                    if (fi1.sha256[i] < fi2.sha256[i])
                        return -1;

                    if (fi1.sha256[i] > fi2.sha256[i])
                        return 1;
                }
                return 0;

            });

        }
        /// <summary>
        /// Builds one folder fingerprint, or null unless some file ends in .cat or .inf
        /// (case-insensitive). Each file contributes a hash of its relative name; the first .cat
        /// and the first .inf contribute content hashes instead. The list is sorted by hash, and
        /// the SHA-256 of the joined hex strings is returned with name left null. When files is
        /// passed in, it comes back filled and sorted.
        /// </summary>
        private static fileInfoSha256 makeSha256(string dir, List<fileInfoSha256> files = null)
        {

            if (files == null)
                files = new List<fileInfoSha256>();

            FindAllFilesSha256(dir, files);

            
            if (!files.Exists(f => f.name.ToLower().EndsWith(".cat")))
            {
                if (!files.Exists(f => f.name.ToLower().EndsWith(".inf")))
                    return null;
            }

            
            // Only the first match of each extension in listing order is content-hashed; any other
            // .cat or .inf counts by name only.
            fileInfoSha256 cat = files.Find(f => f.name.ToLower().EndsWith(".cat"));
            fileInfoSha256 inf = files.Find(f => f.name.ToLower().EndsWith(".inf"));

            CalcSha256(dir, files);
            CalcFileSha256(cat, files);
            CalcFileSha256(inf, files);

           

            SortSha256(files);
            // compute
            fileInfoSha256 _ret = new fileInfoSha256();

            // Each part is 64 hex characters, so e.g. three files give a 192-character string to
            // hash.
            String blob = String.Empty;
            foreach (var f in files)
            {
                blob += f.sha256Str;
            }

            using (var sha256 = SHA256.Create())
            {
                _ret.sha256 = sha256.ComputeHash(Encoding.UTF8.GetBytes(blob));
            }

            return _ret;

       
                
        }

        
    }
}
