/*
 * Plain field-only types for printer-redirect messages: a test response of four string fields, a
 * user with tenant ID, name and token, and a print job's status with IDs, names, queue position
 * and page counts.
 */
using System;


namespace PrinterInformation
{
    public class PrinterRedirectTestRsp
    {
        public string mfg;

        public string drvName;

        public string hwId; 

        public string pdl;
    }

    public class PrinterRedirectUser
    {
        public string tenantID;
        public string userName;
        public string userToken; 
    }

    public class PrinterRedirectStatusRsp
    {
        public UInt32 JobId;
        public string pPrinterName;
        public string pMachineName;
        public string pStatus;
        public UInt32 Status;
        public UInt32 Priority;
        public UInt32 Position;
        public UInt32 TotalPages;
        public UInt32 PagesPrinted;
    }
}
