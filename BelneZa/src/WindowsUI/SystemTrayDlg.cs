using System.Drawing;
using System.Windows.Forms;

namespace WindowsUI
{
    /// <summary>
    /// Shown when the UI is launched again while it runs: it lives in the system tray.
    /// </summary>
    public class SystemTrayDlg : Form
    {
        public SystemTrayDlg()
        {
            Text = "BelneZa";
            ClientSize = new Size(300, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            Button btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(112, 75) };
            Controls.Add(new Label { Text = "BelneZa is running in the system tray. Click its icon to open it.", Location = new Point(12, 12), Size = new Size(276, 50) });
            Controls.Add(btnOk);
            AcceptButton = btnOk;
        }
    }
}
