/*
 * Relays proxy payloads from a server WebSocket to workstation endpoints. A single manager thread
 * drains a queue of ProxyEvents. startProxy and stopProxy queue Connect and Disconnect, socket
 * messages arrive as DataFromServer, worker threads report Error, and a two-minute timer queues
 * Timeout. Each parsed task is routed by workstation id to a proxyWS that owns its own queue and a
 * ClientTask thread; that thread connects to the first reachable address, sends each payload and
 * reports completion to the server. Failed or idle workers are marked not running, after which the
 * manager reports their pending tasks as failed and drops them from proxyClients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using WebSocket4Net;
using WSProperties;
using Newtonsoft.Json;
using InstallerUtils;
using StatisticalManager;
using System.Net;

namespace ProxyConnection{
    public class Proxy
    {
        /// <summary>
        /// One unit of work for the manager loop. Which fields matter depends on eventID: Uri,
        /// taskID and taskCallBack for Connect, msg for DataFromServer, and wsID for Error.
        /// </summary>
        public class ProxyEvent
        {
            public enum ProxyEventID {
                Connect = 1,
                Disconnect = 2,
                DataFromServer = 3,
                Error = 4,
                Timeout = 5,
            };
            public ProxyEventID eventID { get; set; }
            public string wsID { get; set; }
            public string Uri { get; set; }
            public string msg { get; set; }
            public string taskID { get; set; }
            public Func<string, ZalneRen.DefaultValues.ErrorCodes, bool> taskCallBack;

            public ProxyEvent(ProxyEventID _event, string _ws, string _Uri, string _msg, string _taskId = null, Func<string, ZalneRen.DefaultValues.ErrorCodes, bool> _taskCB = null) {
                eventID = _event;
                wsID = _ws;
                msg = _msg;
                Uri = _Uri;
                taskID = _taskId;
                taskCallBack = _taskCB;
            }
        }
        /// <summary>
        /// Per-workstation delivery state shared between the manager thread and that workstation's
        /// ClientTask thread; setting running to false tells the worker to stop and marks the entry
        /// for removal.
        /// </summary>
        private class proxyWS {
            public string wsID;
            public List<string> wsIPs { get; set; }
            public int port { get; set; }
            public bool running { get; set; }
            public DateTime lastAccess { get; set; }

            public EventQueue<proxyTask> EvtQ;

            public proxyWS(string _ID, List<string> _wsIPs, string _port){
                wsID = _ID;
                wsIPs = _wsIPs;
                
                // An empty port falls back to the default task management port; a non-numeric one
                // such as "abc" leaves TryParse's output, and so port, at 0.
                if (String.IsNullOrEmpty(_port)) {
                    port = ZalneRen.DefaultValues.taskManagementPort;
                } else {
                    Int32.TryParse(_port, out int _pport);
                    port = _pport;
                }
                EvtQ = new EventQueue<proxyTask>();
                running = true;
            }
        }
        private WebSocket4Net.WebSocket webSocketClient = null;
        private WebSocketVersion m_Version = WebSocketVersion.Rfc6455;

        protected AutoResetEvent m_MessageReceiveEvent = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by proxyOpened and proxyClosed so that proxyConnect and proxyDisconnect can
        /// wait for the socket's asynchronous open and close.
        /// </summary>
        protected AutoResetEvent m_OpenedEvent = new AutoResetEvent(false);
        protected AutoResetEvent m_CloseEvent = new AutoResetEvent(false);

        private Thread ProxyManagerThread;
        private bool running = false;
        /// <summary>
        /// Set by TimeEvent and cleared by the manager after it handles Timeout, so at most one
        /// Timeout event waits in the queue at a time.
        /// </summary>
        private bool timeoutActive = false;

        /// <summary>
        /// Used by the manager thread in proxyData, proxyError and proxyTimeout; proxyTimeout
        /// replaces the list with a filtered copy.
        /// </summary>
        List<proxyWS> proxyClients = new List<proxyWS>();
        private EventQueue<ProxyEvent> EvtQ = new EventQueue<ProxyEvent>();
        /// <summary>
        /// Written by proxyConnect, proxyDisconnect and proxyClosed; startProxy and stopProxy read
        /// it to decide whether to queue a request.
        /// </summary>
        private bool connected = false;
        WSManager WSChange = null;

        public Proxy(WSManager _WSChange) {
            WSChange = _WSChange;
        }

        private void proxyManagerRun() {
            SimpleLog.Log.Info("ProxyManager running");
            SimpleLog.Log.SetLogExtended(false);
            StatMgr.setProxy(false, String.Empty);

            // 2 * 60000 ms gives a Timeout request every two minutes; Elapsed is raised on a pool
            // thread, so TimeEvent only queues the work.
            System.Timers.Timer TimeEvt = new System.Timers.Timer();
            TimeEvt.Elapsed += new ElapsedEventHandler(TimeEvent);
            TimeEvt.Interval = 2 * 60000;
            TimeEvt.Start();

            running = true;
            do {
                try {
                    var proxyEvent = EvtQ.DeqEvent();
                    // A null dequeue just re-tests running, which is how Stop ends the loop.
                    if (proxyEvent == null) {
                        continue;
                    }
                    SimpleLog.Log.Info("ProxyManager[{0}]: Event {1}", EvtQ.EventCount(), proxyEvent.eventID);

                    switch ((proxyEvent.eventID)) {
                        case ProxyEvent.ProxyEventID.Connect:
                            // Any exception from proxyConnect is reported as CONNECTION_FAILED;
                            // the callback, when given, receives the result of every Connect
                            // attempt and is the only way startProxy's caller learns the real
                            // outcome.
                            ZalneRen.DefaultValues.ErrorCodes error;
                            try {
                                error = proxyConnect(proxyEvent);
                            } catch (Exception ex) {
                                SimpleLog.Log.Error("Proxy: Exception when connecting", ex);
                                error = ZalneRen.DefaultValues.ErrorCodes.CONNECTION_FAILED;
                            }
                            if (proxyEvent.taskCallBack != null) {
                                proxyEvent.taskCallBack(proxyEvent.taskID, error);
                            }
                            break;
                        case ProxyEvent.ProxyEventID.Disconnect:
                            proxyDisconnect();
                            break;
                        case ProxyEvent.ProxyEventID.DataFromServer:
                            proxyData(proxyEvent.msg);
                            break;
                        case ProxyEvent.ProxyEventID.Error:
                            proxyError(proxyEvent.wsID);
                            break;
                        case ProxyEvent.ProxyEventID.Timeout:
                            proxyTimeout();
                            // Cleared only after the sweep, so TimeEvent can queue the next one.
                            timeoutActive = false;
                            break;
                    }
                } catch (Exception e) {
                    SimpleLog.Log.Error("ProxyManager: Exception in Run", e);
                }
            } while (running);
            TimeEvt.Elapsed -= new ElapsedEventHandler(TimeEvent);
            TimeEvt.Stop();

            SimpleLog.Log.Info("ProxyManager stopped");
        }

        private ZalneRen.DefaultValues.ErrorCodes proxyConnect(ProxyEvent evt) {
            // Certificate validation stays on, and a ping is sent every 60 seconds.
            webSocketClient = new WebSocket4Net.WebSocket(evt.Uri, "", m_Version);
            webSocketClient.Security.AllowUnstrustedCertificate = false;
            webSocketClient.AutoSendPingInterval = 60;
            webSocketClient.EnableAutoSendPing = true; // true
            webSocketClient.Opened += new EventHandler(proxyOpened);
            webSocketClient.Closed += new EventHandler(proxyClosed);
            webSocketClient.MessageReceived += new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(proxyMessageReceived);
                     
            // Both signals are reset before Open so a stale Set from an earlier session cannot
            // satisfy the waits below.
            m_OpenedEvent.Reset();
            m_CloseEvent.Reset();
            webSocketClient.Open();

            bool retVal = m_OpenedEvent.WaitOne(10 * 1000);
            if(retVal == false) {
                SimpleLog.Log.Debug("Proxy: Failed to open session ontime, endpoint: {0}", evt.Uri);
                // Handlers are detached before Close so proxyClosed does not run for a session
                // that never counted as connected.
                webSocketClient.Opened -= new EventHandler(proxyOpened);
                webSocketClient.Closed -= new EventHandler(proxyClosed);
                webSocketClient.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(proxyMessageReceived);
                webSocketClient.Close();

                webSocketClient.Dispose();
                return ZalneRen.DefaultValues.ErrorCodes.CONNECTION_FAILED;
            }
            // Opened may have fired while the socket is no longer open; that case is reported as
            // INVALID_STATE rather than CONNECTION_FAILED.
            if (webSocketClient.State != WebSocketState.Open) {
                SimpleLog.Log.Debug("Proxy: Connection state not correct, endpoint: {0}", evt.Uri);
                webSocketClient.Opened -= new EventHandler(proxyOpened);
                webSocketClient.Closed -= new EventHandler(proxyClosed);
                webSocketClient.MessageReceived -= new EventHandler<WebSocket4Net.MessageReceivedEventArgs>(proxyMessageReceived);
                webSocketClient.Close();

                webSocketClient.Dispose();
                return ZalneRen.DefaultValues.ErrorCodes.INVALID_STATE;
            }
            // Only here does the proxy count as connected: extended logging, statistics and the
            // WSManager are switched on together.
            SimpleLog.Log.SetLogExtended(true);
            StatMgr.setProxy(true, evt.Uri);
            connected = true;
            WSChange.proxyState(connected);
            SimpleLog.Log.Info("Proxy: Connection ready, endPoint: {0}", evt.Uri);
            return ZalneRen.DefaultValues.ErrorCodes.OK; 
        }
        private bool proxyDisconnect() {
            webSocketClient.Close();
            // proxyClosed signals m_CloseEvent; after 5 s the socket is disposed and state cleared
            // anyway, so a Disconnect always ends in the disconnected state.
            bool retVal = m_CloseEvent.WaitOne(5 * 1000);
            if (retVal == false) {
                SimpleLog.Log.Debug("Proxy: Failed to close session ontime");
            }
            webSocketClient.Dispose();
            connected = false;
            WSChange.proxyState(connected);
            SimpleLog.Log.SetLogExtended(false);
            StatMgr.setProxy(false, String.Empty);

            return true;
        }

        /// <summary>
        /// Runs on the manager thread for each server message. It parses the message into a
        /// proxyTask, finds or creates the proxyWS for its workstation and queues the task there.
        /// When the message cannot be used, it reports a BadRequest to the server's error URL and
        /// returns false.
        /// </summary>
        public bool proxyData(string JSON) {
            bool newClient = false;
            bool error = false;
            proxyTask proxyT = null;
            try {
                proxyT = JsonConvert.DeserializeObject<proxyTask>(JSON);
            } catch (Exception e) {
                SimpleLog.Log.Error("Proxy: Server data Error: {0}", JSON);
                SimpleLog.Log.Error("Proxy: Server data Error Exception", e);
                error = true;
            }
            // Missing proxyRouting or payload already throw in JsonConvert because of
            // Required.Always; these checks also catch an empty payload and absent ipAddresses,
            // which ClientTask needs in order to connect.
            if((error == true) || (proxyT == null) || (String.IsNullOrEmpty(proxyT.payload)) || (proxyT.proxyRouting==null) || (proxyT.proxyRouting.ipAddresses == null)) {
                SimpleLog.Log.Error("Proxy: Server data Error: {0}", JSON);
                ServerCommunication.ServerComm.ErrorContent errorContent = new ServerCommunication.ServerComm.ErrorContent("ProxyService", HttpStatusCode.BadRequest, ZalneRen.DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS, "Not able to parse proxy content");
                ServerCommunication.ServerComm.srvComm(ZalneRen.DefaultValues.ErrorURL, true, false, String.Empty, errorContent.makeJSON(), true, "POST", false);

                return false;
            }

            proxyWS ws = null;

            // An empty workstationId routes to this host's WSId, so tasks with no id share one
            // client with tasks that name WSId.
            if (String.IsNullOrEmpty(proxyT.proxyRouting.workstationId)) {
                ws = proxyClients.Find(x => x.wsID == ZalneRen.DefaultValues.WSId);
            } else {
                ws = proxyClients.Find(x => x.wsID == proxyT.proxyRouting.workstationId);
            }
            // A matched entry that is no longer running is not reused; a fresh proxyWS with a new
            // queue and thread is built from this message's routing data.
            if ((ws == null) || (ws.running == false)) {
                string wsID;
                if (String.IsNullOrEmpty(proxyT.proxyRouting.workstationId)) {
                    wsID = ZalneRen.DefaultValues.WSId;
                } else {
                    wsID = proxyT.proxyRouting.workstationId;
                }
                ws = new proxyWS(wsID, proxyT.proxyRouting.ipAddresses, proxyT.proxyRouting.port);
                newClient = true;
            }
            // The task is queued and lastAccess refreshed before the worker starts, so the new
            // thread finds work at once and the next timeout sweep does not treat the client as
            // idle.
            ws.EvtQ.EnqEvent(proxyT);
            ws.lastAccess = DateTime.Now;
            if (newClient) {
                proxyClients.Add(ws);
                new Thread(ClientTask) {
                    Name = "Proxy task Thread", IsBackground = true    // ends with the service
                }.Start(ws);
                SimpleLog.Log.Info("Proxy[{0}]: New client Started, ws: {1}", proxyClients.Count(), ws.wsID);
            }
            return true;
        }

        /// <summary>
        /// Runs on the manager thread after a worker failed. For the stopped client with this id,
        /// every task left in its queue is reported to the per-payload error URL as
        /// CONNECTION_FAILED, then the queue is disposed and the entry removed. Only entries with
        /// running false match.
        /// </summary>
        private bool proxyError(string wsID) {
            SimpleLog.Log.Debug("Proxy[{0}]: ERROR Inform server", proxyClients.Count());

            proxyWS ws = proxyClients.Find(x => (x.wsID == wsID) && (x.running == false));
            if (ws != null) {
                while (ws.EvtQ.EventCount() > 0) {
                    proxyTask proxyT = ws.EvtQ.DeqEvent();
                    string URI = String.Format(ZalneRen.DefaultValues.ProxyErrorURL, proxyT.payloadId);
                    ServerCommunication.ServerComm.ErrorContent errorContent = new ServerCommunication.ServerComm.ErrorContent("ProxyService", HttpStatusCode.InternalServerError, ZalneRen.DefaultValues.ErrorCodes.CONNECTION_FAILED, "Connection Failed");
                    ServerCommunication.ServerComm.srvResponse ret = ServerCommunication.ServerComm.srvComm(URI, true, false, String.Empty, errorContent.makeJSON(), true, "POST", false);
                    // A null JSON reply is only logged; the task is not retried.
                    if (ret.JSON==null) {
                        SimpleLog.Log.Debug("Proxy: ERROR when informing server, ID: {0}", proxyT.payloadId);
                    }
                }
                ws.EvtQ.Dispose(false);
                proxyClients.Remove(ws);
            }
            SimpleLog.Log.Debug("Proxy[{0}]: ERROR server informed", proxyClients.Count());
            return true;
        }

        /// <summary>
        /// Marks each running client idle for over a minute as stopped and queues a null so its
        /// worker receives an entry, sees running false and ends. For example, lastAccess 70 s ago
        /// stops the worker, while 50 s ago leaves it running. The reassignment then drops every
        /// entry no longer running.
        /// </summary>
        private void proxyTimeout() {
            
            foreach(proxyWS ws in proxyClients) {
                if(((DateTime.Now-ws.lastAccess) > new TimeSpan(0,1,0)) && ws.running == true){
                    ws.running = false;
                    ws.EvtQ.EnqEvent(null);
                }
            }

            proxyClients = proxyClients.FindAll(x => x.running == true);
        }

        public class proxyWorkstation {
            /// <summary>
            /// AllowNull requires the property to be present in the JSON but lets its value be
            /// null; ipAddresses has no attribute and may be absent, which proxyData rejects.
            /// </summary>
            [JsonProperty(Required = Required.AllowNull)]
            public string workstationId { get; set; }
            public List<string> ipAddresses { get; set; }
            [JsonProperty(Required = Required.AllowNull)]
            public string port { get; set; }
        }

        public class proxyTask {
            public string payloadId { get; set; }
            /// <summary>
            /// Required.Always makes deserialization throw when the property is missing or null,
            /// and proxyData turns that into a BadRequest report.
            /// </summary>
            [JsonProperty("proxyRouting", Required = Required.Always)]
            public proxyWorkstation proxyRouting { get; set; }
            [JsonProperty(PropertyName ="payload", Required = Required.Always)]
            public string payload { get; set; }
        }
        /// <summary>
        /// Worker thread for one proxyWS. It tries each address in wsIPs in order with the same
        /// port and keeps the first connection that succeeds. It then sends queued payloads until
        /// running turns false or a send fails.
        /// </summary>
        private void ClientTask(object _ws) {
            proxyWS ws = (proxyWS)_ws;
            bool lastTask = false;
            var comm = new CompCommunication.CompCommClient();
            int i;
            for (i = 0; i < ws.wsIPs.Count; i++) {
                SimpleLog.Log.Debug("Proxy: ClientTask, Connect to [{0}:{1}]", ws.wsIPs[i], ws.port);
                if (comm.Connect(ws.wsIPs[i], ws.port, 1, 1000)) {
                    break;
                }
            }
            // i reaches Count only when no address connected; the manager is then told to report
            // the queued tasks as failed.
            if(i >= ws.wsIPs.Count) {
                SimpleLog.Log.Error("Proxy: Clientask,ERROR Connecting to endpoint [{0}]", ws.wsID);
                ws.running = false;
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Error, ws.wsID, null, null));
                comm.disConnect();
                return;
            }
            SimpleLog.Log.Debug("Proxy: Clienttask, Connected to endpoint [{0}]", ws.wsID);
            do {
                try {
                    var proxyT = ws.EvtQ.DeqEvent();
                    // A null entry is the wake-up from proxyTimeout, and the loop condition then
                    // sees running false. lastTask records that the queue must be disposed here,
                    // since on this path proxyError never runs for the client.
                    if (proxyT == null) {
                        lastTask = true;
                        continue;
                    }
                    // Refreshed for each task so a busy client is not reaped by the one-minute
                    // idle sweep.
                    ws.lastAccess = DateTime.Now;
                    int len = proxyT.payload.Length;
                    if (len==0) {
                        continue;
                    }
                    SimpleLog.Log.Info("Proxy[{0}]: Clientask, Payload = {1}", ws.EvtQ.EventCount(), proxyT.payload.Length);
                    // Each payload goes out as one UTF-8 message with type byte 1; only a
                    // successful send posts to the per-payload done URL.
                    if (comm.SendMessage((byte)1, Encoding.UTF8.GetBytes(proxyT.payload))) {
                        string URI = String.Format(ZalneRen.DefaultValues.ProxyDoneURL, proxyT.payloadId);
                        ServerCommunication.ServerComm.srvResponse ret = ServerCommunication.ServerComm.srvComm(URI, true, false, String.Empty, String.Empty, true, "POST", false);
                        if (ret.JSON == null) {
                            SimpleLog.Log.Debug("Proxy: ClientTask ERROR when informing server");
                        }
                    } else {
                        SimpleLog.Log.Error("Proxy: Exception transferring data to client. IP: {0}", ws.wsIPs[0]);
                        // The failed task goes back into the queue so proxyError reports it along
                        // with the rest.
                        ws.EvtQ.EnqEvent(proxyT);
                        ws.running = false;
                        EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Error, ws.wsID, null, null));
                        comm.disConnect();
                        return;
                    }
                } catch (Exception e) {
                    // An exception is only logged; the loop carries on with the next task.
                    SimpleLog.Log.Error("Proxy: Exception in clientTask", e);
                }
            } while (ws.running == true);
            if (lastTask==true) {
                ws.EvtQ.Dispose(false);
            }
            comm.disConnect();
            SimpleLog.Log.Debug("Proxy: Clienttask, DisConnected from endpoint [{0}]", ws.wsID);
        }
        /// <summary>
        /// Socket callbacks run off the manager thread, so they only queue work or signal waits.
        /// </summary>
        protected void proxyMessageReceived(object sender, WebSocket4Net.MessageReceivedEventArgs e) {
            EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.DataFromServer, String.Empty, null, e.Message));
        }

        /// <summary>
        /// Runs on every close, including one started by the server, so the connected state and
        /// WSManager are updated even without a Disconnect request.
        /// </summary>
        protected void proxyClosed(object sender, EventArgs e) {
            SimpleLog.Log.Info("Proxy: Connection Closed");
            SimpleLog.Log.SetLogExtended(false);
            StatMgr.setProxy(false, String.Empty);

            m_CloseEvent.Set();
            webSocketClient.Dispose();
            connected = false;
            WSChange.proxyState(connected);
        }
        protected void proxyOpened(object sender, EventArgs e) {
            m_OpenedEvent.Set();
        }
        public void TimeEvent(Object source, ElapsedEventArgs e) {
            if (timeoutActive == false) {
                timeoutActive = true;
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Timeout, null, null, null));
            }
        }
        /// <summary>
        /// Only queues a Connect request: OK means queued, not connected, and the result of the
        /// attempt arrives through taskCB. Returns INVALID_STATE when already connected.
        /// </summary>
        public ZalneRen.DefaultValues.ErrorCodes startProxy(string Uri, string taskID, Func<string, ZalneRen.DefaultValues.ErrorCodes, bool> taskCB) {

            if (connected == false) {
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Connect, String.Empty, Uri, null, taskID, taskCB));
            }

            if(connected == true) {
                return ZalneRen.DefaultValues.ErrorCodes.INVALID_STATE;
            }
            return ZalneRen.DefaultValues.ErrorCodes.OK;
        }
        /// <summary>
        /// Queues a Disconnect only when connected and returns INVALID_STATE otherwise; the close
        /// completes later on the manager thread.
        /// </summary>
        public ZalneRen.DefaultValues.ErrorCodes stopProxy() {
            if (connected == true) {
                EvtQ.EnqEvent(new ProxyEvent(ProxyEvent.ProxyEventID.Disconnect, String.Empty, null, null));
            }

            if (connected == false) {
                return ZalneRen.DefaultValues.ErrorCodes.INVALID_STATE;
            }
            return ZalneRen.DefaultValues.ErrorCodes.OK;
        }
        /// <summary>
        /// Events queued before Start wait in EvtQ until the manager thread begins draining it.
        /// </summary>
        public void Start() {
            SimpleLog.Log.Info("Starting Proxy Manager");

            ProxyManagerThread = new Thread(proxyManagerRun);
            ProxyManagerThread.Name = "ProxyManager Thread";
            ProxyManagerThread.Start();
        }
        public void Stop() {
            SimpleLog.Log.Info("Stopping Proxy Manager");
            // running is cleared before the queue is disposed, so the manager loop exits once
            // DeqEvent returns; worker threads are background threads and are not stopped here.
            running = false;
            EvtQ.Dispose(true);
        }
    }
}
