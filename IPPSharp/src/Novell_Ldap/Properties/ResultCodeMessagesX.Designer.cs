namespace Novell_Ldap.Properties {
    using System;
    
    
    /// <summary>
    ///   Strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.InteropServices.ComVisibleAttribute(true)]  
    public class ResultCodeMessagesX {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResultCodeMessagesX() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Novell_Ldap.Properties.ResultCodeMessagesX", typeof(ResultCodeMessagesX).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Success (Operation completed successfully).
        ///.
        /// </summary>
        public static string _0 {
            get {
                return ResourceManager.GetString("0", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Operations error (LDAP server error).
        ///.
        /// </summary>
        public static string _1 {
            get {
                return ResourceManager.GetString("1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Referral received from ldap server..
        /// </summary>
        public static string _10 {
            get {
                return ResourceManager.GetString("10", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Administrative Limit Exceeded (Returned to client because of ManageDsaIT control, see RFC3296, section 4.2).
        ///.
        /// </summary>
        public static string _11 {
            get {
                return ResourceManager.GetString("11", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sorting unsupported (LDAPv3 server extension error).
        ///.
        /// </summary>
        public static string _112 {
            get {
                return ResourceManager.GetString("112", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Sorting error (LDAPv3 server extension error).
        ///.
        /// </summary>
        public static string _113 {
            get {
                return ResourceManager.GetString("113", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Paged results control error (LDAPv3 server extension error).
        ///.
        /// </summary>
        public static string _114 {
            get {
                return ResourceManager.GetString("114", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unavailable Critical Extension (Indicates that the server is unable or unwilling analyze a critical control, servers can recommend that this error be ignored by returning this value as a non-critical control).
        ///.
        /// </summary>
        public static string _12 {
            get {
                return ResourceManager.GetString("12", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Confidentiality Required (Indicates that the session is not protected by a protocol such as TLS, which provides session confidentiality (SSL ).
        ///.
        /// </summary>
        public static string _13 {
            get {
                return ResourceManager.GetString("13", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to SASL Bind in Progress..
        /// </summary>
        public static string _14 {
            get {
                return ResourceManager.GetString("14", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Such Attribute (No such attribute is present).
        ///.
        /// </summary>
        public static string _16 {
            get {
                return ResourceManager.GetString("16", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Undefined Attribute Type (Undefined attribute type).
        ///.
        /// </summary>
        public static string _17 {
            get {
                return ResourceManager.GetString("17", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inappropriate Matching .
        /// </summary>
        public static string _18 {
            get {
                return ResourceManager.GetString("18", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Constraint Violation (Indicates the attribute value specified in an modify, add, or modify DN operation fails to comply with the constraints   imposed by the server).
        ///.
        /// </summary>
        public static string _19 {
            get {
                return ResourceManager.GetString("19", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Denied Administrative privilege is required to perform this operation..
        /// </summary>
        public static string _2 {
            get {
                return ResourceManager.GetString("2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attribute or Value Exists (If an add or modify attempts to add an attribute's value which already exists).
        ///.
        /// </summary>
        public static string _20 {
            get {
                return ResourceManager.GetString("20", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Attribute Syntax (Indicates that an attribute value specified in a modify or add operation, does not comply to the syntax defined in the server for the corresponding attribute)..
        /// </summary>
        public static string _21 {
            get {
                return ResourceManager.GetString("21", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Credentials (The supplied password or authentication mechanism is not correct for the specified username).
        ///.
        /// </summary>
        public static string _3 {
            get {
                return ResourceManager.GetString("3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Such Object (The requested object is not found on the server).
        ///.
        /// </summary>
        public static string _32 {
            get {
                return ResourceManager.GetString("32", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alias Problem (Indicates that the alias is invalid).
        ///.
        /// </summary>
        public static string _33 {
            get {
                return ResourceManager.GetString("33", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid DN (An incorrect or invalid DN was given in the bind DN request).
        ///.
        /// </summary>
        public static string _34 {
            get {
                return ResourceManager.GetString("34", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not Allowed On Non-Leaf (Indicates that this object has children and as such the requested operation cannot be performed, for example you may have tried to delete a object with children then only an empty container can be deleted).
        ///.
        /// </summary>
        public static string _35 {
            get {
                return ResourceManager.GetString("35", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alias Dereferencing Problem (Indicates that during the search operation a dereferencing object was encountered as either a base object or a subordinate object, this error can only be returned if the client had searched with deref flags).
        ///.
        /// </summary>
        public static string _36 {
            get {
                return ResourceManager.GetString("36", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inappropriate Authentication (in the bind request).
        ///.
        /// </summary>
        public static string _4 {
            get {
                return ResourceManager.GetString("4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid DN Syntax (The syntax for the DN is invalid).
        ///.
        /// </summary>
        public static string _48 {
            get {
                return ResourceManager.GetString("48", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to LDAP Version Not Supported (The version of the LDAP protocol requested by the client is not supported by the server)..
        /// </summary>
        public static string _49 {
            get {
                return ResourceManager.GetString("49", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The server requires a user/password login..
        /// </summary>
        public static string _5 {
            get {
                return ResourceManager.GetString("5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Protocol Error (Indicates that the server has received an invalid or Malformed Request, the reasons for this could be a well formed or an unexpected request).
        ///.
        /// </summary>
        public static string _50 {
            get {
                return ResourceManager.GetString("50", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Time Limit Exceeded (Indicates that the operation could not be completed within the requested time limit, most servers have lower limits that are not configurable by client).
        ///.
        /// </summary>
        public static string _51 {
            get {
                return ResourceManager.GetString("51", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size Limit Exceeded (Indicates that the operation could not be completed within the requested size limit, this is normal behavior, is normally not configurable by the servers administrator).
        ///.
        /// </summary>
        public static string _52 {
            get {
                return ResourceManager.GetString("52", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compare False (Indicates that the compare operation returned false for the specified object and attribute values).
        ///.
        /// </summary>
        public static string _53 {
            get {
                return ResourceManager.GetString("53", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Compare True (Indicates that the compare operation returned True for the specified object and attribute values).
        ///.
        /// </summary>
        public static string _54 {
            get {
                return ResourceManager.GetString("54", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Such Entry (returned when the DN specified does not match an existing entry).
        ///.
        /// </summary>
        public static string _6 {
            get {
                return ResourceManager.GetString("6", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Naming Violation (Indicates that the add or modify DN requested violates structural class rules, this error is returned if a structural object class is being deleted from an entry that has subordinates based on the content rule, or if the attribute that is not allowed by the content rule)..
        /// </summary>
        public static string _64 {
            get {
                return ResourceManager.GetString("64", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Object Class Violation (Indicates that the attribute specified in the modify or add operation does not conform to the object class definition), .
        /// </summary>
        public static string _65 {
            get {
                return ResourceManager.GetString("65", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not Allowed On RDN (Indicates that the modify operation attempted to remove an attribute value that forms the rdn for the entry).
        ///.
        /// </summary>
        public static string _66 {
            get {
                return ResourceManager.GetString("66", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Entry Already Exists (Returned if the add operation attempts to add an entry which   already exists on the server or the new DN specified in the modify DN request   already exists).
        ///.
        /// </summary>
        public static string _67 {
            get {
                return ResourceManager.GetString("67", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Object Class Modifications Prohibited (Indicates that the modify operation attempted to modify the structural object class of an entry).
        ///.
        /// </summary>
        public static string _68 {
            get {
                return ResourceManager.GetString("68", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Results Too Large (Indicates that the results of the request was too large, Use Virtual List Views instead)../
        /// </summary>
        public static string _69 {
            get {
                return ResourceManager.GetString("69", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cannot modify class of servers root DSE (Multiple values specified for class of servers Root DSE)..
        /// </summary>
        public static string _7 {
            get {
                return ResourceManager.GetString("7", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Affects Multiple DSA (Indicates that the modify DN Operation moves the entry from one LDAP server to another and thus requires more than one LDAP server)..
        /// </summary>
        public static string _71 {
            get {
                return ResourceManager.GetString("71", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Other ( For example, in the modify request, you used a rename flag and specified a naming attribute to be the same as the old one in the modRdn request).
        ///.
        /// </summary>
        public static string _8 {
            get {
                return ResourceManager.GetString("8", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Client were Requested (As result of Client requested and unsolicited notification, one possible action a server could take is to reject the connection with a end unbind)../
        /// </summary>
        public static string _80 {
            get {
                return ResourceManager.GetString("80", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Out of Memory (The server is running out of memory)..
        /// </summary>
        public static string _81 {
            get {
                return ResourceManager.GetString("81", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unrecognized Host (Server Unable to resolve host name of peer)..
        /// </summary>
        public static string _82 {
            get {
                return ResourceManager.GetString("82", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Port (Returned on port failures for example, in a server trying to reverse connect to a client on port x, if the port is not open the server cannot connect)..
        /// </summary>
        public static string _83 {
            get {
                return ResourceManager.GetString("83", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unknown Error (Returned when the input data stream is wrong for a BER decode).
        ///.
        /// </summary>
        public static string _84 {
            get {
                return ResourceManager.GetString("84", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Local Error (The client API low level I/O or data encoding error occurred).
        ///.
        /// </summary>
        public static string _85 {
            get {
                return ResourceManager.GetString("85", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connect Error (Returned when a connection to the server could not be established).
        ///.
        /// </summary>
        public static string _86 {
            get {
                return ResourceManager.GetString("86", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not Supported (This operation is not supported in the current API).
        ///.
        /// </summary>
        public static string _87 {
            get {
                return ResourceManager.GetString("87", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Control Not Found (Requested control such as sorting, paged results, and virtual list view are not supported).
        ///.
        /// </summary>
        public static string _88 {
            get {
                return ResourceManager.GetString("88", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Results Returned (no results returned in a search operation).
        ///.
        /// </summary>
        public static string _89 {
            get {
                return ResourceManager.GetString("89", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Loop Detect (Returned if a referral loop detected)..
        /// </summary>
        public static string _9 {
            get {
                return ResourceManager.GetString("9", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to More Results to Return (This status means that more results need to be returned by the request, the client may request virtual list views sorting etc)..
        /// </summary>
        public static string _90 {
            get {
                return ResourceManager.GetString("90", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Client Already Connected (Returned if a client tried to open a second connection to the server)..
        /// </summary>
        public static string _91 {
            get {
                return ResourceManager.GetString("91", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Client Already Bound (Returned if a client tried to open a second bind the server)..
        /// </summary>
        public static string _92 {
            get {
                return ResourceManager.GetString("92", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Not a Control (Returned by the server control parser if the control is invalid)..
        /// </summary>
        public static string _93 {
            get {
                return ResourceManager.GetString("93", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Method (The method is invalid)..
        /// </summary>
        public static string _94 {
            get {
                return ResourceManager.GetString("94", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Invalid Parameter (Returned by the API if apart of a request contains invalid information).
        ///.
        /// </summary>
        public static string _95 {
            get {
                return ResourceManager.GetString("95", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No Memory (Returned if a client could not allocate memory for an operation).
        ///.
        /// </summary>
        public static string _96 {
            get {
                return ResourceManager.GetString("96", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Connection Lost (The connection to server has been lost, the servers may have restarted).
        ///.
        /// </summary>
        public static string _97 {
            get {
                return ResourceManager.GetString("97", resourceCulture);
            }
        }
    }
}
