using ZalneRen;
using SimpleLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using System.Diagnostics;
using System.Web;
using NetworkUtils;

namespace InstallerUtils
{
    public class Cups
    {
        private const string backupDirectory = @"/Users/Shared/.Torrario.net/Backup/";
        private const string cupsConf = @"/etc/cups/printers.conf";
        private const string cupsPPD = @"/etc/cups/ppd/";
        private static Object sync = new Object();
        private static Dictionary<string, Dictionary<string, Object>> cupsPrts = new Dictionary<string, Dictionary<string, Object>>();
        private static DateTime lastUpdate = new DateTime();
        // Keys in the CUPS Dictionary
        private const string cupsID = @"cupsID";
        private const string cupsName = @"Info";
        private const string cupsUri = @"DeviceURI";
        private const string cupsLoc = @"Location";

        public static bool initCups()
        {
            cupsPrts = loadCupsProperties(cupsConf);
            return true;
        }

        public static bool testandUpdateCups()
        {
            var updatedCups = false;

            if (File.Exists(cupsConf) && File.GetLastWriteTime(cupsConf) > lastUpdate)
            {
                Log.Info("Cups: updating internal configuration");
                lock (sync)
                {
                    cupsPrts = loadCupsProperties(cupsConf);
                }
                updatedCups = true;
            }

            return updatedCups;
        }

        public static bool prtInstalled(string signID)
        {
            lock (sync)
            {
                testandUpdateCups();
                foreach (var cupsPrt in cupsPrts)
                {
                    foreach (var kv in cupsPrt.Value)
                    {
                        if (kv.Key.Equals(cupsID) && kv.Value.Equals(signID))
                            return true;
                    }
                }
            }

            return false;
        }

        public static bool addPrt(NetworkPrinter prt)
        {
            lock (sync)
            {
                if (prt.cupsProperties.ContainsKey(cupsID))
                {
                    var name = (string)prt.cupsProperties[cupsID];

                    if (cupsPrts.ContainsKey(name)) return false;

                    cupsPrts.Add(name, prt.cupsProperties);
                }
            }

            return true;
        }

        public static bool removePrt(string ID)
        {
            lock (sync)
            {
                if (cupsPrts.ContainsKey(ID))
                {
                    return cupsPrts.Remove(ID);

                }
            }
            return false;
        }

        public static bool writeCups(List<NetworkPrinter> data)
        {
            bool written = false;

            try
            {
                var txt = serializeForCups(data);
                if (!string.IsNullOrEmpty(txt))
                {
                    File.WriteAllText(cupsConf, txt);
                    written = true;
                }
            }
            catch (Exception e)
            {
                Log.Error("Cups: Error writing config to file: {0}, ex: {1}", cupsConf, e.Message);
            }
            return written;
        }

        public static void movePPD(string from, string to)
        {
            try
            {
                var FromFile = cupsPPD + from + ".ppd";
                var ToFile = cupsPPD + to + ".ppd";

                if (!File.Exists(FromFile))
                {
                    Log.Error("Cups: From ppd file not found. {0}", FromFile);
                    return;
                }

                if (File.Exists(ToFile))
                {
                    Log.Error("Cups: To ppd file exists. {0}", ToFile);
                    File.Delete(ToFile);
                }

                File.Move(FromFile, ToFile);
                return;
            }
            catch (Exception e)
            {
                Log.Error("Cups: Moveppd, ex: {0}", e.Message);
            }
            return;
        }

        public static List<NetworkPrinter> getCupsPrinters()
        {
            var cupsNetworkPrinterList = new List<NetworkPrinter>();

            lock (sync)
            {
                testandUpdateCups();

                foreach (var prt in cupsPrts)
                {
                    var nw = populateFieldsFromCUPS(prt.Key, cupsPrts);
                    if (nw != null) cupsNetworkPrinterList.Add(nw);
                }
            }
            return cupsNetworkPrinterList;
        }

        public static string getUniqueId(string Id)
        {
            var cupsIds = new List<string>();
            var cupsPrinters = getCupsPrinters();
            foreach (var v in cupsPrinters)
            {
                object cupsName;
                if (v.cupsProperties.TryGetValue(cupsID, out cupsName))
                {
                    cupsIds.Add((string)cupsName);
                }
            }

            string post = "";
            for (var i = 0; i < 100; i++)
            {
                var id = String.Format("{0}{1}", Id, post);
                if (!cupsIds.Contains(id))
                {
                    return id;
                }
                post = i.ToString();
            }

            return Id;
        }

