using System;
using System.Text;
using CompCommunication;
using ConfigurationUtils;
using DorbeDex;
using Newtonsoft.Json;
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
    internal static string ReadUntil(CompCommClient client, T task)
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
            ServiceStartTests.Run("carol", (client, _) =>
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
        ServiceStartTests.Run("carol", (client, _) =>
        {
            var user = new UserInfo { printLater = true, askEveryPrint = true, showPrintNotification = false };
            client.SendMessage((int)T.SetUser, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(user)));
            for (int i = 0; i < 40 && !UserInfoUtil.getUserInfo("carol").askEveryPrint; i++) System.Threading.Thread.Sleep(100);
            UserInfo stored = UserInfoUtil.getUserInfo("carol");
            Assert.True(stored.printLater && stored.askEveryPrint && !stored.showPrintNotification);
        });
    }

    [Fact]
    public void AUserResourceWithoutItsPermissionsPartIsNotStored()
    {
        UserInfoUtil.setUserInfo("dave", new UserInfo { name = "Dave", Uri = "https://api.example/tenantusers/d" });
        string resource = "{\"_links\":{\"self\":{\"href\":\"https://api.example/tenantusers/d\"}},\"_embedded\":{\"user\":{\"name\":\"David\",\"email\":\"d@example\",\"language\":\"en\"}}}";
        Assert.False(UserInfoUtil.updateUser(resource, out string _, out string _));
        Assert.Equal("Dave", UserInfoUtil.getUserInfo("dave").name);
    }
}
