using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SimpleLog;

namespace IPPSharp
{
    // ====================================================================\
    // IPP Server Response Class
    // ====================================================================/
    public class IPPServerResponse
    {
        /// <summary>
        /// Stays 0 unless the request was a Print-Job that passed validation; -1 means validation
        /// rejected the job.
        /// </summary>
        public int jobId;
        public IPPRequest ippRequest;
        public IPPResponse ippResponse;
    }

    /// <summary>
    /// IPP Request Parser
    /// </summary>
    public class IPPReqParser
    {
        private IPPConfig config;
        /// <summary>
        /// Next job id to hand out; it only increases, by one for each accepted Print-Job.
        /// </summary>
        private int nextJobId;

        /// <summary>
        /// Constructs the request parser
        /// </summary>
        /// <param name="config">IPP configation object</param>
        /// <param name="initialjobid"></param>
        public IPPReqParser(IPPConfig config, int initialjobid)
        {
            // Job ids must be positive; 0 and -1 are kept for "no job".
            if (initialjobid < 1)
            {
                throw new Exception("Invalid initial job-id");
            }
            this.config = config;
            nextJobId = initialjobid;
        }

        /// <summary>
        /// Parses one IPP request and always returns a response object. Every failure, parse errors
        /// included, becomes an IPP error status and never an exception for the caller.
        /// </summary>
        public IPPServerResponse ParseRequest(Stream instream)
        {
            IPPServerResponse response = new IPPServerResponse();
            try
            {
                // If the stream cannot be parsed this throws before a request id exists, so the
                // catch block answers with request id 0.
                IPPRequest request = new IPPRequest(instream);
                response.ippRequest = request;

                Log.Debug("IPP request: {0}", request.Operation);

                if (request.IsValid)
                {
                    // Operations not in this switch are answered with operation-not-supported.
                    // Every branch reads the operation attributes group from the request and
                    // throws if it is missing, which the catch turns into an internal error.
                    switch (request.Operation)
                    {
                        // Ref: IETF RFC 2911 - Section 4.4.15.2
                        // Response of this operation MUST contains the following groups of attributes:
                        //
                        // Group 1:  Operation Attributes
                        //           - "attributes-charset"
                        //           - "attributes-natural-language"
                        // Group 2:  Printer Object Attributes (all Printer Description attributes)
                        // Group 5:  End-of-attributes-tag
                        //
                        case IPPOperation.GetPrinterAttributes:
                            response.ippResponse = GetPrinterAttributes(request);
                            break;

                        // IETF RFC 2911- PrintJob receives an inputstream of job data
                        // and returns a unique job id
                        // An implementation is supposed to save and scan the data.                
                        // Servers MUST accept creation requests even if the IPP printer if BUSY, where the actual
                        // creation of the print job must be delayed until the printer is ready to accept it.
                        // A server MUST reject a creation request if it is already processing the maximum number of jobs it can handle simultaneously.
                        case IPPOperation.PrintJob:      
                            response.ippResponse = this.PrintJob(request, out response.jobId);
                            break;

                        // Ref: IETF RFC 2911 - Section 3.2.1.1
                        case IPPOperation.ValidateJob:
                            response.ippResponse = this.ValidateJob(request);
                            break;

                        // Accepted with no effect: the reply only echoes charset and language,
                        // with a status saying attributes were ignored.
                        case IPPOperation.PausePrinter:
                        case IPPOperation.GetJobs:
                        case IPPOperation.ResumePrinter:
                            response.ippResponse = new IPPResponse(
                                request.RequestID,
                                IPPStatus.SuccessOKIgnoredOrSubstitutedAttributes,
                                new List<IPPGroup>() {
                                    new IPPGroup(
                                        IPPGroupType.OperationAttributes,
                                        new List<IPPAttribute>() {
                                            request.Groups.Find(g => g.Type.Equals(IPPGroupType.OperationAttributes)).Attributes.Find(a => a.Name.Equals("attributes-charset")),
                                            request.Groups.Find(g => g.Type.Equals(IPPGroupType.OperationAttributes)).Attributes.Find(a => a.Name.Equals("attributes-natural-language"))
                                        }
                                    )
                                }
                            );
                            break;

                        default:
                            response.ippResponse = new IPPResponse(
                                request.RequestID,
                                IPPStatus.ServerErrorOperationNotSupported,
                                new List<IPPGroup>() {
                                    new IPPGroup(
                                        IPPGroupType.OperationAttributes,
                                        new List<IPPAttribute>() {
                                            request.Groups.Find(g => g.Type.Equals(IPPGroupType.OperationAttributes)).Attributes.Find(a => a.Name.Equals("attributes-charset")),
                                            request.Groups.Find(g => g.Type.Equals(IPPGroupType.OperationAttributes)).Attributes.Find(a => a.Name.Equals("attributes-natural-language"))
                                        }
                                    )
                                }
                            );
                            break;
                    }
                }
                else
                {
                    response.ippResponse = new IPPResponse(
                        request.RequestID,
                        IPPStatus.ClientErrorBadRequest,
                        new List<IPPGroup>() {
                            new IPPGroup(
                                IPPGroupType.OperationAttributes,
                                new List<IPPAttribute>() {
                                    request.Groups.Find(g => g.Type.Equals(IPPGroupType.OperationAttributes)).Attributes.Find(a => a.Name.Equals("attributes-charset")),
                                    request.Groups.Find(g => g.Type.Equals(IPPGroupType.OperationAttributes)).Attributes.Find(a => a.Name.Equals("attributes-natural-language"))
                                }
                            )
                        }
                    );
                }
            }
            catch (Exception ex)
            {
                // Matches on the exception message text, so the parser must throw exactly this
                // message for an unknown operation to get this status and not internal-error.
                if(ex.Message.Equals("Unknown operation type"))
                {
                    response.ippResponse = new IPPResponse(0, IPPStatus.ServerErrorOperationNotSupported, new List<IPPGroup>() {
                            new IPPGroup(
                                IPPGroupType.OperationAttributes,
                                new List<IPPAttribute>() {
                                    new IPPAttribute("attributes-charset", "utf-8"),
                                    new IPPAttribute("attributes-natural-language", "en-us"),
                                    new IPPAttribute("status-message", ex.Message)
                                }
                            )
                        });
                }
                else
                { 
                    // The reply carries the exception message; the stack trace is only logged.
                    Log.Debug("IPP internal error: {0}", ex);
                    response.ippResponse = new IPPResponse(0, IPPStatus.ServerErrorInternalError, new List<IPPGroup>() {
                            new IPPGroup(
                                IPPGroupType.OperationAttributes,
                                new List<IPPAttribute>() {
                                    new IPPAttribute("attributes-charset", "utf-8"),
                                    new IPPAttribute("attributes-natural-language", "en-us"),
                                    new IPPAttribute("status-message", ex.Message),
                                    new IPPAttribute("detailed-status-message", ex.Message),
                                }
                            )
                        });
                }
            }
            // A "No Content" request for each of the response types, the printer, being the only
            // code path for a trouble free runtime.
            return response;
        }

