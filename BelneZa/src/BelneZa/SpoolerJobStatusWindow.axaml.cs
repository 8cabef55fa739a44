/*
 * Shows print spooler jobs in a window bound to a data context shared through Program. A 250 ms
 * dispatcher timer posts a SpoolerJobsUpdate task via Program.CreateUITask on each tick. Configure
 * fills in translated title and column captions, then loads the job list. Update replaces the
 * displayed jobs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections.Generic;
using SpoolerInformation;
using Avalonia.Threading;
using System;
using UICommunication;

namespace BelneZa
{
    public partial class SpoolerJobStatusWindow : Window
    {
        public DispatcherTimer UpdateTimer;

        public SpoolerJobStatusWindow()
        {
            // The context is the shared Program instance, so Configure and Update, which write to
            // that same instance, change what this window shows.
            DataContext = Program.CurrSpoolerJobStatusWindowDataContext;
            InitializeComponent();

            UpdateTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(250.0), DispatcherPriority.Normal, new EventHandler(UpdateTimerTick));
            UpdateTimer.Start();
        }

        public void OnClosing(object? sender, Avalonia.Controls.WindowClosingEventArgs e)
        {
            if (UpdateTimer != null)
            {
                // Stopping the timer ends the periodic update requests once the window is closing.
                UpdateTimer.Stop();
            }
        }

        public void Configure(List<spoolInfo> jobs)
        {
            Program.CurrSpoolerJobStatusWindowDataContext.Title = CaptionInformation.LanguageManager.GetTranslation("SeeWhatIsPrinting");
            Program.CurrSpoolerJobStatusWindowDataContext.ColumnHeader_Printer = CaptionInformation.LanguageManager.GetTranslation("Printer");
            Program.CurrSpoolerJobStatusWindowDataContext.ColumnHeader_Job = CaptionInformation.LanguageManager.GetTranslation("DocumentName");
            Program.CurrSpoolerJobStatusWindowDataContext.ColumnHeader_StartedAt = CaptionInformation.LanguageManager.GetTranslation("Started");
            Program.CurrSpoolerJobStatusWindowDataContext.ColumnHeader_Status = CaptionInformation.LanguageManager.GetTranslation("Status");
            Program.CurrSpoolerJobStatusWindowDataContext.ColumnHeader_Pages = CaptionInformation.LanguageManager.GetTranslation("PPages");
            Program.CurrSpoolerJobStatusWindowDataContext.ColumnHeader_Size = CaptionInformation.LanguageManager.GetTranslation("Size");

            Update(jobs);
        }

        public void Update(List<spoolInfo> jobs)
        {
            // The list is cleared first, so it holds only the latest snapshot; a null argument
            // leaves it empty rather than keeping stale jobs.
            Program.CurrSpoolerJobStatusWindowDataContext.Jobs.Clear();

            if (jobs != null)
            {
                foreach (spoolInfo p in jobs)
                {
                    // Each spoolInfo is wrapped in an ObservableSpoolerJobInfo for display.
                    Program.CurrSpoolerJobStatusWindowDataContext.Jobs.Add(new ObservableSpoolerJobInfo(p));
                }
            }
        }

        public void SetDefaultFocus()
        {
        }

        private void UpdateTimerTick(object? sender, EventArgs e)
        {
            Program.CreateUITask(new UIComm.UIEvent(UIComm.UItasks.SpoolerJobsUpdate, null), false);
        }
    }
}
