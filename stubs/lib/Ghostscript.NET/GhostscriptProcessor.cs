// Stand-in for Ghostscript.NET: only what gsPDFConverter.cs calls. Instead of loading the Ghostscript library it runs
// the `gs` program (Debian package ghostscript) as a process with the same arguments, and hands its output to the
// GhostscriptStdIO callbacks.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ghostscript.NET {
    public enum GhostscriptLicense { GPL }

    public class GhostscriptVersionInfo {
        /// <summary>libPath is Ghostscript's search path for its init files; the program stands in for dllPath.</summary>
        public GhostscriptVersionInfo(Version version, string dllPath, string libPath, GhostscriptLicense licenseType) {
            LibPath = libPath;
        }
        internal string LibPath { get; }
    }

    /// <summary>Receives what Ghostscript writes; pointer holds count ANSI bytes.</summary>
    public abstract class GhostscriptStdIO {
        internal readonly bool handleStdOut, handleStdErr;

        protected GhostscriptStdIO(bool handleStdIn, bool handleStdOut, bool handleStdErr) {
            this.handleStdOut = handleStdOut;
            this.handleStdErr = handleStdErr;
        }

        public abstract int StdIn(IntPtr handle, IntPtr pointer, int count);
        public abstract int StdOut(IntPtr handle, IntPtr pointer, int count);
        public abstract int StdError(IntPtr handle, IntPtr pointer, int count);
    }
}

namespace Ghostscript.NET.Processor {
    public class GhostscriptProcessor : IDisposable {
        private readonly GhostscriptVersionInfo version;

        public GhostscriptProcessor(GhostscriptVersionInfo version) { this.version = version; }

        /// <summary>Runs gs to the end; args[0] is the program-name slot of Ghostscript's argv and is not passed on.
        /// Throws if gs fails.</summary>
        public void StartProcessing(string[] args, GhostscriptStdIO stdIO) {
            ProcessStartInfo psi = new ProcessStartInfo("gs") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            string[] argv = (String.IsNullOrEmpty(version.LibPath) ? args.Skip(1) : args.Skip(1).Prepend("-I" + version.LibPath)).ToArray();
#if NET
            foreach (string a in argv)
                psi.ArgumentList.Add(a);
#else
            psi.Arguments = String.Join(" ", argv.Select(a => "\"" + a.Replace("\"", "\\\"") + "\""));
#endif
            using (Process p = Process.Start(psi)) {
                p.StandardInput.Close();
                Task o = Task.Run(() => Pump(p.StandardOutput.BaseStream, stdIO.handleStdOut ? stdIO.StdOut : null));
                Task e = Task.Run(() => Pump(p.StandardError.BaseStream, stdIO.handleStdErr ? stdIO.StdError : null));
                p.WaitForExit();
                Task.WaitAll(o, e);
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("gs exited with code " + p.ExitCode);
            }
        }

        private static void Pump(Stream s, Func<IntPtr, IntPtr, int, int> write) {
            byte[] buf = new byte[4096];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                if (write == null) continue;
                IntPtr p = Marshal.AllocHGlobal(n);
                try {
                    Marshal.Copy(buf, 0, p, n);
                    write(IntPtr.Zero, p, n);
                } finally {
                    Marshal.FreeHGlobal(p);
                }
            }
        }

        // gs has ended in StartProcessing: nothing is held.
        public void Dispose() { }
    }
}
