/*
 * Code-behind for the main window: it adopts the shared data context held on Program and registers
 * itself as Program.CurrMainWindow. User actions either change state on that context or become
 * UIEvent tasks passed to Program.CreateUITask. Closing from the title bar only hides the window
 * and may send the user back to the status tab. The install tab filters the printer list and sends
 * the selected printers as UTF-8 JSON in an install task. On Finish it may show a follow-up
 * dialog, then resets install state, hides the window and requests a credentials update. Help
 * buttons open a localized page through the shell.
 */
using System;
using System.Text;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Newtonsoft.Json;
using System.Linq;
using StateController;
using ServerCommunication;
using UICommunication;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using AnimatedImage.Avalonia;
using CaptionInformation;
using SimpleLog;
using static UICommunication.UIComm;
using UserInformation;
using PrinterInformation;

namespace BelneZa;

public partial class MainWindow : Window
{
		public MainWindow()
		{
				// The shared data context is assigned before the XAML is loaded, and the window
				// then publishes itself on Program so other code can reach it.
				this.DataContext = Program.CurrMainWindowDataContext;
				InitializeComponent();
				Program.CurrMainWindow = this;
		}
		
		public void SetVisibility(bool visible)
		{
				// Invoke runs the body synchronously on the UI thread, so this can be called from
				// background tasks, and the caller waits until it has run.
				Dispatcher.UIThread.Invoke(() =>
				{
						if (!visible)
						{
								Hide();
								ShowInTaskbar = false;
						}
						else
						{
								// Show alone would leave a minimized window minimized, so it is
								// restored to Normal first.
								if (WindowState == WindowState.Minimized)
								{
										WindowState = WindowState.Normal;
								}
								
								Show();
								ShowInTaskbar = true;
						}
				});
		}

		private void OnClosing(object? sender, WindowClosingEventArgs e)
		{
				// note: e.IsProgrammatic is true if Window.Close() has been called, 
				//       and also is true if called from Task Manager
				// if X or minimize button is pressed, e.IsProgrammatic will be false
				if( e.IsProgrammatic )
				{
						// allow close
				}
				else
				{
						// Cancelling keeps the window object alive and only hides it, so a later
						// SetVisibility(true) brings it back with its state intact.
						e.Cancel = true;
						SetVisibility(false);
						
						// If Install-Tab selected and not Finish/Cancel-Button
						if( Program.CurrMainWindowDataContext.SelectedTab == (int)MainWindowDataContext.SelectedTabEnum.InstallTab )
						{
								// Only go back to the status tab when the printer list is shown
								// and no installation has started, or when the no-printers view is
								// shown. During an installation or while results are shown, the
								// install tab stays selected so reopening shows progress or
								// results.
								if( (Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList && !Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted) ||
										Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters )
										
								{
										// set back to Status-Tab
										Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.StatusTab;
								}
						}
				}
		}
		
		
		
		public void OnTextChanged_InstallTab_SearchTextBox(object? sender, Avalonia.Controls.TextChangedEventArgs args) 
		{
				// The filtered list is rebuilt from scratch on every text change and keeps the
				// order of InstallTab_AllPrinterList.
				Program.CurrMainWindowDataContext.InstallTab_FilteredPrinterList.Clear();
				string text = this.InstallTab_SearchTextBox.Text; 
				
				if( string.IsNullOrEmpty(text) )
				{
						foreach (ObservablePrinterListItem item in Program.CurrMainWindowDataContext.InstallTab_AllPrinterList)
						{
								Program.CurrMainWindowDataContext.InstallTab_FilteredPrinterList.Add(item);
						}
				}
				else
				{
						foreach (ObservablePrinterListItem item in Program.CurrMainWindowDataContext.InstallTab_AllPrinterList)
						{
								// Matching is a case-insensitive substring test, and SignID counts
								// only while its column is visible. For example, "b2" matches a
								// queue named "LAB2-Color".
								if( (Program.CurrMainWindowDataContext.InstallTab_IsSignIDColumnVisible && item.SignID.Contains(text, System.StringComparison.InvariantCultureIgnoreCase)) ||
										(				item.QueueName.Contains(text, System.StringComparison.InvariantCultureIgnoreCase)) ||
										(				item.PrinterLocation.Contains(text, System.StringComparison.InvariantCultureIgnoreCase)) )
								{
										Program.CurrMainWindowDataContext.InstallTab_FilteredPrinterList.Add(item);
								}
						}
				}
		}
		
		
		public void OnSelectionChanged_InstallTab_PrintersListBox(object? sender, SelectionChangedEventArgs args) 
		{
				// Add is enabled only while at least one printer is selected.
				Program.CurrMainWindowDataContext.InstallTab_IsEnabled_Add = (this.InstallTab_PrintersListBox.Selection.Count > 0);
		}
		

		
		public void OnClick_InstallTab_Add(object? sender, RoutedEventArgs e) 
		{
				var selectedPrinters = new List<PrinterInformation.PrinterDetails>();
				
				#pragma warning disable CA1826
				// Each selected list item becomes a new PrinterDetails built from its
				// OriginalQueueInfo and marked selected; items of any other type are skipped.
				foreach (var selectedItem in InstallTab_PrintersListBox.Selection.SelectedItems)
				{
						if( selectedItem is ObservablePrinterListItem item )
						{
								// Set selected=true in PrinterDetails.
								var printerDetails = new PrinterInformation.PrinterDetails(item.OriginalQueueInfo);
								printerDetails.selected = true;
								
								selectedPrinters.Add(printerDetails);
						}
				}
				
				// With nothing collected, no task is sent and install state is left as it was.
				if( selectedPrinters.Count > 0 )
				{
						Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = 0;
						Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = true;
						string selectedPrintersStr = JsonConvert.SerializeObject(selectedPrinters.ToArray());
						Program.CreateUITask(new UIEvent(UItasks.INSTALL_SELECTED_PRINTERS, System.Text.Encoding.UTF8.GetBytes(selectedPrintersStr)));
				}
		}
		public void OnClick_InstallTab_Cancel(object? sender, RoutedEventArgs e) 
		{
				// The cancel task has no payload, and progress and the started flag are reset at
				// once, without waiting for the task.
				Program.CreateUITask(new UIEvent(UItasks.CANCEL_PRINTER_INSTALLATION, (byte[])null));
				Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = 0;
				Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = false;
		}
		/// <summary>
		/// This is async void because it is an event handler; awaiting the modal dialog holds back
		/// the reset steps below until the dialog closes.
		/// </summary>
		public async void OnClick_InstallTab_Finish(object? sender, RoutedEventArgs e) 
		{
				// The dialog is considered only if at least one result is not failed; an empty
				// result list skips it.
				if( Program.CurrMainWindowDataContext.InstallTab_InstallationResults.Any(r => r.IsFailed == false ) )
				{
						// At least one printer was installed successfully;
						// check if "PopUp-if-Printers-Installed"-Dialog should be displayed
						if( Program.GetShowPrinterInstallCloseDialog() )
						{
								var dialog = new PrinterInstallClosePopUpWindow();
								dialog.Configure();
								await dialog.ShowDialog(this);
								
								// The dialog's choices are read from Program's popup data context
								// after ShowDialog returns.
								if( Program.CurrPrinterInstallClosePopUpWindowDataContext.ResultDoNotShowAgain )
								{
										Program.CreateUITask(new UIEvent(UItasks.SET_RADIO_BTN_SHOW_PRINTER_INSTALL_CLOSE_DIALOG, (byte)UserCtrlAction.DismissCloseDialog));
								}
								
								if( Program.CurrPrinterInstallClosePopUpWindowDataContext.ResultOpenUserManual )
								{
										string fullUrlUserManual = CaptionInformation.LanguageManager.GetTranslation("FullUrlClientPrinting");
										try
										{
												// An empty translation opens nothing, and a failure
												// to start the process is logged rather than thrown.
												if( !string.IsNullOrEmpty(fullUrlUserManual) )
												{
														System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo(fullUrlUserManual){UseShellExecute=true} );
												}
										}
										catch(Exception ex)
										{
												SimpleLog.Log.Error("OnClick_InstallTab_Finish: Exception:", ex);
										}
								}
						}
				}
				
