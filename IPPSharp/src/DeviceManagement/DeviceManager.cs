/*
 * Reads printer data over SNMP and reports it asynchronously through caller-supplied callbacks.
 * getInfo runs a list of key/expression pairs in order. Table and numbered-oid entries are fetched
 * into a shared cmds map by doTable and doOids, and later entries can reference them by key,
 * combine them with doMath or doLogic, or transform them with doFunction and makeHex. Plain OIDs
 * and walk patterns are fetched directly. The public status and walk methods validate input, then
 * on a BackgroundWorker ping each address resolved from the given string and query the first one
 * that answers, passing the outcome to the callback when the worker completes. The static Get and
 * Walk methods are the SNMP v1/v2/v3 primitives beneath all of these; they absorb their own
 * failures and return whatever entries they collected.
 */
using System;
using System.Net;
using System.Collections.Generic;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;
using System.Windows.Forms;
using System.Web;
using System.Linq;
using ZalneRen;
using InstallerUtils;
using System.ComponentModel;
using PrinterInformation;
using ErrorCodes = ZalneRen.DefaultValues.ErrorCodes;
using NetworkUtils;

namespace DeviceManagement
{
    /// <summary>
    /// Instance members only hold separator arrays used with Split; the SNMP primitives Get and
    /// Walk are static and can be called without an instance.
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Every SNMP call made inside this class (doTable, doOids, getInfo and the MIB walk task)
        /// passes these version 1 parameters, which rely only on the community string, so the user
        /// and security fields stay empty.
        /// </summary>
        public static DeviceManagementParam V1 = new DeviceManagementParam() { community = "public", version = VersionCode.V1, level = Levels.Reportable, user = "", authentication = "", authPhrase = "", privacy = "", privPhrase = "" };
        public static DeviceManagementParam V3 = new DeviceManagementParam() { community = "public", version = VersionCode.V3, level = Levels.Authentication, user = "admin", authentication = "SHA", authPhrase = "<auth-passphrase>", privacy = "DES", privPhrase = "<privacy-passphrase>" };
        /// <summary>
        /// Key under which Walk stores its error text when it fails with a non-SNMP exception, so
        /// callers of doDeviceMIBWalk can find the failure message among partial results.
        /// </summary>
        public static string emptyOID = "0.0.0.0";

        /// <summary>
        /// Passed to most Split calls below so that runs of separators yield no empty tokens; the
        /// splits on '=', ':', '|' and the operators are made without it and keep empty entries.
        /// </summary>
        private StringSplitOptions splitOpt = StringSplitOptions.RemoveEmptyEntries;
        private char[] space = new char[] { ' ' };
        private char[] eq = new char[] { '=' };
        private char[] or = new char[] { '|' };
        private char[] colon = new char[] { ':' };
        private char[] semicolon = new char[] { ';' };
        private char[] dot = new char[] { '.' };
        /// <summary>
        /// Arithmetic operators recognised by doMath. An operator only counts when the first one
        /// found is past position 0, so a value starting with one of these characters is not
        /// treated as an expression at all.
        /// </summary>
        private char[] operators = new char[] { '+', '-', '/', '*' };

        public DeviceManager()
        {

        }

        /// <summary>
        /// Resolves a "$table$" entry whose value is "&lt;name&gt; &lt;walkOid&gt;.?". It walks the
        /// subtree and re-keys each row by its first index component, so later "=" lookups in
        /// doOids can substitute that index for '?'. Returns null if the value is not exactly two
        /// tokens with a '?' in the second, or if anything in the walk step throws. Returns an
        /// empty map when the walk finds nothing or the pattern is two characters or shorter.
        /// </summary>
        private Dictionary<string, snmpData> doTable(IPAddress ip, int snmpPort, int timeOut, int retry, KeyValuePair<string, string> oid)
        {
            Dictionary<string, snmpData> innerResults = new Dictionary<string, snmpData>();
            Dictionary<string, snmpData> Results = new Dictionary<string, snmpData>();
            string walkID = null;
            string[] result = null;

            // Expects exactly two space-separated tokens, the table name and the walk pattern; any
            // other shape returns null, and getInfo then stores nothing for this table.
            result = oid.Value.Split(space, splitOpt);
            if ((result.Count() != 2) || (!result[1].Contains('?')))
                return null;

            if (result[1].Length > 2)
            {
                // Cuts from the character before '?', so "1.3.6.1.2.1.43.11.1.1.6.1.?" becomes
                // "1.3.6.1.2.1.43.11.1.1.6.1"; the character dropped with '?' is expected to be
                // the separating dot.
                walkID = result[1].Remove(result[1].IndexOf('?') - 1);
                try
                {
                    // Passing "" rather than "all" keeps the walk inside the given subtree. Walk
                    // catches its own exceptions, so an empty map rather than an exception is the
                    // usual sign of failure here.
                    innerResults = Walk(V1, ip, walkID, "", snmpPort, timeOut, retry);
                    if (innerResults.Count == 0)
                    {
                        SimpleLog.Log.Debug("DeviceManager. Table Walk failed, oid = [{0}, {1}, {2}] on device: {3}", oid.Key, result[0], walkID, ip);
                    }
                    else
                    {
                        foreach (KeyValuePair<string, snmpData> kvp in innerResults)
                        {
                            // Strips walkID from the entry's OID text and keeps the first
                            // remaining dot-separated component as the row index: an entry walkID
                            // + ".3.1" is stored under "3". Rows sharing a first component
                            // overwrite each other, and the last one enumerated wins. If nothing
                            // remains after the strip, ElementAt throws and the catch below
                            // returns null.
                            Results[kvp.Key.Replace(walkID, "").Split(dot, splitOpt).ElementAt(0)] = kvp.Value;
                        }
                    }
                }
                catch (Exception)
                {
                    SimpleLog.Log.Debug("DeviceManager. Table Walk failed, oid = [{0}, {1}, {2}] on device: {3}", oid.Key, result[0], walkID, ip);
                    return null;
                }
            }

            return Results;
        }

