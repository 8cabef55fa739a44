/*
 * Keeps the process-wide tenant configuration in one static ConfigInfo and replaces it from HAL
 * JSON or from the flat Config.json copy on disk. WriteConfigInfo parses the same JSON twice.
 * JsonConvert reads the plain fields, and the HAL parser reads embedded sections, attributes and
 * links through get* helpers with empty, false or zero fallbacks. Along the way it publishes
 * resource URLs and the upgrade retry interval to DefaultValues. Only then does it decide by
 * version whether to keep the result and save it with writeToDisk. ReadConfigInfo loads that file
 * back, and the other public methods answer from the current configuration.
 */
using ConfigInformation;
using HalClient.Net.Parser;
using Newtonsoft.Json;
using ZalneRen;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WSConfigurationInfo;

namespace ConfigurationUtils
{
    public class ConfigInfoUtils
    {
        /// <summary>
        /// Starts as the constructor defaults with version -1 and is only ever replaced as a whole,
        /// by WriteConfigInfo or ReadConfigInfo.
        /// </summary>
        static ConfigInfo Configuration = new ConfigInfo();

        //Get Torrario Configuration
        public static ConfigInfo getConfiguration()
        {
            // Returns the shared instance, not a copy; a reference taken earlier keeps pointing at
            // the old object after a replacement.
            return Configuration;
        }

        /// <summary>
        /// Serializes the flat ConfigInfo, derived fields included, not the HAL JSON it came from;
        /// ReadConfigInfo relies on this flat form. FileMode.Create truncates any earlier
        /// Config.json.
        /// </summary>
        private static void writeToDisk()
        {
            string FilePath = Path.Combine(DefaultValues.ConfPath, "Config.json");

            using (FileStream fileStream = File.Open(FilePath, FileMode.Create, FileAccess.Write))
            {
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Configuration));
                fileStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// True only when WriteConfigInfo accepted a strictly newer version; same or older
        /// versions, empty input and parse failures all give false.
        /// </summary>
        public static bool updateTenant(string JSON)
        {
            Log.Debug("ConfigInfoUtils: updatetenant: Update tenant, ID: {0}", DefaultValues.TenantID);
            DefaultValues.ErrorCodes rc = WriteConfigInfo(JSON);
            return rc == DefaultValues.ErrorCodes.OBJECTS_CHANGED;
        }

