using System;
using System.IO;
using System.Text;
using CompCommunication;
using ConfigurationUtils;
using DorbeDex;
using Newtonsoft.Json;
using PixRegistryAccess;
using PrinterInformation;
using UICommunication;
using UserInformation;
using Xunit;
using ZalneRen;
using T = UICommunication.UIComm.UItasks;

// BelneZa's requests on the add printers page and from its tray menu, answered by the running service
[Collection("service state")]
public class BelneZaRequestsTests
{
    static void Run(Action<CompCommClient> uiJob)
    {
        string data = Path.Combine(Path.GetTempPath(), "pc-ui-" + Guid.NewGuid().ToString("N"));
        Registry.LocalMachine.DeleteSubKeyTree(DefaultValues.RegPath + "Users", false);
        RegistryKey cv = Registry.LocalMachine.CreateSubKey(DefaultValues.RegCurrPath);
        cv.SetValue("DataDir", data);
        cv.Close();
        DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));
        DorbeDexCore.testPackage(out string tenantId, out string tenantName, true);
        File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "Config.json"), "{\"Printers\":\"https://api.test/v1/tenants/" + tenantId + "/printers\"}");
        File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "CaptionInfo.json"), "{}");
        DefaultValues.pipePort = CompCommTests.FreePort();
        DefaultValues.IppPrintPort = CompCommTests.FreePort();
        DefaultValues.CurrentSessName = "carol";
        DorbeDexCore.StartService();
        try
        {
            var client = new CompCommClient();
            Assert.True(client.Connect("127.0.0.1", DefaultValues.pipePort, 40, 250));
            uiJob(client);
            client.disConnect();
        }
        finally
        {
            DorbeDexCore.StopWorkers();
            for (int i = 0; i < 40; i++, System.Threading.Thread.Sleep(250))
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", DefaultValues.pipePort).Dispose(); } catch (System.Net.Sockets.SocketException) { break; }
            }
        }
    }

    static string ReadUntil(CompCommClient client, T task)
    {
        int cmd; byte[] payload;
        do { Assert.True(client.Read(out cmd, out payload)); } while (cmd != (int)task);
        return payload == null ? null : Encoding.UTF8.GetString(payload);
    }

    [Fact]
    public void AddPrintersPageGetsTheNetworksOfThePrinterCacheAndTheInstallResults()
    {
        DorbeDexCore.InstallationDone = false;
        try
        {
            Run(client =>
            {
                // the workstation's network (the service reads it from the registry as it starts)
                DefaultValues.WSNetwork = "https://api.test/v1/tenants/t/networks/n-7";
                client.SendMessage((int)T.getPrinters, null);
                Assert.Equal("[\"n-7\"]", ReadUntil(client, T.repopulateQueues));
                // a Cancel with no install running changes nothing
                client.SendMessage((int)T.CANCEL_PRINTER_INSTALLATION, null);
                var none = new[] { new PrinterDetails { signId = "Z9", name = "Nothing chosen" } };
                client.SendMessage((int)T.INSTALL_SELECTED_PRINTERS, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(none)));
                var results = JsonConvert.DeserializeObject<PrinterDetails[]>(ReadUntil(client, T.UpdateInstallResults));
                Assert.Equal("Z9", Assert.Single(results).signId);
                Assert.Equal(PrinterStatus.NOT_INSTALLED, results[0].status);
                // Finish ends the install page
                client.SendMessage((int)T.UPDATE_CREDENTIALS_USER_INFORMATION, null);
                for (int i = 0; i < 40 && !DorbeDexCore.InstallationDone; i++) System.Threading.Thread.Sleep(100);
                Assert.True(DorbeDexCore.InstallationDone);
            });
        }
        finally { DefaultValues.WSNetwork = null; }
    }

    [Fact]
    public void TrayTogglesAreStoredInTheUsersSettings()
    {
        Run(client =>
        {
            var user = new UserInfo { printLater = true, askEveryPrint = true, showPrintNotification = false };
            client.SendMessage((int)T.SetUser, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(user)));
            for (int i = 0; i < 40 && !UserInfoUtil.getUserInfo("carol").askEveryPrint; i++) System.Threading.Thread.Sleep(100);
            UserInfo stored = UserInfoUtil.getUserInfo("carol");
            Assert.True(stored.printLater && stored.askEveryPrint && !stored.showPrintNotification);
        });
    }
}
