/*
 * Runs the tray side of the client: a notify icon whose context menu lets the user change print
 * preferences, open web pages, and request sign-in, diagnostics or printer installation. Most menu
 * clicks change a field on PixWindowsClient.Userinfo and then enqueue a UIEvent on
 * PixWindowsClient.EvtQ, so the real work happens wherever that queue is consumed. The menu is
 * rebuilt from configuration and user rights each time it opens, and that rebuild also stores the
 * help URL that the manual item opens later. Four panels of the same size are stacked in the
 * client area, and resetDlgs hides all of them so a caller can then show one. Closing the window
 * only hides it, unless the application is exiting or Windows is shutting down.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using Microsoft.Win32;
using System.Collections.Generic;

using CaptionInformation;
using ConfigInformation;
using UICommunication;

using static UICommunication.UIComm;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Linq;


namespace WindowsUI
{
    /// <summary>
    /// Interaction logic for MainForm
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Help URL written by adjustNotifyMenu as the manual base URL followed by the client
        /// printing chapter; while it is empty, tsManual_Click falls back to the manual base URL
        /// alone.
        /// </summary>
        public string helpChapter = string.Empty;
        #region Controls

        /// <summary>
        /// Visible Controls.
        /// Only one of them should be visible at a time.
        /// </summary>
        public LoadingControl loadingControl;
        /// <summary>
        /// Diagnostics panel; its refresh button text is set in TranslateComponents, and resetDlgs
        /// hides it along with the other panels.
        /// </summary>
        public StatusDlg Status;

        /// <summary>
        /// Web panel, hidden by resetDlgs; the pages opened from the tray menu go through the
        /// static WebDlg.OpenPage, not through this instance.
        /// </summary>
        public WebDlg web;
        /// <summary>
        /// Printer installation panel; TranslateComponents and MainForm_FormClosing write its
        /// labels and button text directly, so those members must stay reachable from this form.
        /// </summary>
        public InstallControl installControl;

        #endregion


        #region Constructor, destructor

        /// <summary>
        /// InitializeComponent must run first, because it creates every control, the menu items and
        /// the notify icon that the other methods use; resetDlgs later rebuilds the title with the
        /// user name.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            this.Text = "BelneZa";
        }

        #endregion

        #region Dlg functions

        /// <summary>
        /// Translate to current language.
        /// </summary>
        public void TranslateComponents()
        {
            // Invoke runs the whole block on the thread that owns the form, so this method can be
            // called from a worker thread; it waits until the block finishes and needs the window
            // handle to exist already.
            Invoke((MethodInvoker)delegate
            {
                installControl.lblDescription.Text = LanguageManager.GetTranslation("InstallPrinters");
                installControl.btnInstall.Text = LanguageManager.GetTranslation("Add");
                installControl.searchField.Text = LanguageManager.GetTranslation("SearchForPrinter");
                installControl.printerToolTip.SetToolTip(installControl.picHelp, LanguageManager.GetTranslation("UserManualToolTip"));
                installControl.tbSetupNotComplete.Text = LanguageManager.GetTranslation("SetupIsNotComplete");
                installControl.tbContactAdmin.Text = LanguageManager.GetTranslation("ContactYourAdministrator");

                /* Notify Icon Menu */
                notifyIcon1.Text = "BelneZa";
                tsAddPrinter.Text = LanguageManager.GetTranslation("ManagePrinters", PixWindowsClient.AssemblyName);
                tsAddPrinter.ToolTipText = LanguageManager.GetTranslation("OpenApplicationToAddPrinterExplanation");
                tsPrintDirectly.Text = LanguageManager.GetTranslation("PreferredPrintMethodPrintDirectly");
                tsPrintDirectly.ToolTipText = LanguageManager.GetTranslation("PrintDirectlyExplanation");
                tsPrintLater.Text = LanguageManager.GetTranslation("PreferredPrintMethodPrintLater");
                tsPrintLater.ToolTipText = LanguageManager.GetTranslation("PrintLaterExplanation");
                tsAskEveryPrint.Text = LanguageManager.GetTranslation("AskAtEveryPrint");
                tsAskEveryPrint.ToolTipText = LanguageManager.GetTranslation("AskAtEveryPrintExplanation");
                tsShowPrintNotification.Text = LanguageManager.GetTranslation("ShowPrintNotification");
                tsShowPrintNotification.ToolTipText = LanguageManager.GetTranslation("ShowPrintNotificationExplanation");

                // The release and administrator items get their explanations from the same
                // translation key, with a different application name passed as the extra argument.
                tsOPenBelneZa.Text = LanguageManager.GetTranslation("ReleaseDocuments");
                tsOPenBelneZa.ToolTipText = LanguageManager.GetTranslation("OpenApplicationExplanation", "Torrario App");
                tsOpenAdministrator.Text = LanguageManager.GetTranslation("OpenApplication", "Torrario Administrator");
                tsOpenAdministrator.ToolTipText = LanguageManager.GetTranslation("OpenApplicationExplanation", "Torrario Administrator");

                // This label has no user name yet; adjustNotifyMenu rewrites it with the name
                // every time the menu opens.
                tsSignIn.Text = LanguageManager.GetTranslation("SignIn");

                tsStatus.Text = LanguageManager.GetTranslation("Diagnostics");

                tsManual.Text = LanguageManager.GetTranslation("Help");
                tsManual.ToolTipText = LanguageManager.GetTranslation("UserManualToolTip");

                Status.btnRefresh.Text = LanguageManager.GetTranslation("Refresh");

            });
        }

        /// <summary>
        /// The window state is set back to Normal before hiding, so the next Show brings the window
        /// up at normal size rather than minimized; TopMost is cleared so the form does not stay
        /// above other windows when it is shown again.
        /// </summary>
        public void doHide()
        {
            WindowState = FormWindowState.Normal;
            TopMost = false;
            Hide();
        }

        /// <summary>
        /// Hide all dialogs and reset sticky one
        /// </summary>
        public void resetDlgs(bool showUserName = true)
        {
            // The title is rebuilt from the bare product name on every call, so repeated calls
            // never append the user name twice.
            Text = "BelneZa";
            // The user name is appended only when it is wanted and not empty, e.g. "BelneZa
            // (name)".
            if(showUserName)
            Text += string.IsNullOrEmpty(PixWindowsClient.Userinfo.name) ? "" : " (" + PixWindowsClient.Userinfo.name + ")";

            // All four panels are hidden here, and the caller then makes the one it wants visible;
            // the no-printers subpanel is also hidden, so it is not still showing when the install
            // panel is shown again.
            loadingControl.Visible = false;
            web.Visible = false;
            installControl.Visible = false;
            installControl.panelNoPrinters.Visible = false;

            Status.Visible = false;

            TopMost = false;
        }

        /// <summary>
        /// Clears the menu and adds back only the items that the current configuration and user
        /// allow, in display order; the items left out remain as fields and can be added again the
        /// next time the menu opens. For example, a non-admin user with userMayAddPrinter false, no
        /// freedom product and print later disabled sees only show print notification, diagnostics,
        /// help and sign in, each followed by a separator.
        /// </summary>
        public void adjustNotifyMenu()
        {
            contextMenuStrip1.Items.Clear();
            string fUrl = "";
            // The manual base URL depends on the product variant; tsManual_Click makes the same
            // choice for its fallback.
            if (ConfigInfoUtils.getConfiguration().isFreedomProduct)
            {
                fUrl = LanguageManager.GetTranslation("UrlFreedomManual");
            }
            else
            {
                fUrl = LanguageManager.GetTranslation("UrlUserManual"); 
            }

            string helpParam = String.Empty;

            // The add-printer item appears when the configuration lets users add printers, or when
            // the signed-in user is an administrator, whatever the configuration says.
            if (ConfigInfoUtils.getConfiguration().userMayAddPrinter || PixWindowsClient.Userinfo.isAdmin)
            {
                contextMenuStrip1.Items.Add(tsAddPrinter);
                contextMenuStrip1.Items.Add(toolStripSeparator1);
            }

            if (ConfigInfoUtils.getConfiguration().isFreedomProduct)
            {
                contextMenuStrip1.Items.Add(tsOPenBelneZa);
                contextMenuStrip1.Items.Add(toolStripSeparator2);
            }

            // The print method choice is offered only when print later is enabled but not forced;
            // when it is forced, the two radio items and the ask-every-print item are left out.
            if (ConfigInfoUtils.getConfiguration().enablePrintLater && !ConfigInfoUtils.getConfiguration().forcePrintLater)
            {
                contextMenuStrip1.Items.Add(tsPrintDirectly);
                contextMenuStrip1.Items.Add(tsPrintLater);
                contextMenuStrip1.Items.Add(toolStripSeparator3);
                contextMenuStrip1.Items.Add(tsAskEveryPrint);
                contextMenuStrip1.Items.Add(toolStripSeparator4);
            }

            
            contextMenuStrip1.Items.Add(tsShowPrintNotification);
            contextMenuStrip1.Items.Add(toolStripSeparator5);
            contextMenuStrip1.Items.Add(tsStatus);
            contextMenuStrip1.Items.Add(toolStripSeparator6);


            // The administrator item is added only for administrators; it is not part of the
            // menu's initial item list.
            if (PixWindowsClient.Userinfo.isAdmin)
            {
                
                contextMenuStrip1.Items.Add(tsOpenAdministrator);
                contextMenuStrip1.Items.Add(toolStripSeparator7);
            }


            contextMenuStrip1.Items.Add(tsManual);
            contextMenuStrip1.Items.Add(toolStripSeparator8);

            // The name is appended on every rebuild, so the sign-in label shows the current
            // Userinfo name, or plain text when the name is null or empty.
            tsSignIn.Text = LanguageManager.GetTranslation("SignIn")
                + (string.IsNullOrEmpty(PixWindowsClient.Userinfo.name) ? "" : " (" + PixWindowsClient.Userinfo.name + ")");
            contextMenuStrip1.Items.Add(tsSignIn);

            // The two strings are joined without a separator, so the translated chapter string
            // must carry any slash or anchor it needs.
            helpParam = LanguageManager.GetTranslation("UrlClientPrinting");
            helpChapter = fUrl + helpParam;
        }

        #endregion

        #region Events

        private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Mouse click on notify icon
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            // While connected, both left and right clicks first refresh the radio and check images
            // from Userinfo, so the menu shows the current printLater, askEveryPrint and
            // showPrintNotification values; other buttons do nothing.
            SimpleLog.Log.Info("Notify: Mouse Click {0}", e.Button);
            if (PixWindowsClient._isConnected)
            {
                switch (e.Button)
                {
                    case MouseButtons.Left:
                    case MouseButtons.Right:
                        {
                            // The two print method images act as a radio pair: exactly one of them
                            // is on, chosen by printLater.
                            if (PixWindowsClient.Userinfo.printLater)
                            {
                                tsPrintDirectly.Image = WindowsUI.Properties.Resources.m_radio_off_32_32;
                                tsPrintLater.Image = WindowsUI.Properties.Resources.m_radio_on_32_32;
                            }
                            else
                            {
                                tsPrintDirectly.Image = WindowsUI.Properties.Resources.m_radio_on_32_32;
                                tsPrintLater.Image = WindowsUI.Properties.Resources.m_radio_off_32_32;
                            }
                            if (PixWindowsClient.Userinfo.askEveryPrint)
                            {
                                tsAskEveryPrint.Image = WindowsUI.Properties.Resources.m_check_on_32_32;
                            }
                            else
                            {
                                tsAskEveryPrint.Image = WindowsUI.Properties.Resources.m_check_off_32_32;
                            }

                            if (PixWindowsClient.Userinfo.showPrintNotification)
                            {
                                tsShowPrintNotification.Image = WindowsUI.Properties.Resources.m_check_on_32_32;
                            }
                            else
                            {
                                tsShowPrintNotification.Image = WindowsUI.Properties.Resources.m_check_off_32_32;
                            }

                            if (e.Button == MouseButtons.Left)
                            {
                                // Left click does not open a NotifyIcon's ContextMenuStrip by
                                // itself, so the non-public ShowContextMenu is called through
                                // reflection to give both buttons the same menu. Mono's NotifyIcon
                                // has no such member: the menu is then shown at the pointer.
                                System.Reflection.MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu",
                                                 System.Reflection.BindingFlags.Instance |
                                                 System.Reflection.BindingFlags.NonPublic);
                                if (mi == null)
                                {
                                    contextMenuStrip1.Show(Cursor.Position);
                                }
                                else
                                {
                                    mi.Invoke(notifyIcon1, null);
                                }
                            }

                            break;
                        }
                }
            }
            else
            {
                // While disconnected, any button shows the loading panel instead; a right click
                // can still open the menu through the icon's own ContextMenuStrip, and there the
                // Opening handler greys out the items.
                loadingControl.showLoading(this, "Connecting to service", true);
            }
        }

        /// <summary>
        /// Adjust Contect menue of taskbar notifier
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // The menu is rebuilt before the colours are set. While disconnected, most items are
            // only drawn in the inactive caption colour and stay clickable. The print setting and
            // status handlers check _isConnected themselves and ignore the click, while the manual
            // and administrator items keep the normal colour and their handlers do not check the
            // connection.
            adjustNotifyMenu();
            if (PixWindowsClient._isConnected)
            {

                tsPrintDirectly.ForeColor = SystemColors.ControlText;
                tsPrintLater.ForeColor = SystemColors.ControlText;
                tsAskEveryPrint.ForeColor = SystemColors.ControlText;
                tsShowPrintNotification.ForeColor = SystemColors.ControlText;
                tsStatus.ForeColor = SystemColors.ControlText;
                tsOPenBelneZa.ForeColor = SystemColors.ControlText;
                tsManual.ForeColor = SystemColors.ControlText;
                tsOpenAdministrator.ForeColor = SystemColors.ControlText;
                tsSignIn.ForeColor = SystemColors.ControlText;

            }
            else
            {
                tsPrintDirectly.ForeColor = SystemColors.InactiveCaption;
                tsPrintLater.ForeColor = SystemColors.InactiveCaption;
                tsAskEveryPrint.ForeColor = SystemColors.InactiveCaption;
                tsShowPrintNotification.ForeColor = SystemColors.InactiveCaption;
                tsStatus.ForeColor = SystemColors.InactiveCaption;
                tsOPenBelneZa.ForeColor = SystemColors.InactiveCaption;
                tsManual.ForeColor = SystemColors.ControlText;
                tsOpenAdministrator.ForeColor = SystemColors.ControlText;
                tsSignIn.ForeColor = SystemColors.InactiveCaption;
            }
        }

        /// <summary>
        /// Open list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsAddPrinter_Click(object sender, EventArgs e)
        {
            // A minimized window is restored before StartInstallPrinter is queued; unlike the
            // settings items, this click has no connection check.
            SimpleLog.Log.Info("Mainform: Add Printer list: {0}", WindowState);
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.StartInstallPrinter, null));
        }


        /// <summary>
        /// Preferred printmethod
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsPrintDirectly_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: Direct print");
            // The setting is changed in Userinfo before SetUserSettings is queued with a null
            // payload, so whatever handles that event must read the new value from Userinfo.
            if (PixWindowsClient._isConnected)
            {
                PixWindowsClient.Userinfo.printLater = false;
                tsPrintDirectly.Image = WindowsUI.Properties.Resources.m_radio_on_32_32;
                tsPrintLater.Image = WindowsUI.Properties.Resources.m_radio_off_32_32;
                PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.SetUserSettings, null));
            }
        }

        /// <summary>
        /// Preferrd print method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsPrintLater_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: print later");
            if (PixWindowsClient._isConnected)
            {
                PixWindowsClient.Userinfo.printLater = true;
                tsPrintDirectly.Image = WindowsUI.Properties.Resources.m_radio_off_32_32;
                tsPrintLater.Image = WindowsUI.Properties.Resources.m_radio_on_32_32;
                PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.SetUserSettings, null));
            }
        }

        /// <summary>
        /// Ask every print
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsAskEveryPrint_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: Every Print");
            if (PixWindowsClient._isConnected)
            {
                // The flag is flipped in place; its check image is not updated here but on the
                // next click on the tray icon.
                PixWindowsClient.Userinfo.askEveryPrint = PixWindowsClient.Userinfo.askEveryPrint? false : true;
                PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.SetUserSettings, null));
            }
        }

        /// <summary>
        /// Freedom
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsOPenBelneZa_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: Launch Torrario App");

            if ((ConfigInfoUtils.getConfiguration().hostingDomains!= null) 
                && (ConfigInfoUtils.getConfiguration().hostingDomains.Count() > 0))
            {
                string uri = string.Format("https://{0}", ConfigInfoUtils.getConfiguration().hostingDomains[0]);
                WebDlg.OpenPage(uri);
            }

        }

        /// <summary>
        /// Open Admin 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsOpenAdmin_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: Launch Torrario Admin");

            if ((ConfigInfoUtils.getConfiguration().hostingDomains != null) 
                && (ConfigInfoUtils.getConfiguration().hostingDomains.Count() > 0))
            {
                string uri = string.Format("https://{0}/admin", ConfigInfoUtils.getConfiguration().hostingDomains[0]);
                WebDlg.OpenPage(uri);
            }
        }

        /// <summary>
        /// Print Notification toggle
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsShowPrintNotification_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: show Notification");
            if (PixWindowsClient._isConnected)
            {
                // The flag is flipped in place and sent with the same SetUserSettings event as the
                // other preferences; its image is updated on the next icon click.
                PixWindowsClient.Userinfo.showPrintNotification = PixWindowsClient.Userinfo.showPrintNotification ? false: true;
                PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.SetUserSettings, null));
            }
        }

        /// <summary>
        /// Systen status
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsStatus_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: Status request");
            if (PixWindowsClient._isConnected)
            {
                // The window is restored before StatusReq is queued, so the status panel is not
                // left hidden inside a minimized window when it is shown.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;

                PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.StatusReq, null));
            }
        }

        /// <summary>
        /// User Manual
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsManual_Click(object sender, EventArgs e)
        {
            SimpleLog.Log.Info("Mainform: Manual request {0}", helpChapter);
            // helpChapter is normally filled because the menu rebuild runs when the menu opens;
            // the fallback covers the case where it is still empty.
            if (!string.IsNullOrEmpty(helpChapter))
            {
                WebDlg.OpenPage(helpChapter);
            }
            else
            {

                string helpUrl = "";
                if (ConfigInfoUtils.getConfiguration().isFreedomProduct)
                {
                    helpUrl = LanguageManager.GetTranslation("UrlFreedomManual");
                }
                else
                {
                    helpUrl = LanguageManager.GetTranslation("UrlUserManual");
                }

                SimpleLog.Log.Info("Mainform: Manual default request {0}", helpUrl);
                WebDlg.OpenPage(helpUrl);
            }
        }

        /// <summary>
        /// SignIn
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void tsSignIn_Click(object sender, EventArgs e)
        {
            // Sign-in is queued even while disconnected; this handler makes no connection check.
            PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.LoginReq, null));
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // For every close reason, the install button text is restored, all panels are hidden
            // and the window is hidden. The close is then cancelled unless the application is
            // exiting or Windows is shutting down, so the close box only hides the form and the
            // tray icon stays.
            SimpleLog.Log.Debug("Windows FormClosing: {0}, reason = {1}", WindowState, e.CloseReason);
            
            installControl.btnInstall.Text = LanguageManager.GetTranslation("Add");
            resetDlgs();
            doHide();

            // For example, UserClosing or TaskManagerClosing ends with Cancel set to true, while
            // ApplicationExitCall lets the form close.
            if ( ( e.CloseReason == CloseReason.ApplicationExitCall) || (e.CloseReason == CloseReason.WindowsShutDown))
            {
                // continiue  to close
            }
            else
            {
                // Cancel Closing
                e.Cancel = true;
            }
        }


        private void MainForm_ReSize(object sender, EventArgs e)
        {
            SimpleLog.Log.Debug("Windows resize: {0}", WindowState);
        }

        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The container owns the notify icon and the context menu, so disposing it also
            // disposes both and removes the tray icon.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsAddPrinter = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.tsOPenBelneZa = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tsPrintDirectly = new System.Windows.Forms.ToolStripMenuItem();
            this.tsPrintLater = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.tsAskEveryPrint = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.tsShowPrintNotification = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.tsStatus = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.tsManual = new System.Windows.Forms.ToolStripMenuItem();
            this.tsSignIn = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.tsOpenAdministrator = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.web = new WebDlg();
            this.loadingControl = new LoadingControl();
            this.installControl = new InstallControl();
            this.Status = new StatusDlg();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "BelneZa";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsAddPrinter,
            this.toolStripSeparator1,
            this.tsOPenBelneZa,
            this.toolStripSeparator2,
            this.tsPrintDirectly,
            this.tsPrintLater,
            this.toolStripSeparator3,
            this.tsAskEveryPrint,
            this.toolStripSeparator4,
            this.tsShowPrintNotification,
            this.toolStripSeparator5,
            this.tsStatus,
            this.toolStripSeparator6,
            this.tsManual,
            this.tsSignIn,
            this.toolStripSeparator8});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(196, 244);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // tsAddPrinter
            // 
            this.tsAddPrinter.Image = ((System.Drawing.Image)(resources.GetObject("tsAddPrinter.Image")));
            this.tsAddPrinter.Name = "tsAddPrinter";
            this.tsAddPrinter.Size = new System.Drawing.Size(195, 22);
            this.tsAddPrinter.Text = "Modify Printer List";
            this.tsAddPrinter.ToolTipText = "Modify Printer List";
            this.tsAddPrinter.Click += new System.EventHandler(this.tsAddPrinter_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(192, 6);
            // 
            // tsOPenBelneZa
            // 
            this.tsOPenBelneZa.Image = global::WindowsUI.Properties.Resources.m_print_32_32;
            this.tsOPenBelneZa.Name = "tsOPenBelneZa";
            this.tsOPenBelneZa.Size = new System.Drawing.Size(195, 22);
            this.tsOPenBelneZa.Text = "Launch Torrario.net APP";
            this.tsOPenBelneZa.ToolTipText = "Launch Torrario.net APP";
            this.tsOPenBelneZa.Click += new System.EventHandler(this.tsOPenBelneZa_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(192, 6);
            // 
            // tsPrintDirectly
            // 
            this.tsPrintDirectly.ForeColor = System.Drawing.SystemColors.InactiveCaption;
            this.tsPrintDirectly.Image = global::WindowsUI.Properties.Resources.m_radio_off_32_32;
            this.tsPrintDirectly.Name = "tsPrintDirectly";
            this.tsPrintDirectly.Size = new System.Drawing.Size(195, 22);
            this.tsPrintDirectly.Text = "Print directly";
            this.tsPrintDirectly.Click += new System.EventHandler(this.tsPrintDirectly_Click);
            // 
            // tsPrintLater
            // 
            this.tsPrintLater.Image = global::WindowsUI.Properties.Resources.m_radio_on_32_32;
            this.tsPrintLater.Name = "tsPrintLater";
            this.tsPrintLater.Size = new System.Drawing.Size(195, 22);
            this.tsPrintLater.Text = "Print later";
            this.tsPrintLater.Click += new System.EventHandler(this.tsPrintLater_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(192, 6);
            // 
            // tsAskEveryPrint
            // 
            this.tsAskEveryPrint.Name = "tsAskEveryPrint";
            this.tsAskEveryPrint.Size = new System.Drawing.Size(195, 22);
            this.tsAskEveryPrint.Text = "Ask at every print";
            this.tsAskEveryPrint.ToolTipText = "Question at every print";
            this.tsAskEveryPrint.Click += new System.EventHandler(this.tsAskEveryPrint_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.toolStripSeparator4.Size = new System.Drawing.Size(192, 6);
            // 
            // tsShowPrintNotification
            // 
            this.tsShowPrintNotification.Name = "tsShowPrintNotification";
            this.tsShowPrintNotification.Size = new System.Drawing.Size(195, 22);
            this.tsShowPrintNotification.Text = "Show print notification";
            this.tsShowPrintNotification.ToolTipText = "Do you want print notification";
            this.tsShowPrintNotification.Click += new System.EventHandler(this.tsShowPrintNotification_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.toolStripSeparator5.Size = new System.Drawing.Size(192, 6);
            // 
            // tsStatus
            // 
            this.tsStatus.Image = global::WindowsUI.Properties.Resources.m_diagnostics_32_32;
            this.tsStatus.Name = "tsStatus";
            this.tsStatus.Size = new System.Drawing.Size(195, 22);
            this.tsStatus.Text = "Status";
            this.tsStatus.ToolTipText = "Status ";
            this.tsStatus.Click += new System.EventHandler(this.tsStatus_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.toolStripSeparator6.Size = new System.Drawing.Size(192, 6);
            // 
            // tsManual
            // 
            this.tsManual.Image = global::WindowsUI.Properties.Resources.m_help_32_32;
            this.tsManual.Name = "tsManual";
            this.tsManual.Size = new System.Drawing.Size(195, 22);
            this.tsManual.Text = "User Manual";
            this.tsManual.ToolTipText = "Open User manual";
            this.tsManual.Click += new System.EventHandler(this.tsManual_Click);
            // 
            // tsSignIn
            // 
            this.tsSignIn.Image = global::WindowsUI.Properties.Resources.sign_in_32_32;
            this.tsSignIn.Name = "tsSignIn";
            this.tsSignIn.Size = new System.Drawing.Size(195, 22);
            this.tsSignIn.Text = "SignIn";
            this.tsSignIn.Click += new System.EventHandler(this.tsSignIn_Click);
            // 
            // toolStripSeparator8
            // 
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.toolStripSeparator8.Size = new System.Drawing.Size(192, 6);
            // 
            // tsOpenAdministrator
            // 
            this.tsOpenAdministrator.Image = global::WindowsUI.Properties.Resources.administrator_32_32;
            this.tsOpenAdministrator.Name = "tsOpenAdministrator";
            this.tsOpenAdministrator.Size = new System.Drawing.Size(229, 22);
            this.tsOpenAdministrator.Text = "Open Admin";
            this.tsOpenAdministrator.Click += new System.EventHandler(this.tsOpenAdmin_Click);
            // 
            // toolStripSeparator7
            // 
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.toolStripSeparator7.Size = new System.Drawing.Size(192, 6);
            // 
            // web
            // 
            this.web.Location = new System.Drawing.Point(0, 0);
            this.web.Name = "web";
            this.web.Size = new System.Drawing.Size(330, 484);
            this.web.TabIndex = 1;
            // 
            // loadingControl
            // 
            this.loadingControl.BackColor = System.Drawing.Color.White;
            this.loadingControl.Location = new System.Drawing.Point(0, 0);
            this.loadingControl.Name = "loadingControl";
            this.loadingControl.Size = new System.Drawing.Size(330, 484);
            this.loadingControl.TabIndex = 3;
            this.loadingControl.Visible = false;
            // 
            // installControl
            // 
            this.installControl.BackColor = System.Drawing.Color.White;
            this.installControl.Location = new System.Drawing.Point(0, 0);
            this.installControl.Name = "installControl";
            this.installControl.Size = new System.Drawing.Size(330, 484);
            this.installControl.TabIndex = 4;
            // 
            // Status
            // 
            this.Status.Location = new System.Drawing.Point(0, 0);
            this.Status.Name = "Status";
            this.Status.Size = new System.Drawing.Size(330, 484);
            this.Status.TabIndex = 5;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.ClientSize = new System.Drawing.Size(330, 479);
            this.Controls.Add(this.web);
            this.Controls.Add(this.loadingControl);
            this.Controls.Add(this.installControl);
            this.Controls.Add(this.Status);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "BelneZa";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Resize += new System.EventHandler(this.MainForm_ReSize);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        /// <summary>
        /// Container passed to the notify icon and the context menu when they are created; Dispose
        /// releases it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Public, so other code can reach the tray icon; TranslateComponents sets its text.
        /// </summary>
        public System.Windows.Forms.NotifyIcon notifyIcon1;
        /// <summary>
        /// Its items are cleared and refilled by adjustNotifyMenu on every opening, so the item
        /// list built during initialization is replaced before the menu is first shown.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem tsAddPrinter;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        /// <summary>
        /// Separator that follows the administrator item and is added only together with it.
        /// </summary>
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripMenuItem tsOPenBelneZa;
        private System.Windows.Forms.ToolStripMenuItem tsPrintDirectly;
        private System.Windows.Forms.ToolStripMenuItem tsPrintLater;
        private System.Windows.Forms.ToolStripMenuItem tsAskEveryPrint;
        private System.Windows.Forms.ToolStripMenuItem tsShowPrintNotification;
        private System.Windows.Forms.ToolStripMenuItem tsManual;
        private System.Windows.Forms.ToolStripMenuItem tsStatus;
        /// <summary>
        /// Left out of the initial item list and added by adjustNotifyMenu only when
        /// Userinfo.isAdmin is true.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem tsOpenAdministrator;
        private System.Windows.Forms.ToolStripMenuItem tsSignIn;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
    }
}
