/*
 * Holds the bindable state of the main window as public properties that CommunityToolkit.Mvvm
 * generates from the annotated fields, and keeps a few derived properties in step with their
 * inputs. The class listens to its own PropertyChanged event. A change of
 * InstallTab_ShowPrinterList or InstallTab_IsInstallationStarted recomputes the Add and Cancel
 * visibility flags. A change of DriverConfigurationTab_CurrentStep rewrites the ten per-step flags
 * of the driver configuration tab. The constructor subscribes first and then runs each
 * recomputation once, so the derived values are consistent before any setter is called.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelneZa
{
    // This file contains the public properties of the UI of the Client main window.
    // WARNING: Changing public UI properties breaks translation of UI texts! (A translator does not know the names of UI properties.)
    // In addition, removing or changing UI texts breaks any translations that are already done!
    // However, renaming private, non-UI properties can be done freely.
    public partial class MainWindowDataContext : ObservableObject
    {
        // WARNING: Do not remove any enum values, because backward compatibility is essential for releasing updates!
        public enum SelectedTabEnum
        {
            /// <summary>
            /// The explicit numbers keep each member's integer value fixed even if members are
            /// reordered or inserted; note that SelectedTab below is stored as a plain int, not as
            /// this enum type.
            /// </summary>
            StatusTab = 0,
            InstallTab = 1,
            DriverConfigTab = 2
        }


        // Global window properties are merged here instead of having a separate file, because focus is on the model, not on the way the data is organized.

        [ObservableProperty]
        bool _UseCustomLogo;

        /// <summary>
        /// Each annotated field gets a generated public property named without the leading
        /// underscore (here CustomLogo). Its setter raises PropertyChanged only when the new value
        /// differs from the stored one, so assigning an unchanged value triggers no recomputation
        /// in the handler below. This field has no initializer and stays null until assigned.
        /// </summary>
        [ObservableProperty]
        Bitmap _CustomLogo;


        /// <summary>
        /// Field initializers run before the constructor body, so the icon resource is opened from
        /// the application's assets on every construction of this class.
        /// </summary>
        [ObservableProperty]
        WindowIcon _Icon = new WindowIcon(AssetLoader.Open(new Uri(@"avares://" + Program.GetMainAssemblyName() + @"/Assets/IconsWithStatus/TorrarioLogo.ico")));

        /// <summary>
        /// Set from a static member of Program when the instance is created; later changes to that
        /// member do not reach Title unless it is assigned again.
        /// </summary>
        [ObservableProperty]
        string _Title = Program.CommonWindowTitle;

        [ObservableProperty]
        bool _IsTopMost;

        [ObservableProperty]
        bool _IsVisible;

        // Something to remember which tab is active.
        [ObservableProperty]
        int _SelectedTab;

        // Gif image while the client retrieves required connections to the Torrario service or network.
        [ObservableProperty]
        string _AnimatedLoaderResource = "avares://" + Program.GetMainAssemblyName() + "/Assets/ajax-loader.gif";


        /// <summary>
        /// The key, parameter and displayed text are independent fields here; changing the key or
        /// parameter does not rewrite StatusTab_InformationalText in the constructor or the
        /// handler.
        /// </summary>
        [ObservableProperty]
        string _StatusTab_InformationalText_CaptionKey = "ConnectingToService";

        [ObservableProperty]
        string _StatusTab_InformationalText_CaptionParam = "Torrario";

        [ObservableProperty]
        string _StatusTab_InformationalText = "Connecting to Torrario service";

        [ObservableProperty]
        bool _StatusTab_HasInfoForUser = true;


        [ObservableProperty]
        bool _InstallTab_ShowNoPrinters;

        /// <summary>
        /// One of the two inputs of the Add/Cancel visibility; every change re-runs both
        /// __SetFromDependencies methods through the PropertyChanged handler.
        /// </summary>
        [ObservableProperty]
        bool _InstallTab_ShowPrinterList;

        [ObservableProperty]
        bool _InstallTab_ShowInstallationResults = true;

        [ObservableProperty]
        string _InstallTab_NoPrintersText1 = "No printers to add";

        [ObservableProperty]
        string _InstallTab_NoPrintersText2 = "Unknown network";

        [ObservableProperty]
        string _InstallTab_SelectPrinterToAdd = "Add printers and install print drivers automatically. Choose printers and select Add.";

        [ObservableProperty]
        string _InstallTab_SearchForPrinter = "Search for printer";

        [ObservableProperty]
        string _InstallTab_Add = "Add";

        [ObservableProperty]
        string _InstallTab_Cancel = "Cancel";

        [ObservableProperty]
        string _InstallTab_Finish = "Finish";

        [ObservableProperty]
        string _InstallTab_PrinterInstallationStatus = "Printer installation status";

        [ObservableProperty]
        bool _InstallTab_IsVisible_NoPrintersText2 = true;

        [ObservableProperty]
        int _InstallTab_ProgressPercentage = 40;

        /// <summary>
        /// Not derived by the handler, unlike IsVisible_Add, so it stays false until assigned and
        /// can disable a visible Add button.
        /// </summary>
        [ObservableProperty]
        bool _InstallTab_IsEnabled_Add;

        /// <summary>
        /// Derived value: a direct assignment lasts only until the next change of ShowPrinterList
        /// or IsInstallationStarted overwrites it.
        /// </summary>
        [ObservableProperty]
        bool _InstallTab_IsVisible_Add;

        /// <summary>
        /// Derived in the same way as IsVisible_Add, with the opposite dependence on
        /// IsInstallationStarted.
        /// </summary>
        [ObservableProperty]
        bool _InstallTab_IsVisible_Cancel;

        /// <summary>
        /// Second input of the Add/Cancel visibility; changing it re-runs both recomputations.
        /// </summary>
        [ObservableProperty]
        bool _InstallTab_IsInstallationStarted;

        [ObservableProperty]
        bool _InstallTab_IsSignIDColumnVisible = true;

        [ObservableProperty]
        bool _InstallTab_IsActiveMarkColumnVisible = true;

        /// <summary>
        /// The collections are created once per instance. Replacing a whole collection raises
        /// PropertyChanged for its property, while adding or removing items raises only that
        /// collection's own CollectionChanged event.
        /// </summary>
        [ObservableProperty]
        ObservableCollection<ObservablePrinterListItem> _InstallTab_FilteredPrinterList = new ObservableCollection<ObservablePrinterListItem>();

        [ObservableProperty]
        ObservableCollection<ObservablePrinterListItem> _InstallTab_AllPrinterList = new ObservableCollection<ObservablePrinterListItem>();

        [ObservableProperty]
        ObservableCollection<ObservablePrinterListItem> _InstallTab_InstallationResults = new ObservableCollection<ObservablePrinterListItem>();


        [ObservableProperty]
        string _DriverConfigurationTab_Header = "Print driver configuration";

        [ObservableProperty]
        string _DriverConfigurationTab_Step1_Text = "Downloading print driver.";

        [ObservableProperty]
        string _DriverConfigurationTab_Step2_Text = "Adding temporary printer.";

        [ObservableProperty]
        string _DriverConfigurationTab_Step3_Text = "Make your changes in the 'properties' dialog and select OK.";

        [ObservableProperty]
        string _DriverConfigurationTab_Step4_Text = "Saving print driver configuration.";

        [ObservableProperty]
        string _DriverConfigurationTab_Step5_Text = "Deleting printer.";

        /// <summary>
        /// Drives all ten flags below. Zero and any value outside 1 to 6 clear them. Values 1 to 5
        /// mark the earlier steps done and the current one in progress, and 6 marks all five done.
        /// </summary>
        [ObservableProperty]
        int _DriverConfigurationTab_CurrentStep;

        /// <summary>
        /// The step flags are derived; assigning one directly lasts only until the next change of
        /// DriverConfigurationTab_CurrentStep.
        /// </summary>
        [ObservableProperty]
        bool _DriverConfigurationTab_Step1_InProgress;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step1_Done;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step2_InProgress;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step2_Done;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step3_InProgress;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step3_Done;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step4_InProgress;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step4_Done;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step5_InProgress;

        [ObservableProperty]
        bool _DriverConfigurationTab_Step5_Done;

        public MainWindowDataContext()
        {
            // Subscribing before the initial calls means their assignments also raise
            // PropertyChanged; the handler ignores those property names, so no recursion follows.
            PropertyChanged += MainWindowDataContext_PropertyChanged;

            // Calculate a dependent property by calling the dependent property's setter:
            InstallTab_IsVisible_Add__SetFromDependencies();
            // With default values ShowPrinterList and IsInstallationStarted are both false, so Add
            // and Cancel both start hidden.
            InstallTab_IsVisible_Cancel__SetFromDependencies();
            // CurrentStep defaults to 0, so this takes the reset branch and every step flag starts
            // false.
            DriverConfigurationTab_UpdateByCurrentStep();
        }

        void InstallTab_IsVisible_Add__SetFromDependencies()
        {
            // Add and Cancel are never visible together, because both need the printer list shown
            // and IsInstallationStarted selects exactly one of them. With the list shown and
            // installation not started, Add is true and Cancel false. With the list shown and
            // installation started, Add is false and Cancel true. With the list hidden, both are
            // false.
            InstallTab_IsVisible_Add = InstallTab_ShowPrinterList && !InstallTab_IsInstallationStarted;
        }

        void InstallTab_IsVisible_Cancel__SetFromDependencies()
        {
            InstallTab_IsVisible_Cancel = InstallTab_ShowPrinterList && InstallTab_IsInstallationStarted;
        }

        /// <summary>
        /// The names are compared with nameof of the generated properties, so renaming an input
        /// field breaks compilation here instead of silently skipping the recomputation.
        /// </summary>
        private void MainWindowDataContext_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The addressing of the following dependent properties is explicit by intention.
            // Reason:  Readability.
            // This way the programmer can see when dependent properties being processed.
            // If generalized, this would be indirect and would run the risk of overlooking data flow calculation.

            if (e.PropertyName == nameof(InstallTab_ShowPrinterList)
                || e.PropertyName == nameof(InstallTab_IsInstallationStarted)
               )
            {
                // Both recomputations run for either input, because each visibility flag depends
                // on both inputs.
                InstallTab_IsVisible_Add__SetFromDependencies();
                InstallTab_IsVisible_Cancel__SetFromDependencies();
            }

            if (e.PropertyName == nameof(DriverConfigurationTab_CurrentStep))
            {
                DriverConfigurationTab_UpdateByCurrentStep();
            }
        }

        private void DriverConfigurationTab_UpdateByCurrentStep()
        {
            // Values below 1 or above 6, including the default 0 and negatives, land here. The
            // branches are separate ifs rather than an else-if chain, but their conditions exclude
            // each other, so at most one branch writes the flags per call.
            if (DriverConfigurationTab_CurrentStep < 1 || DriverConfigurationTab_CurrentStep > 6)
            {
                // Reset to 0
                DriverConfigurationTab_Step1_InProgress = false;
                DriverConfigurationTab_Step1_Done = false;
                DriverConfigurationTab_Step2_InProgress = false;
                DriverConfigurationTab_Step2_Done = false;
                DriverConfigurationTab_Step3_InProgress = false;
                DriverConfigurationTab_Step3_Done = false;
                DriverConfigurationTab_Step4_InProgress = false;
                DriverConfigurationTab_Step4_Done = false;
                DriverConfigurationTab_Step5_InProgress = false;
                DriverConfigurationTab_Step5_Done = false;
            }

            // In every branch all ten flags are written, so no flag keeps a stale value from the
            // previous step whichever way CurrentStep moves.
            if (DriverConfigurationTab_CurrentStep == 1)
            {
                DriverConfigurationTab_Step1_InProgress = true;
                DriverConfigurationTab_Step1_Done = false;
                DriverConfigurationTab_Step2_InProgress = false;
                DriverConfigurationTab_Step2_Done = false;
                DriverConfigurationTab_Step3_InProgress = false;
                DriverConfigurationTab_Step3_Done = false;
                DriverConfigurationTab_Step4_InProgress = false;
                DriverConfigurationTab_Step4_Done = false;
                DriverConfigurationTab_Step5_InProgress = false;
                DriverConfigurationTab_Step5_Done = false;
            }

            if (DriverConfigurationTab_CurrentStep == 2)
            {
                DriverConfigurationTab_Step1_InProgress = false;
                DriverConfigurationTab_Step1_Done = true;
                DriverConfigurationTab_Step2_InProgress = true;
                DriverConfigurationTab_Step2_Done = false;
                DriverConfigurationTab_Step3_InProgress = false;
                DriverConfigurationTab_Step3_Done = false;
                DriverConfigurationTab_Step4_InProgress = false;
                DriverConfigurationTab_Step4_Done = false;
                DriverConfigurationTab_Step5_InProgress = false;
                DriverConfigurationTab_Step5_Done = false;
            }

            // Example with CurrentStep 3: steps 1 and 2 are done, step 3 is in progress, and steps
            // 4 and 5 are cleared. In no branch is a step both in progress and done.
            if (DriverConfigurationTab_CurrentStep == 3)
            {
                DriverConfigurationTab_Step1_InProgress = false;
                DriverConfigurationTab_Step1_Done = true;
                DriverConfigurationTab_Step2_InProgress = false;
                DriverConfigurationTab_Step2_Done = true;
                DriverConfigurationTab_Step3_InProgress = true;
                DriverConfigurationTab_Step3_Done = false;
                DriverConfigurationTab_Step4_InProgress = false;
                DriverConfigurationTab_Step4_Done = false;
                DriverConfigurationTab_Step5_InProgress = false;
                DriverConfigurationTab_Step5_Done = false;
            }

            if (DriverConfigurationTab_CurrentStep == 4)
            {
                DriverConfigurationTab_Step1_InProgress = false;
                DriverConfigurationTab_Step1_Done = true;
                DriverConfigurationTab_Step2_InProgress = false;
                DriverConfigurationTab_Step2_Done = true;
                DriverConfigurationTab_Step3_InProgress = false;
                DriverConfigurationTab_Step3_Done = true;
                DriverConfigurationTab_Step4_InProgress = true;
                DriverConfigurationTab_Step4_Done = false;
                DriverConfigurationTab_Step5_InProgress = false;
                DriverConfigurationTab_Step5_Done = false;
            }

            // The last real step: steps 1 to 4 are done and step 5 is in progress.
            if (DriverConfigurationTab_CurrentStep == 5)
            {
                DriverConfigurationTab_Step1_InProgress = false;
                DriverConfigurationTab_Step1_Done = true;
                DriverConfigurationTab_Step2_InProgress = false;
                DriverConfigurationTab_Step2_Done = true;
                DriverConfigurationTab_Step3_InProgress = false;
                DriverConfigurationTab_Step3_Done = true;
                DriverConfigurationTab_Step4_InProgress = false;
                DriverConfigurationTab_Step4_Done = true;
                DriverConfigurationTab_Step5_InProgress = true;
                DriverConfigurationTab_Step5_Done = false;
            }

            // Value 6 is one past the last step and means all five steps are finished, with
            // nothing in progress.
            if (DriverConfigurationTab_CurrentStep == 6)
            {
                DriverConfigurationTab_Step1_InProgress = false;
                DriverConfigurationTab_Step1_Done = true;
                DriverConfigurationTab_Step2_InProgress = false;
                DriverConfigurationTab_Step2_Done = true;
                DriverConfigurationTab_Step3_InProgress = false;
                DriverConfigurationTab_Step3_Done = true;
                DriverConfigurationTab_Step4_InProgress = false;
                DriverConfigurationTab_Step4_Done = true;
                DriverConfigurationTab_Step5_InProgress = false;
                DriverConfigurationTab_Step5_Done = true;
            }
        }        
    }
}
