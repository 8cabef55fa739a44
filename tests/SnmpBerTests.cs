using System.Collections.Generic;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Xunit;

public class SnmpBerTests
{
    [Fact]
    public void GetResponseSurvivesEncodeAndDecode()
    {
        string longText = new string('x', 300);    // needs the long length form
        var sent = new List<Variable>
        {
            new Variable(new ObjectIdentifier("1.3.6.1.2.1.1.3.0"), Ber.Decode(0x43, new byte[] { 0x1D, 0x7F })),
            new Variable(new ObjectIdentifier("1.3.6.1.2.1.43.11.1.1.9.1.2"), Ber.Decode(0x02, Ber.Int(-3))),
            new Variable(new ObjectIdentifier("1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1"), new OctetString(longText)),
        };
        byte[] bytes = new CommunityMessage(VersionCode.V2, new OctetString("public"), SnmpType.ResponsePdu, 4711, 0, 0, sent).ToBytes();

        CommunityMessage got = CommunityMessage.Parse(bytes);

        Assert.Equal(new byte[] { 0x06, 0x08, 0x2B, 6, 1, 2, 1, 1, 3, 0 }, got.Variables[0].Id.ToBytes());
        Assert.Equal(".1.3.6.1.2.1.1.3.0", got.Variables[0].Id.ToString());
        Assert.Equal("7551", got.Variables[0].Data.ToString());
        Assert.Equal(new byte[] { 0x02, 0x01, 0xFD }, got.Variables[1].Data.ToBytes());
        Assert.Equal("-3", got.Variables[1].Data.ToString());
        Assert.True(got.Variables[2].Id == new ObjectIdentifier("1.3.6.1.4.1.2699.1.2.1.2.1.1.3.1"));
        Assert.Equal(longText, got.Variables[2].Data.ToString());
        Assert.Equal((VersionCode.V2, "public", SnmpType.ResponsePdu, 4711), (got.Version, got.Community.ToString(), got.Type, got.RequestId));
        Assert.Equal(bytes, got.ToBytes());
    }
}
