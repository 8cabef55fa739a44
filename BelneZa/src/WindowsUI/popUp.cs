using System.Drawing;
using System.Text;
using System.Windows.Forms;
using CaptionInformation;
using Newtonsoft.Json;
using NotifyPrinting;
using static UICommunication.UIComm;

namespace WindowsUI
{
    /// <summary>
    /// Asks how a job is printed (AskForPrintMethod): directly or later. The answer goes to the
    /// service as AskForPrintMethodDone with a printLaterRsp.
    /// </summary>
    public class popUp : Form
    {
        private readonly Label lblJob = new Label { Location = new Point(12, 12), Size = new Size(296, 40) };
        private readonly Button btnDirectly = new Button { Location = new Point(12, 60), Size = new Size(145, 30) };
        private readonly Button btnLater = new Button { Location = new Point(163, 60), Size = new Size(145, 30) };
        /// <summary>
        /// Set by popUpLoad and sent back unchanged, so the service can match the answer to its
        /// question.
        /// </summary>
        private string sess;

        public popUp()
        {
            Text = "BelneZa";
            ClientSize = new Size(320, 102);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // Kept above other windows so the question is not hidden while the job waits.
            TopMost = true;
            Controls.AddRange(new Control[] { lblJob, btnDirectly, btnLater });
            btnDirectly.Click += (s, e) => Answer(false);
            btnLater.Click += (s, e) => Answer(true);
        }

        /// <summary>
        /// Fills the question for a job; printLater is the method offered first.
        /// </summary>
        public void popUpLoad(bool printLater, string jobName, string sess)
        {
            // Must run before the form is shown; otherwise a click answers with a null sess.
            this.sess = sess;
            lblJob.Text = jobName;
            btnDirectly.Text = LanguageManager.GetTranslation("PreferredPrintMethodPrintDirectly");
            btnLater.Text = LanguageManager.GetTranslation("PreferredPrintMethodPrintLater");
            // Enter presses the method offered first.
            AcceptButton = printLater ? btnLater : btnDirectly;
        }

        private void Answer(bool printLater)
        {
            // The payload is the printLaterRsp as UTF-8 JSON, e.g. {"sess":"…","printLater":true}
            // for the Later button.
            string JSON = JsonConvert.SerializeObject(new printLaterRsp { sess = sess, printLater = printLater });
            PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.AskForPrintMethodDone, Encoding.UTF8.GetBytes(JSON)));
            // Closing the window any other way queues no answer.
            Close();
        }
    }
}
