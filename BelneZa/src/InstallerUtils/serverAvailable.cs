/*
 * Watches a server in the background until it answers a ping and an HTTPS GET returns a status
 * other than 500 or 503, then reports through the status callback. waitForServerAvailability calls
 * status(false) at once on the caller's thread. A BackgroundWorker then retries every 10 seconds
 * and calls status(true) from the worker thread once the server qualifies. The static
 * serverUnderTest list allows one watcher per server string at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using ZalneRen;
using NetworkUtils;

namespace InstallerUtils {
    public static class serverAvailable {
        
        /// <summary>
        /// Server strings with a watcher running. It is locked on itself because entries are
        /// removed from the worker thread.
        /// </summary>
        static List<string> serverUnderTest = new List<string>();

        public static void waitForServerAvailability(string server, Func<bool, bool> status) {

            lock (serverUnderTest) {
                // A second call for a server that is already being watched returns without calling
                // status.
                if (serverUnderTest.Contains(server)) {
                    return;
                }

                serverUnderTest.Add(server);
            }
            
            status.Invoke(false);

            BackgroundWorker aw = new BackgroundWorker();
            aw.WorkerReportsProgress = false;
            aw.WorkerSupportsCancellation = false;
            aw.DoWork += delegate (object sender, DoWorkEventArgs eventArgs) {

                while (true) {

                    Pinger p = new Pinger();
                    SimpleLog.Log.Debug("ServerTest: testing: {0}", server);
                    // Tries each resolved address until one answers. With no addresses, pingable
                    // stays DEVICE_NOT_FOUND and the loop waits 10 s.
                    NetworkAddress sadr = NetworkAddress.Parse(server, false);
                    DefaultValues.ErrorCodes pingable = DefaultValues.ErrorCodes.DEVICE_NOT_FOUND;
                    foreach (IPAddress ip in sadr.getIPs()) {
                        pingable = p.doPing(ip);
                        if ( pingable == DefaultValues.ErrorCodes.OK) {
                            break;
                        }
                    }

                    if (pingable == DefaultValues.ErrorCodes.OK) {
                        HttpStatusCode actStatus = HttpStatusCode.OK;
                        HttpWebResponse response = null;

                        try {
                            // The server string is used as the URI authority, so a host name with
                            // or without a port works.
                            string URI = "https://" + server;
                            Uri serverUri = new Uri(URI);

                            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(serverUri);
                            request.Method = "GET";
                            request.UserAgent = "BelneZa (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion + ")";

                            response = (HttpWebResponse)request.GetResponse();

                            actStatus = response.StatusCode;
                        } catch (WebException ex ) {
                            // No response at all, e.g. a connection or TLS failure, is treated
                            // like 500, so the loop retries.
                            if (ex.Response == null) {
                                actStatus = HttpStatusCode.InternalServerError;
                            } else {
                                actStatus = ((HttpWebResponse)(ex.Response)).StatusCode;
                                ex.Response.Close();
                            }
                            SimpleLog.Log.Debug("ServerTest: testing: {0}, status: {1}", server, actStatus);
                        }

                        if (response != null) {
                            response.Close();
                            response = null;
                        }

                        // Any status other than 500 or 503, including 404 or 401, counts as
                        // available.
                        switch (actStatus) {
                            case HttpStatusCode.InternalServerError:
                            case HttpStatusCode.ServiceUnavailable:
                                break;
                            default:
                                // Removing the entry before the callback lets a later call start a
                                // new watch. status(true) runs on the worker thread, and its
                                // return value is ignored.
                                lock (serverUnderTest) {
                                    serverUnderTest.Remove(server);
                                }
                                status.Invoke(true);
                                return;
                        }
                    }
                    Thread.Sleep(10000);
                }
            };
            aw.RunWorkerAsync();
        }
    }
}
