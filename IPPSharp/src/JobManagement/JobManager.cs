/*
 * Manages print jobs through a queue of events. Public calls, spooler callbacks, the timer and the
 * worker threads enqueue JobEvent items, and one thread started by Start takes them off the queue.
 * That thread moves each job's JobData between in-memory lists (pull, ready, PDF, queue, transfer)
 * and persists it through JobInfoUtils. After each event it hands ready jobs to the spooler and
 * pushes queue and transfer jobs onto a second queue, served by a transfer thread that uploads
 * them and reports back with a JobTransfered event. Server work is kept per job as an ordered list
 * of pending actions, sent by doSendJobToServer and retried on a two-minute timer. At startup the
 * lists are rebuilt from the JSON files in the job folder, and finished jobs are checked against
 * the server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using InstallerUtils;
using ZalneRen;
using PixAuthenticationComm;
using PixAuthenticationHandler;

using SimpleLog;
using JobInformation;
using PrinterInformation;
using PrinterInstaller;
using ConfigInformation;

using Timer = System.Timers.Timer;

using ServerCommunication;
using Spooler;
using StatisticalManager;

namespace JobManagement
{
    /// <summary>
    /// Owns all job lists and both worker threads. Most list changes happen on the JobManager
    /// thread. The lists touched from other threads are locked at those points: PDFJobs from a
    /// background worker, AllJobs copied for the UI, DoneTransit filled by the transfer thread, and
    /// PullJobs checked by public calls.
    /// </summary>
    public class JobManager
    {

        /// <summary>
        /// One unit of work for the JobManager thread. Which fields are filled depends on ID: JobID
        /// for spooler, delete and release events; Printer for release and server documents;
        /// JSONFile for the two add events; jobURL and jobTrkId only for server documents.
        /// </summary>
        public class JobEvent
        {
            /// <summary>
            /// Numbering starts at 1, so a default (0) value matches no member. RunOnce and
            /// PrinterError have no case in the run loop's switch; they only make the loop run one
            /// more iteration and flush the ready, transfer and queue lists.
            /// </summary>
            public enum JobEventID {
                AddJob = 1,
                AddFileJob,
                JobPrinted,
                JobRelease,
                JobDelete,
                JobError,
                PrinterError,
                RunOnce,
                JobTransfered,
                printServerDoc,
                ServerDocPrinted,
                Timeout,
            };

            public JobEventID ID { get; set; }
            public string JobID { get; set; }
            public string Printer { get; set; }
            public string JSONFile { get; set; }
            public string jobURL { get; set; }
            public string jobTrkId { get; set; }

            /// <summary>
            /// The last two parameters are optional and default to null, which is what every event
            /// except printServerDoc and ServerDocPrinted uses.
            /// </summary>
            public JobEvent( JobEventID _ID, string _JobID, string _Printer, string _JSONFile, string _jobUrl = null, string _jobTrkId = null)
            {
                ID = _ID;
                JobID = _JobID;
                Printer = _Printer;
                JSONFile = _JSONFile;
                jobURL = _jobUrl;
                jobTrkId = _jobTrkId;
            }
        };

        /// <summary>
        /// Selects what action() does with its list: append a job, remove the first matching job,
        /// or only look one up.
        /// </summary>
        public enum actionType { AddJob=1, removeJob, getJob };

        /// <summary>
        /// Inbound events for the JobManager thread. Public methods, the spooler handler, the
        /// timer, the transfer thread and the server-document worker all enqueue here.
        /// </summary>
        private InstallerUtils.EventQueue<JobManager.JobEvent> EvtQ = new InstallerUtils.EventQueue<JobManager.JobEvent>();
        /// <summary>
        /// Jobs handed from the JobManager thread to the transfer thread. The job's jobState
        /// (QUEUEING or TRANSFERING) decides what that thread does with it.
        /// </summary>
        private InstallerUtils.EventQueue<JobInformation.JobData> TransferEvtQ = new InstallerUtils.EventQueue<JobInformation.JobData>();

        /// <summary>
        /// Marks job and tracking ids generated locally before the server has assigned its own.
        /// LookUpPrintJobs uses it to reset such jobs to JOBCREATE_PENDING.
        /// </summary>
        private const string internalPrefix = "Internal-";

        /// <summary>
        /// Every job known to the manager, kept alongside the per-stage lists below. It is used for
        /// the UI listing, the startup server sync, the timed retries and the server-document
        /// tracking lookup.
        /// </summary>
        private List<JobInformation.JobData>  AllJobs = new List<JobData>();

        /// <summary>
        /// Jobs waiting for the user to release or delete them, and jobs sent to the spooler that
        /// are waiting for its done or error report. JobDelete and JobRelease only accept ids found
        /// here.
        /// </summary>
        private List<JobInformation.JobData>  PullJobs     = new List<JobData>();
        /// <summary>
        /// Jobs to hand to the spooler at the end of the next loop iteration, taken from the front.
        /// </summary>
        private List<JobInformation.JobData>  ReadyJobs    = new List<JobData>();
        /// <summary>
        /// PDF jobs decrypted and handed to the external printing command. The spooled job that
        /// this print produces is recognised as a reprint by matching its name against these
        /// entries.
        /// </summary>
        private List<JobInformation.JobData>  PDFJobs      = new List<JobData>();
        private List<JobInformation.JobData>  QueueJobs    = new List<JobData>();
        private List<JobInformation.JobData>  TransferJobs = new List<JobData>();

        /// <summary>
        /// Jobs the transfer thread has finished with. The transfer thread fills it and the
        /// JobManager thread drains it, both under a lock on the list.
        /// </summary>
        private List<JobInformation.JobData>  DoneTransit  = new List<JobData>();

        private Thread JobManagerThread;
        private Thread JobTransMgrThread;

        /// <summary>
        /// Shared by the JobManager and transfer threads; both set it at start and Stop clears it
        /// for both.
        /// </summary>
        private bool running;
        /// <summary>
        /// Keeps at most one Timeout event outstanding. TimeEvent sets it; it is cleared when that
        /// event is handled or when an exception aborts a loop iteration.
        /// </summary>
        private bool timeoutActive;
        private Spooler.Spool Spooler;

        /// <summary>
        /// Only stores the spooler. Nothing runs until Start is called.
        /// </summary>
        public JobManager(Spooler.Spool _spooler)
        {
            this.Spooler = _spooler;
        }

        /// <summary>
        /// A job's outcome for its user: the UI's notification message (NotifyPrintRefused, NotifyPrintStored,
        /// NotifyPrintCancelled), the job's user and the notice.
        /// </summary>
        public event Action<UICommunication.UIComm.UItasks, string, NotifyPrinting.NotifyPrint> JobNotification;

        /// <summary>
        /// Fills the notice with the printer's display name, falling back to the sign id when no
        /// printer info is found, and with the job name. It then raises JobNotification for the
        /// job's tenant user; with no subscribers, nothing happens.
        /// </summary>
        private void notify(UICommunication.UIComm.UItasks task, JobInformation.JobData jd, NotifyPrinting.NotifyPrint n)
        {
            n.printer = PrinterInformation.PrinterInfoUtils.GetPrinterInfoBySignId(jd.PrinterSignID)?.name ?? jd.PrinterSignID;
            n.jobName = jd.jobinfo.jobName;
            JobNotification?.Invoke(task, jd.jobinfo.tenantUserId, n);
        }

        /// <summary>
        /// Body of the JobManager thread. The order matters. The spooler handler and the timer are
        /// attached first, and the transfer thread is started so the transfer queue has a consumer.
        /// LookUpPrintJobs then rebuilds the lists from disk, and SynchWithServer checks the
        /// rebuilt DONE jobs. Only after that are events processed.
        /// </summary>
        private void JobManagerRun()
        {
            Log.Info("JobManager running");

            running = true;

            Spooler.SpoolerEvt += new SpoolerEventHandler(JobSpoolerUpdate);

            Timer checkTimer = new Timer();
            checkTimer.Elapsed += new ElapsedEventHandler(this.TimeEvent);
            // 120000 ms gives a Timeout event, and with it a retry of pending server actions, at
            // most every two minutes.
            checkTimer.Interval = 120000;
            checkTimer.Start();

            Log.Info("Starting Job Transfer Manager");
            JobTransMgrThread = new Thread(JobTransferManagerRun);
            JobTransMgrThread.Name = "JobTransferManager Thread";
            JobTransMgrThread.Start();

            LookUpPrintJobs();

            SynchWithServer();

            // Each iteration handles one event and then flushes the ready, transfer and queue
            // lists, so jobs a handler placed there are acted on in the same iteration.
            while ( running)
            {
                try
                {
                    JobManager.JobEvent evt = EvtQ.DeqEvent();
                    // A null from the queue is skipped, and the loop checks running again.
                    if (evt == null)
                    {
                        continue;
                    }

                    Log.Info("JobManager[{0}]: Event {1} on job: {2}", EvtQ.EventCount(), evt.ID, evt.JobID);

                    switch (evt.ID)
                    {
                        case JobManager.JobEvent.JobEventID.AddJob:
                            JMAddJob(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.AddFileJob:
                            JMAddFileJob(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.JobPrinted:
                            JMJobPrinted(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.JobRelease:
                            JMJobRelease(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.JobDelete:
                            JMJobDelete(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.JobError:
                            JMJobError(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.JobTransfered:
                            JMJobTransferred(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.printServerDoc:
                            JMServerDoc(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.ServerDocPrinted:
                            JMServerDocTrack(evt);
                            break;

                        case JobManager.JobEvent.JobEventID.Timeout:
                            JMPendingRequests();
                            // Cleared only after the retry pass, so the timer cannot queue a
                            // second Timeout while one is being handled.
                            timeoutActive = false;
                            break;

                    }

                    // Printed from the front of the list: oldest restoreTime first for jobs loaded
                    // at startup, and insertion order for later additions.
                    while (ReadyJobs.Count() > 0)
                    {
                        JobInformation.JobData jd = ReadyJobs[0];

                        Log.Info("JobManager: Printing job {0}, state: {1}", jd.JobID, jd.serverState);

                        Spooler.PrintJob(jd.JobID, jd.jobLocation, jd.PrinterSignID, jd.jobinfo);
                        ReadyJobs.Remove(jd);

                        // A CLONED job is a reprint that reuses an existing server job, so it gets
                        // no update and is marked DONE. Any other job becomes PRINTING, gets an
                        // UPDATE_JOB action and waits in PullJobs. JMJobPrinted and JMJobError
                        // look for it there when the spooler reports back.
                        if( jd.serverState == JobInformation.JobServerState.CLONED) {
                            jd.serverState = JobInformation.JobServerState.DONE;
                        }
                        else {
                            jd.jobinfo.jobState = JobInformation.JobState.PRINTING;
                            jd.serverActions.Add(JobInformation.JobServerActions.UPDATE_JOB);

                            PullJobs.Add(jd);
                        }
                        // Persisted after the state change, so a restart sees the job as printing
                        // rather than ready to print again.
                        JobInfoUtils.WriteJobData(jd);
                    }

                    // Each job is moved onto the transfer queue and the list is cleared. The
                    // transfer thread picks the handling from the job's jobState.
                    if( TransferJobs.Count > 0)
                    {
                        foreach( JobInformation.JobData jd in TransferJobs)
                        {
                            Log.Info("JobManager: Transfer job {0}", jd.JobID);

                            TransferEvtQ.EnqEvent(jd);
                        }
                        TransferJobs.Clear();
                    }

                    if( QueueJobs.Count > 0)
                    {
                        foreach (JobInformation.JobData jd in QueueJobs)
                        {
                            Log.Info("JobManager: Queue job {0}", jd.JobID);

                            TransferEvtQ.EnqEvent(jd);
                        }
                        QueueJobs.Clear();
                    }
                }
                catch(Exception e)
                {
                    // An exception ends only the current iteration. timeoutActive is cleared so
                    // that a Timeout interrupted mid-handling does not block every later one.
                    Log.Error("JobManager: Exception in Run", e);
                    timeoutActive = false;
                }
            }
            checkTimer.Elapsed -= new ElapsedEventHandler(this.TimeEvent);
            checkTimer.Stop();
            Log.Info("JobManager stopped");
        }

        /// <summary>
        /// Body of the transfer thread. A QUEUEING job goes to its virtual printer through
        /// JMQueueJob, and a TRANSFERING job goes to the first configured job server through
        /// JMTransferJob. The outcome is written to jobStatus and to the tracking status. The job
        /// is then parked in DoneTransit, and a JobTransfered event tells the JobManager thread to
        /// finish it. A job in any other state keeps its status but still takes that path.
        /// </summary>
        private void JobTransferManagerRun()
        {
            DefaultValues.ErrorCodes ec = DefaultValues.ErrorCodes.OK;

            Log.Info("Job Transfer Manager running");

            // Same flag as the JobManager thread, which has already set it before starting this
            // thread.
            running = true;

            while( running)
            {
                try
                {
                    JobInformation.JobData jd = TransferEvtQ.DeqEvent();

                    if( jd == null)
                    {
                        continue;
                    }

                    Log.Info("JobTransferManager: Event {0} on job: {1}", jd.jobinfo.jobState, jd.JobID);
                    switch( jd.jobinfo.jobState)
                    {
                        case JobInformation.JobState.QUEUEING:
                            ec = JMQueueJob(jd);
                            if( ec == DefaultValues.ErrorCodes.OK)
                            {
                                jd.jobStatus = JobInformation.PrintJobStatus.PRINT_OK_SENT_TO_QUEUE;
                                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_OK_SENT_TO_QUEUE;
                            }
                            else
                            {
                                jd.jobStatus = JobInformation.PrintJobStatus.PRINT_FAILED_SENT_TO_QUEUE;
                                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_FAILED_SENT_TO_QUEUE;
                            }
                            break;

                        case JobInformation.JobState.TRANSFERING:
                            ec = JMTransferJob(jd);
                            if (ec == DefaultValues.ErrorCodes.OK)
                            {
                                jd.jobStatus = JobInformation.PrintJobStatus.PRINT_OK_SENT_TO_SERVER;
                                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_OK_SENT_TO_SERVER;
                            }
                            else
                            {
                                jd.jobStatus = JobInformation.PrintJobStatus.PRINT_FAILED_SENT_TO_SERVER;
                                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_FAILED_SENT_TO_SERVER;
                            }
                            break;

                    }

                    // Locked because JMJobTransferred drains this list on the JobManager thread.
                    lock ( DoneTransit)
                    {
                        DoneTransit.Add(jd);
                    }

                    EvtQ.EnqEvent(new JobManager.JobEvent(JobManager.JobEvent.JobEventID.JobTransfered, jd.JobID, null, jd.JSONfilename));
                }
                catch(Exception e)
                {
                    Log.Error("Job Transfer Manager run: Exception: {0}", e.Message);
                }
            }
            Log.Info("Job Transfer Manager stopped");
        }

        /// <summary>
        /// Adds, finds or removes on a list under that list's own lock. AddJob appends jd and
        /// ignores JobID. getJob and removeJob return the first job whose JobID contains JobID as a
        /// substring, or null when none does.
        /// </summary>
        private JobInformation.JobData action(List<JobInformation.JobData> queue, JobInformation.JobData jd, string JobID, actionType action)
        {
            JobInformation.JobData ret = null;

            // The list itself is the lock object, so all callers that go through here serialize on
            // the same list (as do AllJobs' removal of a pulled job and its copy for the UI). The
            // startup rebuild adds directly.
            lock (queue)
            {
                if( action == actionType.AddJob)
                {
                    queue.Add(jd);
                    return jd;
                }
                // Substring match: for example, looking up "42" finds a job whose id is "jobs/142"
                // just as it would one whose id is "42". An empty JobID matches the first job that
                // has any id.
                ret = queue.Find(p => !String.IsNullOrEmpty(p.JobID) && p.JobID.Contains(JobID));
                if ( (ret != null) && (action == actionType.removeJob))
                {
                    queue.Remove(ret);
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks only PullJobs, using the same substring match as action(). A job that is
        /// currently in the ready, queue or transfer lists is therefore reported as not found.
        /// </summary>
        private bool jobFound(string JobID)
        {
            bool ret = false;

            lock( PullJobs)
            {
                ret = ret || (PullJobs.Find(p => !String.IsNullOrEmpty(p.JobID) && p.JobID.Contains(JobID)) != null);
            }
            return ret;
        }

        /// <summary>
        /// Sorts in place by jobinfo.restoreTime, earliest first. It is called only from
        /// LookUpPrintJobs, on the JobManager thread.
        /// </summary>
        private void Sort( List<JobData> jd)
        {
            jd.Sort((jd1, jd2) => jd1.jobinfo.restoreTime.CompareTo(jd2.jobinfo.restoreTime));
        }

        /// <summary>
        /// Asks the server for the job, with the job id serving as the request url. It returns
        /// true, keeping the job, when the id is empty or the server answers 200, 500 or 503, so a
        /// server outage does not purge jobs. Any other status, such as 404, returns false, and
        /// SynchWithServer then removes the job.
        /// </summary>
        private bool testJob(JobInformation.JobData jd)
        {
            string url = String.Empty;

            if (String.IsNullOrEmpty(jd.JobID))
            {
                return true;
            }

            ServerComm.srvResponse sr = ServerComm.srvComm(jd.JobID, false, false, String.Empty, String.Empty, true, "GET");

            switch (sr.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                    return true;
                default:
                    break;
            }
            Log.Debug("JobManager: TestJob, job: {0}, cc: {1}", jd.JobID, sr.StatusCode);
            return false;
        }
        /// <summary>
        /// One item of the job-status request body: the job id and its state, serialized inside a
        /// one-element JSON array.
        /// </summary>
        private class updateJobStateContent
        {
            public string printJobId { get; set; }
            public JobInformation.JobState jobState { get; set; }

            public updateJobStateContent()
            {
            }
        }

        /// <summary>
        /// Posts the job's current jobState to JobStatusURL for the tenant user. It returns true
        /// for 200, 201 and 204, and also for 400, 403 and 404, so a rejected update is dropped
        /// rather than retried. Other codes return false, which leaves UPDATE_JOB queued for the
        /// next Timeout.
        /// </summary>
        private bool doSendUpdate(JobInformation.JobData jd)
        {
            updateJobStateContent cont = new updateJobStateContent();

            cont.printJobId = jd.JobID;
            cont.jobState = jd.jobinfo.jobState;

            List<updateJobStateContent> jlist = new List<updateJobStateContent>();
            jlist.Add(cont);

            string job = Newtonsoft.Json.JsonConvert.SerializeObject(jlist);

            ServerComm.srvResponse sr = ServerComm.srvComm(DefaultValues.JobStatusURL, true, false, jd.jobinfo.tenantUserId, job, true, "POST", false);

            switch (sr.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.NoContent:
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                    return true;
                default:
                    break;
            }
            Log.Debug("JobManager: UpdateJob, job: {0}, cc: {1}", jd.JobID, sr.StatusCode);
            return false;
        }

        /// <summary>
        /// Copies printer and job properties into trackinfo, then posts it to the job's tracking
        /// url (JobTrkID) for the tenant user. pageCountStatus is null when the PDL is unknown,
        /// matching JMAddJob clearing the counts for such jobs, and SW_COUNT otherwise. Status
        /// codes are handled as in doSendUpdate.
        /// </summary>
        private bool doSendTracking(JobInformation.JobData jd)
        {
            string url = String.Empty;
            DefaultValues.JobMessages jm = DefaultValues.JobMessages.OK;

            jd.trackinfo.printerId  = jd.PrinterID;
            jd.trackinfo.color      = jd.jobinfo.color;
            jd.trackinfo.duplex     = jd.jobinfo.duplex;
            jd.trackinfo.pageCount  = jd.jobinfo.pageCount;
            jd.trackinfo.copies     = jd.jobinfo.copies;
            if( jd.jobinfo.pdl == JobPDL.UNKNOWN)
            {
                jd.trackinfo.pageCountStatus = null;
            }
            else
            {
                jd.trackinfo.pageCountStatus = JobInformation.PageCountStatus.SW_COUNT;
            }
            jd.trackinfo.paperSize  = jd.jobinfo.paperSize;

            string job = Newtonsoft.Json.JsonConvert.SerializeObject(jd.trackinfo);

            ServerComm.srvResponse sr = ServerComm.srvComm(jd.JobTrkID, false, false, jd.jobinfo.tenantUserId, job, true, "POST", false);

            switch (sr.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.NoContent:
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                    return true;
                default:
                    break;
            }
            Log.Debug("JobManager: TrackJob, job: {0}, cc: {1}", jd.JobID, sr.StatusCode);
            return false;
        }

        /// <summary>
        /// Runs the job's serverActions in order, removing each one that succeeds. It stops at the
        /// first failure, so the next Timeout retries from that action through JMPendingRequests.
        /// It returns the result of the last action tried, and false when the list is empty.
        /// Duplicate jobs skip the server and return true at once. Every other call writes the job
        /// to disk before returning.
        /// </summary>
        private bool doSendJobToServer(JobInformation.JobData jd)
        {
            string url = String.Empty;
            DefaultValues.JobMessages jm = DefaultValues.JobMessages.OK;
            DefaultValues.ErrorCodes ec = DefaultValues.ErrorCodes.OK;

            ServerComm.srvResponse sr = null;

            bool ret = false;
            bool dotrack = false;
            bool timeoutSet = false;
            string content = String.Empty;

            if( jd.isDuplicate)
            {
                return true;
            }

            // Example: [UPDATE_JOB, TRACK_JOB] with both sends succeeding becomes [TRACK_JOB],
            // then [DONE], then empty with serverState DONE, all in one call.
            while (jd.serverActions.Count > 0)
            {
                JobServerActions action = jd.serverActions[0];

                Log.Debug("JobManager: Action {0}, on job: {1}", action, jd.JobID);
                switch (action)
                {
                    case JobServerActions.CREATE_JOB:
                        // A single empty workstation id is replaced with this workstation's id
                        // before the job is created.
                        if( (jd.jobinfo.workstationIds.Count == 1) && String.IsNullOrEmpty(jd.jobinfo.workstationIds[0]))
                        {
                            jd.jobinfo.workstationIds.Clear();
                            jd.jobinfo.workstationIds.Add(DefaultValues.WSId);
                        }

                        url = DefaultValues.JobURL;

                        content = Newtonsoft.Json.JsonConvert.SerializeObject(jd.jobinfo);
                        sr = ServerComm.srvComm(url, false, true, jd.jobinfo.tenantUserId, content, true, "POST");
                        // A non-empty response body counts as success. The server's self and
                        // tracking references replace the internal ids, so later matching and
                        // status updates use the server's ids.
                        if (!String.IsNullOrEmpty(sr.JSON))
                        {
                            jd.JobID = JobInfoUtils.getReference(sr.JSON, "self");
                            jd.JobTrkID = JobInfoUtils.getReference(sr.JSON, "px:trackingdata");
                            jd.serverActions.RemoveAt(0);
                            jd.serverState = JobInformation.JobServerState.CREATED;
                            ret = true;
                        }
                        else
                        {
                            // 400, 403 and 404 drop CREATE_JOB so it is not retried. Any other
                            // failure keeps it queued. In both cases the loop stops here.
                            switch (sr.StatusCode)
                            {
                                case HttpStatusCode.BadRequest:
                                case HttpStatusCode.Forbidden:
                                case HttpStatusCode.NotFound:
                                    jd.serverActions.RemoveAt(0);
                                    // 403: the user may not print this job, the cloud refuses it
                                    if (sr.StatusCode == HttpStatusCode.Forbidden)
                                        jd.jobStatus = JobInformation.PrintJobStatus.PRINT_CANCELLED;
                                    break;
                            }
                            ret = false;
                            timeoutSet = true;
                        }
                        break;

                    case JobServerActions.UPDATE_JOB:
                        ret = doSendUpdate(jd);
                        if (ret)
                        {
                            jd.serverActions.RemoveAt(0);
                        }
                        else
                        {
                            timeoutSet = true;
                        }
                        break;

                    case JobServerActions.TRACK_JOB:
                        ret = doSendTracking(jd);
                        if (ret)
                        {
                            // After tracking is sent, the mode becomes LATER and a DONE action is
                            // appended. The same pass then marks the job DONE.
                            jd.trackinfo.mode = JobInformation.ModeType.LATER;
                            jd.serverActions.RemoveAt(0);
                            jd.serverActions.Add(JobServerActions.DONE);
                        }
                        else
                        {
                            timeoutSet = true;
                        }
                        break;

                    case JobServerActions.DONE:
                        jd.serverActions.RemoveAt(0);
                        jd.serverState = JobInformation.JobServerState.DONE;
                        break;

                }
                if (timeoutSet)
                {
                    break;
                }
            }

            JobInfoUtils.WriteJobData(jd);

            if( !ret)
            {
                Log.Debug("JobManager: Error sending job to server, jobID: {0}", jd.JobID);
            }
            return ret;
        }

        private void SynchWithServer()
        {
            // Only jobs whose server work is finished are tested. There is one request per job,
            // made on the JobManager thread before any event is handled.
            List<JobInformation.JobData> doneJobs = AllJobs.FindAll(j => j.serverState == JobInformation.JobServerState.DONE);

            List<JobInformation.JobData> nosrvJobs = new List<JobData>();

            foreach (JobInformation.JobData jd in doneJobs)
            {
                bool ret = testJob(jd);
                if (!ret)
                {
                    nosrvJobs.Add(jd);
                }
            }
            // Jobs the server no longer knows are taken out of PullJobs and AllJobs, and their
            // JSON and content files are deleted.
            if (nosrvJobs.Count > 0)
            {
                Log.Info("JobManager: Removing {0} jobs not found on Server", nosrvJobs.Count);
                foreach( JobInformation.JobData jd in nosrvJobs)
                {
                    action(PullJobs, null, jd.JobID, actionType.removeJob);
                    action(AllJobs, null, jd.JobID, actionType.removeJob);

                    JMRemovePrintJob(jd);
                }
            }
        }

        /// <summary>
        /// Rebuilds every list from the *.json files in JobPath. Files that cannot be read, or that
        /// lack a job id or tracking id, are skipped and stay on disk. Placement follows jobState:
        /// PRINTED goes to pull, QUEUEING and TRANSFERING go to their own lists, and anything else
        /// goes to ready when the mode is NOW and to pull otherwise. Every placed job also goes to
        /// AllJobs.
        /// </summary>
        private void LookUpPrintJobs()
        {
            string[] files = System.IO.Directory.GetFiles(DefaultValues.JobPath, "*.json");

            AllJobs.Clear();
            ReadyJobs.Clear();
            PDFJobs.Clear();
            PullJobs.Clear();
            QueueJobs.Clear();
            TransferJobs.Clear();

            foreach ( string jsonFile in files)
            {
                JobData jd = JobInfoUtils.ReadJobData(jsonFile);

                if (jd != null)
                {
                    // A file written by AddJob, whose JMAddJob returned before assigning ids, has
                    // neither id and is skipped here.
                    if( String.IsNullOrEmpty(jd.JobID) || String.IsNullOrEmpty(jd.JobTrkID))
                    {
                        continue;
                    }

                    // An id that still carries the internal prefix means CREATE_JOB never
                    // succeeded. The state is reset to JOBCREATE_PENDING so the timed retry picks
                    // the job up, and the file is saved with that state.
                    if ( jd.JobID.StartsWith(internalPrefix))
                    {
                        jd.serverState = JobServerState.JOBCREATE_PENDING;
                        JobInfoUtils.WriteJobData(jd);
                    }

                    switch(jd.jobinfo.jobState)
                    {
                        case JobState.PRINTED:
                            PullJobs.Add(jd);
                            break;
                        case JobState.QUEUEING:
                            QueueJobs.Add(jd);
                            break;
                        case JobState.TRANSFERING:
                            TransferJobs.Add(jd);
                            break;

                        case JobState.AWAIT_PRINT:
                        default:
                            if (jd.jobinfo.mode == ModeType.NOW)
                            {
                                ReadyJobs.Add(jd);
                            }
                            else
                            {
                                PullJobs.Add(jd);
                            }
                            break;
                    }
                    AllJobs.Add(jd);
                }
            }
            // Each list is ordered by restoreTime, so the oldest jobs are printed and transferred
            // first.
            Sort(AllJobs);
            Sort(ReadyJobs);
            Sort(PullJobs);
            Sort(QueueJobs);
            Sort(TransferJobs);

            Log.Info("JobManager: Found {0} documents, Ready: {1} ,Pull: {2}, Queueing: {3}, Transfer: {4}", AllJobs.Count, ReadyJobs.Count, PullJobs.Count, QueueJobs.Count, TransferJobs.Count);

            // Reports the jobs held on this workstation: the sum of the stage lists, which
            // excludes PDFJobs since that list was just cleared.
            StatisticalManager.StatMgr.setJobsOnWS(ReadyJobs.Count + PullJobs.Count + QueueJobs.Count + TransferJobs.Count);
            // A RunOnce event makes the loop run one iteration and flush the ready jobs even when
            // no other event arrives.
            if (ReadyJobs.Count > 0)
            {
                JobEvent evt = new JobManager.JobEvent(JobManager.JobEvent.JobEventID.RunOnce, null, null, null, null);
                EvtQ.EnqEvent(evt);
            }
        }

        /// <summary>
        ///  Send pending requests, not done.
        /// </summary>
        private void JMPendingRequests()
        {
            // Skips finished jobs and jobs with no queued action. It stops at the first failed
            // send, and the remaining jobs wait for the next Timeout.
            List<JobInformation.JobData> pendJobs = AllJobs.FindAll(j => j.serverState != JobInformation.JobServerState.DONE);

            foreach( JobInformation.JobData jd in pendJobs)
            {
                if( jd.serverActions.Count > 0)
                {
                    if (!doSendJobToServer(jd))
                    {
                        Log.Debug("JobManager: pending job upload failed. Number of jobs {0}", pendJobs.Count);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a job announced by AddJob. It reads the JSON back and resolves the printer by
        /// sign id. It then either attaches the job to a matching decrypted PDF as a reprint, or
        /// creates it on the server and routes it. A missing file, an empty sign id or an unknown
        /// printer is logged, and the event is dropped with the files left in place.
        /// </summary>
        private void JMAddJob(JobManager.JobEvent evt)
        {
            PrinterInformation.PrinterInfo prt = null;

            JobInformation.JobData jd = JobInformation.JobInfoUtils.ReadJobData(evt.JSONFile);
            if (jd == null)
            {
                Log.Error("JobManager: AddJob, JSON file not found: {0}", evt.JSONFile);
                return;
            }
            if (String.IsNullOrEmpty(jd.PrinterSignID))
            {
                Log.Error("JobManager: AddJob, printerSignID is empty or null");
                return;
            }

            prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfoBySignId(jd.PrinterSignID);
            if ( prt == null)
            {
                Log.Error("JobManager: AddJob, printer not found: {0}", jd.PrinterSignID);
                return;
            }

            // With an unknown PDL, the counted properties are cleared to null instead of being
            // reported.
            if (jd.jobinfo.pdl == JobInformation.JobPDL.UNKNOWN)
            {
                jd.jobinfo.pageCount = null;
                jd.jobinfo.copies = null;
                jd.jobinfo.paperSize = null;
                jd.jobinfo.duplex = null;
                jd.jobinfo.color = null;
            }

            // A spooled job whose name, lowercased and without its extension, occurs in a PDFJobs
            // entry's jobLocation is taken as the external print of that PDF. Example: jobName
            // "Report.pdf" gives "report", which matches a jobLocation ending in "report.ipps".
            lock (PDFJobs)
            {
                if ((PDFJobs.Count > 0) && !String.IsNullOrEmpty(jd.jobinfo.jobName))
                {
                    string ext = Path.GetExtension(jd.jobinfo.jobName);
                    if (!String.IsNullOrEmpty(ext))
                    {
                        string tmpJobName = jd.jobinfo.jobName.Replace(ext, String.Empty).ToLower();
                        JobData orgJob;

                        orgJob = PDFJobs.Find(j => j.jobLocation.ToLower().Contains(tmpJobName));
                        if (orgJob != null)
                        {
                            Log.Info("JobManager: Reprinted printjob found. Orig.Name: {0}", orgJob.jobinfo.jobName);

                            // The reprint takes over the original server job's ids and is marked
                            // CLONED, so the run loop prints it without a server update. The
                            // original goes back to PullJobs, and its decrypted copy is deleted.
                            jd.JobID = orgJob.JobID;
                            jd.JobTrkID = orgJob.JobTrkID;
                            jd.jobinfo.printerId = prt.ID;
                            jd.PrinterID = prt.ID;

                            jd.serverState = JobServerState.CLONED;

                            jd.jobinfo.workstationIds.Add(DefaultValues.WSId);

                            action(ReadyJobs, jd, String.Empty, actionType.AddJob);
                            action(PDFJobs, null, orgJob.JobID, actionType.removeJob);
                            action(PullJobs, orgJob, String.Empty, actionType.AddJob);

                            try
                            {
                                if( !String.IsNullOrEmpty(orgJob.unpackedJobLocation))
                                {
                                    File.Delete(orgJob.unpackedJobLocation);
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error("JobManager: Deleting unpacked file failed cc: {0}, file: {1}", e.Message,
                                    orgJob.unpackedJobLocation);
                            }
                            // The reprint is neither added to AllJobs nor created on the server,
                            // and its JSON is not rewritten here.
                            return;
                        }
                    }
                }
            }

            jd.jobinfo.jobState  = JobInformation.JobState.AWAIT_PRINT;
            jd.jobinfo.printerId = prt.ID;
            jd.PrinterID = prt.ID;
            jd.jobinfo.workstationIds.Add(DefaultValues.WSId);

            // Internal-prefixed GUIDs serve as ids until CREATE_JOB returns the server's. If the
            // server cannot be reached, they remain and are recognised at the next startup.
            jd.JobID = internalPrefix + Guid.NewGuid();
            jd.JobTrkID = internalPrefix + Guid.NewGuid();
            jd.serverState = JobServerState.JOBCREATE_PENDING;
            jd.serverActions.Add(JobServerActions.CREATE_JOB);

            // The result is not checked here. A failed create leaves CREATE_JOB queued for the
            // timed retry, and the LATER branch below tests exactly that.
            doSendJobToServer(jd);

            // A job the cloud refuses (403 to CREATE_JOB) is deleted, and its user told
            if (jd.jobStatus == JobInformation.PrintJobStatus.PRINT_CANCELLED)
            {
                notify(UICommunication.UIComm.UItasks.NotifyPrintRefused, jd, new NotifyPrinting.NotifyPrint());
                JMRemovePrintJob(jd);
                return;
            }

            // Routing order: a virtual printer goes to the transfer thread's queue path, any
            // configured job server goes to the transfer path, a LATER job waits in PullJobs, and
            // anything else prints at once.
            if (prt.type == PrinterInformation.printerType.VIRTUAL)
            {
                jd.jobinfo.jobState = JobInformation.JobState.QUEUEING;
                jd.trackinfo.mode = ModeType.NOW;
                action(QueueJobs, jd, String.Empty, actionType.AddJob);
            }
            else if ( ConfigInfoUtils.getConfiguration().jobServers.Count > 0)
            {
                jd.jobinfo.jobState = JobInformation.JobState.TRANSFERING;
                jd.trackinfo.mode = ModeType.LATER;
                action(TransferJobs, jd, String.Empty, actionType.AddJob);
            }
            else if (jd.jobinfo.mode == JobInformation.ModeType.LATER)
            {
                jd.trackinfo.mode = ModeType.LATER;
                action(PullJobs, jd, String.Empty, actionType.AddJob);
                // the cloud was not reached: the job is kept here until it is
                if (jd.serverActions.Contains(JobServerActions.CREATE_JOB))
                {
                    notify(UICommunication.UIComm.UItasks.NotifyPrintStored, jd, new NotifyPrinting.NotifyPrint { printLater = true });
                }
            }
            else
            {
                jd.trackinfo.mode = ModeType.NOW;
                action(ReadyJobs, jd, String.Empty, actionType.AddJob);
                // Counted as a job printed directly.
                StatisticalManager.StatMgr.setJobsDirectly(1);
            }
            action(AllJobs, jd, String.Empty, actionType.AddJob);

            StatisticalManager.StatMgr.setJobsAdded(1);

            // Written after routing, so the saved jobState matches the list the job was placed in.
            JobInformation.JobInfoUtils.WriteJobData(jd);
        }

        /// <summary>
        /// Registers a job that arrives as a file, always in LATER mode in PullJobs and keeping the
        /// id the caller gave. isDuplicate is set before doSendJobToServer, which therefore returns
        /// at once without contacting the server. The queued CREATE_JOB stays, so each
        /// JMPendingRequests pass calls it again and gets the same early return.
        /// </summary>
        private void JMAddFileJob(JobManager.JobEvent evt)
        {
            PrinterInformation.PrinterInfo prt = null;

            JobInformation.JobData jd = JobInformation.JobInfoUtils.ReadJobData(evt.JSONFile);
            if (jd == null)
            {
                Log.Error("JobManager: AddFileJob, JSON file not found: {0}", evt.JSONFile);
                return;
            }

            if (String.IsNullOrEmpty(jd.PrinterSignID))
            {
                Log.Error("JobManager: AddFileJob, printerSignID is empty or null");
                return;
            }

            prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfoBySignId(jd.PrinterSignID);
            if (prt == null)
            {
                Log.Error("JobManager: AddFileJob, printer not found: {0}", jd.PrinterSignID);
                return;
            }

            jd.jobinfo.jobState = JobInformation.JobState.AWAIT_PRINT;
            jd.jobinfo.workstationIds.Add(DefaultValues.WSId);
            jd.jobinfo.mode = JobInformation.ModeType.LATER;

            jd.serverState = JobServerState.JOBCREATE_PENDING;
            jd.serverActions.Add(JobServerActions.CREATE_JOB);

            jd.PrinterID = prt.ID;
            jd.jobinfo.printerId = prt.ID;
            jd.isDuplicate = true;

            doSendJobToServer(jd);

            action(PullJobs, jd, String.Empty, actionType.AddJob);
            action(AllJobs, jd, String.Empty, actionType.AddJob);

            StatisticalManager.StatMgr.setJobsAdded(1);

            JobInformation.JobInfoUtils.WriteJobData(jd);
        }

        /// <summary>
        /// Handles the spooler's done report. The job is looked up in PullJobs, not removed, then
        /// marked PRINTED with the current print time and PRINT_OK, and sent with UPDATE_JOB and
        /// TRACK_JOB. A CLONED reprint, which the run loop does not put back in PullJobs, is
        /// ignored here.
        /// </summary>
        private void JMJobPrinted(JobManager.JobEvent evt)
        {
            JobInformation.JobData jd = null;

            jd = action(PullJobs, null, evt.JobID, actionType.getJob);
            if (jd != null)
            {
                jd.jobinfo.jobState = JobInformation.JobState.PRINTED;
                jd.trackinfo.printTime = DateTime.Now;
                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_OK;

                // The run loop already queued UPDATE_JOB when spooling the job; this check avoids
                // a second one when that update has not gone out yet.
                if (!jd.serverActions.Contains(JobInformation.JobServerActions.UPDATE_JOB))
                {
                    jd.serverActions.Add(JobInformation.JobServerActions.UPDATE_JOB);
                }
                jd.serverActions.Add(JobInformation.JobServerActions.TRACK_JOB);

                JobInfoUtils.WriteJobData(jd);
                doSendJobToServer(jd);
            }
        }

        /// <summary>
        /// Takes the job out of PullJobs and AllJobs and deletes its files. Nothing is sent to the
        /// server.
        /// </summary>
        private void JMJobDelete(JobManager.JobEvent evt)
        {
            JobInformation.JobData jd = null;

            jd = action(PullJobs, null, evt.JobID, actionType.removeJob);
            if (jd != null)
            {
                lock (AllJobs) AllJobs.Remove(jd);
                JMRemovePrintJob(jd);
            }
        }

        /// <summary>
        /// Moves a pulled job to the printer named by uri for immediate printing. A PDF job whose
        /// target printer does not list PDF among its pdls is printed through JMJobReleasePDF
        /// instead of the spooler. Either way the job is taken out of PullJobs first.
        /// </summary>
        private void JMJobRelease(JobManager.JobEvent evt)
        {
            JobInformation.JobData jd = null;

            jd = action(PullJobs, null, evt.JobID, actionType.removeJob);
            if (jd == null)
            {
                Log.Debug("JobManager: Release of job failed. Id: {0}", evt.JobID);
                return;
            }

            PrinterInformation.PrinterInfo prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfobyUri(evt.Printer);
            if ( prt == null)
            {
                Log.Debug("JobManager: Release of job failed, No printer. Id: {0}, prt: {1}", evt.JobID, evt.Printer);
                return;
            }

            Log.Info("JobManager: Release jobId: {0}, to prt: {1}", evt.JobID, prt.name);

            if( jd.jobinfo.pdl == JobPDL.PDF)
            {
                if( (prt.pdls == null) || !prt.pdls.Contains(JobPDL.PDF.ToString()))
                {
                    JMJobReleasePDF(jd, prt);
                    return;
                }
            }

            jd.jobinfo.jobState = JobInformation.JobState.AWAIT_PRINT;
            jd.PrinterID = prt.ID;
            jd.jobinfo.printerId = prt.ID;
            jd.PrinterSignID = prt.signId;

            // Marked CREATED, so after spooling the run loop queues only an update, not a
            // creation.
            jd.serverState = JobServerState.CREATED;

            action(ReadyJobs, jd, String.Empty, actionType.AddJob);

            JobInformation.JobInfoUtils.WriteJobData(jd);
            StatisticalManager.StatMgr.setJobsReleased(1);
        }
        /// <summary>
        /// Runs on a BackgroundWorker. It installs the printer when needed and decrypts the .ipps
        /// file with the tenant key to a .pdf beside it. It then records the job in PDFJobs and
        /// starts the program named by the sPDFExe registry value to print the PDF. When that print
        /// reaches the spooler, JMAddJob recognises it by name and links it to this job.
        /// </summary>
        private void JMJobReleasePDF(JobData jd, PrinterInformation.PrinterInfo prt)
        {
            BackgroundWorker bgw = new BackgroundWorker();

            bgw.WorkerReportsProgress = false;
            bgw.WorkerSupportsCancellation = false;

            bgw.DoWork += delegate (object sender, DoWorkEventArgs eventArgs)
            {
                if (!PrinterInfoUtils.isPrinterInstalled(prt.signId))
                {
                    Log.Debug("JobManager: PDF Print, Printer is not installed. ID: {0}", prt.name);

                    // Installs only this printer, marked selected and not installed. Any status
                    // other than INSTALLED afterwards ends the work.
                    Installer pi = new Installer(-1);

                    PrinterDetails[] prts = new PrinterDetails[1];

                    prts[0] = new PrinterDetails(prt, false);
                    prts[0].selected = true;
                    prts[0].status = PrinterStatus.NOT_INSTALLED;

                    prts = pi.InstallPrinters(prts, null);

                    if ( prts[0].status != PrinterStatus.INSTALLED)
                    {
                        Log.Error("JobManager: PDF print, Not able to install printer");
                        return;
                    }
                }

                List<PrinterInfo> installedPrinters = PrinterInformation.PrinterInfoUtils.getInstalledPrinters();

                // The installed printer is matched by sign id, and its local name is what the
                // print command receives.
                var targetPrinter = installedPrinters.FirstOrDefault(p => p.signId.Equals(prt.signId));
                if (targetPrinter == null)
                {
                    Log.Error("JobManager: Not able to find installed printer: {0}", prt.signId);
                    return;
                }

                string clearFilename = String.Empty;

                using (Stream fileStream = new StreamReader(jd.jobLocation).BaseStream)
                {
                    // The clear copy's path replaces ".ipps" with ".pdf"; for example, a.ipps
                    // gives a.pdf.
                    clearFilename = jd.jobLocation.Replace(".ipps", ".pdf");
                    using (Stream clearFileStream = new StreamWriter(clearFilename).BaseStream)
                    { 
                             Crypt.AES_Decrypt(fileStream, clearFileStream, DefaultValues.TenantID);
                    }
                }
                jd.jobinfo.jobState = JobInformation.JobState.AWAIT_PRINT;
                jd.PrinterID = prt.ID;
                jd.jobinfo.printerId = prt.ID;
                jd.PrinterSignID = prt.signId;

                jd.serverState = JobServerState.CREATED;

                jd.unpackedJobLocation = clearFilename;

                // Registered before the print starts, so the spooled reprint can be matched.
                // action() takes the PDFJobs lock, as this runs off the JobManager thread.
                action(PDFJobs, jd, String.Empty, actionType.AddJob);
                JobInformation.JobInfoUtils.WriteJobData(jd);
                try
                {
                    string cmdFile = DefaultValues.doGetCVRegistry("sPDFExe");
                    if (String.IsNullOrEmpty(cmdFile))
                    {
                        Log.Error("JobManager: No sPDF found");
                        return;
                    }
                    // Double quotes in the printer name and the file path are backslash-escaped,
                    // since both are passed as quoted arguments.
                    string param = string.Format("-print-to \"{0}\" \"{1}\"", targetPrinter.name.Replace("\"", "\\\""), clearFilename.Replace("\"", "\\\""));
                    Log.Debug("JobManager: running command: {0} {1}", cmdFile, param);

                    using (Process process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo(cmdFile, param);
                        process.StartInfo.RedirectStandardOutput = false;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = false;
                        process.StartInfo.Verb = "runas";

                        // The process is started but not waited for, and the release is counted as
                        // soon as it starts.
                        process.Start();

                        StatisticalManager.StatMgr.setJobsReleased(1);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("JobManager: PDF print, exception {0}", e.Message);
                }
            };
            // An exception before the print (decryption, file access) ends the worker; it is logged here
            bgw.RunWorkerCompleted += (sender, eventArgs) =>
            {
                if (eventArgs.Error != null)
                {
                    Log.Error("JobManager: PDF print of {0} failed: {1}", jd.JobID, eventArgs.Error.Message);
                }
            };
            bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Handles the spooler's error report. The job leaves PullJobs, gets PRINT_FAILED tracking
        /// with the current time, and is sent with UPDATE_JOB and TRACK_JOB. It is not placed in
        /// any other list, but it remains in AllJobs, where JMPendingRequests retries any actions
        /// still queued.
        /// </summary>
        private void JMJobError(JobManager.JobEvent evt)
        {
            JobInformation.JobData jd = null;

            jd = action(PullJobs, null, evt.JobID, actionType.removeJob);
            if( jd != null)
            {
                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_FAILED;
                jd.trackinfo.printTime = DateTime.Now;

                if (!jd.serverActions.Contains(JobInformation.JobServerActions.UPDATE_JOB))
                {
                    jd.serverActions.Add(JobInformation.JobServerActions.UPDATE_JOB);
                }
                jd.serverActions.Add(JobInformation.JobServerActions.TRACK_JOB);

                JobInfoUtils.WriteJobData(jd);
                doSendJobToServer(jd);
            }
        }

        /// <summary>
        /// Deletes the JSON file, then the content file, then counts the deletion. An exception at
        /// any step is logged, and the steps after it are skipped.
        /// </summary>
        private void JMRemovePrintJob( JobInformation.JobData jd)
        {
            try
            {
                Log.Debug("JobManager: Removing job {0}, {1}", jd.JSONfilename, jd.jobLocation);

                File.Delete(jd.JSONfilename);
                File.Delete(jd.jobLocation);

                StatisticalManager.StatMgr.setJobsDeleted(1);
            }
            catch (Exception e)
            {
                Log.Error("JobManager: Remove Expection", e);
            }
        }

        /// <summary>
        /// Downloads and prints a server-hosted document on a BackgroundWorker, so the JobManager
        /// thread is not blocked. On success a ServerDocPrinted event carrying the tracking id goes
        /// back to the queue. Errors, including a failed download, are only logged.
        /// </summary>
        private void JMServerDoc( JobManager.JobEvent evt)
        {
            var bgw = new BackgroundWorker();

            bgw.WorkerReportsProgress = false;
            bgw.WorkerSupportsCancellation = false;

            bgw.DoWork += (object sender, DoWorkEventArgs eventArgs) =>
            {
                eventArgs.Result = JMgetAndPrint(evt.Printer, evt.jobURL);
            };

            bgw.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
            {
                if (e.Error != null)
                {
                    Log.Error("JobManager exited with an Exception", e.Error);
                    return;
                }
                Log.Error("JobManager transferred document");

                EvtQ.EnqEvent(new JobManager.JobEvent(JobManager.JobEvent.JobEventID.ServerDocPrinted, null,
                    evt.Printer, null, null, evt.jobTrkId));
            };
            bgw.RunWorkerAsync();
        }

        private void JMServerDocTrack(JobManager.JobEvent evt)
        {
            // Server documents are tracked with fixed values (0 pages, 1 copy, unknown paper
            // size), since nothing about the downloaded file is read. The event carries the job's tracking id only.
            JobInformation.JobData jd = AllJobs.Find(j => !String.IsNullOrEmpty(j.JobTrkID) && j.JobTrkID.Contains(evt.jobTrkId));
            // A tracking id that matches no known job is ignored; matching is by substring, as
            // elsewhere.
            if( jd != null)
            {
                jd.serverActions.Add(JobInformation.JobServerActions.TRACK_JOB);
                jd.trackinfo.printJobStatus = JobInformation.PrintJobStatus.PRINT_OK;
                jd.trackinfo.printTime = DateTime.Now;
                jd.trackinfo.pageCount = 0;
                jd.trackinfo.copies = 1;
                jd.trackinfo.pageCountStatus = JobInformation.PageCountStatus.SW_COUNT;
                jd.trackinfo.paperSize = JobInformation.PaperSize.UNKNOWN;

                doSendJobToServer(jd);
            }
        }

        /// <summary>
        /// Posts a print file to a virtual printer's redirect url as a multipart form. The auth
        /// part holds the tenant id, the user name and a user token; the printJob part holds the
        /// clear stream. It returns the job id from the reply, or -1 when no token is obtained, the
        /// reply has no JSON, or an exception occurs.
        /// </summary>
        private static int JMdoPrintfile(JobData jd, string url, Stream file)
        {
            PrinterRedirectUser redirUser = new PrinterRedirectUser();
            int jobID = -1;

            ServerComm.srvResponse sr = null;
            string contents = String.Empty;

            redirUser.tenantID = DefaultValues.TenantID;
            redirUser.userName = jd.jobinfo.tenantUserId;

            string rt = PixAuthenticationHandler.PixAuthHandler.GetRT(PixAuthenticationHandler.PixAuthHandler.Auth.AuthUser, redirUser.userName);
            // A token is requested with the value from GetRT before the upload. If that fails, -1
            // is returned and nothing is sent.
            if( !AuthenticationComm.GetToken(rt, null, true, PixAuthHandler.Auth.AuthUser, redirUser.userName))
            {
                return jobID;
            }
            redirUser.userToken = PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthUser, redirUser.userName);

            contents = Newtonsoft.Json.JsonConvert.SerializeObject(redirUser);

            Dictionary<string, object> formData = new Dictionary<string, object>
            {
                { "auth", contents },
                { "printJob", new ServerComm.FormFile { Stream = file, ContentType = "binary", FilePath = null, Name = jd.jobinfo.jobName } },
            };

            try
            {
                sr = ServerComm.srvCommMultiPart(url, false, formData, "POST");

                if (sr.JSON != null)
                {
                    PrinterRedirectStatusRsp jrs = Newtonsoft.Json.JsonConvert.DeserializeObject<PrinterRedirectStatusRsp>(sr.JSON);
                    jobID = (int)jrs.JobId;
                }
            }
            catch( Exception)
            {
            }
            return jobID;
        }
        /// <summary>
        /// Sends a QUEUEING job to its virtual printer. It resolves the printer, which must be
        /// VIRTUAL, builds its PRINT redirect url, and streams the decrypted file through
        /// JMdoPrintfile. It returns PRINTER_NOT_FOUND for a missing or non-virtual printer or a
        /// negative job id, UNKNOWN_PARAMETERS when there is no url, EXCEPTION for any file or
        /// decryption error, and OK otherwise.
        /// </summary>
        private DefaultValues.ErrorCodes JMQueueJob( JobInformation.JobData jd)
        {
            string url = String.Empty;

            PrinterInformation.PrinterInfo prt = null;
            DefaultValues.JobMessages jm = DefaultValues.JobMessages.OK;
            DefaultValues.ErrorCodes ec = DefaultValues.ErrorCodes.OK;

            prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfoBySignId(jd.PrinterSignID);
            if( (prt == null) || (prt.type != printerType.VIRTUAL))
            {
                Log.Debug("JobTransferManager: Not able to find printerInfo: {0}", jd.PrinterSignID);

                return DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
            }

            Log.Info("JobManager: QueueJob for printer {0}", prt.ipAddress);

            url = PrinterInfoUtils.buildRedirectUrl(prt.ipAddress, "PRINT");
            if( url == null)
            {
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            try
            {
                using ( Stream fileCipherStream = File.OpenRead(jd.jobLocation))
                {
                    Stream fileClearStream = null;

                    try
                    {
                        // The clear stream reads from the cipher stream. The clear stream is
                        // closed in finally, and the cipher file is closed by the using.
                        fileClearStream = Crypt.AES_PrepareDecrypt(fileCipherStream, DefaultValues.TenantID);

                        int jobID = JMdoPrintfile(jd, url, fileClearStream);
                        if( jobID < 0)
                        {
                            return DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
                        }
                    }
                    catch (CryptographicException e)
                    {
                        Log.Error("JobManager: CryptographicException error: " + e.Message);
                        // Both catches log and rethrow to the outer catch, which turns the
                        // exception into EXCEPTION.
                        throw;
                    }
                    catch( Exception e )
                    {
                        Log.Error("JobManager: AES_Decrypt: Error: " + e.Message);
                        throw;
                    }
                    finally
                    { 
                        if ( fileClearStream != null)
                        {
                            fileClearStream.Close();
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Log.Debug("JobTransferManager: Queueing of job failed. Queue: {0}", prt.ipAddress);
                Log.Debug("JobTransferManager: Exception", e);
                ec = DefaultValues.ErrorCodes.EXCEPTION;
            }
            return ec;
        }

        private DefaultValues.ErrorCodes JMTransferJob(JobInformation.JobData jd)
        {
            DefaultValues.ErrorCodes ec = DefaultValues.ErrorCodes.OK;

            string srv = String.Empty;

            Dictionary<string, object> formData = new Dictionary<string, object>
            {
                { "jobData", Newtonsoft.Json.JsonConvert.SerializeObject(jd) },
                { "content", new ServerComm.FormFile { Name = "Printjob", ContentType = "binary", FilePath = jd.jobLocation, Stream = null  } },
            };

            try
            {
                srv = ConfigInfoUtils.getConfiguration().jobServers[0];

                string url = string.Format("https://{0}:{1}/file/{2}", srv,
                    DefaultValues.IppPrintPort,
                    jd.PrinterSignID);

                ServerComm.srvResponse sr = ServerComm.srvCommMultiPart(url, false, formData, "POST");
                if( sr.JSON == null)
                {
                    ec = DefaultValues.ErrorCodes.EXCEPTION;
                }
            }
            catch (Exception e)
            {
                Log.Debug("JobTransferManager: Transfer of job failed. Client: {0}", srv);
                Log.Debug("JobTransferManager: Exception", e);
                ec = DefaultValues.ErrorCodes.EXCEPTION;
            }

            return ec;
        }

        /// <summary>
        /// Finishes every job the transfer thread has parked, so one event may drain several jobs
        /// and later events find the list empty. Each job is marked PRINTED, given UPDATE_JOB and
        /// TRACK_JOB, put in PullJobs and sent. A failed server transfer is reported to the user as
        /// cancelled. The server calls run while DoneTransit is locked, so the transfer thread
        /// waits at its own lock until they finish.
        /// </summary>
        private void JMJobTransferred(JobManager.JobEvent evt)
        {
            lock ( DoneTransit)
            {
                foreach(JobData jd in DoneTransit)
                {
                    jd.jobinfo.jobState = JobInformation.JobState.PRINTED;

                    jd.serverActions.Add(JobInformation.JobServerActions.UPDATE_JOB);
                    jd.trackinfo.printTime = DateTime.Now;
                    jd.serverActions.Add(JobInformation.JobServerActions.TRACK_JOB);
                    JobInfoUtils.WriteJobData(jd);

                    action(PullJobs, jd, null, actionType.AddJob);
                    doSendJobToServer(jd);
                    if (jd.jobStatus == JobInformation.PrintJobStatus.PRINT_FAILED_SENT_TO_SERVER)
                    {
                        notify(UICommunication.UIComm.UItasks.NotifyPrintCancelled, jd, new NotifyPrinting.NotifyPrintCancelled { viaTheCloud = true, stateNoNetwork = true });
                    }
                }
                DoneTransit.Clear();
            }
        }

        /// <summary>
        /// Runs on the server-document worker. It downloads the document to a new temp file,
        /// blocking on the AutoResetEvent until the async download completes, then spools it to the
        /// printer's sign id with an empty job id. A download error deletes the temp file and
        /// throws, and the worker's completion handler logs that exception.
        /// </summary>
        private DefaultValues.ErrorCodes JMgetAndPrint(string printerId, string jobURL)
        {
            Uri uri = new Uri(jobURL);
            Exception exception = null;
            AutoResetEvent notifier = new AutoResetEvent(false);
            PrinterInformation.PrinterInfo prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfo(printerId);
            string targetPrinter = prt.signId;

            string filename = String.Empty;
            using (WebClient client = new WebClient())
            {
                client.DownloadFileCompleted += (object sender, AsyncCompletedEventArgs e) =>
                {
                    exception = e.Error;
                    notifier.Set();
                };
                client.DownloadFileAsync(uri, filename = Path.GetTempFileName());
                notifier.WaitOne();
            }

            if (exception != null)
            {
                Log.Debug("JobManager: Failure downloading print from server, uri: {0}, ex: {1}", jobURL, exception);

                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                throw new Exception("jobDownload Error");
            }
            Spooler.PrintJob(String.Empty, filename, targetPrinter);

            return DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Called by the System.Timers timer on a pool thread. It enqueues a Timeout only when none
        /// is outstanding, so slow retries never pile up.
        /// </summary>
        public void TimeEvent( Object source, ElapsedEventArgs e)
        {
            if (!timeoutActive)
            {
                timeoutActive = true;
                EvtQ.EnqEvent(new JobManager.JobEvent(JobManager.JobEvent.JobEventID.Timeout, null, null, null));
            }
        }

        /// <summary>
        /// Public entry point. It writes a minimal JobData JSON to filename, then enqueues AddJob
        /// with that path. JMAddJob reads the file back on the JobManager thread, so it must be
        /// written before the event is queued.
        /// </summary>
        public void AddJob(string printername, string joblocation, string filename, JobInformation.JobInfo ji)
        {
            JobInformation.JobInfoUtils.WriteJobData(new JobInformation.JobData
            {
                jobinfo = ji,
                PrinterSignID = printername,
                jobLocation = joblocation,
                JSONfilename = filename
            });
            {
                JobEvent evt = new JobManager.JobEvent(JobManager.JobEvent.JobEventID.AddJob, null, null, filename);
                EvtQ.EnqEvent(evt);
            }
        }

        /// <summary>
        /// Same as AddJob, but it keeps the caller's JobID and enqueues AddFileJob, whose handler
        /// marks the job as a duplicate.
        /// </summary>
        public void AddFileJob(string JobID, string printername, string joblocation, string filename, JobInformation.JobInfo ji)
        {
            JobInformation.JobInfoUtils.WriteJobData(new JobInformation.JobData
            {
                jobinfo = ji,
                PrinterSignID = printername,
                jobLocation = joblocation,
                JSONfilename = filename,
                JobID = JobID
            });
            {
                JobEvent evt = new JobManager.JobEvent(JobManager.JobEvent.JobEventID.AddFileJob, null, null, filename);
                EvtQ.EnqEvent(evt);
            }
        }

        /// <summary>
        /// Applies the same name test as JMAddJob's reprint match without changing anything. It
        /// returns true when the name, lowercased and without its extension, occurs in a PDFJobs
        /// jobLocation. An empty PDFJobs, an empty name or a name without an extension returns
        /// false.
        /// </summary>
        public bool isReprintJob(string jobName)
        {
            lock( PDFJobs)
            {
                if (PDFJobs.Count == 0)
                {
                    return false;
                }

                // No name, not found
                if (String.IsNullOrEmpty(jobName))
                {
                    return false;
                }

                string ext = Path.GetExtension(jobName);

                if (String.IsNullOrEmpty(ext))
                {
                    return false;
                }

                string tmpJobName = jobName.Replace(ext, String.Empty).ToLower();

                if ( PDFJobs.Find(j => j.jobLocation.ToLower().Contains(tmpJobName)) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on the thread that raises the spooler event. It only turns the spooler state into a
        /// JobEvent and leaves all list changes to the JobManager thread. Reports without a job id,
        /// or with an unlisted state, are logged and dropped.
        /// </summary>
        private void JobSpoolerUpdate(object sender,  SpoolerEventArgs e)
        {
            JobEvent evt = null;

            if (String.IsNullOrEmpty(e.GetJobID))
            {
                Log.Debug("JobManager/Spooler: No job id");

                return;
            }

            switch (e.GetState)
            {
                case global::Spooler.spoolJobState.JobDone:
                    evt = new JobEvent(JobManager.JobEvent.JobEventID.JobPrinted, e.GetJobID, null, null);
                    break;
                case global::Spooler.spoolJobState.JobInError:
                    evt = new JobEvent(JobManager.JobEvent.JobEventID.JobError, e.GetJobID, null, null);
                    break;
                case global::Spooler.spoolJobState.PrinterError:
                    // PrinterError has no case in the run loop, so this event only triggers a
                    // flush of the ready, transfer and queue lists.
                    evt = new JobEvent(JobManager.JobEvent.JobEventID.PrinterError, e.GetJobID, null, null);
                    break;
                default:
                    Log.Debug("JobManager/Spooler: Unknown State: {0}", e.GetState);
                    return;
            }

            EvtQ.EnqEvent(evt);
        }

        /// <summary>
        /// The managed jobs as the UI lists them (a copy, taken under the list's lock, as the job thread changes it).
        /// </summary>
        public List<JobInformation.JobDataForUI> getJobsForUI()
        {
            List<JobInformation.JobData> jobs;
            lock (AllJobs) jobs = AllJobs.ToList();
            // The printer name falls back to the sign id when no printer info is found, as in
            // notify.
            return jobs.ConvertAll(jd => new JobInformation.JobDataForUI {
                PrinterName = PrinterInformation.PrinterInfoUtils.GetPrinterInfoBySignId(jd.PrinterSignID)?.name ?? jd.PrinterSignID,
                QueueName = jd.jobinfo.Printer, jobinfo = jd.jobinfo, serverState = jd.serverState, printJobStatus = jd.jobStatus });
        }

        /// <summary>
        /// Checks PullJobs at once, so the caller gets JOB_NOT_FOUND immediately. The delete itself
        /// happens later on the JobManager thread, where a job that has moved on since is no longer
        /// found and nothing happens.
        /// </summary>
        public DefaultValues.ErrorCodes JobDelete(string JobID)
        {
            if (jobFound(JobID))
            {
                JobManager.JobEvent evt = new JobManager.JobEvent(JobManager.JobEvent.JobEventID.JobDelete, JobID, null, null);
                EvtQ.EnqEvent(evt);
                return DefaultValues.ErrorCodes.OK;
            }
            return DefaultValues.ErrorCodes.JOB_NOT_FOUND;
        }

        /// <summary>
        /// The printer uri is validated before the job. JMJobRelease looks the printer up again
        /// when the event is handled.
        /// </summary>
        public DefaultValues.ErrorCodes JobRelease(string JobID, string printer)
        {
            if (PrinterInfoUtils.GetPrinterInfobyUri(printer) == null)
            {
                return DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
            }

            if (jobFound(JobID))
            {
                JobManager.JobEvent evt = new JobManager.JobEvent(JobManager.JobEvent.JobEventID.JobRelease, JobID, printer, null);
                EvtQ.EnqEvent(evt);
                return DefaultValues.ErrorCodes.OK;
            }
            return DefaultValues.ErrorCodes.JOB_NOT_FOUND;
        }

        /// <summary>
        /// Always returns OK once the event is queued; download or print failures show only in the
        /// log.
        /// </summary>
        public DefaultValues.ErrorCodes printServerDoc(string printerId, string jobURL, string jobTrkId)
        {
            JobManager.JobEvent evt = new JobManager.JobEvent(
                JobManager.JobEvent.JobEventID.printServerDoc, null, printerId, null, jobURL, jobTrkId);
            EvtQ.EnqEvent(evt);
            return DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Starts only the JobManager thread, which starts the transfer thread itself.
        /// </summary>
        public void Start()
        {
            Log.Info("Starting Job Manager");

            JobManagerThread = new Thread(JobManagerRun);
            JobManagerThread.Name = "JobManager Thread";
            JobManagerThread.Start();
        }

        /// <summary>
        /// Clears running for both threads and disposes both event queues. The threads are not
        /// joined; each ends when its loop next checks the flag.
        /// </summary>
        public void Stop()
        {
            Log.Info("Stopping Job Manager");
            running = false;
            EvtQ.Dispose(true);
            TransferEvtQ.Dispose(true);
        }
    };
}
