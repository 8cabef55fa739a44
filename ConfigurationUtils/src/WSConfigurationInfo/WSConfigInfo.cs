using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using ZalneRen;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;

namespace WSConfigurationInfo
{
    /// <summary>
    /// The workstation's settings that the service keeps under the registry key RegPath + "WS":
    /// the network the workstation is registered on (its links are those of the tenant's data
    /// center) and the hashes of the web server's certificates. Network IDs are compared by their
    /// resource ID, the last part of the link.
    /// </summary>
    public static class WSConfigInfo
    {
        private static string serverCertHash = null;

        private static string network()
        {
            return DefaultValues.WSNetwork ?? DefaultValues.getNetworkinRegistry();
        }

        public static IEnumerable<string> nwGetUids()
        {
            return nwExist() ? new List<string> { DefaultValues.getResourceID(network()) } : new List<string>();
        }

        public static bool nwExist()
        {
            return !String.IsNullOrEmpty(network());
        }

        public static bool nwFound(string networkId)
        {
            return nwExist() && DefaultValues.getResourceID(network()).Equals(DefaultValues.getResourceID(networkId));
        }

        /// <summary>
        /// Moves the workstation and network links to the tenant's data center (apiEndpoint, a
        /// host name) when they name another host.
        /// </summary>
        public static void nwAdjustDC(string apiEndpoint)
        {
            string wsId = DefaultValues.WSId ?? DefaultValues.getWSinRegistry();
            string wsNetwork = network();
            string newWsId = toHost(wsId, apiEndpoint), newWsNetwork = toHost(wsNetwork, apiEndpoint);
            if (newWsId != wsId || newWsNetwork != wsNetwork)
            {
                SimpleLog.Log.Info("WSConfigInfo: data center changed to {0}", apiEndpoint);
                DefaultValues.setWSAndNetworkinRegistry(newWsId, newWsNetwork);
            }
        }

        private static string toHost(string link, string host)
        {
            Uri uri;
            if (String.IsNullOrEmpty(link) || !Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
                return link;
            return new UriBuilder(uri) { Host = host }.Uri.ToString();
        }

        /// <summary>
        /// Hash of the web server's certificate; read once from the registry until
        /// ForgetCachedCertSettings, empty when none is set.
        /// </summary>
        public static string WSServerCertHash
        {
            get
            {
                if (serverCertHash == null)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "WS"))
                        serverCertHash = (key == null ? null : key.GetValue(DefaultValues.WSServerCertHash) as string) ?? String.Empty;
                }
                return serverCertHash;
            }
        }

        /// <summary>
        /// True when the web server's certificate (the machine's personal store, by its hash) is
        /// valid here, that is its chain ends at a trusted root.
        /// </summary>
        public static bool WSServerCertIsTrusted
        {
            get
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    return store.Certificates.Find(X509FindType.FindByThumbprint, WSServerCertHash, true).Count > 0;
                }
            }
        }

        public static void ForgetCachedCertSettings()
        {
            serverCertHash = null;
        }
    }
}
