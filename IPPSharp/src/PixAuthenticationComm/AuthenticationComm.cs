/*
 * Obtains and renews OAuth tokens from an authentication server through form-encoded HTTP POSTs,
 * and stores the results through PixAuthHandler, keyed by auth type (client or user) and user
 * name. TestAndGetCredentials and TestCredentials are the entry points. Under one shared Mutex
 * they first look for a stored access token, then try a refresh-token grant through GetToken. For
 * client credentials they can also trade a user access token for a client refresh token through
 * getClientRT and then refresh that. Only TestAndGetCredentials falls back to the login callback
 * registered with setCallback. Both network methods read the static isServerRunning flag, which
 * serverAvailableCB sets from the availability watcher; while it is false, they throw
 * authException at once.
 */
using System;
using PixAuthenticationHandler;
using ZalneRen;
using SimpleLog;
using InstallerUtils;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Threading;
using System.Net;
using System.Text;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Diagnostics;


namespace PixAuthenticationComm
{

    /*! \brief  AuthenticationComm
     *        This class takes care of the client server communication. The main
     *        purpose to get new tokens from the server. The class has its own mutex
     *        due to the fact that if 30 jobs arrive at the same time, and if so only
     *        one auth request will be issued to the server.
     */
    public class AuthenticationComm
    {
        /// <summary>
        /// JSON body of a token response. access_token and refresh_token are marked
        /// Required.Always, so Newtonsoft throws during deserialization when either is missing. The
        /// callers catch that throw and turn it into a BadRequest status, which never starts the
        /// server-availability wait.
        /// </summary>
        public class OAuthResponse
        {
            [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
            public string access_token { get; set; }        //< Received access token
            [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
            public string refresh_token { get; set; }        //< Received refresh token
            public int expires_in { get; set; }            //< The validation time for the access token
            public string error { get; set; }            //< The status of the error.
            public string error_description { get; set; }            //< A clear text description of what went wrong.
            public string error_uri { get; set; }            //< Link to a web site describing the cause of the error.
            public string state { get; set; }            //< State, not currently used.
        }

        /// <summary>
        /// Carries the HTTP status of a failed exchange. getClientRT and GetToken throw it when the
        /// server is marked down, or when a request ends with status InternalServerError and no
        /// success. Both Test methods catch it, log the status and return false.
        /// </summary>
        public class authException : Exception
        {
            /// <summary>
            /// For an exception raised before any request is made, this is InternalServerError.
            /// </summary>
            public HttpStatusCode StatusCode;

            public authException(HttpStatusCode _status)
            {
                StatusCode = _status;
            }
        }

        /// <summary>
        /// The callback receives a user name and returns whether the login succeeded. Until it is
        /// set, doLoginDialog returns false without showing anything.
        /// </summary>
        static public void setCallback(Func<string, bool> _login)
        {
            loginUI = _login;
        }

        /// <summary>
        /// Runs the login callback at most once at a time. While loginInProgress is set, a second
        /// call returns false at once instead of opening another dialog. The flag is cleared after
        /// the callback returns, and the callback's result is passed through unchanged.
        /// </summary>
        static public bool doLoginDialog(string userName)
        {

            if ((!loginInProgress) && (loginUI != null))
            {
                loginInProgress = true;
                bool res = loginUI(userName);
                loginInProgress = false;
                return res;
            }
            return false;
        }
        /// <summary>
        /// Handed to waitForServerAvailability as its callback. It copies the reported status into
        /// isServerRunning, which gates every later getClientRT and GetToken call, and it returns
        /// true in every case.
        /// </summary>
        static bool serverAvailableCB(bool status)
        {
            isServerRunning = status;
            return true;
        }
        /// <summary>
        /// Trades the user access token, sent as a Bearer header, for client tokens tied to
        /// DefaultValues.WSId. On a 200 or 201 reply it stores the client refresh and access tokens
        /// and returns true. Other statuses return false, except the InternalServerError path at
        /// the end, which throws.
        /// </summary>
        static public bool getClientRT(string userToken, string userName, bool secondTime = false)
        {
            // While the server is marked down, the method fails fast with no network traffic. It
            // throws rather than returning false, so callers can tell an outage apart from a
            // rejected token.
            if (!isServerRunning)
            {
                throw new authException(HttpStatusCode.InternalServerError);
            }
            // With no WS id there is nothing to request, so the method returns false without an
            // exception and leaves the stored tokens untouched.
            if (String.IsNullOrEmpty(DefaultValues.WSId))
            {
                Log.Debug("AuthComm: getClientRT, No WS, skipping token request");
                return false;
            }

            HttpWebResponse rsp = null;
            // Starts as InternalServerError, so any path that never gets a real status is treated
            // as the server being unavailable by the check at the end.
            HttpStatusCode Rsp_StatusCode = HttpStatusCode.InternalServerError;
            

            // The stopwatch is started only just before GetResponse, so the time sent to the
            // statistics covers waiting for the reply, not building or writing the request.
            Stopwatch stopwatch = new Stopwatch();
            bool success = false;
            try
            {
                // ClientAuthURL is a format string with the auth port substituted at {0}.
                string url = String.Format(DefaultValues.ClientAuthURL, DefaultValues.authPort);
                string format = "grant_type=client_token&client_id=YOUR_CLIENT_ID&client_secret=YOUR_CLIENT_SECRET&ws_resource_uri={0}";
                // The WS id goes into the form body as it stands. Unlike the token in GetToken, it
                // is not passed through EscapeDataString.
                string content = String.Format(format, DefaultValues.WSId);


                // The body is encoded as UTF-8 bytes so that ContentLength can be set from the
                // byte count rather than the character count.
                byte[] post_data = Encoding.UTF8.GetBytes(content);

                HttpWebRequest req = null;
                Stream reqStream = null;
                Uri myUri;
                ServicePoint spi;

                try
                {
                    Log.Debug("AuthComm: getClientRT, WS: {0}", DefaultValues.WSId);

                    myUri = new Uri(url);
                    // FindServicePoint returns the ServicePoint shared by all requests to this
                    // endpoint, so these two settings also apply to every other request sent
                    // there.
                    spi = ServicePointManager.FindServicePoint(myUri);
                    // Setting Expect100Continue to false sends the body right away instead of
                    // first waiting for a 100-Continue reply.
                    spi.Expect100Continue = false;
                    spi.UseNagleAlgorithm = false;

                    req = (HttpWebRequest)WebRequest.Create(myUri);
                    req.Method = "POST";
                    // The User-Agent carries the ProductVersion of the entry assembly's file.
                    req.UserAgent = "Torrario Client (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion + ")";
                    req.ContentType = "application/x-www-form-urlencoded";
                    string bearer = String.Format("Bearer {0}", userToken);
                    // A 401 reply means the server rejected this user token; the Unauthorized case
                    // below handles that.
                    req.Headers[HttpRequestHeader.Authorization] = bearer;
                    // ContentLength must equal the number of bytes written next, or the request
                    // fails.
                    req.ContentLength = post_data.Length;
                    reqStream = req.GetRequestStream();
                    reqStream.Write(post_data, 0, post_data.Length);
                    reqStream.Close();

                    stopwatch.Start();
                    rsp = (HttpWebResponse)req.GetResponse();
                    Rsp_StatusCode = rsp.StatusCode;
                }
                catch (WebException Ex)
                {
                    // timeout  - server suddenly unavailable etc.
                    if (Ex.Response != null)
                    {
                        // HttpWebRequest reports 4xx and 5xx replies as a WebException, so the
                        // real status and the error body are recovered here from Ex.Response.
                        Rsp_StatusCode = ((HttpWebResponse)Ex.Response).StatusCode;
                        reqStream = Ex.Response.GetResponseStream();
                        StreamReader readStream = new StreamReader(reqStream);

                        Log.Error("AuthComm: getClientRT Rsp Content {0}", readStream.ReadToEnd());
                        readStream.Close();
                        reqStream.Close();
                    }
                    else
                    {
                        // With no response at all (timeout, refused connection, name lookup
                        // failure), the status is set to 500 so the availability wait below is
                        // triggered.
                        Rsp_StatusCode = HttpStatusCode.InternalServerError;
                    }
                    Log.Error("AuthComm: getClientRT Exception ", Ex);
                }
                // The statistics are recorded on failure too. If the request failed before Start
                // was called, the elapsed time is 0.
                stopwatch.Stop();
                StatisticalManager.StatMgr.setDataSent(stopwatch.ElapsedMilliseconds, post_data.Length);

                // serverError receives every status, the successful ones included.
                StatisticalManager.StatMgr.serverError(Rsp_StatusCode);

                switch (Rsp_StatusCode)
                {
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Created:
                        {

                            // Reached only after GetResponse returned normally, so rsp holds the
                            // reply body here.
                            reqStream = rsp.GetResponseStream();
                            StreamReader readStream = new StreamReader(reqStream);
                            string data = readStream.ReadToEnd();
                            readStream.Close();
                            reqStream.Close();
                            StatisticalManager.StatMgr.setDataRecv(data.Length);

                            bool success_json = true;
                            OAuthResponse JsonContent = new OAuthResponse();

                            try
                            {
                                JsonContent = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthResponse>(data);
                            }
                            catch (Exception Ex)
                            {
                                Log.Error("AuthComm: GetClientRT Data length {0}, ex: {1}", data.Length, Ex.Message);
                                // Setting the status to BadRequest keeps a malformed body from
                                // being mistaken for a server outage by the check after the try
                                // block.
                                Rsp_StatusCode = HttpStatusCode.BadRequest;
                                success_json = false;
                            }

                            if (JsonContent == null)
                            {
                                Log.Error("AuthComm: GetClientRT Data length {0}", data.Length);
                                Rsp_StatusCode = HttpStatusCode.BadRequest;
                                success_json = false;
                            }

                            if (success_json)
                            {
                                // The client tokens are stored under AuthClient with a null user
                                // name, so there is one set of client tokens rather than one per
                                // user.
                                PixAuthHandler.SetRT(PixAuthHandler.Auth.AuthClient, JsonContent.refresh_token, null);
                                PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, JsonContent.access_token, null);
                            }
                            success = true;
                            break;
                        }
                    case HttpStatusCode.Unauthorized:
                        // Bearer token (user) not valid. Allthough we should most likely have a valid user token..
                        // Return empty AT for user after garbaging RT for client.

                        PixAuthHandler.SetRT(PixAuthHandler.Auth.AuthClient, string.Empty, null);
                        // On a 401 the client refresh token is cleared and the user's access token
                        // is wiped. The next TestAndGetCredentials call then finds no user access
                        // token and goes through refresh or login again.
                        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthUser, string.Empty, userName);

                        StatisticalManager.StatMgr.setDataRecv(0);
                        
                        break;

                    // The default label shares this block, so any status not listed elsewhere only
                    // records zero received bytes and returns false without an exception.
                    case HttpStatusCode.PaymentRequired:    // 402
                    case HttpStatusCode.Forbidden:          // 403
                    default:
                        StatisticalManager.StatMgr.setDataRecv(0);
                        break;

                    case HttpStatusCode.NotFound:           // 404 Most likely wrong WS, don't know..
                        StatisticalManager.StatMgr.setDataRecv(0);
                        // The server does not recognise the WS, so empty WS and network values are
                        // written through setWSAndNetworkinRegistry.
                        DefaultValues.setWSAndNetworkinRegistry(string.Empty, string.Empty);
                        break;
                    case HttpStatusCode.InternalServerError:    // 500
                    case HttpStatusCode.ServiceUnavailable:     // 503
                        // A 503 is mapped to 500 so the check after the try block treats both as
                        // the server being unavailable.
                        Rsp_StatusCode = HttpStatusCode.InternalServerError;
                        StatisticalManager.StatMgr.setDataRecv(0);
                        break;
                }
            }
            catch (System.Exception Ex)
            {
                // Any other failure (a bad URL, a stream error, a statistics call) clears the
                // client refresh token and returns false. This early return skips the availability
                // wait and the throw.
                Log.Debug("AuthComm: getClientRT Exception2, ex: {0} ", Ex.Message);
                PixAuthHandler.SetRT(PixAuthHandler.Auth.AuthClient, string.Empty, null);
                return false;
            }
            
