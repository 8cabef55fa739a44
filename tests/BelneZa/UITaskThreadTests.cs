using System.Threading;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BelneZa;
using UICommunication;
using Xunit;

public class UITaskThreadTests
{
    [AvaloniaFact]
    public void ServiceDisconnectedReturnsTheWindowToConnecting()
    {
        new MainWindow().Show();
        var ui = new UITaskThread();
        ui.Start();
        try
        {
            // Pump the dispatcher for about a second so the window's startup work runs before the
            // event.
            for (int i = 0; i < 10; i++, Thread.Sleep(100))
                Dispatcher.UIThread.RunJobs();
            Program.CurrMainWindowDataContext.StatusTab_InformationalText = "signed in";
            ui.EnqEvent(new UIComm.UIEvent(UIComm.UItasks.ServiceDisconnected), false);
            // The handler's change reaches the window through the dispatcher, so pump it for up to
            // four seconds (40 × 100 ms).
            for (int i = 0; i < 40 && Program.CurrMainWindowDataContext.StatusTab_InformationalText == "signed in"; i++)
            {
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(100);
            }
            Assert.Equal("Connecting to Torrario service", Program.CurrMainWindowDataContext.StatusTab_InformationalText);
        }
        finally
        {
            ui.Stop();
        }
    }
}
