using System.IO;
using System.Linq;
using System.Text;
using IPPSharp;
using PrinterInformation;
using Xunit;

public class IppTests
{
    // One attribute as RFC 8010 3.1.4 lays it out: value tag, name length, name, value length, value.
    internal static void Attr(Stream m, byte tag, string name, byte[] value)
    {
        byte[] n = Encoding.ASCII.GetBytes(name);
        m.Write(new byte[] { tag, (byte)(n.Length >> 8), (byte)n.Length });
        m.Write(n);
        m.Write(new byte[] { (byte)(value.Length >> 8), (byte)value.Length });
        m.Write(value);
    }

    internal static byte[] A(string s) => Encoding.ASCII.GetBytes(s);

    static bool Has(byte[] msg, byte tag, string name, byte[] value)
    {
        var m = new MemoryStream();
        Attr(m, tag, name, value);
        byte[] a = m.ToArray();
        return Enumerable.Range(0, msg.Length - a.Length + 1).Any(i => msg.Skip(i).Take(a.Length).SequenceEqual(a));
    }

    // version 1.1, operation, request-id, then the operation-attributes-tag
    internal static MemoryStream Request(byte op, int id)
    {
        var m = new MemoryStream();
        m.Write(new byte[] { 1, 1, 0, op, 0, 0, 0, (byte)id, 0x01 });
        Attr(m, 0x47, "attributes-charset", A("utf-8"));
        Attr(m, 0x48, "attributes-natural-language", A("en"));
        Attr(m, 0x45, "printer-uri", A("ipp://localhost:21339/ipp/p1"));
        return m;
    }

    static IPPServerResponse Serve(MemoryStream m)
    {
        m.Position = 0;
        var prt = new PrinterInfo { signId = "p1", colorSupport = true };
        return new IPPReqParser(new IPPConfig(prt, "ipp://localhost:21339/ipp/p1", "ipp://localhost:21339/ipp/p1/{0}"), 7).ParseRequest(m);
    }

    [Fact]
    public void RangeResolutionAndDateTimeValuesAreReadAsTheirBinaryFieldsAndWrittenBack()
    {
        byte[] pages = { 0, 0, 0, 1, 0, 0, 0, 3 }, dpi1200 = { 0, 0, 4, 0xB0, 0, 0, 4, 0xB0, 3 }, created = { 0x07, 0xEA, 12, 17, 10, 30, 5, 2, (byte)'+', 1, 0 };
        var m = Request(0x02, 43);
        m.WriteByte(0x02);
        Attr(m, 0x33, "page-ranges", pages);
        Attr(m, 0x32, "printer-resolution", dpi1200);
        m.WriteByte(0x03);
        var job = Serve(m).ippRequest.Groups.Single(g => g.Type == IPPGroupType.JobAttributes).Attributes;
        Assert.Equal(new object[] { 1, 3 }, job[0].Value);
        Assert.Equal(System.Tuple.Create(1200, 1200, (byte)3), job[1].Value.Single());
        var date = new IPPAttribute("date-time-at-creation", created);
        Assert.Equal(new System.DateTimeOffset(2026, 12, 17, 10, 30, 5, 200, System.TimeSpan.FromHours(1)), date.Value.Single());
        foreach ((IPPAttribute a, byte tag, byte[] value) in new[] { (job[0], (byte)0x33, pages), (job[1], (byte)0x32, dpi1200), (date, (byte)0x31, created) })
        {
            var wire = new MemoryStream();
            Attr(wire, tag, a.Name, value);
            Assert.Equal(wire.ToArray(), a.ToBytes());
        }
    }

    [Fact]
    public void PrintJobIsAcceptedWithAJobId()
    {
        var m = Request(0x02, 42);
        Attr(m, 0x42, "job-name", A("report"));
        Attr(m, 0x49, "document-format", A("application/octet-stream"));
        m.WriteByte(0x03);
        m.Write(A("%!PS-Adobe-3.0"));

        IPPServerResponse r = Serve(m);

        Assert.Equal(IPPOperation.PrintJob, r.ippRequest.Operation);
        var op = r.ippRequest.Groups.Single(g => g.Type == IPPGroupType.OperationAttributes).Attributes;
        Assert.Equal("report", op.Single(a => a.Name == "job-name").Value.Single());
        Assert.Equal("application/octet-stream", op.Single(a => a.Name == "document-format").Value.Single());
        Assert.Equal("%!PS-Adobe-3.0", new StreamReader(m).ReadToEnd());
        Assert.Equal(7, r.jobId);

        byte[] rsp = r.ippResponse.ToBytes();
        // printer-uri is not a printer attribute, so the status is successful-ok-ignored-or-substituted-attributes
        Assert.Equal(new byte[] { 0x00, 0x01, 0, 0, 0, 42 }, rsp.Skip(2).Take(6));
        Assert.True(Has(rsp, 0x21, "job-id", new byte[] { 0, 0, 0, 7 }));
        Assert.True(Has(rsp, 0x23, "job-state", new byte[] { 0, 0, 0, 5 }));
    }

    [Fact]
    public void GetPrinterAttributesAnswersInRfc8010Encoding()
    {
        var m = Request(0x0B, 5);
        Attr(m, 0x45, "requesting-user-uri", A("urn:uuid:0"));   // not in the attribute table
        Attr(m, 0x44, "requested-attributes", A("copies-supported"));
        Attr(m, 0x44, "", A("printer-state"));
        Attr(m, 0x44, "", A("operations-supported"));
        m.WriteByte(0x03);

        byte[] rsp = Serve(m).ippResponse.ToBytes();

        Assert.Equal(new byte[] { 0x00, 0x01, 0, 0, 0, 5 }, rsp.Skip(2).Take(6));
        Assert.True(Has(rsp, 0x33, "copies-supported", new byte[] { 0, 0, 0, 1, 0, 0, 0x27, 0x0F }));
        Assert.True(Has(rsp, 0x23, "printer-state", new byte[] { 0, 0, 0, 3 }));
        // the first operation advertised is Print-Job
        Assert.True(Has(rsp, 0x23, "operations-supported", new byte[] { 0, 0, 0, 2 }));
        var s = new MemoryStream(rsp);
        new IPPResponse(s);
        Assert.Equal(s.Length, s.Position);   // nothing after the end-of-attributes-tag
    }
}
