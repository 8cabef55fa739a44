using JobInformation;
using Mono.Zeroconf;
using Mono.Zeroconf.Providers.Bonjour;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZalneRen;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ConfigurationUtils
{
    /// <summary>
    /// Saves and loads job records with a keyed checksum; a record that fails to load is deleted
    /// from disk.
    /// </summary>
    public class JobInfoUtils
    {
        /// <summary>
        /// 64 bits, i.e. an 8-byte salt appended after the 32-byte HMAC.
        /// </summary>
        private static readonly int SaltBitSize = 8 * 8; // eight bytes
        private static readonly int Iterations = 9465;
        private static readonly int KeyBitSize = 256;

        public static void WriteJobData(releaseItem item)
        {
            // calculate content checksum
            item.jd.printJobStatus = item.trackinfo.printJobStatus;
            // The status is copied before hashing so the checksum covers the stored status.
            item.jd.ContentCheckSum = CalculateContentCheckSum(item.jd);

            // write updated JD
            using (FileStream fileStream = File.Open(item.jd.jdJSONfilename, FileMode.Create, FileAccess.Write))
            {
                byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item.jd));
                fileStream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Returns null and sets errorDescription on any read, parse or checksum failure, and
        /// deletes the file in that case.
        /// </summary>
        public static JobData ReadJobData(string filepath, out string errorDescription)
        {
            JobData jd = null;
            string content = null;
            errorDescription = null;

            try
            {
                content = File.ReadAllText(filepath);
                jd = JsonConvert.DeserializeObject<JobData>(content);
                ValidateContentCheckSum(jd);
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("JobManager: Read JobData Exception {0}", e.Message);
                SimpleLog.Log.Error("JobManager: Read JobData Error: {0}", content);

                if (!string.IsNullOrEmpty(filepath) && File.Exists(filepath))
                {
                    SimpleLog.Log.Error("JobManager: Read JobData Error, delete: path: {0}", filepath);
                    File.Delete(filepath);
                }

                jd = null;

                errorDescription = string.Format("Failed to parse {0} : {1}", filepath, e.Message);
            }

            return jd;
        }

        //
        // PRIVATE METHODS
        //

        /// <summary>
        /// Calculate checksum of the Json content
        /// </summary>
        /// <param name="jd"></param>
        /// <returns></returns>
        private static string CalculateContentCheckSum(JobData jd)
        {
            // zero the contentchecksum
            jd.ContentCheckSum = "";

            // Serialized with the checksum field empty; the validator empties it the same way, so
            // both sides hash identical text.
            string currentJson = JsonConvert.SerializeObject(jd);

            // key input based on the tenant_id and the content
            string inputString = DefaultValues.TenantID + currentJson;

            // derive a 256-bit subkey 
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(inputString, SaltBitSize / 8, Iterations);
            // A new random salt on every write, so rewriting an unchanged record gives a different
            // checksum.
            byte[] salt = deriveBytes.Salt;
            byte[] subkey = deriveBytes.GetBytes(KeyBitSize / 8);

            using (HMACSHA256 hashAlg = new HMACSHA256(subkey))
            {
                var newCheckSum = hashAlg.ComputeHash(Encoding.UTF8.GetBytes(currentJson));
                var combinedData = new byte[newCheckSum.Length + salt.Length];

                // concat sha256 + salt (and save as BASE64 encoded string
                Buffer.BlockCopy(newCheckSum, 0, combinedData, 0, newCheckSum.Length);
                Buffer.BlockCopy(salt, 0, combinedData, newCheckSum.Length, salt.Length);

                // Layout is HMAC then salt: 32 + 8 bytes, 40 bytes, 56 Base64 characters.
                return Convert.ToBase64String(combinedData);
            }
        }

        /// <summary>
        /// ValidateContentCheckSum ( throws exception in case of null array )
        /// </summary>
        /// <param name="jd"></param>
        private static void ValidateContentCheckSum(JobData jd)
        {
            // if checksum is empty, error
            if (string.IsNullOrEmpty(jd.ContentCheckSum))
            {
                throw new System.IO.InvalidDataException("JSON content checksum mismatch");
            }
                
            // convert contentchecksum to byte array ( sha256 + salt )
            byte[] combinedBase64SHA256 = Convert.FromBase64String(jd.ContentCheckSum);

            // if length of the decoded byte array is wrong error
            if (combinedBase64SHA256.Length < SaltBitSize / 8)
            {
                throw new System.IO.InvalidDataException("JSON content checksum mismatch");
            }

            // new salt is SaltBitSize/8 bytes from end of combinedBase64Sha256
            byte[] salt = new byte[SaltBitSize / 8];
            
            // rest is the sha256
            byte[] sha256 = new byte[combinedBase64SHA256.Length - salt.Length];
            // The salt is the trailing 8 bytes; everything before it is taken as the HMAC, and a
            // wrong length fails the compare.
            Buffer.BlockCopy(combinedBase64SHA256, combinedBase64SHA256.Length - salt.Length, salt, 0, salt.Length);
            Buffer.BlockCopy(combinedBase64SHA256, 0, sha256, 0, sha256.Length);

            // zero the contentchecksum
            jd.ContentCheckSum = "";

            string processJson = JsonConvert.SerializeObject(jd);

            // key input based on the tenant_id and the content
            string inputString = DefaultValues.TenantID + processJson;

            // derive a 256-bit subkey 
            Rfc2898DeriveBytes deriveBytes = new Rfc2898DeriveBytes(inputString, salt, Iterations);
            byte[] subkey = deriveBytes.GetBytes(KeyBitSize / 8);

            using (HMACSHA256 hashAlg = new HMACSHA256(subkey))
            {
                byte[] generatedSha256 = hashAlg.ComputeHash(Encoding.UTF8.GetBytes(processJson));
                if (ByteArraysEqual(generatedSha256, sha256) == false)
                {
                    throw new System.IO.InvalidDataException("JSON content checksum mismatch");
                }
            }
        }

        /// <summary>
        /// Compare two byte arrays
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        private static bool ByteArraysEqual(byte[] a1, byte[] a2)
        {
            if (a1.Length != a2.Length)
            {
                return false;
            }

            for (int i = 0; i < a1.Length; i++)
            {
                if (a1[i] != a2[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