        // ValidateJob checks if given request  are all valid (supported) job attributes, 
        // including compression, document format.
        private IPPResponse ValidateJob(IPPRequest request)
        {
            // Starts as success; later checks may lower or replace the status, and some return
            // early.
            IPPResponse response = new IPPResponse(
                request.RequestID,  //same request id as in the request
                IPPStatus.SuccessOK,    //Defaults to successful
                new List<IPPGroup>());
            IPPGroup reqgrp = new IPPGroup(IPPGroupType.OperationAttributes);
            IPPGroup jobGrp = new IPPGroup(IPPGroupType.JobAttributes);
            IPPGroup unsupportedAttrs = new IPPGroup(IPPGroupType.UnsupportedAttributes);

            // Return the subset of required attributes "Operation Attributes" defined in IETF RFC 2911 (Section 3.2.5.2)
            // and the new version 2.0 extensions defined in ftp://ftp.pwg.org/pub/pwg/candidates/cs-ippjobprinterext10-20050310-5100.11.pdf
            reqgrp.Attributes.Add(new IPPAttribute("attributes-charset", request.Groups.Find(g => g.Type == IPPGroupType.OperationAttributes).Attributes.Find(a => a.Name.Equals("attributes-charset")).Value));
            reqgrp.Attributes.Add(new IPPAttribute("attributes-natural-language", request.Groups.Find(g => g.Type == IPPGroupType.OperationAttributes).Attributes.Find(a => a.Name.Equals("attributes-natural-language")).Value));
            response.Groups.Add(reqgrp);

            // Groups are added empty and filled later, so they come out in the order operation,
            // unsupported, job whether or not anything is put in them.
            response.Groups.Add(unsupportedAttrs);

            response.Groups.Add(jobGrp);

            //This is to check the operation attributes sent with request, extra attributes are okay so it won't break
            string jobname = "";
            bool fidelity = false;
            bool supported = true;
            string documentsource = null;
            string compression = "none";
            string dataformat = "application/octet-stream";
            Dictionary<string, object> job_attributes = new Dictionary<string, object>();
            // Scans every group, not only the operation group, so a job attribute in any group is
            // checked the same way.
            foreach (var grp in request.Groups)
            {
                foreach (var attr in grp.Attributes)
                {
                    switch (attr.Name)
                    {
                        case "attributes-charset":
                        case "attributes-natural-language":
                            continue;
                        case "job-name":
                            // Only the first value of each attribute is used; the casts throw if
                            // the value type differs, and ParseRequest then answers with
                            // internal-error.
                            jobname = (string)attr.Value[0];
                            continue;
                        case "document-name":
                            // Dictionary.Add throws if "document-name" appears twice in the
                            // request.
                            job_attributes.Add("document-name", attr.Value[0]);
                            documentsource = (string)attr.Value[0];
                            continue;
                        case "compression":
                            compression = ((string)attr.Value[0]);
                            continue;
                        case "document-format":
                            dataformat = ((string)attr.Value[0]);
                            continue;
                        case "ipp-attribute-fidelity":
                            fidelity = ((bool)attr.Value[0]);
                            continue;
                        default:
                            // Any name not in SupportedAttributes marks the job as partly
                            // unsupported but does not reject it unless fidelity is requested.
                            try
                            {
                                //Do not recognize attribute
                                if (!IPPConfig.SupportedAttributes.Contains(attr.Name))
                                {
                                    supported = false;
                                }
                            }
                            catch(Exception)
                            {
                                supported = false;
                            }
                            break;

                    }

                    // Runs for attributes that reach the end of the switch. Named cases above
                    // continue early and skip this check, so their values are checked separately
                    // after the loop.
                    if (this.config.values.ContainsKey(attr.Name + "-supported"))
                    {
                        //Checks to see if list of values are supported, but is okay to be empty
                        object supported_entries = this.config.values[attr.Name + "-supported"];
                        // A null "-supported" entry means the printer declares the attribute but
                        // does not support it. Any other entry counts as supported and the value
                        // sent is not compared with it.
                        if (supported_entries != null)
                        {
                            //Checks to see if config entry has a default option, if so it will list the default
                            object defaultValue;
                            // Records the printer's default, not the value the client sent. A
                            // second occurrence of the same attribute throws on Add.
                            if (this.config.values.TryGetValue(attr.Name + "-default", out defaultValue))
                            {
                                //These are attributes with supported options with default values
                                job_attributes.Add(attr.Name, defaultValue);
                            }
                        }
                        else
                        {
                            //Attribute exists in rfc, but is not implemented in this printer
                            //It's not an unknown attribute if it exists, it's just not supported
                            unsupportedAttrs.Attributes.Add(attr);
                            // Unlike unknown names, these attributes are echoed back in the
                            // unsupported group.
                            supported = false;
                        }
                        continue;
                    }
                }
            }
            //Check if there is a jobname
            jobGrp.Attributes.Add(new IPPAttribute("job-name", jobname));
            job_attributes.Add("job-name", jobname);

            //Body of the job must match supported body
            Object value;
            // Format and compression are checked before fidelity, so a bad format or compression
            // rejects the job even when ipp-attribute-fidelity is false.
            if (this.config.values.TryGetValue("document-format-supported", out value))
            {
                var dataaccepted = (List<String>)value;
                if (!dataaccepted.Contains(dataformat))
                {
                    response.Status = IPPStatus.ClientErrorDocumentFormatError;
                    return response;
                }
            }            

            //Compression must match supported compression
            if(this.config.values.TryGetValue("compression-supported", out value))
            {
                // Compression missing from the request defaults to "none", which is in the
                // configured list, so only an explicit unsupported value fails here.
                var accepts = (List<string>)value;
                if (!accepts.Contains(compression))
                {
                    response.Status = IPPStatus.ClientErrorCompressionNotSupported;
                    return response;
                }
            }

            // Fidelity true turns any unsupported attribute into a rejection; otherwise the job
            // goes ahead with a status saying attributes were ignored.
            if (!supported)
            {
                if (fidelity)
                {
                    response.Status = IPPStatus.ClientErrorAttibutesOrValuesNotSupported;
                    return response;
                }

                //Exclude unkown attributes
                response.Status = IPPStatus.SuccessOKIgnoredOrSubstitutedAttributes;
            }

            return response;
        }

