/*
 * Turns a JSON array of update records, each with operation, resourceType and data strings, into a
 * list of details. Empty input or a Json.NET parse failure is logged and gives null, so callers
 * must check for null as well as for an empty list.
 */
using SimpleLog;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using HalClient;
using HalClient.Net.Parser;
using Newtonsoft.Json;

namespace ConfigurationUtils
{
    public class updateDetails
    {
        public class details
        {
            public string operation;
            public string resourceType;
            public string data;
        }

        public static List<details> getUpdateDetails(string JSON)
        {
            List<details> parsedDetails = null;

            if (string.IsNullOrEmpty(JSON))
            {
                Log.Error("UpdateDetails: No data");
                return null;
            }

            try
            {
                parsedDetails = JsonConvert.DeserializeObject<List<details>>(JSON);
            }
            catch (System.Exception e)
            {
                Log.Error("UpdateDetails: Exception: {0}", e.Message);
                parsedDetails = null;
            }

            return parsedDetails;
        }
    }
}
