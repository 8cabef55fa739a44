/*
 * Sends HTTP requests from the client to the Torrario server and turns each reply into a
 * srvResponse holding the body text and status code. The JSON form of srvComm builds the URL from
 * a relative path and the tenant base URL, adds a bearer token, retries once after a 401, and
 * records timing and byte counts in StatMgr. When checkOnline is set, a 500, a 503 or any
 * exception turned into 500 starts an availability test, and that test's callback updates the
 * shared isServerRunning flag. While that flag is false, checked sends return 500 without any
 * network call. srvCommMultiPart builds a multipart/form-data body by hand from text fields and
 * FormFile parts, and ErrorContent and srvResponse are the data types carried in and out.
 */
using InstallerUtils;
using Newtonsoft.Json;
using PixAuthenticationComm;
using PixAuthenticationHandler;
using ZalneRen;
using SimpleLog;
using StatisticalManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

// This namespace handles everyting the DorbeDex needs to communicate with Torrario Server
namespace ServerCommunication
{
    /// <summary>
    /// Every member is static, so the online flag and OnlineChanged are shared by all callers in
    /// the process.
    /// </summary>
    public class ServerComm
    {
        private static object sync = new object();
        /// <summary>
        /// Starts true, so sends are allowed until an availability test reports otherwise;
        /// serverAvailableCB is the only code that assigns it.
        /// </summary>
        private static bool isServerRunning = true;
        public static bool isOnline { get { return isServerRunning; } }
        private static int testingServerCount = 0;

        /// <summary>
        /// Returns false when GetAT gives an empty value for the chosen user, or when getClientRT
        /// throws authException; otherwise returns getClientRT's own result.
        /// </summary>
        public static bool srvGetClientRF()
        {
            // Get any RF and use it
            string userAT = PixAuthHandler.getAnyUserAT();

            string clientRF = PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthUser, userAT);

            if (string.IsNullOrEmpty(clientRF))
            {
                return false;
            }
            bool status = true;
            try
            {
                status = AuthenticationComm.getClientRT(clientRF, "", false);
            }
            catch (AuthenticationComm.authException ex)
            {
                Log.Error("srvGetClientRF: Exception, cc = {0}", ex.StatusCode);
                status = false;
            }
            return status;
        }

        /// <summary>
        /// Stores the reported state and raises OnlineChanged only on a real change, so repeated
        /// reports of the same state notify nobody; it returns true in every case.
        /// </summary>
        private static bool serverAvailableCB(bool status)
        {
            bool changed = isServerRunning != status;
            isServerRunning = status;
            if (changed && OnlineChanged != null)
            {
                OnlineChanged(status);
            }
            return true;
        }

        /// <summary>
        /// Told isOnline's new value when it changes.
        /// </summary>
        public static Action<bool> OnlineChanged;

        /// <summary>
        /// The named-parameter form: a relative URL ("/internal/...") goes to the tenant's API
        /// with the client's token, an absolute one is called as it is, without a token.
        /// checkOnline false sends even while the server is taken as unavailable; traceActive,
        /// printURL and response choose what is logged.
        /// </summary>
        public static srvResponse srvComm(string url, string json = null, string method = "GET", bool traceActive = false, bool checkOnline = true, bool printURL = true, bool response = false)
        {
            // Anything that is not a well-formed absolute URI, such as "/internal/x" or "items",
            // counts as relative. The same flag is passed on as doAuth, so relative calls carry
            // the client token and absolute calls carry none.
            bool relative = !Uri.IsWellFormedUriString(url, UriKind.Absolute);
            if (printURL)
            {
                Log.Debug("SrvComm: {0} {1}", method, url);
            }
            if (traceActive && !string.IsNullOrEmpty(json))
            {
                Log.Debug("SrvComm: content: {0}", json);
            }
            // Calls the long form as the client, with isUser false and an empty userName, and with
            // secondTime false so one 401 retry is still allowed.
            srvResponse rsp = srvComm(url, relative, false, string.Empty, json, relative, method, false, checkOnline);
            if (traceActive)
            {
                Log.Debug("SrvComm: {0} {1} answered {2}", method, url, rsp.StatusCode);
            }
            if (response)
            {
                Log.Debug("SrvComm: answer: {0}", rsp.JSON);
            }
            return rsp;
        }

