namespace JobInformation
{
    /// <summary>
    /// Members are written to JSON by name, so renaming one changes the wire format. The numbers
    /// still matter when JSON carries a number instead of a name.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobPDL
    {
        PCL5 = 1,
        PCLXL = 2,
        POSTSCRIPT = 3,
        XPS = 4,
        PDF = 5,
        TEXT = 6,
        UNKNOWN = 7,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobServerActions
    {
        CREATE_JOB = 1,
        UPDATE_JOB = 2,
        TRACK_JOB = 3,
        DONE = 4,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobServerState
    {
        /// <summary>
        /// Both names share the value 1, so either spelling is read back as the same state. On
        /// writing, only one of the two names can be emitted.
        /// </summary>
        JOBCREATE_PENDING = 1,
        CREATE_PENDING = 1,
        CREATED = 2,
        DONE = 3,
        CLONED = 4,
    }

    /// <summary>
    /// The values do not follow the order a job moves through, since QUEUEING (4) comes after
    /// PRINTED (3). Compare states by name, not by greater-than.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobState
    {
        AWAIT_PRINT = 1,
        PRINTING = 2,
        PRINTED = 3,
        QUEUEING = 4,
        TRANSFERING = 5,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum JobType
    {
        PUSH_JOB = 1,
        PULL_JOB = 2,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ModeType
    {
        /// <summary>
        /// UNKNOWN is 0, so an unset field reads as UNKNOWN. In the other enums here, 0 matches no
        /// member.
        /// </summary>
        UNKNOWN = 0,
        NOW = 1,
        LATER = 2,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PageCountStatus
    {
        SW_COUNT = 1,
        HW_COUNT = 2,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PaperSize
    {
        A0 = 1,
        A1 = 2,
        A2 = 3,
        A3 = 4,
        A4 = 5,
        A5 = 6,
        B4 = 7,
        B5 = 8,
        ISOA0 = 9,
        ISOA1 = 10,
        ISOA2 = 11,
        ISOA3 = 12,
        ISOA4 = 13,
        ISOA5 = 14,
        ISOB4 = 15,
        ISOB5 = 16,
        LETTER = 17,
        LEGAL = 18,
        EXECUTIVE = 19,
        EXEC = 20,
        COM10 = 21,
        MONARCH = 22,
        DL = 23,
        ANSIC = 24,
        ANSID = 25,
        ANSIE = 26,
        ARCHC = 27,
        ARCHD = 28,
        ARCHE = 29,
        /// <summary>
        /// UNKNOWN is 30 rather than 0, so a zero value is not a paper size.
        /// </summary>
        UNKNOWN = 30,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum PrintJobStatus
    {
        PRINT_OK = 1,
        PRINT_CANCELLED = 2,
        PRINT_FAILED = 3,
        PRINT_OK_SENT_TO_QUEUE = 4,
        PRINT_OK_SENT_TO_SERVER = 5,
        PRINT_FAILED_SENT_TO_QUEUE = 6,
        PRINT_FAILED_SENT_TO_SERVER = 7,
    }
}

namespace InstallerUtils
{
    /// <summary>
    /// Each value is its own bit, so several can be set at once. Test one with a bitwise AND
    /// against ifa_flags, which is declared uint, so a cast is needed.
    /// </summary>
    [System.Flags]
    enum IFF : int
    {
        UP = 1,
        BROADCAST = 2,
        DEBUG = 4,
        LOOPBACK = 8,
        POINTOPOINT = 16,
        NOTRAILERS = 32,
        RUNNING = 64,
        NOARP = 128,
        PROMISC = 256,
        ALLMULTI = 512,
        OACTIVE = 1024,
        SIMPLEX = 2048,
        LINK0 = 4096,
        LINK1 = 8192,
        LINK2 = 16384,
        MULTICAST = 32768,
    }

    [System.Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8,
    }

    /// <summary>
    /// Field order and types mirror a native layout read through pointers. Reordering or resizing a
    /// field shifts every field after it.
    /// </summary>
    struct ifaddrs
    {
        public System.IntPtr ifa_next;
        public string ifa_name; 
        public uint ifa_flags; 
        public System.IntPtr ifa_addr; 
        public System.IntPtr ifa_netmask; 
        public System.IntPtr ifa_dstaddr; 
        public System.IntPtr ifa_data;
    }

    /// <summary>
    /// The first byte holds the structure length, and the family comes second.
    /// </summary>
    struct sockaddr
    {
        public byte sa_len;
        public byte sa_family;
    }

    struct sockaddr_in
    {
        public byte sin_len;
        public byte sin_family; 
        /// <summary>
        /// The port and address are in network byte order, as sockaddr_in defines them.
        /// </summary>
        public ushort sin_port; 
        public uint sin_addr; 
    }
}

namespace Newtonsoft.Json
{
    public enum ConstructorHandling
    {
        Default = 0,
        AllowNonPublicDefaultConstructor = 1,
    }

    public enum DateFormatHandling
    {
        IsoDateFormat = 0,
        MicrosoftDateFormat = 1,
    }

    public enum DateParseHandling
    {
        None = 0,
        DateTime = 1,
        DateTimeOffset = 2,
    }

    public enum DateTimeZoneHandling
    {
        Local = 0,
        Utc = 1,
        Unspecified = 2,
        RoundtripKind = 3,
    }

    [System.Flags]
    public enum DefaultValueHandling
    {
        Include = 0,
        Ignore = 1,
        Populate = 2,
        /// <summary>
        /// Equals Ignore | Populate, so checking either bit on this value succeeds.
        /// </summary>
        IgnoreAndPopulate = 3,
    }

    public enum FloatFormatHandling
    {
        String = 0,
        Symbol = 1,
        DefaultValue = 2,
    }

    public enum FloatParseHandling
    {
        Double = 0,
        Decimal = 1,
    }

    public enum Formatting
    {
        None = 0,
        Indented = 1,
    }

    public interface IJsonLineInfo
    {
        int LineNumber { get; }
        int LinePosition { get; }
        /// <summary>
        /// When this returns false, LineNumber and LinePosition carry no position.
        /// </summary>
        bool HasLineInfo();
    }

    enum JsonContainerType
    {
        None = 0,
        Object = 1,
        Array = 2,
        Constructor = 3,
    }

    public enum MemberSerialization
    {
        OptOut = 0,
        OptIn = 1,
        Fields = 2,
    }

    public enum MetadataPropertyHandling
    {
        Default = 0,
        ReadAhead = 1,
        Ignore = 2,
    }

    public enum MissingMemberHandling
    {
        Ignore = 0,
        Error = 1,
    }

    public enum NullValueHandling
    {
        Include = 0,
        Ignore = 1,
    }

    public enum ObjectCreationHandling
    {
        Auto = 0,
        Reuse = 1,
        Replace = 2,
    }

    [System.Flags]
    public enum PreserveReferencesHandling
    {
        None = 0,
        Objects = 1,
        Arrays = 2,
        /// <summary>
        /// Equals Objects | Arrays.
        /// </summary>
        All = 3,
    }

    enum ReadType
    {
        Read = 0,
        ReadAsInt32 = 1,
        ReadAsBytes = 2,
        ReadAsString = 3,
        ReadAsDecimal = 4,
        ReadAsDateTime = 5,
        ReadAsDateTimeOffset = 6,
    }

    public enum ReferenceLoopHandling
    {
        Error = 0,
        Ignore = 1,
        Serialize = 2,
    }

    public enum Required
    {
        Default = 0,
        AllowNull = 1,
        Always = 2,
    }

    public enum StringEscapeHandling
    {
        Default = 0,
        EscapeNonAscii = 1,
        EscapeHtml = 2,
    }

    [System.Flags]
    public enum TypeNameHandling
    {
        None = 0,
        Objects = 1,
        Arrays = 2,
        All = 3,
        /// <summary>
        /// Auto is a separate bit from Objects and Arrays, not a combination of them.
        /// </summary>
        Auto = 4,
    }
}

namespace Newtonsoft.Json.Converters
{
    interface IXmlDeclaration : IXmlNode
    {
        string Version { get; }
        string Encoding { get; set; }
        string Standalone { get; set; }
    }

    interface IXmlElement : IXmlNode
    {
        void SetAttributeNode(IXmlNode attribute);
        string GetPrefixOfNamespace(string namespaceUri);
        bool IsEmpty { get; }
    }
}

namespace Newtonsoft.Json.Linq
{
    public enum MergeArrayHandling
    {
        Concat = 0,
        Union = 1,
        Replace = 2,
        Merge = 3,
    }
}

namespace Newtonsoft.Json.Schema
{
    public enum UndefinedSchemaIdHandling
    {
        None = 0,
        UseTypeName = 1,
        UseAssemblyQualifiedName = 2,
    }

    public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
}

namespace Newtonsoft.Json.Serialization
{
    public delegate System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<object, object>> ExtensionDataGetter(object o);
    public delegate void ExtensionDataSetter(object o, string key, object value);

    public interface IContractResolver
    {
        Newtonsoft.Json.Serialization.JsonContract ResolveContract(System.Type type);
    }

    public interface IValueProvider
    {
        void SetValue(object target, object value);
        object GetValue(object target);
    }

    public delegate object ObjectConstructor<T>(params object[] args);

    public delegate void SerializationCallback(object o, System.Runtime.Serialization.StreamingContext context);

    public delegate void SerializationErrorCallback(object o, System.Runtime.Serialization.StreamingContext context, Newtonsoft.Json.Serialization.ErrorContext errorContext);
}

namespace Newtonsoft.Json.Utilities
{
    delegate T Creator<T>();

    interface IWrappedCollection : System.Collections.IList, System.Collections.ICollection, System.Collections.IEnumerable
    {
        object UnderlyingCollection { get; }
    }

    interface IWrappedDictionary : System.Collections.IDictionary, System.Collections.ICollection, System.Collections.IEnumerable
    {
        object UnderlyingDictionary { get; }
    }

    delegate TResult MethodCall<T, TResult>(T target, params object[] args);

    enum ParseResult
    {
        None = 0,
        Success = 1,
        Overflow = 2,
        Invalid = 3,
    }

    enum ParserTimeZone
    {
        Unspecified = 0,
        Utc = 1,
        LocalWestOfUtc = 2,
        LocalEastOfUtc = 3,
    }
}

namespace PrinterInformation
{
    /// <summary>
    /// This enum has no string converter, so it is written as a number. The values must stay fixed
    /// for stored or exchanged data.
    /// </summary>
    public enum PrinterStatus
    {
        NOT_INSTALLED = 0,
        INSTALLED = 1,
        ALREADY_INSTALLED = 2,
        FAILED_VALIDATE = 3,
        FAILED_VALIDATE_SSL = 4,
        FAILED_VALIDATE_SSL_EXPIRED = 5,
        FAILED_VALIDATE_SSL_SELFSIGNED = 6,
        FAILED_DOWNLOAD = 7,
        FAILED_UPLOAD = 8,
        FAILED_EXTRACT = 9,
        FAILED_DRIVER_INSTALL = 10,
        FAILED_PRINTER_INSTALL = 11,
        FAILED_UNKNOWN_ERROR = 12,
        FAILED_PRINTER_NOT_IN_INF = 13,
        UPLOADED = 14,
        DRIVERS_FOUND = 15,
        NO_APPLICABLE_DRIVERS = 16,
        NO_DRIVERS = 17,
    }

    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum printerType
    {
        NETWORK = 1,
        VIRTUAL = 2,
        FREEDOM = 3,
    }
}

namespace Security.Cryptography
{
    public enum AsymmetricPaddingMode
    {
        /// <summary>
        /// The values are single bits, but the enum is not marked Flags.
        /// </summary>
        None = 1,
        Pkcs1 = 2,
        Oaep = 4,
        Pss = 8,
    }

    public interface IAuthenticatedCryptoTransform : System.Security.Cryptography.ICryptoTransform, System.IDisposable, Security.Cryptography.ICryptoTransform2
    {
        /// <summary>
        /// The tag covers the whole message, so it is complete only after the final block has been
        /// transformed.
        /// </summary>
        byte[] GetTag();
    }

    public interface ICngAlgorithm
    {
        System.Security.Cryptography.CngProvider Provider { get; }
    }

    public interface ICngAsymmetricAlgorithm : Security.Cryptography.ICngAlgorithm
    {
        System.Security.Cryptography.CngKey Key
        {
            // The getter is security critical and link-demands unmanaged code permission. Callers
            // that lack it fail when the call is linked.
            [System.Security.SecurityCritical]
            [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
            get;
        }
    }

    public interface ICngSymmetricAlgorithm : Security.Cryptography.ICngAlgorithm
    {
        Security.Cryptography.CngChainingMode CngMode { get; set; }
    }

    public interface ICryptoTransform2 : System.Security.Cryptography.ICryptoTransform, System.IDisposable
    {
        /// <summary>
        /// Reports whether several blocks can go through one transform call in sequence.
        /// </summary>
        bool CanChainBlocks { get; }
    }

    [System.Flags]
    public enum NCryptAlgorithmOperations
    {
        /// <summary>
        /// Each operation is its own bit, matching the NCrypt operation flags, so a provider query
        /// can combine them.
        /// </summary>
        None = 0,
        Cipher = 1,
        Hash = 2,
        AsymmetricEncryption = 4,
        SecretAgreement = 8,
        Signature = 16,
        RandomNumberGeneration = 32,
    }

    [System.Flags]
    public enum OidRegistrationOptions
    {
        None = 0,
        InstallBeforeDefaultEntries = 1,
    }
}

namespace Security.Cryptography.X509Certificates
{
    [System.Flags]
    public enum X509CertificateCreationOptions
    {
        None = 0,
        DoNotSignCertificate = 1,
        DoNotLinkKeyInformation = 2,
    }

    public enum X509CertificateSignatureAlgorithm
    {
        RsaSha1 = 0,
        RsaSha256 = 1,
        RsaSha384 = 2,
        RsaSha512 = 3,
        ECDsaSha1 = 4,
        ECDsaSha256 = 5,
        ECDsaSha384 = 6,
        ECDsaSha512 = 7,
    }
}

namespace SimpleLog
{
    public enum LogLevel
    {
        /// <summary>
        /// Lower numbers are more severe, from ERROR (0) to TRACE (4). SWAP is -1, so a numeric
        /// comparison puts it below ERROR.
        /// </summary>
        ERROR = 0,
        WARN = 1,
        INFO = 2,
        DEBUG = 3,
        TRACE = 4,
        SWAP = -1,
    }
}

namespace WindowsUI
{
    public interface IWorker
    {
        bool Start(string[] args);
        bool Stop(StopAction action);
    }

    public enum ProgressBarDisplayText
    {
        /// <summary>
        /// Percentage is 0, so it is what an unset value shows.
        /// </summary>
        Percentage = 0,
        CustomText = 1,
    }
}
