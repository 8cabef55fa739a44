/*
 * Keeps per-user profiles in a static in-memory cache mirrored to registry keys under
 * LocalMachine, and builds them from HAL JSON sent by a server. getUserInfo reads a user's
 * registry values, and setUserInfo writes a profile to both the cache and the registry; both hold
 * one static mutex while they run. formatUserInfoFromServer loads the stored profile, overlays the
 * fields parsed from the server resource and persists the result through setUserInfo. updateUser
 * first finds which cached user a resource belongs to by its self link. Both registry paths fall
 * back to repairing a doubled settings key name before giving up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SimpleLog;
using ZalneRen;
using UserInformation;
using HalClient.Net.Parser;
using System.Threading;
using Newtonsoft.Json;

namespace ConfigurationUtils
{
    public class UserInfoUtil
    {
        /// <summary>
        /// Guards registry access in getUserInfo and setUserInfo. It is created unowned, and a
        /// Mutex is owned per thread, so each WaitOne must be released by the same thread.
        /// </summary>
        private static Mutex mutex = new Mutex(false);
        /// <summary>
        /// Cache keyed by user name. Only setUserInfo adds to it, so a user appears here once their
        /// profile has been stored, not after a plain registry read.
        /// </summary>
        private static Dictionary<string, UserInfo> users = new Dictionary<string, UserInfo>();

        /// <summary>
        /// Returns the live cache itself rather than a copy, so a caller's changes alter the shared
        /// state.
        /// </summary>
        public static Dictionary<string, UserInfo> getAllUsers()
        {
            return users;
        }

        public static Dictionary<string, UserInfo> getAllUsers(List<string> userIds)
        {
            // Each id goes through getUserInfo, so the result reflects the registry and not only
            // the cache. An id with neither a cache entry nor a registry key still yields a blank
            // profile.
            Dictionary<string, UserInfo> ret = new Dictionary<string,UserInfo>();

            foreach (string userId in userIds)
            {
                UserInfo ui = getUserInfo(userId);
                // A duplicate id keeps its first entry, although getUserInfo has already run again
                // for it.
                if (!ret.ContainsKey(userId))
                {
                    ret[userId] = ui;
                }
            }
            return ret;
        }

        /// <summary>
        /// Collects the distinct group names of all cached users in order of first appearance. For
        /// example, users with groups [a,b] and [b,c] give [a,b,c].
        /// </summary>
        public static List<string> getAllUserGroups()
        {
            List<string> groups = new List<string>();
            foreach (KeyValuePair<string, UserInfo> ui in users)
            {
                // Users without a group list are skipped rather than counted as having none.
                if (ui.Value.groups != null)
                {
                    foreach (string group in ui.Value.groups)
                    {
                        if (!groups.Contains(group))
                        {
                            groups.Add(group);
                        }
                    }
                }
            }
            return groups;
        }

        public static String getUserLoginName(string userName, out string loginSource)
        {
            if (!string.IsNullOrEmpty(userName) && users.ContainsKey(userName))
            {
                Log.Debug("UserInfoUtil: getUserLoginName, user: {0}", userName);
                UserInfo ui = users[userName];

                // Only a profile with exactly one external ID yields a login. Zero or several IDs,
                // an unknown name or an empty name all end in empty id and source. That single ID
                // is set by formatUserInfoFromServer from authentication_details.
                if (ui.extIDs.Count == 1)
                {
                    Log.Debug("UserInfoUtil: getUserLoginName, id: {0}, source: {1}", ui.extIDs[0].id, ui.extIDs[0].source);
                    loginSource = ui.extIDs[0].source;
                    return ui.extIDs[0].id;
                }
                else
                {
                    Log.Debug("UserInfoUtil: getUserLoginName, user: {0}, NO extID", userName);
                }
            }
            loginSource = String.Empty;
            return String.Empty;
        }

        /// <summary>
        /// Returns true only when the resource's self link matches a cached user's Uri and the
        /// profile was rebuilt and stored. Otherwise userName and userJSON stay empty, and any
        /// exception is logged and gives false.
        /// </summary>
        public static bool updateUser(String JSON, out String userName, out String userJSON)
        {
            bool bRetVal = false;
            userJSON = String.Empty;
            userName = String.Empty;

            try
            {
                HalJsonParser parser = new HalClient.Net.Parser.HalJsonParser();
                RootResourceObject Rot = parser.ParseResource(JSON);

                String givenURI = String.Empty;
                // Without a self link givenURI stays empty, and because the match below needs a
                // non-empty Uri, no user is found.
                if (Rot.Links.ContainsKey("self"))
                {
                    givenURI = Rot.Links["self"].First().Href.ToString();
                }

                foreach (KeyValuePair<string, UserInfo> ui in users)
                {
                    // The comparison is ordinal and case-sensitive, and the first cached user with
                    // that Uri is taken.
                    if (ui.Value != null && !string.IsNullOrEmpty(ui.Value.Uri) && ui.Value.Uri.Equals(givenURI))
                    {
                        userName = ui.Key;
                        break;
                    }
                }

                if (!String.IsNullOrEmpty(userName))
                {
                    // formatUserInfoFromServer parses the JSON a second time and returns null on
                    // failure, in which case nothing is stored here and false is returned.
                    UserInfo ui = formatUserInfoFromServer(JSON, userName);
                    if (ui != null)
                    {
                        setUserInfo(userName, ui);
                        // The JSON handed back is the stored profile serialized with Json.NET's
                        // default settings.
                        userJSON = JsonConvert.SerializeObject(ui);
                        bRetVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("UserInfoUtils: updateUser, Exception: {0}, JSON: {1}", ex.Message, JSON);
            }
            return bRetVal;
        }

        /// <summary>
        /// Starts from the cached profile if there is one; UserInfo is a reference type, so the
        /// registry values read below are written into that cached instance. If no registry key
        /// exists, even after the rename repair, the cached or blank profile is returned as it is.
        /// </summary>
        public static UserInfo getUserInfo(string userName)
        {
            UserInfo retVal = new UserInfo();
            PixRegistryAccess.RegistryKey rk1 = null;

            if (String.IsNullOrEmpty(userName))
            {
                // This return comes before the try, so an empty name neither takes nor releases
                // the mutex.
                return retVal;
            }

            try
            {
                if (mutex.WaitOne())
                {
                    if (users.ContainsKey(userName))
                    {
                        retVal = users[userName];
                    }

                    String regPath = String.Format(DefaultValues.RegUserSettPath, userName);
                    // The key is written to below as well: each read that throws makes its catch
                    // store a default value in it.
                    rk1 = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regPath, true);

                    if (rk1 == null)
                    {
                        rk1 = testForSettingsSettings(userName);
                        if (rk1 == null)
                        {
                            Log.Debug("UserInfo: Get user info from registry failed. user: {0}", userName);
                            return retVal;
                        }
                    }

                    //version
                    try { retVal.version = (Int64)rk1.GetValue("version", 0); }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "version", (Int64)0, Microsoft.Win32.RegistryValueKind.QWord, userName); }

                    //printLater
                    try { retVal.printLater = (int)rk1.GetValue("printLater") == 0 ? false : true; }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "printLater", 1, Microsoft.Win32.RegistryValueKind.DWord, userName); }

                    //askEveryPrint
                    try { retVal.askEveryPrint = (int)rk1.GetValue("askEveryPrint") == 0 ? false : true; }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "askEveryPrint", 0, Microsoft.Win32.RegistryValueKind.DWord, userName); }

                    //showPrintNotification
                    try { retVal.showPrintNotification = (int)rk1.GetValue("showPrintNotification") == 0 ? false : true; }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "showPrintNotification", 0, Microsoft.Win32.RegistryValueKind.DWord, userName); }

                    // As with the reads around it, a value that throws on read or cast is replaced
                    // in the registry by a default (printLater 1, askEveryPrint 0,
                    // showPrintNotification 0, showCloseDialog 1, language "en", otherwise empty),
                    // while retVal keeps its earlier field value. The casts unbox, so only a
                    // 32-bit integer reads here and only a 64-bit one for version. If version's
                    // fallback 0, a boxed int, comes back, that unboxing fails and version is
                    // rewritten as QWord 0.
                    try { retVal.ShowCloseDialog = (int)rk1.GetValue("showCloseDialog") == 0 ? false : true; }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "showCloseDialog", 1, Microsoft.Win32.RegistryValueKind.DWord, userName); }

                    //language
                    try { retVal.language = (String)rk1.GetValue("language"); }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "language", "en", Microsoft.Win32.RegistryValueKind.String, userName); }

                    //name
                    try { retVal.name = (String)rk1.GetValue("name"); }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "name", String.Empty, Microsoft.Win32.RegistryValueKind.String, userName); }

                    //email
                    try { retVal.email = (String)rk1.GetValue("email"); }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "email", String.Empty, Microsoft.Win32.RegistryValueKind.String, userName); }

                    //Uri
                    try { retVal.Uri = (String)rk1.GetValue("Uri"); }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "Uri", String.Empty, Microsoft.Win32.RegistryValueKind.String, userName); }

                    //groups
                    try
                    {
                        String groups = null;
                        groups = (String)rk1.GetValue("groups");
                        if (!String.IsNullOrEmpty(groups))
                        {
                            // Parses the comma list written by setUserInfo and drops empty
                            // entries, so "a,b," gives [a,b]. An empty or missing value leaves
                            // retVal.groups as it was.
                            String[] groupArray = groups.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (groupArray.Count() > 0)
                            {
                                retVal.groups = groupArray.ToList();
                            }
                        }
                    }
                    catch (Exception) { InstallerUtils.PersistentRegistry.SetValue(rk1, "groups", String.Empty, Microsoft.Win32.RegistryValueKind.String, userName); }
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early return when no key exists,
                // so the key is closed and the mutex released.
                if (rk1 != null)
                {
                    rk1.Close();
                }
                mutex.ReleaseMutex();
            }

            return retVal;
        }

        /// <summary>
        /// Updates the cache first, then writes every field to the registry under the mutex. If no
        /// key can be opened, repaired or created, only the cache changes. An empty name or a null
        /// profile is logged and ignored.
        /// </summary>
        public static void setUserInfo(string userName, UserInfo ui)
        {
            if (String.IsNullOrEmpty(userName) || ui == null)
            {
                Log.Error("setUserInfo: user name = {0}, ui = {1}", userName, ui);
                return;
            }
            PixRegistryAccess.RegistryKey rk1 = null;
            try
            {
                if (mutex.WaitOne())
                {
                    users[userName] = ui;
                    Log.Debug("SetUserInfo: user name = {0}, type: {1}, groups: {2}", 
                                userName, ui.isAdmin.ToString(), ui.groups != null ? ui.groups.Count() : -1);

                    String regPath = string.Format(DefaultValues.RegUserSettPath, userName);
                    rk1 = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (rk1 == null)
                    {
                        rk1 = testForSettingsSettings(userName);
                        if (rk1 == null)
                        {
                            // Creates the key only when neither the normal path nor the repaired
                            // one can be opened.
                            rk1 = PixRegistryAccess.Registry.LocalMachine.CreateSubKey(regPath);
                            if (rk1 == null)
                            {
                                Log.Debug("UserInfo: Set user info to registry failed. user: {0}", userName);
                                return;
                            }
                        }
                    }

                    // version is written as a QWord and the flags as DWord 1 or 0, matching the
                    // casts getUserInfo uses to read them. Null strings are stored as empty.
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "version", ui.version, Microsoft.Win32.RegistryValueKind.QWord, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "name", ui.name == null ? String.Empty : ui.name, Microsoft.Win32.RegistryValueKind.String, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "email", ui.email == null ? String.Empty : ui.email, Microsoft.Win32.RegistryValueKind.String, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "language", ui.language == null ? String.Empty : ui.language, Microsoft.Win32.RegistryValueKind.String, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "Uri", ui.Uri == null ? String.Empty : ui.Uri, Microsoft.Win32.RegistryValueKind.String, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "printLater", ui.printLater ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "askEveryPrint", ui.askEveryPrint ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "showPrintNotification", ui.showPrintNotification ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord, userName);
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "showCloseDialog", ui.ShowCloseDialog ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord, userName);

                    //Combine all groups into comma separated list
                    String strGroups = String.Empty;
                    // Each group is followed by a comma, so [a,b] becomes "a,b,", which
                    // getUserInfo splits back without the empty last entry.
                    foreach (string group in ui.groups)
                    {
                        strGroups = strGroups + group + ",";
                    }
                    InstallerUtils.PersistentRegistry.SetValue(rk1, "groups", strGroups, Microsoft.Win32.RegistryValueKind.String, userName);
                }
            }
            finally
            {
                if (rk1 != null)
                {
                    rk1.Close();
                }
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Builds a profile from the stored copy, then overlays fields from the server's resource
        /// and persists it; on a parse error nothing is persisted and null is returned.
        /// </summary>
        public static UserInfo formatUserInfoFromServer(String JSON, String Username)
        {
            Int64 unknownVersion = -1;
            UserInfo UI = getUserInfo(Username);

            // A stored version above Int32.MaxValue is reset to 0. When JSON is present, version
            // is then set to -1, so the reset only shows in the empty-JSON return.
            if (UI.version > Int32.MaxValue)
            { UI.version = 0; }

            if (string.IsNullOrEmpty(JSON))
            {
                // Empty JSON returns the profile as read from the registry, without persisting it.
                return UI;
            }

            try
            {
                HalJsonParser parser = new HalClient.Net.Parser.HalJsonParser();
                RootResourceObject Rot = parser.ParseResource(JSON);

                Log.Debug("UserInfoUtil: formatUserInfoFromServer, user: {0}, length: {1}", Username, JSON.Length);

                //Get version
                UI.version = unknownVersion;

                // name, email and language come from the first embedded user resource. A missing
                // user resource or state key throws, and the catch then returns null.
                UI.name = Rot.Embedded["user"].First().State["name"].Value;

                UI.email = Rot.Embedded["user"].First().State["email"].Value;

                UI.language = Rot.Embedded["user"].First().State["language"].Value;

                // Groups are replaced, not merged: each embedded group's self link is passed
                // through DefaultValues.getResourceID. With no groups section, the list ends up
                // empty.
                UI.groups.Clear();
                if (Rot.Embedded.ContainsKey("groups"))
                {
                    foreach (EmbeddedResourceObject o in Rot.Embedded["groups"])
                    {
                        String resLink = o.Links["self"].First().Href.ToString();
                        UI.groups.Add(DefaultValues.getResourceID(resLink));
                    }
                }

                // This top-level self link is the Uri that updateUser later matches against
                // incoming resources.
                UI.Uri = Rot.Links["self"].First().Href.ToString();

                {
                    String permissions = Rot.Embedded["permissions"].First().State["permissions"].Value;
                    // This is a substring test on the raw permissions text, so either token
                    // anywhere sets isAdmin. A missing permissions resource throws into the catch.
                    if (permissions.Contains("INACTIVE_PRINTER_USE_ALLOWED") || permissions.Contains("ADMIN_LOGIN"))
                    {
                        UI.isAdmin = true;
                    }
                    else
                    {
                        UI.isAdmin = false;
                    }

                    // External IDs are replaced by the single source/principal pair only when
                    // authentication details are present; otherwise the previous IDs stay for
                    // getUserLoginName.
                    if (Rot.Embedded.ContainsKey("authentication_details"))
                    {
                        UI.extIDs.Clear();
                        externalIDs extId = new externalIDs();
                        extId.source = Rot.Embedded["authentication_details"].First().State["source"].Value;
                        extId.id = Rot.Embedded["authentication_details"].First().State["principal"].Value;
                        Log.Debug("UserInfoUtil: formatUserInfoFromServer(Ext), user: {0}, id: {1}, source: {2}", Username, extId.id, extId.source);
                        UI.extIDs.Add(extId);
                    }

                    // Persists the overlaid profile with version -1 to both the cache and the
                    // registry.
                    setUserInfo(Username, UI);
                }
            }
            catch (Exception ex)
            {
                Log.Error("UserInfoUtil: formatUserInfoFromServer, Ex: {0}, json: {1}", ex.Message, JSON);
                return null;
            }
            return UI;
        }

        /// <summary>
        /// If the normal path with "Settings" appended exists, renames the child "SettingsSettings"
        /// of the RegUserMess key to "Settings", then reopens the normal path and returns it, which
        /// may be null. Returns null when the appended key is absent or any step throws.
        /// </summary>
        private static PixRegistryAccess.RegistryKey testForSettingsSettings(String userName)
        {
            PixRegistryAccess.RegistryKey rk1 = null;
            String regPath = string.Format(DefaultValues.RegUserSettPath, userName) + "Settings";
            rk1 = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regPath);
            if (rk1 != null)
            {
                try
                {
                    rk1.Close();
                    rk1 = null;
                    regPath = string.Format(DefaultValues.RegUserMess, userName);
                    rk1 = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (rk1 != null)
                    {
                        InstallerUtils.PersistentRegistry.RenameSubKey(rk1, "SettingsSettings", "Settings", userName);
                    }
                    rk1.Close();
                    rk1 = null;

                    regPath = string.Format(DefaultValues.RegUserSettPath, userName);
                    rk1 = PixRegistryAccess.Registry.LocalMachine.OpenSubKey(regPath);
                    return rk1;
                }

                catch (Exception ex)
                {
                    // Closes any key still open, so the caller gets null and holds no handle.
                    Log.Error("UserInfo: test for setttingsSettings failed, ex: {0}", ex.Message);
                    if (rk1 != null)
                    {
                        rk1.Close();
                    }
                    rk1 = null;
                }
            }
            return rk1;
        }
    }
}
