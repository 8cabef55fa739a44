using System.Drawing;
using System.Windows.Forms;

namespace WindowsUI
{
    /// <summary>
    /// The panel shown while the UI waits (for the service, for data): the spinner and a line of text.
    /// </summary>
    public class LoadingControl : UserControl
    {
        private readonly Label lblText = new Label { Dock = DockStyle.Top, Height = 200, TextAlign = ContentAlignment.BottomCenter };
        private readonly PictureBox picLoader = new PictureBox { Dock = DockStyle.Top, Height = 64, SizeMode = PictureBoxSizeMode.CenterImage, Image = Properties.Resources.loader };

        public LoadingControl()
        {
            Controls.Add(picLoader);
            Controls.Add(lblText);
        }

        /// <summary>
        /// Makes this the visible panel with the text; show also brings the window up. Callable from any thread.
        /// </summary>
        public void showLoading(MainForm mainForm, string text, bool show)
        {
            mainForm.Invoke(new MethodInvoker(() =>
            {
                mainForm.resetDlgs(true);
                lblText.Text = text;
                Visible = true;
                if (show)
                {
                    mainForm.TopMost = true;
                    mainForm.Show();
                    mainForm.TopMost = false;
                }
            }));
        }
    }
}
