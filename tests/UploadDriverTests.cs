using System.Collections.Concurrent;
using System.IO;
using System.Text;
using PixAuthenticationHandler;
using UploadDrivers;
using Windowsspool;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class UploadDriverTests
{
    [Fact]
    public void DriverUploadSendsTheInstalledDriverTheCloudLacks()
    {
        // a queue of the spooler stand-in with a driver installed from its INF
        string dir = Directory.CreateTempSubdirectory("pc-drv-").FullName, inf = Path.Combine(dir, "generic-ps.inf");
        // The path climbs from the test output folder to the repository's stubs, so it depends on
        // how deep the build output sits.
        File.Copy(Path.Combine(System.AppContext.BaseDirectory, "../../../../stubs/cloud/downloads/drivers/generic-ps/generic-ps.inf"), inf);
        Winspool.InstallPrinterDriverFromInfAPI(inf, "Torrario Generic PS", true, 30, true);
        // The port name must match pPortName of the printer added next.
        Winspool.AddTCPPort("IP_127.0.0.9", "127.0.0.9", 9100);
        Winspool.AddPrinter(new Winspool.PRINTER_INFO_2W { pPrinterName = "Upload", pPortName = "IP_127.0.0.9", pDriverName = "Torrario Generic PS", pPrintProcessor = "winprint" });

        var posts = new BlockingCollection<(string, string)>();
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            // Requests are recorded in arrival order, so the asserts check that the advertise call
            // comes before the upload.
            posts.Add((rq.Url.AbsolutePath, body));
            // the cloud lacks every driver it is told of
            return (200, Encoding.UTF8.GetBytes(rq.Url.AbsolutePath.EndsWith("/advertiseDrivers") ? body : "{}"));
        });
        string serverURL = DefaultValues.ServerURL, uploadURL = DefaultValues.PrinterDrvUploadURL;
        int serverPort = DefaultValues.ServerPort;
        DefaultValues.ServerURL = "http://127.0.0.1:{0}/v1/tenants/{1}";
        DefaultValues.ServerPort = port;
        DefaultValues.TenantID = "t";
        // The upload URL is absolute rather than built from the ServerURL template, so it is set
        // separately.
        DefaultValues.PrinterDrvUploadURL = "http://127.0.0.1:" + port + "/v1/tenants/t/printerdrivers";
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, "client-at", null);
        try
        {
            new UploadDriver().getUploadDrivers();
            Assert.True(posts.TryTake(out var post, 10000));
            Assert.Equal("/v1/tenants/t/internal/printerinfo/advertiseDrivers", post.Item1);
            // driverPath carries only the INF file name, not its folder.
            Assert.Contains("\"driverPath\":\"generic-ps.inf\"", post.Item2);
            Assert.True(posts.TryTake(out post, 10000));
            Assert.Equal("/v1/tenants/t/printerdrivers", post.Item1);
            // the multipart upload: the driver folder zipped, with its INF
            Assert.Contains("name=\"sha256\"", post.Item2);
            Assert.Contains("generic-ps.inf", post.Item2);
        }
        finally
        {
            cloud.Stop();
            Winspool.DeletePrinter("Upload");
            DefaultValues.ServerURL = serverURL;
            DefaultValues.ServerPort = serverPort;
            DefaultValues.PrinterDrvUploadURL = uploadURL;
        }
    }
}
