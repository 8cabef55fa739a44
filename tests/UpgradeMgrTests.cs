using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using UpgradeManager;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class UpgradeMgrTests
{
    [Fact]
    public void TheUpgradeCheckDownloadsTheClientZipAndRefusesOneWhoseMd5IsWrong()
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the stream usable after disposing the archive, which writes the zip's
        // closing records.
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true)) z.CreateEntry("BelneZaWindows/");
        var gets = new BlockingCollection<string>();
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            gets.Add(rq.Url.AbsolutePath);
            // MD5 "00" can never match a real 32-digit hash, so the downloaded zip must be
            // refused.
            return (200, rq.Url.AbsolutePath.EndsWith(".json") ? Encoding.UTF8.GetBytes("{\"version\":\"999.0.0\",\"md5Zip\":\"00\"}") : zip.ToArray());
        });
        string upgradeURL = DefaultValues.UpgradeURL, logPath = DefaultValues.LogPath;
        DefaultValues.UpgradeURL = "http://127.0.0.1:" + port + "/tenants/{0}/clients/{1}";
        // The client zip is downloaded into this log folder, so a fresh one keeps the final byte
        // check unambiguous.
        DefaultValues.LogPath = Directory.CreateTempSubdirectory("pc-logs-").FullName;
        DefaultValues.TenantID = "tenant-up";
        bool restarted = false;
        var mgr = new UpgradeMgr(version => restarted = true);
        try
        {
            // the task TEST_FOR_NEW_SW and the hourly timer start a check this way
            mgr.TimeEvent(null, null);
            Assert.True(gets.TryTake(out string path, 30000));
            Assert.Equal("/tenants/tenant-up/clients/WindowsClientVersion.json", path);
            Assert.True(gets.TryTake(out path, 10000));
            Assert.Equal("/tenants/tenant-up/clients/Windows_999.0.0/BelneZaWindows.zip", path);
            // This reads the private field by name to wait for the check to end, so it breaks if
            // the field is renamed.
            FieldInfo running = typeof(UpgradeMgr).GetField("running", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(SpinWait.SpinUntil(() => !(bool)running.GetValue(mgr), 10000));
            // A refused zip never triggers the restart callback, but the download stays in
            // LogPath.
            Assert.False(restarted);
            Assert.Equal(zip.ToArray(), File.ReadAllBytes(Path.Combine(DefaultValues.LogPath, "BelneZaWindows.zip")));
        }
        finally
        {
            cloud.Stop();
            DefaultValues.UpgradeURL = upgradeURL;
            DefaultValues.LogPath = logPath;
        }
    }
}
