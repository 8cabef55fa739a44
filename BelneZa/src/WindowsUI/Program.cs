using System;
using System.IO;
using PixRegistryAccess;
using ZalneRen;

namespace WindowsUI
{
    /// <summary>
    /// Start of the WinForms client UI: the data folder and log, the user it speaks for, then the GUI workers.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            DefaultValues.SetRootPath(DefaultValues.getRootDataDir(DefaultValues.RegPath));
            SimpleLog.Log.SetFileListener(Path.Combine(DefaultValues.LogPath, $"WindowsUI-{DefaultValues.UserName()}.log"), 1048576, 5, true);
            SimpleLog.Log.SetUnhandledExceptionLogging(true);
            // sent to the service on connect, and the state of the sign-in page that names the user
            DefaultValues.CurrentSessName = DefaultValues.UserName();
            DefaultValues.getAndSetDefaultURLs(DefaultValues.RegCurrPath);
            PixWindowsClient.StartGUIWorkers();
        }

        /// <summary>
        /// The key a launch request is written to (RegistryMonitor watches it).
        /// </summary>
        public static void doCreateRegistry()
        {
            Registry.LocalMachine.CreateSubKey(DefaultValues.RegUILaunch).Close();
        }

        /// <summary>
        /// Takes the launch requests out of the key.
        /// </summary>
        public static void doDelRegistry()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegUILaunch, true))
                foreach (string name in key.GetValueNames())
                    key.DeleteValue(name);
        }
    }
}
