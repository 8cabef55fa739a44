/*
 * Holds the bindable state for a small popup window: its icon, title, topmost and visibility
 * flags, fixed English labels, and two result flags. Each annotated field becomes a generated
 * public property that raises change notifications.
 */
using System;
using Avalonia.Controls;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelneZa
{
    public partial class PrinterInstallClosePopUpWindowDataContext :
        ObservableObject
    {
        /// <summary>
        /// The icon is loaded from the main assembly's embedded assets whenever an instance is
        /// built, so that asset must exist.
        /// </summary>
        [ObservableProperty]
        WindowIcon icon =
            new WindowIcon(
                AssetLoader.Open(
                    new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/IconsWithStatus/TorrarioLogo.ico")));


        [ObservableProperty]
        string title = Program.CommonWindowTitle;

        [ObservableProperty]
        bool isTopMost;


        [ObservableProperty]
        bool isVisible = true;


        [ObservableProperty]
        string congratulation = "Congratulation";



        [ObservableProperty]
        string youAreReadyToPrint = "You are ready to print";


        [ObservableProperty]
        string openUserManual = "Open user manual";


        [ObservableProperty]
        string doNotShowAgain = "Do not show again";


        [ObservableProperty]
        string ok = "OK";


        /// <summary>
        /// Both result flags start false and change only through their generated setters.
        /// </summary>
        [ObservableProperty]
        bool resultOpenUserManual = false;

        [ObservableProperty]
        bool resultDoNotShowAgain = false;
        
        public PrinterInstallClosePopUpWindowDataContext()
        {
        }

    }



}
