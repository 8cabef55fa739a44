/*
 * Builds one printer list row from either a QueueInfo or a PrinterDetails record. Both
 * constructors copy sign ID, location and name, star inactive entries, and strip the sign ID from
 * the shown queue name according to the configured printqueueNameFormat. The QueueInfo path keeps
 * the source record and builds a model and driver tooltip. The PrinterDetails path shows the
 * status as tooltip and derives IsFailed from it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ConfigurationUtils;

namespace BelneZa
{
    public partial class ObservablePrinterListItem : ObservableObject
    {
        [ObservableProperty]
        private bool isSelected;

        /// <summary>
        /// Set only by the QueueInfo constructor; rows from PrinterDetails leave it unset.
        /// </summary>
        [ObservableProperty]
        private PrinterInformation.QueueInfo originalQueueInfo;

        /// <summary>
        /// Set only by the PrinterDetails constructor; the QueueInfo constructor leaves it false.
        /// </summary>
        [ObservableProperty]
        private bool isFailed;

        [ObservableProperty]
        private string signID = "";

        [ObservableProperty]
        private string activeMark = "";

        [ObservableProperty]
        private string printerLocation = "";

        [ObservableProperty]
        private string queueName = "";

        [ObservableProperty]
        private string toolTipText = "";

        public ObservablePrinterListItem()
        {
        }

        public ObservablePrinterListItem(PrinterInformation.QueueInfo qi, string modelText, string driverText)
        {
            OriginalQueueInfo = qi;

            // With no printer attached, SignID, location and the model tooltip line stay empty.
            if (qi.printer != null)
            {
                // Hotfolder printers get no SignID, which also skips the name stripping below.
                if (qi.printer.type != PrinterInformation.printerType.OFFLINE_PRINT_ANYWHERE_HOTFOLDER)
                {
                    SignID = qi.printer.signId;
                }

                PrinterLocation = qi.printer.location;
                ToolTipText = $"{modelText}: {qi.printer.model}";
            }

            QueueName = qi.name;

            // The star marks queues that are not active; active ones keep an empty mark.
            if (!qi.active)
            {
                ActiveMark = "★";
            }

            if (qi.driverInfo != null)
            {
                // The newline separates the driver line only when a model line was written first.
                if (!string.IsNullOrEmpty(ToolTipText))
                {
                    ToolTipText += "\n";
                }

                ToolTipText += $"{driverText}: {qi.driverInfo.name}";
            }

            // Example: with SIGNID_NAME, SignID "A1" and queue "A1 Lobby", the shown name becomes
            // "Lobby"; Replace removes every match, not just the first.
            if (!string.IsNullOrEmpty(SignID))
            {
                if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.SIGNID_NAME && QueueName.Contains(SignID + " "))
                {
                    QueueName = QueueName.Replace(SignID + " ", "");
                }

                if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.NAME_SIGNID && QueueName.Contains(" " + SignID))
                {
                    QueueName = QueueName.Replace(" " + SignID, "");
                }
            }
        }

        public ObservablePrinterListItem(PrinterInformation.PrinterDetails pd)
        {
            if(pd.type != PrinterInformation.printerType.OFFLINE_PRINT_ANYWHERE_HOTFOLDER)
            {
                SignID = pd.signId;
            }

            PrinterLocation = pd.location;
            QueueName = pd.name;

            if (!pd.active)
            {
                ActiveMark = "★";
            }

            // The tooltip is the status enum's name.
            ToolTipText = pd.status.ToString();

            // Only OPERATIONAL and AVAILABLE count as working; any other status marks the row
            // failed.
            if (pd.status == PrinterInformation.PrinterStatus.OPERATIONAL || pd.status == PrinterInformation.PrinterStatus.AVAILABLE)
            {
                IsFailed = false;
            }
            else
            {
                IsFailed = true;
            }

            if (!string.IsNullOrEmpty(SignID))
            {
                if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.SIGNID_NAME && QueueName.Contains(SignID + " "))
                {
                    QueueName = QueueName.Replace(SignID + " ", "");
                }

                if (ConfigInfoUtils.getConfiguration().printqueueNameFormat == ConfigInformation.printerNameFormat.NAME_SIGNID && QueueName.Contains(" " + SignID))
                {
                    QueueName = QueueName.Replace(" " + SignID, "");
                }
            }
        }
    }
}
