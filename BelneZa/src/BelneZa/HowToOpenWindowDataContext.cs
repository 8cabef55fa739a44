/*
 * Holds the bindable state for a window that tells the user how to open the app from the
 * notification area. The CommunityToolkit generator turns each [ObservableProperty] field into a
 * public property that raises change notifications, so a bound view picks up new values.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia;
using System;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelneZa
{
    public partial class HowToOpenWindowDataContext : ObservableObject
    {
        /// <summary>
        /// The URI is built from the main assembly's name, so the icon must be embedded as an
        /// Avalonia asset in that assembly.
        /// </summary>
        [ObservableProperty]
        WindowIcon icon = new WindowIcon(AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/IconsWithStatus/TorrarioLogo.ico")));

        [ObservableProperty]
        string title = "Tungsten BelneZa";

        [ObservableProperty]
        bool isTopMost = false;

        [ObservableProperty]
        bool isVisible = true;

        /// <summary>
        /// These texts form a heading, two steps and a button label.
        /// </summary>
        [ObservableProperty]
        string instructions_HeadLine = "Open Tungsten BelneZa:";

        [ObservableProperty]
        string instructions_Bullet1 = "Select the arrow next to the notification area on the task bar.";

        [ObservableProperty]
        string instructions_Bullet2 = "Select the Tungsten BelneZa icon.";

        [ObservableProperty]
        string ok = "OK";
    }
}
