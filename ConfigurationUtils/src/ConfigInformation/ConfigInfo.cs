/*
 * Plain data classes for one tenant's configuration, filled by Newtonsoft deserialization and then
 * completed field by field in ConfigInfoUtils; ConfigInfo is the root and the small classes are
 * its feature, directory and group parts. Deserialization starts from the parameterless
 * constructors, so fields missing from the JSON keep the constructor defaults. Because version
 * starts at -1, any received version of 0 or more counts as newer.
 */
using SimpleLog;
using System;
using System.Collections.Generic;

namespace ConfigInformation
{
    /// <summary>
    /// State of one product or feature; WriteConfigInfo reads enabled for PRINT_LATER and
    /// SECURE_PRINT, while for PRINT_JOB_RELAY only the key's presence counts.
    /// </summary>
    public class pfStatus
    {
        public bool enabled;
        public bool userManaged;
    }

    public class productsFeatures
    {
        public Dictionary<string, pfStatus> features = new Dictionary<string, pfStatus>();
        public Dictionary<string, pfStatus> products = new Dictionary<string, pfStatus>();
    }

    public class tenantProducts
    {
        public productsFeatures productsAndFeatures;
    }

    public class tenantStatus
    {
        /// <summary>
        /// Defaults to true when a status object arrives without an active field; if the status
        /// object itself is absent, ConfigInfo.status stays null because the constructor does not
        /// create it.
        /// </summary>
        public bool active { get; set; } = true;
    }

    public class printLaterConfig
    {
        public bool forcePrintLater;
    }

    /// <summary>
    /// Filled by WriteConfigInfo from each embedded group resource; Id is the resource ID of the
    /// group's self link, and missing attributes become empty strings rather than null.
    /// </summary>
    public class groupInfo
    {
        public string name;
        public string description;
        public string externalId;
        public string Id;
        public string azureSID;
        public string onPremSID;
        public string onPremDomain;
    }

    public class directoryInfo
    {
        public string name;
        public List<string> domains;
        public string primary_domain;
        /// <summary>
        /// Creates domains up front so WriteConfigInfo can add deduplicated domains to a new
        /// instance directly; a deserialized instance can still hold null domains, which
        /// WriteConfigInfo checks.
        /// </summary>
        public directoryInfo()
        {
            domains = new List<string>();
        }
    }

    public class ConfigInfo
    {
        public long version { get; set; }
        public string name { get; set; }
        /// <summary>
        /// getTenantName uses the first label of the first entry, e.g. tenant1.example.com gives
        /// tenant1.
        /// </summary>
        public string[] hostingDomains { get; set; }
        public string logo { get; set; }
        public string mailSender { get; set; }
        public string mailAddress { get; set; }
        public string apiEndpoint { get; set; }
        public string authEndpoint { get; set; }
        public string wsEndpoint { get; set; }
        public Boolean? populatePrinterName { get; set; }
        public Boolean? clientHideSignId { get; set; }
        public Boolean clientMigratePrintQueues { get; set; }
        public Boolean clientChangePrintDriver { get; set; }
        public Boolean userMayAddPrinter { get; set; }
        public Boolean azureEnabled { get; set; }
        public int clientTaskPollTimeInterval { get; set; }
        public int clientConfigSyncInterval { get; set; }
        /// <summary>
        /// Copied to DefaultValues.UpgradeManagerRetry, with 0 or a negative value replaced by
        /// 3600000.
        /// </summary>
        public int clientVersionCheckInterval { get; set; }
        public int clientHeartbeatInterval { get; set; }
        public Boolean mobilePrint { get; set; }
        public string airPrintHost { get; set; }
        public int airPrintPort { get; set; }
        public Boolean securePrintConfigurationEnabled { get; set; }
        public Boolean enablePrintLater { get; set; }
        public Boolean enablePrintAnywhere { get; set; }
        public Boolean mustPrintSecurely { get; set; }
        public Boolean allowDirectPrintIfOffline { get; set; }
        public Boolean printLaterByDefault { get; set; }
        public Boolean mustPrintSecurelyOndeviceOnly { get; set; }
        public Boolean discoverUsingHostnames { get; set; }
        public string minimumSecurityLevel { get; set; }
        /// <summary>
        /// Hold group resource IDs taken from links; the get* checks in ConfigInfoUtils match them
        /// against a user's group IDs.
        /// </summary>
        public List<string> printLaterByDefaultGroup { get; set; }
        public List<string> mustPrintSecurelyGroup { get; set; }
        public List<string> homeOfficeGroup { get; set; }
        public string createdTime { get; set; }
        public string deactivatedTime { get; set; }
        public string deletedTime { get; set; }
        /// <summary>
        /// Derived from the string times above; they stay DateTime.MinValue when the string is
        /// empty or does not parse.
        /// </summary>
        public DateTime createdDateTime { get; set; }
        public DateTime deactivatedDateTime { get; set; }
        public DateTime deletedDateTime { get; set; }
        public printerNameFormat printqueueNameFormat { get; set; }
        public Dictionary<string, List<directoryInfo>> providers;
        public string primary_domain;
        public List<groupInfo> groups;
        /// <summary>
        /// Link hrefs from the HAL root, empty when a relation is missing; all but SNMPsettings and
        /// driverUpload are also published to DefaultValues.
        /// </summary>
        public string Printers { get; set; }
        public string Queues { get; set; }
        public string WS { get; set; }
        public string Jobs { get; set; }
        public string Users { get; set; }
        public string PrinterDrivers { get; set; }
        public string Software { get; set; }
        public string Networks { get; set; }
        public string SNMPsettings { get; set; }
        public string driverUpload { get; set; }
        public string AuditEvents { get; set; }
        public string Scanner { get; set; }
        public Boolean allowPrintingBetweenNetworks { get; set; }
        // Read by the service's workers (ConfigInformation.ConfigInfoUtils of 002).
        public tenantStatus status { get; set; }
        public string defaultlanguage { get; set; }
        public bool forcePrintLater { get; set; }
        public bool isFreedomProduct;
        public tenantProducts _embedded;
        public List<String> jobServers { get; set; } = new List<string>();

        public ConfigInfo()
        {
            version = -1;
            azureEnabled = true;
            userMayAddPrinter = true;
            createdDateTime = new DateTime();
            deactivatedDateTime = new DateTime();
            deletedDateTime = new DateTime();
            printqueueNameFormat = printerNameFormat.SIGNID_BEFORE;
            allowPrintingBetweenNetworks = false;
            populatePrinterName = false;
            clientHideSignId = false;
            printLaterByDefaultGroup = new List<string>();
            mustPrintSecurelyGroup = new List<string>();
            homeOfficeGroup = new List<string>();
            providers = new Dictionary<string, List<directoryInfo>>();
            groups = new List<groupInfo>();
            // Start null so the first endpoints received compare as changed in WriteConfigInfo and
            // trigger DefaultValues.buildURLs.
            apiEndpoint = null;
            authEndpoint = null;
            mobilePrint = false;
            airPrintHost = string.Empty;
            airPrintPort = 0;
            securePrintConfigurationEnabled = false;
        }
    }
}
