using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CompCommunication;
using ConfigurationUtils;
using Newtonsoft.Json;
using NotifyPrinting;
using PixAuthenticationHandler;
using PixRegistryAccess;
using PrinterInformation;
using ServerCommunication;
using UserInformation;
using Windowsspool;
using Xunit;
using ZalneRen;
using T = UICommunication.UIComm.UItasks;

// The service signed in through its sign-in callback, its workers talking to this cloud: printers N1 and N2 (raw
// TCP listeners here; N1 takes PDF, N2 has a queue installed) and the print-anywhere printer F1. The service's
// config sync starts once a process (its event queue is static), so all its jobs share this one start.
public sealed class SignedInService : IDisposable
{
    internal const string User = "dave";
    internal readonly TcpListener N1 = new TcpListener(IPAddress.Loopback, 0), N2 = new TcpListener(IPAddress.Loopback, 0);
    internal readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();   // method, path and query, body
    internal readonly ConcurrentQueue<string> Tasks = new ConcurrentQueue<string>();
    internal readonly ConcurrentDictionary<string, string> Jobs = new ConcurrentDictionary<string, string>();   // job name -> its URL
    /// <summary>
    /// Set by the cloud on every poll. Tests reset one and wait on it to line up with the workers'
    /// cycle.
    /// </summary>
    internal readonly ManualResetEventSlim PrintersPolled = new ManualResetEventSlim(), TasksPolled = new ManualResetEventSlim();
    internal readonly string Cloud;   // the tenant's API
    readonly BlockingCollection<(int, byte[])> fromService = new BlockingCollection<(int, byte[])>();
    readonly HttpListener cloud;
    readonly CompCommClient ui;
    /// <summary>
    /// Captured by field initializers before the constructor changes them; Dispose puts them back.
    /// </summary>
    readonly string[] urls = { DefaultValues.ServerURL, DefaultValues.TokenURL, DefaultValues.ClientAuthURL, DefaultValues.UpgradeURL };
    readonly int serverPort = DefaultValues.ServerPort, authPort = DefaultValues.authPort;
    int jobCount;

