/*
 * Shows a prompt asking whether a print job should print directly or later, and gives up after a
 * 30-second countdown. Configure must run first: it stores the request, fills the shared data
 * context with translated texts and starts a one-second timer. A button click or the countdown
 * reaching zero both go through CloseWithResult, which stops the timer, queues a JSON response
 * holding the request's session and closes the window. On Windows the window's minimize, maximize
 * and close buttons are disabled, and closes not made by code are cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CaptionInformation;
using Newtonsoft.Json;
using NotifyPrinting;
using System;
using System.Text;
using UICommunication;

namespace BelneZa;

public partial class PrintMethodSelectionWindow : Window
{
    public DispatcherTimer UpdateTimer;

    /// <summary>
    /// Seconds left before the window closes by itself; Configure resets it to 30.
    /// </summary>
    private int RemainingSeconds = 30;

    private printLaterReq Request;

    public PrintMethodSelectionWindow()
    {
        // Bindings read the shared Program object, so the values Configure writes there show up in
        // this window.
        DataContext = Program.CurrPrintMethodSelectionWindowDataContext;

        InitializeComponent();

        Opened += (sender, e) =>
        {
            if (OperatingSystem.IsWindows()) // Disable minimize and close buttons
            {
                var platformHandle = TryGetPlatformHandle();
                // The handle stays null when the platform offers none, and then the buttons are
                // left as they are.
                var windowHandle = platformHandle is { } rsh ? rsh.Handle : (nint?)null;
                if (windowHandle.HasValue)
                {
                    Program.PlatformSpecificCalls.DisableMinimizeMaximizeOfWindow(windowHandle.Value);
                    Program.PlatformSpecificCalls.DisableCloseOfWindow(windowHandle.Value);
                }
            }
        };
    }

    //-------------------------------------------------------------------------------------

    public void OnClosed(object sender, EventArgs e)
    {
        // UpdateTimer is null when Configure never ran.
        if (UpdateTimer != null)
        {
            UpdateTimer.Stop();
        }
    }

    //-------------------------------------------------------------------------------------

    /// <summary>
    /// Prevent ALT+F4 from closing the window
    /// </summary>
    public void OnClosing(object sender, WindowClosingEventArgs e)
    {
        // Close() calls from CloseWithResult count as programmatic and still go through, while
        // Alt+F4 and other closes by the user are cancelled.
        if (!e.IsProgrammatic)
        {
            e.Cancel = true;
        }
    }

    //-------------------------------------------------------------------------------------

    public void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs args)
    {
        // A minimized or maximized state is put back to Normal, so the prompt stays visible at its
        // usual size.
        if (args.Property == WindowStateProperty
            && args.NewValue != null
            && (WindowState)args.NewValue != WindowState.Normal)
        {
            Program.FireOnce((int)Program.FireOnceIDs.OnPropertyChanged, () =>
            {
                WindowState = WindowState.Normal;
            });
        }
    }

    //-------------------------------------------------------------------------------------

    public void Configure(printLaterReq req)
    {
        Request = req;

        Program.CurrPrintMethodSelectionWindowDataContext.SelectPrintMethod = LanguageManager.GetTranslation("SelectPrintMethod");
        Program.CurrPrintMethodSelectionWindowDataContext.PrintLater = LanguageManager.GetTranslation("PrintLater");
        Program.CurrPrintMethodSelectionWindowDataContext.PrintNow = LanguageManager.GetTranslation("PrintDirectly");

        Program.CurrPrintMethodSelectionWindowDataContext.JobName = req.jobName;

        Program.CurrPrintMethodSelectionWindowDataContext.ShowOfflineInfo = req.serverIsOffline;
        Program.CurrPrintMethodSelectionWindowDataContext.OfflineInfo = LanguageManager.ConvertToMultiline(LanguageManager.GetTranslation("TorrarioIsOfflinePleasePrintDirectly"));

        // The reset makes a reused window start again from 30.
        RemainingSeconds = 30;
        Program.CurrPrintMethodSelectionWindowDataContext.ClosesIn = LanguageManager.GetTranslation("ClosesInSeconds", RemainingSeconds.ToString());

        // Each call makes a new timer, and its ticks run on the UI thread.
        UpdateTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, UpdateTimerTick);
        UpdateTimer.Start();
    }

    //-------------------------------------------------------------------------------------

    public void SetDefaultFocus()
    {
        // Reads Request, so Configure must have run before this is called.
        if (Request.printLater)
        {
            PrintLaterButton.Focus(Avalonia.Input.NavigationMethod.Tab);
        }
        else
        {
            PrintNowButton.Focus(Avalonia.Input.NavigationMethod.Tab);
        }
    }

    //-------------------------------------------------------------------------------------

    private void UpdateTimerTick(object sender, EventArgs e)
    {
        // Example: after the 30th tick the count is 0, the label shows 0, and the check below
        // closes the window on that same tick.
        if (RemainingSeconds > 0)
        {
            --RemainingSeconds;
            Program.CurrPrintMethodSelectionWindowDataContext.ClosesIn = LanguageManager.GetTranslation("ClosesInSeconds", RemainingSeconds.ToString());
        }

        // This is a separate check, so a count that is already 0 still closes the window.
        if (RemainingSeconds <= 0)
        {
            // On timeout the request's own printLater choice becomes the answer, which is the
            // button that SetDefaultFocus selected.
            CloseWithResult(Request.printLater);
        }
    }

    //-------------------------------------------------------------------------------------

    private void CloseWithResult(bool isPrintLater)
    {
        // Stopping the timer first keeps later ticks from calling this method a second time.
        UpdateTimer.Stop();

        printLaterRsp rsp = new printLaterRsp();
        rsp.sess = Request.sess;
        rsp.printLater = isPrintLater;

        // The response carries the request's session so the background service can match it to the
        // job; the event is only queued, so the window closes without waiting for delivery.
        Program.CreateUITask(new UIComm.UIEvent(UIComm.UItasks.UI_TASK_PRINTLATER, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rsp))), false);

        Close();
    }

    //-------------------------------------------------------------------------------------

    public void OnClickedPrintNow(Object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        CloseWithResult(false);
    }

    //-------------------------------------------------------------------------------------

    public void OnClickedPrintLater(Object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        CloseWithResult(true);
    }

    //-------------------------------------------------------------------------------------

}
