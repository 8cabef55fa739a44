#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using CaptionInformation;
using PrinterInformation;
using ConfigInformation;
using Newtonsoft.Json;
using System.Text;
using System.Linq;
using static UICommunication.UIComm;

namespace WindowsUI
{
    public partial class InstallControl : UserControl
    {
        private bool isSearchStarted = false;

        public InstallControl ()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each printer takes two grid rows. The even row holds the checkbox or status icon, the ID
        /// and the name. The odd row below it holds the grey location. Both rows carry the
        /// PrinterDetails object in the hidden listIndex column. Row handlers rely on this pairing:
        /// even rows act, odd rows belong to the row above.
        /// </summary>
        private void addPrinters(PrinterDetails[] prts, bool isStatus)
        {
            int idx = 0;
            dgPrinters.Rows.Clear();
            for (int i = 0; i < prts.Count(); i++)
            {
                var prt = prts[i];
                // Every call clears selection, including each search keystroke. The checkbox
                // branch below therefore always draws the unchecked box.
                prt.selected = false;
                Image image;
                if (isStatus)
                {
                    image = prt.status == PrinterStatus.INSTALLED ? 
                        Properties.Resources.torrarionet_18_18 : Properties.Resources.warning_18_18;
                } else
                {
                    image = prt.selected ? Properties.Resources.checkbox_on_18_18 : 
                        Properties.Resources.checkbox_off_18_18;
                }
                string inactiveMark = "";
                if (!prt.active && PixWindowsClient.Userinfo.isAdmin)
                {
                    inactiveMark = "★";
                }

                string printerName = prt.name;
                // The ID has its own column, so it is removed from the displayed name. For
                // example, ID "P12" and name "P12 Floor 3" show as "Floor 3".
                if (prt.name.Contains(prt.signId + " "))
                {
                    printerName = prt.name.Replace(prt.signId + " ", "");
                }

                if (prt.type == printerType.FREEDOM)
                {
                    idx = dgPrinters.Rows.Add(image, "", inactiveMark, printerName, prt);
                } else
                {
                    idx = dgPrinters.Rows.Add(image, prt.signId, inactiveMark, printerName, prt);
                }
                dgPrinters.Rows.Add(Properties.Resources.empty_18_18, "", "", prt.location, prt);
                var cl = Color.FromArgb(255, 242, 242, 242);
                // Colours alternate per pair, not per row. Rows 0 and 1 are grey, rows 2 and 3
                // white, rows 4 and 5 grey again.
                var c = idx % 4 > 1 ? Color.White : cl;
                var style = new DataGridViewCellStyle();
                style.ForeColor = Color.Gray;
                dgPrinters.Rows[idx].DefaultCellStyle.BackColor = c;
                dgPrinters.Rows[idx + 1].DefaultCellStyle.BackColor = c;
                dgPrinters.Rows[idx + 1].Cells[printer.Index].Style = style;
                var printerToolTip = string.Format("{0}: {1}", LanguageManager.GetTranslation("Model"),
                    prt.model);
                if (prt.drivers != null && prt.drivers.Count() > 0 && prt.drivers[0].Drivers != null && prt.drivers[0].Drivers.Count() > 0)
                {
                    printerToolTip += string.Format("\n{0}: {1}",
                        LanguageManager.GetTranslation("PrinterDriver"),
                        prt.drivers[0].Drivers[0].name);
                }
                dgPrinters.Rows[idx].Cells[signId.Index].ToolTipText = printerToolTip;
                dgPrinters.Rows[idx].Cells[printer.Index].ToolTipText = printerToolTip;
            }
            if (prts.Count() > 0)
            {
                // At least two rows exist here, because each printer adds two. Moving the current
                // cell to the location row and back, with a refresh in between, repaints the pair
                // and leaves the first checkbox current.
                dgPrinters.CurrentCell = dgPrinters.Rows[1].Cells[chkBox.Index];
                dgPrinters.Refresh();
                dgPrinters.CurrentCell = dgPrinters.Rows[0].Cells[chkBox.Index];
            }
        }

