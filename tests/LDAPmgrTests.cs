using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using LDAPManager;
using Xunit;
using ZalneRen;

public class LDAPmgrTests
{
    [Fact]
    public void UnreachableServerEndsWithConnectionFailed()
    {
        // Port 0 gets a free port. Stopping the listener leaves nothing listening there, so the
        // connection attempt fails.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var results = new BlockingCollection<(string, DefaultValues.ErrorCodes, Dictionary<string, string>)>();
        new LDAPmgr().LoginGetInfo("t1", "ldap", "127.0.0.1", port, "uid=jdoe,dc=example,dc=org", "pw",
            new List<string> { "mail" }, (id, cc, res) => { results.Add((id, cc, res)); return true; });
        // The result arrives through the callback, possibly on another thread, so the test waits
        // up to 10 s for it.
        Assert.True(results.TryTake(out var r, 10000));
        Assert.Equal(("t1", DefaultValues.ErrorCodes.CONNECTION_FAILED, (Dictionary<string, string>)null), r);
    }
}
