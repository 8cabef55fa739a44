using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using InstallerUtils;
using PrinterInformation;
using Spooler;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class PrintPathTests
{
    [Fact]
    public void AStoredJobIsDecryptedAndSentToItsPrinterPort()
    {
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        int port = ((IPEndPoint)printer.LocalEndpoint).Port;
        // The printer's printPort is this listener, so the spooler's raw output arrives in the
        // test.
        PrinterInfoUtils.StorePrinters("[{\"signId\":\"T" + port + "\",\"type\":\"NETWORK\",\"ipAddress\":\"127.0.0.1\",\"printPort\":" + port + "}]");

        DefaultValues.TenantID = "tenant-print";
        byte[] document = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\nshowpage\n");
        string file = Path.Combine(Path.GetTempPath(), "pc-job-" + port + ".ipps");
        using (FileStream fs = new FileStream(file, FileMode.Create))
        {
            // Close is called before the FileStream is disposed, so the encrypting stream has
            // finished writing.
            Stream enc = Crypt.AES_PrepareEncrypt(fs, DefaultValues.TenantID);
            enc.Write(document, 0, document.Length);
            enc.Close();
        }
        // The stored file differs from the document, so a byte-for-byte match at the printer shows
        // the spooler decrypted it.
        Assert.NotEqual(document, File.ReadAllBytes(file));

        var done = new ManualResetEventSlim();
        // Starts at a state other than JobDone, so the check passes only if the event reports
        // JobDone.
        spoolJobState state = spoolJobState.PrinterError;
        var spool = new Spool();
        spool.SpoolerEvt += (s, e) => { state = e.GetState; done.Set(); };
        spool.Start();
        try
        {
            spool.PrintJob("job-1", file, "T" + port, new JobInformation.JobInfo { jobName = "report.ps", pageCount = 2, printJobSize = document.Length });
            using (TcpClient c = printer.AcceptTcpClient())
            using (var received = new MemoryStream())
            {
                // CopyTo reads until the spooler closes the connection.
                c.GetStream().CopyTo(received);
                Assert.Equal(document, received.ToArray());
            }
            Assert.True(done.Wait(10000));
            Assert.Equal(spoolJobState.JobDone, state);
            // the UI's list of the spooler's jobs ("See what's printing") shows it done
            SpoolerInformation.spoolInfo row = Assert.Single(spool.getJobsForUI());
            Assert.Equal(("report.ps", 2, (long)document.Length, SpoolerInformation.spoolState.done), (row.jobName, row.pages, row.size, row.state));
            // a job for a printer the service doesn't know ends in the list as a printer error
            done.Reset();
            // No printer with this sign id is in the cache, and no job information is passed.
            spool.PrintJob("job-2", file, "unknown");
            Assert.True(done.Wait(10000));
            // The second job is the second row; the finished first job stays in the list.
            Assert.Equal(SpoolerInformation.spoolState.printerError, spool.getJobsForUI()[1].state);
        }
        finally
        {
            spool.Stop();
            printer.Stop();
        }
    }
}
