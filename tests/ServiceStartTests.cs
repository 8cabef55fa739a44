using System;
using System.IO;
using System.Net;
using CompCommunication;
using DorbeDex;
using PixRegistryAccess;
using UICommunication;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class ServiceStartTests
{
    // The service with no stored sign-in (it then waits for one and starts no workers) and a cached configuration of
    // its tenant (config, {T} standing for the tenant id), which lets it go on without the cloud; a UI of the given user
    // connected to it. beforeStart runs in its data folder's settings, before the service starts. Stop ends both.
    internal static CompCommClient Start(string user, out string tenantId, string config = "{\"Printers\":\"https://api.test/v1/tenants/{T}/printers\"}", Action beforeStart = null)
    {
        string data = Path.Combine(Path.GetTempPath(), "pc-service-" + Guid.NewGuid().ToString("N"));
        Registry.LocalMachine.DeleteSubKeyTree(DefaultValues.RegPath + "Users", false);
        RegistryKey cv = Registry.LocalMachine.CreateSubKey(DefaultValues.RegCurrPath);
        cv.SetValue("DataDir", data);
        cv.Close();
        DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));
        DorbeDexCore.testPackage(out tenantId, out string tenantName, true);
        File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "Config.json"), config.Replace("{T}", tenantId));
        File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "CaptionInfo.json"), "{}");
        DefaultValues.pipePort = CompCommTests.FreePort();
        DefaultValues.IppPrintPort = CompCommTests.FreePort();
        beforeStart?.Invoke();
        DefaultValues.CurrentSessName = user;

        DorbeDexCore.StartService();
        var client = new CompCommClient();
        Assert.True(client.Connect("127.0.0.1", DefaultValues.pipePort, 40, 250));
        return client;
    }

    internal static void Stop(CompCommClient client)
    {
        client?.disConnect();
        DorbeDexCore.StopWorkers();
        // the service stops its socket server (whose running flag is static) on its own thread: wait for that, so that
        // its stop does not clear the flag of the next test's server
        for (int i = 0; i < 40 && CompCommServer.running; i++) System.Threading.Thread.Sleep(250);
        for (int i = 0; i < 40; i++, System.Threading.Thread.Sleep(250))
        {

            try { new System.Net.Sockets.TcpClient("127.0.0.1", DefaultValues.pipePort).Dispose(); } catch (System.Net.Sockets.SocketException) { break; }
        }
    }

    internal static void Run(string user, Action<CompCommClient, string> uiJob, Action beforeStart = null)
    {
        CompCommClient client = null;
        try
        {
            client = Start(user, out string tenantId, beforeStart: beforeStart);
            uiJob(client, tenantId);
        }
        finally
        {
            Stop(client);
        }
    }

    [Fact]
    public void ServiceStartsItsSocketAndGreetsAUI()
    {
        Run("bob", (client, tenantId) =>
        {
            Assert.True(client.Read(out int cmd, out byte[] payload));
            Assert.Equal((int)UIComm.UItasks.Init, cmd);
            // then what BelneZa waits for
            Assert.True(client.Read(out cmd, out payload));
            Assert.Equal((int)UIComm.UItasks.TenantID, cmd);
            Assert.Equal(tenantId, System.Text.Encoding.UTF8.GetString(payload));
            foreach (var task in new[] { UIComm.UItasks.AuthCbURL, UIComm.UItasks.Config, UIComm.UItasks.CaptionInfo, UIComm.UItasks.StateUpdated })
            {
                Assert.True(client.Read(out cmd, out payload));
                Assert.Equal((int)task, cmd);
                // the UI takes the captions as they are sent, here those of a tenant with one language
                if (task == UIComm.UItasks.CaptionInfo)
                {
                    CaptionInformation.CaptionInfoUtils.WriteCaptionInfo(System.Text.Encoding.UTF8.GetString(payload));
                    Assert.Equal("Hello", CaptionInformation.LanguageManager.GetTranslation("Greeting"));
                }
            }
            Assert.Equal(StateController.stateManager.stateValue.online, StateController.stateManager.getState(payload));
            Assert.Equal(1, StateController.stateManager.getStateValues(payload));
            Assert.True(client.Read(out cmd, out payload));
            Assert.Equal((int)UIComm.UItasks.DoQuit, cmd);
            // BelneZa's answer to DoQuit ends with HideUIAfterInstall, which the service returns
            client.SendMessage((int)UIComm.UItasks.HideUIAfterInstall, null);
            do { Assert.True(client.Read(out cmd, out payload)); } while (cmd != (int)UIComm.UItasks.HideUIAfterInstall);
        }, () => File.WriteAllText(Path.Combine(DefaultValues.ConfPath, "CaptionInfo.json"), "{\"Captions\":[{\"LanguageCode\":\"en\",\"messages\":{\"Greeting\":\"Hello\"}}]}"));
    }

    [Fact]
    public void TheProxyStoredWithPCarriesTheServicesRequests()
    {
        string seen = null;
        var proxy = TestCloud.Start(out int port, (rq, body) => { seen = rq.RawUrl; return (200, System.Text.Encoding.UTF8.GetBytes("{\"via\":\"proxy\"}")); });
        IWebProxy before = WebRequest.DefaultWebProxy;
        try
        {
            Run("bob", (client, tenantId) =>
            {
                // the proxy is asked for the whole URL (a direct request names only its path)
                string url = "http://127.0.0.1:" + port + "/v1/x";
                Assert.Equal("{\"via\":\"proxy\"}", ServerCommunication.ServerComm.srvComm(url, checkOnline: false).JSON);
                Assert.Equal(url, seen);
            }, () => Assert.Equal(0, DorbeDexApp.PlatformIndependentMain(new[] { "-p", "http://127.0.0.1:" + port })));
        }
        finally
        {
            File.Delete(HttpProxyInformation.HttpProxyInfoUtils.HttpProxyInfoFile);
            WebRequest.DefaultWebProxy = before;
            proxy.Stop();
        }
    }
}