    public SignedInService()
    {
        N1.Start();
        N2.Start();
        string tenant = null, printers = null;
        cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            // tenant is null until sign-in completes, and concatenating null gives an empty
            // segment.
            string path = rq.Url.AbsolutePath, c = "http://127.0.0.1:" + rq.Url.Port + "/v1/tenants/" + tenant;
            Requests.Enqueue(rq.HttpMethod + " " + rq.Url.PathAndQuery + " " + body);
            string answer = "{}";
            if (path.StartsWith("/oauth/"))
            {
                // A refresh grant gets back the token it sent. A code grant has no refresh_token
                // (the group is then empty), so it gets rt-dave. The client endpoint always gives
                // rt-client.
                string rt = Regex.Match(body, "refresh_token=([^&]*)").Groups[1].Value;
                answer = "{\"access_token\":\"at\",\"expires_in\":3600,\"refresh_token\":\"" + (path == "/oauth/client" ? "rt-client" : rt == "" ? "rt-" + User : rt) + "\"}";
            }
            else if (path.Contains("/workstations"))
                answer = "{\"onTenantNetwork\":true,\"_links\":{\"self\":{\"href\":\"" + c + "/workstations/ws-1\"}}}";
            else if (path.EndsWith("/internal/tasks"))
            {
                TasksPolled.Set();
                // Each poll hands out at most one queued task; otherwise it answers an empty list.
                answer = Tasks.TryDequeue(out string task) ? "[" + task + "]" : "[]";
            }
            else if (path.EndsWith("/printjobs"))
            {
                // Interlocked because requests may be handled concurrently. Job URLs run 1, 2, and
                // so on, and a later job with the same name replaces the earlier entry.
                string job = c + "/printjobs/" + Interlocked.Increment(ref jobCount);
                Jobs[(string)Newtonsoft.Json.Linq.JObject.Parse(body)["jobName"]] = job;
                answer = "{\"_links\":{\"self\":{\"href\":\"" + job + "\"},\"px:trackingdata\":{\"href\":\"" + job + "/trackingdata\"}}}";
            }
            else if (path.EndsWith("/printers"))
            {
                PrintersPolled.Set();
                // {C} is filled in per request, since the tenant is known only after sign-in.
                answer = printers.Replace("{C}", c);
            }
            else if (path == "/v1/tenants/" + tenant)
                answer = "{\"name\":\"Test\",\"clientTaskPollTimeInterval\":300,\"clientConfigSyncInterval\":600000,\"clientVersionCheckInterval\":3600000," +
                    "\"_links\":{\"px:printers\":{\"href\":\"" + c + "/printers\"},\"px:workstations\":{\"href\":\"" + c + "/workstations\"},\"px:printjobs\":{\"href\":\"" + c + "/printjobs\"}}," +
                    "\"_embedded\":{\"productsAndFeatures\":{\"features\":{\"PRINT_LATER\":{\"enabled\":true}},\"products\":{}}}}";
            // Workstation registration is answered 201; every other path gets 200, unknown ones
            // with an empty object.
            return (path.EndsWith("/workstations") ? 201 : 200, Encoding.UTF8.GetBytes(answer));
        });
        // N1 takes PDF, N2 lists no PDLs, and F1 is a FREEDOM printer with no address.
        printers = "{\"_embedded\":{\"printers\":[" + Printer("N1", "Hall", "NETWORK", N1, "\"PDF\"") + "," + Printer("N2", "Desk", "NETWORK", N2, "") + "," + Printer("F1", "Anywhere", "FREEDOM", null, "") + "]}}";
        string root = "http://127.0.0.1:" + port;
        DefaultValues.ServerURL = root + "/v1/tenants/{1}";
        DefaultValues.TokenURL = root + "/oauth/token";
        DefaultValues.ClientAuthURL = root + "/oauth/client";
        DefaultValues.UpgradeURL = root + "/tenants/{0}/clients/{1}";
        DefaultValues.taskManagementPort = CompCommTests.FreePort();
        // Empties the printer cache so printers from earlier tests do not carry over.
        PrinterInformation.PrinterInfoUtils.StorePrinters("[]");
        try
        {
            ui = ServiceStartTests.Start(User, out tenant, "{\"Printers\":\"" + root + "/v1/tenants/{T}/printers\",\"WS\":\"" + root + "/v1/tenants/{T}/workstations\"," +
                "\"Jobs\":\"" + root + "/v1/tenants/{T}/printjobs\",\"enablePrintLater\":true,\"clientTaskPollTimeInterval\":300,\"clientConfigSyncInterval\":600000,\"clientVersionCheckInterval\":3600000}");
            Cloud = root + "/v1/tenants/" + tenant;
            // Moves every message from the service into fromService. The loop ends when Read
            // returns false or throws NullReferenceException, and as a background thread it never
            // keeps the process alive.
            new Thread(() => { try { while (ui.Read(out int cmd, out byte[] data)) fromService.Add((cmd, data)); } catch (NullReferenceException) { } }) { IsBackground = true }.Start();
            RegistryKey cv = Registry.LocalMachine.CreateSubKey(DefaultValues.RegCurrPath);
            cv.SetValue("gsDLL", "/usr/bin/gs");
            cv.Close();

            // BelneZa tells the service its sign-in page's state (the HideUIAfterInstall round trip shows it was read), the
            // cloud's sign-in page sends the browser to the callback with that state and a code
            Send(T.LoginResp, "s-1");
            Send(T.HideUIAfterInstall, "");
            FromService(T.HideUIAfterInstall);
            using (var http = new HttpClient())
                Assert.Equal(HttpStatusCode.OK, http.GetAsync("http://127.0.0.1:" + DefaultValues.IppPrintPort + "/oauth/authorize?code=c%2B1&state=s-1").Result.StatusCode);
            FromService(T.LoginContinue);
            // the workers poll their tasks and get the printers
            Assert.True(TasksPolled.Wait(30000) && PrintersPolled.Wait(30000));
            // N2's queue points at the service's IPP URL for N2; Dispose deletes it.
            Winspool.AddPrinter(new Winspool.PRINTER_INFO_2W { pPrinterName = "N2 Desk", pPortName = "http://127.0.0.1:" + DefaultValues.IppPrintPort + "/ipp/N2", pDriverName = "Generic / Text Only", pPrintProcessor = "winprint" });
        }
        catch
        {
            // No caller holds a half-built fixture, so its partial state is cleaned up before the
            // exception is rethrown.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// A null port leaves out ipAddress. The self link uses the lower-cased sign id, so Cloud +
    /// "/printers/n1" names N1.
    /// </summary>
    static string Printer(string signId, string name, string type, TcpListener port, string pdls) =>
        "{\"signId\":\"" + signId + "\",\"name\":\"" + name + "\",\"type\":\"" + type + "\",\"active\":true,\"pdls\":[" + pdls + "]" +
        (port == null ? "" : ",\"ipAddress\":\"127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "\"") + ",\"_links\":{\"self\":{\"href\":\"{C}/printers/" + signId.ToLower() + "\"}}}";

    /// <summary>
    /// A string is sent as is, so "" sends no bytes; anything else is sent as JSON.
    /// </summary>
    internal void Send(T task, object data) => ui.SendMessage((int)task, Encoding.UTF8.GetBytes(data as string ?? JsonConvert.SerializeObject(data)));

    // The next message of this kind the service sends the UI (the others are passed over).
    internal string FromService(T task)
    {
        (int cmd, byte[] data) m;
        // Messages of other kinds are consumed and dropped. Each one must arrive within 30 s.
        do { Assert.True(fromService.TryTake(out m, 30000), "no " + task); } while (m.cmd != (int)task);
        return m.data == null ? null : Encoding.UTF8.GetString(m.data);
    }

    // An IPP Print-Job for the printer with this sign id, to the service's web server.
    internal static Task<HttpResponseMessage> Print(string signId, string jobName, string document)
    {
        // Request id 1 and no document-format attribute.
        MemoryStream m = IppTests.Request(0x02, 1);
        IppTests.Attr(m, 0x42, "job-name", IppTests.A(jobName));
        m.WriteByte(0x03);
        m.Write(IppTests.A(document));
        var content = new ByteArrayContent(m.ToArray());
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/ipp");
        return new HttpClient().PostAsync("http://127.0.0.1:" + DefaultValues.IppPrintPort + "/ipp/" + signId, content);
    }

    // The bytes of the next job sent to this printer.
    internal static string Received(TcpListener printer)
    {
        // Each job is one connection. The printer side reads until the service closes it.
        Task<TcpClient> accept = printer.AcceptTcpClientAsync();
        Assert.True(accept.Wait(30000), "nothing printed");
        using (TcpClient c = accept.Result)
        using (var m = new MemoryStream())
        {
            c.GetStream().CopyTo(m);
            return Encoding.ASCII.GetString(m.ToArray());
        }
    }

    public void Dispose()
    {
        ServiceStartTests.Stop(ui);
        // Deleted whether or not a test installed them.
        foreach (string queue in new[] { "N1", "N2", "N2 Desk" })
            Winspool.DeletePrinter(queue);
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthUser, string.Empty, User);
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, string.Empty, null);
        PixAuthHandler.SetRT(PixAuthHandler.Auth.AuthClient, string.Empty, null);
        DefaultValues.setWSAndNetworkinRegistry(string.Empty, string.Empty);
        (DefaultValues.ServerURL, DefaultValues.TokenURL, DefaultValues.ClientAuthURL, DefaultValues.UpgradeURL) = (urls[0], urls[1], urls[2], urls[3]);
        (DefaultValues.ServerPort, DefaultValues.authPort) = (serverPort, authPort);
        cloud.Stop();
        N1.Stop();
        N2.Stop();
    }
}

