using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Threading;
using JobInformation;

namespace BelneZa;

/// <summary>
/// Window for displaying the pending jobs.
/// </summary>
public partial class JobManagerJobStatusWindow : Window
{
    /// <summary>
    /// Timer for automatic update
    /// </summary>
    public DispatcherTimer? UpdateTimer = null;

    /// <summary>
    /// Constructor
    /// </summary>
    public JobManagerJobStatusWindow()
    {
        // The data context is a shared object owned by Program, so Configure and Update write to
        // the same instance the bindings read.
        DataContext = Program.CurrJobManagerJobStatusWindowDataContext;
        InitializeComponent();

        UpdateTimer = new DispatcherTimer(
            TimeSpan.FromMilliseconds(250),
            DispatcherPriority.Normal,
            UpdateTimerTick);
        UpdateTimer.Start();
    }

    // ***********************************************************************
    /// <summary>
    /// stops the update timer when closing the window
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">event</param>
    public void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (UpdateTimer != null)
        {
            // Without stopping here, the timer would keep queuing status requests after the window
            // has closed.
            UpdateTimer.Stop();
        }
    }

    // ***********************************************************************
    /// <summary>
    /// Configure the content of the window.
    /// </summary>
    /// <param name="jobs">pending jobs</param>
    public void Configure(List<JobDataForUI> jobs)
    {
        Program.CurrJobManagerJobStatusWindowDataContext.ColumnHeader_Printer = CaptionInformation.LanguageManager.GetTranslation("Printer");
        Program.CurrJobManagerJobStatusWindowDataContext.ColumnHeader_Job = CaptionInformation.LanguageManager.GetTranslation("DocumentName");
        Program.CurrJobManagerJobStatusWindowDataContext.ColumnHeader_Pages = CaptionInformation.LanguageManager.GetTranslation("PPages");
        Program.CurrJobManagerJobStatusWindowDataContext.ColumnHeader_Size = CaptionInformation.LanguageManager.GetTranslation("Size");

        // The headers are set before the rows are filled.
        Update(jobs);
    }

    // ***********************************************************************
    /// <summary>
    /// Displays/updates the jobs received as a parameter in the window.
    /// </summary>
    /// <param name="jobs">the jobs to be displayed in the window</param>
    public void Update(List<JobDataForUI> jobs)
    {
        // The list is cleared first, so each call replaces all rows instead of appending to them.
        // A null list therefore leaves the grid empty.
        Program.CurrJobManagerJobStatusWindowDataContext.Jobs.Clear();
        if (jobs != null)
        {
            foreach (var item in jobs)
            {
                // Each entry is wrapped in a new observable item on every refresh, so the grid's
                // current selection refers to items that are discarded here.
                Program.CurrJobManagerJobStatusWindowDataContext.Jobs.Add(new ObservableJobManagerJobInfo(item));
            }
        }
    }

    // ***********************************************************************
    /// <summary>
    /// Not used
    /// </summary>
    public void SetDefaultFocus()
    {
    }

    // ***********************************************************************
    /// <summary>
    /// event handler for the update timer
    /// </summary>
    private void UpdateTimerTick(object? sender, EventArgs e)
    {
        // Each tick only queues a request for fresh job data and does not touch the grid itself.
        // The reply is expected to come back through Update, which rebuilds the list. A request is
        // issued every 250 ms for as long as the timer runs.
        Program.CreateUITask(new UICommunication.UIComm.UIEvent(UICommunication.UIComm.UItasks.GetJobManagerStatusWindowData, null), false);
    }
}
