using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using JobManagement;
using PixAuthenticationHandler;
using PrinterInformation;
using ServerCommunication;
using UICommunication;
using Xunit;
using ZalneRen;

/// <summary>
/// These tests change static defaults, tokens and the printer cache, so xUnit runs this collection
/// one test at a time.
/// </summary>
[Collection("service state")]
public class JobManagerTests
{
    [Fact]
    public void AJobTheCloudRefusesIsDeletedAndAPrintLaterJobWhileOfflineIsKept()
    {
        var posts = new BlockingCollection<string>();
        // Every request gets 403, so the cloud refuses the job's create POST.
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            posts.Add(rq.HttpMethod + " " + rq.Url.AbsolutePath);
            return (403, null);
        });

        // Saved so that the finally block can restore the statics for later tests.
        string jobPath = DefaultValues.JobPath, jobURL = DefaultValues.JobURL;
        DefaultValues.JobPath = Directory.CreateTempSubdirectory("pc-jobs-").FullName;
        DefaultValues.JobURL = "http://127.0.0.1:" + port + "/v1/tenants/t/printjobs";
        // Putting the port in the sign id keeps this printer distinct from other tests' cache
        // entries.
        PrinterInfoUtils.StorePrinters("[{\"signId\":\"J" + port + "\",\"name\":\"Hall\",\"type\":\"NETWORK\",\"ipAddress\":\"127.0.0.1\",\"printPort\":9100}]");
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthUser, "user-at", "jobs-user");
        // Private static flag read by reflection. Setting it false makes the service act as if the
        // cloud is down.
        FieldInfo online = typeof(ServerComm).GetField("isServerRunning", BindingFlags.NonPublic | BindingFlags.Static);
        var notices = new BlockingCollection<(UIComm.UItasks, string, string)>();
        var jm = new JobManager(new Spooler.Spool());
        jm.JobNotification += (task, user, n) => notices.Add((task, user, n.jobName));
        jm.Start();
        try
        {
            string job = Path.Combine(DefaultValues.JobPath, "refused");
            File.WriteAllText(job + ".ipps", "data");
            jm.AddJob("J" + port, job + ".ipps", job + ".json", new JobInformation.JobInfo { jobName = "a.ps", tenantUserId = "jobs-user", mode = JobInformation.ModeType.NOW });
            Assert.True(notices.TryTake(out var notice, 5000));
            Assert.Equal((UIComm.UItasks.NotifyPrintRefused, "jobs-user", "a.ps"), notice);
            Assert.Equal("POST /v1/tenants/t/printjobs", Assert.Single(posts));
            // For a refused job, both its .json and its .ipps file are removed.
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(job + ".json") && !File.Exists(job + ".ipps"), 5000));

            // the service has found the cloud down: a print-later job is stored here and kept
            online.SetValue(null, false);
            job = Path.Combine(DefaultValues.JobPath, "later");
            File.WriteAllText(job + ".ipps", "data");
            // No mode is given here, unlike the NOW job above.
            jm.AddJob("J" + port, job + ".ipps", job + ".json", new JobInformation.JobInfo { jobName = "b.ps", tenantUserId = "jobs-user" });
            Assert.True(notices.TryTake(out notice, 5000));
            Assert.Equal((UIComm.UItasks.NotifyPrintStored, "jobs-user", "b.ps"), notice);
            Assert.True(SpinWait.SpinUntil(() => jm.getJobsForUI().Count > 0, 5000));
            // JOBCREATE_PENDING: the job has not been created on the cloud yet and waits in the
            // list.
            Assert.Equal(("b.ps", JobInformation.JobServerState.JOBCREATE_PENDING), (Assert.Single(jm.getJobsForUI()).jobinfo.jobName, jm.getJobsForUI()[0].serverState));
            Assert.True(File.Exists(job + ".ipps"));
        }
        finally
        {
            jm.Stop();
            cloud.Stop();
            // Restored even when an assertion fails; otherwise later tests in the collection would
            // see the cloud as down.
            online.SetValue(null, true);
            // An empty token clears the user's token.
            PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthUser, string.Empty, "jobs-user");
            DefaultValues.JobPath = jobPath;
            DefaultValues.JobURL = jobURL;
        }
    }
}
