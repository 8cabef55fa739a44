/*
 * Keeps the client's configuration as one process-wide static ConfigInfo. It is loaded from
 * Config.json under DefaultValues.ConfPath, saved there when print-later forcing changes, and
 * replaced from server JSON by WriteConfigInfo. Service URLs and retry intervals are copied into
 * static DefaultValues fields, which other code reads. WriteConfigInfo deserializes a new object,
 * fills defaults, derives print-later flags from embedded product features, takes service URIs
 * from HAL links, and reports a change by comparing serialized snapshots. The other helpers parse
 * HAL or plain JSON to pull out single values.
 */
namespace ConfigInformation
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Text;
	using Newtonsoft.Json;
	using HalClient.Net.Parser;

	/// <summary>
	/// One entry of the features or products maps, keyed by name in productsFeatures.
	/// </summary>
	public class pfStatus
	{
		public bool enabled;
		public bool userManaged;
	}
	public class productsFeatures
	{
		public Dictionary< string, pfStatus > features;
		public Dictionary< string, pfStatus > products;

		/// <summary>
		/// Deserializing JSON that lacks these keys leaves them as empty maps rather than null.
		/// </summary>
		public productsFeatures()
		{
			features = new Dictionary< string, pfStatus >();
			products = new Dictionary< string, pfStatus >();
		}
	}
	/// <summary>
	/// Matches the HAL _embedded block of the configuration JSON.
	/// </summary>
	public class tenantProducts
	{
		public productsFeatures productsAndFeatures;
	}
	public class tenantStatus
    {
        public bool active { get; set; }
		/// <summary>
		/// Defaults to active; both loaders substitute a new instance when status is missing, so a
		/// missing status reads as active.
		/// </summary>
		public tenantStatus()
		{
			this.active = true;
		}
    }

	/// <summary>
	/// Only this field is read from the print-later configuration JSON.
	/// </summary>
	public class printLaterConfig
	{
		public bool forcePrintLater;
	}


	/// <summary>
	/// Serialized whole for persistence and for change detection, so every public field and
	/// property here takes part in both.
	/// </summary>
	public class ConfigInfo
    {
        public string name { get; set; }
        public tenantStatus status { get; set; }
        public string[] hostingDomains { get; set; }
        public string defaultlanguage { get; set; }
        public string logo { get; set; }
        public string mailSender { get; set; }
        public string mailAddress { get; set; }
        public bool enablePrintLater { get; set; }
        public bool forcePrintLater { get; set; }
        public bool clientMigratePrintQueues { get; set; }
        public bool clientChangePrintDriver { get; set; }
        public bool userMayAddPrinter { get; set; }
        public int clientTaskPollTimeInterval { get; set; }
        public int clientConfigSyncInterval { get; set; }
        public int clientVersionCheckInterval { get; set; }

		/// <summary>
		/// Both this and enablePrintLater are derived from the PRINT_LATER feature in
		/// WriteConfigInfo.
		/// </summary>
		public bool isFreedomProduct;
		public tenantProducts _embedded;

        // Links.
        public Uri Printers { get; set; }
        public Uri WS { get; set; }
        public Uri Jobs { get; set; }
        public Uri Users { get; set; }
        public Uri PrinterDrivers { get; set; }
        public List<String> jobServers { get; set; }

        /// <summary>
        /// JSON without userMayAddPrinter keeps true; jobServers starts empty, never null.
        /// </summary>
        public ConfigInfo()
        {
			userMayAddPrinter = true;

            jobServers = new List<string>();
        }
    }

    public class ConfigInfoUtils
    {
        /// <summary>
        /// Starts as a default ConfigInfo until ReadConfigInfo or WriteConfigInfo replaces the
        /// reference.
        /// </summary>
        private static ConfigInfo Configuration = new ConfigInfo();

        /// <summary>
        /// Returns the live shared instance, so callers' changes alter the stored configuration.
        /// </summary>
        public static ConfigInfo getConfiguration()
        {
            return Configuration;
        }

        /// <summary>
        /// Because WriteConfigInfo always resets jobServers, this is empty after a server update
        /// unless something else fills it.
        /// </summary>
        public static List<string> getServerIPList()
        {
			if (Configuration.jobServers == null)
			{
				return new List<string>();
			}

            return Configuration.jobServers;
        }

        /// <summary>
        /// Takes the first href of each link relation and returns the one for px:currentuser; empty
        /// when the JSON is empty or the link is absent.
        /// </summary>
        public static string findCurrentUser(string JSON)
        {
            string user = string.Empty;

            if (String.IsNullOrEmpty(JSON))
            {
                return string.Empty;
            }

            HalClient.Net.Parser.HalJsonParser parser = new HalClient.Net.Parser.HalJsonParser();
            RootResourceObject RootObject = parser.ParseResource(JSON);
            // If links exist get information
            foreach (var link in RootObject.Links)
            {
                string LinkData = link.Key;
                Uri LinkHref;
                using (var linkEnum = link.Value.GetEnumerator())
                {
                    linkEnum.MoveNext();
                    LinkHref = linkEnum.Current.Href;
                }
                switch (LinkData)
                {
                    case "px:currentuser":
                        user = LinkHref.ToString();
                        return user;
                }
            }
            return user;
        }

		public static bool getForcePrintLater(string JSON)
		{
			bool forcePrintLater = false;

			// JSON text "null" deserializes to null and gives false; malformed JSON throws to the
			// caller.
			printLaterConfig config = JsonConvert.DeserializeObject<printLaterConfig>(JSON);
			if ( config != null )
			{
				forcePrintLater = config.forcePrintLater;
			}

			return forcePrintLater;
		}

		/// <summary>
		/// Searches the embedded productsAndFeatures resources for a px:printLaterConfig link and
		/// returns its first href, or an empty string.
		/// </summary>
		public static string getPrintLaterConfig(string JSON)
		{
			string configURL = string.Empty;

			HalJsonParser parser = new HalJsonParser();
			RootResourceObject RootObject = parser.ParseResource(JSON);

			if ( RootObject.Embedded.ContainsKey("productsAndFeatures"))
			{
				foreach (var e in RootObject.Embedded["productsAndFeatures"])
				{
					var links = e.Links;
					if (links.ContainsKey("px:printLaterConfig"))
					{
						var linkEnum = links["px:printLaterConfig"].GetEnumerator();
						if (linkEnum.MoveNext())
						{
							configURL = linkEnum.Current.Href.ToString();
							return configURL;
						}
					}
				}
			}

			return configURL;
		}

		/// <summary>
		/// FileMode.Create truncates any existing file, so the whole current configuration replaces
		/// it.
		/// </summary>
		private static void writeToDisk()
		{
			// Persistant storage
			using (FileStream fs = File.Open(Path.Combine(ZalneRen.DefaultValues.ConfPath, "Config.json"), FileMode.Create, FileAccess.Write))
			{
				var encoded = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Configuration));
				fs.Write(encoded, 0, encoded.Length);
			}
		}

		/// <summary>
		/// Forcing applies whenever print-later is not enabled: with enablePrintLater false,
		/// passing false still stores true. The result is then persisted.
		/// </summary>
		public static void setForcePrintLater( bool forcePrintLater )
		{
			if (Configuration.enablePrintLater)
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
		/// Returns UNKNOWN_PARAMETERS for empty input and INVALID_PARAMETERS if any step throws,
		/// leaving Configuration unchanged. Otherwise it returns OBJECTS_CHANGED when the
		/// serialized result differs from the previous one, else OK.
		/// </summary>
		public static ZalneRen.DefaultValues.ErrorCodes WriteConfigInfo(string JSON)
        {
            if (String.IsNullOrEmpty(JSON))
            {
                return ZalneRen.DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

			// check object for changes
			string prev = JsonConvert.SerializeObject( Configuration );

			ConfigInfo newConfig = null;
			try
            {
                // JSON text "null" yields null here, and the next line's NullReferenceException
                // leads to INVALID_PARAMETERS.
                newConfig = JsonConvert.DeserializeObject<ConfigInfo>(JSON);

                if (newConfig.defaultlanguage == null)
                {
                    newConfig.defaultlanguage = "en";
                }
                if (newConfig.logo == null)
                {
                    newConfig.logo = "";
                }

                // Set for new Job servers
                newConfig.jobServers = new List<string>();

                // Only positive intervals override the DefaultValues retry settings; zero or
                // missing leaves the current values.
                if (newConfig.clientConfigSyncInterval > 0)
                {
                    ZalneRen.DefaultValues.configSyncRetry = newConfig.clientConfigSyncInterval;
                }
                if (newConfig.clientTaskPollTimeInterval > 0)
                {
                    ZalneRen.DefaultValues.taskManagerRetry = newConfig.clientTaskPollTimeInterval;
                }
                if (newConfig.clientVersionCheckInterval > 0)
                {
                    ZalneRen.DefaultValues.UpgradeManagerRetry = newConfig.clientVersionCheckInterval;
                }

                if (newConfig.status == null)
                {
                    newConfig.status = new tenantStatus();
                }

				// With PRINT_LATER present, enablePrintLater follows that feature's enabled flag;
				// without it, enablePrintLater keeps whatever the JSON gave. Without _embedded,
				// neither flag is touched.
				if (newConfig._embedded != null && newConfig._embedded.productsAndFeatures != null)
				{
					if (newConfig._embedded.productsAndFeatures.features.ContainsKey("PRINT_LATER"))
					{
						// Is Freedom product
						newConfig.isFreedomProduct = true;
						newConfig.enablePrintLater = newConfig._embedded.productsAndFeatures.features["PRINT_LATER"].enabled;
					}
					else
					{
						newConfig.isFreedomProduct = false;
					}
				}
				
				HalClient.Net.Parser.HalJsonParser parser = new HalClient.Net.Parser.HalJsonParser();
                RootResourceObject RootObject = parser.ParseResource(JSON);
                // If links exist get information
                foreach (var link in RootObject.Links)
                {
                    string LinkData = link.Key;
                    Uri LinkHref;
                    using (var linkEnum = link.Value.GetEnumerator())
                    {
                        linkEnum.MoveNext();
                        LinkHref = linkEnum.Current.Href;
                    }
                    switch (LinkData)
                    {
                        case "px:printers":
                            newConfig.Printers = LinkHref;
                            ZalneRen.DefaultValues.PrinterURL = LinkHref.ToString();
                            break;
                        case "px:workstations":
                            newConfig.WS = LinkHref;
                            ZalneRen.DefaultValues.WSURL = LinkHref.ToString();
                            break;
                        case "px:printjobs":
                            newConfig.Jobs = LinkHref;
                            ZalneRen.DefaultValues.JobURL = LinkHref.ToString();
                            break;
                        case "px:tenantusers":
                            newConfig.Users = LinkHref;
                            ZalneRen.DefaultValues.UserURL = LinkHref.ToString();
                            break;
                        case "px:printerDrivers":
                            newConfig.PrinterDrivers = LinkHref;
                            ZalneRen.DefaultValues.PrinterDrvUploadURL = LinkHref.ToString();
                            break;
                    }
                }
                
            }
            catch (Exception e)
            {
				SimpleLog.Log.Error("ConfigInfo: Exception", e);
				return ZalneRen.DefaultValues.ErrorCodes.INVALID_PARAMETERS;
            }

			// Serializing both snapshots means any field difference, including links and the reset
			// job server list, counts as a change.
			Configuration = newConfig;
			string curr = JsonConvert.SerializeObject(Configuration);

			if (!prev.Equals(curr))
			{
				return ZalneRen.DefaultValues.ErrorCodes.OBJECTS_CHANGED;
			}

			return ZalneRen.DefaultValues.ErrorCodes.OK;
		}

		/// <summary>
		/// Returns the file text even when the file cannot be parsed into a configuration; if
		/// reading fails it logs and returns an empty string, leaving Configuration as it was.
		/// </summary>
		public static string ReadConfigInfo()
        {
            string JSON = string.Empty;

            try
            {
                JSON = File.ReadAllText(Path.Combine(ZalneRen.DefaultValues.ConfPath, "Config.json"));

                ConfigInfo loaded = JsonConvert.DeserializeObject<ConfigInfo>(JSON);
                // A file holding "null" leaves the current configuration and DefaultValues
                // untouched.
                if (loaded == null)
                {
                    return JSON;
                }
                Configuration = loaded;

                ZalneRen.DefaultValues.PrinterURL = Configuration.Printers != null ? Configuration.Printers.ToString() : null;
                ZalneRen.DefaultValues.WSURL = Configuration.WS != null ? Configuration.WS.ToString() : null;
                ZalneRen.DefaultValues.JobURL = Configuration.Jobs != null ? Configuration.Jobs.ToString() : null;
                ZalneRen.DefaultValues.UserURL = Configuration.Users != null ? Configuration.Users.ToString() : null;

                // Unlike WriteConfigInfo, the intervals are copied unconditionally, so a stored 0
                // overwrites the retry settings.
                ZalneRen.DefaultValues.configSyncRetry = Configuration.clientConfigSyncInterval;
                ZalneRen.DefaultValues.taskManagerRetry = Configuration.clientTaskPollTimeInterval;
                ZalneRen.DefaultValues.UpgradeManagerRetry = Configuration.clientVersionCheckInterval;

                if (Configuration.status == null)
                {
                    Configuration.status = new tenantStatus();
                }

                if (string.IsNullOrEmpty(Configuration.name))
                {
                    Configuration.name = "Default BelneZa";
                }
            }
            catch (Exception e)
            {
				SimpleLog.Log.Error("Config: ERROR reading configuration from disk", e);
			}

			return JSON;
        }
	}
}
