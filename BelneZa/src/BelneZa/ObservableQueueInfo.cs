/*
 * Copies one directPrintAtOfflinePrintAnywhereReq.QueueInfo entry into four observable strings
 * unchanged, with no sign ID stripping or formatting; the parameterless constructor leaves all
 * four as empty strings for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NotifyPrinting;

namespace BelneZa
{
    public partial class ObservableQueueInfo : ObservableObject
    {
        [ObservableProperty]
        private string signID = "";

        [ObservableProperty]
        private string printerLocation = "";

        [ObservableProperty]
        private string queueName = "";

        [ObservableProperty]
        private string queueResID = "";

        public ObservableQueueInfo()
        {
        }

        public ObservableQueueInfo(directPrintAtOfflinePrintAnywhereReq.QueueInfo queueInfo)
        {
            SignID = queueInfo.signID;
            PrinterLocation = queueInfo.printerLocation;
            QueueName = queueInfo.queueName;
            QueueResID = queueInfo.queueResID;
        }
    }
}
