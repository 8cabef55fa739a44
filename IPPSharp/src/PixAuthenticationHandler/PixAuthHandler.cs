/*
 * Keeps two kinds of auth tokens: short-lived ATs held only in process memory, and RTs persisted
 * under local-machine registry keys, one for the client machine and one per user name. A stored RT
 * is encrypted with the tenant ID as password and paired with an md5 value computed over the
 * encrypted text and its owner name, which is the machine name for the client and the user name
 * otherwise. Reads return an empty string unless that pairing checks out. Registry access is
 * serialized by a process-local mutex, and the per-user AT map by a lock on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Registry = PixRegistryAccess.Registry;
using RegistryKey = PixRegistryAccess.RegistryKey;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Security.Cryptography;
using SimpleLog;
using InstallerUtils;
using ZalneRen;
using StatisticalManager;

namespace PixAuthenticationHandler
{

    public class PixAuthHandler {
        /// <summary>
        /// Selects the store: AuthClient uses the machine-wide RT key and the single clientAT
        /// field, while AuthUser uses the key and map entry of the given user name.
        /// </summary>
        public enum Auth { AuthClient, AuthUser };
        /// <summary>
        /// Placeholder user name whose RT key AuthHandlerInit creates through RegUserNamePath like
        /// any real user. Being a registry subkey, it is also listed by getAnyUserRT, which passes
        /// over it while its token is empty.
        /// </summary>
        private const string defaultUsername = "#default#";
        static private string clientAT = string.Empty;

        /// <summary>
        /// Per-user ATs keyed by user name; every access in this class locks on the dictionary
        /// instance itself.
        /// </summary>
        static private Dictionary<string, string> userAT = new Dictionary<string, string>();
        /// <summary>
        /// Unnamed, so it only serializes threads of this process. WaitOne and ReleaseMutex must
        /// run on the same thread, because a Mutex is owned by the thread that acquired it.
        /// </summary>
        static private Mutex mutex = new Mutex(false);
        static private Mutex credentials = new Mutex(false);

        static private void setRegistryAccess(RegistryKey key) {
            // Access lists are a Windows matter; elsewhere the key keeps its store's permissions.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                return;
            }
            RegistrySecurity keySecurity = new RegistrySecurity();
            // true cuts inheritance from the parent key and false discards the inherited rules, so
            // afterwards the key's access list holds only the rules added below.
            keySecurity.SetAccessRuleProtection(true, false);

            // Grants full control to LocalSystem and the built-in Administrators group, inherited
            // by subkeys; accounts outside these two get no rule on the key.
            foreach (WellKnownSidType sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid }) {
                SecurityIdentifier sid = new SecurityIdentifier(sidType, null);
                RegistryAccessRule keyRule =
                    new RegistryAccessRule(sid, RegistryRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);
                keySecurity.AddAccessRule(keyRule);
            }

            key.SetAccessControl(keySecurity);
        }
        /// <summary>
        /// Ensures that both the client RT key and the default user's RT key exist and restricts
        /// their access rules. It then adds empty Token and md5 values where they are missing and
        /// leaves existing values as they are.
        /// </summary>
        static public void AuthHandlerInit() {

            RegistryKey RTRootKey = null;

            try {
                mutex.WaitOne();

                // Opened writable because values may be written. A null return means the key is
                // absent, so it is created; if creation also yields null, the method returns
                // without touching the user key.
                RTRootKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "RT", true);
                if (RTRootKey == null) {
                    RTRootKey = Registry.LocalMachine.CreateSubKey(DefaultValues.RegPath + "RT");
                    if (RTRootKey == null) {
                        return;
                    }
                }
                setRegistryAccess(RTRootKey);
                string token = (string)RTRootKey.GetValue("Token");
                if (token == null) {
                    token = "";
                    RTRootKey.SetValue("Token", token);
                }

                token = (string)RTRootKey.GetValue("md5");
                if (token == null) {
                    token = "";
                    RTRootKey.SetValue("md5", token);
                }

                // Closed here because the variable is reused for the second key; the finally block
                // only closes whatever key the variable holds at the end.
                RTRootKey.Close();

                // RegUserNamePath is a format string taking the user name, and RT is appended to
                // reach the token subkey, the same path SetRT and GetRT build for a user.
                string defUser = string.Format(DefaultValues.RegUserNamePath, defaultUsername);
                RTRootKey = Registry.LocalMachine.OpenSubKey(defUser + "RT", true);
                if (RTRootKey == null) {
                    RTRootKey = Registry.LocalMachine.CreateSubKey(defUser + "RT");
                    if (RTRootKey == null) {
                        return;
                    }
                }
                setRegistryAccess(RTRootKey);
                token = (string)RTRootKey.GetValue("Token");
                if (token == null) {
                    token = "";
                    RTRootKey.SetValue("Token", token);
                }

                token = (string)RTRootKey.GetValue("md5");
                if (token == null) {
                    token = "";
                    RTRootKey.SetValue("md5", token);
                }
            }
            finally {
                if (RTRootKey != null) {
                    RTRootKey.Close();
                }
                mutex.ReleaseMutex();
            }
        }


        /// <summary>
        /// Hashes token and name separately with MD5, joins the two 16-byte digests into 32 bytes
        /// and hashes that again. The 16-byte result is written as 32 uppercase hex digits; for
        /// example, a first byte of 0x0A becomes "0A".
        /// </summary>
        static private string makeMD5(string token, string name) {
            byte[] hash1, hash2;
            using (MD5 md5 = MD5.Create()) {
                hash1 = md5.ComputeHash(UTF8Encoding.UTF8.GetBytes(token));
            }
            using (MD5 md5 = MD5.Create()) {
                hash2 = md5.ComputeHash(UTF8Encoding.UTF8.GetBytes(name));
            }

            byte[] hash3 = hash1.Concat(hash2).ToArray();
            using (MD5 md5 = MD5.Create()) {
                hash3 = md5.ComputeHash(hash3);
            }

            StringBuilder sBuilder = new StringBuilder();
            // Loop through each byte of the hashed data
            for (int i = 0; i < hash3.Length; i++) {
                sBuilder.Append(hash3[i].ToString("X2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// A null or empty value in any argument fails, so an RT stored as an empty string never
        /// verifies. The comparison is exact and case-sensitive, which matches because stored
        /// hashes come from makeMD5 in uppercase.
        /// </summary>
        static private bool testMD5(string token, string name, string md5Hash) {

            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(md5Hash)) {
                return false;
            }

            string hash = makeMD5(token, name);

            return (hash.Equals(md5Hash));
        }

        /// <summary>
        /// Returns the first user name in the AT map whose key and value are not empty strings, or
        /// an empty string if there is none. Dictionary enumeration order is not defined, so with
        /// several users any one of them may come back.
        /// </summary>
        static public string getAnyUserAT() {
            string newUser = string.Empty;

            lock (userAT) foreach (KeyValuePair<string, string> kvp in userAT) {
                if (kvp.Key != string.Empty && kvp.Value != string.Empty) {
                    newUser = kvp.Key;
                    break;
                }
            }

            Log.Info("AuthHandler:getAnyUserAT: User: {0}", newUser);
            return newUser;
        }

        /// <summary>
        /// Scans the subkeys under RegUserPath for an RT subkey and stops at the first one with a
        /// non-empty Token, passing its name out through userName. The token is then verified and
        /// decrypted as in GetRT.
        /// </summary>
        static public string getAnyUserRT(out string userName) {

            string result = string.Empty;
            string token = string.Empty;
            string md5 = string.Empty;
            userName = string.Empty;

            RegistryKey userRootKey = null;

            try {
                mutex.WaitOne();

                userRootKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegUserPath, false);
                if (userRootKey == null) {
                    return result;
                }
                string[] userKeys = userRootKey.GetSubKeyNames();
                // If no user has a token, userName and md5 are left holding the last user seen
                // with an RT key while token is empty, so the check in finally clears both
                // outputs.
                foreach (string u in userKeys) {
                    RegistryKey tokenKey = userRootKey.OpenSubKey(u + @"\RT");
                    if (tokenKey != null) {
                        userName = u;
                        token = (string)tokenKey.GetValue("Token");
                        md5 = (string)tokenKey.GetValue("md5");
                        if (!string.IsNullOrEmpty(token)) {
                            tokenKey.Close();
                            break;
                        }
                        tokenKey.Close();
                    }
                }
            }
            finally {
                if (userRootKey != null) {
                    userRootKey.Close();
                }

                // Runs in finally, so it also covers the early return when RegUserPath is missing,
                // where the empty token fails and both outputs are cleared. The hash is checked
                // over the still-encrypted token with the user name, the same inputs SetRT hashed.
                if (testMD5(token, userName, md5)) {
                    if (!string.IsNullOrEmpty(token)) {
                        token = InstallerUtils.Crypt.SimpleDecryptWithPassword(token, DefaultValues.TenantID, 0);
                    }
                }
                else {
                    token = string.Empty;
                    userName = string.Empty;
                }
                mutex.ReleaseMutex();
            }

            // Only the token length is logged, with 0 for an empty token, so the token text stays
            // out of the log here.
            Log.Info("AuthHandler:getAnyUserRT: User: {0}, token: {1}", userName, string.IsNullOrEmpty(token) ? 0 : token.Length);
            return token;
        }

        /// <summary>
        /// Reads the stored RT for the client or for userName and returns it decrypted only when
        /// the md5 value matches. A missing key, an empty token or a mismatch gives an empty
        /// string.
        /// </summary>
        static public string GetRT(Auth ID, string userName = null) {
            string result = string.Empty;
            RegistryKey tokenKey = null;
            string token = string.Empty;
            string md5 = string.Empty;
            string hashUsername = string.Empty;


            try {
                mutex.WaitOne();

                if (ID == Auth.AuthClient) {
                    tokenKey = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "RT", false);
                    if (tokenKey == null) {
                        return result;
                    }
                    // The client RT is bound to the machine name, so a value stored under a
                    // different machine name fails verification.
                    hashUsername = Environment.MachineName;
                    result = (string)tokenKey.GetValue("Token");
                    md5 = (string)tokenKey.GetValue("md5");
                }
                else if (ID == Auth.AuthUser) {
                    string usrKey = string.Format(DefaultValues.RegUserNamePath, userName);
                    tokenKey = Registry.LocalMachine.OpenSubKey(usrKey + "RT", false);
                    if (tokenKey == null) {
                        return result;
                    }
                    hashUsername = userName;
                    result = (string)tokenKey.GetValue("Token");
                    md5 = (string)tokenKey.GetValue("md5");
                }
            }
            finally {
                if (tokenKey != null) {
                    tokenKey.Close();
                }

                // The check and decryption sit in finally so they also run on the early returns;
                // there hashUsername is still empty, so the result is cleared.
                if (testMD5(result, hashUsername, md5)) {
                    if (!string.IsNullOrEmpty(result)) {
                        result = InstallerUtils.Crypt.SimpleDecryptWithPassword(result, DefaultValues.TenantID, 0);
                    }
                }
                else {
                    result = string.Empty;
                }

                mutex.ReleaseMutex();
            }
            if (ID == Auth.AuthClient) {
                Log.Info("AuthHandler:getRT: ID: AuthClient, token: {0}", string.IsNullOrEmpty(result) ? 0 : result.Length);
            }
            else {
                Log.Info("AuthHandler:getRT: ID: AuthUser, userName: {0}, token: {1}", userName, string.IsNullOrEmpty(result) ? 0 : result.Length);
            }
            return result;
        }

        /// <summary>
        /// Returns the in-memory AT, and a user name with no entry gives an empty string after an
        /// error is logged. Only a missing key is caught, so a null userName lets the dictionary's
        /// ArgumentNullException reach the caller.
        /// </summary>
        static public string GetAT(Auth ID, string userName = null) {
            string result = string.Empty;
            if (ID == Auth.AuthClient) {
                result = clientAT;
            }
            else {
                try {
                    lock (userAT) { result = userAT[userName]; }
                }
                catch (KeyNotFoundException) { Log.Error("AuthHandler:getAT Username not found {0}", userName); }
            }
            if (ID == Auth.AuthClient) {
                Log.Info("AuthHandler:getAT: ID: AuthClient, token: {0}", string.IsNullOrEmpty(result) ? 0 : result.Length);
            }
            else {
                Log.Info("AuthHandler:getAT: ID: AuthUser, userName: {0}, token: {1}", userName, string.IsNullOrEmpty(result) ? 0 : result.Length);
            }

            // SetAT may store null, which is returned here as an empty string.
            return result == null ? string.Empty : result;
        }

        /// <summary>
        /// Stores an RT for the client or for a user. A null token is stored as an empty string,
        /// which GetRT later treats as absent because testMD5 rejects empty tokens.
        /// </summary>
        static public void SetRT(Auth ID, string token, string userName) {
            if (ID == Auth.AuthUser && string.IsNullOrEmpty(userName)) {
                Log.Error("AuthHandler:setRT(user). No userName supplied");
                return;
            }
            try {
                string md5 = string.Empty;
                if (token == null) {
                    token = string.Empty;
                }

                mutex.WaitOne();
                if (!string.IsNullOrEmpty(token)) {
                    // Encrypts first and then hashes the encrypted text, so the readers can verify
                    // before decrypting; an empty token is stored unencrypted.
                    token = InstallerUtils.Crypt.SimpleEncryptWithPassword(token, DefaultValues.TenantID, null);
                }
                RegistryKey RegRT;
                if (ID == Auth.AuthClient) {
                    // userName is ignored for the client, and the machine name is bound into the
                    // hash instead.
                    md5 = makeMD5(token, Environment.MachineName);
                    RegRT = Registry.LocalMachine.OpenSubKey(DefaultValues.RegPath + "RT", true);
                    if (RegRT == null) {
                        RegRT = Registry.LocalMachine.CreateSubKey(DefaultValues.RegPath + "RT");
                        if (RegRT == null) {
                            return;
                        }
                    }
                    setRegistryAccess(RegRT);
                }
                else if (ID == Auth.AuthUser) {
                    md5 = makeMD5(token, userName);
                    string usrKey = string.Format(DefaultValues.RegUserNamePath, userName);
                    RegRT = Registry.LocalMachine.OpenSubKey(usrKey + "RT", true);
                    if (RegRT == null) {
                        RegRT = Registry.LocalMachine.CreateSubKey(usrKey + "RT");
                        if (RegRT == null) {
                            return;
                        }
                    }
                    setRegistryAccess(RegRT);
                }
                else {
                    // Each return inside try still releases the mutex in finally but skips the log
                    // below.
                    return;
                }
                RegRT.SetValue("Token", token);
                RegRT.SetValue("md5", md5);
                RegRT.Close();
            }
            finally {
                mutex.ReleaseMutex();
            }
            if (ID == Auth.AuthClient) {
                // The length logged is that of the stored encrypted token, not of the caller's
                // value.
                Log.Info("AuthHandler:setRT: ID: AuthClient, token: {0}", string.IsNullOrEmpty(token) ? 0 : token.Length);
            }
            else {
                Log.Info("AuthHandler:setRT: ID: AuthUser, userName: {0}, token: {1}", userName, string.IsNullOrEmpty(token) ? 0 : token.Length);
            }

        }

        /// <summary>
        /// Only touches memory, so nothing set here is persisted beyond the process. The client AT
        /// is assigned without a lock, while user entries are added or replaced under the
        /// dictionary lock.
        /// </summary>
        static public void SetAT(Auth ID, string token, string userName) {

            if (ID == Auth.AuthClient) {
                clientAT = token;
            }
            else {
                lock (userAT) { userAT[userName] = token; }
            }
            if (ID == Auth.AuthClient) {
                Log.Info("AuthHandler:setAT: ID: AuthClient, token: {0}", string.IsNullOrEmpty(token) ? 0 : token.Length);
            }
            else {
                Log.Info("AuthHandler:setAT: ID: AuthUser, userName: {0}, token: {1}", userName, string.IsNullOrEmpty(token) ? 0 : token.Length);
            }
        }
    }
}
