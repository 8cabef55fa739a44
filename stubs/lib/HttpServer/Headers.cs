// Stand-in for the "HttpServer" library's headers and authentication types (HttpServer.Headers,
// HttpServer.Authentication): only what WebSrv.cs names.
using System;
using System.Collections.Generic;

namespace HttpServer.Headers {
    public interface IHeader {
        string Name { get; }
        string HeaderValue { get; }
    }

    public class StringHeader : IHeader {
        public StringHeader(string name, string value) { Name = name; HeaderValue = value; }
        public string Name { get; }
        public string HeaderValue { get; }
    }

    public class ContentTypeHeader : StringHeader {
        public ContentTypeHeader(string contentType) : base("Content-Type", contentType) { }
    }

    public class NumericHeader : StringHeader {
        public NumericHeader(string name, long value) : base(name, value.ToString()) { }
    }

    public class AuthorizationHeader { }

    /// <summary>Headers by name, any case; a missing one is null.</summary>
    public class HeaderCollection : Dictionary<string, IHeader> {
        public HeaderCollection() : base(StringComparer.OrdinalIgnoreCase) { }
        public new IHeader this[string name] {
            get { IHeader h; TryGetValue(name, out h); return h; }
            set { base[name] = value; }
        }
    }
}

namespace HttpServer.Authentication {
    // WebSrv implements these; the server never authenticates, so they declare nothing.
    public interface IAuthenticator { }
    public interface IAuthenticationUser { }
}
