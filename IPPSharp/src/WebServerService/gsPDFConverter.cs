/*
 * Converts a PostScript print job to PDF with Ghostscript and writes the PDF into a
 * caller-supplied stream. The input is first copied to a temporary PS file while a DSParser reads
 * the same bytes and records its results into the JobInfo. Ghostscript then runs under a static
 * lock and writes a temporary PDF. The job's PDL is set to PDF, and the PDF bytes are copied into
 * the crypto stream. Both temporary files are deleted in a finally block whether the run succeeds
 * or fails.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using SimpleLog;
using System.Linq;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using ZalneRen;
using Ghostscript.NET;
using Ghostscript.NET.Processor;
using System.Runtime.InteropServices;
using JobInformation;
using PixParser;
using System.Xml.XPath;

namespace WebServerService
{
    class gsPDFConverter
    {
        /// <summary>
        /// Static, so every converter instance shares one lock and only one Ghostscript run happens
        /// at a time in the process.
        /// </summary>
        static private Object sync = new Object();

        public class StdIOPSHandler : GhostscriptStdIO
        {
            /// <summary>
            /// In Ghostscript.NET's GhostscriptStdIO, the three flags choose which streams to
            /// handle: stdin is not handled, while stdout and stderr are routed to the overrides
            /// below.
            /// </summary>
            public StdIOPSHandler() : base(false, true, true)
            {
            }

            public void Stop()
            {
            }

            public override int StdIn(IntPtr handle, IntPtr pointer, int count)
            {
                Log.Error("gs(i): This should NOT be called");
                return 0;
            }
            /// <summary>
            /// Returning count tells Ghostscript that all bytes were consumed. Newlines are widened
            /// to CRLF so the log reads correctly.
            /// </summary>
            public override int StdOut(IntPtr handle, IntPtr pointer, int count)
            {
                Log.Debug("gs(o): {0}", Marshal.PtrToStringAnsi(pointer, count).Replace("\n", "\r\n"));
                return count;
            }
            public override int StdError(IntPtr handle, IntPtr pointer, int count)
            {
                Log.Debug("gs(e): {0}", Marshal.PtrToStringAnsi(pointer, count).Replace("\n", "\r\n"));
                return count;
            }
        }

        /// <summary>
        /// Each chunk is written to the output stream first and then fed to the parser, so both see
        /// the same bytes in the same order. The parser's Stop receives the job info only after
        /// end-of-stream.
        /// </summary>
        private void copyAndParse(Stream rd, Stream wr, JobInfo ji)
        {
            // Stream: PS
            DSParser p = new DSParser();
            p.Start();

            Byte[] buffer = new Byte[512000];
            int total;
            // Read and parse the data from the stream until end-of-stream is reached.
            while ((total = rd.Read(buffer, 0, buffer.Length)) != 0)
            {
                wr.Write(buffer, 0, total);
                p.Data(buffer, total);
            }

            p.Stop(ji);

        }

        public void ConvertStreamAndParse(Stream input, Stream crypto, JobInfo ji)
        {
            // Both paths come from registry values. A missing DLL path stops the conversion before
            // any temporary file is created.
            string gsPath = DefaultValues.doGetCVRegistry("gsDLL");
            string gsLib = DefaultValues.doGetCVRegistry("gsLib");
            if (String.IsNullOrEmpty(gsPath)) {
                Log.Error("WebService: No GhostLibrary found");
                throw new ArgumentNullException("GhostLibrary");
            }

            GhostscriptVersionInfo vi = new GhostscriptVersionInfo(new Version(0, 0, 0), gsPath, gsLib, GhostscriptLicense.GPL);

            // GetTempFileName already creates an empty file and returns its full path, so
            // Path.Combine yields that same path. Both files therefore exist before the try, and
            // the finally block removes them.
            string pdf = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());
            string ps  = Path.Combine(Path.GetTempPath(), Path.GetTempFileName());

            Log.Debug("Webservice: PDF converter, PS: {0}, PDF: {1}", ps, pdf);
            try
            {

            // The using block closes the PS file before Ghostscript opens it, so all written data
            // is flushed to disk first.
            using (Stream psfile = new FileStream(ps, FileMode.Create))
                copyAndParse(input, psfile, ji);

            StdIOPSHandler gsstdio = new StdIOPSHandler();
            lock (sync)
            {
                using (var processor = new GhostscriptProcessor(vi))
                {
                    // The output file follows -o. The -f switch ends the PostScript given with -c,
                    // so the following path is read as the input file.
                    List<string> switches = new List<string>();
                    switches.Add("-dQUIET");
                    switches.Add("-dQUIET");
                    switches.Add("-dSAFER");
                    switches.Add("-dBATCH");
                    switches.Add("-dNOPAUSE");
                    switches.Add("-dNOPROMPT");
                    switches.Add("-sDEVICE=pdfwrite");
                    switches.Add("-o");
                    switches.Add(pdf);
                    switches.Add("-dNumRenderingThreads=8");
                    switches.Add("-dBandHeight=100");
                    switches.Add("-dBandBufferSpace=500000000");
                    switches.Add("-sBandListStorage=memory");
                    switches.Add("-dBufferSpace=1000000000");
                    switches.Add("-c .setpdfwrite 30000000 setvmthreshold");
                    switches.Add("-f");
                    switches.Add(ps);

                    try
                    {
                        // On failure the method logs and returns. The crypto stream gets no data
                        // and ji.pdl is left unchanged, but the finally block still deletes both
                        // temporary files.
                        processor.StartProcessing(switches.ToArray(), gsstdio);
                    } catch (Exception e)
                    {
                        Log.Error("WebService: PDF Converter failed. ex: {0}", e.Message);
                        return;
                    }

                    gsstdio.Stop();

                    // The PDL is set to PDF before the copy, so it is already PDF if the copy then
                    // throws.
                    ji.pdl = JobPDL.PDF;
                    Log.Debug("WebService: PDF converter, copy PDF using crypto");
                    using (Stream pdffile = new FileStream(pdf, FileMode.Open))
                        try
                        {
                            Byte[] buffer = new Byte[8192];
                            int total;
                            // Copy the data from the stream until end-of-stream is reached.
                            while ((total = pdffile.Read(buffer, 0, buffer.Length)) != 0)
                                crypto.Write(buffer, 0, total);
                        }
                        catch (Exception e)
                        {
                            // Unlike a conversion failure, a copy failure is rethrown after
                            // logging, so the caller sees it. The crypto stream may already hold
                            // part of the PDF.
                            Log.Error("WebService: PDF Converter copy failed. ex: {0}", e.Message);
                            throw;
                        }
                }
            }
            }
            finally
            {
                File.Delete(ps);
                File.Delete(pdf);
            }

        }
    }
}
