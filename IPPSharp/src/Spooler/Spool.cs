using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using InstallerUtils;
using PrinterInformation;
using SimpleLog;
using SpoolerInformation;
using Windowsspool;
using ZalneRen;

namespace Spooler
{
    public enum spoolJobState
    {
        JobDone = 1,
        JobInError,
        PrinterError
    }

    public class SpoolerEventArgs : EventArgs
    {
        public SpoolerEventArgs(string jobID, spoolJobState state)
        {
            GetJobID = jobID;
            GetState = state;
        }

        public string GetJobID { get; private set; }
        public spoolJobState GetState { get; private set; }
    }

    public delegate void SpoolerEventHandler(object sender, SpoolerEventArgs e);

    /// <summary>
    /// Prints the service's job files, one at a time on its own thread: a file is decrypted (a server document, which
    /// has no job id, is taken as downloaded) and written RAW through the Windows spooler to the queue that reaches the
    /// printer, and SpoolerEvt tells when the spooler has sent the job (JobDone), failed to send it (JobInError) or the
    /// printer's queue could not take it (PrinterError).
    /// </summary>
    public class Spool
    {
        private class SpoolJob
        {
            public string jobId, file, signId;
            public spoolInfo info;
        }

        // The jobs the UI lists: waiting, printing, and those that ended within the last hour
        private List<spoolInfo> jobs = new List<spoolInfo>();

        // JOB_STATUS_* bits the spooler sets on a job it could not send
        private const uint JOB_STATUS_FAILED = 0x2 | 0x20 | 0x40 | 0x200 | 0x400; // error, offline, paper out, blocked, user intervention
        private const uint JOB_STATUS_PRINTED = 0x80;

        private InstallerUtils.EventQueue<SpoolJob> EvtQ = new InstallerUtils.EventQueue<SpoolJob>();
        private Thread SpoolThread;
        private bool running;

        public event SpoolerEventHandler SpoolerEvt;

        public void PrintJob(string jobId, string encryptedFile, string printerSignId, JobInformation.JobInfo ji = null)
        {
            spoolInfo info = new spoolInfo { printerName = PrinterInfoUtils.GetPrinterInfoBySignId(printerSignId)?.name ?? printerSignId,
                jobName = ji?.jobName ?? Path.GetFileName(encryptedFile), pages = ji?.pageCount ?? 0,
                size = ji?.printJobSize ?? (File.Exists(encryptedFile) ? new FileInfo(encryptedFile).Length : 0), startTime = DateTime.Now, state = spoolState.await };
            lock (jobs)
            {
                jobs.RemoveAll(j => j.state >= spoolState.done && j.startTime < DateTime.Now.AddHours(-1));
                jobs.Add(info);
            }
            EvtQ.EnqEvent(new SpoolJob { jobId = jobId, file = encryptedFile, signId = printerSignId, info = info });
        }

        /// <summary>
        /// The spooler's jobs as the UI lists them ("See what's printing").
        /// </summary>
        public List<spoolInfo> getJobsForUI()
        {
            lock (jobs) { return jobs.ToList(); }
        }

        private void SpoolRun()
        {
            SpoolJob job;
            // Runs to the poison event of Stop; jobs still queued then are not printed.
            while ((job = EvtQ.DeqEvent()) != null)
            {
                if (running)
                {
                    doPrint(job);
                }
            }
        }

