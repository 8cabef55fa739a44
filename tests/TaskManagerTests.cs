using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using PixAuthenticationHandler;
using ProxyConnection;
using TaskManagement;
using WSProperties;
using Xunit;
using ZalneRen;

/// <summary>
/// All these tests change the static DefaultValues, so sharing one xUnit collection keeps them from
/// running in parallel.
/// </summary>
[Collection("service state")]
public class TaskManagerTests
{
    // A task manager of workstation ws-1 that polls a cloud giving the task lists of answers (then none); job gets what
    // it posts (the path from /internal/ on, the body) once it has polled.
    static void Run(Queue<string> answers, Action<BlockingCollection<KeyValuePair<string, string>>> job)
    {
        // The listener's handler runs on another thread; the blocking collection hands each POST
        // over to the test thread.
        var posts = new BlockingCollection<KeyValuePair<string, string>>();
        var polled = new ManualResetEventSlim();
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            string path = rq.Url.AbsolutePath;
            // Keys are cut from the last "/internal/" on, so they do not depend on the port or
            // tenant prefix. Any request other than a POST counts as a poll.
            if (rq.HttpMethod == "POST")
                posts.Add(new KeyValuePair<string, string>(path.Substring(path.LastIndexOf("/internal/")), body));
            else
                polled.Set();
            // Once the queued answers are used up, every later poll gets "[]". Paths other than
            // the task list get an empty body.
            return (200, Encoding.UTF8.GetBytes(rq.HttpMethod == "GET" && path.EndsWith("/internal/tasks") ? (answers.Count > 0 ? answers.Dequeue() : "[]") : ""));
        });

        // These are put back in finally so later tests in the collection see the values they
        // started with.
        string serverURL = DefaultValues.ServerURL;
        int serverPort = DefaultValues.ServerPort, retry = DefaultValues.taskManagerRetry;
        DefaultValues.ServerURL = "http://127.0.0.1:{0}/v1/tenants/{1}";
        DefaultValues.ServerPort = port;
        DefaultValues.TenantID = "t";
        DefaultValues.taskManagerRetry = 300;
        // Each run uses a free port. The proxy test routes its task to this port.
        DefaultValues.taskManagementPort = CompCommTests.FreePort();
        DefaultValues.WSId = "http://127.0.0.1/v1/tenants/t/workstations/ws-1";
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, "client-at", null);
        var tm = new TaskManager(null, null, null, null, null, null, null, null, null);
        tm.Start();
        try
        {
            // The job starts only after the first poll, so it always acts on a running task
            // manager.
            Assert.True(polled.Wait(10000));
            job(posts);
        }
        finally
        {
            tm.Stop();
            cloud.Stop();
            DefaultValues.ServerURL = serverURL;
            DefaultValues.ServerPort = serverPort;
            DefaultValues.taskManagerRetry = retry;
        }
    }

    static Dictionary<string, string> Take(BlockingCollection<KeyValuePair<string, string>> posts, int count)
    {
        var got = new Dictionary<string, string>();
        // A repeated path overwrites its entry without raising the count, so this waits for that
        // many distinct paths. Each one may take up to 10 s.
        while (got.Count < count)
        {
            Assert.True(posts.TryTake(out KeyValuePair<string, string> post, 10000));
            got[post.Key] = post.Value;
        }
        return got;
    }

    [Fact]
    public void PolledTasksAreParsedAndBadOnesReportedFailedWithTheirErrorCode()
    {
        // the cloud's task list: first one it can't parse (a task without args), then tasks with empty, bad and good args
        Run(new Queue<string>(new[] {
            "[{\"taskId\":\"t0\",\"command\":\"GET_DIAGNOSTICS\"}]",
            "[{\"taskId\":\"t1\",\"command\":\"RELEASE_PRINT_JOB\",\"args\":\"\"}," +
            "{\"taskId\":\"t2\",\"command\":\"DELETE_PRINT_JOB\",\"args\":\"{}\"}," +
            "{\"taskId\":\"t3\",\"command\":\"NO_SUCH_TASK\",\"args\":\"{}\"}," +
            "{\"taskId\":\"t4\",\"command\":\"GET_DIAGNOSTICS\",\"args\":\"{}\"}]" }), posts =>
        {
            // Five distinct posts: one error report for the first list, which has no args, and one
            // result for each of t1 to t4.
            var got = Take(posts, 5);
            Assert.Contains("\"errorCode\":\"UNKNOWN_PARAMETERS\"", got["/internal/error/reportErrorResponse"]);
            Assert.Contains("\"errorCode\":\"UNKNOWN_PARAMETERS\"", got["/internal/tasks/t1/failed"]);
            Assert.Contains("\"errorCode\":\"EXCEPTION\"", got["/internal/tasks/t2/failed"]);
            Assert.Contains("\"errorCode\":\"UNKNOWN_TASK\"", got["/internal/tasks/t3/failed"]);
            Assert.Contains("\"tasksPolled\":", got["/internal/tasks/t4/completed"]);
        });
    }

    [Fact]
    public void ATaskSentThroughTheProxySocketRunsOnTheWorkstationItNames()
    {
        Run(new Queue<string>(), posts =>
        {
            // the cloud's proxy socket (PROXY_START's proxyEndpoint)
            int socketPort = CompCommTests.FreePort();
            var socket = new HttpListener();
            socket.Prefixes.Add("http://127.0.0.1:" + socketPort + "/");
            socket.Start();
            // The accept is pending before startProxy connects. A null subprotocol accepts the
            // socket without one.
            var accepted = System.Threading.Tasks.Task.Run(async () => await (await socket.GetContextAsync()).AcceptWebSocketAsync(null));
            DefaultValues.CurrentSessName = "service";
            var proxy = new Proxy(new WSManager());
            proxy.Start();
            try
            {
                var started = new BlockingCollection<DefaultValues.ErrorCodes>();
                proxy.startProxy("ws://127.0.0.1:" + socketPort + "/proxy/ws-1", "t-start", (id, cc) => { started.Add(cc); return true; });
                Assert.True(started.TryTake(out DefaultValues.ErrorCodes result, 15000));
                Assert.Equal(DefaultValues.ErrorCodes.OK, result);

                // a task for the workstation at 127.0.0.1 on this task manager's port
                string task = "{\"taskId\":\"t9\",\"command\":\"GET_INSTALLED_PRINTERS\",\"args\":\"{}\"}";
                // The task travels base64-encoded. Routing goes by the address and port, which
                // point at this task manager even though the id given is ws-2.
                string message = JsonConvert.SerializeObject(new { payloadId = "p1", payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(task)),
                    proxyRouting = new { workstationId = "ws-2", ipAddresses = new[] { "127.0.0.1" }, port = DefaultValues.taskManagementPort.ToString() } });
                accepted.Result.WebSocket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default).Wait();

                // Two posts are expected: the delivery acknowledgement for p1 and t9's completion.
                var got = Take(posts, 2);
                Assert.True(got.ContainsKey("/internal/proxy/payload/p1/delivered"));
                Assert.StartsWith("[", got["/internal/tasks/t9/completed"]);
            }
            finally
            {
                proxy.Stop();
                socket.Stop();
            }
        });
    }
}