        /// <summary>
        /// Case-insensitive; empty and "null" count as false, while any other unlisted text such as
        /// "yes" throws InvalidCastException. A null argument throws at ToLower. Inside
        /// WriteConfigInfo such a throw ends in INVALID_PARAMETERS.
        /// </summary>
        public static bool ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                case "t":
                case "1":
                    return true;
                case "false":
                case "f":
                case "0":
                case "":
                case "null":
                    return false;
                default:
                    throw new InvalidCastException("You can't cast a weird value to a bool!");
            }
        }

        /// <summary>
        /// Takes the first href when a relation has several links; a missing relation yields an
        /// empty string.
        /// </summary>
        private static string getLink(ResourceObjectBase res, string name)
        {
            if (res.Links.ContainsKey(name))
            {
                return res.Links[name].First().Href.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        private static string getString(ResourceObjectBase res, string attrib)
        {
            if (res.State.ContainsKey(attrib))
            {
                return res.State[attrib].Value;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A missing attribute gives false, but a present value that ToBoolean does not recognise
        /// throws.
        /// </summary>
        private static Boolean getBool(ResourceObjectBase res, string attrib)
        {
            return (res.State.ContainsKey(attrib) && ToBoolean(res.State[attrib].Value));
        }

        private static int getInt(ResourceObjectBase res, string attrib)
        {
            int value = 0;

            if (res.State.ContainsKey(attrib))
            {
                // TryParse leaves 0 on failure, so "8080" gives 8080 while a missing or
                // non-numeric value such as "abc" gives 0.
                int.TryParse(res.State[attrib].Value, out value);
            }
            return value;
        }

        /// <summary>
        /// Turns each link href of the relation into a resource ID, skipping empty hrefs and
        /// duplicates and keeping first-seen order; a missing relation gives an empty list.
        /// </summary>
        private static List<string> getGroups(ResourceObjectBase groups, string section)
        {
            List<string> slist = new List<string>();

            if (groups.Links.ContainsKey(section))
            {
                foreach (LinkObject lo in groups.Links[section])
                {
                    string url = lo.Href.ToString();

                    if (!string.IsNullOrEmpty(url))
                    {
                        string val = DefaultValues.getResourceID(url);

                        if (!slist.Contains(val))
                        {
                            slist.Add(val);
                        }
                    }
                }
            }
            return slist;
        }

        /// <summary>
        /// The tenant-wide flag decides first; otherwise any of the user's group IDs found in
        /// mustPrintSecurelyGroup makes it true. Example: flag false, group list [g1] and user
        /// groups [g2, g1] give true; an empty user list gives just the flag.
        /// </summary>
        public static Boolean getMustPrintSecurely(List<string> usergrp)
        {
            if (Configuration.mustPrintSecurely)
            {
                return true;
            }

            foreach (string guid in usergrp)
            {
                if (Configuration.mustPrintSecurelyGroup.Contains(guid))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same rule as getMustPrintSecurely, using printLaterByDefault and
        /// printLaterByDefaultGroup.
        /// </summary>
        public static Boolean getPrintLaterByDefault(List<string> usergrp)
        {
            if (Configuration.printLaterByDefault)
            {
                return true;
            }

            foreach (string guid in usergrp)
            {
                if (Configuration.printLaterByDefaultGroup.Contains(guid))
                {
                    return true;
                }
            }

            return false;
        }

        public static string getTenantName()
        {
            string tenantName = string.Empty;

            if (Configuration != null)
            {
                if (Configuration.hostingDomains != null && Configuration.hostingDomains.Count() > 0)
                {
                    tenantName = Configuration.hostingDomains[0];
                }

                if (!string.IsNullOrEmpty(tenantName))
                {
                    // Keeps the text before the first dot, so tenant1.example.com gives tenant1;
                    // no hosting domains gives an empty name.
                    tenantName = tenantName.Split('.').First();
                }
            }

            return tenantName;
        }

        // Update configuration info
        public static DefaultValues.ErrorCodes WriteConfigInfo(string JSON, bool isService = true)
        {
            // Returns before any parsing, so neither Configuration nor DefaultValues change.
            if (string.IsNullOrEmpty(JSON))
            {
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            DefaultValues.ErrorCodes rc = DefaultValues.ErrorCodes.OK;
            ConfigInfo tmp = null;

            try
            {
                HalJsonParser parser = new HalJsonParser();
                RootResourceObject resHal = parser.ParseResource(JSON);
                // The same JSON is read both as a HAL resource, for embedded sections and links,
                // and as a flat ConfigInfo for the plain fields.
                tmp = JsonConvert.DeserializeObject<ConfigInfo>(JSON);

                if(tmp.logo == null)
                {
                    tmp.logo = "";
                }

                // Applied before the version check below, so a payload that is later discarded as
                // not newer still changes this retry value.
                DefaultValues.UpgradeManagerRetry = (tmp.clientVersionCheckInterval > 0 ? tmp.clientVersionCheckInterval : 3600000);

                // Cleared so any DateTime values inside the JSON are ignored and only the
                // parseable string times below set them.
                tmp.createdDateTime = new DateTime();
                tmp.deactivatedDateTime = new DateTime();
                tmp.deletedDateTime = new DateTime();

                DateTime dt;
                // TryParse uses the current culture; an empty or unparseable string leaves
                // DateTime.MinValue.
                if (!string.IsNullOrEmpty(tmp.createdTime) && DateTime.TryParse(tmp.createdTime, out dt))
                {
                    tmp.createdDateTime = dt;
                }

                if (!string.IsNullOrEmpty(tmp.deactivatedTime) && DateTime.TryParse(tmp.deactivatedTime, out dt))
                {
                    tmp.deactivatedDateTime = dt;
                }

                if (!string.IsNullOrEmpty(tmp.deletedTime) && DateTime.TryParse(tmp.deletedTime, out dt))
                {
                    tmp.deletedDateTime = dt;
                }

                //Product and Features
                if (resHal.Embedded.ContainsKey("productsAndFeatures"))
                {
                    // Only the first embedded resource of a named section is read, here and for
                    // the later single sections; groups are read in full.
                    EmbeddedResourceObject ro = resHal.Embedded["productsAndFeatures"].First();
                    if (ro.State.ContainsKey("features"))
                    {

                        Dictionary<string, ConfigInformation.pfStatus> features = JsonConvert.DeserializeObject<Dictionary<string, pfStatus>>(ro.State["features"].Value);

                        // Reset only when a features map is present, so a feature missing from it
                        // is off; without the map the values from JsonConvert stay.
                        tmp.enablePrintLater = false;
                        tmp.allowPrintingBetweenNetworks = false;
                        tmp.securePrintConfigurationEnabled = false;

                        if (features.ContainsKey("PRINT_LATER"))
                        {
                            tmp.enablePrintLater = features["PRINT_LATER"].enabled;
                        }

                        if (features.ContainsKey("PRINT_JOB_RELAY"))
                        {
                            // Presence of the key alone turns relay on; its enabled value is not
                            // read.
                            tmp.allowPrintingBetweenNetworks = true;
                        }

                        if (features.ContainsKey("SECURE_PRINT"))
                        {
                            tmp.securePrintConfigurationEnabled = features["SECURE_PRINT"].enabled;
                        }
                    }
                }

                //Deprecated print later object
                if (resHal.Embedded.ContainsKey("printLaterConfig"))
                {
                    EmbeddedResourceObject ro = resHal.Embedded["printLaterConfig"].First();
                    if (ro.State.ContainsKey("forcePrintLater"))
                    {
                        // Depends on the PRINT_LATER result above, so this block has to run after
                        // the feature parsing; the secure print block further down can still
                        // overwrite mustPrintSecurely.
                        if (tmp.enablePrintLater)
                        {
                            tmp.mustPrintSecurely = getBool(ro, "forcePrintLater");
                        }
                        else
                        {
                            tmp.mustPrintSecurely = false;
                        }
                    }
                }

                if (resHal.Embedded.ContainsKey("tenantIdentityProviders"))
                {
                    EmbeddedResourceObject ro = resHal.Embedded["tenantIdentityProviders"].First();
                    if (ro.State.ContainsKey("providers"))
                    {
                        HalJsonParser provParser = new HalJsonParser();

                        // providers is itself a JSON object, parsed again: each of its values is
                        // one provider, named by its key, whose directories map directory name to
                        // directoryInfo.
                        RootResourceObject resProv = provParser.ParseResource(ro.State["providers"].Value);
                        foreach (StateValue ro1 in resProv.State.Values)
                        {
                            RootResourceObject res = provParser.ParseResource(ro1.Value);
                            if (res.State.ContainsKey("directories"))
                            {
                                Dictionary<string, directoryInfo> list = JsonConvert.DeserializeObject<Dictionary<string, directoryInfo>>(res.State["directories"].Value);
                                if (list != null)
                                {
                                    foreach (KeyValuePair<string, directoryInfo> entry in list)
                                    {
                                        // A new instance takes the map key as its name and
                                        // collects domains without duplicates. Example: provider
                                        // p1 with directories {d1: domains [a, a, b]} ends as
                                        // providers[p1] = [d1 with domains a, b].
                                        directoryInfo dInfo = new directoryInfo();
                                        dInfo.name = entry.Key;
                                        dInfo.primary_domain = entry.Value.primary_domain;

                                        if (entry.Value.domains != null)
                                        {
                                            foreach (string d in entry.Value.domains)
                                            {
                                                if (!dInfo.domains.Contains(d))
                                                {
                                                    dInfo.domains.Add(d);
                                                }
                                            }
                                        }

                                        Log.Debug("ConfigInfo: Found Provider: {0}, dir: {1} PDomain: {2} Domins {3}", ro1.Name, dInfo.name, dInfo.primary_domain, dInfo.domains.Count());

                                        // Appends when the provider already has a list, so several
                                        // directories under one provider name end up together.
                                        if (!tmp.providers.ContainsKey(ro1.Name))
                                        {
                                            tmp.providers[ro1.Name] = new List<directoryInfo>() { dInfo };
                                        }
                                        else
                                        {
                                            tmp.providers[ro1.Name].Add(dInfo);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (resHal.Embedded.ContainsKey("groups"))
                {
                    var objs = resHal.Embedded["groups"];

                    foreach (EmbeddedResourceObject ro in objs)
                    {
                        groupInfo gi = new groupInfo();
                        gi.Id = DefaultValues.getResourceID(getLink(ro, "self"));
                        gi.name = getString(ro, "name");
                        gi.description = getString(ro, "description");
                        gi.externalId = getString(ro, "externalId");
                        gi.azureSID = getString(ro, "azureSID");
                        gi.onPremSID = getString(ro, "onPremSID");
                        gi.onPremDomain = getString(ro, "onPremDomain");
                        tmp.groups.Add(gi);
                    }
                    Log.Debug("ConfigInfo: Found {0} groups", tmp.groups.Count());
                }

                // Runs only when secure print ended up enabled. It then overwrites
                // enablePrintLater and mustPrintSecurely from the earlier steps. Missing
                // attributes become false and minimumSecurityLevel becomes empty.
                if (tmp.securePrintConfigurationEnabled && resHal.Embedded.ContainsKey("securePrintConfiguration"))
                {
                    EmbeddedResourceObject ro = resHal.Embedded["securePrintConfiguration"].First();

                    tmp.enablePrintLater = getBool(ro, "enablePrintLater");
                    tmp.enablePrintAnywhere = getBool(ro, "enablePrintAnywhere");
                    tmp.mustPrintSecurely = getBool(ro, "mustPrintSecurely");
                    tmp.allowDirectPrintIfOffline = getBool(ro, "allowDirectPrintIfOffline");
                    tmp.printLaterByDefault = getBool(ro, "printLaterByDefault");
                    tmp.minimumSecurityLevel = getString(ro, "minimumSecurityLevel");
                    tmp.mustPrintSecurelyOndeviceOnly = getBool(ro, "mustPrintSecurelyOndeviceOnly");
                    tmp.printLaterByDefaultGroup = getGroups(ro, "px:printLaterByDefaultGroup");
                    tmp.mustPrintSecurelyGroup = getGroups(ro, "px:mustPrintSecurelyGroup");

                    Log.Debug("ConfigInfoUtil: epl, pld, mps, adpo: [{0}, {1}, {2}, {3}]", tmp.enablePrintLater, tmp.printLaterByDefault, tmp.mustPrintSecurely, tmp.allowDirectPrintIfOffline);
                }

                // These root attributes are read again through the HAL state, replacing the
                // JsonConvert values; a missing one becomes false, empty or 0.
                tmp.discoverUsingHostnames = getBool(resHal, "discoverUsingHostnames");

                tmp.mobilePrint = getBool(resHal, "mobilePrint");
                tmp.airPrintHost = getString(resHal, "airPrintHost");
                tmp.airPrintPort = getInt(resHal, "airPrintPort");

                tmp.Printers = getLink(resHal, "px:printers");
                tmp.Queues = getLink(resHal, "px:queues");
                tmp.WS = getLink(resHal, "px:workstations");
                tmp.Jobs = getLink(resHal, "px:printjobs");
                tmp.Users = getLink(resHal, "px:tenantusers");
                tmp.PrinterDrivers = getLink(resHal, "px:printerDrivers");
                tmp.Software = getLink(resHal, "px:software");
                tmp.Networks = getLink(resHal, "px:networks");
                tmp.SNMPsettings = getLink(resHal, "px:snmpConfigurations");
                tmp.driverUpload = getLink(resHal, "px:driverUploadRequests");
                tmp.AuditEvents = getLink(resHal, "px:auditEvents");
                tmp.Scanner = getLink(resHal, "px:exchangeScanToken");

                tmp.homeOfficeGroup = getGroups(resHal, "px:homeOfficeGroup");

                // Published before the version check, and also when isService is false, so
                // DefaultValues can point to links from a payload that is not kept; SNMPsettings
                // and driverUpload are not published.
                DefaultValues.PrinterURL = tmp.Printers;
                DefaultValues.QueuesURL = tmp.Queues;
                DefaultValues.WSURL = tmp.WS;
                DefaultValues.JobURL = tmp.Jobs;
                DefaultValues.UserURL = tmp.Users;
                DefaultValues.PrinterDrvUploadURL = tmp.PrinterDrivers;
                DefaultValues.SoftwareDownloadURL = tmp.Software;
                DefaultValues.NetworkURL = tmp.Networks;
                DefaultValues.AuditURL = tmp.AuditEvents;
                DefaultValues.ScanURL = tmp.Scanner;
            }
            catch (Exception e)
            {
                // Any failure, such as malformed JSON or an unrecognised boolean, leaves
                // Configuration unchanged, but DefaultValues settings made before the throw
                // remain.
                Log.Error("ConfigInfo: Exception", e);
                return DefaultValues.ErrorCodes.INVALID_PARAMETERS;
            }

            // The non-service path takes the parsed configuration as is: no version check, no
            // endpoint handling and no write to disk.
            if (!isService)
            {
                Configuration = tmp;
                return DefaultValues.ErrorCodes.OK;
            }

            if (!string.IsNullOrEmpty(tmp.apiEndpoint) && !string.IsNullOrEmpty(tmp.authEndpoint))
            {
                // URLs are rebuilt only when either endpoint differs from the current
                // configuration; while the current endpoints are still null, as in the constructor
                // defaults, they are always rebuilt. nwAdjustDC runs whenever both endpoints are
                // present.
                if (!tmp.apiEndpoint.Equals(Configuration.apiEndpoint) || !tmp.authEndpoint.Equals(Configuration.authEndpoint))
                {
                    DefaultValues.buildURLs(tmp.apiEndpoint, tmp.authEndpoint);
                }

                WSConfigInfo.nwAdjustDC(tmp.apiEndpoint);
            }

            // Strictly greater: with current version 5, an incoming 5 returns OK and is dropped
            // even if its content differs, while 6 replaces Configuration, is saved and returns
            // OBJECTS_CHANGED. writeToDisk runs outside the try, so an I/O error propagates after
            // Configuration has already been replaced.
            if (tmp.version > Configuration.version)
            {
                Configuration = tmp;
                writeToDisk();
                rc = DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            return rc;
        }

        // Read configuration form disk
        public static string ReadConfigInfo()
        {
            // Loads the flat Config.json written by writeToDisk and installs it without a version
            // check. It republishes the URLs and retry interval as WriteConfigInfo does, but
            // rebuilds endpoint URLs without comparing them. Returns the file text, string.Empty
            // when there is no file, and null when reading failed.
            string JSON = string.Empty;
            string FilePath = Path.Combine(DefaultValues.ConfPath, "Config.json");

            if (File.Exists(FilePath))
            {
                try
                {
                    JSON = File.ReadAllText(FilePath);
                    ConfigInfo tmp = JsonConvert.DeserializeObject<ConfigInfo>(JSON);

                    DefaultValues.PrinterURL = tmp.Printers;
                    DefaultValues.QueuesURL = tmp.Queues;
                    DefaultValues.WSURL = tmp.WS;
                    DefaultValues.JobURL = tmp.Jobs;
                    DefaultValues.UserURL = tmp.Users;
                    DefaultValues.PrinterDrvUploadURL = tmp.PrinterDrivers;
                    DefaultValues.SoftwareDownloadURL = tmp.Software;
                    DefaultValues.NetworkURL = tmp.Networks;
                    DefaultValues.AuditURL = tmp.AuditEvents;
                    DefaultValues.ScanURL = tmp.Scanner;

                    DefaultValues.UpgradeManagerRetry = (tmp.clientVersionCheckInterval > 0 ? tmp.clientVersionCheckInterval : 3600000);

                    if (!string.IsNullOrEmpty(tmp.apiEndpoint) && !string.IsNullOrEmpty(tmp.authEndpoint))
                    {
                        DefaultValues.buildURLs(tmp.apiEndpoint, tmp.authEndpoint);
                    }

                    // This name default applies only on the disk path, not in WriteConfigInfo.
                    if (string.IsNullOrEmpty(tmp.name))
                    {
                        tmp.name = "Default Torrario Client";
                    }

                    Configuration = tmp;
                }
                catch (Exception e)
                {
                    Log.Error("Config: ERROR reading configuration from disk", e);
                    // A file that fails to load is deleted, so the next call finds no file and
                    // returns string.Empty instead of failing again.
                    File.Delete(FilePath);
                    JSON = null;
                }
            }
            else
            {
                Log.Debug("Config: Configuration file not on disk: {0}", FilePath);
            }

            return JSON;
        }
    }
}
