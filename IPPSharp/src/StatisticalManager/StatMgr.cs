using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace StatisticalManager
{
    /// <summary>
    /// The service's counters as the UIs show them (StatusReq, GET_DIAGNOSTICS).
    /// </summary>
    public class StatMgrInfo
    {
        public DateTime collTime;
        public string tenantName;
        public string tenantID;
        public string torrarioVersion;
        public string workstationId;
        public string networkId;
        public int managedPrinters;
        public int wsPrinters;
        public bool isProxy;
        public string proxyAddress;
        public string sysUpTime;
        public int jobsAdded;
        public int jobsDirectly;
        public int jobsReleased;
        public int jobsDeleted;
        public int jobOnWS;
        public long msec;
        public long pkgSent;
        public long pkgRecv;
        public long bytesSent;
        public long bytesRecv;
        public int tasksPolled;
        public int tasksProxy;
        public Dictionary<string, int> serverErrors = new Dictionary<string, int>();
        public Dictionary<string, int> printerErrors = new Dictionary<string, int>();
    }

    /// <summary>
    /// Collects the counters from every worker; all members are thread safe.
    /// </summary>
    public static class StatMgr
    {
        private static readonly StatMgrInfo info = new StatMgrInfo();

        public static void setWSId(string id) { lock (info) info.workstationId = id; }
        public static void setNetworkId(string id) { lock (info) info.networkId = id; }
        public static void setTorrarioVersion(string version) { lock (info) info.torrarioVersion = version; }

        public static void setTorrarioTenant(string id, string name)
        {
            lock (info)
            {
                info.tenantID = id;
                info.tenantName = name;
            }
        }

        /// <summary>
        /// Counts a server answer other than success, by status code.
        /// </summary>
        public static void serverError(HttpStatusCode code)
        {
            if ((int)code >= 200 && (int)code < 300)
                return;
            lock (info)
            {
                string key = ((int)code).ToString() + " " + code.ToString();
                int n;
                info.serverErrors.TryGetValue(key, out n);
                info.serverErrors[key] = n + 1;
            }
        }

        /// <summary>
        /// One request sent: its bytes and the milliseconds it took to be answered.
        /// </summary>
        public static void setDataSent(long msec, int bytes)
        {
            lock (info)
            {
                info.pkgSent++;
                info.msec += msec;
                info.bytesSent += bytes;
            }
        }

        public static void setDataRecv(int bytes)
        {
            lock (info)
            {
                info.pkgRecv++;
                info.bytesRecv += bytes;
            }
        }

        /// <summary>
        /// Printers configured for the tenant, queues on this computer and those of them that are ours.
        /// </summary>
        public static void setPrinters(int configured, int total, int managed)
        {
            lock (info)
            {
                info.wsPrinters = total;
                info.managedPrinters = managed;
            }
        }

        public static void setProxy(bool isProxy, string address)
        {
            lock (info)
            {
                info.isProxy = isProxy;
                info.proxyAddress = address;
            }
        }

        public static void setPolledTask() { lock (info) info.tasksPolled++; }
        public static void setProxyTask() { lock (info) info.tasksProxy++; }
        public static void setJobsOnWS(int count) { lock (info) info.jobOnWS = count; }
        public static void setJobsAdded(int count) { lock (info) info.jobsAdded += count; }
        public static void setJobsDirectly(int count) { lock (info) info.jobsDirectly += count; }
        public static void setJobsReleased(int count) { lock (info) info.jobsReleased += count; }
        public static void setJobsDeleted(int count) { lock (info) info.jobsDeleted += count; }

        /// <summary>
        /// The counters as JSON, stamped with the time and the system's up time.
        /// </summary>
        public static string getStatData()
        {
            lock (info)
            {
                info.collTime = DateTime.Now;
                info.sysUpTime = TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue).ToString(@"d\.hh\:mm\:ss");
                return JsonConvert.SerializeObject(info);
            }
        }
    }
}
