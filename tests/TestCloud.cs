using System;
using System.IO;
using System.Net;
using System.Threading;

// The cloud of one test: an HttpListener on a free port of 127.0.0.1 that answers each request (with its body read)
// with the status and body the test gives.
static class TestCloud
{
    internal static HttpListener Start(out int port, Func<HttpListenerRequest, string, (int status, byte[] body)> answer)
    {
        port = CompCommTests.FreePort();
        var cloud = new HttpListener();
        cloud.Prefixes.Add("http://127.0.0.1:" + port + "/");
        cloud.Start();
        new Thread(() =>
        {
            while (cloud.IsListening)
            {
                HttpListenerContext c;
                try { c = cloud.GetContext(); } catch { return; }
                var (status, body) = answer(c.Request, new StreamReader(c.Request.InputStream).ReadToEnd());
                c.Response.StatusCode = status;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return cloud;
    }
}
