/*
 * Shows a dialog that lists printers for a job and lets the user pick one within a 30-second
 * countdown. The current queue comes first, followed by the request's compatible queues in the
 * order they were received. Configure fills the shared data context and starts a one-second
 * DispatcherTimer. Each tick updates the countdown text. At zero, or when Select is clicked,
 * CloseWithResult sends the request's session and the chosen queue's resource ID as JSON in a UI
 * task, then closes the window. User-initiated closing is cancelled, so the window ends through
 * CloseWithResult. Configure must run before a tick or Select, because CloseWithResult reads
 * Request and UpdateTimer.
 */
using System;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CaptionInformation;
using NotifyPrinting;
using Newtonsoft.Json;
using UICommunication;

namespace BelneZa
{
    public partial class DirectPrintAtOfflinePrintAnywhereWindow : Window
    {
        public DirectPrintAtOfflinePrintAnywhereWindow()
        {
            // The window binds to the shared Program data-context object, so the values Configure
            // writes there later appear in this window.
            DataContext = Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext;

            this.InitializeComponent();
            // The native handle is read only after the window has opened, and only on Windows,
            // before the minimize, maximize and close buttons are disabled.
            this.Opened += (sender, e) =>
            {
                if (OperatingSystem.IsWindows())
                {
                    var platformHandle = this.TryGetPlatformHandle();
                    var hWnd = platformHandle?.Handle;
                    if (hWnd != null)
                    {
                        Program.PlatformSpecificCalls.DisableMinimizeMaximizeOfWindow(hWnd.Value);
                        Program.PlatformSpecificCalls.DisableCloseOfWindow(hWnd.Value);
                    }
                }
            };
        }

        /// <summary>
        /// Stays null until Configure creates it, which is why OnClosed checks for null before
        /// stopping it.
        /// </summary>
        public DispatcherTimer? UpdateTimer;

        public void OnClosed(object sender, EventArgs e)
        {
            if (UpdateTimer != null)
            {
                UpdateTimer.Stop();
            }
        }

        public void OnClosing(object sender, WindowClosingEventArgs e)
        {
            // Only closes started by the user are cancelled; the this.Close() call in
            // CloseWithResult is programmatic and goes through.
            if (!e.IsProgrammatic)
            {
                e.Cancel = true;
            }
        }

        public void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.Property == Window.WindowStateProperty)
            {
                if (args.NewValue != null)
                {
                    // A minimized or maximized state is put back to Normal, wrapped in
                    // Program.FireOnce under this handler's ID.
                    if ((WindowState)args.NewValue != WindowState.Normal)
                    {
                        Program.FireOnce((int)Program.FireOnceIDs.OnPropertyChanged, () =>
                        {
                            this.WindowState = WindowState.Normal;
                        });
                    }
                }
            }
        }

        private directPrintAtOfflinePrintAnywhereReq Request;
        public void Configure(directPrintAtOfflinePrintAnywhereReq req)
        {
            Request = req;

            // A missing clientHideSignId counts as false, so the Sign ID column is shown by
            // default.
            bool hideSignId = (ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId != null ? ConfigurationUtils.ConfigInfoUtils.getConfiguration().clientHideSignId.Value : false);
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.IsSignIDColumnVisible = !hideSignId;
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.SelectAPrinterToUse = LanguageManager.GetTranslation("SelectAPrinterToUse");
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.Select = LanguageManager.GetTranslation("Select");
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.JobName = req.jobName;
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.OfflineInfo = LanguageManager.ConvertToMultiline(LanguageManager.GetTranslation("TorrarioIsOfflineSelectDifferentPrinter", req.currentQueueName));
            // Resetting the count before the first text is set makes a reconfigured window start
            // again at 30.
            RemainingSeconds = 30;
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.ClosesIn = LanguageManager.GetTranslation("ClosesInSeconds", RemainingSeconds.ToString());

            // Cleared so that a second Configure does not append to the old list. The
            // current-printer entry added next has an empty QueueResID, so choosing it gives the
            // same empty selectedResID as choosing nothing.
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.PrinterList.Clear();

            // first, list the printer that the user is currently having installed, as a courtesy for printing the job at the currently installed printer as well
            Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.PrinterList.Add(new ObservableQueueInfo()
            {
                SignID = "",
                QueueName = Request.currentQueueName,
                PrinterLocation = LanguageManager.GetTranslation("YourCurrentPrinter"),
                QueueResID = ""
            });

            // then list in the order received from the server
            foreach (var aQueue in Request.compatibleQueues)
            {
                Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.PrinterList.Add(new ObservableQueueInfo(aQueue));
            }

            // Start the update timer
            UpdateTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, UpdateTimerTick);
            // Ticks run on the UI dispatcher, so UpdateTimerTick can change bound text and close
            // the window directly.
            UpdateTimer.Start();
        }

        public void SetDefaultFocus()
        {
            this.SelectButton.Focus(NavigationMethod.Tab);
        }

        private void UpdateTimerTick(object? sender, EventArgs e)
        {
            // Starting from 30, the first tick shows 29 and the thirtieth shows 0. The second
            // check then closes the window about 30 seconds after Configure. The guard keeps the
            // count from going below zero.
            if (RemainingSeconds > 0)
            {
                RemainingSeconds--;
                Program.CurrDirectPrintAtOfflinePrintAnywhereWindowDataContext.ClosesIn = LanguageManager.GetTranslation("ClosesInSeconds", RemainingSeconds.ToString());
            }

            if (RemainingSeconds <= 0)
            {
                CloseWithResult();
            }
        }

        private int RemainingSeconds = 30;

        private void CloseWithResult()
        {
            // Stopping the timer first keeps a later tick from calling CloseWithResult a second
            // time after Select.
            UpdateTimer.Stop();

            // Prepare the result
            var rsp = new directPrintAtOfflinePrintAnywhereRsp();
            rsp.sess = Request.sess;

            if (Printers.SelectedItem == null)
            {
                rsp.selectedResID = "";
            }
            else
            {
                // The row's QueueResID becomes the result; the session is copied from the request
                // so the receiver can match the reply.
                rsp.selectedResID = (Printers.SelectedItem as ObservableQueueInfo).QueueResID;
            }

            // Fire UI response
            Program.CreateUITask(new UIComm.UIEvent(UIComm.UItasks.SPOOLSERVICE_DIRECT_PRINT_AT_OFFLINE_PRINT_ANYWHERE_DONE, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rsp))), false);

            // The window closes only after the response task has been created.
            this.Close();
        }

        /// <summary>
        /// Select and the timeout share CloseWithResult, so both produce the same response format.
        /// </summary>
        public void OnClickedSelect(object sender, RoutedEventArgs args)
        {
            // Caller controls what to select, we just control when to return
            CloseWithResult();
        }
    }
}
