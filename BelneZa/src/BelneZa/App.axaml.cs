/*
 * Starts the Avalonia application and chooses between two modes from
 * Program.ShowHowToOpenWindowAndStop. In the normal mode it creates the shared AppDataContext,
 * shows MainWindow and then calls Program.OnGUICreated. In the how-to mode it clears the tray
 * icons, shows HowToOpenWindow and skips that call. In the normal mode, extra tray menu items (a
 * separator, Diagnostics and, on macOS, Uninstall) appear only while a modifier key is held and
 * the app is connected to the service. On Windows, Ctrl key events drive this; on macOS, the
 * menu's update event does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.Collections.Generic;
using Avalonia.Interactivity;

namespace BelneZa
{
    public class App : Application
    {
        public override void Initialize()
        {
            if (!Program.ShowHowToOpenWindowAndStop)
            {
                // The context is assigned before the XAML loads, and Program keeps the same
                // instance so other code can toggle the menu visibility flags.
                _ = (DataContext = Program.CurrAppDataContext = new AppDataContext());
            }

            AvaloniaXamlLoader.Load(this);

            if (Program.ShowHowToOpenWindowAndStop) {
                // Passing null clears the tray icons declared for this application, so the how-to
                // mode shows none.
                TrayIcon.SetIcons(this, null);
            } else if (OperatingSystem.IsWindows()) {
                // A class handler runs for every TopLevel, and handledEventsToo makes it fire even
                // when a control has already handled the key.
                InputElement.KeyDownEvent.AddClassHandler<TopLevel>(void (TopLevel sender, KeyEventArgs e) => {
                    if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) {
                        OnAltMenuKeyPressed();
                    }
                }, handledEventsToo: true);
                InputElement.KeyUpEvent.AddClassHandler<TopLevel>(void (TopLevel sender, KeyEventArgs e) => {
                    if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) {
                        OnAltMenuKeyReleased();
                    }
                }, handledEventsToo: true);
            }

            FixMenuSeparators();
        }

        private void OnAltMenuKeyPressed()
        {
            // Diagnostics and its separator are shown only when connected; Uninstall also requires
            // macOS, so on Windows it stays hidden.
            bool isConnected = Program.IsConnectedToService();
            Program.CurrAppDataContext.IsVisibleSeparator7 = isConnected;
            Program.CurrAppDataContext.IsVisibleDiagnostics = isConnected;
            Program.CurrAppDataContext.IsVisibleUninstall = (isConnected && OperatingSystem.IsMacOS());
        }

        private void OnAltMenuKeyReleased()
        {
            Program.CurrAppDataContext.IsVisibleSeparator7 = false;
            Program.CurrAppDataContext.IsVisibleDiagnostics = false;
            Program.CurrAppDataContext.IsVisibleUninstall = false;
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Runs before either window is constructed.
            Program.BeforeWindowCreation();

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime classicDesktopStyleApplicationLifetime)
            {
                if (Program.ShowHowToOpenWindowAndStop)
                {
                    classicDesktopStyleApplicationLifetime.MainWindow = new HowToOpenWindow();
                }
                else
                {
                    classicDesktopStyleApplicationLifetime.MainWindow = new MainWindow();
                }
            }

            base.OnFrameworkInitializationCompleted();
            if (!Program.ShowHowToOpenWindowAndStop)
            {
                Program.OnGUICreated();
            }
        }

        public void FixMenuSeparators()
        {
            var trayIcons = TrayIcon.GetIcons(Current);
            if (trayIcons != null && OperatingSystem.IsWindows()) {
                // Only the first tray icon's menu is changed, and the code assumes that icon and
                // its menu exist.
                IList<NativeMenuItemBase> itemList = trayIcons[0]!.Menu!.Items;
                for (int i = 0; i < itemList.Count; i++) {
                    if (itemList[i] is NativeMenuItemSeparator) {
                        var itemSep = itemList[i] as NativeMenuItemSeparator;
                        // The new "-" item takes over the separator's IsVisible binding, so flags
                        // such as IsVisibleSeparator7 still hide or show it.
                        var nativeMenuItem = new NativeMenuItem("-") {
                            [!Avalonia.Controls.NativeMenuItem.IsVisibleProperty] = itemSep[!Avalonia.Controls.NativeMenuItem.IsVisibleProperty]
                        };
                        itemList[i] = nativeMenuItem;
                    }
                }
            }
        }

        public void OnClicked_TrayIcon(object sender, EventArgs args)
        {
            var classicDesktopStyleApplicationLifetime = (Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)!;
            // A click does nothing while MainWindow is on the status tab and has no info for the
            // user.
            if (classicDesktopStyleApplicationLifetime.MainWindow is MainWindow && Program.CurrMainWindowDataContext.SelectedTab == (int)MainWindowDataContext.SelectedTabEnum.StatusTab && !Program.CurrMainWindowDataContext.StatusTab_HasInfoForUser) {
                return;
            }
            if (classicDesktopStyleApplicationLifetime.MainWindow is MainWindow) {
                // Topmost is set only until Show and Activate have run, which raises MainWindow
                // above other windows before normal stacking returns.
                classicDesktopStyleApplicationLifetime.MainWindow!.ShowInTaskbar = true;
                classicDesktopStyleApplicationLifetime.MainWindow.Topmost = true;
            }
            // A minimized window is restored first so that Show and Activate bring it into view.
            if (classicDesktopStyleApplicationLifetime.MainWindow!.WindowState == WindowState.Minimized) {
                classicDesktopStyleApplicationLifetime.MainWindow.WindowState = WindowState.Normal;
            }
            classicDesktopStyleApplicationLifetime.MainWindow.Show();
            classicDesktopStyleApplicationLifetime.MainWindow.Activate();
            if (classicDesktopStyleApplicationLifetime.MainWindow is MainWindow) {
                classicDesktopStyleApplicationLifetime.MainWindow.Topmost = false;
            }
            classicDesktopStyleApplicationLifetime.MainWindow!.Activate();
        }

        public void OnNativeMenu_NeedsUpdate(object sender, EventArgs args)
        {
            if (OperatingSystem.IsMacOS()) {
                // On macOS the modifier state is polled each time the menu updates, rather than
                // tracked through key events.
                if (Program.PlatformSpecificCalls.IsAltMenuKeyPressed()) {
                    OnAltMenuKeyPressed();
                }
                else {
                    OnAltMenuKeyReleased();
                }
            }
        }
    }
}
