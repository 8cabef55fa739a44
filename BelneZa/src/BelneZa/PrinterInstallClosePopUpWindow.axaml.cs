/*
 * A dialog window whose bindings use a data context object shared through Program. Configure fills
 * that object's five caption strings with translations from the language manager, and the Ok
 * handler closes the window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia;

namespace BelneZa;

public partial class PrinterInstallClosePopUpWindow : Window
{
    public PrinterInstallClosePopUpWindow()
    {
        // The data context is assigned before InitializeComponent, so bindings created from the
        // markup already point at the shared object.
        this.DataContext = Program.CurrPrinterInstallClosePopUpWindowDataContext;
        InitializeComponent();
    }


    public void Configure()
    {
        // These writes go to the object Program currently holds, not to this.DataContext.
        Program.CurrPrinterInstallClosePopUpWindowDataContext.OpenUserManual = CaptionInformation.LanguageManager.GetTranslation("UserManualToolTip");
        Program.CurrPrinterInstallClosePopUpWindowDataContext.DoNotShowAgain = CaptionInformation.LanguageManager.GetTranslation("DoNotShowAgain");
        Program.CurrPrinterInstallClosePopUpWindowDataContext.Congratulation = CaptionInformation.LanguageManager.GetTranslation("Congratulation");
        Program.CurrPrinterInstallClosePopUpWindowDataContext.YouAreReadyToPrint = CaptionInformation.LanguageManager.GetTranslation("YouAreReadyToPrint");
        Program.CurrPrinterInstallClosePopUpWindowDataContext.Ok = CaptionInformation.LanguageManager.GetTranslation("Ok");
    }

    public void OnClickedOk(object sender, RoutedEventArgs args)
    {
        this.Close();
    }
}
