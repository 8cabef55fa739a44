using System.Text;
using JobInformation;
using PixParser;
using Xunit;

public class DSParserTests
{
    const string UEL = "\u001B%-12345X";

    static JobInfo Parse(byte[] job)
    {
        var p = new DSParser();
        p.Start();
        p.Data(job, job.Length);
        var info = new JobInfo();
        p.Stop(info);
        return info;
    }

    static byte[] B(string s) => Encoding.Latin1.GetBytes(s);

    // A parser thread that dies or waits for input after Stop leaves Stop waiting for ever
    static JobInfo Ended(byte[] job)
    {
        var parse = System.Threading.Tasks.Task.Run(() => Parse(job));
        Assert.True(parse.Wait(10000), "the parse did not end");
        return parse.Result;
    }

    [Fact]
    public void PjlAndPcl5()
    {
        var i = Parse(B(UEL + "@PJL JOB\r\n@PJL SET COPIES=2\r\n@PJL SET DUPLEX=ON\r\n@PJL ENTER LANGUAGE=PCL\r\n" +
            "\u001BE\u001B&l26A Page one\r\n\f Page two\r\n\f\u001BE" + UEL + "@PJL EOJ\r\n" + UEL));
        Assert.Equal((JobPDL.PCL5, 4, 2, PaperSize.A4, true, false), (i.pdl, i.pageCount, i.copies, i.paperSize, i.duplex, i.color));
    }

    [Fact]
    public void PclXl()
    {
        string page = "\xC0\x02\xF8\x25\x43" +                  // MediaSize eA4Paper, BeginPage
            "\xC0\x02\xF8\x03\x6A" +                            // ColorSpace eRGB, SetColorSpace
            "{0}\xF8\x0B\x63" +                                 // RGBColor, SetBrushSource
            "\xC1\x02\x00\xF8\x31\x44";                         // PageCopies 2, EndPage
        var i = Ended(B(UEL + "@PJL ENTER LANGUAGE=PCLXL\r\n) HP-PCL XL;2;0\n" +
            "\xD1\x58\x02\x58\x02\xF8\x89\xC0\x00\xF8\x86\x41" +  // UnitsPerMeasure, Measure, BeginSession
            "\xC0\x00\xF8\x88\xC0\x01\xF8\x82\x48" +            // SourceType, DataOrg, OpenDataSource
            "\xC0\x00\xF8\x35" + string.Format(page, "\xCD\xC0\x03\x00\x00\x80\x3F\x00\x00\x00\x00\x00\x00\x00\x00") +  // DuplexPageMode, red (real32)
            string.Format(page, "\xC8\xC0\x03\x80\x80\x80") +   // grey
            "\x49\x42" + UEL));                                 // CloseDataSource, EndSession
        Assert.Equal((JobPDL.PCLXL, 4, 2, PaperSize.A4, true, true), (i.pdl, i.pageCount, i.copies, i.paperSize, i.duplex, i.color));
    }

    [Fact]
    public void PostScriptWithDscComments()
    {
        var i = Parse(B("%!PS-Adobe-3.0\n%%Creator: PScript5.dll Version 5.2.2\n%%Pages: (atend)\n%%EndComments\n%%BeginSetup\n" +
            "%%BeginFeature: *PageSize Letter\n<</PageSize [612 792]>> setpagedevice\n%%EndFeature\n" +
            "%%BeginFeature: *Duplex DuplexNoTumble\n<</Duplex true /Tumble false>> setpagedevice\n%%EndFeature\n" +
            "%%BeginNonPPDFeature: NumCopies 3\n1 dict dup /NumCopies 3 put setpagedevice\n%%EndNonPPDFeature\n%%EndSetup\n" +
            "%%Page: 1 1\n0.2 0.4 0.6 setrgbcolor\n72 720 moveto (Hello) show\nshowpage\n" +
            "%%Page: 2 2\n0 0 0 setrgbcolor\n72 720 moveto (World) show\nshowpage\n%%Trailer\n%%Pages: 2\n%%EOF\n"));
        Assert.Equal((JobPDL.POSTSCRIPT, 6, 3, PaperSize.LETTER, true, true), (i.pdl, i.pageCount, i.copies, i.paperSize, i.duplex, i.color));
    }

    [Fact]
    public void AJobEndingOnAPjlSettingOrWithATenCharacterPageWidthEnds()
    {
        Assert.Equal(2, Ended(B(UEL + "@PJL SET COPIES=2\r\n")).copies);
        var i = Ended(B("%!PS-Adobe-3.0\n%%BeginSetup\n<</PageSize [595.275590 841.889764]>> setpagedevice\n" +
            "<</Duplex true /Tumble false>> setpagedevice\n%%EndSetup\n%%Page: 1 1\nshowpage\n%%EOF\n"));
        Assert.Equal((JobPDL.POSTSCRIPT, true), (i.pdl, i.duplex));
    }

    // A wrapper record: 20-byte header (operation little-endian at 4, payload length big-endian at 8), then the payload
    static string Record(int op, string payload) => "\xCD\xCA\x10\x00\x00" + (char)op + "\x00\x00" +
        (char)(payload.Length >> 8) + (char)(payload.Length & 0xFF) + new string('\0', 10) + payload;

    [Fact]
    public void WrapperRecordsSplitAcrossTwoWritesKeepTheirCopiesAndDuplex()
    {
        byte[] job = B(Record(0x15, "\x07\xD7\x00\x03") + Record(0x18, "\x07\xDF\x02\x00") +
            Record(0x1A, "\0" + UEL + "@PJL ENTER LANGUAGE=PCL\r\n\u001BE Page one\r\n\f\u001BE" + UEL));
        var p = new DSParser();
        p.Start();
        p.Data(job[..22], 22);      // the copies record's payload is split
        p.Data(job[22..], job.Length - 22);
        var i = new JobInfo();
        p.Stop(i);
        Assert.Equal((JobPDL.PCL5, 3, true), (i.pdl, i.pageCount, i.duplex));
    }

    [Fact]
    public void PdfBehindPjl()
    {
        var i = Parse(B(UEL + "@PJL SET COPIES=3\r\n@PJL SET PAPER=LEGAL\r\n@PJL ENTER LANGUAGE=PDF\r\n" +
            "%PDF-1.4\n1 0 obj <</Type /Catalog /Pages 2 0 R>> endobj\ntrailer <</Root 1 0 R>>\n%%EOF\n" + UEL));
        Assert.Equal((JobPDL.PDF, 3, 3, PaperSize.LEGAL, false, false), (i.pdl, i.pageCount, i.copies, i.paperSize, i.duplex, i.color));
    }
}
