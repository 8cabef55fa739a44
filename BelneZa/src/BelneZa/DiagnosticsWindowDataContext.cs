/*
 * Holds the bindable state of a diagnostics window: its icon, title, topmost and visibility flags,
 * an initially empty list of diagnostics entries, and two label texts. Each private field marked
 * ObservableProperty gets a generated public property that raises change notifications.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using StatisticalManager;
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace BelneZa
{
    public partial class DiagnosticsWindowDataContext : ObservableObject
    {
        #region Window
        [ObservableProperty]
        private WindowIcon icon;

        [ObservableProperty]
        private string title;

        [ObservableProperty]
        private bool isTopMost;
    
        [ObservableProperty]
        private bool isVisible;
        #endregion

        #region General
        [ObservableProperty]
        private ObservableCollection<ObservableDiagnosticsData> data;

        [ObservableProperty]
        private string diagnostics;

        [ObservableProperty]
        private string refresh;
        #endregion

        #region Constructor

        public DiagnosticsWindowDataContext()
        {
            // The avares URI points into the main assembly, so the icon must be embedded there as
            // an Avalonia resource.
            Icon = new WindowIcon(AssetLoader.Open(new Uri(@"avares://" + Program.GetMainAssemblyName() + @"/Assets/IconsWithStatus/TorrarioLogo.ico")));

            Title = Program.CommonWindowTitle;

            // Starts empty; adding items later updates bound lists without replacing Data.
            Data = new ObservableCollection<ObservableDiagnosticsData>();
            Diagnostics = "Diagnostics";
            Refresh = "Refresh";
        }
        #endregion

    }
}