        /// <summary>
        /// Validates the request and, if it passes, assigns the next job id and its job attributes.
        /// jobid is -1 when the job is rejected.
        /// </summary>
        private IPPResponse PrintJob(IPPRequest request, out int jobid)
        {
            jobid = -1;
            IPPResponse response = this.ValidateJob(request); //Will compare job attributes in request to supported job attributes in config

            // If there is merit with the job attributes, create the job
            if ((int)response.Status <= 0x0006)
            {
                // Find Job group-tag, if not exists, create one and append
                IPPGroup jobattrs = response.Groups.Find(g => g.Type.Equals(IPPGroupType.JobAttributes));
                // ValidateJob always adds a job group; this only matters if that ever changes.
                if (jobattrs == null)
                {
                    jobattrs = new IPPGroup(IPPGroupType.JobAttributes);
                    response.Groups.Add(jobattrs);
                }

                // The id is copied before the increment below, so "job-id" and "job-uri" use the
                // same number. With nextJobId 5 the job gets 5, its uri is the template filled
                // with 5, and the next job gets 6.
                jobid = nextJobId;
                jobattrs.Attributes.Add(new IPPAttribute("job-id", nextJobId++));
                jobattrs.Attributes.Add(new IPPAttribute("job-uri", String.Format(config.printerjobURItemplate, jobid)));
                // Reported as processing right away; nothing here tracks the job state afterwards.
                jobattrs.Attributes.Add(new IPPAttribute("job-state", IPPJobState.Processing));
                jobattrs.Attributes.Add(new IPPAttribute("job-state-reasons", "none"));
            }
            return response;
        }

