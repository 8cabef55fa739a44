using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CompCommunication;
using UICommunication;
using Xunit;
using ZalneRen;

[Collection("service state")]
public class CompCommTests
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which is then released for the server to bind.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void ClientLogsOnAndFramesTravelBothWays()
    {
        int port = FreePort();
        var connected = new BlockingCollection<int>();
        var received = new BlockingCollection<(int handle, int cmd, string text)>();
        var server = new CompCommServer();
        // Only connects (up = true) are recorded; the handle is needed to address the client.
        server.Start(port, false, (h, up) => { if (up) connected.Add(h); return true; },
            (h, cmd, data) => { received.Add((h, cmd, Encoding.UTF8.GetString(data))); return true; });
        try
        {
            // The client sends this session name when it logs on, and getUserName reports it for
            // the handle.
            DefaultValues.CurrentSessName = "alice";
            var client = new CompCommClient();
            Assert.True(client.Connect("127.0.0.1", port, 20, 250));
            // The ten-second timeouts make a lost frame fail the test instead of hanging it.
            Assert.True(connected.TryTake(out int handle, 10000));
            Assert.Equal("alice", server.getUserName(handle));

            Assert.True(client.SendMessage((int)UIComm.UItasks.GetTenantIdReq, Encoding.UTF8.GetBytes("hello")));
            Assert.True(received.TryTake(out var msg, 10000));
            Assert.Equal((handle, (int)UIComm.UItasks.GetTenantIdReq, "hello"), msg);

            Assert.True(server.SendMessage(handle, (int)UIComm.UItasks.GetTenantIdRsp, Encoding.UTF8.GetBytes("tenant-1")));
            Assert.True(client.Read(out int cmd, out byte[] data));
            Assert.Equal((int)UIComm.UItasks.GetTenantIdRsp, cmd);
            Assert.Equal("tenant-1", Encoding.UTF8.GetString(data));
            client.disConnect();
        }
        finally
        {
            server.Stop();
        }
    }
}
