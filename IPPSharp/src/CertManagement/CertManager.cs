using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CompCommunication;
using ZalneRen;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;

namespace CertManagement
{
    public static class CertManager
    {
        /// <summary>
        /// Removes the certificates the client made (subject CompCommHeader.subject) from the
        /// machine's personal and root stores; run on uninstall.
        /// </summary>
        public static void cleanUpCertificates()
        {
            foreach (StoreName name in new[] { StoreName.My, StoreName.Root })
            {
                using (X509Store store = new X509Store(name, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySubjectName, CompCommHeader.subject, false))
                    {
                        SimpleLog.Log.Info("CertManager: removing {0} from {1}", cert.Subject, name);
                        store.Remove(cert);
                    }
                }
            }
        }
    
        /// <summary>
        /// The root certificate of the web server's certificate (its hash is the WS key's
        /// WSRootCertHash), from the machine's personal or root store; null when there is none.
        /// </summary>
        public static X509Certificate2 GetRootCertificate()
        {
            string hash;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "WS"))
                hash = key == null ? null : key.GetValue(DefaultValues.WSRootCertHash) as string;
            if (String.IsNullOrEmpty(hash))
                return null;
            foreach (StoreName name in new[] { StoreName.My, StoreName.Root })
            {
                using (X509Store store = new X509Store(name, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, hash, false);
                    if (found.Count > 0)
                        return found[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Makes the user's login keychain trust the certificate as a root, with macOS's security
        /// tool (which asks the user to allow it); true when it did.
        /// </summary>
        public static bool InstallCertAsTrustedOnMacOS(X509Certificate2 cert)
        {
            string file = Path.Combine(Path.GetTempPath(), cert.Thumbprint + ".cer");
            string keychain = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library/Keychains/login.keychain-db");
            File.WriteAllBytes(file, cert.Export(X509ContentType.Cert));
            try
            {
                using (Process p = Process.Start("security", $"add-trusted-cert -r trustRoot -k \"{keychain}\" \"{file}\""))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
