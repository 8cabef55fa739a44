/*
 * Keeps the current ads in a static list and saves them as JSON in Ads.json under the
 * configuration path. SaveAds(string) parses JSON text and passes the list to SaveAds(List), which
 * replaces the static list and rewrites the file. LoadAds reads the file back into the same field.
 * Failures are logged and returned as an error code or false instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SimpleLog;
using System.IO;
using Newtonsoft.Json;
using ZalneRen;

namespace AdsInformation
{
    public class AdsInfoUtils
    {
        /// <summary>
        /// Returned as-is by getAds. SaveAds and LoadAds replace this list with a new one rather
        /// than editing it, so a caller holding an earlier reference keeps the old contents.
        /// </summary>
        public static List<AdsInfo> Ads = new List<AdsInfo>();

        public AdsInfoUtils()
        {
        }

        public static List<AdsInfo> getAds()
        {
            return Ads;
        }

        public static DefaultValues.ErrorCodes SaveAds(string JSON)
        {
            List <AdsInfo> tmp = new List<AdsInfo>();

            // Null or empty text is rejected before parsing and gives the same code as malformed
            // JSON.
            if (string.IsNullOrEmpty(JSON))
            {
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            try
            {
                tmp = JsonConvert.DeserializeObject<List<AdsInfo>>(JSON);
            }
            catch (Exception ex)
            {
                Log.Debug("ConfigSync: Error in Ads content {0}", ex.Message);
                Log.Error("ConfigSync: Ads data Error: {0}", JSON);
                return DefaultValues.ErrorCodes.UNKNOWN_PARAMETERS;
            }

            return SaveAds(tmp);
        }

        public static DefaultValues.ErrorCodes SaveAds(List<AdsInfo> _ads)
        {
            try
            {
                // FileMode.Create truncates any existing file. The file is opened before the field
                // is swapped, so if opening fails, Ads keeps its earlier list.
                using (FileStream fs = File.Open(Path.Combine(DefaultValues.ConfPath, "Ads.json"), FileMode.Create, FileAccess.Write))
                {
                    lock (Ads)
                    {
                        Ads = _ads;
                        // Serializes the list that was just stored, so the file and the field
                        // match.
                        byte[] buffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Ads));
                        fs.Write(buffer, 0, buffer.Length);
                    }
                }
                return DefaultValues.ErrorCodes.OK;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return DefaultValues.ErrorCodes.EXCEPTION;
            }
        }

        public static bool LoadAds()
        {
            string text = null;
            
            try
            {
                text = File.ReadAllText(Path.Combine(DefaultValues.ConfPath, "Ads.json"));
                lock (Ads)
                {
                    // If reading or parsing throws, Ads keeps its earlier contents and the raw
                    // text is logged.
                    Ads = JsonConvert.DeserializeObject<List<AdsInfo>>(text);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Ads: Failed to load Ads, data {0}, ex: {1}", text, ex.Message);
                return false;
            }

            return true;
        }
    }
}
