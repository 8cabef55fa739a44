using System.Collections.Concurrent;
using System.Collections.Generic;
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

[Collection("service state")]
public class JobManagerTests
{
    [Fact]
    public void AJobTheCloudRefusesIsDeletedAndAPrintLaterJobWhileOfflineIsKept()
    {
        var posts = new BlockingCollection<string>();
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            posts.Add(rq.HttpMethod + " " + rq.Url.AbsolutePath);
            return (403, null);
        });

        string jobPath = DefaultValues.JobPath, jobURL = DefaultValues.JobURL;
        DefaultValues.JobPath = Directory.CreateTempSubdirectory("pc-jobs-").FullName;
        DefaultValues.JobURL = "http://127.0.0.1:" + port + "/v1/tenants/t/printjobs";
        PrinterInfoUtils.StorePrinters("[{\"signId\":\"J" + port + "\",\"name\":\"Hall\",\"type\":\"NETWORK\",\"ipAddress\":\"127.0.0.1\",\"printPort\":9100}]");
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthUser, "user-at", "jobs-user");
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
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(job + ".json") && !File.Exists(job + ".ipps"), 5000));

            // the service has found the cloud down: a print-later job is stored here and kept
            online.SetValue(null, false);
            job = Path.Combine(DefaultValues.JobPath, "later");
            File.WriteAllText(job + ".ipps", "data");
            jm.AddJob("J" + port, job + ".ipps", job + ".json", new JobInformation.JobInfo { jobName = "b.ps", tenantUserId = "jobs-user" });
            Assert.True(notices.TryTake(out notice, 5000));
            Assert.Equal((UIComm.UItasks.NotifyPrintStored, "jobs-user", "b.ps"), notice);
            Assert.True(SpinWait.SpinUntil(() => jm.getJobsForUI().Count > 0, 5000));
            Assert.Equal(("b.ps", JobInformation.JobServerState.JOBCREATE_PENDING), (Assert.Single(jm.getJobsForUI()).jobinfo.jobName, jm.getJobsForUI()[0].serverState));
            Assert.True(File.Exists(job + ".ipps"));
        }
        finally
        {
            jm.Stop();
            cloud.Stop();
            online.SetValue(null, true);
            PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthUser, string.Empty, "jobs-user");
            DefaultValues.JobPath = jobPath;
            DefaultValues.JobURL = jobURL;
        }
    }

    [Fact]
    public void AReprintOfAReleasedPdfJobTakesOverThatJobAlone()
    {
        string jobPath = DefaultValues.JobPath;
        DefaultValues.JobPath = Directory.CreateTempSubdirectory("pc-jobs-").FullName;
        PrinterInfoUtils.StorePrinters("[{\"signId\":\"R1\",\"name\":\"Hall\",\"type\":\"NETWORK\",\"ipAddress\":\"127.0.0.1\",\"printPort\":9100}]");
        // a held job on disk: once it is listed, the start-up reload (which empties every list) is done
        JobInformation.JobInfoUtils.WriteJobData(new JobInformation.JobData { JobID = "p0", JobTrkID = "t0", PrinterSignID = "R1",
            JSONfilename = Path.Combine(DefaultValues.JobPath, "held.json"), jobLocation = "held.ipps", jobinfo = new JobInformation.JobInfo { mode = JobInformation.ModeType.LATER } });
        var jm = new JobManager(new Spooler.Spool());
        var pdfJobs = (List<JobInformation.JobData>)typeof(JobManager).GetField("PDFJobs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(jm);
        jm.Start();
        try
        {
            Assert.True(SpinWait.SpinUntil(() => jm.getJobsForUI().Count == 1, 5000));
            // two released PDF jobs; the viewer's print of the second comes back as a job named like it
            pdfJobs.Add(new JobInformation.JobData { JobID = "p1", jobLocation = Path.Combine(DefaultValues.JobPath, "first.ipps") });
            pdfJobs.Add(new JobInformation.JobData { JobID = "p2", jobLocation = Path.Combine(DefaultValues.JobPath, "Report.ipps"), jobinfo = new JobInformation.JobInfo() });
            string job = Path.Combine(DefaultValues.JobPath, "reprint");
            File.WriteAllText(job + ".ipps", "data");
            jm.AddJob("R1", job + ".ipps", job + ".json", new JobInformation.JobInfo { jobName = "Report.pdf", tenantUserId = "jobs-user" });
            Assert.True(SpinWait.SpinUntil(() => { lock (pdfJobs) return pdfJobs.Count == 1; }, 5000));
            Assert.Equal("p1", pdfJobs[0].JobID);
        }
        finally
        {
            jm.Stop();
            DefaultValues.JobPath = jobPath;
        }
    }
}
