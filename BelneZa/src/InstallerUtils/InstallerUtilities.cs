/*
 * Helpers used during installation. They compare dotted version strings, poll for files to appear
 * or unlock, download and extract files, find a driver .inf in a folder tree or in the Windows
 * DriverStore (where the newest DriverVer wins), manage the Spooler service and check a server's
 * TLS certificate. FindInfPathStore uses FindInfPath for the recursive search and compareVersions
 * to rank candidates, and WaitOnFileNotLocked polls IsFileLocked. The only shared state is the
 * process-wide ServicePointManager certificate callback, which ValidateCertificate replaces for
 * one request and clears afterward. Smaller helpers parse query strings, decode Base64 images,
 * combine paths, copy streams, read a plist build number and deep-clone objects through JSON.
 */
using Newtonsoft.Json;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

using InstallerUtils;
using NetworkUtils;

namespace InstallerUtils
{
    public class InstallerUtilities
    {



        /// <summary>
        /// Pairs an .inf path with the version read from its DriverVer line, so FindInfPathStore
        /// can pick the newest candidate once the scan is done.
        /// </summary>
        public struct infFiles
        {
            public string infPath;
            public string Version;
            public infFiles(string inf, string ver)
            {
                infPath = inf;
                Version = ver;
            }
        }
        /// <summary>
        /// Compares dotted numeric versions and returns 1 when b is newer, -1 when a is newer and 0
        /// otherwise; a null argument throws ArgumentException. Parts are compared numerically from
        /// the left over the shorter length only. So compareVersions("1.2.9", "1.10") returns 1
        /// because 2 &lt; 10, and "1.2" against "1.2.5" returns 0.
        /// </summary>
        public static int compareVersions(string a, string b)
        {
            List<int> itemsInA = new List<int>();
            List<int> itemsInB = new List<int>();

            if (a == null || b == null)
            {
                throw new ArgumentException(string.Format("CompareVersion: Error parsing version numbers. a: {0}, b: {1}", a, b));
            }
            // A non-numeric part is logged, not thrown. Parts parsed before it are kept and the
            // rest are dropped, so "1.x.3" compares as just 1. If a fails, b is never parsed at
            // all.
            try
            {
                // build metadata after a '+' (1.0.0+<hash>) takes no part in the compare
                foreach (string _a in a.Split('+')[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    itemsInA.Add(int.Parse(_a));
                }
                foreach (string _b in b.Split('+')[0].Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    itemsInB.Add(int.Parse(_b));
                }
            }
            catch (Exception ex)
            {
                Log.Error("CompareVersion: Error parsing version numbers. a: {0}, b: {1}, ex: {2}", a, b, ex.Message);
            }

            // A side with no parsed parts ranks below any side with parts. FindInfPathStore relies
            // on this by starting from an empty version, so its first candidate always wins.
            if (itemsInA.Count() == 0 && itemsInB.Count() == 0)
            {
                return 0;
            }
            else if (itemsInA.Count() == 0 && itemsInB.Count() > 0)
            {
                return 1;
            }
            else if (itemsInA.Count() > 0 && itemsInB.Count() == 0)
            {
                return -1;
            }

            // Only the common prefix is checked, so extra trailing parts never break a tie.
            int maxItems = Math.Min(itemsInA.Count(), itemsInB.Count());

            for (int i = 0; i < maxItems; i++)
            {
                // b is newer
                if (itemsInA[i] < itemsInB[i])
                {
                    return 1;
                }
                // a is newer
                else if (itemsInA[i] > itemsInB[i])
                {
                    return -1;
                }
            }

            return 0;
        }


        /// <summary>
        /// Polls once per second until the file exists, and returns true at once if it already
        /// does. Counter is tested after each sleep and incremented after the test. So the default
        /// timeout of 5 gives up only after seven sleeps, about seven seconds, and then returns
        /// false.
        /// </summary>
        public static bool WaitOnFileExists(string filename, int timeout = 5)
        {
            int counter = 0;
            while (!System.IO.File.Exists(filename))
            {
                System.Threading.Thread.Sleep(1000);
                if (counter++ > timeout)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Waits for IsFileLocked to report the file free, polling once a second for a bounded
        /// number of tries. The result is true both when the file became free and when the wait ran
        /// out, so the return value does not tell the two apart.
        /// </summary>
        public static bool WaitOnFileNotLocked(string filename, int timeout = 30)
        {
            int counter = 0;
            while (IsFileLocked(filename))
            {
                System.Threading.Thread.Sleep(1000);
                if (counter++ > timeout)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries to open the file read-write with no sharing. Any IOException, a missing file
        /// included, counts as locked, so a file that never appears keeps WaitOnFileNotLocked
        /// waiting until its timeout. Other exceptions, such as denied access, are not caught and
        /// reach the caller.
        /// </summary>
        public static bool IsFileLocked(string filename)
        {
            FileInfo file = new FileInfo(filename);
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The probe stream is closed at once so the check itself does not leave the file
                // locked.
                if (stream != null)
                    stream.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Downloads url to filepath and blocks the calling thread until the transfer ends, passing
        /// each progress event to the given callback.
        /// </summary>
        public static void DownloadToFile(string url, string filepath, Action<DownloadProgressChangedEventArgs> progress)
        {
            var webClientUri = new Uri(url);

            Exception ex = null;
            // The completion handler signals this event. Waiting on it turns the asynchronous
            // download into a synchronous call, and the error is kept in ex so it can be rethrown
            // after the client is disposed.
            var notifier = new AutoResetEvent(false);

            using (var webClient = new GZipWebClient())
            {
                webClient.DownloadProgressChanged += (sender, e) => progress(e);
                webClient.DownloadFileCompleted += (sender, e) =>
                {
                    ex = e.Error;
                    notifier.Set();
                };
                webClient.DownloadFileAsync(webClientUri, filepath);
                notifier.WaitOne();
            }
            // On failure any partly written file is deleted, then the inner exception is thrown
            // when there is one, otherwise the error itself.
            if (ex != null)
            {
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
                throw ex.InnerException ?? ex;
            }
        }

        /// <summary>
        /// True only while the Spooler service reports Running; every other state, pending ones
        /// included, gives false.
        /// </summary>
        public static bool IsSpoolerPrintRunning()
        {
            ServiceController ctl = new ServiceController("Spooler");
            return (ctl.Status == ServiceControllerStatus.Running);
        }
        /// <summary>
        /// Starts the Spooler only if it is Stopped, and returns true once it reaches Running
        /// within timeout, which is given in TimeSpan ticks of 100 ns. Any other starting state
        /// returns false with no action, so false means either the service was not stopped or the
        /// start timed out.
        /// </summary>
        public static bool RestartPrintSpooler(long timeout = 5000000000L)
        {
            ServiceController ctl = new ServiceController("Spooler");
            bool started = false;
            if (ctl.Status == ServiceControllerStatus.Stopped)
            {
                ctl.Start();
                try
                {
                    ctl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(timeout));
                    started = true;
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    started = false;
                }
            } else
            {
                return false;
            }
            return started;
        }
        /// <summary>
        /// Copies a manifest resource of the executing assembly into a new, randomly named file in
        /// the temp folder and returns that path. The caller owns the file and must delete it.
        /// </summary>
        public static String ExtractEmbeddedResourceToTemp(string resourceLocation)
        {
            string tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            var c = Assembly.GetExecutingAssembly().GetManifestResourceNames();

            using (Stream s = Assembly.GetExecutingAssembly().
                GetManifestResourceStream(resourceLocation))
            {
                using (FileStream writer = new FileStream(tempFile, FileMode.Create))
                {
                    // Copies one byte per iteration, for as many bytes as the stream's Length
                    // reports.
                    for (int i = 0; i < s.Length; i++)
                    {
                        writer.WriteByte((byte)s.ReadByte());
                    }
                    writer.Close();
                }
            }
            return tempFile;
        }

        /// <summary>
        /// Searches dir depth-first, going into subdirectories before looking in dir itself. It
        /// returns the folder holding a file that matches inffile, used as a GetFiles search
        /// pattern, not the file path. An empty string means nothing was found. An exception is
        /// logged and ends only the branch it was raised in, so the parent goes on with its other
        /// subfolders.
        /// </summary>
        public static string FindInfPath(string dir, string inffile)
        {
            try
            {
                if (Directory.GetDirectories(dir).Count() > 0)
                {
                    foreach (var _dir in Directory.GetDirectories(dir))
                    {
                        string foundPath = FindInfPath(_dir, inffile);
                        if (!string.IsNullOrEmpty(foundPath))
                        {
                            return foundPath;
                        }
                    }
                }
                foreach (var _filepath in Directory.GetFiles(dir, inffile))
                {
                    return dir;

                }
            }
            catch (Exception ex)
            {
                Log.Error("UploadDrivers: FindAllFiles exception", ex);
            }

            return string.Empty;
        }


        /// <summary>
        /// Looks up inffile in the Windows DriverStore and returns its full path. A candidate whose
        /// DriverVer version equals version is returned at once; otherwise the one with the highest
        /// version wins. Returns null when no folder yields the file. When files are found but none
        /// has a DriverVer the regex can parse, the last path found is returned.
        /// </summary>
        public static string FindInfPathStore(string inffile, string version = null)
        {
            // Intel inf's are rarely found in regular location, windows saves compatible inf's in driverstore..
            List<infFiles> infs = new List<infFiles>();

            string root = null;
            string infPath = null;

            IntPtr oldValue = new IntPtr();
            // A 32-bit process on 64-bit Windows would be redirected away from the real System32.
            // So redirection is switched off for the scan and restored in the finally block, even
            // if reading a file throws.
            if (IntPtr.Size == 8 || Win32Utils.Is64BitOperatingSystem)
            {
                Win32Utils.Wow64DisableWow64FsRedirection(ref oldValue);
            }
            try
            {
                string dsRoot = Path.Combine(Environment.ExpandEnvironmentVariables("%SystemRoot%"), @"System32\DriverStore\FileRepository");

                foreach (var dir in Directory.GetDirectories(dsRoot))
                {
                    // Only DriverStore folders whose name starts with inffile are searched.
                    if (dir.StartsWith(Path.Combine(dsRoot, inffile)))
                    {
                        root = FindInfPath(dir, inffile);

                        if (!string.IsNullOrEmpty(root))
                        {
                            infPath = Path.Combine(root, inffile);
                            string filens = System.IO.File.ReadAllText(infPath);

                            Match versionMatch = Regex.Match(filens, @"DriverVer( *)=( *)(?<date>[^,]+),(?<version>[0-9\.]+)\s+");

                            if (versionMatch.Success)
                            {
                                if (versionMatch.Groups["version"].Success)
                                {
                                    if (version == versionMatch.Groups["version"].Value)
                                    {
                                        return infPath;
                                    }

                                    infFiles inf = new infFiles(infPath, versionMatch.Groups["version"].Value);
                                    infs.Add(inf);
                                }
                                else
                                {
                                    Log.Error("Could not get group <version> from regex.");
                                }
                            }
                            else
                            {
                                Log.Error("Could not match version regex in inf file. Regex screwed up.");
                            }
                        }
                    }
                }
                
                // latestVersion starts empty, so the first candidate always replaces it. Later
                // ones replace it only when strictly newer, so on a tie such as 1.2 against 1.2.0
                // the earlier one stays.
                if (infs.Count > 0)
                {
                    string latestInfPath = string.Empty;
                    string latestVersion = string.Empty;
                    foreach (var inf in infs)
                    {
                        if (compareVersions(latestVersion, inf.Version) > 0)
                        {
                            latestInfPath = inf.infPath;
                            latestVersion = inf.Version;
                        }
                    }
                    infPath = latestInfPath;
                }
            }
            finally
            {
                if (IntPtr.Size == 8 || Win32Utils.Is64BitOperatingSystem)
                {
                    Win32Utils.Wow64EnableWow64FsRedirection(ref oldValue);
                }
            }

            return infPath;
        }

        /// <summary>
        /// Turns the query string of validurl into a dictionary, skipping the callback key; values
        /// are not URL-decoded. For "x?a=1&amp;callback=f&amp;b=2" it returns a=1 and b=2. A URL
        /// without '?' or a pair without '=' throws IndexOutOfRangeException, a repeated key throws
        /// ArgumentException, and text after a second '=' in a pair is dropped.
        /// </summary>
        public static Dictionary<string, string> ValidationFields(string validurl)
        {
            var responseValue = validurl.Split('?')[1];
            var pairs = responseValue.Split(new[] { "&" }, StringSplitOptions.None);
            return pairs.Select(x => x.Split('='))
                        .Where(x => x[0] != "callback")
                        .ToDictionary(x => x[0], x => x[1]);
        }

        /// <summary>
        /// Decodes Base64 text into a GDI+ Image; malformed Base64 throws FormatException from
        /// Convert.
        /// </summary>
        public static Image Base64ToImage(string base64string)
        {
            byte[] bytes = Convert.FromBase64String(base64string);
            Image image = null;
            // The stream stays open for the image's lifetime, as GDI+ reads from it lazily.
            var ms = new MemoryStream(bytes, 0, bytes.Length);
            {
                ms.Write(bytes, 0, bytes.Length);
                image = Image.FromStream(ms);
            }
            return image;
        }

        /// <summary>
        /// Stops and then restarts the Spooler when it is running; a stopped or pending service is
        /// left alone. A timeout on either wait is logged, not thrown, so the start is still
        /// attempted if the stop did not finish in time.
        /// </summary>
        public static void RestartSpooler()
        {
            // The spooler runs as a Windows service only; elsewhere its stand-in needs no restart.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            ServiceController ctl = new ServiceController("Spooler");

            if (ctl.Status == ServiceControllerStatus.Running)
            {
                Log.Warning("Stop the Spooler..");
                ctl.Stop();
                try
                {
                    ctl.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(5000000000));
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    Log.Error("Failed to stop PrintSpooler within the timeout limit of 5 seconds");
                }

                Log.Warning("Start the spooler..");
                ctl.Start();

                try
                {
                    ctl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(5000000000));
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    Log.Error("Failed to start PrintSpooler within the timeout limit of 5 seconds");
                }
            }
        }

        /// <summary>
        /// Starts the Spooler only when it is Stopped; a start timeout is logged, not thrown.
        /// </summary>
        public static void RestartSpoolerIfNeeded()
        {
            // The spooler runs as a Windows service only; elsewhere its stand-in needs no restart.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;
            ServiceController ctl = new ServiceController("Spooler");

            if (ctl.Status == ServiceControllerStatus.Stopped)
            {
                Log.Warning("Spooler crashed after driver installation, attempting restart..");
                ctl.Start();

                try
                {
                    ctl.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(5000000000));
                }
                catch (System.ServiceProcess.TimeoutException ex)
                {
                    Log.Error("Failed to restart PrintSpooler within the timeout limit of 5 seconds");
                }
            }
        }

        /// <summary>
        /// Accepts a certificate that has no policy errors. Otherwise it returns failcallback's
        /// verdict on the errors and the certificate hash, or false when no callback is given. Both
        /// outcomes are logged with the hash.
        /// </summary>
        public static bool CertificateValidationDelegate(Func<SslPolicyErrors, string, bool> failcallback, object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            bool result = false;
            string certHash = certificate.GetCertHashString();

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Log.Debug("Certificate OK: {0}", certHash);
                result = true;
            }
            else
            {
                Log.Error("Invalid certificate: {0} : {1}", certHash, sslPolicyErrors );
                if (failcallback != null)
                {
                    result = failcallback(sslPolicyErrors, certHash);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Coarse certificate failure reasons carried by SSLPolicyException; UNKNOWN is the value
        /// when no case in ValidateCertificate matches.
        /// </summary>
        public enum SSLError
        {
            UNKNOWN = 0,
            EXPIRED = 1,
            SELFSIGNED = 2,
        }

        /// <summary>
        /// Thrown by ValidateCertificate after its request ends; Error keeps its default of UNKNOWN
        /// unless it is set.
        /// </summary>
        public class SSLPolicyException : Exception
        {
            public SSLError Error;
            public SSLPolicyException()
            {
            }
        }
        /// <summary>
        /// Makes one request to url with a temporary certificate callback, and returns true when no
        /// certificate problem was seen. A certificate failure is stored as an SSLPolicyException
        /// and thrown after the request. Any other request failure is rethrown as it is.
        /// </summary>
        public static bool ValidateCertificate(string url)
        {
            Exception sslex = null;

            // ServicePointManager holds this callback for the whole process, so it applies to
            // every request made while it is set, not only this one. It is cleared in the finally
            // block.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object s,
                X509Certificate cert,
                X509Chain chain,
                SslPolicyErrors errors)
            {
                bool result = false;
                string certHash = cert.GetCertHashString();

                if (errors == SslPolicyErrors.None)
                {
                    Log.Debug("Certificate OK: {0}", certHash);
                    result = true;
                }
                else
                {
                    Log.Error("Invalid certificate: {0} : {1}", certHash, errors);
                    // Only exact flag sets are mapped. A name mismatch alone gives EXPIRED, a name
                    // mismatch with chain errors gives SELFSIGNED, and any other set, chain errors
                    // alone included, gives UNKNOWN.
                    switch (errors)
                    {
                        case SslPolicyErrors.RemoteCertificateNameMismatch: // Wrong or expired cert.
                            sslex = new SSLPolicyException { Error = SSLError.EXPIRED };
                            break;
                        case SslPolicyErrors.RemoteCertificateNameMismatch |
                             SslPolicyErrors.RemoteCertificateChainErrors: // self signed..
                            sslex = new SSLPolicyException { Error = SSLError.SELFSIGNED };
                            break;
                        default:
                            sslex = new SSLPolicyException();
                            break;
                    }
                    return false;
                }
                return result;
            };

            using (WebClient client = new WebClient())
            {
                // With no proxy, the request goes straight to the server.
                client.Proxy = null;
                try
                {
                    client.DownloadData(url);
                }
                catch (Exception wex)
                {
                    // When the callback has stored a certificate failure, the request's own
                    // exception is dropped in favour of the SSLPolicyException thrown below.
                    if (sslex == null)
                    {
                        throw wex;
                    }
                }
                finally
                {
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }
            }

            if (sslex != null)
            {
                // throw pending exception..
                throw(sslex);
            }
            
            return true;

        }

        /// <summary>
        /// Joins the segments from left to right with Path.Combine, so ("a", "b", "c") gives a\b\c
        /// on Windows. A rooted segment discards those before it, and an empty array throws
        /// InvalidOperationException from Aggregate.
        /// </summary>
        public static string CombinePaths(params string[] paths)
        {
            if (paths == null)
            {
                throw new ArgumentNullException("paths");
            }
            return paths.Aggregate(System.IO.Path.Combine);
        }


        /// <summary>
        /// Copies src into dest from their current positions in 8 KB blocks until Read returns 0.
        /// Neither stream is flushed, rewound or closed.
        /// </summary>
        public static void CopyStream(System.IO.Stream src, System.IO.Stream dest)
        {
            if (src == null)
            {
                throw new System.ArgumentNullException("src");
            }
            if (dest == null)
            {
                throw new System.ArgumentNullException("dest");
            }
            byte[] buffer = new byte[8192];
            int count;
            while ((count = src.Read(buffer, 0, buffer.Length)) != 0)
            {
                dest.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// Returns the text node that follows the first text node equal to InternalBuildNumber,
        /// which in a plist is the value after that key. Returns null when the key is absent or the
        /// file cannot be read or parsed.
        /// </summary>
        public static String getInfoPlistVersionNumber(String path = "/Users/Shared/.Torrario.net/Service/MacService.app/Contents/Info.plist")
        {
            XmlTextReader plist = new XmlTextReader(path);
            // With no resolver, external DTDs and entities named in the plist are not fetched.
            plist.XmlResolver = null;
            string versionno = null;
            bool found = false;
            bool foundversion = false;
            
            try
            {
                while (plist.Read() && !found)
                {
                    if (plist.NodeType == XmlNodeType.Text)
                    {
                        if (plist.Value == "InternalBuildNumber")
                        {
                            foundversion = true;
                        }
                        else if (foundversion)
                        {
                            versionno = plist.Value;
                            found = true;
                        }
                    }
                }
            }
            catch
            {
                // unable to read file..
                return null;
            }
            finally
            {
                plist.Close();
            }
            return versionno;
        }
        /// <summary>
        /// Copies obj by serializing it to JSON and back with Json.NET, so only members Json.NET
        /// writes and can read back survive into the clone.
        /// </summary>
        public static T DeepClone<T>(T obj)
        {
            T retval = default(T);
            var str = JsonConvert.SerializeObject(obj);
            if (str != null)
            {
                retval = JsonConvert.DeserializeObject<T>(str);
            }
            return retval;
        }
    }

}
