/*
 * Holds the bindable state of the spooler job status window. Each [ObservableProperty] field
 * becomes a generated property that raises change notifications, so the view updates when the
 * icon, title, topmost flag, visibility, column header texts or job list change.
 */
using Avalonia.Controls;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using SpoolerInformation;
using System;
using System.Collections.ObjectModel;

namespace BelneZa;

/// <summary>
/// Data context for SpoolerJobStatus Window:
/// </summary>
public partial class SpoolerJobStatusWindowDataContext : ObservableObject
{
	//  . . . . . . . . . . . . . . . . Properties . . . . . . . . . . . . . . . . . 
	//  . . . . . . . . . . Bindings . . . . . . . . . .

	[ObservableProperty]
	private WindowIcon icon = new(AssetLoader.Open(new Uri($"avares://{Program.GetMainAssemblyName()}/Assets/IconsWithStatus/TorrarioLogo.ico"), null));

	/// <summary>
	/// Read once when the object is constructed, so later changes to Program.CommonWindowTitle
	/// don't reach it.
	/// </summary>
	[ObservableProperty]
	private string title = Program.CommonWindowTitle;

	[ObservableProperty]
	private bool isTopMost;

	[ObservableProperty]
	private bool isVisible;

	[ObservableProperty]
	private string columnHeader_Printer = "Printer";

	[ObservableProperty]
	private string columnHeader_Job = "Document name";

	[ObservableProperty]
	private string columnHeader_Pages = "Pages";

	[ObservableProperty]
	private string columnHeader_Size = "Size";

	[ObservableProperty]
	private string columnHeader_StartedAt = "Started at";

	[ObservableProperty]
	private string columnHeader_Status = "Status";

	/// <summary>
	/// Adding or removing jobs notifies through the collection itself; assigning a whole new
	/// collection notifies through the generated Jobs property.
	/// </summary>
	[ObservableProperty]
	private ObservableCollection<ObservableSpoolerJobInfo> jobs = [];
}
