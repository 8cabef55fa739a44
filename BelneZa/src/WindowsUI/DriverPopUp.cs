using System.Drawing;
using System.Windows.Forms;
using CaptionInformation;

namespace WindowsUI
{
    /// <summary>
    /// Lets the user pick one of a printer's first two drivers; driverIndex is the choice when the dialog ends with OK.
    /// </summary>
    public class DriverPopUp : Form
    {
        public int driverIndex = 0;
        private readonly RadioButton rbDriver0 = new RadioButton { Location = new Point(12, 35), Size = new Size(296, 24), Checked = true };
        private readonly RadioButton rbDriver1 = new RadioButton { Location = new Point(12, 60), Size = new Size(296, 24) };

        public DriverPopUp()
        {
            Text = "BelneZa";
            ClientSize = new Size(320, 130);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Button btnOk = new Button { Text = LanguageManager.GetTranslation("Add"), DialogResult = DialogResult.OK, Location = new Point(152, 95) };
            Button btnCancel = new Button { Text = LanguageManager.GetTranslation("Cancel"), DialogResult = DialogResult.Cancel, Location = new Point(233, 95) };
            Controls.AddRange(new Control[] { new Label { Text = LanguageManager.GetTranslation("PrinterDriver"), Location = new Point(12, 10), AutoSize = true }, rbDriver0, rbDriver1, btnOk, btnCancel });
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // Set on every close, Cancel included, so after Cancel it still holds the radio
            // selection rather than the earlier value.
            FormClosing += (s, e) => driverIndex = rbDriver1.Checked ? 1 : 0;
        }

        /// <summary>
        /// Only two drivers can be offered. rbDriver0 starts checked, so driverIndex is 0 unless
        /// the user picks the second.
        /// </summary>
        public void DriverPopUpLoad(string drv0, string drv1)
        {
            rbDriver0.Text = drv0;
            rbDriver1.Text = drv1;
        }
    }
}
