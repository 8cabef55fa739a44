using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.Protocols;
using System.Net;
using ErrorCodes = ZalneRen.DefaultValues.ErrorCodes;

namespace LDAPManager
{
    /// <summary>
    /// Checks a user's password against an LDAP server (task LDAP_AUTHENTICATE) and reads
    /// attributes of the user's entry.
    /// </summary>
    public class LDAPmgr
    {
        /// <summary>
        /// Binds as userName with password on a background worker, then reads the requested
        /// attributes of the user's entry. userName is the entry's DN, or user@domain or
        /// DOMAIN\user for Active Directory. serverMethod "ldaps" connects over SSL. taskCB gets
        /// the taskID, the result and the attributes (several values joined by ';'), null unless OK.
        /// </summary>
        public void LoginGetInfo(string taskID, string serverMethod, string serverName, int serverPort, string userName, string password,
                                 List<string> attributes, Func<string, ErrorCodes, Dictionary<string, string>, bool> taskCB)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (sender, eventArgs) =>
            {
                Dictionary<string, string> Results = new Dictionary<string, string>();
                ErrorCodes cc = login(serverMethod, serverName, serverPort, userName, password, attributes, Results);
                SimpleLog.Log.Info("LDAPmgr: Login of {0} on {1}:{2} ended with {3}", userName, serverName, serverPort, cc);
                taskCB(taskID, cc, cc == ErrorCodes.OK ? Results : null);
            };
            worker.RunWorkerAsync();
        }

        private ErrorCodes login(string serverMethod, string serverName, int serverPort, string userName, string password,
                                 List<string> attributes, Dictionary<string, string> Results)
        {
            // An empty password is an anonymous bind, which most servers accept.
            if (String.IsNullOrEmpty(userName) || String.IsNullOrEmpty(password))
                return ErrorCodes.INVALID_USER_CREDENTIALS;
            bool bound = false;
            try
            {
                using (LdapConnection conn = new LdapConnection(new LdapDirectoryIdentifier(serverName, serverPort),
                                                                new NetworkCredential(userName, password), AuthType.Basic))
                {
                    conn.SessionOptions.ProtocolVersion = 3;
                    conn.SessionOptions.SecureSocketLayer = String.Equals(serverMethod, "ldaps", StringComparison.OrdinalIgnoreCase);
                    conn.Timeout = TimeSpan.FromSeconds(20);
                    conn.Bind();
                    bound = true;

                    if (attributes == null || attributes.Count == 0)
                        return ErrorCodes.OK;

                    SearchRequest req;
                    if (userName.Contains("="))
                        req = new SearchRequest(userName, "(objectClass=*)", SearchScope.Base, attributes.ToArray());
                    else
                    {
                        // Active Directory: find the entry by its logon name below the domain.
                        SearchResponse root = (SearchResponse)conn.SendRequest(new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "defaultNamingContext"));
                        string name = userName.Substring(userName.IndexOf('\\') + 1).Split('@')[0];
                        req = new SearchRequest((string)root.Entries[0].Attributes["defaultNamingContext"][0],
                                                String.Format("(|(userPrincipalName={0})(sAMAccountName={1}))", escape(userName), escape(name)),
                                                SearchScope.Subtree, attributes.ToArray());
                    }
                    SearchResponse rsp = (SearchResponse)conn.SendRequest(req);
                    if (rsp.Entries.Count > 0)
                    {
                        foreach (DirectoryAttribute attr in rsp.Entries[0].Attributes.Values)
                            Results[attr.Name] = String.Join(";", (string[])attr.GetValues(typeof(string)));
                    }
                }
            }
            catch (DirectoryException e)
            {
                SimpleLog.Log.Error("LDAPmgr: {0}:{1} failed, {2}", serverName, serverPort, e.Message);
                // LdapException: 49 is a wrong password, others are the client's (server down,
                // timeout, TLS). Another result code before the bind ended is the server refusing
                // these credentials (a user name that is no DN, an unwilling server).
                if (e is LdapException)
                    return ((LdapException)e).ErrorCode == 49 ? ErrorCodes.INVALID_USER_CREDENTIALS : ErrorCodes.CONNECTION_FAILED;
                return bound ? ErrorCodes.EXCEPTION : ErrorCodes.INVALID_USER_CREDENTIALS;
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("LDAPmgr: Exception", e);
                return ErrorCodes.EXCEPTION;
            }
            return ErrorCodes.OK;
        }

        private static string escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