				// These flags return the install tab to its printer list view for the next time it
				// is opened.
				Program.CurrMainWindowDataContext.InstallTab_ShowInstallationResults = false;
				Program.CurrMainWindowDataContext.InstallTab_ShowPrinterList = true;
				//reset these states
				Program.CurrMainWindowDataContext.InstallTab_IsInstallationStarted = false;
				Program.CurrMainWindowDataContext.InstallTab_ShowNoPrinters = false;
				Program.CurrMainWindowDataContext.InstallTab_ProgressPercentage = 0;
				
				// After every finish the window is hidden, the status tab is selected and a
				// credentials update task is queued, whether or not the dialog appeared.
				this.SetVisibility(false);
				Program.CurrMainWindowDataContext.SelectedTab = (int)MainWindowDataContext.SelectedTabEnum.StatusTab;//set back to status tab
				Program.CreateUITask(new UIEvent(UItasks.UPDATE_CREDENTIALS_USER_INFORMATION, (byte[])null));
		}
		
		public void OnClick_StatusTab_Help(object? sender, RoutedEventArgs e) 
		{
				// The fixed default is used only when no captions are loaded; otherwise the
				// translation replaces it, and if the translation is empty nothing is opened.
				string fullUrlUserManual = "https://docs.vendor.example/Torrario/en_US/help/user/";
				
				if( CaptionInfoUtils.hasCaptions() )
				{
						fullUrlUserManual = CaptionInformation.LanguageManager.GetTranslation("FullUrlUserManual");
				}
				
				try
				{
						if( !string.IsNullOrEmpty(fullUrlUserManual) )
						{
								System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo(fullUrlUserManual){UseShellExecute=true} );
						}
				}
				catch(Exception ex)
				{
						SimpleLog.Log.Error("OnClick_StatusTab_Help: Exception:", ex);
				}
		}
		
		public void OnClick_InstallTab_Help(object? sender, RoutedEventArgs e) 
		{
				string fullUrlUserManual = "https://docs.vendor.example/Torrario/en_US/help/user/";
				string fullUrlPrintSetup = "https://docs.vendor.example/Torrario/en_US/help/user/";
				
				if( CaptionInfoUtils.hasCaptions() )
				{
						fullUrlUserManual = CaptionInformation.LanguageManager.GetTranslation("FullUrlUserManual");
						fullUrlPrintSetup = CaptionInformation.LanguageManager.GetTranslation("FullUrlOpenClient");
				}
				
				try
				{
						// The print-setup link takes priority; the user manual link is used only
						// when the setup link is empty.
						if( !string.IsNullOrEmpty(fullUrlPrintSetup) )
						{
								System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo(fullUrlPrintSetup){UseShellExecute=true} );
						}
						else if( !string.IsNullOrEmpty(fullUrlUserManual) )
						{
								System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo(fullUrlUserManual){UseShellExecute=true} );
						}
				}
				catch(Exception ex)
				{
						SimpleLog.Log.Error("OnClick_InstallTab_Help: Exception:", ex);
				}
		}
		
}
