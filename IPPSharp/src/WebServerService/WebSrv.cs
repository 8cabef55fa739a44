/*
 * Runs an embedded HTTP server whose one module routes each request by its first path segment:
 * /ipp/<queue> parses an IPP request and spools a print job, /file/<queue> takes a multipart
 * upload carrying a JSON job description, and /oauth or .../authorize hands an authorization code
 * to subscribers of the static AuthEvent. For an IPP print job the request thread may block for up
 * to a minute per dialog while waiting for a UI reply. That reply arrives through
 * askForPrintMethodDone or directPrintAtOfflinePrintAnywhereDone, which find the waiting job in
 * the static sessions dictionary by its session GUID and signal its event. Spooled data goes under
 * DefaultValues.JobPath and is registered with a JobManager, which the handler only receives when
 * setJobManager is called after Start. The class also implements the library's authentication
 * interfaces by returning fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;

using HttpServer;
using HttpServer.Logging;
using Newtonsoft.Json;
using PixParser;
using HttpMultipartParser;
using SimpleLog;

using CompCommunication;
using ZalneRen;
using IPPSharp;
using InstallerUtils;
using System.Threading;
using System.Security.Cryptography;
using NetworkUtils;

namespace WebServerService {
    /// <summary>
    /// Acts as the server wrapper and as its own authenticator, authentication user and challenge
    /// header. The interface members return constants and ignore their arguments.
    /// </summary>
    public class WebSrv :  HttpServer.Authentication.IAuthenticator, HttpServer.Headers.IHeader, HttpServer.Authentication.IAuthenticationUser {

        /// <summary>
        /// The only module added to the server. Process handles every request and always returns
        /// SendResponse, so no later module runs.
        /// </summary>
        private class ReqHandler : HttpServer.Modules.IModule {

            /// <summary>
            /// Stays null until setJM is called. DoPrint then skips the job with an error log, and
            /// DoFilePrint throws and answers 500.
            /// </summary>
            private JobManagement.JobManager _JobManager = null;
            /// <summary>
            /// Caches one IPPConfig per queue name for up to ten minutes. Concurrent requests share
            /// it, so every access is made under lock on the dictionary itself.
            /// </summary>
            private Dictionary<string,IPPConfig> prtConfig = new Dictionary<string, IPPConfig>();

            public ReqHandler() {
            }
            /// <summary>
            /// Called only from WebSrv.setJobManager, and only once this handler exists, which is
            /// after Start.
            /// </summary>
            public void setJM(JobManagement.JobManager jm) {
                _JobManager = jm;
            }

            /// <summary>
            /// Maps the URI to a handler and sets the status; the handler writes the body itself. A
            /// request for an unknown or too-short path gets 404, and a known route with no queue
            /// segment gets 400.
            /// </summary>
            public ProcessingResult Process(RequestContext context) {
                // we are dealing with uri: printer:PORT/ipp/<queuename>
                string[] uriSegments = context.Request.Uri.Segments;
                // Uri.Segments keeps the trailing slashes. For "/ipp/Office" it yields ["/",
                // "ipp/", "Office"], which this loop turns into ["", "ipp", "Office"]. Index 1 is
                // therefore the route and index 2 the queue name.
                for (int i=0;i<uriSegments.Length;i++) {
                    uriSegments[i] = uriSegments[i].Replace("/", "");
                }

                var req = context.Request;
                var rsp = context.Response;

                // The root path "/" gives a single segment, so there is no route to inspect.
                if (uriSegments.Length < 2) {
                    rsp.Status = HttpStatusCode.NotFound;
                    return ProcessingResult.SendResponse;
                }

                // Route names are compared case-sensitively with Equals.
                if (uriSegments[1].Equals("ipp")) {

                    if (uriSegments.Length>2) {
                        DoPrint(req, rsp,uriSegments[2]);
                    } else {
                        rsp.Status = HttpStatusCode.BadRequest;
                    }

                    return ProcessingResult.SendResponse;
                } else if (uriSegments[1].Equals("file")) {

                    if (uriSegments.Length > 2) {
                        DoFilePrint(req, rsp, uriSegments[2]);
                    } else {
                        rsp.Status = HttpStatusCode.BadRequest;
                    }

                    return ProcessingResult.SendResponse;

                } else if (uriSegments[1].Equals("oauth") || (uriSegments.Length > 2 && uriSegments[2].Equals("authorize"))) {
                    // This branch is also taken for any path whose second segment is "authorize",
                    // whatever the first one is.
                    DoAuthentication(req, rsp);
                    rsp.Status = HttpStatusCode.OK;
                    return ProcessingResult.SendResponse;
                }

                rsp.Status = HttpStatusCode.NotFound;
                return ProcessingResult.SendResponse;
            }

            /// <summary>
            /// Process DoPrint protocol
            /// </summary>
            /// <param name="req"></param>
            /// <param name="rsp"></param>
            private void DoPrint(IRequest req, IResponse rsp,string printername) {
                // Holds the encoded IPP reply. The finally block writes it only if serialization
                // succeeded, so any earlier exception leaves the body empty.
                byte[] ippResponse = null;
                // The queue segment of the URI is a printer sign id, not a display name. An
                // unknown id ends the request with 404 before anything is parsed.
                PrinterInformation.PrinterInfo prt = PrinterInformation.PrinterInfoUtils.GetPrinterInfoBySignId(printername);
                string printerUri = req.Uri.AbsoluteUri;
                // Compared against cfg.createTime below. A config created 9 minutes ago is reused;
                // one created 11 minutes ago is rebuilt.
                TimeSpan cfgExpire = new TimeSpan(0, 10, 0); // config is valid for 10 minutes
                UserInformation.UserInfo ui = null;
                IPPConfig cfg = null;

                if (prt==null) {
                    Log.Error("WebService: IPP print from unknown printer: {0}", printername);
                    rsp.Status = HttpStatusCode.NotFound;
                    return;
                }

                lock(prtConfig) {
                    if (prtConfig.ContainsKey(printername))
                        cfg = prtConfig[printername];

                    // The new config gets the request's absolute URI as printer URI and a job URI
                    // template that appends "/{0}", for example ".../ipp/Office/{0}".
                    if (cfg==null || (DateTime.Now - cfg.createTime)>cfgExpire) {
                        cfg = new IPPConfig(prt, printerUri, printerUri + "/{0}");
                        prtConfig[printername] = cfg;
                    }            
                }
               
                try {
                    Log.Info("WebService: Received IPP request for printer: {0}", printername);
                    Stream body = req.Body;
                    // The job base id is the tick count since 1970 reduced modulo int.MaxValue,
                    // which always fits an int. A remainder of 0 is replaced by 1, so the base
                    // passed to the parser is never 0.
                    DateTime dtBase = new DateTime(1970, 1, 1, 0, 0, 0);
                    DateTime dtNow = DateTime.Now;
                    TimeSpan ts = dtNow - dtBase;
                    int jobBaseId = Convert.ToInt32(ts.Ticks % int.MaxValue);
                    jobBaseId = jobBaseId == 0 ? 1 : jobBaseId;
                    IPPReqParser ippreqParser = new IPPReqParser(cfg, jobBaseId);

                    // Parses the IPP header and attributes from the body. Afterwards the stream is
                    // positioned at the start of the document data, which later steps rely on.
                    IPPServerResponse rspInternal = ippreqParser.ParseRequest(body);
                    if (rspInternal.ippRequest != null) {
                        IPPOperation ippOp = rspInternal.ippRequest.Operation;

                        // Only Print-Job operations that received a positive job id are spooled.
                        // Every other operation just gets the parser's IPP response.
                        if (ippOp ==  IPPOperation.PrintJob && rspInternal.jobId > 0) {
                            if (_JobManager != null) {
                                Log.Info("WebService: Request parsed, print job id: {0}", rspInternal.jobId);
                                JobInformation.JobInfo req2jobinfo = ToJobInfo(rspInternal.ippRequest);
                                Guid g = Guid.NewGuid();
                                string jobSessionId = g.ToString();
                                // Path.GetFileName keeps only the last path segment of
                                // "user-jobid-guid". For example, "dom\\ann-5-<guid>" becomes
                                // "ann-5-<guid>", so the file lands directly in JobPath. The GUID
                                // keeps names distinct when job ids repeat.
                                string jobId = Path.Combine(DefaultValues.JobPath, Path.GetFileName(req2jobinfo.tenantUserId + "-" + rspInternal.jobId + "-" + jobSessionId));
                                req2jobinfo.jobState = JobInformation.JobState.AWAIT_PRINT;
                                // copy the request body as-is to be printed later
                                string dataFilePath = jobId + ".ipps";

                                req2jobinfo.submitTime = DateTime.Now;
                                req2jobinfo.restoreTime = DateTime.Now;
                                // The user of the active console session replaces the IPP
                                // requesting-user-name whenever the session lookup returns a
                                // non-empty name.
                                int sessId = Win32Utils.WTSGetActiveConsoleSessionId();
                                string uname = _CompServer.getUserNameSession(sessId);

                                Log.Debug("WebService: User, job: {0}, Sess: {1}", req2jobinfo.tenantUserId, uname);
                                if (!String.IsNullOrEmpty(uname))
                                    req2jobinfo.tenantUserId = uname;

                                // Null user, job and document names are replaced so that later
                                // lookups and UI messages always get a string.
                                if (req2jobinfo.tenantUserId == null)
                                    req2jobinfo.tenantUserId = "";
                                if (String.IsNullOrEmpty(req2jobinfo.jobName))
                                    req2jobinfo.jobName = "No jobName";
                                if (String.IsNullOrEmpty(req2jobinfo.documentName))
                                    req2jobinfo.documentName = "No documentName";

                                // Per-user settings (ask-every-print, print-later, notifications)
                                // drive the branches below.
                                ui = ConfigurationUtils.UserInfoUtil.getUserInfo(req2jobinfo.tenantUserId);

                                // see if job is generated by reprint agent, in that case Print Later, and show no dialog
                                bool isReprint = _JobManager.isReprintJob(req2jobinfo.jobName);

                                // Jobs recognized as reprints by their name skip both dialogs and
                                // the notification, and are always spooled as LATER.
                                if (!isReprint) {
                                    // see if ASKEVERY, need to wait for UI
                                    if (ui.askEveryPrint && prt.type != PrinterInformation.printerType.FREEDOM) {
                                        sessCtx ctx;
                                        lock (sessions) {
                                            ctx = new sessCtx(ui);
                                            sessions[jobSessionId] = ctx;
                                        }
                                        
                                        NotifyPrinting.printLaterReq printLaterReq = new NotifyPrinting.printLaterReq();
                                        printLaterReq.jobName = req2jobinfo.jobName;
                                        printLaterReq.sess = jobSessionId;

                                        Log.Debug("WebService: Ask user for PrintLater, sess: {0}", jobSessionId);
                                        _CompServer.SendMessage(_CompServer.getHandle(req2jobinfo.tenantUserId), (int)UICommunication.UIComm.UItasks.AskForPrintMethod, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(printLaterReq)));
                                        // If no reply arrives within 60 seconds, ui keeps the
                                        // print-later value loaded from the user settings.
                                        ctx._awaitUI.WaitOne(60000); // 1 minute timeout
                                        // The session is removed after the wait so that a late
                                        // reply finds nothing and is only logged.
                                        lock (sessions) {
                                            if (sessions.ContainsKey(jobSessionId)) {
                                                ui = sessions[jobSessionId].UI;
                                                sessions.Remove(jobSessionId);
                                            }
                                        }
                                    }

                                    // A print-anywhere job can't be released while the cloud is offline: the user may print it on one of this workstation's queues
                                    if (prt.type == PrinterInformation.printerType.FREEDOM && !ServerCommunication.ServerComm.isOnline) {
                                        // Only FREEDOM jobs created while the server connection is
                                        // offline reach here. The user is offered every installed
                                        // non-FREEDOM queue.
                                        sessCtx ctx = new sessCtx(ui);
                                        lock (sessions) {
                                            sessions[jobSessionId] = ctx;
                                        }
                                        NotifyPrinting.directPrintAtOfflinePrintAnywhereReq offlineReq = new NotifyPrinting.directPrintAtOfflinePrintAnywhereReq { sess = jobSessionId, jobName = req2jobinfo.jobName, currentQueueName = prt.name };
                                        foreach (PrinterInformation.PrinterInfo p in PrinterInformation.PrinterInfoUtils.getPrinters().FindAll(p => p.type != PrinterInformation.printerType.FREEDOM && PrinterInformation.PrinterInfoUtils.isPrinterInstalled(p.signId))) {
                                            offlineReq.compatibleQueues.Add(new NotifyPrinting.directPrintAtOfflinePrintAnywhereReq.QueueInfo { signID = p.signId, printerLocation = p.location, queueName = p.name, queueResID = p.ID });
                                        }
                                        Log.Debug("WebService: Ask user for direct print while offline, sess: {0}", jobSessionId);
                                        _CompServer.SendMessage(_CompServer.getHandle(req2jobinfo.tenantUserId), (int)UICommunication.UIComm.UItasks.AskForDirectPrintAtOfflinePrintAnywhere, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(offlineReq)));
                                        // The reply handler stores the chosen queue's resource id
                                        // in ctx.queueResID before it signals. On timeout that
                                        // field keeps its initial value.
                                        ctx._awaitUI.WaitOne(60000);
                                        lock (sessions) {
                                            sessions.Remove(jobSessionId);
                                        }
                                        // When a non-FREEDOM printer matches the reply's id, the
                                        // job is redirected to it and its sign id becomes the
                                        // queue name passed to AddJob. Otherwise it stays on the
                                        // FREEDOM printer.
                                        PrinterInformation.PrinterInfo chosen = PrinterInformation.PrinterInfoUtils.getPrinters().Find(p => p.ID == ctx.queueResID && p.type != PrinterInformation.printerType.FREEDOM);
                                        // Clearing printLater makes the redirected job print NOW
                                        // in the mode decision below, because prt is no longer
                                        // FREEDOM.
                                        if (chosen != null) {
                                            prt = chosen;
                                            printername = chosen.signId;
                                            ui.printLater = false;
                                        }
                                    }

                                    // && binds before ||, so FREEDOM jobs are always LATER. Other
                                    // jobs are LATER only when print-later is enabled globally and
                                    // the user chose it. For example, enabled with printLater
                                    // false gives NOW.
                                    bool doPrintLater = ConfigInformation.ConfigInfoUtils.getConfiguration().enablePrintLater;
                                    req2jobinfo.mode = (doPrintLater && ui.printLater || prt.type == PrinterInformation.printerType.FREEDOM) ? JobInformation.ModeType.LATER : JobInformation.ModeType.NOW;
                                } else {
                                    // Reprint jobs are always held for later release.
                                    req2jobinfo.mode = JobInformation.ModeType.LATER;
                                }

                                // the document's bytes as received, after the IPP request's attributes
                                req2jobinfo.printJobSize = body.Length - body.Position;
                                // The recorded size counts bytes still unread after the IPP
                                // attributes, measured before any decompression. A 10,000-byte
                                // body with 400 bytes of attributes records 9,600.
                                try {
                                    using (FileStream fs = new FileStream(dataFilePath, FileMode.Create)) {
                                        // Everything written to the spool file passes through the
                                        // encrypting stream, keyed with the tenant id.
                                        Stream ofs = Crypt.AES_PrepareEncrypt(fs, ZalneRen.DefaultValues.TenantID);
                                        Stream stream;

                                        // The compression value comes from the IPP "compression"
                                        // attribute. Values other than gzip and deflate, including
                                        // null, copy the body unchanged.
                                        switch (req2jobinfo.compression) {
                                            case "gzip":
                                                stream = new System.IO.Compression.GZipStream(body, System.IO.Compression.CompressionMode.Decompress);
                                                break;
                                            case "deflate":
                                                stream = new System.IO.Compression.DeflateStream(body, System.IO.Compression.CompressionMode.Decompress);
                                                break;
                                            default:
                                                stream = body;
                                                break;
                                        }

                                        // FREEDOM jobs are converted by gsPDFConverter. Reprints
                                        // are copied without parsing. All other jobs are copied
                                        // and parsed in one pass, which fills job details into
                                        // req2jobinfo.
                                        if (prt.type == PrinterInformation.printerType.FREEDOM) {
                                            gsPDFConverter pdfConv = new gsPDFConverter();

                                            pdfConv.ConvertStreamAndParse(stream, ofs, req2jobinfo);
                                        } else if (isReprint) {
                                            CopyStream(stream, ofs);
                                        } else {
                                            CopyStreamAndParse(stream, ofs, req2jobinfo);
                                        }
                                        // The wrapper is closed inside the using block, so
                                        // anything it still holds is written while the file stream
                                        // is open.
                                        ofs.Close();
                                    }
                                } catch (Exception e) {
                                    // Rethrown after logging. The outer catch then swallows it, so
                                    // the job is not added and no IPP body is sent.
                                    Log.Error("WebService: Failed to copy print job (id: {0}) to spool foder: {1}\n{2}", rspInternal.jobId, e.Message, e.StackTrace);
                                    throw;
                                }

                                // AddJob receives the data file path and the JSON path built from
                                // the same base name; the JSON file is written from req2jobinfo.
                                Log.Info("WebService: Job to spool folder. Mode: {0}, job: {1}", req2jobinfo.mode, dataFilePath);
                                //write job info as JSON file
                                _JobManager.AddJob(printername, dataFilePath, jobId + ".json", req2jobinfo);

                                // FREEDOM jobs get a print-later notification with no printer.
                                // Other jobs are notified only when the user does not have
                                // ask-every-print, since in that case the dialog already ran.
                                if (!isReprint && ui.showPrintNotification) {
                                    bool doNote = false;
                                    NotifyPrinting.NotifyPrint notints = null;
                                    // Uses prt after any offline redirection, so a redirected job
                                    // takes the non-FREEDOM branch.
                                    if (prt.type == PrinterInformation.printerType.FREEDOM) {
                                        notints = new NotifyPrinting.NotifyPrint { printer = String.Empty, printLater = true, jobName = req2jobinfo.jobName };
                                        doNote = true;
                                    } else if (!ui.askEveryPrint) {
                                        notints = new NotifyPrinting.NotifyPrint { printer = printername, printLater = ConfigInformation.ConfigInfoUtils.getConfiguration().enablePrintLater && ui.printLater, jobName = req2jobinfo.jobName };
                                        doNote = true;
                                    }
                                     
                                    // The notification goes to the UI connection registered for
                                    // the job's user name.
                                    if (doNote) {
                                        _CompServer.SendMessage(_CompServer.getHandle(req2jobinfo.tenantUserId), (int)UICommunication.UIComm.UItasks.NewPrintjobNotification, System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(notints)));
                                    }
                                }

                                Log.Debug("WebService: Job info written succesfully.");
                            }
                            else
                                Log.Error("WebService: no JobManager yet, skip the job");
                        }
                    }

                    // 200 is set for every request that parsed without an exception. IPP-level
                    // status is carried inside the IPP response bytes.
                    rsp.Status = HttpStatusCode.OK;
                    try { 
                        // Content-Length is set explicitly from the encoded reply before the
                        // finally block writes the bytes.
                        ippResponse = rspInternal.ippResponse.ToBytes();
                        rsp.ContentType = new HttpServer.Headers.ContentTypeHeader("application/ipp");
                        rsp.Add("Content-Length", new HttpServer.Headers.NumericHeader("Content-Length", ippResponse.Length));
                    } catch (Exception ex2) {
                        Log.Error("IPPServer error on reponse parsing: " + ex2.Message);
                    }

                } catch (Exception ex) {
                    // Errors from parsing, spooling or AddJob end here. They are logged, and the
                    // status keeps whatever value it already had.
                    Log.Error("IPPServer Unknown Error Ocurred: ", ex);                    
                }
                finally {
                    // An empty or missing reply writes no body.
                    if (ippResponse!=null) {
                        if (ippResponse.Length>0)
                            rsp.Body.Write(ippResponse, 0, ippResponse.Length);
                    }
                }
            }

            /// <summary>
            /// Receive file from lpr
            /// </summary>
            /// <param name="req"></param>
            /// <param name="rsp"></param>
            /// <param name="printername"></param>
            private void DoFilePrint(IRequest req, IResponse rsp, string printername) {
                
                // Any exception in this method becomes a 500, including ones from missing headers,
                // missing form sections or a null JobManager.
                try {

                    Log.Info("Received FILE request for printer: {0}", printername);
                    // Only the start of the Content-Type value is checked; anything not starting
                    // with "multipart" gets 400.
                    string ct = req.Headers["content-type"].HeaderValue;   // "multipart/form-data;"

                    if (!ct.StartsWith("multipart")) {
                        rsp.Status = HttpStatusCode.BadRequest;
                        return;
                    }

                    // get the boundary
                    string boundary = ct.Substring(ct.IndexOf('=') + 1);   // "gc0p4Jq0M2Yt08jU534c0p;"
                    // The boundary is everything after the first '=' in the header. For
                    // "multipart/form-data; boundary=abc;" this gives "abc;", and the trailing ';'
                    // is trimmed to "abc".
                    if (boundary.EndsWith(";"))
                        boundary = boundary.Substring(0, boundary.Length - 1);

                    // now process the request
                    Stream body = req.Body;
                    // The body is rewound so the multipart parser reads it from the beginning.
                    body.Position = 0;
                    Log.Debug("FILE Request stream and boundary obtained, parsing request");

                    // Parses all form fields and files from the body using UTF-8 for text parts.
                    MultipartFormDataParser mpparser = new MultipartFormDataParser(body,boundary, Encoding.UTF8);
                    
                    // get json string of jobdata
                    Log.Debug("FILE Request: Find jobData section");
                    // The "jobData" form field carries the job description as JSON. An empty value
                    // answers 400.
                    string json = mpparser.Parameters["jobData"].Data;
                    if (String.IsNullOrEmpty(json)) {
                        rsp.Status = HttpStatusCode.BadRequest;
                        return;
                    }
                 
                    JobInformation.JobData jd = null;
                    try {
                        // Malformed JSON answers 500 and logs only at debug level.
                        jd = JsonConvert.DeserializeObject<JobInformation.JobData>(json);
                    } catch (Exception e) {
                        Log.Debug("FILE request: Exception ",e);
                        rsp.Status = HttpStatusCode.InternalServerError;
                        return;
                    }

                    //update location of JSOn and Print files
                    string fName = Path.GetFileName(jd.jobLocation);
                    // Only the file names from the client's paths are kept, rebased onto JobPath.
                    // "C:\\x\\job1.prn" becomes JobPath\\job1.prn.
                    jd.jobLocation = Path.Combine(DefaultValues.JobPath, fName);
                    fName = Path.GetFileName(jd.JSONfilename);
                    jd.JSONfilename = Path.Combine(DefaultValues.JobPath, fName);

        
                    // get the file from the request
                    FilePart fp = mpparser.Files.First();   // Now, we only got one file
                    // Only the first uploaded file is used; any further file parts are ignored.
                    string fileName = fp.FileName;
                    Stream data = fp.Data;
                    Log.Debug("FILE Request: Find Print file section, file = {0}", fileName);

                    jd.jobinfo.jobState = JobInformation.JobState.AWAIT_PRINT;

                    // copy the file data to the job folder
                    try {
                        // Unlike DoPrint, the upload is written as received, without encryption or
                        // parsing.
                        using (FileStream fs = new FileStream(jd.jobLocation, FileMode.Create)) {
                            CopyStream(data, fs);
                        }
                    } catch (Exception e) {
                        Log.Error("Failed to copy print job (id: {0}) to spool foder: {1}\n{2}", fp.FileName, e.Message, e.StackTrace);
                        throw;
                    }
                    Log.Info("Print job copied to spool folder succesfully, write job info file.");

                    // The job id, locations and job info come from the client's JSON; only the
                    // state was set here.
                    _JobManager.AddFileJob(jd.JobID, printername, jd.jobLocation, jd.JSONfilename, jd.jobinfo);

                    // log file job
                    using (StreamWriter sw = File.AppendText(Path.Combine(ZalneRen.DefaultValues.LogPath, "ippupload.log"))) {
                        // Appends one "printer/user:jobName" line per accepted upload to
                        // ippupload.log in the log folder.
                        sw.WriteLine(String.Format("{0}/{1}:{2}", jd.jobinfo.Printer, jd.jobinfo.tenantUserId, jd.jobinfo.jobName));
                    }

                    Log.Debug("Job info written succesfully, replying to client about success.");
                    rsp.Status = HttpStatusCode.OK;
                    
                } catch (Exception) {
                    // The exception is discarded; the client only sees the status.
                    rsp.Status = HttpStatusCode.InternalServerError;
                }
            }

            /// <summary>
            /// Decodes base-64 text and reads the bytes as UTF-8. Any failure is rethrown as a
            /// plain Exception whose message starts with "Error in base64Decode" followed by the
            /// original message.
            /// </summary>
            private string Base64Decode(string EncodedData) {
                try {
                    System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                    System.Text.Decoder utf8Decode = encoder.GetDecoder();
                    byte[] todecode_byte = Convert.FromBase64String(EncodedData);
                    int charCount = utf8Decode.GetCharCount(todecode_byte, 0,
    todecode_byte.Length);

                    char[] decoded_char = new char[charCount];
                    utf8Decode.GetChars(todecode_byte, 0,
                    todecode_byte.Length, decoded_char, 0);

                    return new string(decoded_char);
                }
                catch (Exception e) {
                    throw new Exception("Error in base64Decode" + e.Message);
                }
            }

            /// <summary>
            /// Copies the whole source while feeding every chunk to a DSParser, so the job is read
            /// only once.
            /// </summary>
            public static void CopyStreamAndParse(Stream src, Stream dest, JobInformation.JobInfo jobinfo) {
                DSParser pxParser = new DSParser();
                pxParser.Start();

                try {
                    // Chunks are 64 KiB. Read may return fewer bytes, so only the first bout bytes
                    // are written and parsed.
                    byte[] data = new byte[64*1024]; // 64k
                    int bout;
                    while ((bout = src.Read(data, 0, data.Length)) != 0) {
                        dest.Write(data, 0, bout);
                        // The parser receives the same bytes, in the same order, that were written
                        // to dest.
                        pxParser.Data(data, bout);
                    }
                    // Called once after end of stream, giving the parser the job record to fill.
                    pxParser.Stop(jobinfo);
                }
                catch (Exception) { throw; }
            }
            /// <summary>
            /// Copies in 64 KiB chunks until Read returns 0. Neither stream is flushed or closed
            /// here.
            /// </summary>
            public static void CopyStream(Stream src, Stream dest) {
                try {
                    byte[] data = new byte[64 * 1024]; // 64k
                    int bout;
                    while ((bout = src.Read(data, 0, data.Length)) != 0) {
                        dest.Write(data, 0, bout);
                    }
                } catch (Exception) { throw; }
            }


            // converts ipp request to job info record
            private JobInformation.JobInfo ToJobInfo(IPPRequest req) {
                // Starts from an empty JobInfo; attributes that are absent leave their fields at
                // the type defaults.
                JobInformation.JobInfo an = new JobInformation.JobInfo();

                // Scans attributes from every group. A later occurrence of the same name
                // overwrites an earlier one, and each field uses only the attribute's first value.
                foreach (IPPGroup gr in req.Groups) {
                    foreach (IPPAttribute attr in gr.Attributes) {
                        if (attr.Name!=null) {
                            if (attr.Name.Equals("printer-uri")) {
                                // printer-uri is stored as sent, not resolved to a printer.
                                an.Printer = attr.Value[0].ToString();
                            } else if (attr.Name.Equals("job-name")) {
                                an.jobName = attr.Value[0].ToString();
                            } else if (attr.Name.Equals("requesting-user-name")) {
                                an.tenantUserId = attr.Value[0].ToString();
                            } else if (attr.Name.Equals("document-name")) {
                                an.documentName = attr.Value[0].ToString();
                            } else if (attr.Name.Equals("job-name")) {
                                an.jobName = attr.Value[0].ToString();
                            } else if (attr.Name.Equals("compression")) {
                                // Read later in DoPrint to choose the gzip or deflate decoder.
                                an.compression = attr.Value[0].ToString();
                            } else if (attr.Name.Equals("copies")) {
                                // one code per job
                            } else if (attr.Name.Equals("orientation-requested")) {
                                an.orientation = attr.Value[0].ToString();
                            }
                        }
                    }
                }
                return an;
            }
            
            // receives authentication code from oid via http and passes it to the main thread for handling
            private void DoAuthentication(IRequest req, IResponse rsp) {
                // A missing code answers 404. The state parameter is optional and defaults to
                // empty.
                string code = String.Empty;
                string state = String.Empty;
                IParameterCollection q = req.QueryString;
                IParameter tmp = q.Get("code");
                if (tmp == null) {
                    rsp.Status = HttpStatusCode.NotFound;
                    return;
                }
                code = (string)tmp.Value;

                if ((tmp = q.Get("state")) != null) {
                    state = (string)tmp.Value;
                }

                // The handlers run synchronously on the request thread, and an exception in one of
                // them propagates out of Process.
                if (authEventHandlers != null) {
                    if (authEventHandlers.GetInvocationList().Length > 0) {
                        // When state is non-empty it is passed as the user. Otherwise the user
                        // name of the process running the service is used.
                        AuthEventArgs e = new AuthEventArgs(code, state,String.IsNullOrEmpty(state) ?Environment.UserName : state);
                        authEventHandlers.Invoke(this, e);
                    }
                }
                rsp.Status = HttpStatusCode.OK;
            }
        }

        public delegate void AuthEventHandler(object sender, AuthEventArgs e);
        /// <summary>
        /// Static, so every WebSrv instance and the nested handler share one subscriber list.
        /// </summary>
        private static AuthEventHandler authEventHandlers;
        /// <summary>
        /// Add and remove are lock-free: each builds a new combined delegate and publishes it with
        /// CompareExchange.
        /// </summary>
        public static event AuthEventHandler AuthEvent {
            add {
                AuthEventHandler original;
                AuthEventHandler knownValue;
                do {
                    // Reads the current list; Delegate.Combine with a null original simply returns
                    // value.
                    original = authEventHandlers;
                    AuthEventHandler newValue = (AuthEventHandler)Delegate.Combine(original, value);

                    // If another thread changed the field since it was read, the exchange fails,
                    // original differs from knownValue, and the loop retries against the new list.
                    knownValue = System.Threading.Interlocked.CompareExchange<AuthEventHandler>(ref authEventHandlers, newValue, original);
                } while (original != knownValue);
            }
            remove {
                AuthEventHandler original;
                AuthEventHandler knownValue;
                do {
                    original = authEventHandlers;
                    AuthEventHandler newValue = (AuthEventHandler)Delegate.Remove(original, value);

                    knownValue = System.Threading.Interlocked.CompareExchange<AuthEventHandler>(ref authEventHandlers, newValue, original);
                } while (original != knownValue);
            }
        }

        private HttpServer.Server _server = null;
        private ReqHandler reqHandler = null;

        /// <summary>
        /// Links a waiting DoPrint call with the UI reply for its job, keyed by the job's session
        /// GUID.
        /// </summary>
        private class sessCtx {
            /// <summary>
            /// Created unsignalled and auto-reset. A single Set releases the one waiting thread.
            /// </summary>
            public AutoResetEvent _awaitUI;
            public UserInformation.UserInfo UI;
            public string queueResID; // the queue chosen for an offline print-anywhere job

            public sessCtx(UserInformation.UserInfo _ui) {
                _awaitUI = new AutoResetEvent(false);
                UI = _ui;
            }
        }
        /// <summary>
        /// Static and shared by all request threads and both reply callbacks; every access is made
        /// under lock on the dictionary.
        /// </summary>
        private static Dictionary<string, sessCtx> sessions = new Dictionary<string, sessCtx>();

        /// <summary>
        /// Static so the nested handler can send UI messages; each constructor call replaces it.
        /// </summary>
        public static CompCommServer _CompServer = null;

        /// <summary>
        /// Kept on the server object. The request handler gets its own copy only through
        /// setJobManager.
        /// </summary>
        public JobManagement.JobManager _JobManager;

        /// <summary>
        /// The server is not started here; Start must be called before requests are handled and
        /// before Stop.
        /// </summary>
        public WebSrv(JobManagement.JobManager JManager, CompCommServer CompServer) {
            this._server = null;
            _JobManager = JManager;
            _CompServer = CompServer;
        }
        // used by service to inject reference to job manager
        public void setJobManager(JobManagement.JobManager JManager) {
            // Passing the manager on requires the handler, which doStart creates. If this is
            // called before Start, the handler keeps a null manager.
            _JobManager = JManager;
            if (reqHandler!=null)
                reqHandler.setJM(JManager);
        }

        /// <summary>
        /// WebSrv starting
        /// </summary>
        /// <param name="port">listen port</param>
        /// <param name="pendingAccepts">simultaneous requests</param>
        /// <param name="Secure">Secure port to use</param>
        private void doStart(Int32 port, Int32 pendingAccepts, bool Secure) {
            // Sends the library's log output to the console, with header parsers logged at trace
            // level.
            LogFilter lf = new LogFilter();
            lf.AddNameSpace("HttpServer.Headers.Parsers", HttpServer.Logging.LogLevel.Trace);
            LogFactory.Assign(new ConsoleLogFactory(lf));

            Log.Info("Starting WebServer");

            _server = new HttpServer.Server();
            // Both limits are raised to int.MaxValue so large print jobs are not rejected by size.
            _server.ContentLengthLimit = int.MaxValue;
            _server.MaxContentSize = int.MaxValue;
            // A new handler starts with no job manager, even if one was set earlier.
            reqHandler = new ReqHandler();
            _server.Add(reqHandler);

            // A plain listener on all addresses is added only when Secure is false; with Secure
            // true no listener is added here.
            if (!Secure)
                _server.Add(HttpServer.HttpListener.Create(System.Net.IPAddress.Any, port));

            // pendingAccepts is passed as the server's pending accept count.
            _server.Start(pendingAccepts);
            Log.Info("WebServer started");
        }

        /// <summary>
        /// Carries the authorization code as token, the state parameter, and the user it was
        /// resolved to.
        /// </summary>
        public class AuthEventArgs : EventArgs {
            public AuthEventArgs(string _token, string _state, string _user) {
                token = _token;
                state = _state;
                user = _user;
            }
            public string token { get; set; }
            public string state { get; set; }
            public string user { get; set; }
        }

        /// <summary>
        /// doTest is passed to doStart as its Secure flag.
        /// </summary>
        public bool Start(int port = 1337, int pendingAccepts = 5, bool doTest = false) {
            doStart(port, pendingAccepts, doTest);
            return true;
        }

        /// <summary>
        /// Depends on _server, which only doStart creates.
        /// </summary>
        public bool Stop() {
            doStop();
            return true;
        }

        // IAuthenticator
        public HttpServer.Authentication.IAuthenticationUser Authenticate(HttpServer.Headers.AuthorizationHeader h, string Realm, string type) {
            // Returns this server object as the authenticated user for any header, realm or type.
            return this;
        }
        /// <summary>
        /// Reports the Bearer scheme.
        /// </summary>
        public string Scheme {
            get {
                return "Bearer";
            }
        }

        /// <summary>
        /// The returned challenge is this object, read through its Name and HeaderValue members.
        /// </summary>
        public HttpServer.Headers.IHeader  CreateChallenge(string x) {
            return this;
        }

        // IAuthenticationUser
        public string Username {
            // Username, HA1, Password and Name all return the same constant, and their setters
            // discard the value.
            get {
                return "A";
            }
            set {
                //noop
            }
        }
        public string HA1 {
            get {
                return "A";
            }
            set {
                //noop
            }
        }
        public string Password {
            get {
                return "A";
            }
            set {
                //noop
            }
        }

        public string Name {
            get {
                return "A";
            }
        }

        /// <summary>
        /// Serves as the value of the challenge header returned by CreateChallenge.
        /// </summary>
        public string HeaderValue {
            get {
                return "POST";
            }
        }

        private void doStop() {
            Log.Info("Stopping Webserver");
            // The true argument is passed straight to the library's Stop.
            _server.Stop(true);
            Log.Info("Webserver stopped");
        }

        /// <summary>
        /// Handles the reply to the offline print-anywhere dialog.
        /// </summary>
        public void directPrintAtOfflinePrintAnywhereDone(byte[] response) {
            try {
                NotifyPrinting.directPrintAtOfflinePrintAnywhereRsp rsp = JsonConvert.DeserializeObject<NotifyPrinting.directPrintAtOfflinePrintAnywhereRsp>(System.Text.Encoding.UTF8.GetString(response));

                lock (sessions) {
                    // Stores the selected queue before signalling, so the woken DoPrint thread
                    // reads it. A reply for a session already removed after its timeout changes
                    // nothing.
                    if (sessions.TryGetValue(rsp.sess, out sessCtx ctx)) {
                        ctx.queueResID = rsp.selectedResID;
                        ctx._awaitUI.Set();
                    }
                    // TryGetValue leaves ctx null when no session matches, which is what this log
                    // line reports.
                    Log.Debug("WebService: Direct print while offline, session {0} found: {1}, queue: {2}", rsp.sess, ctx != null, rsp.selectedResID);
                }
            } catch (Exception e) {
                // Bad JSON, or a null session id, ends here and is only logged.
                Log.Debug("WebService: Direct print while offline, no session. ex: {0}", e.Message);
            }
        }

        /// <summary>
        /// Handles the reply to the ask-every-print dialog, matched to its job by the session id.
        /// </summary>
        public void askForPrintMethodDone(byte[] response) {
            try {
                NotifyPrinting.printLaterRsp rsp = JsonConvert.DeserializeObject<NotifyPrinting.printLaterRsp>(System.Text.Encoding.UTF8.GetString(response));

                lock (sessions) {
                    // Writes the user's choice into the session's UserInfo, then wakes the DoPrint
                    // thread that is waiting on it.
                    if (sessions.ContainsKey(rsp.sess)) {
                        sessions[rsp.sess].UI.printLater = rsp.printLater;
                        sessions[rsp.sess]._awaitUI.Set();

                        Log.Debug("WebService: Ask for printMethod, Session found. {0}, later: {1}", rsp.sess, rsp.printLater);
                    } else {
                        Log.Debug("WebService: Ask for printMethod, Session not found. {0}", rsp.sess);
                    }
                }
            } catch (Exception e) {
                // Parse errors or a null session id are logged as if no session was found; no
                // thread is woken.
                Log.Debug("WebService: Ask for printMethod, Session not found. ex: {0}", e.Message);
            }
        }

    }
}
