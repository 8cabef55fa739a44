/*
 * Holds the attribute values one IPP printer reports, keyed by attribute name, plus two static
 * lists of attribute names. The constructor adds printer-specific entries from a PrinterInfo on
 * top of fixed defaults, and IPPReqParser then reads them. ValidateJob looks up a request
 * attribute's "-supported" and "-default" entries and checks the format and compression lists.
 * GetPrinterAttributes returns only names that have an entry in values. SupportedAttributes is the
 * extra names followed by those required names not already present, since Union drops duplicates;
 * a listed name with no entry in values is simply skipped by these lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IPPSharp;
using SimpleLog;
using PrinterInformation;

namespace IPPSharp
{
    public class IPPConfig
    {
        /// <summary>
        /// Each instance builds its own dictionary from this initializer, and values have mixed
        /// types (lists, strings, bools, an int, an enum, an int array), so readers cast per key.
        /// ValidateJob casts document-format-supported and compression-supported to
        /// List&lt;string&gt;, so those two must stay string lists.
        /// </summary>
        public Dictionary<string, object> values = new Dictionary<string, object>() {
            { "operations-supported", new List<IPPOperation>() {
                IPPOperation.PrintJob,
                IPPOperation.ValidateJob,
                IPPOperation.GetPrinterAttributes,
                IPPOperation.GetJobs,
            } },
            { "charset-configured", "utf-8" },
            { "charset-supported", "utf-8" },
            { "natural-language-configured", "en-us" },
            { "generated-natural-language-supported", "en-us" },
            { "document-format-default", "application/octet-stream" },
            {"document-format-supported", new List<string>() { "application/octet-stream", "application/pdf" }},
            { "pdl-override-supported", "not-attempted" },
            { "compression-supported", new List<string>() { "none", "gzip", "deflate" } },
            { "ipp-versions-supported", "1.1" },
            { "uri-security-supported", "none" },
            { "uri-authentication-supported", "none" },
            { "printer-state", IPPPrinterState.Idle },
            { "printer-state-reasons", "none" },
            { "printer-is-accepting-jobs", true },
            { "queued-job-count", 0 },
            { "copies-supported", new int[] { 1, 9999 }},
            {"page-ranges-supported", true}

        };

        public readonly string printerjobURItemplate;
        /// <summary>
        /// Captured in local time when the object is constructed.
        /// </summary>
        public readonly DateTime createTime = DateTime.Now;

        // Required printer attributes: http://datatracker.ietf.org/doc/rfc2911/
        public static readonly List<string> RequiredAttributes = new List<string>(){
                    // From rfc2911
                    //section 3.2.1.1
                    //STRONGLY RECOMMENDED. The implementation MUST support all OPERATIONAL attributes that are labeled 'Required' in the OPERATIONAL ATTRIBUTES table(s).
                    "copies-supported",
                    "printer-uri-supported",
                    "uri-security-supported",
                    "uri-authentication-supported",
                    "printer-name", //Represents a user friendly name. MAY be the same as the printer's device id. Object we are using
                    "ipp-versions-supported",
                    "operations-supported",
                    "charset-configured", //RECOMMENDED that the attribute be supported
                    "charset-supported",
                    "natural-language-configured",
                    "generated-natural-language-supported",

                    "document-format-default",
                    "document-format-supported",
                    "pdl-override-supported",
                    "compression-supported",
                    "color-supported",
                    "page-ranges-supported",
                    "print-color-mode-supported",
                    "output-mode-supported",
                    "print-color-mode-default",
                    "output-mode-default",
                    "sides-supported",
                    "sides-default",
                    //section 3.2.6.1
                    "printer-is-accepting-jobs",
                    "printer-state",
                    "printer-state-reasons",
                    "queued-job-count",
                    //section 3.2.6.1.1
                    "printer-up-time",
                   };

        // Additional printer attributes
        // http://datatracker.ietf.org/doc/rfc3381/
        // https://tools.ietf.org/html/rfc3382
        public static readonly List<string> SupportedAttributes = new List<string>() {
                    "printer-location",
                    "printer-info",
                    "printer-more-info",
                    "printer-driver-installer",
                    "printer-make-and-model",
                    "printer-more-info-manufacturer",
                    "multiple-document-jobs-supported",
                    "reference-uri-schemes-supported",
                    "multiple-operation-time-out",
                    "job-k-octets-supported",
                    "job-impressions-supported",
                    "job-media-sheets-supported",
                    "pages-per-minute",
                    "pages-per-minute-color",
                    "printer-state-message",
                    "printer-current-time",
                    }.Union(RequiredAttributes).ToList();

        /// <summary>
        /// The remaining keys go in with Dictionary.Add, which throws ArgumentException for a key
        /// already present, so none of these keys may also appear in the initializer above. Build
        /// the config through this constructor before handing it to IPPReqParser, which expects
        /// these keys.
        /// </summary>
        public IPPConfig(PrinterInfo prt, string printeruri, string printerjobURItemplate)
        {
            //Set values based on printer data
            this.values.Add("printer-uri-supported", printeruri);
            this.values.Add("printer-name", prt.signId);

            // colorSupport chooses between three modes and monochrome only, for both
            // print-color-mode-supported and output-mode-supported, and sets color-supported to
            // match.
            if (prt.colorSupport)
            {
                values.Add("color-supported", true);
                values.Add("print-color-mode-supported", new List<string> { "auto", "color", "monochrome" });
                values.Add("output-mode-supported", new List<string> { "auto", "color", "monochrome" });
            }
            else
            {
                values.Add("color-supported", false);
                values.Add("print-color-mode-supported", new List<string> { "monochrome" });
                values.Add("output-mode-supported", new List<string> { "monochrome" });
            }
            // The defaults are picked from defaultMono alone, independently of colorSupport;
            // defaultMono false gives "color" for both defaults.
            if (prt.defaultMono)
            {
                values.Add("print-color-mode-default", "monochrome");
                values.Add("output-mode-default", "monochrome");
            }
            else
            {
                values.Add("print-color-mode-default", "color");
                values.Add("output-mode-default", "color");

            }
            // duplexSupport fixes the sides list, while sides-default below depends only on
            // defaultDuplex, with true giving two-sided-long-edge.
            if (prt.duplexSupport)
            {
                values.Add("sides-supported", new List<string>() { "one-sided", "two-sided-long-edge", "two-sided-short-edge" });
            }
            else
            {
                values.Add("sides-supported", new List<string>() { "one-sided" });
            }
            if (prt.defaultDuplex)
            {
                values.Add("sides-default", "two-sided-long-edge");
            }
            else
            {
                values.Add("sides-default", "one-sided");
            }
            // Location and model are optional: a null or empty value leaves the key absent, so
            // GetPrinterAttributes omits it instead of reporting an empty string.
            if(!string.IsNullOrEmpty(prt.location))
            {
                values.Add("printer-location", prt.location);
            }

            if (!string.IsNullOrEmpty(prt.model))
            {
                values.Add("printer-make-and-model", prt.model);
            }

            // PrintJob later passes this template to String.Format with the new job id as argument
            // {0}; for example "jobs/{0}" with job 7 yields "jobs/7".
            this.printerjobURItemplate = printerjobURItemplate;
        }
    }
}