/// <summary>
/// One SignedInService is shared by every test here, and test order is not fixed, so each test sets
/// its own user info first.
/// </summary>
[Collection("service state")]
public class SignedInServiceTests : IClassFixture<SignedInService>
{
    const string PostScript = "%!PS-Adobe-3.0\n/Helvetica findfont 12 scalefont setfont 72 720 moveto (Hello) show showpage\n";
    readonly SignedInService s;

    public SignedInServiceTests(SignedInService service) => s = service;

    [Fact]
    public void SignInExchangesTheCodeStoresTheUsersTokenRegistersTheWorkstationAndStartsTheWorkers()
    {
        // the code the callback got (c+1) goes to the token endpoint form-encoded
        Assert.Contains(s.Requests, r => r.StartsWith("POST /oauth/token grant_type=authorization_code&code=c%2B1&"));
        Assert.Equal("rt-" + SignedInService.User, PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthUser, SignedInService.User));
        Assert.EndsWith("/workstations/ws-1", DefaultValues.getWSinRegistry());
        Assert.Equal("rt-client", PixAuthHandler.GetRT(PixAuthHandler.Auth.AuthClient, null));
        Assert.Contains(s.Requests, r => r.StartsWith("GET " + new Uri(s.Cloud).AbsolutePath + "/internal/tasks?workstation=ws-1 "));
    }

    [Fact]
    public void AnIppPrintJobIsStoredAndItsBytesReachThePrintersPort()
    {
        // With printLater false, the job goes straight to the printer.
        UserInfoUtil.setUserInfo(SignedInService.User, new UserInfo { printLater = false });
        HttpResponseMessage rsp = SignedInService.Print("N1", "plain.ps", PostScript).Result;
        Assert.Equal(HttpStatusCode.OK, rsp.StatusCode);
        Assert.Equal("application/ipp", rsp.Content.Headers.ContentType.MediaType);
        Assert.Equal(PostScript, SignedInService.Received(s.N1));
        Assert.True(s.Jobs.ContainsKey("plain.ps"));
    }

    [Fact]
    public void ThePrintMethodAnswerPrintsAJobNowOrHoldsIt()
    {
        // askEveryPrint makes the service ask the UI how to print each job.
        UserInfoUtil.setUserInfo(SignedInService.User, new UserInfo { printLater = false, askEveryPrint = true });
        foreach (bool later in new[] { false, true })
        {
            // The HTTP answer arrives only after the UI replies, so the request is started before
            // waiting for the question.
            Task<HttpResponseMessage> rsp = SignedInService.Print("N2", later ? "later.ps" : "now.ps", PostScript);
            var ask = JsonConvert.DeserializeObject<printLaterReq>(s.FromService(T.AskForPrintMethod));
            Assert.Equal(later ? "later.ps" : "now.ps", ask.jobName);
            s.Send(T.printLaterAnswer, new printLaterRsp { sess = ask.sess, printLater = later });
            Assert.Equal(HttpStatusCode.OK, rsp.Result.StatusCode);
        }
        // Only the job printed now reaches N2's port.
        Assert.Equal(PostScript, SignedInService.Received(s.N2));
        // the UI's list of the service's jobs shows it held, once the job manager has it
        Assert.True(SpinWait.SpinUntil(() => s.Jobs.ContainsKey("later.ps"), 10000));
        Thread.Sleep(500);   // it is added to the list after it is sent to the cloud
        s.Send(T.jobManagerJobStatus, "");
        var held = JsonConvert.DeserializeObject<JobInformation.JobDataForUI[]>(s.FromService(T.UpdateJobManagerJobList)).Single(j => j.jobinfo.jobName == "later.ps");
        Assert.Equal((JobInformation.ModeType.LATER, JobInformation.JobState.AWAIT_PRINT), (held.jobinfo.mode, held.jobinfo.jobState));
    }

    [Fact]
    public void APrintAnywhereJobBecomesPdfAndIsReleasedToAPrinterAndOfflineGoesToTheChosenOne()
    {
        UserInfoUtil.setUserInfo(SignedInService.User, new UserInfo { printLater = false });
        Assert.Equal(HttpStatusCode.OK, SignedInService.Print("F1", "anywhere.ps", PostScript).Result.StatusCode);
        Assert.True(SpinWait.SpinUntil(() => s.Jobs.ContainsKey("anywhere.ps"), 10000));
        // the cloud's task releases the held job to N1
        s.Tasks.Enqueue(JsonConvert.SerializeObject(new { taskId = "t-release", command = "RELEASE_PRINT_JOB",
            args = JsonConvert.SerializeObject(new { printJobId = s.Jobs["anywhere.ps"], printerId = s.Cloud + "/printers/n1" }) }));
        Assert.StartsWith("%PDF-", SignedInService.Received(s.N1));

        // offline (just after a printer sync, so that none runs meanwhile): the user picks N2 for the job
        FieldInfo online = typeof(ServerComm).GetField("isServerRunning", BindingFlags.NonPublic | BindingFlags.Static);
        s.PrintersPolled.Reset();
        Assert.True(s.PrintersPolled.Wait(30000));
        online.SetValue(null, false);
        try
        {
            Task<HttpResponseMessage> rsp = SignedInService.Print("F1", "offline.ps", PostScript);
            var ask = JsonConvert.DeserializeObject<directPrintAtOfflinePrintAnywhereReq>(s.FromService(T.AskForDirectPrintAtOfflinePrintAnywhere));
            Assert.Equal(("offline.ps", "Anywhere"), (ask.jobName, ask.currentQueueName));
            // The answer carries the resource id of N2's compatible queue.
            s.Send(T.directPrintAtOfflinePrintAnywhereAnswer, new directPrintAtOfflinePrintAnywhereRsp { sess = ask.sess, selectedResID = ask.compatibleQueues.Single(q => q.signID == "N2").queueResID });
            Assert.Equal(HttpStatusCode.OK, rsp.Result.StatusCode);
            Assert.Equal(PostScript, SignedInService.Received(s.N2));
        }
        finally
        {
            // Restored even on failure, so the shared service sees the cloud again.
            online.SetValue(null, true);
        }
    }
}