        private static string serializeForCups(List<NetworkPrinter> data)
        {
            var sb = new StringBuilder();
            sb.Insert(0, String.Format("# Printer configuration file for CUPS v2.0.0\n# Written by Torrario on {0}\n# DO NOT EDIT THIS FILE WHEN CUPSD IS RUNNING\n", DateTime.Now.ToString("yyyy-dd-MM HH:mm")));
            foreach (var prt in data)
                sb.Append(serializeForCups(prt));
            return sb.ToString();
        }

        private static string serializeForCups(NetworkPrinter prt)
        {

            if (prt.name != null)
                prt.cupsProperties[cupsName] = prt.name;
            else
                throw new Exception("Name can't be null!");
            if (prt.address != null)
            {
                var sb = new StringBuilder();
                string defaultScheme = "http";
                ushort defaultPort = 9100;
                string scheme;
                ushort port;

                if (prt.availableProtocols.ContainsKey(defaultScheme))
                {
                    scheme = defaultScheme;
                    port = prt.availableProtocols[defaultScheme];
                }
                else if (prt.availableProtocols.Count == 0)
                {
                    scheme = defaultScheme;
                    port = defaultPort;
                }
                else
                {
                    var protPort = prt.availableProtocols.First();
                    scheme = protPort.Key;
                    port = protPort.Value;
                }
                sb.Append(scheme);
                sb.Append("://" + prt.address.ToString(true));
                if (port != 0)
                {
                    sb.Append(":" + port.ToString());
                }
                if (!String.IsNullOrEmpty(prt.addressPostfix))
                {
                    sb.Append("/" + prt.addressPostfix);
                }
                prt.cupsProperties[cupsUri] = sb.ToString();
            }
            else
                throw new Exception("Address can't be null!");

            var txt = new StringBuilder();
            txt.Append(String.Format("<Printer {0}>\n", prt.cupsProperties[cupsID]));
            foreach (var keyValue in prt.cupsProperties)
            {
                if (keyValue.Key == cupsID) continue;
                if (keyValue.Value.GetType() == typeof(string))
                    txt.Append(String.Format("{0} {1}\n", keyValue.Key, keyValue.Value));
                else if (keyValue.Value.GetType() == typeof(List<string>))
                {
                    foreach (var v in (List<string>)keyValue.Value)
                    {
                        txt.Append(String.Format("{0} {1}\n", keyValue.Key, v));
                    }
                }
                else
                    throw new Exception(String.Format("Attribute couldn't be serialized: {0}, {1}", keyValue.Key, keyValue.Value));
            }
            txt.Append(@"</Printer>" + "\n");
            return txt.ToString();
        }


        /// <summary>
        /// Save a backup of Network printer printer config.
        /// </summary>
        /// <param name="prt">Network printer to save</param>
        public static Boolean saveCupsBackup(NetworkPrinter prt)
        {
            List<NetworkPrinter> l = new List<NetworkPrinter>() { prt };
            string filename = prt.ID + "_" + (int)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
            try
            {
                System.IO.Directory.CreateDirectory(backupDirectory);
                System.IO.File.WriteAllText(backupDirectory + filename, serializeForCups(l));
                return true;
            }
            catch (Exception e)
            {
                Log.Error("NetworkPrinter, exception:D {0}", e.Message);
                return false;
            }
        }


        /// <summary>
        /// Return last saved Network printer printer config.
        /// </summary>
        /// <param name="filename">Backup file to load</param>
        public static NetworkPrinter loadCupsPropertiesBackup(string filename)
        {
            if (!Directory.Exists(backupDirectory)) return null;
            string[] files = Directory.GetFiles(backupDirectory, filename + "_*");
            int MaxIndex = -1;
            foreach (var file in files)
            {
                var index = file.LastIndexOf('_');
                if (index != -1)
                {
                    index++;
                    var timestamp = file.Substring(index, file.Length - index);
                    var fileIndex = Int32.Parse(timestamp);
                    MaxIndex = Math.Max(MaxIndex, fileIndex);
                }
            }

            if (MaxIndex == -1) return null;
            var dict = loadCupsProperties(backupDirectory + filename + "_" + MaxIndex);

            var nw = new NetworkPrinter();
            if (dict.Count() > 0)
            {
                nw = populateFieldsFromCUPS(dict.First().Key, dict);
            }

            return nw;
        }

