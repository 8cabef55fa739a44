using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using BelneZa;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MainWindowTests))]

public class MainWindowTests
{
    /// <summary>
    /// The headless platform lets windows be created and shown with no display; the assembly
    /// attribute points xUnit at this builder.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void MainWindowOpensOnTheStatusTabWithTheLogo()
    {
        var window = new MainWindow();
        window.Show();

        // Showing the window registers it as Program.CurrMainWindow.
        Assert.Same(window, Program.CurrMainWindow);
        Assert.Equal(0, window.FindControl<TabControl>("Tabs").SelectedIndex);
        Assert.Equal("Connecting to Torrario service", window.FindControl<TextBlock>("StatusText").Text);
        Assert.Contains(window.GetVisualDescendants(), v => v is Image image && image.IsVisible && image.Source != null);
    }
}
