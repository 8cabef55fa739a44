/*
 * Shows instructions for opening the application in a window bound to a view model shared through
 * Program. When caption info is present, the constructor writes translated text into that shared
 * object. OK closes the window. Help opens a help URL with the system's default handler and logs
 * any failure.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Diagnostics;
using SimpleLog;
using CaptionInformation;

namespace BelneZa;

public partial class HowToOpenWindow : Window
{
    public HowToOpenWindow()
    {
        // Set before InitializeComponent so the XAML bindings resolve against the shared instance
        // from the start.
        DataContext = Program.CurrHowToOpenWindowDataContext;
        InitializeComponent();

        if (!string.IsNullOrEmpty(CaptionInfoUtils.ReadCaptionInfo()))
        {
            Program.CurrHowToOpenWindowDataContext.Instructions_HeadLine = LanguageManager.GetTranslation("OpenBelneZaInstruction", "Fabrikam BelneZa");
            Program.CurrHowToOpenWindowDataContext.Instructions_Bullet1 = LanguageManager.GetTranslation("OpenBelneZaInstruction1");
            Program.CurrHowToOpenWindowDataContext.Instructions_Bullet2 = LanguageManager.GetTranslation("OpenBelneZaInstruction2", "Fabrikam BelneZa");
            Program.CurrHowToOpenWindowDataContext.Ok = LanguageManager.GetTranslation("Ok");
        }
    }


    public void OnClickedOK(object sender, RoutedEventArgs args)
    {
        Close();
    }

    public void OnClickedHelp(object sender, RoutedEventArgs args) //if the button is clicked
    {
        string UserHelpInstrUrl = "https://docs.vendor.example/Torrario/en_US/help/user/";
        string SubHelpInstrUrl = "https://docs.vendor.example/Torrario/en_US/help/user/";

        // Translations replace both defaults and may come back empty, which the checks below allow
        // for.
        if (CaptionInfoUtils.hasCaptions())
        {
            UserHelpInstrUrl = LanguageManager.GetTranslation("FullUrlUserManual");
            SubHelpInstrUrl = LanguageManager.GetTranslation("FullUrlOpenClient");
        }

        try
        {
            // The second URL wins whenever it is non-empty; the first is only a fallback.
            if (!string.IsNullOrEmpty(SubHelpInstrUrl))
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of running it as a program.
                Process.Start(new ProcessStartInfo(SubHelpInstrUrl) { UseShellExecute = true });
            }
            else if (!string.IsNullOrEmpty(UserHelpInstrUrl))
            {
                Process.Start(new ProcessStartInfo(UserHelpInstrUrl) { UseShellExecute = true });
            }
        }
        catch(Exception ex) 
        {
            // A launch failure is only logged, and the window stays open.
            Log.Error("HowToOpen: OnClickedHelp, Exception:", ex);
        }
    }

}