        /// <summary>
        /// Evaluates one "$oidN$" entry into a single-entry map, trying these forms in order: an
        /// arithmetic expression, an '|' fallback, a "key:fN" function on an earlier entry, a
        /// "table=compare template" lookup, and finally a plain SNMP v1 Get. Derived forms store
        /// their text with empty bytes and OctetString type, so makeHex on them yields an empty
        /// string. Returns null when a function or table lookup fails or Get throws; an empty Get
        /// result comes back as an empty map.
        /// </summary>
        private Dictionary<string, snmpData> doOids(IPAddress ip, int snmpPort, int timeOut, int retry, Dictionary<string, Dictionary<string, snmpData>> cmds, KeyValuePair<string, string> oid)
        {
            Dictionary<string, snmpData> tempResults = new Dictionary<string, snmpData>();
            string[] result = null;
            // Defaults to the raw value, so anything not claimed by the branches below is fetched
            // as a literal OID.
            string getID = oid.Value;
            string derivedValue;

            // do arithmetics on a collected data
            if (oid.Value.IndexOfAny(operators, 0) > 0)
            {
                // doMath reads its operands from cmds, so every key it references must appear
                // earlier in the list given to getInfo.
                derivedValue = doMath(cmds, oid);
                snmpData S = new snmpData();
                S.objString = derivedValue;
                S.objBytes = new byte[0];
                S.objType = SnmpType.OctetString;
                // Stored under the expression text rather than a fetched OID, so the single
                // entry's key carries no SNMP meaning.
                tempResults[oid.Value] = S;
                return tempResults;
            }

            // do double-or on previously collected data
            if (oid.Value.IndexOfAny(or, 0) > 0)
            {
                // The first referenced key holding a value wins: "$oid2$|$oid3$" yields $oid3$'s
                // text only when $oid2$ is absent from cmds or has no entries.
                derivedValue = doLogic(cmds, oid);
                snmpData S = new snmpData();
                S.objString = derivedValue;
                S.objBytes = new byte[0];
                S.objType = SnmpType.OctetString;
                tempResults[oid.Value] = S;
                return tempResults;
            }


            // Handles "key:fN". The suffix must be exactly two characters containing 'f', and key
            // must name a non-empty earlier entry. Otherwise control falls through to the '='
            // check and then to a Get on the whole value.
            if (oid.Value.IndexOfAny(colon, 0) > 0)
            {
                result = oid.Value.Split(colon);

                if ((result.Count() > 1) && (result[1].Length == 2) && result[1].ToLower().Contains('f') && (cmds.ContainsKey(result[0])) && (cmds[result[0]].Count > 0))
                {
                    // Only the first entry of the referenced map is used. A null from doFunction,
                    // meaning an f1 text that names no known vendor, makes the whole entry fail.
                    derivedValue = doFunction(result[1], cmds[result[0]].First().Value);
                    if (derivedValue != null)
                    {
                        snmpData S = new snmpData();
                        S.objString = derivedValue;
                        S.objBytes = new byte[0];
                        S.objType = SnmpType.OctetString;
                        tempResults[oid.Value] = S;
                        return tempResults;
                    }
                    return null;
                }
            }



            // Table lookup syntax "table=compare template": the compare token selects a row of
            // cmds[table], and the template's '?' is replaced by that row's key to form the OID to
            // Get. The compare token cannot contain spaces, because the right side is split on
            // spaces.
            if (oid.Value.IndexOf('=', 0) > 0)
            {
                result = oid.Value.Split(eq);
                // matchItem[0] is the compare token and matchItem[1] is the OID template; if the
                // template is missing, indexing it below throws and getInfo records the key as
                // null.
                string[] matchItem = result[1].Split(space, splitOpt);
                string tableName = result[0];
                List<string> compareList = new List<string>();

                getID = null;

                // The table must have been loaded by an earlier "$table$" entry, which getInfo
                // stores under the first token of that entry's value.
                if (!cmds.ContainsKey(tableName))
                {
                    SimpleLog.Log.Debug("DeviceManager. Table not found, oid = [{0}, {1}, {2}] on device: {3}", oid.Key, tableName, oid.Value, ip);
                    return null;
                }

                bool MATCH = false;
                bool LIST = false;
                string compareItem;
                // Three compare modes. "{text}" matches rows whose text contains it, ignoring
                // case. "[a;b;c]" matches rows equal to any list item. A bare token matches rows
                // equal to it. Example: with rows {"1":"Black Toner","2":"Drum"}, "$T={toner}
                // 1.3.6.1.2.1.43.11.1.1.9.1.?" picks row 1 and Gets 1.3.6.1.2.1.43.11.1.1.9.1.1.
                if (matchItem[0].Contains('{'))
                {
                    compareItem = matchItem[0].Split('{').ElementAt(1).Split('}').ElementAt(0);
                    MATCH = true;
                    LIST = false;
                }
                else
                    if (matchItem[0].Contains('['))
                    {
                        compareItem = matchItem[0].Split('[').ElementAt(1).Split(']').ElementAt(0);
                        string[] lstItem = compareItem.Split(semicolon);
                        foreach (string str in lstItem)
                        {
                            compareList.Add(str.TrimStart(space).TrimEnd(space));
                        }

                        LIST = true;
                        MATCH = false;
                    }
                    else
                    {
                        compareItem = matchItem[0];
                        MATCH = false;
                        LIST = false;
                    }

                // Rows are scanned in the table's enumeration order and the first match ends the
                // scan, so when several rows match only one is used.
                foreach (KeyValuePair<string, snmpData> kvp in cmds[tableName])
                {
#pragma warning disable
                    if (MATCH)
                    {
                        if (kvp.Value.objString.IndexOf(compareItem, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;
                        // Replace substitutes every '?' in the template, not only the first.
                        getID = matchItem[1].Replace("?", kvp.Key);
                        break;
                    }
                    if (LIST)
                    {
                        // The inner break only leaves the list loop; the getID check after it then
                        // ends the row scan once any list item has matched.
                        foreach (string str in compareList)
                        {
                            if (kvp.Value.objString.Equals(str, StringComparison.OrdinalIgnoreCase))
                            {
                                getID = matchItem[1].Replace("?", kvp.Key);
                                break;
                            }
                        }
                        if (String.IsNullOrEmpty(getID))
                            continue;
                        break;
                    }
                    if (kvp.Value.objString.Equals(compareItem, StringComparison.OrdinalIgnoreCase))
                    {
                        getID = matchItem[1].Replace("?", kvp.Key);
                        break;
                    }
#pragma warning restore
                }
                // No row matched, or the table had no rows: the entry fails here instead of
                // falling back to a Get.
                if (String.IsNullOrEmpty(getID))
                {
                    SimpleLog.Log.Debug("DeviceManager. Compare failed, oid = [{0}, {1}, {2}] on device: {3}", oid.Key, result[0], compareItem, ip);
                    return null;
                }
            }
            try
            {
                // Get returns an empty map on failure instead of throwing, so an empty result is
                // logged but still returned. The entry is then present in cmds but empty for later
                // references.
                tempResults = Get(V1, ip, getID, snmpPort, timeOut, retry);
                if (tempResults.Count == 0)
                {
                    SimpleLog.Log.Debug("DeviceManager. Get(0) failed, oid = [{0}, {1}] on device: {2}", oid.Key, getID, ip);
                }
            }
            catch (Exception)
            {
                SimpleLog.Log.Debug("DeviceManager: Error getting [{0}, {1}] on device: {2}", oid.Key, getID, ip);
                return null;
            }
            return new Dictionary<string, snmpData>(tempResults);
        }

        /// <summary>
        /// Processes OIDs strictly in list order. This matters because "$table$" and
        /// "$oid1$".."$oid14$" entries only fill the cmds scratch map, never the returned Results,
        /// and later entries read them. Every other key becomes a Results entry: an arithmetic or
        /// '|' expression, a "walkOid.?" walk expanded into numbered keys, a "$ref" reference with
        /// optional ":x" or ":fN", or a direct OID Get. A failure on one entry sets that key to
        /// null and processing continues. Note that retry comes before timeOut here, unlike in the
        /// helpers.
        /// </summary>
        public Dictionary<string, string> getInfo(IPAddress ip, int snmpPort, int retry, int timeOut, List<KeyValuePair<string, string>> OIDs)
        {
            Dictionary<string, Dictionary<string, snmpData>> cmds = new Dictionary<string, Dictionary<string, snmpData>>();
            Dictionary<string, string> Results = new Dictionary<string, string>();
            Dictionary<string, snmpData> tempResults = new Dictionary<string, snmpData>();
            string walkID = null;

            foreach (KeyValuePair<string, string> oid in OIDs)
            {
                try
                {
                // Keys are compared lower-cased, and only the fourteen listed numbered keys go to
                // cmds; a key such as "$oid15$" takes the default branch and its result lands in
                // Results.
                switch (oid.Key.ToLower())
                {
                    case "$table$":
                        // The table's cmds key is the first token of the value: "$T
                        // 1.3.6.1.2.1.43.11.1.1.6.1.?" is stored as "$T". A null from doTable
                        // leaves any earlier entry for that key untouched.
                        string ky = oid.Value.Split(space, splitOpt).First();
                        if ((tempResults = doTable(ip, snmpPort, timeOut, retry, oid)) != null)
                            cmds[ky] = tempResults;
                        break;

                    case "$oid1$":
                    case "$oid2$":
                    case "$oid3$":
                    case "$oid4$":
                    case "$oid5$":
                    case "$oid6$":
                    case "$oid7$":
                    case "$oid8$":
                    case "$oid9$":
                    case "$oid10$":
                    case "$oid11$":
                    case "$oid12$":
                    case "$oid13$":
                    case "$oid14$":

                        if ((tempResults = doOids(ip, snmpPort, timeOut, retry, cmds, oid)) != null)
                        {
                            // Stored under the key exactly as written in the list, although the
                            // switch compared it lower-cased, so references must repeat the same
                            // casing.
                            cmds[oid.Key] = tempResults;
                        }
                        break;

                    default:
                        // The precedence is arithmetic first, then '|', then a walk, then a '$'
                        // reference, then a plain OID; a value that mixes these forms is handled
                        // by the first test that matches.
                        if (oid.Value.IndexOfAny(operators, 0) > 0)
                        {
                            Results[oid.Key] = doMath(cmds, oid);
                        }
                        else
                        {
                            if (oid.Value.IndexOfAny(or, 0) > 0)
                            {
                                Results[oid.Key] = doLogic(cmds, oid);

                            }
                            else
                            {
                                if (oid.Value.Contains('?'))
                                {    // Got a walk operator
                                    if (oid.Value.Length > 2)
                                    {
                                        // Trimmed the same way as in doTable: the character before
                                        // '?' is dropped along with it. A value of two characters
                                        // or fewer containing '?' adds nothing to Results.
                                        walkID = oid.Value.Remove(oid.Value.IndexOf('?') - 1);
                                        tempResults = Walk(V1, ip, walkID, "", snmpPort, timeOut, retry);
                                        if (tempResults.Count() == 0)
                                        {
                                            SimpleLog.Log.Debug("DeviceManager. Walk failed, oid = [{0}, {1}] on device: {2}", oid.Key, walkID, ip);
                                            Results[oid.Key] = null;
                                        }
                                        else
                                        {
                                            // Walked values are stored under "key 0", "key 1", and
                                            // so on, in the map's enumeration order, and their
                                            // OIDs are dropped. Example: a walk returning three
                                            // entries for key "PDL" yields "PDL 0", "PDL 1" and
                                            // "PDL 2".
                                            Dictionary<string, snmpData>.Enumerator e = tempResults.GetEnumerator();
                                            e.MoveNext();
                                            for (int i = 0; i < tempResults.Count(); i++)
                                            {
                                                Results[oid.Key + " " + i.ToString()] = e.Current.Value.objString;
                                                e.MoveNext();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A value containing '$' refers to an earlier "$table$" or
                                    // "$oidN$" entry. A ":x" suffix returns the first value's
                                    // bytes as hex, a two-character suffix containing 'f' applies
                                    // doFunction, and any other suffix returns the plain text.
                                    if (oid.Value.Contains('$'))
                                    {
                                        // got an internal reference
                                        bool asHex = false;
                                        bool applyFunction = false;
                                        string[] refParts = oid.Value.Split(colon);
                                        if (refParts.Count() > 1)
                                        {
                                            if (refParts[1].ToLower().Equals("x"))
                                                asHex = true;
                                            if ((refParts[1].Length == 2) && (refParts[1].ToLower().Contains('f')))
                                                applyFunction = true;
                                        }

                                        // Only the first entry of the referenced map is read, so a
                                        // reference to a table returns a single row.
                                        if (cmds.ContainsKey(refParts[0])  &&  cmds[refParts[0]].Count > 0)
                                        {
                                            if (asHex)
                                            {
                                                Results[oid.Key] = makeHex(cmds[refParts[0]].First().Value);
                                            }
                                            else
                                                if (applyFunction)
                                                {
                                                    Results[oid.Key] = doFunction(refParts[1], cmds[refParts[0]].First().Value);
                                                }
                                                else
                                                    Results[oid.Key] = cmds[refParts[0]].First().Value.objString;
                                        }
                                        else
                                        {
                                            SimpleLog.Log.Debug("DeviceManager. OID not found, oid = [{0}, {1}]", oid.Key, oid.Value);
                                            Results[oid.Key] = null;       // get reference failed...
                                        }
                                    }
                                    else
                                    {
                                        // now try a direct OID
                                        tempResults = Get(V1, ip, oid.Value, snmpPort, timeOut, retry);
                                        // Get signals failure with an empty map rather than an
                                        // exception, and only the first returned value is kept.
                                        if (tempResults.Count() == 0)
                                        {
                                            SimpleLog.Log.Debug("DeviceManager. Get failed, oid = [{0}, {1}] on device: {2}", oid.Key, oid.Value, ip);
                                            Results[oid.Key] = null;       // get reference failed...
                                        }
                                        else
                                            Results[oid.Key] = tempResults.First().Value.objString;
                                    }
                                }
                            }
                        }
                        break;
                }
                }
                catch (Exception)
                {
                    // Any exception while handling this entry marks only this key as null, and the
                    // loop moves on to the next entry. For a "$oidN$" entry this places its key
                    // into Results with a null value.
                    SimpleLog.Log.Debug("DeviceManager. EXCEPTION, oid = [{0}, {1}] on device: {2}", oid.Key, oid.Value, ip);
                    Results[oid.Key] = null;       // get reference failed...
                }
            }
            // Added after every run, so the returned map always holds at least this non-empty
            // timestamp, formatted with the current culture.
            Results[CollectData.COLLECT_TIME.ToString()] = DateTime.Now.ToString();

            return Results;
        }

        /// <summary>
        /// Applies a named transform to a value's text. "f1" maps the lower-cased text to a vendor
        /// name by substring; "f2" through "f9" and any other name return the text unchanged. The
        /// f1 checks run in the order written and the first hit wins, so text containing both
        /// "samsung" and "dell" yields SAMSUNG, and "hp" must be followed by a space to match. f1
        /// returns null when nothing matches; doOids treats that as failure and getInfo stores it
        /// as a null result.
        /// </summary>
        internal string doFunction(string fn, snmpData value)
        {
            string myStr = value.objString.ToLower();

            switch (fn.ToLower())
            {
                case "f1":      // return vendor based on predefined string
                    if (myStr.Contains("panasonic"))
                        return "PANASONIC";
                    if (myStr.Contains("lexmark"))
                        return "LEXMARK";
                    if (myStr.Contains("samsung"))
                        return "SAMSUNG";
                    if (myStr.Contains("brother"))
                        return "BROTHER";
                    if (myStr.Contains("toshiba"))
                        return "TOSHIBA";
                    if (myStr.Contains("kyocera"))
                        return "KYOCERA";
                    if (myStr.Contains("konica"))
                        return "KONICA_MINOLTA";
                    if (myStr.Contains("canon"))
                        return "CANON";
                    if (myStr.Contains("epson"))
                        return "EPSON";
                    if (myStr.Contains("sharp"))
                        return "SHARP";
                    if (myStr.Contains("xerox"))
                        return "XEROX";
                    if (myStr.Contains("ricoh") || myStr.Contains("aficio"))
                        return "RICOH";
                    if (myStr.Contains("dell"))
                        return "DELL";
                    if (myStr.Contains("hp ") || myStr.Contains("hewlett"))
                        return "HP";
                    if (myStr.Contains("oce"))
                        return "OCE";
                    return null;

                // do nothing
                case "f2":
                    break;
                case "f3":
                    break;
                case "f4":
                    break;
                case "f5":
                    break;
                case "f6":
                    break;
                case "f7":
                    break;
                case "f8":
                    break;
                case "f9":
                    break;
            }

            return value.objString;
        }

        /// <summary>
        /// Renders the value's encoded bytes as uppercase hex, skipping the first two. For a short
        /// BER-encoded octet string those two are the tag and length, so bytes 04 03 0A 1B 2C give
        /// "0A1B2C". Values built by doOids have no bytes and give an empty string.
        /// </summary>
        private string makeHex(snmpData value)
        {
            string temp = String.Empty;
            for (int i = 2; i < value.objBytes.Length; i++)
            {
                temp = temp + value.objBytes[i].ToString("X2");
            }
            return temp;
        }

        /// <summary>
        /// Evaluates an expression of integers and cmds keys strictly left to right, with no
        /// operator precedence and integer arithmetic. With $oid1$ = "3" and $oid2$ = "4",
        /// "$oid1$+$oid2$*2" gives (3+4)*2 = 14. Operands that are missing, empty or not integers
        /// count as 0, and division truncates toward zero.
        /// </summary>
        private string doMath(Dictionary<string, Dictionary<string, snmpData>> cmds, KeyValuePair<string, string> oid)
        {
            string[] strOperands = oid.Value.Split(operators);
            int[] operand = new int[strOperands.Length];
            char[] op = new char[strOperands.Length];
            int opIndex = 0;
            int pos = 0;
            while (true)
            {
                // Stops when no further operator is found and IndexOfAny returns -1. Callers only
                // come here when the first operator is past position 0, so the 0 case does not
                // arise from them.
                pos = oid.Value.IndexOfAny(operators, pos);
                if (pos <= 0)
                    break;
                op[opIndex++] = oid.Value.ElementAt(pos);
                pos++;
            }

            opIndex = 0;

            foreach (string item in strOperands)
            {
                string str = item.TrimStart(space).TrimEnd(space);

                // Tokens starting with '$' are looked up in cmds by exact key, and the first
                // entry's text is parsed; all other tokens are parsed as integer literals.
                if (str.StartsWith("$"))
                {
                    if ((cmds.ContainsKey(str) == true) && (cmds[str].Values.Count > 0))
                    {
                        KeyValuePair<string, snmpData> firstEntry = cmds[str].First();
                        string strValue = firstEntry.Value.objString;
                        if (int.TryParse(strValue, out operand[opIndex]) == false)
                        {
                            SimpleLog.Log.Debug("DeviceManager. Number parse failed, oid = [{0}, {1}, {2}]", oid.Key, str, strValue);
                            operand[opIndex] = 0;
                        }
                    }
                    else
                        operand[opIndex] = 0;
                }
                else
                {
                    if (int.TryParse(str, out operand[opIndex]) == false)
                        operand[opIndex] = 0;
                }
                opIndex++;
            }


            // op[i - 1] is the operator that stood between operands i-1 and i. op is sized like
            // the operand array, so its last slot stays unused.
            int ops = operand[0];
            for (int i = 1; i < operand.Length; i++)
            {
                switch (op[i - 1])
                {
                    case '+':
                        ops = ops + operand[i];
                        break;
                    case '-':
                        ops = ops - operand[i];
                        break;
                    case '*':
                        ops = ops * operand[i];
                        break;
                    case '/':
                        // A zero divisor discards everything accumulated so far instead of
                        // throwing: "10+5/0" gives 0.
                        if (operand[i] == 0)
                            ops = 0;
                        else
                            ops = ops / operand[i];
                        break;
                }
            }
            return ops.ToString();
        }

        /// <summary>
        /// Tries the '|'-separated keys left to right and returns the first value of the first one
        /// that names a non-empty cmds entry. Tokens are trimmed but must otherwise match a cmds
        /// key exactly. Returns an empty string, not null, when none match, so the result key is
        /// present but empty.
        /// </summary>
        private string doLogic(Dictionary<string, Dictionary<string, snmpData>> cmds, KeyValuePair<string, string> oid)
        {
            string[] strOperands = oid.Value.Split(or);
            foreach (string item in strOperands)
            {
                string str = item.TrimStart(space).TrimEnd(space);
                if ((cmds.ContainsKey(str) == true) && (cmds[str].Values.Count > 0))
                {
                    return cmds[str].First().Value.objString;

                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Starts an asynchronous getInfo run and returns OK as soon as the worker is started; the
        /// real outcome reaches the caller only through taskCB. A null taskCB returns EXCEPTION
        /// without any callback. A missing address or OID list calls taskCB synchronously with
        /// INVALID_PARAMETERS before returning the same code. The callback's boolean result is
        /// ignored.
        /// </summary>
        public ErrorCodes getDeviceStatus(string taskID, int timeOut, int retryCount, string ipAddress, int snmpPort, List<KeyValuePair<string, string>> OIDs, Func<string, Dictionary<string, string>, ErrorCodes, bool> taskCB)
        {
            if (taskCB == null)
                return ErrorCodes.EXCEPTION;

            if (String.IsNullOrEmpty(ipAddress) || (OIDs == null))
            {
                SimpleLog.Log.Error("DeviceManager(status) Printer IP or OIDs invalid");
                ErrorCodes cc = ErrorCodes.INVALID_PARAMETERS;
                taskCB(taskID, null, cc);
                return cc;
            }

            SimpleLog.Log.Info("DeviceManager. Collecting data for printer {0}", ipAddress);

            // Each call gets its own worker, so several status requests can be in flight at once,
            // each reporting through its own callback.
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = false;
            worker.WorkerSupportsCancellation = false;

            // Specify the work to do in the background
            worker.DoWork += (sender, eventArgs) =>
            {

                ErrorCodes cc;
                Pinger p = new Pinger();
                // The address string may resolve to several IPs. Each is pinged in turn with a
                // fixed 2000 timeout argument, and only the first that answers is queried. If none
                // reply, or none resolve, Result stays null.
                NetworkAddress nwAddress = NetworkAddress.Parse(ipAddress, false);

                foreach (IPAddress ip in nwAddress.getIPs())
                {
                    cc = p.doPing(ip, 2000);
                    if (cc != ErrorCodes.OK)
                        eventArgs.Result = null;

                    else
                    {
                        // getInfo always returns a map, so once a ping succeeds the worker's
                        // result is never null.
                        eventArgs.Result = getInfo(ip, snmpPort, retryCount, timeOut, OIDs);
                        break;
                    }
                }
            };

            // callback function after the data has been collected
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // An exception thrown inside DoWork surfaces here as e.Error instead of
                // propagating. BackgroundWorker raises this handler on the synchronization context
                // that was current when RunWorkerAsync was called, if there was one.
                if (e.Error != null)
                {
                    SimpleLog.Log.Error("DeviceManager. exited with an Exception", e.Error);
                    taskCB(taskID, null, ErrorCodes.EXCEPTION);
                    return;
                }

                if (e.Result == null)
                {
                    taskCB(taskID, null, ErrorCodes.DEVICE_NOT_FOUND);
                    return;
                }

                Dictionary<string, string> Results = (Dictionary<string, string>)e.Result;

                // UNKNOWN_PARAMETERS is reported when no value in the map is non-empty; the
                // results are still passed to the callback in that case.
                var nn = from o in Results where !String.IsNullOrEmpty(o.Value) select o;
                if (nn.Count() == 0)
                {
                    taskCB(taskID, Results, ErrorCodes.UNKNOWN_PARAMETERS);
                    return;
                }

                taskCB(taskID, Results, ErrorCodes.OK);
                return;
            };

            // start the worker (in the background)
            worker.RunWorkerAsync();

            return ErrorCodes.OK;
        }

        /// <summary>
        /// Works like getDeviceStatus, but network printers go to DeviceQuery.doDeviceQuery with
        /// the requested method. Other printers are answered from the local Windows spooler:
        /// "STATUS" reports fixed status and error strings when the printer test succeeds,
        /// "DISCOVER" reports driver and vendor data, and other methods report nothing. The
        /// validation and callback rules are the same, and a "$$EXC$$" key in the results is
        /// reported as EXCEPTION together with those results.
        /// </summary>
        public ErrorCodes getDeviceStatus_V2(string taskID, string method, string vendor, string ipAddress, int snmpPort, int timeout, int retry, bool monoDevice, Func<string, Dictionary<string, string>, ErrorCodes, bool> taskCB)
        {
            if (taskCB == null)
                return ErrorCodes.EXCEPTION;

            if (String.IsNullOrEmpty(ipAddress))
            {
                SimpleLog.Log.Error("DeviceManager(status_V2) Printer IP invalid");
                ErrorCodes cc = ErrorCodes.INVALID_PARAMETERS;
                taskCB(taskID, null, cc);
                return cc;
            }

            SimpleLog.Log.Info("DeviceManager(status_V2). Collecting {0} for printer {1}", method, ipAddress);

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = false;
            worker.WorkerSupportsCancellation = false;

            // Specify the work to do in the background
            worker.DoWork += (sender, eventArgs) =>
            {
                // The address string is classified first; only printers classed as NETWORK are
                // pinged and queried over SNMP.
                if(PrinterInfoUtils.getPrinterType(ipAddress) == printerType.NETWORK)
                {
                    ErrorCodes cc;
                    Pinger p = new Pinger();
                    NetworkAddress nwAddress = NetworkAddress.Parse(ipAddress, false);

                    foreach (IPAddress ip in nwAddress.getIPs())
                    {
                        cc = p.doPing(ip, 2000);
                        if (cc != ErrorCodes.OK)
                            eventArgs.Result = null;

                        else
                        {
                            DeviceQuery q = new DeviceQuery(ip, vendor, monoDevice, snmpPort, timeout, retry, null);

                            // The map from doDeviceQuery becomes the worker result; a null from it
                            // is reported as DEVICE_NOT_FOUND.
                            eventArgs.Result = q.doDeviceQuery(method);
                            break;
                        }
                    }
                }
                else
                {
                    Dictionary<string, string> Results = new Dictionary<string, string>();
                    eventArgs.Result = null;

                    // Method names are matched case-sensitively here, unlike getInfo's keys.
                    switch (method)
                    {
                        case "USAGE":
                            break;
                        case "STATUS":
                            // When the spooler test fails, the map stays empty.
                            if (Windowsspool.Winspool.testPrinter(ipAddress))
                            {
                                Results[CollectData.PRINTER_STATUS.ToString()] = "3";
                                Results[CollectData.PRINTER_ERRORS.ToString()] = "00";
                                eventArgs.Result = Results;
                            }
                                
                            break;
                        case "DISCOVER":
                            string szVendor, szDriver, szHWID, szPDL;
                            if(Windowsspool.Winspool.getPrinterDrvMfg(ipAddress, out szVendor, out szDriver, out szHWID, out szPDL))
                            {
                                Results[CollectData.PRINTER_VENDOR.ToString()] = szVendor;
                                Results[CollectData.DRIVER_NAME.ToString()] = szDriver;
                                Results[CollectData.HWID.ToString()] = szHWID;
                                // A null PDL from the spooler falls back to "PCL5", stored under
                                // the PDL key with a "0" suffix. Location, serial number and IEEE
                                // 1284 are reported empty, since the spooler call returns none of
                                // them.
                                Results[CollectData.PRINTER_PDL.ToString() + "0"] = szPDL ?? "PCL5";
                                Results[CollectData.PRINTER_LOCATION.ToString()] = String.Empty;
                                Results[CollectData.PRINTER_SERIALNO.ToString()] = String.Empty;
                                Results[CollectData.PRINTER_IEEE1284.ToString()] = String.Empty;
                                eventArgs.Result = Results;
                            }
                            break;
                        default:
                            break;
                    }
                    // Overwrites the earlier assignments, so the local path always completes with
                    // a map, possibly empty. The completion handler reports an empty map as
                    // UNKNOWN_PARAMETERS rather than DEVICE_NOT_FOUND.
                    eventArgs.Result = Results;
                }
            };

            // callback function after the data has been collected
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    SimpleLog.Log.Error("DeviceManager(status_V2). exited with an Exception", e.Error);
                    taskCB(taskID, null, ErrorCodes.EXCEPTION);
                    return;
                }

                if (e.Result == null)
                {
                    taskCB(taskID, null, ErrorCodes.DEVICE_NOT_FOUND);
                    return;
                }

                Dictionary<string, string> Results = (Dictionary<string, string>)e.Result;

                // Checked before the emptiness test, so a result carrying this key is reported as
                // EXCEPTION even when other values are present.
                if (Results.ContainsKey("$$EXC$$"))
                {
                    taskCB(taskID, Results, ErrorCodes.EXCEPTION);
                    return;
                }

                var nn = from o in Results where !String.IsNullOrEmpty(o.Value) select o;
                if (nn.Count() == 0)
                {
                    taskCB(taskID, Results, ErrorCodes.UNKNOWN_PARAMETERS);
                    return;
                }

                taskCB(taskID, Results, ErrorCodes.OK);
                return;
            };

            // start the worker (in the background)
            worker.RunWorkerAsync();

            return ErrorCodes.OK;
        }


        public ErrorCodes doDeviceMIBWalk(string taskID, int timeOut, int retryCount, string startOid, string ipAddress, int snmpPort, Func<string, Dictionary<string, snmpData>, ErrorCodes, bool> taskCB)
        {
            if (taskCB == null)
                return ErrorCodes.EXCEPTION;

            if (String.IsNullOrEmpty(ipAddress))
            {
                SimpleLog.Log.Error("DeviceManager(Walk) Printer IP invalid");
                ErrorCodes cc = ErrorCodes.INVALID_PARAMETERS;
                taskCB(taskID, null, cc);
                return cc;
            }

            SimpleLog.Log.Info("DeviceManager(Walk) Collecting data for printer {0}", ipAddress);

            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = false;
            worker.WorkerSupportsCancellation = false;

            // Specify the work to do in the background
            worker.DoWork += (sender, eventArgs) =>
            {

                ErrorCodes cc;
                Pinger p = new Pinger();
                NetworkAddress nwAddress = NetworkAddress.Parse(ipAddress, false);

                foreach (IPAddress ip in nwAddress.getIPs())
                {
                    cc = p.doPing(ip, 2000);
                    if (cc != ErrorCodes.OK)
                        eventArgs.Result = null;

                    else
                    {
                        eventArgs.Result = Walk(V1, ip, startOid, "all", snmpPort, timeOut, retryCount);
                        break;
                    }
                }
            };

            // callback function after the data has been collected
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    SimpleLog.Log.Error("DeviceManager(Walk) exited with an Exception", e.Error);
                    taskCB(taskID, null, ErrorCodes.EXCEPTION);
                    return;
                }

                if (e.Result == null)
                {
                    taskCB(taskID, null, ErrorCodes.DEVICE_NOT_FOUND);
                    return;
                }

                Dictionary<string, snmpData> Results = (Dictionary<string, snmpData>)e.Result;

                taskCB(taskID, Results, ErrorCodes.OK);
                return;
            };

            // start the worker (in the background)
            worker.RunWorkerAsync();

            return ErrorCodes.OK;
        }


        /// <summary>
        /// Convenience overload that wraps a single OID in a list.
        /// </summary>
        public static Dictionary<string, snmpData> Get(DeviceManagementParam param, IPAddress ip, string OID, int SNMPPort = 161, int timeout = 1000, int retry = 0)
        {
            return Get(param, ip, new List<string>() { OID }, SNMPPort, timeout, retry);
        }

        /// <summary>
        /// Issues one GET per OID, so a failing OID does not lose the others, and returns the
        /// values keyed by OID text without its first character. Argument errors, timeouts and
        /// other exceptions are all caught and logged or ignored, so callers see failure only as a
        /// missing key or an empty map. SNMP versions other than V3 use the community string; V3
        /// uses user-based security.
        /// </summary>
        public static Dictionary<string, snmpData> Get(DeviceManagementParam param, IPAddress ip, List<string> OIDs, int SNMPPort = 161, int timeout = 1000, int retry = 0)
        {
            Dictionary<string, snmpData> results = new Dictionary<string, snmpData>();

            try
            {
                if (param == null)
                    throw new ArgumentNullException("SNMP parameters must be present");

                if (ip == null)
                    throw new ArgumentException("IP Address must be specified");

                if (OIDs == null || OIDs.Count < 1)
                    throw new ArgumentException("At least one OID must be present");

                List<Variable> v = new List<Variable>();
                IPEndPoint target = new IPEndPoint(ip, SNMPPort);

                if (param.version != VersionCode.V3)
                {
                    // The variable list is reused for each request and cleared afterwards, so
                    // every request carries exactly one variable.
                    for (int i = 0; i < OIDs.Count; i++)
                    {
                        v.Add(new Variable(new ObjectIdentifier(OIDs[i])));

                        try
                        {
                            IList<Variable> response = Messenger.Get(param.version, target, new OctetString(param.community), v, timeout, 1);
                            snmpData temp = new snmpData();
                            temp.objString = response.First().Data.ToString();
                            temp.objBytes = response.First().Data.ToBytes();
                            temp.objType = response.First().Data.TypeCode;
                            // Get and Walk key their results the same way, by the OID text minus
                            // its first character.
                            results[response.First().Id.ToString().Substring(1)] = temp;
                        }
                        catch (Lextm.SharpSnmpLib.SnmpException)
                        {
                            // Ignore time out message from timed out conditions.
                        }
                        catch (Exception e)
                        {
                            SimpleLog.Log.Error("DeviceManager (Get) exception: IP: {0}, {1} ", ip.ToString(), e.Message);
                        }
                        v.Clear();
                    }
                    return results;
                }

                # region SNMP V3
                // A v3 request cannot be built without a user name; the exception is caught by the
                // outer handler, so Get returns an empty map.
                if (String.IsNullOrEmpty(param.user))
                {
                    SimpleLog.Log.Error("SNMPV3: User needs to be specified");
                    throw new ArgumentNullException("SNMPV3: User needs to be specified");
                }
                // Authentication is set up only when the level includes the Authentication flag;
                // otherwise the default provider is used.
                IAuthenticationProvider auth = (param.level & Levels.Authentication) == Levels.Authentication ? GetAuthenticationProviderByName(param.authentication, param.authPhrase) : DefaultAuthenticationProvider.Instance;

                IPrivacyProvider priv;
                // DES privacy is used only when the level includes the Privacy flag, and it is
                // built on the authentication provider chosen above.
                if ((param.level & Levels.Privacy) == Levels.Privacy)
                    priv = new DESPrivacyProvider(new OctetString(param.privPhrase), auth);
                else
                    priv = new DefaultPrivacyProvider(auth);

                // A single discovery round trip fetches the agent's report, which every request in
                // the loop below reuses.
                Discovery discovery = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu);
                ReportMessage report = discovery.GetResponse(timeout, target);

                for (int i = 0; i < OIDs.Count; i++)
                {
                    v.Add(new Variable(new ObjectIdentifier(OIDs[i])));

                    try
                    {
                        GetRequestMessage request = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(param.user), v, priv, Messenger.MaxMessageSize, report);
                        ISnmpMessage reply = request.GetResponse(timeout, target);
                        // A report reply means the agent rejected the request. Only a
                        // NotInTimeWindow report is retried, once, with that reply passed in place
                        // of the discovery report. Any other report becomes an exception that is
                        // logged for this OID alone.
                        if (reply is ReportMessage)
                        {
                            if (reply.Pdu().Variables.Count == 0)
                            {
                                SimpleLog.Log.Error("wrong report message received");
                                throw new Exception("wrong report message received");
                            }
                            ObjectIdentifier error = reply.Pdu().Variables[0].Id;
                            if (!(error == Messenger.NotInTimeWindow))
                            {
                                string message = Messenger.GetErrorMessage(error);
                                SimpleLog.Log.Error(message);
                                throw new Exception(message);
                            }
                            request = new GetRequestMessage(VersionCode.V3, Messenger.NextMessageId, Messenger.NextRequestId, new OctetString(param.user), v, priv, Messenger.MaxMessageSize, reply);
                            reply = request.GetResponse(timeout, target);
                        }
                        else if (reply.Pdu().ErrorStatus.ToInt32() != 0) // != ErrorCode.NoError
                        {
                            // A non-zero error status in a normal response is raised as an
                            // exception and handled by the per-OID catches, so this OID is left
                            // out of the results.
                            throw ErrorException.Create("error in response", target.Address, reply);
                        }
                        snmpData temp = new snmpData();
                        temp.objString = reply.Pdu().Variables.First().Data.ToString();
                        temp.objBytes = reply.Pdu().Variables.First().Data.ToBytes();
                        temp.objType = reply.Pdu().Variables.First().Data.TypeCode;
                        results[reply.Pdu().Variables.First().Id.ToString().Substring(1)] = temp;
                    }
                    catch (Lextm.SharpSnmpLib.SnmpException)
                    {
                        // Ignore time out message from timed out conditions.
                    }
                    catch (Exception e)
                    {
                        SimpleLog.Log.Error("DeviceManager (get) exception: IP: {0}, {1} ", ip.ToString(), e.Message);
                    }
                    v.Clear();
                }
                # endregion
                return results;

            }
            catch (Lextm.SharpSnmpLib.SnmpException)
            {
                // Ignore time out message from timed out conditions.
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("DeviceManager Get Exception: IP: {0}, {1}", ip, e.Message);
            }
            return results;
        }

        /// <summary>
        /// Walks from StartOID and returns every variable, keyed the same way as Get. SNMP v1 uses
        /// Messenger.Walk, v2 uses BulkWalk with one repetition per request, and any other version
        /// takes the v3 path. On a non-SNMP exception the map gets an error entry under emptyOID
        /// plus whatever variables were collected before the failure. On an SnmpException those
        /// partial variables are dropped and the map comes back empty.
        /// </summary>
        public static Dictionary<string, snmpData> Walk(DeviceManagementParam param, IPAddress ip, string StartOID, string walk, int SNMPPort = 161, int timeout = 1000, int retry = 0)
        {
            Dictionary<string, snmpData> results = new Dictionary<string, snmpData>();
            // Only the exact lower-case string "all" selects the unrestricted mode; any other
            // value keeps the walk inside the start subtree. A null walk throws here, outside the
            // try, so callers must pass a string.
            WalkMode mode = (walk.Equals("all")) ? WalkMode.Default : WalkMode.WithinSubtree;
            IList<Variable> result = new List<Variable>();

            try
            {
                if (param == null)
                    throw new ArgumentNullException("SNMP parameters must be present");
                if (ip == null)
                    throw new ArgumentException("IP Address must be specified");

                // A null or empty start OID begins at the MIB-2 subtree 1.3.6.1.2.1.
                ObjectIdentifier start = String.IsNullOrEmpty(StartOID) ? new ObjectIdentifier("1.3.6.1.2.1") : new ObjectIdentifier(StartOID);
                IPEndPoint target = new IPEndPoint(ip, SNMPPort);
                if (param.version == VersionCode.V1)
                {
                    Messenger.Walk(param.version, target, new OctetString(param.community), start, result, timeout, mode, retry);
                }
                else if (param.version == VersionCode.V2)
                {
                    Messenger.BulkWalk(param.version, target, new OctetString(param.community), start, result, timeout, 1, mode, null, null);
                }

                else
                {
                    # region SNMPV3
                    if (String.IsNullOrEmpty(param.user))
                    {
                        SimpleLog.Log.Error("SNMPV3: User needs to be specified");
                        throw new ArgumentNullException("SNMPV3: User needs to be specified");
                    }

                    IAuthenticationProvider auth = (param.level & Levels.Authentication) == Levels.Authentication ? GetAuthenticationProviderByName(param.authentication, param.authPhrase) : DefaultAuthenticationProvider.Instance;

                    IPrivacyProvider privacy;
                    if ((param.level & Levels.Privacy) == Levels.Privacy)
                        privacy = new DESPrivacyProvider(new OctetString(param.privPhrase), auth);
                    else
                        privacy = new DefaultPrivacyProvider(auth);

                    // Discovery uses the bulk PDU type, matching the BulkWalk requests that
                    // follow, and its report is handed to BulkWalk.
                    Discovery discovery = Messenger.GetNextDiscovery(SnmpType.GetBulkRequestPdu);
                    ReportMessage report = discovery.GetResponse(timeout, target);
                    Messenger.BulkWalk(param.version, target, new OctetString(param.user), start, result, timeout, 1, mode, privacy, report);
                    #endregion
                }
                foreach (Variable v in result)
                {
                    snmpData temp = new snmpData();
                    temp.objString = v.Data.ToString();
                    temp.objBytes = v.Data.ToBytes();
                    temp.objType = v.Data.TypeCode;
                    // A duplicate key produced by the walk keeps the last value.
                    results[v.Id.ToString().Substring(1)] = temp;
                }
            }
            catch (Lextm.SharpSnmpLib.SnmpException)
            {
                // Ignore time out message from timed out conditions.
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("DeviceManager Walk Exception: IP: {0}, {1}", ip, e.Message);
                SimpleLog.Log.Error("DeviceManager, trying to save {0} entries", result.Count());

                snmpData temp = new snmpData();
                temp.objString = "Error: " + e.Message;
                temp.objType = SnmpType.OctetString;
                results[emptyOID] = temp;

                foreach (Variable v in result)
                {
                    temp = new snmpData();

                    // Variables without data are still recorded, with their fields unset, so the
                    // caller can see which OIDs were reached before the failure.
                    if (v.Data != null)
                    {
                        temp.objString = v.Data.ToString();
                        temp.objBytes = v.Data.ToBytes();
                        temp.objType = v.Data.TypeCode;
                    }
                    results[v.Id.ToString().Substring(1)] = temp;
                }
            }
            return results;
        }

        /// <summary>
        /// Maps "MD5" or "SHA", in any letter case, to the matching authentication provider keyed
        /// by the passphrase. Any other name throws ArgumentException, which Get and Walk catch
        /// like any other failure, and a null name throws on the first comparison.
        /// </summary>
        private static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
        {
            if (authentication.ToUpperInvariant() == "MD5")
            {
                return new MD5AuthenticationProvider(new OctetString(phrase));
            }

            if (authentication.ToUpperInvariant() == "SHA")
            {
                return new SHA1AuthenticationProvider(new OctetString(phrase));
            }
            throw new ArgumentException("unknown name", "authentication");
        }
    }
}
