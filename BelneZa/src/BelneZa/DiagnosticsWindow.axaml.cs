/*
 * Shows workstation statistics in an Avalonia window as rows of three strings: a translated label,
 * a value and an optional second value. The window uses the shared
 * Program.CurrDiagnosticsWindowDataContext as its binding source, so rows and labels written
 * through that object appear here. Configure sets the translated captions and then calls Update,
 * which empties the Data collection and rebuilds every row from a StatMgrInfo snapshot. The
 * Refresh handler only queues a request for new diagnostics. Filling the window again is left to a
 * later Update call.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CaptionInformation;
using StatisticalManager;
using UICommunication;

namespace BelneZa
{
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>
        /// The context is assigned before InitializeComponent, so the bindings created while the
        /// XAML loads resolve against the shared object.
        /// </summary>
        public DiagnosticsWindow() 
        {
            // Replace automatic DataContext. Use existing context instead
            this.DataContext = Program.CurrDiagnosticsWindowDataContext;

            // Every instance of this window binds to the same context object, so two open windows
            // would show the same Data rows.
            InitializeComponent();
        }

        // ----------------------------------------------------------------------------------------
        //                                            Methods
        // ----------------------------------------------------------------------------------------

        public void OnClick_Refresh(object? sender, RoutedEventArgs args)
        {
            // When the service is not connected, the click does nothing and no task is queued.
            // Otherwise the request carries no payload, and this handler does not touch the rows
            // itself.
            if (Program.IsConnectedToService())
                Program.CreateUITask(new UIComm.UIEvent(UIComm.UItasks.UI_GetDiagnosticsLog, null), false);
        }

        // ----------------------------------------------------------------------------------------

        public void Configure(StatMgrInfo info, bool azurePrtAvailable)
        {
            // Update labels
            Program.CurrDiagnosticsWindowDataContext.Diagnostics = LanguageManager.GetTranslation("Diagnostics");
            Program.CurrDiagnosticsWindowDataContext.Refresh = LanguageManager.GetTranslation("Refresh");
            // The window title and the heading read the same "Diagnostics" translation key.
            Program.CurrDiagnosticsWindowDataContext.Title = LanguageManager.GetTranslation("Diagnostics");

            // Update the data
            Update(info, azurePrtAvailable);
        }

        // ----------------------------------------------------------------------------------------

        public void Update(StatMgrInfo? info, bool azurePrtAvailable)
        {
            // Controller check
            if (info == null)
                return;

            // Clear every time before adding
            Program.CurrDiagnosticsWindowDataContext.Data.Clear(); // only clear here

            // Rows appear in the order they are added. The third argument is an empty string
            // wherever a row has no second value.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("DateCollected"), info.collTime.ToString(), ""));

            // The tenant row shows the name in the value column and the ID in the second column.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("Tenant"), info.tenantName, info.tenantID));

            // The version row carries the workstation ID in its second column.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("Version"), info.torrarioVersion, info.workstationId));

            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("ManagedPrinters"), info.managedPrinters.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("PrintersInTotal"), info.wsPrinters.ToString(), ""));

            // The flag is shown as a translated Yes or No. The proxy address fills the second
            // column whether or not isProxy is set.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("ActingAsProxy"), info.isProxy ? LanguageManager.GetTranslation("Yes") : LanguageManager.GetTranslation("No"), info.proxyAddress));

            // The uptime row carries the network ID in its second column.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("Uptime"), info.sysUpTime, info.networkId));

            // This label is a literal and is not looked up through LanguageManager, unlike the
            // other labels.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("Azure (token)", azurePrtAvailable ? LanguageManager.GetTranslation("Yes") : LanguageManager.GetTranslation("No"), ""));

            // Jobs
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("Documents"), "", ""));
            // The three leading spaces indent these rows beneath the "Documents" heading row,
            // whose value columns are empty.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("New"), info.jobsAdded.ToString(), ""));
            // The total is the sum of the two counters. For example, 5 printed directly and 3
            // released later show as 8.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PrintedInTotal"), (info.jobsDirectly + info.jobsReleased).ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PrintedDirectly"), info.jobsDirectly.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PrintedLater"), info.jobsReleased.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("StoredOnComputer"), info.jobOnWS.ToString(), ""));

            // Communication
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("Communication"), "", ""));
            // The average is msec divided by pkgSent, and the divisor becomes 1 when no packages
            // were sent. For example, 900 ms over 3 packages shows 300. With 0 packages the raw
            // msec value is shown.
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("AverageResponseTime"), (info.msec / ((info.pkgSent == 0) ? 1 : info.pkgSent)).ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PollingTasks"), info.tasksPolled.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PriorityTasks"), info.tasksProxy.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PackagesSent"), info.pkgSent.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("PackagesReceived"), info.pkgRecv.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("BytesSent"), info.bytesSent.ToString(), ""));
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("   " + LanguageManager.GetTranslation("BytesReceived"), info.bytesRecv.ToString(), ""));

            // Errors from the server
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("ServerResponses"), "", ""));
            // Each server error entry becomes one row with an empty label, the key as the value
            // and the count as the second column. An empty collection leaves only the heading row.
            foreach (var d in info.serverErrors)
            {
                Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("", d.Key.ToString(), d.Value.ToString()));
            }
            // Errors from the printers
            Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData(LanguageManager.GetTranslation("PrinterErrors"), "", ""));
            // Printer errors are listed the same way under their own heading, in the collection's
            // enumeration order.
            foreach (var d in info.printerErrors)
            {
                Program.CurrDiagnosticsWindowDataContext.Data.Add(new ObservableDiagnosticsData("", d.Key.ToString(), d.Value.ToString()));
            }
        }

        // ----------------------------------------------------------------------------------------

        public void SetDefaultFocus()
        {
            
        }
        
    }
}