        public void doPrinters(MainForm mainForm, List<PrinterInfo> printers)
        {
            // Callers may be on another thread, so all control access is marshalled to the form's
            // thread.
            mainForm.Invoke(new MethodInvoker(() =>
            {
                SimpleLog.Log.Debug("InstallControl: inside invoke {0}", mainForm.WindowState);
                searchField.Enabled = true;
                // Clear the flag before writing the placeholder, so that TextChanged does not
                // filter the list by the placeholder text.
                isSearchStarted = false;
                searchField.Text = CaptionInformation.LanguageManager.GetTranslation("SearchForPrinter");
                if (printers.Any())
                {
                    // Invoke code
                    newPrinters = new PrinterDetails[printers.Count];
                    for (int i = 0; i < printers.Count; i++) {
                        newPrinters[i] = new PrinterDetails(printers[i], false);
                    }
                    mainForm.resetDlgs(true);
                    Show();
                    panelPrinters.Show();
                    dgPrinters.Enabled = true;
                    mainForm.AcceptButton = btnInstall;
                    btnInstall.Enabled = false;
                    prbStatus.Value = 0;
                    doTabs();
                    // Briefly making the form topmost brings it to the front without keeping it
                    // above other windows.
                    mainForm.TopMost = true;
                    mainForm.Show();
                    mainForm.TopMost = false;

                    panelPrinters.Focus();
                }
                else
                {
                    mainForm.resetDlgs(true);
                    Visible = true;
                    panelPrinters.Visible = false;
                    panelNoPrinters.Visible = true;
                    searchField.Enabled = false;

                    // Admins are not told to contact an administrator.
                    if (PixWindowsClient.Userinfo.isAdmin) {
                        tbContactAdmin.Visible = false;

                    } else {
                        tbContactAdmin.Visible = true;
                    }

                    mainForm.TopMost = true;
                    mainForm.Show();
                    mainForm.TopMost = false;
                }
            } ));
        }

        public void InstallationDone(MainForm mainForm, PrinterDetails[] Details)
        {
            mainForm.Invoke(new MethodInvoker(() =>
            {
                dgPrinters.Enabled = true;
                // Status mode shows an installed or warning icon per printer instead of
                // checkboxes.
                lblDescription.Text = CaptionInformation.LanguageManager.GetTranslation("PrinterInstallationStatus");
                addPrinters(Details, true);
                mainForm.AcceptButton = btnInstall;
                prbStatus.Value = 100;

                btnInstall.Text = CaptionInformation.LanguageManager.GetTranslation("Finish");
                btn = buttonType.installDone;
                btnInstall.Enabled = true;
                dgPrinters.Refresh();
            } ));
        }

        private void dgPrinters_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Odd rows are location rows and negative indexes are the header, so neither toggles
            // anything. Installed printers cannot be toggled either.
            if (e.RowIndex % 2 > 0 || e.RowIndex < 0) {
                return;
            }
            var prt = (PrinterDetails)dgPrinters.Rows[e.RowIndex].Cells[listIndex.Index].Value;
            if (prt == null || prt.status == PrinterStatus.INSTALLED) {
                return;
            }
            prt.selected = !prt.selected;
            Image image = prt.selected ? Properties.Resources.checkbox_on_18_18 : Properties.Resources.checkbox_off_18_18;
            dgPrinters.Rows[e.RowIndex].Cells[chkBox.Index].Value = image;

            // The driver choice is offered only when the first driver set holds more than one
            // driver. Only the first two are shown.
            if (prt.selected && prt.drivers != null && prt.drivers.Count > 0 && prt.drivers[0].Drivers != null && prt.drivers[0].Drivers.Count() > 1) {
                DriverPopUp driverPopUp = new DriverPopUp();
                driverPopUp.DriverPopUpLoad(prt.drivers[0].Drivers[0].name,prt.drivers[0].Drivers[1].name);
                DialogResult result = driverPopUp.ShowDialog();

                if (result == DialogResult.OK)
                {
                    prt.driverIndex = driverPopUp.driverIndex;
                }
                if (result == DialogResult.Cancel)
                {
                    prt.selected = false;
                    dgPrinters.Rows[e.RowIndex].Cells[chkBox.Index].Value = Properties.Resources.checkbox_off_18_18;
                }
            }

            // The Add button is enabled only while at least one printer row is selected. Only even
            // rows are scanned.
            btnInstall.Enabled = false;
            for (int i = 0; i < dgPrinters.Rows.Count; i += 2) {
                var prt1 = (PrinterDetails)dgPrinters.Rows[i].Cells[listIndex.Index].Value;
                if (prt1 != null && prt1.selected) {
                    btnInstall.Enabled = true;
                    break;
                }
            }

