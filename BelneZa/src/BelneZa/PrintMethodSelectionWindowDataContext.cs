/*
 * Holds the bindable state for the print method selection window: whether it is visible or
 * topmost, its icon and title, and the texts it shows. Each field below becomes a generated
 * property that raises change notifications when set. Program.BeforeWindowCreation creates the
 * instance kept in Program.CurrPrintMethodSelectionWindowDataContext.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace BelneZa
{
    public partial class PrintMethodSelectionWindowDataContext : ObservableObject
    {
        #region Public Fields
        /// <summary>
        /// The source generator turns each of these fields into a public property (IsTopMost,
        /// IsVisible, Icon and so on) whose setter raises PropertyChanged. Views must bind to, and
        /// code must assign, the property rather than the field.
        /// </summary>
        [ObservableProperty] private bool isTopMost = false;
        [ObservableProperty] private bool isVisible = false;
        /// <summary>
        /// Loaded once per instance at construction. The avares URI is built from the executing
        /// assembly's name, so the icon must be an Avalonia resource in that assembly.
        /// </summary>
        [ObservableProperty] private WindowIcon icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/IconsWithStatus/TorrarioLogo.ico"), null));
        /// <summary>
        /// Copied from Program.CommonWindowTitle at construction, so later changes to that static
        /// field don't reach an existing instance.
        /// </summary>
        [ObservableProperty] private string title = Program.CommonWindowTitle;

        [ObservableProperty] private string selectPrintMethod = "Select your preferred print method";
        [ObservableProperty] private string jobName = "Job name";
        [ObservableProperty] private string closesIn = "Closes in 30 seconds";
        [ObservableProperty] private string printNow = "Print Now";
        [ObservableProperty] private string printLater = "Print Later";
        /// <summary>
        /// Starts true, so the offline notice is shown unless ShowOfflineInfo is set to false.
        /// </summary>
        [ObservableProperty] private bool showOfflineInfo = true;
        [ObservableProperty] private string offlineInfo = "Torrario is currently offline.\nIf you select Print Later, you can only release your document when Torrario is online again.";


        #endregion Public Fields

        /********************************************************************************
        /// <summary>
        /// ReqName:ClientUI::Do_Subtask
        /// 
        /// Description:
        /// Constructor
        ///
        /// Function-Parameters:
        /// None
        ///
        /// Return-Value:
        /// None
        ///
        ///*******************************************************************************/
        public PrintMethodSelectionWindowDataContext()
        {
        }
    }
}
