using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using StatisticalManager;
using static UICommunication.UIComm;

namespace WindowsUI
{
    /// <summary>
    /// The diagnostics panel: the service's counters (StatusRsp), and a button that asks for them again.
    /// </summary>
    public class StatusDlg : UserControl
    {
        public Button btnRefresh = new Button { Dock = DockStyle.Bottom, Text = "Refresh" };
        private readonly ListView lvStats = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };

        public StatusDlg()
        {
            lvStats.Columns.Add("", 130);
            lvStats.Columns.Add("", 190);
            Controls.Add(lvStats);
            Controls.Add(btnRefresh);
            // The click only queues a StatusReq. The counters arrive later through showStatistics.
            btnRefresh.Click += (s, e) => PixWindowsClient.EvtQ.EnqEvent(new UIEvent(UItasks.StatusReq, null));
        }

        /// <summary>
        /// Lists every counter and shows the panel. Callable from any thread.
        /// </summary>
        public void showStatistics(MainForm mainForm, StatMgrInfo stat)
        {
            // Invoke runs the body on the form's UI thread and blocks the caller until it
            // finishes, because the controls may only be touched from that thread.
            mainForm.Invoke(new MethodInvoker(() =>
            {
                lvStats.Items.Clear();
                // GetFields lists only public fields, in no guaranteed order.
                foreach (var f in typeof(StatMgrInfo).GetFields())
                {
                    object v = f.GetValue(stat);
                    // A dictionary becomes one line, e.g. {a:1, b:2} shows as "a: 1, b: 2".
                    // Convert.ToString turns null into an empty string.
                    string text = v is IDictionary d ? string.Join(", ", d.Keys.Cast<object>().Select(k => k + ": " + d[k])) : Convert.ToString(v);
                    lvStats.Items.Add(new ListViewItem(new[] { f.Name, text }));
                }
                mainForm.resetDlgs(true);
                Visible = true;
                mainForm.Show();
            }));
        }
    }
}