            // Row e.RowIndex + 1 always exists, because an even row is always followed by its
            // location row.
            dgPrinters.CurrentCell = dgPrinters.Rows[e.RowIndex + 1].Cells[chkBox.Index];
            dgPrinters.Refresh();
            dgPrinters.CurrentCell = dgPrinters.Rows[e.RowIndex].Cells[chkBox.Index];
        }

        private static string _(string key, params string[] args)
        {
            return LanguageManager.GetTranslation(key, args);
        }

        /// <summary>
        /// The button cycles through these states. Add sends the request and becomes cancel.
        /// InstallationDone switches it to installDone. Clicking installDone goes back to add
        /// through doTabs. Cancel returns straight to add.
        /// </summary>
        private enum buttonType {
            add,
            cancel,
            installDone
        }

        buttonType btn;

        PrinterDetails[] newPrinters;

        /// <summary>
        /// This is the full list that search filters from. doTabs rebuilds it from newPrinters, so
        /// newPrinters must be set first.
        /// </summary>
        List<PrinterDetails> pagePrinters = new List<PrinterDetails>();

        private void doTabs()
        {
            lblDescription.Text = CaptionInformation.LanguageManager.GetTranslation("SelectPrinterToAdd");
            btnInstall.Text = CaptionInformation.LanguageManager.GetTranslation("Add");
            btn = buttonType.add;
            addPrinters(newPrinters, false);
            pagePrinters.Clear();
            foreach (var prt in newPrinters) {
                pagePrinters.Add(prt);
            }
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            PrinterDetails[] prts = null;

            switch (btn) {
                case buttonType.cancel:
                    PixWindowsClient.sendMessage((int)UItasks.InstallCancel, null);
                    btnInstall.Enabled = false;
                    btn = buttonType.add;
                    break;
                case buttonType.add: {
                    var selectedPrts = new List<PrinterDetails>();
                    for (int i = 0; i < dgPrinters.Rows.Count; i += 2) {
                        var prt = (PrinterDetails)dgPrinters.Rows[i].Cells[listIndex.Index].Value;
                        if (prt.selected && prt.status != PrinterStatus.INSTALLED) {
                            selectedPrts.Add(prt);
                        }
                    }
                    // With nothing selected, the click does nothing and the state stays add.
                    if (selectedPrts.Count < 1) {
                        break;
                    }
                    prts = selectedPrts.ToArray();
                    searchField.Enabled = false;
                    dgPrinters.Enabled = false;
                    btnInstall.Enabled = true;
                    btnInstall.Text = _("Cancel");
                    btn = buttonType.cancel;
                    prbStatus.Maximum = 100;
                    prbStatus.Step = 1;
                    prbStatus.Value = 0;
                    // The request carries the selected printers as UTF-8 JSON of the
                    // PrinterDetails array.
                    var json = JsonConvert.SerializeObject(prts);
                    PixWindowsClient.sendMessage((int)UItasks.BeginInstall, Encoding.UTF8.GetBytes(json));
                    break;
                }
                case buttonType.installDone: {
                    searchField.Enabled = true;
                    btnInstall.Enabled = false;
                    prbStatus.Value = 0;
                    doTabs();

                    // The close dialog appears only if the user has not turned it off and at least
                    // one printer is installed. The user's choice is saved through
                    // SetUserSettings.
                    if (PixWindowsClient.Userinfo.ShowCloseDialog && PrinterInfoUtils.anyPrintersInstalled()) {
                        var popup = new ClosePopUp();
                        popup.ClosePopUpLoad();
                        popup.ShowDialog();
                        PixWindowsClient.Userinfo.ShowCloseDialog = popup.showCloseDialog;
                        PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.SetUserSettings, null));
                        if (popup.ShowUserManual) {
                            var pageUrl = string.Empty;
                            string baseUrl;
                            if (ConfigInfoUtils.getConfiguration().isFreedomProduct) {
                                baseUrl = LanguageManager.GetTranslation("UrlFreedomManual");
                            } else {
                                baseUrl = LanguageManager.GetTranslation("UrlUserManual");
                            }
                            pageUrl = LanguageManager.GetTranslation("UrlClientPrinting");
                            // Nothing opens when the manual URL translation is empty. The page
                            // path is appended to the base.
                            if (!string.IsNullOrEmpty(baseUrl)) {
                                WebDlg.OpenPage(baseUrl + pageUrl);
                            }
                        }
                    }

                    // DoneInstall is queued whether or not the dialog was shown.
                    PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.DoneInstall, null));

                    break;
                }
            }
        }

        private void searchField_TextChanged(object sender, EventArgs e)
        {
            if (!isSearchStarted) {
                return;
            }
            // Empty text restores the whole list.
            if (searchField.Text.Length == 0) {
                addPrinters(pagePrinters.ToArray(), false);
            } else {
                // Matches are case-insensitive. ID-prefix matches come first, then name or
                // location substring matches. For example, "a1" lists ID "A12" before location
                // "Hall A1".
                List<PrinterDetails> matchByPrefix = new List<PrinterDetails>();
                List<PrinterDetails> matchNotByPrefix = new List<PrinterDetails>();

                for (int i = 0; i < pagePrinters.Count; i++) {
                    var prt = pagePrinters[i];
                    if (!string.IsNullOrEmpty(prt.signId) &&  prt.signId.ToLower().StartsWith(searchField.Text.ToLower())) {
                        matchByPrefix.Add(prt);
                    } else {
                        if ((!string.IsNullOrEmpty(prt.location) && prt.location.ToLower().Contains(searchField.Text.ToLower())) ||
                            (!string.IsNullOrEmpty(prt.name) && prt.name.ToLower().Contains(searchField.Text.ToLower())))
                        {
                            matchNotByPrefix.Add(prt);
                        }
                    }
                }
                matchByPrefix = matchByPrefix.Concat(matchNotByPrefix).ToList();
                addPrinters(matchByPrefix.ToArray(), false);
            }
        }

        private void searchField_Enter(object sender, EventArgs e)
        {
            if (!isSearchStarted) {
                // The text is cleared while the flag is still false, so this clearing does not
                // trigger a search. Only after that does typing start to filter.
                searchField.Text = string.Empty;
                isSearchStarted = true;
            } else {
                searchField.Select(searchField.Text.Length, 0);
            }
        }

        private void searchField_Leave(object sender, EventArgs e)
        {
            if (isSearchStarted && string.IsNullOrEmpty(searchField.Text)) {
                // Clear the flag before restoring the placeholder, for the same reason as in
                // doPrinters.
                isSearchStarted = false;
                searchField.Text = CaptionInformation.LanguageManager.GetTranslation("SearchForPrinter");
            }
        }

        private void picSearch_Click(object sender, EventArgs e)
        {
            searchField.Focus();
        }

        private void picHelp_Click(object sender, EventArgs e)
        {
            string baseUrl;

            if (ConfigInfoUtils.getConfiguration().isFreedomProduct) {
                baseUrl = LanguageManager.GetTranslation("UrlFreedomManual");
            } else {
                baseUrl = LanguageManager.GetTranslation("UrlUserManual");
            }
            if (!string.IsNullOrEmpty(baseUrl)) {
                WebDlg.OpenPage(baseUrl);
            }
        }

        private void dgPrinters_KeyDown(object sender, KeyEventArgs e)
        {
            if (dgPrinters.CurrentCell == null) {
                return;
            }
            // The current cell is normalised to the printer row of its pair. Up and Down then move
            // one printer at a time and stop at the ends.
            int rowIndex = dgPrinters.CurrentCell.RowIndex;
            if (rowIndex % 2 > 0) {
                rowIndex--;
            }

            if (e.KeyCode == Keys.Tab) {
                e.Handled = false;
            }

            if (e.KeyCode == Keys.Space) {
                // Space toggles the printer through the click handler, which ignores the null
                // sender.
                dgPrinters_CellContentClick(null, new DataGridViewCellEventArgs(chkBox.Index, rowIndex));
                e.Handled = true;
            }

            if (e.KeyCode == Keys.Up) {
                if (rowIndex - 2 >= 0)
                    rowIndex -= 2;
                dgPrinters.CurrentCell = dgPrinters.Rows[rowIndex].Cells[chkBox.Index];
                e.Handled = true;
            }

            // Return moves down like the Down key.
            if (e.KeyCode == Keys.Down || e.KeyCode == Keys.Return) {
                if (rowIndex + 2 < dgPrinters.RowCount)
                    rowIndex += 2;
                dgPrinters.CurrentCell = dgPrinters.Rows[rowIndex].Cells[chkBox.Index];
                e.Handled = true;
            }
        }

        private void dgPrinters_CellStateChanged(object sender, DataGridViewCellStateChangedEventArgs e)
        {
            // Only checkbox cells keep their selected state. Selecting any other cell is undone at
            // once.
            if (e.Cell.ColumnIndex != chkBox.Index) {
                e.Cell.Selected = false;
            }
        }
    }
}

#pragma warning restore 1591
