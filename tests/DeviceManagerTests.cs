using System.Collections.Generic;
using System.Net;
using DeviceManagement;
using Xunit;

public class DeviceManagerTests
{
    static KeyValuePair<string, string> E(string key, string value) => new KeyValuePair<string, string>(key, value);

    // Only entries that need no device: arithmetic, '|', ':x', ':fN' and references.
    [Fact]
    public void OidExpressionsWithoutDevice()
    {
        var r = new DeviceManager().getInfo(IPAddress.Loopback, 161, 0, 100, new List<KeyValuePair<string, string>>
        {
            E("$oid1$", "100 - 20"),
            E("$oid2$", "$oid1$:f1"),          // f1 finds no vendor in "80", so nothing is stored
            E("$oid3$", "$oid9$ | $oid1$"),
            E("LEFT_TO_RIGHT", "$oid1$ - 20 / 2"),
            E("BY_ZERO", "$oid1$ / 0 + 5"),
            E("FIRST", "$oid9$ | $oid3$"),
            E("NONE", "$oid9$ | $oid10$"),
            E("HEX", "$oid1$:x"),
            E("F2", "$oid1$:f2"),
            E("MISSING", "$oid2$"),
            E("PLAIN", "$oid3$"),
        });

        // Operators apply left to right with no precedence: (80 − 20) / 2 = 30.
        Assert.Equal("30", r["LEFT_TO_RIGHT"]);
        // Division by zero gives 0, so 0 + 5 = 5.
        Assert.Equal("5", r["BY_ZERO"]);
        Assert.Equal("80", r["FIRST"]);
        // '|' takes the first operand that has a value; with none it gives "".
        Assert.Equal("", r["NONE"]);
        Assert.Equal("", r["HEX"]);
        Assert.Equal("80", r["F2"]);
        // $oid2$ was never stored, so a reference to it alone gives null.
        Assert.Null(r["MISSING"]);
        Assert.Equal("80", r["PLAIN"]);
        Assert.True(r.ContainsKey(CollectData.COLLECT_TIME.ToString()));
    }
}