        /// <summary>
        /// Long form: returns a srvResponse for every path, and the body is filled in only for 200,
        /// 201, 204 (empty string) and 409. Note that the default method here is POST, while the
        /// named form defaults to GET.
        /// </summary>
        public static srvResponse srvComm(string resourceURL, bool isRelativeURL, bool isUser, string userName, string resourceContent, bool doAuth = true, string method = "POST", bool secondTime = false, bool checkOnline = true)
        {
            srvResponse status = null;
            HttpWebResponse response = null;
            HttpStatusCode statusCode = HttpStatusCode.OK;
            string responseStr = null;
            Stream reqstream = null;
            Stream respstream = null;
            StreamReader streamR = null;
            string fullURL = null;
            System.Diagnostics.Stopwatch sendTimer = new System.Diagnostics.Stopwatch();

            // Check if Service Tray is ready to communicate with Torrario Server.
            if (checkOnline && !isServerRunning)
            {
                // Returns at once while the server is taken as down, without sending anything and
                // without starting a new availability test.
                return new srvResponse(null, HttpStatusCode.InternalServerError);
            }

            if (!isRelativeURL)
            {
                if (string.IsNullOrEmpty(resourceURL))
                {
                    Log.Debug("SrvComm: ERROR, Empty URL");
                    // An empty absolute URL returns 501. An empty relative URL is not rejected
                    // here and resolves to the base URL plus "/".
                    return new srvResponse(responseStr, HttpStatusCode.NotImplemented);
                }
            }

            if (resourceContent == null)
            {
                // Null content becomes empty, so the body check further down treats both the same
                // and writes nothing.
                resourceContent = string.Empty;
            }

            try  
            {
                byte[] reqbuff = null;

                PixAuthHandler.Auth authUser = isUser ? PixAuthHandler.Auth.AuthUser : PixAuthHandler.Auth.AuthClient;

                if (doAuth)
                {
                    // Without usable credentials the request is never sent, and the 401 returned
                    // here does not trigger the retry path below.
                    if (!AuthenticationComm.TestAndGetCredentials(authUser, userName))
                    {
                        Log.Debug("SrvComm: no Credentails available, skipping send");
                        return new srvResponse(null, HttpStatusCode.Unauthorized);
                    }
                    // If user credentails needed, but the userName is "empty", then just take the first one.
                    if (authUser == PixAuthHandler.Auth.AuthUser)
                    {
                        if (string.IsNullOrEmpty(userName))
                        {
                            // The substituted user is also the one whose token goes into the
                            // header and the one passed to a 401 retry.
                            userName = PixAuthHandler.getAnyUserAT();
                            Log.Debug("SrvComm: userName was unspecified, find user with AT: {0}", userName);
                        }
                    }
                }
                if (isRelativeURL)
                {
                    // Example: if the formatted base is B, "items" and "/items" both become B +
                    // "/items", because a slash is inserted only when the path lacks one.
                    fullURL = String.Format(DefaultValues.ServerURL, DefaultValues.ServerPort, DefaultValues.TenantID);
                    if (resourceURL.StartsWith("/"))
                    {
                        fullURL += resourceURL;
                    } else
                    {
                        fullURL = fullURL + "/" + resourceURL;
                    }
                }
                else
                {
                    fullURL = resourceURL;
                }

                // A malformed URL throws here and is caught by the outer handler, which returns
                // 500.
                Uri uri = new Uri(fullURL);
                // ServicePoint settings are shared by every request to the same host. Without
                // Expect100Continue the body goes out without first waiting for a 100 Continue
                // reply, and turning off Nagle stops small writes from being held back.
                ServicePoint sp = ServicePointManager.FindServicePoint(uri);
                sp.UseNagleAlgorithm = false;
                sp.Expect100Continue = false;

                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = method;
                if (doAuth)
                {
                    // The token is read after TestAndGetCredentials succeeded for the same user
                    // and kind.
                    string auth_header = "Bearer " + PixAuthHandler.GetAT(authUser, userName);
                    req.Headers[HttpRequestHeader.Authorization] = auth_header;
                }

                // The product version of the process's entry assembly goes into the User-Agent on
                // every request.
                req.UserAgent = "Torrario Client (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion + ")";

                // A GET never gets a body or a content type, even when resourceContent is given.
                if (!method.Equals("GET"))
                {
                    if (method.Equals("PATCH"))
                    {
                        req.ContentType = "application/json-patch+json";
                    } else
                    {
                        req.ContentType = "application/json";
                    }
                    // A non-GET with empty content still declares Content-Length 0 and opens no
                    // request stream.
                    req.ContentLength = 0;
                    if (!string.IsNullOrEmpty(resourceContent))
                    {
                        reqbuff = Encoding.UTF8.GetBytes(resourceContent);
                        // The length is in UTF-8 bytes, not characters: for example, "é" counts as
                        // 2.
                        req.ContentLength = reqbuff.Length;
                        reqstream = req.GetRequestStream();
                        reqstream.Write(reqbuff, 0, reqbuff.Length);
                        reqstream.Close();
                    }
                }

                try
                {
                    sendTimer.Start();
                    // HttpWebRequest throws WebException for error statuses such as 401, 409 or
                    // 500, so those codes are picked up in the catch below.
                    response = (HttpWebResponse)req.GetResponse();
                    statusCode = response.StatusCode;
                } catch (WebException webException)
                {
                    if (webException.Response == null)
                    {
                        Log.Debug("SvrComm Exception ({0}): exception {1}", fullURL, webException.Message);
                        // A failure with no HTTP response maps to 500 only for the
                        // api.torrario.net host, which pauses all sending. Other hosts map to 404
                        // and never pause.
                        if (fullURL.Contains("api.torrario.net"))
                        {
                            statusCode = HttpStatusCode.InternalServerError;
                        } else
                        {
                            statusCode = HttpStatusCode.NotFound;
                        }
                    } else {
                        // An error body read here is what the 409 case returns; for other error
                        // statuses it is only logged.
                        statusCode = ((HttpWebResponse)webException.Response).StatusCode;
                        respstream = webException.Response.GetResponseStream();
                        streamR = new StreamReader(respstream);
                        responseStr = streamR.ReadToEnd();
                        Log.Debug("SrvComm Exception: Status: {0}, URL: {1},\nContent {2}", statusCode, fullURL, responseStr);
                        streamR.Close();
                        respstream.Close();
                    }
                    StatMgr.serverError(statusCode);
                }

                sendTimer.Stop();

                // Sent size is the body's byte count, or 0 when no body was written.
                StatMgr.setDataSent(sendTimer.ElapsedMilliseconds, reqbuff != null ? reqbuff.Length : 0);
                StatMgr.serverError(statusCode);
                switch (statusCode)
                {
                    case HttpStatusCode.OK: // 200
                    case HttpStatusCode.Created:  // 201
                        // Only these success codes read the body from the response object, which
                        // is non-null because GetResponse returned normally.
                        respstream = response.GetResponseStream();
                        streamR = new StreamReader(respstream);
                        responseStr = streamR.ReadToEnd();
                        streamR.Close();
                        respstream.Close();
                        // Received size is counted in characters of the decoded string, not in
                        // bytes.
                        StatMgr.setDataRecv(responseStr.Length);
                        return new srvResponse(responseStr, statusCode);

                    case HttpStatusCode.Conflict: // 409: the body names the resource that exists
                        // responseStr comes from the WebException branch. If no body was read, 0
                        // is recorded.
                        StatMgr.setDataRecv(responseStr == null ? 0 : responseStr.Length);
                        return new srvResponse(responseStr, statusCode);

                    case HttpStatusCode.NoContent: // 204
                        responseStr = String.Empty;
                        StatMgr.setDataRecv(0);
                        return new srvResponse(responseStr, statusCode);

                    case HttpStatusCode.Unauthorized: // 401
                        // Clears the stored token for this user kind and name before retrying, so
                        // the retry's TestAndGetCredentials call cannot reuse the rejected token.
                        PixAuthHandler.SetAT(authUser, string.Empty, userName);
                        StatMgr.setDataRecv(0);
                        if (!secondTime)
                        {
                            // Retries once with secondTime true, so a second 401 returns a null
                            // body instead of recursing again.
                            return srvComm(resourceURL, isRelativeURL, isUser, userName, resourceContent, doAuth, method, true, checkOnline);
                        } else
                        {
                            return new srvResponse(null, statusCode);
                        }

                    case HttpStatusCode.InternalServerError: // 500
                    case HttpStatusCode.ServiceUnavailable: //503
                        // The caller sees the real code (500 or 503). The local code is set to 500
                        // only so that the check after the try starts an availability test for
                        // both.
                        status = new srvResponse(null, statusCode);
                        statusCode = HttpStatusCode.InternalServerError;
                        break;

                    // Other codes, such as 400, 403 or the 404 used for unreachable non-Torrario
                    // hosts, return a null body and never start an availability test.
                    default:
                        StatMgr.setDataRecv(0);
                        return new srvResponse(null, statusCode);
                }
            }
            catch (Exception ex)
            {
                // Any other exception in building, sending or reading becomes 500, whatever the
                // host, and so can start an availability test.
                Log.Error("SrvComm: Exception2: URL: {0}", fullURL);
                Log.Error("srvComm: Exception2 ", ex);
                status = new srvResponse(null, HttpStatusCode.InternalServerError);
                statusCode = HttpStatusCode.InternalServerError;
            } finally {
                // Runs for the early returns inside the switch as well, so the response is closed
                // on every path that got one.
                if (response != null)
                {
                    response.Close();
                }
                response = null;
            }

