using System.Security.Cryptography.X509Certificates;
using CompCommunication;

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
    }
}
