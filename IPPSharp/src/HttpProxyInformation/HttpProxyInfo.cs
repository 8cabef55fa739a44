using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace HttpProxyInformation
{
    /// <summary>
    /// The HTTP proxy the service uses, as given with DorbeDex -p.
    /// </summary>
    public class HttpProxyInfo
    {
        public class Credential
        {
            public string UserName;
            public string Password;
            public string Domain;
        }

        public string ProxyServerUrl;
        public bool BypassProxyOnLocal;
        public bool UseDefaultCredentials = true;
        public Credential CustomCredential = new Credential();
        public string[] BypassList = new string[0];
    }

    public static class HttpProxyInfoUtils
    {
        /// <summary>
        /// The settings file, in the machine's common application data folder (.Torrario.net),
        /// which only administrators may write.
        /// </summary>
        public static string HttpProxyInfoFile
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".Torrario.net", "HttpProxyInfo.json"); }
        }

        public static void SetHttpProxyInfo(HttpProxyInfo proxy)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HttpProxyInfoFile));
            File.WriteAllText(HttpProxyInfoFile, JsonConvert.SerializeObject(proxy, Formatting.Indented));
            SimpleLog.Log.Info("HttpProxyInfo: stored in {0}", HttpProxyInfoFile);
        }

        /// <summary>
        /// Makes the stored proxy the default of the service's web requests (WebRequest, WebClient); no file or no
        /// URL leaves them without it.
        /// </summary>
        public static void UseHttpProxyInfo()
        {
            HttpProxyInfo info = File.Exists(HttpProxyInfoFile) ? JsonConvert.DeserializeObject<HttpProxyInfo>(File.ReadAllText(HttpProxyInfoFile)) : null;
            if (info == null || string.IsNullOrEmpty(info.ProxyServerUrl))
            {
                return;
            }
            WebProxy proxy = new WebProxy(info.ProxyServerUrl, info.BypassProxyOnLocal, info.BypassList);
            proxy.UseDefaultCredentials = info.UseDefaultCredentials;
            if (!info.UseDefaultCredentials)
            {
                proxy.Credentials = new NetworkCredential(info.CustomCredential.UserName, info.CustomCredential.Password, info.CustomCredential.Domain);
            }
            WebRequest.DefaultWebProxy = proxy;
            SimpleLog.Log.Info("HttpProxyInfo: using proxy {0}", info.ProxyServerUrl);
        }
    }
}