        private void doPrint(SpoolJob job)
        {
            string queue = null;
            Winspool.JOB_INFO_2W job2 = null;
            job.info.state = spoolState.printing;

            try
            {
                queue = getQueue(PrinterInfoUtils.GetPrinterInfoBySignId(job.signId));
                if (queue == null)
                {
                    Log.Error("Spooler: no printer address for {0}, job {1}", job.signId, job.jobId);
                }
            }
            catch (Exception e)
            {
                Log.Error("Spooler: no queue for printer {0}: {1}", job.signId, e.Message);
            }
            if (queue == null)
            {
                report(job, spoolJobState.PrinterError);
                return;
            }

            try
            {
                using (Stream fileCipherStream = File.OpenRead(job.file))
                using (Stream fileClearStream = string.IsNullOrEmpty(job.jobId) ? fileCipherStream : Crypt.AES_PrepareDecrypt(fileCipherStream, DefaultValues.TenantID))
                {
                    job2 = Winspool.PrintRAW(queue, Path.GetFileName(job.file), Environment.UserName, fileClearStream);
                }
            }
            catch (Exception e)
            {
                Log.Error("Spooler: job {0}, file {1}: {2}", job.jobId, job.file, e.Message);
                report(job, spoolJobState.JobInError);
                return;
            }
            if (job2 == null)
            {
                report(job, spoolJobState.PrinterError);
                return;
            }

            // The spooler sends the job to the port after it is written; the job leaves the queue when it is sent
            // and stays there with an error status when it can't be.
            while (running)
            {
                Winspool.JOB_INFO_2W now = Winspool.OpenGetJob(queue, (int)job2.JobId);
                if (now == null || (now.Status & JOB_STATUS_PRINTED) != 0)
                {
                    report(job, spoolJobState.JobDone);
                    return;
                }
                if ((now.Status & JOB_STATUS_FAILED) != 0)
                {
                    Log.Error("Spooler: job {0} on {1} failed: {2}", job.jobId, queue, now.pStatus);
                    report(job, spoolJobState.JobInError);
                    return;
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The queue that reaches the printer. The printer's own client queue sends to this service's IPP port
        /// (Installer.makePrinterURL), so the job goes to a print share by its name (VIRTUAL printers) or to a local
        /// queue named after the signId on a Standard TCP/IP port to the printer's raw print port, made on first use
        /// and made again when the printer's address changes. Null when the printer has no address.
        /// </summary>
        private static string getQueue(PrinterInfo prt)
        {
            if (prt == null || string.IsNullOrEmpty(prt.ipAddress))
            {
                return null;
            }
            if (prt.type == printerType.VIRTUAL)
            {
                return prt.ipAddress;
            }

            string port = prt.ipAddress + ":" + prt.printPort;
            Winspool.PRINTER_INFO_2W[] queues = Winspool.EnumPrinters((uint)Winspool.PRINTER_ENUM_LOCAL, string.Empty) ?? new Winspool.PRINTER_INFO_2W[0];
            Winspool.PRINTER_INFO_2W queue = queues.FirstOrDefault(q => q.pPrinterName == prt.signId);
            if (queue.pPrinterName != null)
            {
                if (queue.pPortName == port)
                {
                    return prt.signId;
                }
                Winspool.DeletePrinter(prt.signId);
            }

            Log.Info("Spooler: adding queue {0} on port {1}", prt.signId, port);
            Winspool.AddTCPPort(port, prt.ipAddress, prt.printPort);
            Winspool.PRINTER_INFO_2W info = new Winspool.PRINTER_INFO_2W();
            info.pPrinterName = prt.signId;
            info.pPortName = port;
            info.pDriverName = "Generic / Text Only"; // the inbox driver; RAW jobs pass it unchanged
            info.pPrintProcessor = "winprint";
            info.pDatatype = "RAW";
            info.pComment = prt.name;
            info.pLocation = prt.location;
            Winspool.AddPrinter(info);
            return prt.signId;
        }

        private void report(SpoolJob job, spoolJobState state)
        {
            Log.Info("Spooler: job {0}, printer {1}: {2}", job.jobId, job.signId, state);
            job.info.state = state == spoolJobState.JobDone ? spoolState.done : state == spoolJobState.JobInError ? spoolState.error : spoolState.printerError;
            if (SpoolerEvt != null)
            {
                SpoolerEvt(this, new SpoolerEventArgs(job.jobId, state));
            }
        }

        public void Start()
        {
            Log.Info("Starting Spooler");

            running = true;
            SpoolThread = new Thread(SpoolRun);
            SpoolThread.Name = "Spooler Thread";
            SpoolThread.Start();
        }

        public void Stop()
        {
            Log.Info("Stopping Spooler");
            // The poison event ends the thread; a job being sent is no longer waited for.
            running = false;
            EvtQ.Dispose(true);
        }
    }
}
