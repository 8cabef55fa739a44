/*
 * Holds the state and text for a printer-picker window as a view model. Each private field marked
 * with ObservableProperty gets a generated public property that raises change notifications, so
 * the bound window updates when a caller sets it. There are no methods: callers configure the
 * window by setting these properties after construction.
 */
using System;
using System.Collections.ObjectModel;
using avaloniaControls = Avalonia.Controls;

using CommunityToolkit.Mvvm.ComponentModel;

namespace BelneZa
{
    /// <summary>
    /// The view model for the Direct print window to be shown when Torrario Anywhere is offline
    /// </summary>
    public partial class DirectPrintAtOfflinePrintAnywhereWindowDataContext : ObservableObject
    {
        /// <summary>
        /// The icon is loaded eagerly in the field initializer, so constructing this view model
        /// opens an avares asset from the main assembly; a missing or renamed TorrarioLogo.ico
        /// makes construction throw.
        /// </summary>
        [ObservableProperty]
        private avaloniaControls.WindowIcon icon = new avaloniaControls.WindowIcon(Avalonia.Platform.AssetLoader.Open(
            new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/IconsWithStatus/TorrarioLogo.ico")));

        /// <summary>
        /// Copied from Program.CommonWindowTitle once, when the object is built; later changes to
        /// that value are not picked up.
        /// </summary>
        [ObservableProperty]
        private string title = Program.CommonWindowTitle;

        /// <summary>
        /// With both defaults false, the window starts hidden and not on top until a caller sets
        /// the generated properties.
        /// </summary>
        [ObservableProperty]
        private bool isTopMost = false;

        [ObservableProperty]
        private bool isVisible = false;

        /// <summary>
        /// The sign ID column is shown by default, matching the sample entries, which mostly carry
        /// sign IDs.
        /// </summary>
        [ObservableProperty]
        private bool isSignIDColumnVisible = true;

        [ObservableProperty]
        private string selectAPrinterToUse = "Select a printer to use";

        [ObservableProperty]
        private string jobName = "Job name";

        /// <summary>
        /// This is fixed text; anything counting down must set ClosesIn through the generated
        /// property so the binding refreshes.
        /// </summary>
        [ObservableProperty]
        private string closesIn = "Closes in 30 seconds";

        [ObservableProperty]
        private string select = "Select";

        /// <summary>
        /// The message is joined with "\n" into three separate lines.
        /// </summary>
        [ObservableProperty]
        private string offlineInfo = "Torrario is currently offline." + "\n" +
                                        "You cannot release your documents from Torrario Anywhere until Torrario is online again." + "\n" +
                                        "Consider printing your document now by selecting a different printer.";

        
        /// <summary>
        /// Adding or removing entries notifies through the collection itself, while replacing the
        /// whole list must go through the generated PrinterList setter.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ObservableQueueInfo> printerList = new ObservableCollection<ObservableQueueInfo>() 
        {
            new ObservableQueueInfo()
            {
                // The first entry has an empty sign ID, and the entries are identified by
                // QueueResID values rid0 to rid4.
                SignID = "",
                PrinterLocation = "Everywhere",
                QueueName = "Torrario Anywhere",
                QueueResID = "rid0",
            },
            new ObservableQueueInfo()
            {
                SignID = "QWE",
                PrinterLocation = "Main office",
                QueueName = "Print Queue One",
                QueueResID = "rid1",
            },
            new ObservableQueueInfo()
            {
                SignID = "TYU",
                PrinterLocation = "",
                QueueName = "Print Queue Two",
                QueueResID = "rid2",
            },
            new ObservableQueueInfo()
            {
                SignID = "ASD",
                PrinterLocation = "Main office",
                QueueName = "Print Queue Three",
                QueueResID = "rid3",
            },
            new ObservableQueueInfo()
            {
                SignID = "IOP",
                PrinterLocation = "",
                QueueName = "Print Queue Four",
                QueueResID = "rid4",
            }
        };

    }
}
