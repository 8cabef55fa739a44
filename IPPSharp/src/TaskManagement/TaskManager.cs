/*
 * Receives tasks for this workstation from two sources: a periodic poll of the server's task URL
 * and task packages pushed over a local listen socket. Each task is dispatched by its command
 * string to the proxy, job, device, LDAP, probe, config-sync, WS or upgrade component, and a done
 * or error result is posted back to the server. One dedicated thread runs TaskManagerRun and owns
 * an event queue; the timer, the socket handler and the result callbacks handed to other
 * components enqueue TaskEvent objects, and the loop handles them one at a time. Tasks move from
 * await (polled, not started) to pending (started) to delete (answered), and the shared tasks list
 * keeps answered tasks for deleteTm so that a repeated task ID is not run again. Commands that
 * need current printer data first refresh the printer list and are resumed in handleConfigDone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.IO;
using System.Text;
using System.Net;
using ServerCommunication;

using SimpleLog;
using ZalneRen;
using Newtonsoft.Json;
using InstallerUtils;
using CompCommunication;
using ProxyConnection;
using JobManagement;
using DeviceManagement;
using PrinterInformation;
using PixConfigSynchronization;
using StatisticalManager;
using LDAPManager;
using PrinterInstaller;
using ZalnoNix;
using WSProperties;
using UpgradeManager;
using System.ComponentModel;
using System.Net.NetworkInformation;
using SharpCompress.Common;
using SharpCompress.Writers;
using NetworkUtils;

namespace TaskManagement
{
    public class TaskManager
    {
        /// <summary>
        /// Set true by the loop thread once the listen server and timer are up, and cleared by
        /// Stop. The loop tests it after each event, so clearing it ends the loop only after the
        /// current dequeue has returned.
        /// </summary>
        public bool running = false;
        /// <summary>
        /// Keeps more than one timer-driven Timeout event from being queued. TimeEvent sets it when
        /// it enqueues one, and the loop clears it after GetTasks finishes or when handling an
        /// event throws.
        /// </summary>
        private bool timeoutActive = false;
        /// <summary>
        /// Thread created by Start that runs TaskManagerRun; all event handling, task dispatch and
        /// the delete sweep happen on it.
        /// </summary>
        public Thread TaskManagerThread;
        /// <summary>
        /// Listen server started in TaskManagerRun on the task management port; its data callback
        /// proxyData feeds pushed tasks into the queue.
        /// </summary>
        private CompCommServer taskServer;
        private Proxy _Proxy;
        private JobManager _JobManager;
        private DeviceManager _DevManager;
        private LDAPmgr _LDAPManager;
        private Probe _Probe;
        private ConfigSync _ConfigSync;
        private WSManager _WSmanager;
        private UpgradeMgr _UpgradeMgr;
        /// <summary>
        /// Callback that sends a command with a byte payload to connected clients; makeLogZip uses
        /// it to hand the upload mark to all clients.
        /// </summary>
        private Func<int, int, byte[], bool> _SendMessage;

        /// <summary>
        /// Serializes the work onto the TaskManager thread: producers on the timer, socket and
        /// worker threads call EnqEvent, and only the loop calls DeqEvent.
        /// </summary>
        private EventQueue<TaskEvent> EvtQ = new EventQueue<TaskEvent>();
        private List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// How long a task stays in the list after it was answered; TimeSpan(0, 1, 0) is one
        /// minute.
        /// </summary>
        private TimeSpan deleteTm = new TimeSpan(0, 1, 0);

        /// <summary>
        /// Every known task, matched by taskId. New IDs from the poll or the socket are added here,
        /// result callbacks find their task by ID, and entries in the delete state are removed once
        /// deleteTm has passed.
        /// </summary>
        public List<serverTask> tasks = new List<serverTask>();


        /// <summary>
        /// Message carried through EvtQ from a producer to the loop; which fields are filled
        /// depends on ID.
        /// </summary>
        public class TaskEvent
        {
            /// <summary>
            /// Timeout triggers a server poll, ProxyTask carries a pushed task's JSON, and
            /// configDone resumes a task after the printer list refresh. The other IDs carry
            /// results or progress of a task started earlier.
            /// </summary>
            public enum TaskEventID
            {
                ProxyTask,
                ProxyResult,
                DevMgrStatusResult,
                DevMgrMIBWalkResult,
                LDAPMgrStatusResult,
                DeviceDiscoverResult,
                DeviceDiscoverProgress,
                configDone,
                Timeout
            }
            public TaskEventID ID { get; set; }
            /// <summary>
            /// Payload text: the task JSON for ProxyTask, the discovery result for
            /// DeviceDiscoverResult, the progress JSON for DeviceDiscoverProgress, and empty for
            /// the other IDs.
            /// </summary>
            public string JSON { get; set; }
            public string taskID { get; set; }
            /// <summary>
            /// Result code of the asynchronous step; it defaults to OK for events that carry no
            /// result.
            /// </summary>
            public ZalneRen.DefaultValues.ErrorCodes cc { get; set; }
            /// <summary>
            /// Name to value results from a device status or LDAP query, serialized as the response
            /// body.
            /// </summary>
            public Dictionary<string, string> result;
            /// <summary>
            /// Results of an SNMP MIB walk keyed by OID string; only DevMgrMIBWalkResult events
            /// fill it.
            /// </summary>
            public Dictionary<string, snmpData> walkResult;

            public TaskEvent(TaskEventID _ID, string _JSON, string _taskID = null, DefaultValues.ErrorCodes _cc = DefaultValues.ErrorCodes.OK, Dictionary<string, string> rsp = null, Dictionary<string, snmpData> walkRsp = null)
            {
                this.ID = _ID;
                this.JSON = _JSON;
                this.cc = _cc;
                this.taskID = _taskID;
                this.result = rsp;
                this.walkResult = walkRsp;
            }
        }

        /// <summary>
        /// Only stores the collaborators; nothing runs until Start creates the thread. sendMsg is
        /// kept for sending the log rotation mark to clients during log uploads.
        /// </summary>
        public TaskManager(Proxy proxy, JobManager jobManager, DeviceManager DevManager, LDAPmgr LDAPmgr, Probe Probe, ConfigSync CfgSync, WSManager
                                WSmgr, UpgradeMgr UpgradeMgr, Func<int, int, byte[], bool> sendMsg)
        {
            _Proxy = proxy;
            _JobManager = jobManager;
            _DevManager = DevManager;
            _LDAPManager = LDAPmgr;
            _Probe = Probe;
            _SendMessage = sendMsg;
            _ConfigSync = CfgSync;
            _WSmanager = WSmgr;
            _UpgradeMgr = UpgradeMgr;
        }

        /// <summary>
        /// Body of the TaskManager thread. It starts the listen server and the poll timer, then
        /// handles one event per iteration until running is false, and finally stops the timer and
        /// the server.
        /// </summary>
        private void TaskManagerRun()
        {
            SimpleLog.Log.Info("Task Manager running");
            
            taskServer = new CompCommServer();
            // Pushed task packages arrive through proxyData, and connect or disconnect notices
            // arrive through proxyConnectionEvent. The server calls both, not this thread.
            taskServer.Start(DefaultValues.taskManagementPort, false, proxyConnectionEvent, proxyData);
            SimpleLog.Log.Info("Task Manager listen server running");

            // Each tick calls TimeEvent, which queues a Timeout event; the loop then polls the
            // server for tasks, so the interval sets how often new tasks are fetched.
            System.Timers.Timer schedTaskMgr = new System.Timers.Timer();
            schedTaskMgr.Elapsed += new ElapsedEventHandler(TimeEvent);
            schedTaskMgr.Interval = DefaultValues.taskManagerRetry; 
            schedTaskMgr.Start();

            // Queues a first poll so tasks are fetched at once instead of after the first timer
            // interval.
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.Timeout, string.Empty));

            running = true;
            do
            {
                try
                {
                    TaskEvent evt = EvtQ.DeqEvent();
                    // A null event skips the rest of the body. In a do-while, continue jumps to
                    // the running check, so the delete sweep also waits for the next real event.
                    if (evt == null)
                        continue;

                    SimpleLog.Log.Info("TaskManager[{0}]: Event {1}", EvtQ.EventCount(), evt.ID);

                    switch (evt.ID)
                    {
                    // Clearing the flag after the poll finishes lets the next timer tick queue
                    // another Timeout.
                    case TaskEvent.TaskEventID.Timeout:
                        GetTasks();
                        timeoutActive = false;
                        break;

                    case TaskEvent.TaskEventID.ProxyTask:
                        parseSingleTask(evt.JSON);
                        break;

                    // Result of a PROXY_START that returned early from doTask; sendResponse posts
                    // it and marks the task for deletion.
                    case TaskEvent.TaskEventID.ProxyResult:
                        sendResponse(evt.taskID, evt.cc);
                        break;

                    // Both IDs carry a name to value dictionary, which is serialized to JSON and
                    // posted as the task result. LDAPMgrStatusResult enqueues its events under
                    // DevMgrStatusResult, so LDAP results also arrive through the first label.
                    case TaskEvent.TaskEventID.DevMgrStatusResult:
                    case TaskEvent.TaskEventID.LDAPMgrStatusResult:
                        sendMgrInfoResponse(evt.taskID, evt.cc, evt.result);
                        break;

                    case TaskEvent.TaskEventID.DeviceDiscoverResult:
                        sendResponse(evt.taskID, evt.cc, evt.JSON);
                        break;

                    // Progress does not finish the task; the task stays pending until
                    // DeviceDiscoverResult arrives.
                    case TaskEvent.TaskEventID.DeviceDiscoverProgress:
                        sendProgress(evt.taskID, evt.JSON);
                        break;

                    case TaskEvent.TaskEventID.DevMgrMIBWalkResult:
                        uploadMibWalk(evt.taskID, evt.cc, evt.walkResult);
                        break;

                    // Raised after ConfigSync has refreshed the printer list for a task that
                    // doTask deferred; handleConfigDone resumes it by its command.
                    case TaskEvent.TaskEventID.configDone:
                        handleConfigDone(evt.taskID);
                        break;
                    }
                }
                catch (Exception e)
                {
                    // An exception from a handler is logged and the loop continues. The flag is
                    // cleared so that a failed poll does not block later Timeout events.
                    SimpleLog.Log.Error("TaskManager: ERROR, exeption: ", e);
                    timeoutActive = false;
                }
                
                // Sweep of answered tasks. FindAll returns a separate list, so removing items from
                // tasks inside the foreach is allowed. Example: a task answered at 10:00:00 with a
                // deleteTm of one minute is removed in the first loop iteration that runs after
                // 10:01:00. Until then, a repeat of its taskId from the poll or the socket is
                // ignored.
                List<serverTask> delTasks = tasks.FindAll(delegate (serverTask x) { return x.state == taskState.delete; } );
                foreach (serverTask item in delTasks)
                {
                    if (DateTime.Now - item.deleteTime > deleteTm)
                    {
                        tasks.Remove(item);
                        SimpleLog.Log.Info("TaskManager: remove cmd: {0}, ID: {1}", item.command, item.taskId);
                    }
                }

            } while (running);

            // After the loop the handler is detached and the timer stopped, so no more Timeout
            // events are queued; then the listen server is closed.
            schedTaskMgr.Elapsed -= new ElapsedEventHandler(TimeEvent);
            schedTaskMgr.Stop();
            taskServer.Stop();

            SimpleLog.Log.Info("Task Manager stopped");
        }

        /// <summary>
        /// One server task as received in JSON. The three Required.Always properties make
        /// deserialization throw when taskId, command or args is missing, and parseSingleTask and
        /// parseTasks treat that as unparsable input. The state and deleteTime properties are local
        /// bookkeeping.
        /// </summary>
        public class serverTask
        {
            [JsonProperty(Required = Required.Always)]
            public string taskId { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string command { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string args { get; set; }

            public taskState state { get; set; }
            public DateTime deleteTime { get; set; }
            /// <summary>
            /// New tasks start in await. Every place that sets the delete state also sets
            /// deleteTime, so the value set here is never the one the sweep compares.
            /// </summary>
            public serverTask ()
            {
                this.state = taskState.await;
                this.deleteTime = DateTime.Now;
            }
        }

        public class TasksAllJSON
        {
            public List<serverTask> allTasks;
        }

        /// <summary>
        /// The args classes below describe the JSON inside serverTask.args for each command; doTask
        /// and handleConfigDone deserialize args into the class matching the command. A missing
        /// Required.Always property throws, and the surrounding catch turns that into EXCEPTION.
        /// </summary>
        public class argsStartProxy
        {
            [JsonProperty(Required = Required.Always)]
            public string proxyEndpoint { get; set; }
        }

        public class argsNetworkChanged
        {
            [JsonProperty(Required = Required.Always)]
            public string networkId { get; set; }
            /// <summary>
            /// Required.Default makes the flag optional; when it is absent it stays false.
            /// </summary>
            [JsonProperty(Required = Required.Default)]
            public bool onTenantNetwork{ get; set; }
        }

        public class argsReleaseJob
        {
            [JsonProperty(Required = Required.Always)]
            public string printerId { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string printJobId { get; set; }
        }

        public class argsDeleteJob
        {
            [JsonProperty(Required = Required.Always)]
            public string printJobId { get; set; }
        }

        public class argsGetDeviceInfo
        {
            [JsonProperty(Required = Required.Always)]
            public string printerId { get; set; }
            /// <summary>
            /// snmpTimeout and snmpRetries are optional. A missing value stays 0, which the
            /// dispatch code replaces with its own defaults.
            /// </summary>
            public int snmpTimeout { get; set; }
            public int snmpRetries { get; set; }
            /// <summary>
            /// Handed unchanged to the device manager as the list of OID key and value pairs to
            /// query.
            /// </summary>
            [JsonProperty(Required = Required.Always, PropertyName = "oids")]
            public List<KeyValuePair<string, string>> oids { get; set; }
        }

        public class argsGetDeviceStatus
        {
            [JsonProperty(Required = Required.Always)]
            public string ipAddress { get; set; }
            public int snmpTimeout { get; set; }
            public int snmpRetries { get; set; }
            [JsonProperty(Required = Required.Always, PropertyName = "oids")]
            public List<KeyValuePair<string, string>> oids { get; set; }
        }

        /// <summary>
        /// Used by GET_DEVICE_STATUS_V2 and GET_PRINTER_PARAMETERS. Only method is required; the
        /// target may be given by printerId, by ipAddress or by both, and doTask decides which to
        /// use.
        /// </summary>
        public class argsGetDeviceStatus_V2
        {
            public string ipAddress { get; set; }
            public string printerId { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string method { get; set; }
            public int snmpTimeout { get; set; }
            public int snmpRetries { get; set; }
        }

        public class argsGetDeviceMibWalk
        {
            [JsonProperty(Required = Required.Always)]
            public string ipAddress { get; set; }
            public int snmpTimeout { get; set; }
            public int snmpRetries { get; set; }
            /// <summary>
            /// startOid is optional; it is passed to the device manager as given, and is null when
            /// absent.
            /// </summary>
            public string startOid { get; set; }
        }

        public class argsPrintServerDoc
        {
            [JsonProperty(Required = Required.Always)]
            public string printerId { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string jobURL { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string jobTrkId { get; set; }  
        }

        public class argsLDAPAuth
        {
            [JsonProperty(Required = Required.Always)]
            public string serverMethod { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string serverName { get; set; }
            [JsonProperty(Required = Required.Always)]
            public int serverPort { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string userName { get; set; }
            [JsonProperty(Required = Required.Always)]
            public string password { get; set; }
            /// <summary>
            /// Required.AllowNull means the attributes key must be present, but its value may be
            /// null.
            /// </summary>
            [JsonProperty(Required = Required.AllowNull)]
            public List<string> attributes { get; set; }
        }

        public class argsDicoverDevices
        {
            [JsonProperty(Required = Required.Always)]
            public bool showOutput { get; set; }
        }
        public class argsUploadLogs
        {
            [JsonProperty(Required = Required.Always)]
            public string uploadEndpoint { get; set; }
        }
        public class argsAddPrinter
        {
            [JsonProperty(Required = Required.Always)]
            public string printerId { get; set; }
        }

        /// <summary>
        /// Task lifecycle: await for polled tasks not yet started, pending once dispatched, delete
        /// once a response was posted. Numbering starts at 1, so the default value 0 is none of
        /// these states.
        /// </summary>
        public enum taskState {  await = 1, pending, delete } ;
        /// <summary>
        /// Handles a task pushed over the socket. Unlike a polled task it is started at once: a new
        /// taskId is set to pending, added and passed to doTask in the same call. A taskId already
        /// in the list, including an answered one waiting for the sweep, is ignored without a
        /// response.
        /// </summary>
        private void parseSingleTask (string JSON)
        {
            serverTask task = null;
            try
            {
                task = JsonConvert.DeserializeObject<serverTask>(JSON);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("TaskManager: ParseSingleTask Error: {0}", JSON);
                SimpleLog.Log.Error("TaskManager: Parse Exception", e);
            }

            // Reached when the JSON is invalid, a required property is missing, or the text is the
            // literal null. The server is told through the error URL because there is no taskId to
            // answer.
            if (task == null)
            {
                SimpleLog.Log.Debug("TaskManager: ParseSingleTask not parsed: {0}", JSON);

                ServerComm.ErrorContent ec = new ServerComm.ErrorContent("TaskService", HttpStatusCode.BadRequest, DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS,
                    "Not able to parse task content");
                ServerComm.srvComm(DefaultValues.ErrorURL, json: ec.makeJSON(), traceActive: true, method: "POST", checkOnline: false);

                return;
            }

            bool found = tasks.Exists(delegate (serverTask x) { return x.taskId == task.taskId; });
            if (!found)
            {
                SimpleLog.Log.Info("TaskManager: adding cmd: {0}, ID: {1}", task.command, task.taskId);
                task.state = taskState.pending;
                tasks.Add(task);
                doTask(task);
            }
        }
        /// <summary>
        /// Merges a polled JSON array into tasks. New IDs are added in the await state and started
        /// later by GetTasks. Known IDs are skipped, so a task the server still lists while it is
        /// pending or waiting for the sweep is not run twice. Example: a list [A, B] with A already
        /// known adds only B.
        /// </summary>
        private void parseTasks(string JSON)
        {
            List<serverTask> newTasks = null;
            try
            {
                newTasks = JsonConvert.DeserializeObject<List<serverTask>>(JSON);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("TaskManager: ParseTask Error: {0}", JSON);
                SimpleLog.Log.Error("TaskManager: Parse Exception", e);
            }

            if (newTasks == null)
            {
                SimpleLog.Log.Debug("TaskManager: ParseTask not parsed: {0}", JSON);

                ServerComm.ErrorContent ec = new ServerComm.ErrorContent("TaskService", HttpStatusCode.BadRequest, DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS,
                    "Not able to parse task list content");
                ServerComm.srvComm(DefaultValues.ErrorURL, json:ec.makeJSON(), traceActive: true, method: "POST", checkOnline: false);

                return;
            }

            // An empty array means there is no work; it is not treated as an error.
            if (newTasks.Count == 0)
                return;

            foreach (serverTask item in newTasks)
            {
                bool found = tasks.Exists(delegate (serverTask x) { return x.taskId == item.taskId; });
                if (!found)
                {
                    SimpleLog.Log.Info("TaskManager: adding cmd: {0}, ID: {1}", item.command, item.taskId);
                    item.state = taskState.await;
                    tasks.Add(item);
                }
            }
        }
        /// <summary>
        /// Polls the server for this workstation's tasks and starts every task in await. It returns
        /// false when no WS ID is set or the request yields no content, and true otherwise. It runs
        /// on the loop thread, so the tasks it starts are dispatched one after another.
        /// </summary>
        public bool GetTasks()
        {
            // Without a WS ID the task URL cannot be built. The WS manager is asked to create one,
            // and the poll is retried on a later Timeout.
            if (string.IsNullOrEmpty(DefaultValues.WSId))
            {
                SimpleLog.Log.Debug("TaskManager: no WS, skipping tasks. Ask WSManager to create WS");
                _WSmanager.updateWS();
                return false;
            }

            string url = string.Format(DefaultValues.TaskURL, DefaultValues.getResourceID(DefaultValues.WSId));
            ServerComm.srvResponse rsp = ServerComm.srvComm(url, method: "GET", traceActive: true);
            SimpleLog.Log.Info("TaskManager: Received Tasklist. Result {0}, URL: {1}", !string.IsNullOrEmpty(rsp.JSON) ? "OK" : "Failed", url);

            if (string.IsNullOrEmpty(rsp.JSON))
            {
                // After a request with no content the WS ID is checked again, and creation is
                // requested if it is empty.
                if (string.IsNullOrEmpty(DefaultValues.WSId))
                {
                    SimpleLog.Log.Debug("TaskManager: no WS. Ask WSManager to create WS");
                    _WSmanager.updateWS();
                }
                return false;
            }

            // index holds the count before merging, so the log shows added versus total. Example:
            // 3 tasks before and 5 after logs [2 : 5].
            int index = tasks.Count;
            parseTasks(rsp.JSON);
            SimpleLog.Log.Info("TaskManager: Tasks = [{0} : {1}]", tasks.Count - index, tasks.Count);
                
            // Iterates all tasks but starts only those in await; pending and delete ones are left
            // alone. doTask changes only a task's state, not list membership, so the foreach is
            // not disturbed.
            foreach (serverTask task in tasks)
            {
                if (task.state == taskState.await)
                {
                    // Counts this task as a polled one in the statistics; proxyData counts pushed
                    // ones.
                    StatMgr.setPolledTask();
                    task.state = taskState.pending;
                    if (!doTask(task))
                    {
                        SimpleLog.Log.Debug("TaskManager: Invalid task found. cmd: {0}", task.command);
                        return false;
                    }
                }
            }
            return true;

        }
        /// <summary>
        /// Posts an intermediate progress body to the task's progress URL without changing its
        /// state; an unknown ID is only logged.
        /// </summary>
        private void sendProgress(string taskID, string rspContent)
        {
            serverTask task = tasks.Find(delegate (serverTask x) { return x.taskId == taskID; });
            if (task != null)
            {
                string url = string.Format(DefaultValues.TaskProgressURL, task.taskId);
                SimpleLog.Log.Info("TaskManager: Task progress, ID: {0}", task.taskId);
                ServerComm.srvComm(url, traceActive: true, json: rspContent, method: "POST");
            }
            else
                SimpleLog.Log.Error("TaskManager: Task NOT FOUND, ID: {0}", taskID);
        }
        /// <summary>
        /// Common completion step. It posts the result for the task with this ID and puts the task
        /// in the delete state, stamped with the current time, which starts its deleteTm countdown.
        /// A result for an ID no longer in the list, for example one already swept, is logged and
        /// dropped.
        /// </summary>
        private void sendResponse (string taskID, DefaultValues.ErrorCodes cc, string rspContent = null)
        {
            serverTask task = tasks.Find(delegate (serverTask x) { return x.taskId == taskID; });
            if (task != null)
            {
                sendTaskResponse(task, cc, rspContent);
                task.state = taskState.delete;
                task.deleteTime = System.DateTime.Now;
            }
            else
                SimpleLog.Log.Error("TaskManager: Task NOT FOUND, ID: {0}", taskID);
        }
        /// <summary>
        /// Serializes the dictionary into the response body. If serialization throws, the body
        /// stays null and sendTaskResponse posts an empty body; Json.NET writes a null dictionary
        /// as the text null.
        /// </summary>
        private void sendMgrInfoResponse(string taskID, DefaultValues.ErrorCodes cc, Dictionary<string, string> result)
        {
            string rspContent = null;
            try
            {
                rspContent = JsonConvert.SerializeObject(result);
            }
            catch
            { }

            sendResponse (taskID, cc, rspContent);
        }
        /// <summary>
        /// Chooses the endpoint from cc. Any code other than OK goes to the error URL with an error
        /// body naming the code, and rspContent is ignored. OK goes to the done URL with rspContent
        /// as the body, or an empty body when there is none. Example: PRINTER_NOT_FOUND posts to
        /// TaskErrorURL with the message text PRINTER_NOT_FOUND. The task state is not changed
        /// here.
        /// </summary>
        private void sendTaskResponse(serverTask task, DefaultValues.ErrorCodes cc, string rspContent = null)
        {
            string url = string.Empty;
            string json = string.Empty;
            if (cc != DefaultValues.ErrorCodes.OK)
            {
                url = string.Format(DefaultValues.TaskErrorURL, task.taskId);
                ServerComm.ErrorContent ec = new ServerComm.ErrorContent("TaskService", HttpStatusCode.BadRequest, cc, cc.ToString());
                json = ec.makeJSON();
            }
            else
            {
                url = string.Format(DefaultValues.TaskDoneURL, task.taskId);
                if (!string.IsNullOrEmpty(rspContent))
                    json = rspContent;
            }

            SimpleLog.Log.Info("TaskManager: Task response, ID: {0}, cc: {1}, Length: {2}", task.taskId, cc, json.Length);
            ServerComm.srvComm(url, traceActive: true, json: json, method: "POST");
        }
        /// <summary>
        /// Second stage of the commands that doTask deferred until ConfigSync refreshed the printer
        /// list. It looks up the printer again and starts the real work. Branches that start
        /// asynchronous work return early and are answered by their own result event; failed
        /// lookups, unknown commands and exceptions fall through to a direct error response and the
        /// delete state.
        /// </summary>
        private void handleConfigDone(string taskID)
        {
            DefaultValues.ErrorCodes cc = DefaultValues.ErrorCodes.OK;
            serverTask task = tasks.Find(delegate (serverTask x) { return x.taskId == taskID; });
            if (task != null)
            {
                try
                {
                    switch (task.command)
                    {
                        case "GET_DEVICE_INFO":
                            {
                                argsGetDeviceInfo info = null;
                                info = JsonConvert.DeserializeObject<argsGetDeviceInfo>(task.args);
                                if (info != null)
                                {
                                    int timeout = 2000;
                                    int retries = 1;

                                    if (info.snmpTimeout != 0)
                                        timeout = info.snmpTimeout;
                                    if (info.snmpRetries != 0)
                                        retries = info.snmpRetries;

                                    // Second lookup after the refresh. If the printer is still
                                    // unknown the task ends with PRINTER_NOT_FOUND instead of
                                    // triggering another refresh.
                                    PrinterInfo prt = PrinterInfoUtils.GetPrinterInfobyUri(info.printerId, 0);
                                    if (prt != null)
                                    {
                                        _DevManager.getDeviceStatus(task.taskId, timeout, retries, prt.ipAddress, prt.snmpPort, info.oids, devMgrStatusResult);
                                        return;
                                    }
                                    else
                                        cc = DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                        break;

                        case "GET_DEVICE_STATUS_V2":
                            {
                                argsGetDeviceStatus_V2 dev = null;
                                dev = JsonConvert.DeserializeObject<argsGetDeviceStatus_V2>(task.args);
                                if (dev != null)
                                {
                                    if (!string.IsNullOrEmpty(dev.printerId))
                                    {
                                        PrinterInfo prt = PrinterInfoUtils.GetPrinterInfobyUri(dev.printerId, 0);
                                        if (prt != null)
                                        {
                                            // Virtual printers are queried over HTTP by
                                            // doVirtualDeviceStatus_V2. A non-OK code from it
                                            // falls through to the error response below, while OK
                                            // leaves the task waiting for its status event.
                                            if (prt.type == printerType.VIRTUAL)
                                                cc = doVirtualDeviceStatus_V2(task.taskId, dev.method, prt.manufacturer, prt.ipAddress);
                                            else
                                            {
                                                int timeout = 2000;
                                                int retries = 1;

                                                // The default timeout of 2000 and one retry are kept
                                                // when the args omit the values or send 0.
                                                if (dev.snmpTimeout != 0)
                                                    timeout = dev.snmpTimeout;
                                                if (dev.snmpRetries != 0)
                                                    retries = dev.snmpRetries;

                                                _DevManager.getDeviceStatus_V2(task.taskId, dev.method, prt.manufacturer, prt.ipAddress, prt.snmpPort, timeout, retries, !prt.colorSupport,
                                                                                    devMgrStatusResult);
                                            }
                                            if (cc == DefaultValues.ErrorCodes.OK)
                                                return;
                                        }
                                        else
                                            cc = DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
                                    }
                                    else
                                        return;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                        break;

                        case "ADD_PRINTER":
                            {
                                argsAddPrinter inst = null;
                                inst = JsonConvert.DeserializeObject<argsAddPrinter>(task.args);
                                // A null args object throws here, and the catch answers EXCEPTION.
                                PrinterInfo prt = PrinterInfoUtils.GetPrinterInfobyUri(inst.printerId, 0);
                                if (prt != null)
                                {
                                    // doAddPrinter answers the task itself, either from the
                                    // installer's completion handler or from its own checks, so
                                    // this branch returns without responding.
                                    doAddPrinter(inst.printerId, task);
                                    return;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
                            }
                        break;

                        case "DISCOVER_ENVIRONMENT":
                            // The probe reports progress and its final result through the two
                            // callbacks, which queue DeviceDiscoverProgress and
                            // DeviceDiscoverResult events.
                            _Probe.probeMain(task.taskId, _DevManager, this.DeviceDiscoverProgress, this.DeviceDiscoverResult);
                            return;
                        default:
                            SimpleLog.Log.Error("TaskManager: doTask Error (default), cmd: {0}, args: {1}", task.command, task.args);
                            cc = DefaultValues.ErrorCodes.UNKNOWN_TASK;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions, including failures to deserialize args, end the task with
                    // EXCEPTION; the raw args are written to the log.
                    SimpleLog.Log.Error("TaskManager: handleConfigDone Exception cmd: {0}, args: {1}, ex: {2}", task.command, task.args, e.Message);
                    cc = DefaultValues.ErrorCodes.EXCEPTION;
                }
                // Reached by every branch that did not return: the code in cc is posted and the
                // task moves to delete.
                sendTaskResponse(task, cc, null);
                task.state = taskState.delete;
                task.deleteTime = System.DateTime.Now;
            }
            else
                SimpleLog.Log.Error("TaskManager: handleConfigDone No task, ID: {0}", taskID);

        }
        /// <summary>
        /// Starts one task by its command. Commands that finish synchronously set cc, and possibly
        /// resp, and fall through to the common tail, which posts the result and moves the task to
        /// delete. Commands that hand work to another component return early and are answered later
        /// by a queued result event; commands that need a fresh printer list ask ConfigSync and
        /// continue in handleConfigDone. Every path returns true, so the return value does not
        /// report success; cc does.
        /// </summary>
        private bool doTask(serverTask task)
        {
            DefaultValues.ErrorCodes cc = DefaultValues.ErrorCodes.OK;
            string resp = string.Empty;

            // Both command and args must be non-empty, even for commands that ignore args such as
            // PROXY_STOP; otherwise the task ends with UNKNOWN_PARAMETERS.
            if (!string.IsNullOrEmpty(task.command) && !string.IsNullOrEmpty(task.args))
            {
                try
                {
                    switch (task.command)
                    {
                        case "PROXY_START":
                            {
                                argsStartProxy strt = null;
                                strt = JsonConvert.DeserializeObject<argsStartProxy>(task.args);
                                if (strt != null)
                                {
                                    cc = _Proxy.startProxy(strt.proxyEndpoint, task.taskId, proxyResult);
                                    if (cc == DefaultValues.ErrorCodes.OK)
                                        return true;        // Wait for Proxy response before sending result

                                    // INVALID_STATE is retried once: the proxy is stopped, the
                                    // thread waits five seconds and the start is repeated. The
                                    // wait blocks the TaskManager thread, so no other events are
                                    // handled meanwhile. Any other failure code is sent as the
                                    // task result.
                                    if (cc == DefaultValues.ErrorCodes.INVALID_STATE)
                                    {
                                        _Proxy.stopProxy();
                                        Thread.Sleep(5000);
                                        cc = _Proxy.startProxy(strt.proxyEndpoint, task.taskId, proxyResult);
                                        if (cc == DefaultValues.ErrorCodes.OK)
                                            return true;        // Wait for Proxy response before sending result
                                    }
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        case "PROXY_STOP":
                            cc = _Proxy.stopProxy();
                            break;
                     
                        case "NETWORK_CHANGED":
                            {
                                argsNetworkChanged net = null;
                                net = JsonConvert.DeserializeObject<argsNetworkChanged>(task.args);
                                if (net != null)
                                    cc = _WSmanager.setNetwork(net.networkId, net.onTenantNetwork);
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        // The job manager returns its result code synchronously, so the task is
                        // answered in the common tail.
                        case "RELEASE_PRINT_JOB":
                            {
                                argsReleaseJob rel = null;
                                rel = JsonConvert.DeserializeObject<argsReleaseJob>(task.args);
                                if (rel != null)
                                    cc = _JobManager.JobRelease(rel.printJobId, rel.printerId);
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;  
                            }
                            break;

                        case "DELETE_PRINT_JOB":
                            {
                                argsDeleteJob del = new argsDeleteJob();
                                del = JsonConvert.DeserializeObject<argsDeleteJob>(task.args);
                                if (del != null)
                                    cc = _JobManager.JobDelete(del.printJobId);
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        // If the printer is not known locally, the printer list is refreshed and
                        // handleConfigDone retries the lookup for this task. Either way the answer
                        // comes later from an event.
                        case "GET_DEVICE_INFO":
                            {
                                argsGetDeviceInfo info = null;
                                info = JsonConvert.DeserializeObject<argsGetDeviceInfo>(task.args);
                                if (info != null)
                                {
                                    int timeout = 2000;
                                    int retries = 1;

                                    if (info.snmpTimeout != 0)
                                        timeout = info.snmpTimeout;
                                    if (info.snmpRetries != 0)
                                        retries = info.snmpRetries;

                                    PrinterInfo prt = PrinterInfoUtils.GetPrinterInfobyUri(info.printerId, 0);
                                    if (prt != null)
                                        _DevManager.getDeviceStatus(task.taskId, timeout, retries, prt.ipAddress, prt.snmpPort, info.oids, devMgrStatusResult);
                                    else
                                        _ConfigSync.getPrinterList(task.taskId, configDone);
                                    return true;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        case "GET_DEVICE_STATUS":
                            {
                                argsGetDeviceStatus dev = null;
                                dev = JsonConvert.DeserializeObject<argsGetDeviceStatus>(task.args);
                                if (dev != null)
                                {
                                    // The default timeout of 2000 and one retry are kept when the
                                    // args omit the values or send 0.
                                    int timeout = 2000;
                                    int retries = 1;

                                    if (dev.snmpTimeout != 0)
                                        timeout = dev.snmpTimeout;
                                    if (dev.snmpRetries != 0)
                                        retries = dev.snmpRetries;

                                    int printPort;
                                    int port;
                                    // The address may carry ports. The returned host and the
                                    // second out value are used for the SNMP query; the first out
                                    // value is not used here.
                                    string printerName = NetworkAddress.parseIPWithPorts(dev.ipAddress, out printPort, out port);

                                    _DevManager.getDeviceStatus(task.taskId, timeout, retries, printerName, port, dev.oids, devMgrStatusResult);
                                    return true;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        case "GET_DEVICE_STATUS_V2":
                            {
                                argsGetDeviceStatus_V2 dev = null;
                                dev = JsonConvert.DeserializeObject<argsGetDeviceStatus_V2>(task.args);
                                if (dev != null)
                                {
                                    if (!string.IsNullOrEmpty(dev.ipAddress))
                                        dev.ipAddress = dev.ipAddress.Replace('/', '\\');       // Handle "wrong" hostnames with // instead of \\

                                    // Defaults apply when neither the printer record nor the
                                    // address supplies a value: the configured print and SNMP
                                    // ports, one retry, no vendor, colour, and the network type.
                                    int printPort = DefaultValues.printPort;
                                    int port = DefaultValues.snmpPort;
                                    int retries = 1;
                                    string printerIP = string.Empty;
                                    string vendor = string.Empty;
                                    bool mono = false;
                                    printerType pt = printerType.NETWORK;
                                    PrinterInfo prt = null;

                                    // Target resolution. A known printerId wins and supplies the
                                    // address, vendor, mono flag, SNMP port and type. An unknown
                                    // printerId falls back to ipAddress if one is given; otherwise
                                    // the printer list is refreshed and the task continues in
                                    // handleConfigDone. Without a printerId, only ipAddress is
                                    // used. Addresses classified as network printers are split
                                    // into host and ports, and other types are used as given.
                                    if (!string.IsNullOrEmpty(dev.printerId))
                                    {
                                        prt = PrinterInfoUtils.GetPrinterInfobyUri(dev.printerId, 0);
                                        if (prt != null)
                                        {
                                            printerIP = prt.ipAddress;
                                            vendor = prt.manufacturer;
                                            mono = !prt.colorSupport;
                                            port = prt.snmpPort;
                                            pt = prt.type;
                                        }
                                        else
                                        { 
                                            if (!string.IsNullOrEmpty(dev.ipAddress))
                                            {
                                                pt = PrinterInfoUtils.getPrinterType(dev.ipAddress);
                                                if (pt == printerType.NETWORK)
                                                    printerIP = NetworkAddress.parseIPWithPorts(dev.ipAddress, out printPort, out port);
                                                else
                                                    printerIP = dev.ipAddress;
                                            }
                                            else
                                            {
                                                _ConfigSync.getPrinterList(task.taskId, configDone);
                                                return true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(dev.ipAddress))
                                        {
                                            pt = PrinterInfoUtils.getPrinterType(dev.ipAddress);
                                            if (pt == printerType.NETWORK)
                                                printerIP = NetworkAddress.parseIPWithPorts(dev.ipAddress, out printPort, out port);
                                            else
                                                printerIP = dev.ipAddress;
                                        }
                                    }

                                    // An empty printerIP, for example when both printerId and
                                    // ipAddress are missing, ends the task with
                                    // UNKNOWN_PARAMETERS. A non-OK result from the virtual path
                                    // ends the same way.
                                    if (!string.IsNullOrEmpty(printerIP))
                                    {
                                        if (pt == printerType.VIRTUAL)
                                        {
                                            cc = doVirtualDeviceStatus_V2(task.taskId, dev.method, vendor, printerIP);
                                        }
                                        else
                                        {
                                            int timeout = 2000;
                                            if (dev.snmpTimeout != 0)
                                                timeout = dev.snmpTimeout;
                                            if (dev.snmpRetries != 0)
                                                retries = dev.snmpRetries;

                                            _DevManager.getDeviceStatus_V2(task.taskId, dev.method, vendor, printerIP, port, timeout, retries, mono, devMgrStatusResult);
                                        }
                                        if (cc == DefaultValues.ErrorCodes.OK)
                                            return true;
                                    }
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        case "GET_DEVICE_MIB_WALK":
                            {
                                argsGetDeviceMibWalk walk = null;
                                walk = JsonConvert.DeserializeObject<argsGetDeviceMibWalk>(task.args);
                                if (walk != null)
                                {
                                    int timeout = 2000;
                                    // A MIB walk defaults to 10 retries, unlike the status
                                    // queries, which default to one.
                                    int retries = 10;

                                    if (walk.snmpTimeout != 0)
                                        timeout = walk.snmpTimeout;
                                    if (walk.snmpRetries != 0)
                                        retries = walk.snmpRetries;

                                    int printPort;
                                    int port;
                                    string printerName = NetworkAddress.parseIPWithPorts(walk.ipAddress, out printPort, out port);

                                    _DevManager.doDeviceMIBWalk(task.taskId, timeout, retries, walk.startOid, printerName, port, devMgrMIBWalkResult);
                                    return true;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        case "PRINT_SERVER_DOC":
                            {
                                argsPrintServerDoc pServ = null;
                                pServ = JsonConvert.DeserializeObject<argsPrintServerDoc>(task.args);
                                if (pServ != null)
                                {
                                    // The printer is checked before the job manager is called. The
                                    // task is answered OK as soon as printServerDoc returns, with
                                    // no result from it.
                                    if (PrinterInfoUtils.GetPrinterInfo(pServ.printerId, 0) != null)
                                    {
                                        _JobManager.printServerDoc(pServ.printerId, pServ.jobURL, pServ.jobTrkId);
                                        cc = DefaultValues.ErrorCodes.OK;
                                    }
                                    else
                                        cc = DefaultValues.ErrorCodes.PRINTER_NOT_FOUND;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                                break;
                            }

                        case "LDAP_AUTHENTICATE":
                            {
                                argsLDAPAuth auth = null;
                                auth = JsonConvert.DeserializeObject<argsLDAPAuth>(task.args);
                                if (auth != null)
                                {
                                    // The result arrives through LDAPMgrStatusResult and is posted
                                    // as JSON by sendMgrInfoResponse.
                                    _LDAPManager.LoginGetInfo(task.taskId, auth.serverMethod, auth.serverName, auth.serverPort, auth.userName, auth.password, 
                                                                auth.attributes, LDAPMgrStatusResult);
                                    return true;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
                            }
                            break;

                        // Discovery first refreshes the printer list; handleConfigDone then starts
                        // the probe.
                        case "DISCOVER_ENVIRONMENT":
                            _ConfigSync.getPrinterList(task.taskId, configDone);
                            return true;

                        // Answers directly with the statistics JSON and returns, skipping the
                        // common tail because sendResponse has already moved the task to delete.
                        case "GET_DIAGNOSTICS":
                            {
                                string json = StatMgr.getStatData();
                                sendResponse(task.taskId, DefaultValues.ErrorCodes.OK, json);
                            }
                            return true;


                        // doUploadLogs only starts a background worker, so the task is answered OK
                        // at once and the outcome of the upload is only logged. A null args object
                        // throws and ends the task with EXCEPTION.
                        case "UPLOAD_LOGS":
                            {
                                argsUploadLogs inst = null;
                                inst = JsonConvert.DeserializeObject<argsUploadLogs>(task.args);
                                doUploadLogs(inst.uploadEndpoint);
                                break;
                            }

                        // The zip is built on this thread and its content becomes the response
                        // body. An empty result gives an OK response without a body.
                        case "UPLOAD_LOGS_DIRECT":
                            resp = doUploadLogsDirect();
                            break;

                        // Runs the upgrade manager's timer handler at once, with a null sender and
                        // null event args, then answers OK.
                        case "TEST_FOR_NEW_SW":
                            _UpgradeMgr.TimeEvent(null, null);
                            break;

                        // Answers with a JSON array of installed printer names, for example
                        // ["Office","Lab"].
                        case "GET_INSTALLED_PRINTERS":
                            {
                                List<string> list = new List<string>();
                                List <PrinterInfo> prts = PrinterInfoUtils.getInstalledPrinters();
                                foreach(PrinterInfo prt in prts)
                                {
                                    list.Add(prt.name);
                                }
                                resp = JsonConvert.SerializeObject(list);
                                break;
                            }

                        // Reuses the V2 args but always queries ipAddress directly on the
                        // configured SNMP port, with no vendor and the mono flag off. It does no
                        // printer lookup and no address parsing.
                        case "GET_PRINTER_PARAMETERS":
                            {
                                argsGetDeviceStatus_V2 dev = null;
                                dev = JsonConvert.DeserializeObject<argsGetDeviceStatus_V2>(task.args);
                                if (dev != null)
                                {
                                    int port = DefaultValues.snmpPort;
                                    int retries = 1;
                                    string vendor = string.Empty;
                                    bool mono = false;
                                    int timeout = 2000;
                                    if (dev.snmpTimeout != 0)
                                        timeout = dev.snmpTimeout;
                                    if (dev.snmpRetries != 0)
                                        retries = dev.snmpRetries;
                                    _DevManager.getDeviceStatus_V2(task.taskId, dev.method, vendor, dev.ipAddress, port, timeout, retries, mono, devMgrStatusResult);
                                    return true;
                                }
                                else
                                    cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;

                                break;
                            }

                        // Installation needs the printer list refreshed first; handleConfigDone
                        // then calls doAddPrinter.
                        case "ADD_PRINTER":
                            {
                                _ConfigSync.getPrinterList(task.taskId, configDone);
                                return true;
                            }
                        
                        default:
                            SimpleLog.Log.Error("TaskManager: doTask Error (default), cmd: {0}, args: {1}", task.command, task.args);
                            cc = DefaultValues.ErrorCodes.UNKNOWN_TASK;
                            break;
                    }
                }
                catch (Exception e)
                {
                    // For LDAP_AUTHENTICATE the args are logged as ***, since they contain the
                    // user name and password.
                    SimpleLog.Log.Error("TaskManager: doTask Exception cmd: {0}, args: {1}, ex: {2}", task.command,
                        task.command == "LDAP_AUTHENTICATE" ? "***" : task.args, e.Message);
                    cc = DefaultValues.ErrorCodes.EXCEPTION;
                }

            }
            else
            {
                SimpleLog.Log.Error("TaskManager: doTask Error, cmd: {0}, args: {1}", task.command, task.args);
                cc = DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            // resp is only filled by the commands that return content synchronously; all others
            // post without a body.
            if (string.IsNullOrEmpty(resp))
                sendTaskResponse(task, cc, null);
            else
                sendTaskResponse(task, cc, resp);

            // Stamps the answer time that the loop's sweep compares with deleteTm.
            task.state = taskState.delete;
            task.deleteTime = System.DateTime.Now;

            return true;
        }

        /// <summary>
        /// Status query for a virtual printer. It calls the printer's redirect test URL on a
        /// background worker and maps the outcome to the same kind of name to value result an SNMP
        /// query produces, reported through devMgrStatusResult. It returns UNKNOWN_PARAMETERS when
        /// no redirect URL can be built; otherwise it returns OK once the worker is started, and
        /// the task result comes later as an event.
        /// </summary>
        private ZalneRen.DefaultValues.ErrorCodes doVirtualDeviceStatus_V2 (string taskID, string method, string vendor, string ipAddress)
        {
            SimpleLog.Log.Info("taskManager(status_V2). Collecting {0} for printer {1}", method, ipAddress);

            string url = PrinterInfoUtils.buildRedirectUrl(ipAddress, "TEST");
            if (url == null)
                return ZalneRen.DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = false;
            worker.WorkerSupportsCancellation = false;

            worker.DoWork += new DoWorkEventHandler(
            delegate (object sender, DoWorkEventArgs eventArgs)
            {
                Dictionary<string, string> oids = new Dictionary<string, string>();

                eventArgs.Result = null;

                ServerComm.srvResponse srvMsg = ServerComm.srvComm(url, printURL: false, response: true, method: "GET", checkOnline: false);

                // method selects what is filled: USAGE leaves the dictionary empty, STATUS fills
                // status and errors, and DISCOVER fills identification values. Any other method
                // also leaves it empty.
                switch (method)
                {
                    case "USAGE":
                        break;

                    case "STATUS":
                        // Any non-empty reply sets status "3", and no reply sets "1"; the error
                        // value is "00" in both cases.
                        if (!string.IsNullOrEmpty(srvMsg.JSON))
                        {
                            oids[DeviceManagement.CollectData.PRINTER_STATUS.ToString()] = "3";
                            oids[DeviceManagement.CollectData.PRINTER_ERRORS.ToString()] = "00";
                            eventArgs.Result = oids;
                        }
                        else
                        {
                            oids[DeviceManagement.CollectData.PRINTER_STATUS.ToString()] = "1";
                            oids[DeviceManagement.CollectData.PRINTER_ERRORS.ToString()] = "00";
                            eventArgs.Result = oids;
                        }
                        break;

                    case "DISCOVER":
                        if (!string.IsNullOrEmpty(srvMsg.JSON))
                        {
                            PrinterInformation.PrinterRedirectTestRsp info = null;
                            // A reply that cannot be read here raises an exception inside DoWork,
                            // which the completion handler receives as e.Error.
                            info = JsonConvert.DeserializeObject<PrinterInformation.PrinterRedirectTestRsp>(srvMsg.JSON);
                            oids[DeviceManagement.CollectData.PRINTER_VENDOR.ToString()] = info.mfg;
                            oids[DeviceManagement.CollectData.PRINTER_MODEL.ToString()] = info.drvName;
                            oids[DeviceManagement.CollectData.DRIVER_NAME.ToString()] = info.drvName;
                            oids[DeviceManagement.CollectData.HWID.ToString()] = info.hwId;
                            // Adding "0" to the enum value uses its name, so the key reads
                            // PRINTER_PDL0.
                            oids[DeviceManagement.CollectData.PRINTER_PDL + "0"] = info.pdl != null ? info.pdl : "PCL5";       // Fake PDL if not present
                            oids[DeviceManagement.CollectData.PRINTER_LOCATION.ToString()] = string.Empty;
                            oids[DeviceManagement.CollectData.PRINTER_SERIALNO.ToString()] = string.Empty;
                            oids[DeviceManagement.CollectData.PRINTER_IEEE1284.ToString()] = string.Empty;
                            eventArgs.Result = oids;
                        }
                        else
                        {
                            eventArgs.Result = oids;
                        }
                        break;
                }
                // The dictionary is returned for every method, so an unhandled method yields an
                // empty result.
                eventArgs.Result = oids;
            });

            // Runs after DoWork. An exception gives EXCEPTION with no data. Otherwise the
            // dictionary is sent as OK when any value is non-empty and as UNKNOWN_PARAMETERS when
            // all are empty. Example: method USAGE, or DISCOVER with an empty reply, gives an
            // empty dictionary and so UNKNOWN_PARAMETERS.
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                delegate (object sender, RunWorkerCompletedEventArgs e)
                {
                    if (e.Error != null)
                    {
                        SimpleLog.Log.Error("TaskManager(status_V2). exited with an Exception", e.Error);
                        devMgrStatusResult(taskID, null, ZalneRen.DefaultValues.ErrorCodes.EXCEPTION);
                    }
                    else
                    {
                        if (e.Result != null)
                        {
                            Dictionary<string, string> oids = (Dictionary<string, string>)e.Result;
                            IEnumerable<KeyValuePair<string, string>> nonEmpty = oids.Where(o => (!string.IsNullOrEmpty(o.Value)));   // Remove empty values
                            if (nonEmpty.Count() == 0)
                                devMgrStatusResult(taskID, oids, DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS);
                            else
                                devMgrStatusResult(taskID, oids, ZalneRen.DefaultValues.ErrorCodes.OK);
                        }
                        else
                            devMgrStatusResult(taskID, null, ZalneRen.DefaultValues.ErrorCodes.DEVICE_NOT_FOUND);
                    }
                });

            worker.RunWorkerAsync();

            return ZalneRen.DefaultValues.ErrorCodes.OK;
        }
        /// <summary>
        /// Installs the printer with this ID unless an installed printer has the same signId. The
        /// installer reports completion through DoneMessage, whose handler answers the task; the
        /// early checks answer ALREADY_EXISTS or PRINTER_NOT_FOUND directly. Only the driver entry
        /// matching the current OS version is handed to the installer.
        /// </summary>
        private void doAddPrinter(string printerId, serverTask task)
        {
            // installPrinters is shared by the setup below and the DoneMessage handler, which
            // replaces it with the installer's reported array.
            Installer inst = new Installer(-1);
            PrinterDetails[] installPrinters = new PrinterDetails[1];
            // The first reported entry decides the answer: INSTALLED gives OK, any other status
            // gives INVALID_PARAMETERS, and an unreadable report gives EXCEPTION.
            inst.DoneMessage += (int handle, Installer.instAction action, string JSON) =>
            {
                installPrinters = JsonConvert.DeserializeObject<PrinterDetails[]>(JSON);
                if (installPrinters != null)
                {
                    if (installPrinters[0].status == PrinterInformation.PrinterStatus.INSTALLED)
                    {
                        this.sendResponse(task.taskId, DefaultValues.ErrorCodes.OK);
                    }
                    else
                    {
                        this.sendResponse(task.taskId, DefaultValues.ErrorCodes.INVALID_PARAMETERS);
                    }
                }
                else
                {
                    this.sendResponse(task.taskId, DefaultValues.ErrorCodes.EXCEPTION);
                }
            };

            PrinterInfo prt = PrinterInfoUtils.GetPrinterInfobyUri(printerId, 0);
            if (prt != null)
            {
                List<PrinterInfo> installed = PrinterInfoUtils.getInstalledPrinters();
                // Installed printers are matched by signId, not by name or ID.
                if (!installed.Exists(delegate (PrinterInfo p) { return p.signId == prt.signId; }))
                {
                    // Search and install driver for this OS version
                    string os = Win32Utils.GetOSVersion();
                    foreach (PrinterDriverInfo drv in prt.driverInfo)
                    {
                        if (drv.operatingSystem.Equals(os))
                        {
                            // The clone keeps the printer record unchanged while its copy is cut
                            // down to the single matching driver.
                            PrinterInfo install = (PrinterInfo)prt.Clone();
                            install.driverInfo.Clear();
                            install.driverInfo.Add(drv);
                            installPrinters[0] = new PrinterDetails(install, true);
                            break;
                        }
                    }
                    installPrinters[0].selected = true;
                    // The answer for this path comes from the DoneMessage handler set up above.
                    inst.BeginInstall(Installer.instAction.install, installPrinters);
                }
                else
                    sendResponse(task.taskId, DefaultValues.ErrorCodes.ALREADY_EXISTS);
            }
            else
                sendResponse(task.taskId, DefaultValues.ErrorCodes.PRINTER_NOT_FOUND);

        }
        /// <summary>
        /// Copies the log files matching pattern into one file in logdir, keeping only what follows
        /// the last line containing logMark. Files are read in descending name order, and the
        /// output takes the name of the first file. It returns the output path, or an empty string
        /// when no file matches or the search or copy fails.
        /// </summary>
        private string getLogContent(string logdir, string pattern, string logMark)
        {
            List<string> logFiles = new List<string>();
            try
            {
                // The search uses DefaultValues.LogPath; logdir is only the output folder.
                foreach (string file in Directory.GetFiles(DefaultValues.LogPath, pattern))
                {
                    logFiles.Add(file);
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("TaskUploadLogs: LogFile search failed.");
                SimpleLog.Log.Debug("TaskUploadLogs: Exception", e);
                return string.Empty;
            }

            if (logFiles.Count == 0)
                return string.Empty;

            logFiles.Sort();
            logFiles.Reverse();

            string tmpFile = Path.Combine(logdir, Path.GetFileName(logFiles[0]));
            int lines = 0;
            try
            {
                StreamWriter writer = null;
                foreach (string file in logFiles)
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The writer is opened only when a line arrives and is re-created
                            // after each mark. StreamWriter on a path overwrites the file, so each
                            // reopening discards everything written before. Example: lines L1,
                            // MARK, L2, L3 leave L2 and L3 in the file, with lines equal to 2.
                            if (writer == null)
                                writer = new StreamWriter(tmpFile);

                            writer.WriteLine(line);
                            lines++;

                            // Keep only the content after the last upload mark
                            if (line.Contains(logMark))
                            {
                                writer.Close();
                                writer = null;
                                lines = 0;
                            }
                        }
                    }
                }
                // If the mark was the last line read, the writer is already closed and the file
                // keeps the segment that ends with the mark.
                if (writer != null)
                    writer.Close();

                SimpleLog.Log.Debug("TaskUploadLog: Temp file {0} contains {1} lines", tmpFile, lines);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("TaskUploadLog: Error creating / updating temp file", e);
                tmpFile = string.Empty;
            }
            return tmpFile;
        }
        /// <summary>
        /// Writes each temp file into a deflate zip at the given path under its file name. The
        /// first file that cannot be added stops the loop and makes the result false, as does any
        /// failure opening the zip.
        /// </summary>
        private bool updateZipLog(string zip, List<string> tmpFiles)
        {
            bool ok = true;
            try
            {
                using (FileStream fs = File.OpenWrite(zip))
                {
                    using (IWriter writer = WriterFactory.Open(fs, ArchiveType.Zip, CompressionType.Deflate))
                    {
                        foreach (string file in tmpFiles)
                        {
                            try
                            {
                                writer.Write(Path.GetFileName(file), file);
                            }
                            catch (Exception)
                            {
                                SimpleLog.Log.Debug("TaskUploadLogs: Zip Writer failed for {0}.", file);
                                ok = false;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Debug("TaskUploadLogs: Zip Writer failed.");
                SimpleLog.Log.Debug("TaskUploadLogs: Exception", e);
                ok = false;
            }
            return ok;
        }
        /// <summary>
        /// Builds the upload zip. It first hands the mark to all clients and rotates the service
        /// log with it. It then extracts the content after the previous mark from the service log
        /// and from each client session's logs, and zips those extracts in a temp folder. It
        /// returns the zip path, or null when zipping fails.
        /// </summary>
        private string makeLogZip()
        {
            String loopMark = "****************** logs uploaded *******************";
            // This mark string is the logMark that getLogContent searches for, both now and on the
            // next upload.
            _SendMessage (CompCommServer.ALLClients, (int)UICommunication.UIComm.UItasks.SwapLogFiles, Encoding.UTF8.GetBytes(loopMark));
            SimpleLog.Log.Rotate(loopMark);

            string tmpDir = Path.Combine(Path.GetTempPath(), "Torrario-Logs");
            Directory.CreateDirectory(tmpDir);
            // Path.GetTempFileName creates an empty file in the system temp folder; only its
            // unique name is reused for the zip inside tmpDir.
            string zipLog = Path.Combine(tmpDir, Path.GetFileName(Path.GetTempFileName()));

            List<string> tmpFiles = new List<string>();
            // Do Service Log first
            string f = getLogContent (tmpDir, "DorbeDex.?.log", loopMark);
            if (!string.IsNullOrEmpty(f))   
                tmpFiles.Add(f);

            // Do Client Logs (get filenames)
            List<string> allFiles = new List<string>(); ;
            foreach (string file in Directory.GetFiles(DefaultValues.LogPath, "BelneZa*.?.log"))
            {
                allFiles.Add(file);
            }
            allFiles.Sort();

            string sessionFile = string.Empty;
            // Client logs are grouped by the part of the name before the first ".1"; names without
            // it start no group. sessionFile remembers the last group, so consecutive sorted names
            // of the same group are collected once. Example: s1.1.log followed by s1.2.log reads
            // group s1 once, through the pattern s1.?.log.
            foreach (string file in allFiles)
            {
                string name = Path.GetFileName(file);
                int index = name.IndexOf(".1", 0);
                if (index != -1)
                {
                    string sName = name.Substring(0, index);
                    if (!sessionFile.Equals(sName))
                    {
                        f = getLogContent(tmpDir, sName + ".?.log", loopMark);
                        if (!string.IsNullOrEmpty(f))
                            tmpFiles.Add(f);
                        sessionFile = sName;
                    }
                }
            }

            if (!updateZipLog(zipLog, tmpFiles))
            {

                SimpleLog.Log.Error("TaskUploadLog: Error creating / updating ZIP file");
                return null;
            }

            return zipLog;
        }
        /// <summary>
        /// Builds the zip and posts it as multipart form data to logURL on a background worker, so
        /// the TaskManager thread is not held by the upload. Failures are only logged; doTask has
        /// already answered the task.
        /// </summary>
        private void doUploadLogs (string logURL)
        {
            // Create work thread for log upload
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = false;
            worker.WorkerSupportsCancellation = false;

            worker.DoWork += new DoWorkEventHandler(
            delegate (object sender, DoWorkEventArgs eventArgs)
            {
                string zipLog = makeLogZip();
                if (string.IsNullOrEmpty (zipLog))
                    return;

                // Json.NET writes the DateTime as a quoted ISO 8601 string; the quotes are
                // stripped so it is sent as a plain form value.
                string clientLocalTime = JsonConvert.SerializeObject(DateTime.Now).Replace("\"", "");
                Dictionary<string, object> form = new Dictionary<string, object>
                {
                    { "clientLocalTime", clientLocalTime },
                    { "file", new ServerComm.FormFile { Name = "file", ContentType = "binary", FilePath =  zipLog } }
                };

                try
                {
                    ServerComm.srvResponse res = ServerComm.srvCommMultiPart(logURL, traceActive: false, content: form);
                    if (res.JSON == null)
                        SimpleLog.Log.Debug("TaskUploadLogs: Upload of logs failed.");
                }
                catch (Exception e)
                {
                    SimpleLog.Log.Error("TaskUploadLogs: Upload of logs failed.");
                    SimpleLog.Log.Error("TaskUploadLogs: Exception", e);
                }
            });
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Synchronous variant: reads the whole zip and returns it as a JSON string for the task's
        /// done body. It returns an empty string when no zip was built or the zip is empty.
        /// </summary>
        private string doUploadLogsDirect ()
        {
            string ret = string.Empty;

            string zipLog = makeLogZip();
            if (!string.IsNullOrEmpty(zipLog))        // Zip File  exists
            {
                byte[] data = null;
                using (FileStream fs = new FileStream(zipLog, FileMode.Open))
                {
                    data = new byte[fs.Length];
                    fs.Read(data, 0, (int)fs.Length);
                }

                if (data.Count() > 0)
                {
                    ret = JsonConvert.SerializeObject(data);    // byte[] serialized as base64
                }
            }
            return ret;
        }

        /// <summary>
        /// Serializes the walk results keyed by OID and posts them as the task result. If
        /// serialization or posting throws, only the error is logged and the task is not moved to
        /// delete.
        /// </summary>
        private void uploadMibWalk(string taskId, DefaultValues.ErrorCodes cc, Dictionary<string, snmpData> result)
        {
            string rspContent = string.Empty;
            try
            {
                rspContent = JsonConvert.SerializeObject(result);
                sendResponse(taskId, cc, rspContent);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("TaskManager: mibWalk result, ex: {0}", e.Message);
            }
        }

        /// <summary>
        /// Called by the listen server on connect and disconnect; it only logs and returns true.
        /// </summary>
        public static bool proxyConnectionEvent(int handle, bool connected)
        {
            if (connected)
                SimpleLog.Log.Info("TaskManager[{0}]: client connected", handle);
            else
                SimpleLog.Log.Info("TaskManager[{0}]: client disconnected", handle);

            return true;
        }
        /// <summary>
        /// Called by the listen server for each received message, outside the loop thread. The
        /// payload is UTF-8 text holding base64: it is decoded to bytes and read again as UTF-8 to
        /// get the task JSON, which is queued as a ProxyTask. A payload that is not valid base64
        /// throws before anything is queued. The cmd value is only logged.
        /// </summary>
        public bool proxyData(int handle, int cmd, byte[] data)
        { 
            SimpleLog.Log.Debug("TaskManager[{0}]: Received msg {1}, data {2}", handle, cmd, data != null ? data.Length : 0);
            if (data != null)
            {
                byte[] base64EncodedBytes = Convert.FromBase64String(Encoding.UTF8.GetString(data));    // Proxy base64 encodes the Task Package content

                EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.ProxyTask, Encoding.UTF8.GetString(base64EncodedBytes)));
                StatMgr.setProxyTask();
            }
            return true;
        }
        /// <summary>
        /// Timer handler, raised on a thread pool thread. It queues a Timeout only when none is
        /// waiting, so ticks that arrive while a poll is queued or running are dropped instead of
        /// piling up.
        /// </summary>
        public void TimeEvent (Object source, ElapsedEventArgs e)
        {
            if (!timeoutActive)
            {
                timeoutActive = true;
                EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.Timeout, string.Empty));
            }
        }
        /// <summary>
        /// This and the following callbacks are handed to other components and may be called on
        /// their threads. Each one only wraps its arguments in a TaskEvent for the loop and returns
        /// true.
        /// </summary>
        public bool proxyResult(string taskID, DefaultValues.ErrorCodes cc)
        {
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.ProxyResult, string.Empty, taskID, cc));
            return true;
        }
        public bool devMgrStatusResult(string taskID, Dictionary<string, string> OIDs, DefaultValues.ErrorCodes cc)
        {
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.DevMgrStatusResult, string.Empty, taskID, cc, OIDs));
            return true;
        }
        public bool devMgrMIBWalkResult(string taskID, Dictionary<string, snmpData> OIDs, DefaultValues.ErrorCodes cc)
        {
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.DevMgrMIBWalkResult, string.Empty, taskID, cc, null, OIDs));
            return true;
        }
        /// <summary>
        /// Queued with the DevMgrStatusResult ID; the loop handles that ID with
        /// sendMgrInfoResponse, so the result is posted the same way as a device status.
        /// </summary>
        public bool LDAPMgrStatusResult (string taskID, DefaultValues.ErrorCodes cc, Dictionary<string,string> result)
        {
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.DevMgrStatusResult, string.Empty, taskID, cc, result));
            return true;
        }
        public bool DeviceDiscoverResult(string taskID, DefaultValues.ErrorCodes cc, string result)
        {
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.DeviceDiscoverResult, result, taskID, cc));
            return true;
        }
        /// <summary>
        /// Builds the progress body by hand. Example: type SNMP, current 3 and max 10 give {
        /// "target": 10, "current": 3, "subject": "SNMP"}.
        /// </summary>
        public bool DeviceDiscoverProgress(string taskID, string type, int current, int max)
        {
            string progress = "{ \"target\": " + max +", \"current\": " + current + ", \"subject\": \"" + type + "\"}";
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.DeviceDiscoverProgress, progress, taskID));
            return true;
        }
        /// <summary>
        /// Signals that ConfigSync finished refreshing the printer list for this task;
        /// handleConfigDone handles the event on the loop thread.
        /// </summary>
        public bool configDone(string taskID)
        {
            EvtQ.EnqEvent(new TaskEvent(TaskEvent.TaskEventID.configDone, string.Empty, taskID));
            return true;
        }
        /// <summary>
        /// Creates and starts the named TaskManager thread; the listen server and the timer are set
        /// up on that thread.
        /// </summary>
        public void Start()
        {
            SimpleLog.Log.Info("Starting Task Manager");

            TaskManagerThread = new Thread(TaskManagerRun)
            {
                Name = "TaskManager Thread"
            };

            TaskManagerThread.Start();
        }

        /// <summary>
        /// Clears running before disposing the queue, so the loop leaves when its dequeue next
        /// returns. The thread itself then stops the timer and the listen server.
        /// </summary>
        public void Stop()
        {
            SimpleLog.Log.Info("Stopping Task Manager");

            running = false;
            EvtQ.Dispose(true);
        }
    }
}
