using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DeviceManagement
{
    /// <summary>
    /// Reads one set of values from a network printer over SNMP, from the standard MIBs: MIB-II
    /// (RFC 1213), Host Resources (RFC 2790), Printer MIB (RFC 3805) and the PWG Port Monitor MIB
    /// (IEEE 1284 device id). Results are keyed by CollectData names.
    /// </summary>
    public class DeviceQuery
    {
        private const string sysLocation = "1.3.6.1.2.1.1.6.0";
        private const string ifPhysAddress = "1.3.6.1.2.1.2.2.1.6";
        private const string hrDevicePrinter = "1.3.6.1.2.1.25.3.1.5";
        private const string hrDeviceType = "1.3.6.1.2.1.25.3.2.1.2";
        private const string hrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3";
        private const string hrPrinterStatus = "1.3.6.1.2.1.25.3.5.1.1";
        private const string hrPrinterDetectedErrorState = "1.3.6.1.2.1.25.3.5.1.2";
        private const string prtGeneralConfigChanges = "1.3.6.1.2.1.43.5.1.1.1";
        private const string prtGeneralSerialNumber = "1.3.6.1.2.1.43.5.1.1.17";
        private const string prtMarkerLifeCount = "1.3.6.1.2.1.43.10.2.1.4";
        private const string prtMarkerSuppliesColorantIndex = "1.3.6.1.2.1.43.11.1.1.3";
        private const string prtMarkerSuppliesMaxCapacity = "1.3.6.1.2.1.43.11.1.1.8";
        private const string prtMarkerSuppliesLevel = "1.3.6.1.2.1.43.11.1.1.9";
        private const string prtMarkerColorantValue = "1.3.6.1.2.1.43.12.1.1.4";
        private const string prtInterpreterLangFamily = "1.3.6.1.2.1.43.15.1.1.2";
        private const string ppmPrinterIEEE1284DeviceId = "1.3.6.1.4.1.2699.1.2.1.2.1.1.3";

        // prtInterpreterLangFamily numbers (IANA-PRINTER-MIB) and the PDL names the spooler path uses
        private static Dictionary<int, string> langs = new Dictionary<int, string>() { { 3, "PCL5" }, { 6, "POSTSCRIPT" }, { 47, "PCLXL" }, { 54, "PDF" } };
        private static Dictionary<string, CollectData> colorants = new Dictionary<string, CollectData>() { { "black", CollectData.MARKER_BLACK }, { "cyan", CollectData.MARKER_CYAN }, { "magenta", CollectData.MARKER_MANGENTA }, { "yellow", CollectData.MARKER_YELLOW } };

        private IPAddress ip;
        private string vendor;
        private bool mono;
        private int snmpPort;
        private int timeout;
        private int retry;
        private DeviceManagementParam param;

        /// <summary>
        /// A null param queries with DeviceManager.V1. vendor is reported when the model names none;
        /// mono leaves the colour markers out.
        /// </summary>
        public DeviceQuery(IPAddress ip, string vendor, bool mono, int snmpPort, int timeout, int retry, DeviceManagementParam param = null)
        {
            this.ip = ip;
            this.vendor = vendor;
            this.mono = mono;
            this.snmpPort = snmpPort;
            this.timeout = timeout;
            this.retry = retry;
            this.param = param ?? DeviceManager.V1;
        }

        /// <summary>
        /// method is "ISPRINTER", "GET_MAC", "STATUS", "USAGE" or "DISCOVER"; a value the device lacks
        /// has no key, and an unknown method gives an empty result. An exception ends the query and
        /// leaves its message under "$$EXC$$" beside the values read so far.
        /// </summary>
        public Dictionary<string, string> doDeviceQuery(string method)
        {
            Dictionary<string, string> Results = new Dictionary<string, string>();
            try
            {
                switch (method)
                {
                    case "ISPRINTER":
                        // a device without the Printer MIB's general table, or without SNMP, is no printer
                        Results[CollectData.ISPRINTER.ToString()] = (walk(prtGeneralConfigChanges).data.Count > 0) ? "true" : "false";
                        break;
                    case "GET_MAC":
                        getMac(Results);
                        break;
                    case "STATUS":
                        first(Results, CollectData.PRINTER_STATUS, walk(hrPrinterStatus), false);
                        first(Results, CollectData.PRINTER_ERRORS, walk(hrPrinterDetectedErrorState), true);
                        break;
                    case "USAGE":
                        getMarkers(Results);
                        first(Results, CollectData.TOTAL_IMPRESSION, walk(prtMarkerLifeCount), false);
                        break;
                    case "DISCOVER":
                        getMac(Results);
                        // the model is the description of the printer's row in the device table
                        snmpResult types = walk(hrDeviceType);
                        string row = types.data.Where(t => t.Value.objString.Trim('.') == hrDevicePrinter).Select(t => types.diff(t.Key)).FirstOrDefault();
                        if (row != null)
                            first(Results, CollectData.PRINTER_MODEL, get(hrDeviceDescr + row), false);
                        string model;
                        Results.TryGetValue(CollectData.PRINTER_MODEL.ToString(), out model);
                        string mfg = String.IsNullOrEmpty(model) ? null : extractVendor(model);
                        if (!String.IsNullOrEmpty(mfg ?? vendor))
                            Results[CollectData.PRINTER_VENDOR.ToString()] = mfg ?? vendor;
                        first(Results, CollectData.PRINTER_SERIALNO, walk(prtGeneralSerialNumber), false);
                        first(Results, CollectData.PRINTER_LOCATION, get(sysLocation), false);
                        first(Results, CollectData.PRINTER_IEEE1284, walk(ppmPrinterIEEE1284DeviceId), false);
                        int n = 0;
                        foreach (string pdl in walk(prtInterpreterLangFamily).data.Values.Select(d => d.ToInt()).Where(langs.ContainsKey).Select(l => langs[l]).Distinct())
                            Results[CollectData.PRINTER_PDL.ToString() + n++] = pdl;
                        getMarkers(Results);
                        break;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("DeviceQuery: {0} failed on device: {1}, {2}", method, ip, e.Message);
                Results["$$EXC$$"] = e.Message;
            }
            return Results;
        }

        /// <summary>
        /// The vendor named in a model text, from DeviceManager's f1 list, or null.
        /// </summary>
        public static string extractVendor(string model)
        {
            return new DeviceManager().doFunction("f1", new snmpData() { objString = model });
        }

        private snmpResult get(string oid)
        {
            snmpResult r = new snmpResult(oid);
            r.data = DeviceManager.Get(param, ip, oid, snmpPort, timeout, retry);
            return r;
        }

        private snmpResult walk(string oid)
        {
            snmpResult r = new snmpResult(oid);
            r.data = DeviceManager.Walk(param, ip, oid, String.Empty, snmpPort, timeout, retry);
            // Walk keeps a failure other than an SNMP one under emptyOID
            if (r.data.ContainsKey(DeviceManager.emptyOID))
                throw new Exception(r.data[DeviceManager.emptyOID].objString);
            return r;
        }

        private void first(Dictionary<string, string> Results, CollectData key, snmpResult r, bool hex)
        {
            snmpData d = r.data.Values.FirstOrDefault();
            if (d != null)
                Results[key.ToString()] = hex ? r.makeHex(d) : d.objString;
        }

        /// <summary>
        /// The first interface address of six bytes that are not all zero, as upper-case hex.
        /// </summary>
        private void getMac(Dictionary<string, string> Results)
        {
            snmpResult macs = walk(ifPhysAddress);
            snmpData mac = macs.data.Values.FirstOrDefault(d => d.objBytes.Length == 8 && d.objBytes.Skip(2).Any(b => b != 0));
            if (mac != null)
                Results[CollectData.PRINTER_MAC_ADDRESS.ToString()] = macs.makeHex(mac);
        }

        /// <summary>
        /// The level of each black, cyan, magenta and yellow supply, in percent of its capacity when
        /// that is known. A level below 0 is one of the MIB's special values (-2 unknown, -3 some
        /// left) and is passed on as it is.
        /// </summary>
        private void getMarkers(Dictionary<string, string> Results)
        {
            snmpResult names = walk(prtMarkerColorantValue), supplies = walk(prtMarkerSuppliesColorantIndex);
            snmpResult levels = walk(prtMarkerSuppliesLevel), max = walk(prtMarkerSuppliesMaxCapacity);
            foreach (KeyValuePair<string, snmpData> s in supplies.data)
            {
                // a supply's row is ".<device>.<supply>", its colorant's row ".<device>.<colorant>"
                string row = supplies.diff(s.Key);
                snmpData name, level, capacity;
                CollectData key;
                if (!names.data.TryGetValue(prtMarkerColorantValue + "." + row.Split('.')[1] + "." + s.Value.ToInt(), out name)
                    || !colorants.TryGetValue(name.objString.ToLower(), out key) || (mono && key != CollectData.MARKER_BLACK)
                    || !levels.data.TryGetValue(prtMarkerSuppliesLevel + row, out level))
                    continue;
                int l = level.ToInt();
                int m = max.data.TryGetValue(prtMarkerSuppliesMaxCapacity + row, out capacity) ? capacity.ToInt() : 0;
                Results[key.ToString()] = (l >= 0 && m > 0 ? l * 100 / m : l).ToString();
            }
        }
    }
}
