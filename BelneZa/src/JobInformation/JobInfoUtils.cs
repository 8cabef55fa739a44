/*
 * Saves a JobData as a UTF-8 JSON file at the path named in the record itself, and loads it back.
 * A file that cannot be loaded is deleted. getReference takes the href of a named link from a HAL
 * JSON document.
 */
using Newtonsoft.Json;
using SimpleLog;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using HalClient.Net.Parser;

namespace JobInformation
{
    public class JobInfoUtils
    {
        public static void WriteJobData(JobData jd)
        {
            // FileMode.Create truncates any existing file at that path, so each write replaces the
            // previous record completely.
            using (var fs = File.Open(jd.JSONfilename, FileMode.Create, FileAccess.Write))
            {
                byte[] filedata = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(jd));
                fs.Write(filedata, 0, filedata.Length);
            }
        }

        public static JobData ReadJobData(string filepath)
        {
            JobData jd = null;
            string json = null;
            try
            {
                json = File.ReadAllText(filepath);
                jd = JsonConvert.DeserializeObject<JobData>(json);
            }
            catch (Exception ex)
            {
                Log.Error("JobManager: Read JobData Error: {0}", json);
                Log.Error("JobManager: Read JobData Exception", ex);
            }

            // A read error, a Required violation or JSON that yields null all reach this point;
            // the file is then deleted and the caller receives null.
            if (jd == null)
            {
                Log.Error("JobManager: Read JobData Error: {0}, path: {1}", json, filepath);
                File.Delete(filepath);
            }
            return jd;
        }

        public static string getReference(string JSON, string refType)
        {
            var jsonParser = new HalJsonParser();
            RootResourceObject rob = (RootResourceObject)jsonParser
                    .ParseResource(JSON);

            // For each link relation only the first link object's href is read. The key is
            // compared case-sensitively, and an empty string is returned when no relation matches.
            foreach (KeyValuePair<string, IEnumerable<LinkObject>> kv in rob.Links)
            {
                string key = kv.Key;
                KeyValuePair<string, IEnumerable<LinkObject>> match = kv;
                Uri u;
                using (IEnumerator<LinkObject> e = match.Value.GetEnumerator())
                {
                    e.MoveNext();
                    u = e.Current.Href;
                }
                if (key.Equals(refType))
                {
                    return u.ToString();
                }
            }
            return string.Empty;
        }
    }
}
