using System;

namespace SpoolerInformation
{
    /// <summary>
    /// Where a job the service prints stands, from waiting to done.
    /// </summary>
    public enum spoolState
    {
        await,
        awaitLock,
        connecting,
        printing,
        done,
        error,
        printerError
    }

    /// <summary>
    /// A job of the service's spooler as the UI lists it ("See what's printing"); size in bytes.
    /// </summary>
    public class spoolInfo
    {
        public string printerName { get; set; }
        public string jobName { get; set; }
        public int pages { get; set; }
        public long size { get; set; }
        public DateTime startTime { get; set; }
        public spoolState state { get; set; }
    }
}
