/*
 * Models a workstation's attributes and turns them into a JSON Patch array. The networking classes
 * nest: a network holds a list of networkInterface, and each interface holds two networkValues.
 * WSData holds one network next to its own fields. WSDataPatchJSON reads a filled WSData and
 * writes one "add" operation for each of seven properties, serializing each value with Json.NET so
 * strings are quoted and enums are written as names. WSDataResponse carries five of WSData's
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SimpleLog;

namespace WSProperties
{
    class networkValues
    {
        public String ip;
        public String name;
        public String mac;

        /// <summary>
        /// Fields start as empty strings rather than null, so unset values serialize as "" instead
        /// of null.
        /// </summary>
        public networkValues()
        {
            ip = String.Empty;
            name = String.Empty;
            mac = String.Empty;
        }


    }

    class networkInterface
    {
        public String mac;
        public networkValues dhcp;
        public networkValues gateway;

        /// <summary>
        /// mac is left null and serializes as null unless it is set, while dhcp and gateway are
        /// always present as objects.
        /// </summary>
        public networkInterface()
        {
            dhcp = new networkValues();
            gateway = new networkValues();
        }
    }
    class network
    {

        public List<networkInterface> adapters ;
        public String ssid;
       
        
        public network()
        {
            adapters = new List<networkInterface>();
            ssid = String.Empty;
        }
    }

    class WSData
    {
        #region PatchData

        /// <summary>
        /// StringEnumConverter makes Json.NET write the member name, for example "LAPTOP" rather
        /// than 3.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum WSType
        {
            SERVER=1,
            DESKTOP=2,
            LAPTOP=3
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum PowerState
        {
            //AC power
            POWER=1,
            //Battery power
            BATTERY=2
        }
        
        public String name { get; set; }
        public String operatingSystem { get; set; }
        public String clientVersion { get; set; }
        public WSType type { get; set; }
        public PowerState powerState { get; set; }
        public network networking { get; set; }
        public Boolean onTenantNetwork { get; set; }
        public Boolean proxy { get; set; }
        public List<string> ipAddresses { get; set; }
        public List<string> DNSSuffixes { get; set; }
        public int taskManagementPort { get; set; }

        /// <summary>
        /// The lists and networking are created here so the patch serializes [] and an object
        /// instead of null. type and powerState are not set, so they stay 0, which is not a named
        /// member.
        /// </summary>
        public WSData()
        {
            ipAddresses = new List<string>();
            DNSSuffixes = new List<string>();
            networking = new network();
            onTenantNetwork = false;
        }


        /// <summary>
        /// Generates the workstation JSON string for a patch request from the workstation attributes
        /// </summary>
        public static String WSDataPatchJSON(WSData ws)
        {
            // Every operation except the last one, networking, is appended with a trailing comma.
            // Brackets then wrap the whole, giving [{...},{...}]. An operation added after
            // networking must move that comma.
            StringBuilder tempJSON = new StringBuilder();
            String JSON = String.Empty;
            try
            {
                // name, operatingSystem, DNSSuffixes and taskManagementPort are never sent. For
                // example, clientVersion "1.2" becomes {"op": "add", "path": "/clientVersion",
                // "value": "1.2"}, and a null clientVersion gives "value": null.
                String content = String.Format("\"op\": \"add\", \"path\": \"/clientVersion\", \"value\": {0}",
                                               JsonConvert.SerializeObject(ws.clientVersion));
                tempJSON.Append("{" + content + "},");

                content = String.Format("\"op\": \"add\", \"path\": \"/type\", \"value\": {0}",
                                               JsonConvert.SerializeObject(ws.type));
                tempJSON.Append("{" + content + "},");

                content = String.Format("\"op\": \"add\", \"path\": \"/powerState\", \"value\": {0}",
                                               JsonConvert.SerializeObject(ws.powerState));
                tempJSON.Append("{" + content + "},");

                content = String.Format("\"op\": \"add\", \"path\": \"/onTenantNetwork\", \"value\": {0}",
                                               JsonConvert.SerializeObject(ws.onTenantNetwork));
                tempJSON.Append("{" + content + "},");

                content = String.Format("\"op\": \"add\", \"path\": \"/proxy\", \"value\": {0}",
                                               JsonConvert.SerializeObject(ws.proxy));
                tempJSON.Append("{" + content + "},");


                content = String.Format("\"op\": \"add\", \"path\": \"/ipAddresses\", \"value\": {0}",
                                               JsonConvert.SerializeObject(ws.ipAddresses));
                tempJSON.Append("{" + content + "},");
                
                // Json.NET writes the public fields adapters and ssid, with each adapter's mac,
                // dhcp and gateway nested inside.
                content = String.Format("\"op\": \"add\", \"path\": \"/networking\",\"value\": {0} ",
                                                  JsonConvert.SerializeObject(ws.networking));
                tempJSON.Append("{" + content + "}");


                JSON = "[" + tempJSON.ToString() + "]";


            }
            catch (Exception ex)
            {
                // After any exception JSON is still empty, so callers get "" rather than a partial
                // array.
                Log.Error("WSManager, patch data failed. ex: {0}", ex.Message);
            }

            return JSON;
        }

        #endregion

    }

    class WSDataResponse
    {
        public String name { get; set; }
        public String operatingSystem { get; set; }
        public String clientVersion { get; set; }
        public Boolean onTenantNetwork { get; set; }
        public Boolean proxy {get;set;}
    }

}
