using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PixAuthenticationHandler;
using PixConfigSynchronization;
using PrinterInformation;
using PrinterInstaller;
using Windowsspool;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class PrinterSyncTests
{
    // A printer of the cloud's printer list (HAL) with its queue and, for LINUX_64, its driver.
    static string Printer(string id, string signId, bool autoInstall, string driverUrl) =>
        "{\"signId\":\"" + signId + "\",\"name\":\"P" + id + "\",\"type\":\"NETWORK\",\"active\":true,\"autoInstall\":" + autoInstall.ToString().ToLower() +
        ",\"defaultDuplex\":true,\"colorSupport\":true,\"duplexSupport\":true" +
        ",\"ipAddress\":\"127.0.0.1\",\"_links\":{\"self\":{\"href\":\"http://x/printers/" + id + "\"},\"px:network\":{\"href\":\"http://x/networks/n1\"}}," +
        "\"_embedded\":{\"printerModel\":{\"colorSupport\":true,\"duplexSupport\":true},\"queues\":[{\"name\":\"Q" + id + "\",\"active\":true,\"autoInstall\":" + autoInstall.ToString().ToLower() +
        ",\"defaultDuplex\":true,\"_links\":{\"self\":{\"href\":\"http://x/queues/" + id + "\"}}}]," +
        "\"drivers\":[{\"LINUX_64\":[{\"name\":\"Torrario Generic PS\",\"downloadUrl\":\"" + driverUrl + "\",\"driverpath\":\"generic-ps.inf\",\"version\":\"1\"}]}]}}";

    static string List(params string[] printers) => "{\"_embedded\":{\"printers\":[" + string.Join(",", printers) + "]}}";

    /// <summary>
    /// A new directory per test, so no printer cache from an earlier run is read back. The call
    /// also assigns DefaultValues.ConfPath.
    /// </summary>
    static void UseTempConfPath() => Directory.CreateDirectory(DefaultValues.ConfPath = Path.Combine(Path.GetTempPath(), "pc-conf-" + System.Guid.NewGuid().ToString("N")));

    // the stand-in cloud's driver, zipped as the cloud serves it
    static string DriverZip()
    {
        string zip = Path.Combine(Path.GetTempPath(), "pc-drv-" + System.Guid.NewGuid().ToString("N") + ".zip");
        // Resolved from the test binary's directory, four levels up, so it depends on the build
        // output layout.
        ZipFile.CreateFromDirectory(Path.Combine(System.AppContext.BaseDirectory, "../../../../stubs/cloud/downloads/drivers/generic-ps"), zip);
        return zip;
    }

    [Fact]
    public void TheServicesPrinterCacheIsReadBackByTheClientAndTheService()
    {
        UseTempConfPath();
        // S1 gets an address with two ports appended. The check below only needs that text to
        // survive the round trip in ipAddress:printPort:snmpPort form.
        PrinterInfoUtils.SavePrinters(List(Printer("p1", "S1", true, "x").Replace("\"127.0.0.1\"", "\"127.0.0.1:9101:1161\""), Printer("p2", "S2", false, "x")));
        var fromCloud = PrinterInfoUtils.getPrinters().Select(Fields).ToList();

        // Network n1 matches the px:network link of both printers.
        Assert.True(ConfigurationUtils.PrinterInfoUtils.LoadPrintersUI(new List<string> { "n1" }));
        Assert.Equal(new[] { "Qp1:S1", "Qp2:S2" }, ConfigurationUtils.PrinterInfoUtils.getQueues().Select(q => q.name + ":" + q.printer.signId));
        // the service's read-back (at its start, while the cloud is unreachable) has the printers as read from the cloud
        Assert.True(PrinterInfoUtils.LoadPrinters());
        Assert.Equal(fromCloud, PrinterInfoUtils.getPrinters().Select(Fields));
        Assert.Contains("127.0.0.1:9101:1161", fromCloud[0]);
    }

    /// <summary>
    /// The fields the cache round trip must keep, joined so whole lists compare as strings.
    /// </summary>
    static string Fields(PrinterInfo p) => string.Join(" ", p.signId, p.name, p.type, p.ipAddress + ":" + p.printPort + ":" + p.snmpPort,
        p.active, p.autoInstall, p.colorSupport, p.duplexSupport, p.defaultMono, p.defaultDuplex);

    [Fact]
    public void SyncInstallsAutoInstallPrintersAndRemovesUnlistedOnes()
    {
        UseTempConfPath();
        string zip = DriverZip();
        string answer = null;
        var cloud = TestCloud.Start(out int port, (rq, body) =>
        {
            string path = rq.Url.AbsolutePath;
            // Every other path is 404, which is how S4's missing.zip download fails.
            byte[] rsp = path == "/printers" ? Encoding.UTF8.GetBytes(answer) : path == "/good.zip" ? File.ReadAllBytes(zip) : null;
            return (rsp == null ? 404 : 200, rsp);
        });
        string url = "http://127.0.0.1:" + port;
        // S5 is listed but not auto-installed, at an address no other printer uses.
        answer = List(Printer("p1", "S1", true, url + "/good.zip"), Printer("p2", "S2", false, url + "/good.zip"), Printer("p3", "S3", true, url + "/good.zip"),
            Printer("p5", "S5", false, url + "/good.zip").Replace("127.0.0.1", "10.1.2.3"));
        DefaultValues.PrinterURL = url + "/printers";
        DefaultValues.WSNetwork = null;
        PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, "client-at", null);
        try
        {
            Assert.True(ConfigSync.LoadPrinterSetup(false, true, false));
            // Only the autoInstall printers are installed by the sync; S2 and S5 are listed but
            // not installed.
            Assert.Equal(new[] { "S1", "S3" }, PrinterInfoUtils.getInstalledPrinters().Select(p => p.signId).OrderBy(s => s));

            // a queue of the user's own on S5's address moves to S5's IPP port
            Assert.Equal(0, Winspool.AddTCPPort("IP_10.1.2.3", "10.1.2.3", 9100));
            Winspool.AddPrinter(new Winspool.PRINTER_INFO_2W { pPrinterName = "Office", pPortName = "IP_10.1.2.3", pDriverName = "Torrario Generic PS", pPrintProcessor = "winprint" });
            WindowsMigrate.doMigrate(new List<PrinterDetails> { new PrinterDetails(PrinterInfoUtils.getPrinters().Find(p => p.signId == "S5"), true) }, true);
            Assert.False(Winspool.isPrinterInstalled("Office"));
            Assert.Contains("S5", PrinterInfoUtils.getInstalledPrinters().Select(p => p.signId));

            // S3 is no longer listed, S4's driver download fails
            answer = List(Printer("p1", "S1", true, url + "/good.zip"), Printer("p4", "S4", true, url + "/missing.zip"));
            Assert.True(ConfigSync.LoadPrinterSetup(false, true, false));
            // S3 is removed because it is no longer listed, and S4 is absent because its driver
            // download failed. The sync still returns true.
            Assert.Equal(new[] { "S1" }, PrinterInfoUtils.getInstalledPrinters().Select(p => p.signId));
        }
        finally
        {
            cloud.Stop();
        }
    }

    [Fact]
    public void APrinterInstalledHereIsMarkedInTheCacheAndListedToTheUIs()
    {
        byte[] zip = File.ReadAllBytes(DriverZip());
        ServiceStartTests.Run("alice", (client, _) =>
        {
            string url = null;
            // Every path but /printers gets the driver zip. url is captured by the lambda and set
            // before any request is made.
            var cloud = TestCloud.Start(out int port, (rq, body) => (200, rq.Url.AbsolutePath == "/printers" ?
                Encoding.UTF8.GetBytes(List(Printer("p7", "S7", true, url + "/good.zip"), Printer("p8", "S8", false, url + "/good.zip"))) : zip));
            url = "http://127.0.0.1:" + port;
            DefaultValues.PrinterURL = url + "/printers";
            DefaultValues.WSNetwork = null;
            PixAuthHandler.SetAT(PixAuthHandler.Auth.AuthClient, "client-at", null);
            try
            {
                // the sync auto-installs S7
                Assert.True(ConfigSync.LoadPrinterSetup(false, true, false));
                // BelneZa's page leaves out the queues its printer cache marks installed
                Assert.True(ConfigurationUtils.PrinterInfoUtils.LoadPrintersUI(new List<string> { "n1" }));
                // The status comes from which printers the cache marks as installed.
                Assert.Equal(new[] { "S7:INSTALLED", "S8:NOT_INSTALLED" }, ConfigurationUtils.PrinterInfoUtils.getQueues().Select(q => q.printer.signId + ":" + q.status));
                // WindowsUI's page leaves out the printers the service lists installed
                client.SendMessage((int)UICommunication.UIComm.UItasks.GetInstalledPrintersReq, null);
                var installed = Newtonsoft.Json.JsonConvert.DeserializeObject<PrinterInfo[]>(BelneZaRequestsTests.ReadUntil(client, UICommunication.UIComm.UItasks.GetInstalledPrintersRsp));
                Assert.Equal("S7", Assert.Single(installed).signId);
            }
            finally
            {
                cloud.Stop();
            }
        });
    }
}
