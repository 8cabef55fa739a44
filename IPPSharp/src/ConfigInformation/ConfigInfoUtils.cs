/*
 * Holds the client's tenant configuration in one static ConfigInfo object shared by all callers,
 * and mirrors its service URLs and retry intervals into the global ZalneRen.DefaultValues
 * settings. WriteConfigInfo builds a new configuration from server HAL JSON, and ReadConfigInfo
 * loads the one saved as Config.json under DefaultValues.ConfPath. Each of these replaces the
 * shared object and republishes the globals. setForcePrintLater changes one flag and rewrites the
 * whole file. The string-parsing helpers read link hrefs or flags from HAL or plain JSON without
 * touching the shared object.
 */
namespace ConfigInformation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using HalClient.Net.Parser;
    using Newtonsoft.Json;

    public class ConfigInfoUtils
    {
        /// <summary>
        /// Replaced wholesale by WriteConfigInfo and ReadConfigInfo, so a reference taken from
        /// getConfiguration before a reload keeps pointing at the old object.
        /// </summary>
        private static ConfigInfo Configuration = new ConfigInfo();

        public static ConfigInfo getConfiguration()
        {
            return Configuration;
        }
        /// <summary>
        /// A null server list is reported as a new empty list. Otherwise the configuration's own
        /// list instance is returned, so changes made to it alter the shared configuration.
        /// </summary>
        public static List<string> getServerIPList()
        {
            if(Configuration.jobServers == null)
            {
                return new List<string>();
            }
            return Configuration.jobServers;
        }
        /// <summary>
        /// Returns the href of the first link under the px:currentuser relation of a HAL document.
        /// It returns an empty string when the input is null or empty or has no such relation.
        /// </summary>
        public static string findCurrentUser(string JSON)
        {
            string currentuseruri = string.Empty;
            
            if (string.IsNullOrEmpty(JSON))
                return string.Empty;
                                       
            HalJsonParser parser = new HalJsonParser();
            RootResourceObject res = parser.ParseResource(JSON);

            foreach (KeyValuePair<string, IEnumerable<LinkObject>> kvp in res.Links)
            {
                Uri path;
                // Only the first link of each relation is read, and the switch then decides
                // whether that relation is the wanted one.
                using (IEnumerator<LinkObject> enumerator = kvp.Value.GetEnumerator())
                {
                    enumerator.MoveNext();
                    path = enumerator.Current.Href;
                }
                switch (kvp.Key)
                {
                    case "px:currentuser":
                        currentuseruri = path.ToString();
                        return currentuseruri;
                }
            }
                        
            return currentuseruri;
        }
        public static bool getForcePrintLater(string JSON)
        {
            bool forcePrintLater = false;
            // Reads just the forcePrintLater flag from a plain JSON object. A null deserialization
            // result, as for the text null, yields false, and the shared configuration is not
            // changed.
            printLaterConfig obj = Newtonsoft.Json.JsonConvert.DeserializeObject<printLaterConfig>(JSON);
            if(obj != null)
            {
                forcePrintLater = obj.forcePrintLater;
            }
            return forcePrintLater;
        }
        /// <summary>
        /// Searches the resources embedded under productsAndFeatures in order. It returns the href
        /// of the first px:printLaterConfig link found, or an empty string when there is none.
        /// </summary>
        public static string getPrintLaterConfig(string JSON)
        {
            string printLaterConfigURI = string.Empty;
            HalJsonParser parser = new HalJsonParser();
            RootResourceObject res = parser.ParseResource(JSON);

            if (res.Embedded.ContainsKey("productsAndFeatures"))
            {
                foreach (EmbeddedResourceObject resource in res.Embedded["productsAndFeatures"])
                {
                    var links = resource.Links;
                    if (links.ContainsKey("px:printLaterConfig"))
                    {
                        foreach (LinkObject cx in links["px:printLaterConfig"])
                        {
                            printLaterConfigURI = cx.Href.ToString();
                            return printLaterConfigURI;
                        }
                    }
                }
            }

            return printLaterConfigURI;
        }
        /// <summary>
        /// Overwrites Config.json with the serialized shared configuration. FileMode.Create
        /// truncates an existing file, and UTF8 GetBytes writes no byte-order mark.
        /// </summary>
        private static void writeToDisk()
        {
            using (FileStream fs = File.Open(Path.Combine(ZalneRen.DefaultValues.ConfPath, "Config.json"), FileMode.Create, FileAccess.Write))
            {
                string configJSON = JsonConvert.SerializeObject(Configuration);
                byte[] b = System.Text.Encoding.UTF8.GetBytes(configJSON);
                fs.Write(b, 0, b.Length);
            }
        }
        public static void setForcePrintLater(bool forcePrintLater)
        {
            // When print-later is disabled, the flag is forced to true whatever the caller passes;
            // the argument takes effect only when print-later is enabled. The result is saved to
            // disk either way.
            if(Configuration.enablePrintLater)
            {
                Configuration.forcePrintLater = forcePrintLater;
            }
            else
            {
                Configuration.forcePrintLater = true;
            }
            writeToDisk();
        }
        /// <summary>
        /// Parses the server JSON twice, once into ConfigInfo and once as HAL for its links, fills
        /// in defaults, and swaps the result into the shared configuration only if every step
        /// succeeds. Returns UNKNOWN_PARAMETERS for null or empty input and INVALID_PARAMETERS on
        /// any exception. Returns OBJECTS_CHANGED when the new object serializes differently from
        /// the old one, and OK otherwise. Nothing is written to disk here.
        /// </summary>
        public static ZalneRen.DefaultValues.ErrorCodes WriteConfigInfo(string JSON)
        {
            if (string.IsNullOrEmpty(JSON))
                return ZalneRen.DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;

            // Snapshot taken before any change, so the final comparison sees the previous state as
            // JSON text.
            string oldconfig = JsonConvert.SerializeObject(Configuration);

            ConfigInfo localConfig = null;
            try
            {
                localConfig = JsonConvert.DeserializeObject<ConfigInfo>(JSON);

                //Instead of throwing the error we are assigning defaults to this ansceing tenant config property
                if (localConfig.defaultlanguage == null)
                {
                    localConfig.defaultlanguage = "en";
                }
                //Instead of throwing the error we are assigning defaults to this ansceing tenant config property
                if (localConfig.logo == null)
                {
                    localConfig.logo = "";
                }
                // The server list is always reset to empty, so an earlier non-empty list makes the
                // result compare as changed.
                localConfig.jobServers = new List<string>();
                // Only positive intervals replace the global retry values; zero or negative ones
                // keep the previous globals. These globals change at once, so an exception later
                // in this block leaves them updated while the shared configuration keeps its old
                // value.
                if (localConfig.clientConfigSyncInterval > 0)
                {
                    ZalneRen.DefaultValues.configSyncRetry = localConfig.clientConfigSyncInterval;
                }
                if (localConfig.clientTaskPollTimeInterval > 0)
                {
                    ZalneRen.DefaultValues.taskManagerRetry = localConfig.clientTaskPollTimeInterval;
                }
                if (localConfig.clientVersionCheckInterval > 0)
                {
                    ZalneRen.DefaultValues.UpgradeManagerRetry = localConfig.clientVersionCheckInterval;
                }
                if(localConfig.status == null)
                {
                    localConfig.status = new tenantStatus();
                }
                if(localConfig._embedded != null && localConfig._embedded.productsAndFeatures != null)
                {
                    // A PRINT_LATER feature marks the tenant as a Freedom product and supplies its
                    // enabled flag. Without it, enablePrintLater keeps whatever value the JSON
                    // deserialized to.
                    if(localConfig._embedded.productsAndFeatures.features.ContainsKey("PRINT_LATER"))
                    {
                        localConfig.isFreedomProduct = true;
                        localConfig.enablePrintLater = localConfig._embedded.productsAndFeatures.features["PRINT_LATER"].enabled;
                    }
                    else
                    {
                        localConfig.isFreedomProduct = false;
                    }
                }

                // The second parse reads the HAL links. Each relation's first href is copied both
                // into the configuration and into the matching global URL, and relations not
                // listed in the switch are ignored.
                HalJsonParser parser = new HalJsonParser();
                RootResourceObject res = parser.ParseResource(JSON);
                foreach (KeyValuePair<string, IEnumerable<LinkObject>> kvp in res.Links)
                {
                    Uri path;

                    using (IEnumerator<LinkObject> enumerator = kvp.Value.GetEnumerator())
                    {
                        enumerator.MoveNext();
                        path = enumerator.Current.Href;
                    }

                    switch (kvp.Key)
                    {
                        case "px:printers":
                            localConfig.Printers = path.ToString();
                            ZalneRen.DefaultValues.PrinterURL = path.ToString();
                            break;
                        case "px:workstations":
                            localConfig.WS = path.ToString();
                            ZalneRen.DefaultValues.WSURL = path.ToString();
                            break;
                        case "px:printjobs":
                            localConfig.Jobs = path.ToString();
                            ZalneRen.DefaultValues.JobURL = path.ToString();
                            break;
                        case "px:tenantusers":
                            localConfig.Users = path.ToString();
                            ZalneRen.DefaultValues.UserURL = path.ToString();
                            break;
                        case "px:printerDrivers":
                            localConfig.PrinterDrivers = path.ToString();
                            ZalneRen.DefaultValues.PrinterDrvUploadURL = path.ToString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                SimpleLog.Log.Error("ConfigInfo: Exception", ex);
                return ZalneRen.DefaultValues.ErrorCodes.INVALID_PARAMETERS;
            }

            // Reached only when parsing succeeded, so a failed update leaves the previous
            // configuration in place.
            Configuration = localConfig;

            string newconfig = JsonConvert.SerializeObject(localConfig);
            // The comparison is by serialized text, so any field difference, including the
            // defaults filled in above, counts as a change.
            if (!oldconfig.Equals(newconfig))
            {
                return ZalneRen.DefaultValues.ErrorCodes.OBJECTS_CHANGED;
            }

            return ZalneRen.DefaultValues.ErrorCodes.OK;
        }

        /// <summary>
        /// Loads Config.json into the shared configuration and republishes its URLs and intervals
        /// to the globals. Returns the raw file text, which stays empty if the file cannot be read.
        /// The text is still returned when it was read but then failed to deserialize.
        /// </summary>
        public static string ReadConfigInfo()
        {
            string localConfig = string.Empty;
            try
            {
                localConfig = File.ReadAllText(Path.Combine(ZalneRen.DefaultValues.ConfPath, "Config.json"));
                // A file whose content deserializes to null keeps the current configuration
                // instead of clearing it.
                Configuration = JsonConvert.DeserializeObject<ConfigInfo>(localConfig) ?? Configuration;

                ZalneRen.DefaultValues.PrinterURL = Configuration.Printers != null ? Configuration.Printers.ToString() : null;
                ZalneRen.DefaultValues.WSURL = Configuration.WS != null ? Configuration.WS.ToString() : null;
                ZalneRen.DefaultValues.JobURL = Configuration.Jobs != null ? Configuration.Jobs.ToString() : null;
                ZalneRen.DefaultValues.UserURL = Configuration.Users != null ? Configuration.Users.ToString() : null;
                // The other URLs become null when absent, but the driver upload URL keeps its
                // existing global value.
                ZalneRen.DefaultValues.PrinterDrvUploadURL = Configuration.PrinterDrivers != null ? Configuration.PrinterDrivers.ToString() : ZalneRen.DefaultValues.PrinterDrvUploadURL;
                // Intervals are copied even when zero, unlike WriteConfigInfo, which only takes
                // positive values.
                ZalneRen.DefaultValues.configSyncRetry = Configuration.clientConfigSyncInterval;
                ZalneRen.DefaultValues.taskManagerRetry = Configuration.clientTaskPollTimeInterval;
                ZalneRen.DefaultValues.UpgradeManagerRetry = Configuration.clientVersionCheckInterval;
                if (Configuration.status == null)
                {
                    Configuration.status = new tenantStatus(); 
                }
                if (string.IsNullOrEmpty(Configuration.name))
                {
                    Configuration.name = "Default Torrario Client";
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the shared configuration keeps whatever was assigned
                // before the failure.
                SimpleLog.Log.Error("Config: ERROR reading configuration from disk", ex);
            }

            return localConfig;
        }
    }
}
