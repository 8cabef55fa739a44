// Stand-in for the "HttpServer" library (C# WebServer) that WebSrv.cs uses: only the members it calls, handing on to
// System.Net.HttpListener. Each request is read whole, given to the modules, and their response sent back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using HttpServer.Headers;
using HttpServer.Logging;
using HttpServer.Modules;

namespace HttpServer {
    public enum ProcessingResult { SendResponse }

    public class RequestContext {
        public IRequest Request { get; internal set; }
        public IResponse Response { get; internal set; }
    }

    public interface IRequest {
        Uri Uri { get; }
        Stream Body { get; }
        IParameterCollection QueryString { get; }
        HeaderCollection Headers { get; }
    }

    public interface IResponse {
        HttpStatusCode Status { get; set; }
        ContentTypeHeader ContentType { get; set; }
        Stream Body { get; }
        void Add(string name, IHeader header);
    }

    public interface IParameter { string Value { get; } }

    public interface IParameterCollection { IParameter Get(string name); }

    internal class Parameter : IParameter {
        public string Value { get; set; }
    }

    internal class ParameterCollection : IParameterCollection {
        private readonly NameValueCollection values;
        public ParameterCollection(NameValueCollection values) { this.values = values; }
        public IParameter Get(string name) {
            return values[name] == null ? null : new Parameter { Value = values[name] };
        }
    }

    internal class Request : IRequest {
        public Uri Uri { get; set; }
        public Stream Body { get; set; }
        public IParameterCollection QueryString { get; set; }
        public HeaderCollection Headers { get; } = new HeaderCollection();
    }

    internal class Response : IResponse {
        public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;
        public ContentTypeHeader ContentType { get; set; }
        public Stream Body { get; } = new MemoryStream();
        public HeaderCollection Headers { get; } = new HeaderCollection();
        public void Add(string name, IHeader header) { Headers[name] = header; }
    }

    /// <summary>A System.Net.HttpListener on one address and port.</summary>
    public class HttpListener {
        internal readonly System.Net.HttpListener Listener = new System.Net.HttpListener();

        public static HttpListener Create(IPAddress address, int port) {
            HttpListener l = new HttpListener();
            l.Listener.Prefixes.Add(String.Format("http://{0}:{1}/", IPAddress.Any.Equals(address) ? "+" : address.ToString(), port));
            return l;
        }
    }

    public class Server {
        private readonly List<IModule> modules = new List<IModule>();
        private readonly List<HttpListener> listeners = new List<HttpListener>();

        /// <summary>Largest Content-Length a request may declare.</summary>
        public int ContentLengthLimit { get; set; } = int.MaxValue;
        /// <summary>Largest body read, declared or not.</summary>
        public int MaxContentSize { get; set; } = int.MaxValue;

        public void Add(IModule module) { modules.Add(module); }
        public void Add(HttpListener listener) { listeners.Add(listener); }

        /// <summary>Starts the listeners, each serving up to backLog requests at a time.</summary>
        public void Start(int backLog) {
            foreach (HttpListener l in listeners) {
                l.Listener.Start();
                for (int i = 0; i < backLog; i++)
                    new Thread(() => Accept(l.Listener)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Stops the listeners; abort also drops the requests not yet answered.</summary>
        public void Stop(bool abort) {
            foreach (HttpListener l in listeners) {
                if (abort) l.Listener.Abort(); else l.Listener.Stop();
            }
        }

        private void Accept(System.Net.HttpListener l) {
            while (l.IsListening) {
                HttpListenerContext c;
                try { c = l.GetContext(); } catch (Exception) { return; } // stopped
                Handle(c);
            }
        }

        private void Handle(HttpListenerContext c) {
            Response rsp = new Response();
            try {
                MemoryStream body = new MemoryStream();
                if (c.Request.ContentLength64 <= ContentLengthLimit)
                    c.Request.InputStream.CopyTo(body);
                if (c.Request.ContentLength64 > ContentLengthLimit || body.Length > MaxContentSize) {
                    rsp.Status = HttpStatusCode.RequestEntityTooLarge;
                } else {
                    body.Position = 0;
                    Request req = new Request { Uri = c.Request.Url, Body = body, QueryString = new ParameterCollection(c.Request.QueryString) };
                    foreach (string name in c.Request.Headers.AllKeys)
                        req.Headers[name] = new StringHeader(name, c.Request.Headers[name]);
                    RequestContext context = new RequestContext { Request = req, Response = rsp };
                    if (!modules.Any(m => m.Process(context) == ProcessingResult.SendResponse))
                        rsp.Status = HttpStatusCode.NotFound;
                }
            } catch (Exception e) {
                LogFactory.Write(typeof(Server).FullName, LogLevel.Error, "Request " + c.Request.Url + " failed: " + e);
                rsp.Status = HttpStatusCode.InternalServerError;
            }
            LogFactory.Write(typeof(Server).FullName, LogLevel.Debug, c.Request.HttpMethod + " " + c.Request.Url + " -> " + (int)rsp.Status);
            try {
                c.Response.StatusCode = (int)rsp.Status;
                if (rsp.ContentType != null)
                    c.Response.ContentType = rsp.ContentType.HeaderValue;
                foreach (IHeader h in rsp.Headers.Values)
                    c.Response.Headers[h.Name] = h.HeaderValue;
                c.Response.ContentLength64 = rsp.Body.Length;
                ((MemoryStream)rsp.Body).WriteTo(c.Response.OutputStream);
                c.Response.Close();
            } catch (Exception e) {
                LogFactory.Write(typeof(Server).FullName, LogLevel.Error, "Response to " + c.Request.Url + " failed: " + e.Message);
            }
        }
    }
}

namespace HttpServer.Modules {
    public interface IModule {
        ProcessingResult Process(RequestContext context);
    }
}