        /// <summary>
        /// Set the cups properties dictionary from a file.
        /// </summary>
        /// <param name="filename">The file to read from</param>
        private static Dictionary<string, Dictionary<string, Object>> loadCupsProperties(string filename)
        {
            var result = new Dictionary<string, Dictionary<string, Object>>();

            string[] lines = null;
            try
            {
                lines = File.ReadAllLines(filename);
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Debug("Cups: Can't access {0}, ex:{1}", filename, e.Message);

                if (File.Exists(filename))
                {
                    Log.Error("Permission denied to: ", filename);
                }

                if (lines == null)
                    return result;

            }
            catch (FileNotFoundException)
            {
                Log.Debug("File doesn't exist:", filename);
                return result;
            }
            catch (Exception e)
            {
                Log.Error("Exception caught in loadCupsProperties", e.Message);
                return result;
            }
            try
            {
                var instance = String.Empty;
                bool InPrinter = false;
                Dictionary<string, Object> nw = null;
                // Parse the file and fill the dictionary
                foreach (var line in lines)
                {
                    if (line.Length < 2) continue;
                    switch (line.Substring(0, 2))
                    {
                        case @"# ":
                            continue;
                        case @"<P": //  <Printer name>
                            InPrinter = true;
                            nw = new Dictionary<string, Object>();
                            instance = line.Substring(9, line.Length - 10);
                            nw.Add(cupsID, instance);
                            result.Add(instance, nw);
                            continue;
                        case @"</": //  </Printer>
                            InPrinter = false;
                            continue;
                    }

                    if (InPrinter)
                    {
                        var firstSpace = line.IndexOf(' ');
                        var key = line.Substring(0, firstSpace);
                        var val = line.Substring(firstSpace + 1, line.Length - firstSpace - 1);
                        Object keyValue = null;
                        if (nw.TryGetValue(key, out keyValue))
                        {
                            if (keyValue.GetType() == typeof(string))
                            {
                                var e = (string)nw[key];
                                nw[key] = new List<string>();
                                ((List<string>)nw[key]).Add(e);
                                ((List<string>)nw[key]).Add(val);
                            }
                            else if (keyValue.GetType() == typeof(List<string>))
                            {
                                ((List<string>)nw[key]).Add(val);
                            }
                            else
                                Log.Error("Cups: Error serializing: ", filename);
                        }
                        else
                        { nw.Add(key, val); }
                        continue;
                    }

                    Log.Error("Invalid printer conf {0}. No printer, but got: {1}", filename, line);

                }
                lastUpdate = DateTime.Now;
            }
            catch (Exception e)
            {
                Log.Error("Caught exception while parsing: {0}, ex: {1}", filename, e.Message);
                return new Dictionary<string, Dictionary<string, Object>>();
            }
            return result;
        }

        private static NetworkPrinter populateFieldsFromCUPS(string ID, Dictionary<string, Dictionary<string, Object>> data)
        {
            var prt = new NetworkPrinter();
            var cupsProperties = data[ID];

            prt.name = cupsProperties.ContainsKey(cupsName) ? (string)cupsProperties[cupsName] : "NoName";
            prt.location = cupsProperties.ContainsKey(cupsLoc) ? (string)cupsProperties[cupsLoc] : "NoLoc";
            if (cupsProperties.ContainsKey(cupsUri))
            {
                try
                {
                    string uri = (string)cupsProperties[cupsUri];
                    prt.DeviceURI = uri;
                    var reg = new Regex(@"^(.*?):\/\/([^:/]*?)(:(\d{1,5}))?(\/(.*)?)?$");
                    var match = reg.Match(uri);
                    if (match.Success)
                    {
                        ushort port;
                        if (!ushort.TryParse(match.Groups[4].Value, out port))
                            port = 0;

                        prt.availableProtocols.Add(match.Groups[1].Value, port);
                        var host = HttpUtility.UrlDecode(match.Groups[2].Value);
                        prt.address = NetworkAddress.Parse(host, false);
                        prt.addressPostfix = match.Groups[6].Value;
                    }
                    else
                    {
                        Log.Error("Cups: The DeviceURI is not readable, URI: {0}", uri);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Cups: Skipping printer {0}, ex: {1}", ID, e.Message);
                    return null;
                }
            }

            if (prt.availableProtocols.Values.Any(port => port == DefaultValues.IppPrintPort) &&
                ( prt.addressPostfix.StartsWith("ipp/") ) ) 
            {
                prt.ID = (string)cupsProperties[cupsID];
            }

            prt.cupsProperties = cupsProperties;

            return prt;
        }

    }
}
