using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WindowsUI
{
    /// <summary>
    /// The sign-in page: the cloud's sign-in in an embedded browser.
    /// </summary>
    public class WebDlg : UserControl
    {
        public SignInBrowser webBrowser = new SignInBrowser { Dock = DockStyle.Fill };

        public WebDlg()
        {
            Controls.Add(webBrowser);
        }

        public class SignInBrowser : WebBrowser
        {
            /// <summary>
            /// On Mono without a browser engine nothing loads (Url stays unset): the page then opens in the
            /// system browser (xdg-open; Mono's shell open of a URL fails).
            /// </summary>
            public new void Navigate(string url)
            {
                base.Navigate(url);
                if (Type.GetType("Mono.Runtime") != null && Url == null)
                    OpenPage(url);
            }
        }

        /// <summary>
        /// Opens a web page in the system browser; off Windows with xdg-open, as Mono's shell open of a URL fails.
        /// </summary>
        public static void OpenPage(string url)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                Process.Start("xdg-open", url);
            else
                Process.Start(url);
        }
    }
}
