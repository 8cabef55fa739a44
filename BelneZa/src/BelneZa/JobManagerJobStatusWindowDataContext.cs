/*
 * Holds the bindable state of a job status window: its icon, title, top-most and visibility flags,
 * the text of each table column header, and a collection of job entries. Each [ObservableProperty]
 * field makes the toolkit generate a public property that raises PropertyChanged when set, which
 * is why the class is partial.
 */
#region Imports
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
#endregion Imports

namespace BelneZa
{
  public partial class JobManagerJobStatusWindowDataContext : ObservableObject
  {
    #region Public properties

    /// <summary>
    /// The icon is loaded once per instance from an avares URI built from the main assembly name,
    /// so the .ico must be embedded at that path in that assembly.
    /// </summary>
    [ObservableProperty]
    private WindowIcon icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri(@"avares://" + BelneZa.Program.GetMainAssemblyName() + @"/Assets/IconsWithStatus/TorrarioLogo.ico")));

    [ObservableProperty]
    private string title = @"See all managed jobs";

    [ObservableProperty]
    private bool isTopMost = false;

    [ObservableProperty]
    private bool isVisible = false;

    #region Column headers

    /// <summary>
    /// Headers are properties rather than fixed strings, so setting one at runtime notifies
    /// bindings and changes the header text.
    /// </summary>
    [ObservableProperty]
    private string columnHeader_Printer = @"Printer";

    [ObservableProperty]
    private string columnHeader_Queue = @"Queue";

    [ObservableProperty]
    private string columnHeader_Job = @"Document name";

    [ObservableProperty]
    private string columnHeader_Mode = @"Mode";

    [ObservableProperty]
    private string columnHeader_Pages = @"Pages";

    [ObservableProperty]
    private string columnHeader_Size = @"Size";

    [ObservableProperty]
    private string columnHeader_Pdl = @"PDL";

    [ObservableProperty]
    private string columnHeader_ServerState = @"Server state";

    [ObservableProperty]
    private string columnHeader_JobStatus = @"Job status";

    [ObservableProperty]
    private string columnHeader_Submitted = @"Submitted";

    [ObservableProperty]
    private string columnHeader_Restored = @"Restored";

    #endregion Column headers

    /// <summary>
    /// This is a list of all displayable
    /// jobs.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ObservableJobManagerJobInfo> jobs = new();

    #endregion Public properties
  }
}