            // Only this point starts an availability test. isServerRunning is not changed here, so
            // checked sends keep going until the callback reports the server as down.
            if (checkOnline && statusCode == HttpStatusCode.InternalServerError)
            {
                // Start a test for server up
                InstallerUtils.serverAvailable.waitForServerAvailability("api.torrario.net", serverAvailableCB);
            }
            // Reached only from the 500/503 case or the exception handler, and both set status, so
            // the value returned here is never null.
            return status;
        }

        /// <summary>
        /// The named-parameter form: posts content with the client's token.
        /// </summary>
        public static srvResponse srvCommMultiPart(string URL, Dictionary<string, object> content, bool traceActive = false)
        {
            // Sends as the client with POST. The result is logged only when tracing, and it is
            // returned unchanged.
            srvResponse rsp = srvCommMultiPart(URL, false, content);
            if (traceActive)
            {
                Log.Debug("SrvCommMultiPart: POST {0} answered {1}", URL, rsp.StatusCode);
            }
            return rsp;
        }

        /// <summary>
        /// Unlike srvComm, this form skips the isServerRunning check, the credential test, the 401
        /// retry and the availability test, and it never fills in a 409 body.
        /// </summary>
        public static srvResponse srvCommMultiPart(string URL, bool isUser, Dictionary<string, object> parameters, string method = "POST")
        {
            srvResponse status;
            HttpWebResponse response = null;
            string responseStr = null;
            Stream respstream = null;
            StreamReader streamR = null;
            System.Diagnostics.Stopwatch sendTimer = new System.Diagnostics.Stopwatch();

            try
            {
                int total_send = 0;
                // The boundary comes from the current tick count in hex, so each call is very
                // likely to use a different one.
                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");

                // The leading CRLF in front of each delimiter ends the previous part's data, which
                // is written without a trailing newline of its own.
                byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

                var req = (HttpWebRequest)WebRequest.Create(URL);
                req.UserAgent = "Torrario Client (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion + ")";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Method = method;
                req.KeepAlive = true;

                // Takes the token stored under an empty user name for the chosen kind and does not
                // check first whether one exists.
                string auth_header = "Bearer " + PixAuthHandler.GetAT(isUser ? PixAuthHandler.Auth.AuthUser : PixAuthHandler.Auth.AuthClient, "");
                req.Headers[HttpRequestHeader.Authorization] = auth_header;

                // With null or empty parameters, no request stream is opened and the request goes
                // out with no body written.
                if (parameters != null && parameters.Count > 0)
                {
                    using (Stream reqstream = req.GetRequestStream())
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            reqstream.Write(boundarybytes, 0, boundarybytes.Length);
                            total_send += boundarybytes.Length;
                            // FormFile values become file parts, and every other value becomes a
                            // text field through string concatenation, so a null value is sent as
                            // an empty field.
                            if (parameter.Value is FormFile)
                            {
                                FormFile formFile = parameter.Value as FormFile;
                                string header = "Content-Disposition: form-data; name=\"" + parameter.Key + "\"; filename=\"" + formFile.Name + "\"\r\n" + "Content-Type: " + formFile.ContentType + "\r\n\r\n";

                                byte[] header_bytes = Encoding.UTF8.GetBytes(header);
                                reqstream.Write(header_bytes, 0, header_bytes.Length);
                                total_send += header_bytes.Length;

                                // Copies the file in 32768-byte chunks, and every byte written is
                                // added to total_send for the statistics.
                                byte[] fileBytes = new byte[32768];
                                int i;
                                // A FormFile with a Stream is read from its current position to
                                // the end, and that stream is left open. Without one, FilePath is
                                // opened and closed here.
                                if (formFile.Stream == null) {
                                    using (FileStream fileStream = File.OpenRead(formFile.FilePath))
                                    {
                                        while ((i = fileStream.Read(fileBytes, 0, fileBytes.Length)) != 0)
                                        {
                                            reqstream.Write(fileBytes, 0, i);
                                            total_send += i;
                                        }
                                        fileStream.Close();
                                    }
                                } else
                                {
                                    while ( (i = formFile.Stream.Read(fileBytes, 0, fileBytes.Length)) != 0)
                                    {
                                        reqstream.Write(fileBytes, 0, i);
                                        total_send += i;
                                    }
                                }

                            } else
                            {
                                string data = "Content-Disposition: form-data; name=\"" + parameter.Key + "\"\r\n\r\n" + parameter.Value;
                                byte[] data_bytes = Encoding.UTF8.GetBytes(data);
                                reqstream.Write(data_bytes, 0, data_bytes.Length);
                                total_send += data_bytes.Length;
                            }
                        }
                        // The closing delimiter adds "--" after the boundary and must come after
                        // the last part.
                        byte[] endbytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                        reqstream.Write(endbytes, 0, endbytes.Length);
                        total_send += endbytes.Length;
                        reqstream.Close();

                    }
                }

                HttpStatusCode statusCode;
                try
                {
                    sendTimer.Start();
                    response = (HttpWebResponse)req.GetResponse();
                    statusCode = response.StatusCode;
                } catch (WebException webException)
                {
                    if (webException.Response == null)
                    {
                        Log.Debug("SvrCommMulti Exception: exception ", webException);
                        // A failure with no HTTP response maps to 410 Gone, which falls to the
                        // default case and returns a null body.
                        statusCode = HttpStatusCode.Gone;
                    } else
                    {
                        statusCode = ((HttpWebResponse)webException.Response).StatusCode;
                        respstream = webException.Response.GetResponseStream();
                        streamR = new StreamReader(respstream);
                        Log.Debug("SrvCommMulti Exception: Status: {0}, URL: {1},\nContent {2}", statusCode, URL, streamR.ReadToEnd());
                        streamR.Close();
                        respstream.Close();
                    }
                }

                sendTimer.Stop();
                // total_send counts every delimiter, header and data byte written, or stays 0 when
                // no body was written.
                StatMgr.setDataSent(sendTimer.ElapsedMilliseconds, total_send);
                StatMgr.serverError(statusCode);
                switch (statusCode)
                {
                    case HttpStatusCode.OK: // 200
                    case HttpStatusCode.Created: // 201

                        respstream = response.GetResponseStream();
                        streamR = new StreamReader(respstream);
                        responseStr = streamR.ReadToEnd();
                        streamR.Close();
                        respstream.Close();

                        StatMgr.setDataRecv(responseStr.Length);
                        status = new srvResponse(responseStr, statusCode);
                        break;

                    // 202 and 204 give an empty string instead of null, so callers can tell an
                    // accepted empty reply from a failure.
                    case HttpStatusCode.Accepted: // 202
                    case HttpStatusCode.NoContent: //204
                        responseStr = String.Empty;
                        StatMgr.setDataRecv(0);
                        status = new srvResponse(responseStr, statusCode);
                        break;

                    default:
                        StatMgr.setDataRecv(0);
                        status = new srvResponse(null, statusCode);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("SrvCommMulti: Exception2: URL: {0}", URL);
                Log.Error("srvCommMulti: Exception2 ", ex);
                // Any exception, including a missing file or a failed write, returns 500 with a
                // null body.
                status = new srvResponse(null, HttpStatusCode.InternalServerError);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
                response = null;
            }
            return status;
        }

        /// <summary>
        /// Name goes into the part's filename, ContentType into its Content-Type header, and Stream
        /// takes precedence over FilePath when both are set.
        /// </summary>
        public class FormFile
        {
            public string Name { set; get; }
            public string ContentType { set; get; }
            public string FilePath { set; get; }
            public Stream Stream { set; get; }
        }

        /// <summary>
        /// Every instance gets a fresh GUID as its id, so two errors built from the same values
        /// still differ.
        /// </summary>
        public class ErrorContent
        {
            public string id { get; set; }
            public string originatingService { get; set; }
            public HttpStatusCode statusCode { get; set; }
            public DefaultValues.ErrorCodes errorCode { get; set; }
            public string errorText { get; set; }

            public ErrorContent(string _service, HttpStatusCode _statusCode, DefaultValues.ErrorCodes _errorCode, string _errorText)
            {
                Guid myuuid = Guid.NewGuid();
                id = myuuid.ToString();
                originatingService = _service;
                statusCode = _statusCode;
                errorCode = _errorCode;
                errorText = _errorText;
                Log.Debug("ServerComm: Creating Error Content, Service: {0}, Text: {1}, ID: {2}", originatingService, errorText, id);
            }

            /// <summary>
            /// Serializes the public properties with Json.NET, where the enum properties come out
            /// as numbers by default. A serialization failure is logged and an empty string is
            /// returned.
            /// </summary>
            public string makeJSON()
            {
                string serializedContent = string.Empty;
                try
                {
                    serializedContent = JsonConvert.SerializeObject(this);
                } catch (Exception ex)
                {
                    Log.Debug("ServerComm: Error serializing Content", ex);
                }
                return serializedContent;
            }
        }

        /// <summary>
        /// JSON is null when no body was read and an empty string for no-content replies, so
        /// callers should check StatusCode before parsing.
        /// </summary>
        public class srvResponse
        {
            public string JSON;
            public HttpStatusCode StatusCode;

            public srvResponse(string _JSON, HttpStatusCode _status)
            {
                JSON = _JSON;
                StatusCode = _status;
            }
        }
    }


}