        /// <summary>
        /// Returns the printer's attributes: the requested ones when they match, otherwise every
        /// supported attribute that has a value.
        /// </summary>
        private IPPResponse GetPrinterAttributes(IPPRequest request)
        {
            // Status is always success-with-ignored-attributes, even when every requested
            // attribute was returned.
            IPPResponse response = new IPPResponse(
                request.RequestID,
                IPPStatus.SuccessOKIgnoredOrSubstitutedAttributes,
                new List<IPPGroup>()
            );

            IPPGroup reqgrp = new IPPGroup(IPPGroupType.OperationAttributes);
            IPPGroup prt = new IPPGroup(IPPGroupType.PrinterAttributes);
            IPPGroup jobGrp = new IPPGroup(IPPGroupType.JobAttributes);
            IPPGroup unsupportedAttrs = new IPPGroup(IPPGroupType.UnsupportedAttributes);

            // Return the subset of required attributes "Operation Attributes" defined in
            // IETF RFC 2911 (Section 3.2.5.2)
            // http://datatracker.ietf.org/doc/rfc3381/
            reqgrp.Attributes.Add(new IPPAttribute("attributes-charset", request.Groups.Find(g => g.Type == IPPGroupType.OperationAttributes).Attributes.Find(a => a.Name.Equals("attributes-charset")).Value));
            reqgrp.Attributes.Add(new IPPAttribute("attributes-natural-language", request.Groups.Find(g => g.Type == IPPGroupType.OperationAttributes).Attributes.Find(a => a.Name.Equals("attributes-natural-language")).Value));
            response.Groups.Add(reqgrp);

            // Group 2: Printer Object Attributes (all Printer Description)
            // IETF RFC 2911 - Section 3.2.5.1
            // Printer Description Attributes must be returned in requests
            //
            // Printer Description Attributes
            //      "printer-uri-supported"
            //      "uri-security-supported"
            //      "printer-name"
            //      "natural-language-configured"
            //      "generated-natural-language-supported"
            // Operations on the printer
            //      "operations-supported"
            //      "charset-configured"
            //      "ipp-versions-supported"
            //      "charset-supported"
            // Attributes describing the individual document formats accepted at the IPP Printer object
            //      "document-format-supported"
            //      "document-format-default"
            //      "pdl-override-supported"
	        //		"compression-supported"
            var attr = request.Groups.Find(x => x.Type == IPPGroupType.OperationAttributes)
                    .Attributes.Find(x => x.Name.Equals("requested-attributes"));
            // Requested names that are not in SupportedAttributes are returned in the unsupported
            // group. They are only listed; they do not change the status.
            if(attr != null)
            {
                var requested = attr.Value.ConvertAll(x=>(string)x);
                requested.RemoveAll(x => IPPConfig.SupportedAttributes.Contains(x));
                unsupportedAttrs.Attributes.Add(new IPPAttribute("requested-attributes", requested));
                response.Groups.Add(unsupportedAttrs);
            }

            // The selection comes only from attributes in a printer-attributes group of the
            // request, not from the names in "requested-attributes".
            IPPGroup reqPrt = request.Groups.Find(x => x.Type == IPPGroupType.PrinterAttributes);
            if (reqPrt != null)
            {
                //Request attributes and add queried values to the Printer Attributes
                foreach (var item in reqPrt.Attributes)
                {
                    //If attribute exists, add it to response else ignore for now
                    if (config.values.ContainsKey(item.Name))
                    {
                        var value = this.config.values[item.Name];
                        prt.AddAttribute(item.Name, value);

                    }
                }
            }

            //If no attributes match the request stating requested-attributes or no requested-attributes, adding all supported ones as attributes
            if(prt.Attributes.Count == 0)
            {
                foreach(var item in IPPConfig.SupportedAttributes)
                {
                    if(config.values.ContainsKey(item))
                    {
                        prt.AddAttribute(item, config.values[item]);
                    }
                }
            }
            
            response.Groups.Add(prt);

            // Group 5: End of Attributes
            response.Groups.Add(new IPPGroup(IPPGroupType.EndOfAttributes));

            return response;
        }
    }

}
