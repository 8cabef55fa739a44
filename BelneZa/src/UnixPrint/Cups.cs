using System;
using System.Diagnostics;
using System.Linq;

namespace UnixPrint
{
    /// <summary>
    /// The CUPS side of the client's print queues on macOS and other Unix systems.
    /// </summary>
    public static class Cups
    {
        /// <summary>
        /// The CUPS printer name of a queue: sign ID and queue resource ID, with the characters
        /// CUPS does not take in a name (blank, /, #, controls) made '_'.
        /// </summary>
        public static string makeCupsID(string signId, string resId)
        {
            return new string($"{signId}_{resId}".Select(c => c <= ' ' || c == '/' || c == '#' || c == 127 ? '_' : c).ToArray());
        }

        /// <summary>
        /// Runs a command and waits for it; its exit code, -1 when it could not start.
        /// </summary>
        public static int executeCmd(string cmd, string args)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(cmd, args) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    SimpleLog.Log.Debug("Cups: {0} {1}, exit code {2}", cmd, args, p.ExitCode);
                    return p.ExitCode;
                }
            }
            catch (Exception e)
            {
                SimpleLog.Log.Error("Cups: {0} {1}: {2}", cmd, args, e.Message);
                return -1;
            }
        }
    }
}
