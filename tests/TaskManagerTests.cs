using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using PixAuthenticationHandler;
using TaskManagement;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class TaskManagerTests
{
    [Fact]
    public void PolledTasksAreParsedAndBadOnesReportedFailedWithTheirErrorCode()
    {
        // the cloud's task list: first one it can't parse (a task without args), then tasks with empty, bad and good args
        var answers = new Queue<string>(new[] {
            "[{\"taskId\":\"t0\",\"command\":\"GET_DIAGNOSTICS\"}]",
            "[{\"taskId\":\"t1\",\"command\":\"RELEASE_PRINT_JOB\",\"args\":\"\"}," +
            "{\"taskId\":\"t2\",\"command\":\"DELETE_PRINT_JOB\",\"args\":\"{}\"}," +
            "{\"taskId\":\"t3\",\"command\":\"NO_SUCH_TASK\",\"args\":\"{}\"}," +
            "{\"taskId\":\"t4\",\"command\":\"GET_DIAGNOSTICS\",\"args\":\"{}\"}]" });
        var posts = new BlockingCollection<KeyValuePair<string, string>>();
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            string path = rq.Url.AbsolutePath;
            if (rq.HttpMethod == "POST")
                posts.Add(new KeyValuePair<string, string>(path.Substring(path.LastIndexOf("/internal/")), body));
            return (200, Encoding.UTF8.GetBytes(rq.HttpMethod == "GET" && path.EndsWith("/internal/tasks") ? (answers.Count > 0 ? answers.Dequeue() : "[]") : ""));
        });

        string serverURL = DefaultValues.ServerURL;
        int serverPort = DefaultValues.ServerPort, retry = DefaultValues.taskManagerRetry;
        DefaultValues.ServerURL = "http://127.0.0.1:{0}/v1/tenants/{1}";
        DefaultValues.ServerPort = port;
        DefaultValues.taskManagerRetry = 300;
        DefaultValues.taskManagementPort = CompCommTests.FreePort();
        DefaultValues.WSId = "http://127.0.0.1/v1/tenants/t/workstations/ws-1";
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, "client-at", null);
        var tm = new TaskManager(null, null, null, null, null, null, null, null, null);
        tm.Start();
        try
        {
            var got = new Dictionary<string, string>();
            while (got.Count < 5)
            {
                Assert.True(posts.TryTake(out KeyValuePair<string, string> post, 10000));
                got[post.Key] = post.Value;
            }
            Assert.Contains("\"errorCode\":\"UNKNOWN_PARAMETERS\"", got["/internal/error/reportErrorResponse"]);
            Assert.Contains("\"errorCode\":\"UNKNOWN_PARAMETERS\"", got["/internal/tasks/t1/failed"]);
            Assert.Contains("\"errorCode\":\"EXCEPTION\"", got["/internal/tasks/t2/failed"]);
            Assert.Contains("\"errorCode\":\"UNKNOWN_TASK\"", got["/internal/tasks/t3/failed"]);
            Assert.Contains("\"tasksPolled\":", got["/internal/tasks/t4/completed"]);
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
}