            finally
            {
                // The finally block closes the response on every path, the early return in the
                // catch included.
                if (rsp != null)
                    rsp.Close();
                rsp = null;
            }
            // Only an unsuccessful InternalServerError result starts the wait and throws. For
            // example, a timeout gives status 500, so the watcher is started and
            // authException(500) is thrown. A 404 only returns false.
            if (  (!success) && ((Rsp_StatusCode == HttpStatusCode.InternalServerError)) )
            {
                // The watcher reports back through serverAvailableCB, which is how isServerRunning
                // gets updated.
                InstallerUtils.serverAvailable.waitForServerAvailability("auth.torrario.example", serverAvailableCB);

                throw new authException(Rsp_StatusCode);
            }
            return success;
        }


        /*! \brief  GetToken
         *          function choices based on isAt.
         *          isAT true  -> Refresh token grant for the corresponding id.
         *          isAT false -> Authorization code grant (1 time!).
         *  
         *  \param  token - refresh token or authenitaion input token
         *  \param  URI             - login redirect URI
         *  \param  ID              - Should be same as Refresh token ID - 'client' or 'user'
         *  \param  isAt            - true  -> token == refresh token,
         *                            false -> token = auth.token
         *  \return bool            - true  -> success
         *                            false -> failed
         */
        static public bool GetToken(string token, string URI, bool isAT, PixAuthHandler.Auth ID, string userName = null)
        {
            // Same fast failure as in getClientRT: no request is made while isServerRunning is
            // false.
            if (!isServerRunning)
            {
                throw new authException(HttpStatusCode.InternalServerError);
            }
            // An empty token returns false before any request, so nothing is stored or cleared.
            if (String.IsNullOrEmpty(token))
            {
                Log.Debug("AuthComm: getToken, NO token, ID: {0}, type: {1}", ID, (isAT) ? "Refresh Token" : "Authorization Token");
                return false;
            }
            HttpWebResponse rsp = null;

            HttpStatusCode Rsp_StatusCode = HttpStatusCode.InternalServerError;
            
            Stopwatch stopwatch = new Stopwatch();
            bool success = false;

            // User tokens are stored per user name, so an AuthUser request without one is refused
            // before contacting the server.
            if ( (ID == PixAuthHandler.Auth.AuthUser) && (string.IsNullOrEmpty(userName)) )
            {
                Log.Error("AuthComm:getToken. No userName supplied");
                return false;
            }
            try
            {
                // TokenURL is a format string with the auth port substituted at {0}. Unlike
                // getClientRT, this request sends no Authorization header.
                string url = String.Format(DefaultValues.TokenURL, DefaultValues.authPort);

                // Must be sent with content - application/x-www-form-urlencoded
                string format;
                string content;

                if (isAT)
                {
                    Log.Debug("AuthComm: Refresh Token, ID: {0}", ID);
                    format = "grant_type=refresh_token&refresh_token={0}&client_id=YOUR_CLIENT_ID&client_secret=YOUR_CLIENT_SECRET";
                    // The refresh token is URL-encoded so that characters such as '+' or '/'
                    // survive form decoding. For example, a token "a+b" is sent as "a%2Bb".
                    content = String.Format(format, Uri.EscapeDataString(token));
                }
                else
                {
                    Log.Debug("AuthComm: Authorization Token, ID: {0}", ID);
                    format = "grant_type=authorization_code&code={0}&redirect_uri={1}&client_id=YOUR_CLIENT_ID&client_secret=YOUR_CLIENT_SECRET";
                    // The code is URL-encoded; the URI is not, so a URI with reserved characters
                    // reaches the server as it stands.
                    content = String.Format(format, Uri.EscapeDataString(token), URI);
                }

                byte[] post_data = Encoding.UTF8.GetBytes(content);

                HttpWebRequest req = null;
                Stream reqStream = null;
                Uri myUri;
                ServicePoint spi;

                try
                {
                    myUri = new Uri(url);
                    spi = ServicePointManager.FindServicePoint(myUri);
                    spi.Expect100Continue = false;
                    spi.UseNagleAlgorithm = false;

                    req = (HttpWebRequest)WebRequest.Create(myUri);
                    req.Method = "POST";
                    req.UserAgent = "Torrario Client (" + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).ProductVersion + ")";
                    req.ContentType = "application/x-www-form-urlencoded";
                    req.ContentLength = post_data.Length;
                    reqStream = req.GetRequestStream();
                    reqStream.Write(post_data, 0, post_data.Length);
                    reqStream.Close();

                    // As in getClientRT, the timing covers only the wait for the response.
                    stopwatch.Start();
                    rsp = (HttpWebResponse)req.GetResponse();
                    Rsp_StatusCode = rsp.StatusCode;

                }
                catch (WebException Ex)
                {
                    // timeout  - server suddenly unavailable etc.
                    if (Ex.Response != null)
                    {
                        // A 4xx or 5xx reply arrives as a WebException; its status and body are
                        // read from Ex.Response.
                        Rsp_StatusCode = ((HttpWebResponse)Ex.Response).StatusCode;
                        reqStream = Ex.Response.GetResponseStream();
                        StreamReader readStream = new StreamReader(reqStream);

                        Log.Error("AuthComm: getToken Rsp Content {0}", readStream.ReadToEnd());
                        readStream.Close();
                        reqStream.Close();
                    }
                    else
                    {
                        // With no response, the status is set to 500 so that the availability wait
                        // below runs.
                        Rsp_StatusCode = HttpStatusCode.InternalServerError;
                    }
                    Log.Debug("AuthComm: getToken Exception ", Ex);
                }
                stopwatch.Stop();
                StatisticalManager.StatMgr.setDataSent(stopwatch.ElapsedMilliseconds, post_data.Length);
                // Every status, including 200, is passed to serverError.
                StatisticalManager.StatMgr.serverError(Rsp_StatusCode);
                switch (Rsp_StatusCode)
                {
                    // Only a 200 reply counts as success here; a 201 falls into the default case,
                    // unlike in getClientRT.
                    case HttpStatusCode.OK:
                        {
                            reqStream = rsp.GetResponseStream();

                            StreamReader readStream = new StreamReader(reqStream);
                            string data = readStream.ReadToEnd();
                            readStream.Close();
                            reqStream.Close();

                            StatisticalManager.StatMgr.setDataRecv(data.Length);

                            bool success_json = true;
                            OAuthResponse JsonContent= null;

                            try
                            {
                                JsonContent = Newtonsoft.Json.JsonConvert.DeserializeObject<OAuthResponse>(data);

                            }
                            catch (Exception Ex)
                            {
                                Log.Error("AuthComm: GetToken Data length {0}, ex: {1}", data.Length, Ex.Message);
                                // BadRequest keeps a body that cannot be parsed from triggering
                                // the server-availability wait.
                                Rsp_StatusCode = HttpStatusCode.BadRequest;
                                success_json = false;
                            }

                            if (JsonContent == null)
                            {
                                Log.Error("AuthComm: GetToken Data length {0}", data.Length);
                                Rsp_StatusCode = HttpStatusCode.BadRequest;
                                success_json = false;
                            }

                            if (success_json)
                            {
                                // Both tokens are stored under the requested ID and user name.
                                // Callers pass a null user name for AuthClient.
                                PixAuthHandler.SetRT(ID, JsonContent.refresh_token, userName);
                                PixAuthHandler.SetAT(ID, JsonContent.access_token, userName);
                                // success becomes true only when the body parsed, so a 200 with
                                // bad JSON returns false.
                                success = true;
                            }
                            break;
                        }

                    case HttpStatusCode.PaymentRequired:    // 402
                    case HttpStatusCode.NotFound:           // 404
                    case HttpStatusCode.InternalServerError:    // 500
                    case HttpStatusCode.Gone:               // 410
                    case HttpStatusCode.ServiceUnavailable: // 503
                    default:
                        // Unlike getClientRT, a 503 keeps its own code here, so only a 500 or a
                        // missing response reaches the availability wait below.
                        Log.Debug("AuthComm: ERROR Status code: {0}", Rsp_StatusCode);
                        StatisticalManager.StatMgr.setDataRecv(0);
                        break;

                    case HttpStatusCode.Unauthorized:       // 401
                    case HttpStatusCode.Forbidden:          // 403
                        Log.Debug("AuthComm: Token not valid, status code: {0}", Rsp_StatusCode);
                        // A 401 or 403 clears only the access token. The stored refresh token is
                        // left as it was.
                        PixAuthHandler.SetAT(ID, string.Empty, userName);
                        StatisticalManager.StatMgr.setDataRecv(0);
                        break;

                }
            }
            catch (System.Exception Ex)
            {
                // Unexpected failures clear the access token for this ID and user name and return
                // false, without the availability wait.
                Log.Error("AuthComm: GetToken Exception2, {0}", Ex.Message);
                PixAuthHandler.SetAT(ID, string.Empty, userName);
                return false;
            }
            finally
            {
                // The response is released in every case, including the early return in the catch.
                if (rsp != null)
                    rsp.Close();
                rsp = null;
            }
            // A failed exchange that ended as InternalServerError starts the availability watcher
            // and throws. Callers such as TestAndGetCredentials catch the exception and report
            // false.
            if ((!success) && (Rsp_StatusCode == HttpStatusCode.InternalServerError))
            {
                InstallerUtils.serverAvailable.waitForServerAvailability("auth.torrario.example", serverAvailableCB);
                throw new authException(Rsp_StatusCode);
            }
            return success;
        }

        /*! \brief  TestAndGetCredentials
         *          Makes sure a valid access token is available for the given auth type,
         *          refreshing tokens or showing the login dialog if needed.
         *          This function returns true or false - authentication exceptions are caught.
         *  \param  ID               - Auth type
         *  \param  userNameSupplied - user name, may be empty
         *  \return bool - true  The log in is given.
         *                 false The login is *not* given.
         */
        static public bool TestAndGetCredentials(PixAuthHandler.Auth ID, string userNameSupplied)
        {
            // userName is kept apart from userNameSupplied because it may be replaced below by a
            // name found in storage. The later checks still look at the original argument.
            string userName = string.Empty;
            if (!string.IsNullOrEmpty(userNameSupplied))
            {
                userName = (string)userNameSupplied.Clone();
            }
            string accessToken;
            try
            {
                // Make sure only one thread does the login at the same time.
                if (credentials.WaitOne())
                {
                    // First of all - if an access token is set - return true.
                    if ((ID == PixAuthHandler.Auth.AuthUser) && (string.IsNullOrEmpty(userName)))
                    {
                        // For a user request with no name, the name returned by getAnyUserAT is
                        // used.
                        userName = PixAuthHandler.getAnyUserAT();
                    }
                    // GetAT returns an empty string when no access token is stored; a stored token
                    // is accepted without contacting the server.
                    if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                    {
                        return true;
                    }

                    string refreshToken;
                    if ((ID == PixAuthHandler.Auth.AuthUser) && (string.IsNullOrEmpty(userName)))
                    {
                        // getAnyUserRT returns a refresh token and, through the out parameter, the
                        // user name it belongs to, so the refresh below stores the tokens under
                        // that user.
                        refreshToken = PixAuthHandler.getAnyUserRT(out userName);
                    }
                    else
                    {
                        refreshToken = PixAuthHandler.GetRT(ID, userName);
                    }

                    if (!String.IsNullOrEmpty(refreshToken))
                    {
                        // The bool result is ignored. GetToken writes the new access token into
                        // PixAuthHandler, so success is judged by reading it back. An
                        // authException thrown here goes to the catch below and ends in false.
                        AuthenticationComm.GetToken(refreshToken, null, true, ID, userName);
                        // If the access token is not set, either server is down (false)
                        // or log in incorrect either way not sucess..
                        if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                        {
                            return true;
                        }
                    }

                    // Neither a stored nor a refreshed access token was available, so the method
                    // falls back according to the auth type.
                    switch (ID)
                    {
                        case PixAuthHandler.Auth.AuthUser:
                            // The dialog receives the name as supplied, which may be empty. Its
                            // result is ignored; the stored access token decides the outcome.
                            doLoginDialog(userNameSupplied);
                            if (string.IsNullOrEmpty(userNameSupplied))
                            {
                                // With no name supplied, any user holding an access token after
                                // the dialog is accepted. If there is none, the method returns
                                // false.
                                userName = PixAuthHandler.getAnyUserAT();
                                if (string.IsNullOrEmpty(userName))
                                {
                                    return false;
                                }
                            }
                            if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                            {
                                return true;
                            }

                            break;
                        // Client tokens come from a chain: a user access token, then getClientRT
                        // for a client refresh token, then GetToken for the client access token.
                        // The chain is tried with the stored user access token, then after
                        // refreshing the user token, then after a login dialog.
                        case PixAuthHandler.Auth.AuthClient:
                            if (string.IsNullOrEmpty(userNameSupplied))
                            {
                                // With no name supplied, any user holding an access token is used.
                                // The name may still be empty, and then the lookup below finds
                                // nothing.
                                userName = PixAuthHandler.getAnyUserAT();
                            }
                            // Do we have an access token : get a new client reftresh token.
                            accessToken = PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthUser, userName);
                            if (accessToken != string.Empty)
                            {
                                // The return value is ignored; whether a client refresh token was
                                // stored is checked next instead.
                                AuthenticationComm.getClientRT(accessToken, userName, false);
                                // If no timeout - get the Client access  token.

                                refreshToken = PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthClient, null);
                                if (refreshToken != string.Empty)
                                {
                                    AuthenticationComm.GetToken(refreshToken, null, true, PixAuthHandler.Auth.AuthClient, null);
                                    if (PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthClient, null) != string.Empty)
                                    {
                                        return true;
                                    }
                                }
                            }

                            // We do not have an access token - maybe we have a user RT, get an access token.
                            refreshToken = PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthUser, userName);
                            // Second route: refresh the user access token from the user refresh
                            // token, then run the same client chain.
                            if (refreshToken != string.Empty)
                            {
                                AuthenticationComm.GetToken(refreshToken, null, true, PixAuthHandler.Auth.AuthUser, userName);
                                // If no timeout - get the Client access  token.

                                accessToken = PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthUser, userName);
                                if (accessToken != string.Empty)
                                {
                                    AuthenticationComm.getClientRT(accessToken, userName, false);
                                    // If no timeout - get the Client access  token.

                                    refreshToken = PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthClient, null);
                                    if (refreshToken != string.Empty)
                                    {
                                        AuthenticationComm.GetToken(refreshToken, null, true, PixAuthHandler.Auth.AuthClient, null);
                                        if (PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthClient, null) != string.Empty)
                                        {
                                            return true;
                                        }
                                    }
                                    // Once the user token was refreshed but the client chain
                                    // failed, the method returns false here without offering the
                                    // login dialog.
                                    return false;
                                }
                            }

                            // We do not have user Refresh Token.
                            if (doLoginDialog(userName))
                            {
                                // We have a freshly set User RT

                                accessToken = PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthUser, userName);

                                // So get an user AT
                                if (accessToken != string.Empty)
                                {
                                    // After a successful login the same client chain is run with
                                    // the new user access token.
                                    AuthenticationComm.getClientRT(accessToken, userName, false);
                                    // If no timeout - get the Client access  token.

                                    refreshToken = PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthClient, null);
                                    if (refreshToken != string.Empty)
                                    {
                                        AuthenticationComm.GetToken(refreshToken, null, true, PixAuthHandler.Auth.AuthClient, null);
                                        if (PixAuthHandler.GetAT(PixAuthHandler.Auth.AuthClient, null) != string.Empty)
                                        {
                                            return true;
                                        }
                                    }
                                }
                            }

                            // Reaching the end of the switch means no access token could be
                            // obtained, so the method returns false.
                            break;
                    } // Switch type of auth token
                }
            }
            catch (AuthenticationComm.authException Ex)
            {
                // Every authException from the network calls ends here as false. Exceptions of
                // other types are not caught and pass to the caller after the finally block
                // releases the mutex.
                Log.Error("AuthComm: TestAndGetCredentials: Exception, cc = {0}", Ex.StatusCode);
            }
            finally
            {
                // The release is unconditional because the untimed WaitOne above returns only once
                // the mutex is held.
                credentials.ReleaseMutex();
            }
            // If we end up here, target not reached.
            return false;
        }


        /*! \brief  TestCredentials
         *          Checks if a log in is actually given ( RT and / or AT should be set )
         *  \param  ID      - Auth type
         *  \param  tiemout - milliseconds
         *  \return bool    - true  Log in is given
         *                    false Log in is not given
         */
        static public bool TestCredentials(PixAuthHandler.Auth ID, string userName = null, int timeout = -1)
        {
            // Tracks whether the timed WaitOne acquired the mutex, so the finally block releases
            // only a mutex this thread owns. ReleaseMutex on a mutex the thread does not own
            // throws.
            bool acquired = false;
            try
            {
                // Make sure only one thread does the login at the same time.
                if (credentials.WaitOne(timeout))
                {
                    // Set immediately after acquiring, so every exit path below releases the
                    // mutex.
                    acquired = true;
                    // First of all - if an access token is set - return true.
                    if ((ID == PixAuthHandler.Auth.AuthUser) && (string.IsNullOrEmpty(userName)))
                    {
                        // As in TestAndGetCredentials, a user request with no name falls back to
                        // the name returned by getAnyUserAT.
                        userName = PixAuthHandler.getAnyUserAT();
                    }
                    if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                    {
                        return true;
                    }

                    // No Access Token avaliable for this type of ID - user and / or username.
                    // Check if we do have a Refresh token?
                    string refreshToken;
                    if ((ID == PixAuthHandler.Auth.AuthUser) && (string.IsNullOrEmpty(userName)))
                    {
                        // The out parameter supplies the user name that owns the refresh token, so
                        // the refresh stores the tokens under that user.
                        refreshToken = PixAuthHandler.getAnyUserRT(out userName);
                    }
                    else
                    {
                        refreshToken = PixAuthHandler.GetRT(ID, userName);
                    }
                    // Unlike TestAndGetCredentials, this only tries a refresh. It never shows the
                    // login dialog and never runs the client chain through getClientRT.
                    if (refreshToken != string.Empty)
                    {
                        // So then let's get a new AT
                        AuthenticationComm.GetToken(refreshToken, null, true, ID, userName);

                        // If we have an AT we successfully got a new one.
                        if (PixAuthHandler.GetAT(ID, userName) != string.Empty)
                        {
                            // The access token is read back from storage rather than relying on
                            // GetToken's return value.
                            return true;
                        }
                    }
                }
            }
            catch (AuthenticationComm.authException Ex)
            {
                // An authException from the refresh is logged and turned into false. If the timed
                // wait expires instead, the method also returns false, without making a request.
                Log.Error("AuthComm: TestCredentials: Exception, cc = {0}", Ex.StatusCode);
            }
            finally
            {
                if (acquired)
                {
                    credentials.ReleaseMutex();
                }
            }
            // If we end up here, target not reached.
            return false;
        }
        /// <summary>
        /// Login callback set by setCallback; it stays null until then, and doLoginDialog does
        /// nothing while it is null.
        /// </summary>
        static Func<string, bool> loginUI = null;
        /// <summary>
        /// An unnamed Mutex shared by both Test methods, so only one thread at a time checks or
        /// renews tokens. The thread that owns it can acquire it again without blocking.
        /// </summary>
        static Mutex credentials = new Mutex();
        /// <summary>
        /// Set only while the login callback runs; doLoginDialog refuses to start a second dialog
        /// while it is true.
        /// </summary>
        static bool loginInProgress = false;
        static object sync = new object();
        static int testingServerCount = 0;

        /// <summary>
        /// Starts as true so the first calls go to the network. After a failed exchange it changes
        /// only through serverAvailableCB.
        /// </summary>
        static bool isServerRunning = true;

    } // public class

} // namespace
