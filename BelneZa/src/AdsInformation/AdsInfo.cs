namespace AdsInformation
{
    /// <summary>
    /// The computer's workgroup or Active Directory domain and, for a domain, its directory server.
    /// </summary>
    public class AdsInfo
    {
        public string domainName;
        public string context;
        public string serverName;
        public string DNSName;
        public string LDAPService;
    }
}
