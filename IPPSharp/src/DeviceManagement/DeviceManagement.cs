/*
 * Data types for SNMP-based printer management: connection parameters, and response shapes for
 * status, printer detection, discovery and usage counters. They also include the raw values
 * returned by SNMP queries. snmpResult collects these values in a string-keyed dictionary together
 * with the OID a query started from. snmpData turns a value into an int from either its text or
 * its encoded bytes.
 */
namespace DeviceManagement
{
    using System;
    using Lextm.SharpSnmpLib;
    using Lextm.SharpSnmpLib.Messaging;
    using System.Collections.Generic;
    using ZalneRen;
    using System.ServiceModel;
    using System.ServiceProcess;
    using Newtonsoft.Json;

    /// <summary>
    /// Settings for one SNMP exchange: a community for v1 and v2c, or a user name plus
    /// authentication and privacy settings for v3 at the given security level.
    /// </summary>
    public class DeviceManagementParam
    {
        public string community { get; set; }
        public VersionCode version { get; set; }
        public Levels level { get; set; }
        public string user { get; set; }
        public string authentication { get; set; }
        public string authPhrase { get; set; }
        public string privacy { get; set; }
        public string privPhrase { get; set; }

    }
    public class deviceStatusRsp
    {
        public int status;
        public int error;
    }

    public class deviceIsPrinterRsp
    {
        public Boolean isPrinter;
    }

    public class deviceDicoverRsp
    {
        public string macAddress;
        public string vendor;
        public string model;
        public string IEEE1284;
        public string serialNumber;
        public string location;
        public List<string> pdls;

        /// <summary>
        /// The PDL list starts empty, so callers can add to it without a null check.
        /// </summary>
        public deviceDicoverRsp()
        {
            pdls = new List<string>();
        }
    }

    public class deviceUsageColorRsp
    {
        public int markerCYAN;
        public int markerMAGENTA;
        public int markerYELLOW;
        public int markerBLACK;
        public int simplexSheets;
        public int duplexSheets;
        public int totalSheets;
        public int monoImpression;
        public int colorImpression;
        public int totalImpression;
    }

    public class deviceUsageMonoRsp
    {
        public int markerBLACK;
        public int simplexSheets;
        public int duplexSheets;
        public int totalSheets;
        public int monoImpression;
        public int totalImpression;

        /// <summary>
        /// Copies only the black marker and the shared sheet and impression counters from a color
        /// response. The cyan, magenta, yellow and color-impression values are dropped.
        /// </summary>
        public deviceUsageMonoRsp(deviceUsageColorRsp rsp)
        {
            markerBLACK = rsp.markerBLACK;
            simplexSheets = rsp.simplexSheets;
            duplexSheets = rsp.duplexSheets;
            totalSheets = rsp.totalSheets;
            monoImpression = rsp.monoImpression;
            totalImpression = rsp.totalImpression;
        }
    }

    public class snmpData
    {
        public string objString;
        public byte[] objBytes;
        public SnmpType objType;

        /// <summary>
        /// Returns 0 for types other than those handled, and for text that does not parse as an
        /// int.
        /// </summary>
        public int ToInt()
        {
            int value = 0;
            switch (objType)
            {
                case SnmpType.OctetString:
                    // the device reports strings which can be converted to int
                    int.TryParse(objString, out value);
                    break;
                case SnmpType.Integer32:
                case SnmpType.Counter32:
                    // For integer types, objBytes holds the BER encoding: a tag byte, a length
                    // byte, then big-endian two's-complement content. Fewer than three bytes
                    // returns -1.
                    if (objBytes.Length < 3)
                        return -1;

                    byte lengthB = objBytes[1];
                    // Starting from -1 when the first content byte has its high bit set
                    // sign-extends the value. Bytes 02 01 FF give -1<<8|0xFF = -1, while 02 02 01
                    // 00 give 0, then 1, then 256.
                    value =  (objBytes[2] & 0x80) == 0x80 ? -1 : 0;
                    for(int i = 0; i < lengthB; i++)
                    {
                        value = value << 8 | objBytes[i + 2];
                    }
                    break;
            }

            return value;
        }
    }

    public class snmpResult
    {
        public string origOid;
        public Dictionary<string, snmpData> data;

        public snmpResult()
        {
            data = new Dictionary<string, snmpData>();
        }

        public snmpResult(string oid)
        {
            origOid = oid;
            data = new Dictionary<string, snmpData>();
        }

        /// <summary>
        /// Returns oid with every occurrence of origOid removed, or an empty string when origOid
        /// does not occur. For origOid 1.2 and oid 1.2.7, the result is .7.
        /// </summary>
        public string diff(string oid)
        {
            string ret = String.Empty;
            if (oid.Contains(origOid))
            {
                ret = oid.Replace(origOid, String.Empty);
            }
            return ret;
        }

        /// <summary>
        /// Skips the first two bytes, the tag and the length, and writes each remaining byte as two
        /// uppercase hex digits, so 04 02 AB 0C gives AB0C.
        /// </summary>
        public string makeHex(snmpData value)
        {
            string ret = String.Empty;
            for(int i = 2; i < value.objBytes.Length; i++)
            {
                ret += value.objBytes[i].ToString("X02");
            }
            return ret;
        }
    }
}
