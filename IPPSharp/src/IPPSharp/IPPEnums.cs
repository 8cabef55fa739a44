namespace IPPSharp
{
    /// <summary>
    /// Delimiter tags that open an attribute group (RFC 8010 3.5.1). They stay int-based: the
    /// reader tests a read byte with Enum.IsDefined(typeof(IPPGroupType), Int32).
    /// </summary>
    public enum IPPGroupType
    {
        OperationAttributes = 0x01,
        JobAttributes = 0x02,
        EndOfAttributes = 0x03,
        PrinterAttributes = 0x04,
        UnsupportedAttributes = 0x05,
    }

    /// <summary>
    /// Value tags (RFC 8010 3.5.2); an attribute is written with (byte)Type as its tag.
    /// </summary>
    public enum IPPAttributeType
    {
        Integer = 0x21,
        Boolean = 0x22,
        Enum = 0x23,
        OctetString = 0x30,
        DateTime = 0x31,
        Resolution = 0x32,
        RangeOfInteger = 0x33,
        BegCollection = 0x34,
        EndCollection = 0x37,
        TextWithoutLanguage = 0x41,
        NameWithoutLanguage = 0x42,
        Keyword = 0x44,
        URI = 0x45,
        URIScheme = 0x46,
        Charset = 0x47,
        NaturalLanguage = 0x48,
        MimeMediaType = 0x49,
        MemberAttrName = 0x4A,
    }

    /// <summary>
    /// operation-id values of RFC 8011 5.4.15. A defined code that IPPReqParser does not handle
    /// is answered with server-error-operation-not-supported.
    /// </summary>
    public enum IPPOperation
    {
        PrintJob = 0x0002,
        PrintURI = 0x0003,
        ValidateJob = 0x0004,
        CreateJob = 0x0005,
        SendDocument = 0x0006,
        SendURI = 0x0007,
        CancelJob = 0x0008,
        GetJobAttributes = 0x0009,
        GetJobs = 0x000A,
        GetPrinterAttributes = 0x000B,
        HoldJob = 0x000C,
        ReleaseJob = 0x000D,
        RestartJob = 0x000E,
        PausePrinter = 0x0010,
        ResumePrinter = 0x0011,
        PurgeJobs = 0x0012,
    }

    /// <summary>
    /// status-code values of RFC 8011 Appendix B. Successes are 0x0000-0x00FF.
    /// </summary>
    public enum IPPStatus
    {
        SuccessOK = 0x0000,
        SuccessOKIgnoredOrSubstitutedAttributes = 0x0001,
        SuccessOKConflictingAttributes = 0x0002,
        ClientErrorBadRequest = 0x0400,
        ClientErrorForbidden = 0x0401,
        ClientErrorNotAuthenticated = 0x0402,
        ClientErrorNotAuthorized = 0x0403,
        ClientErrorNotPossible = 0x0404,
        ClientErrorTimeout = 0x0405,
        ClientErrorNotFound = 0x0406,
        ClientErrorGone = 0x0407,
        ClientErrorRequestEntityTooLarge = 0x0408,
        ClientErrorRequestValueTooLong = 0x0409,
        ClientErrorDocumentFormatNotSupported = 0x040A,
        ClientErrorAttibutesOrValuesNotSupported = 0x040B,
        ClientErrorUriSchemeNotSupported = 0x040C,
        ClientErrorCharsetNotSupported = 0x040D,
        ClientErrorConflictingAttributes = 0x040E,
        ClientErrorCompressionNotSupported = 0x040F,
        ClientErrorCompressionError = 0x0410,
        ClientErrorDocumentFormatError = 0x0411,
        ClientErrorDocumentAccessError = 0x0412,
        ServerErrorInternalError = 0x0500,
        ServerErrorOperationNotSupported = 0x0501,
        ServerErrorServiceUnavailable = 0x0502,
        ServerErrorVersionNotSupported = 0x0503,
        ServerErrorDeviceError = 0x0504,
        ServerErrorTemporaryError = 0x0505,
        ServerErrorNotAcceptingJobs = 0x0506,
        ServerErrorBusy = 0x0507,
        ServerErrorJobCanceled = 0x0508,
        ServerErrorMultipleDocumentJobsNotSupported = 0x0509,
    }

    /// <summary>job-state (RFC 8011 5.3.7), sent as an enum value.</summary>
    public enum IPPJobState
    {
        Pending = 3,
        PendingHeld = 4,
        Processing = 5,
        ProcessingStopped = 6,
        Canceled = 7,
        Aborted = 8,
        Completed = 9,
    }

    /// <summary>printer-state (RFC 8011 5.4.11), sent as an enum value.</summary>
    public enum IPPPrinterState
    {
        Idle = 3,
        Processing = 4,
        Stopped = 5,
    }
}
