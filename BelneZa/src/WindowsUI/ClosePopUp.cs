using System.Drawing;
using System.Windows.Forms;
using CaptionInformation;

namespace WindowsUI
{
    /// <summary>
    /// Shown when the user finishes an install: offers the user manual and lets the user turn this dialog off.
    /// </summary>
    public class ClosePopUp : Form
    {
        /// <summary>
        /// Read by the caller after the dialog closes; the closing handler sets it from the check
        /// box on every close.
        /// </summary>
        public bool showCloseDialog = true;
        public bool ShowUserManual = false;
        private readonly CheckBox cbDontShow = new CheckBox { Text = "Do not show this again", Location = new Point(12, 50), Size = new Size(296, 24) };
        private readonly Button btnManual = new Button { DialogResult = DialogResult.Yes, Location = new Point(152, 85) };
        private readonly Button btnFinish = new Button { DialogResult = DialogResult.OK, Location = new Point(233, 85) };
        private readonly Label lblText = new Label { Location = new Point(12, 12), Size = new Size(296, 35) };

        public ClosePopUp()
        {
            Text = "BelneZa";
            ClientSize = new Size(320, 120);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Controls.AddRange(new Control[] { lblText, cbDontShow, btnManual, btnFinish });
            AcceptButton = btnFinish;
            // Both flags are set on close, however the form closes. ShowUserManual is true only
            // when the Help button, whose DialogResult is Yes, ended the dialog.
            FormClosing += (s, e) =>
            {
                showCloseDialog = !cbDontShow.Checked;
                ShowUserManual = DialogResult == DialogResult.Yes;
            };
        }

        /// <summary>
        /// Call this before showing the dialog; until then the label and both buttons have no text.
        /// </summary>
        public void ClosePopUpLoad()
        {
            lblText.Text = LanguageManager.GetTranslation("UserManualToolTip");
            btnManual.Text = LanguageManager.GetTranslation("Help");
            btnFinish.Text = LanguageManager.GetTranslation("Finish");
        }
    }
}
