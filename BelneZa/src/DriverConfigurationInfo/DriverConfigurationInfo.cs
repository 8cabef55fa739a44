namespace DriverConfigurationInfo
{
    /// <summary>
    /// The steps of a driver configuration, in the order the service goes through them.
    /// </summary>
    public enum DriverConfigTaskActivity
    {
        DownloadingFiles,
        InstallingPrinter,
        OpeningPrinterUI,
        ReceivingPrinterState,
        RemovingPrinter,
        UpdateFinished
    }

    /// <summary>
    /// The step the service has reached configuring the driver of a profile on a printer.
    /// </summary>
    public class DriverConfigurationProgress
    {
        public DriverConfigTaskActivity msgKeyword { get; set; }
        public string printerName { get; set; }
        public string profileID { get; set; }
    }

    /// <summary>
    /// Tells the service that the printer's settings UI of a profile is closed, and whether the
    /// user finished it.
    /// </summary>
    public class DriverConfigurationUIDone
    {
        public string profileID { get; set; }
        public bool result { get; set; }

        public DriverConfigurationUIDone(string profileID, bool result)
        {
            this.profileID = profileID;
            this.result = result;
        }
    }
}
