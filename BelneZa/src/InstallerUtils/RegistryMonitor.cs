using System;
using System.Linq;
using System.Threading;
using RegistryHive = Microsoft.Win32.RegistryHive;
using PixRegistryAccess;

namespace InstallerUtils
{
    /// <summary>
    /// Raises RegChanged when the values of a registry key change (a value added, removed or set).
    /// It compares the key's values once a second, so it works with every PixRegistryAccess store; a change made
    /// while RegChanged's handlers run is raised after they return.
    /// </summary>
    public class RegistryMonitor
    {
        public event EventHandler RegChanged;

        private readonly RegistryKey root;
        private readonly string subKey;
        private Timer timer;
        private string last;
        private readonly object polling = new object();

        public RegistryMonitor(RegistryHive hive, string subKey)
        {
            root = hive == RegistryHive.CurrentUser ? Registry.CurrentUser : Registry.LocalMachine;
            this.subKey = subKey;
        }

        private string Snapshot()
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
                return key == null ? null : string.Join("\n", key.GetValueNames().OrderBy(n => n).Select(n => n + "=" + key.GetValue(n)));
        }

        public void Start()
        {
            last = Snapshot();
            timer = new Timer(_ =>
            {
                // one poll at a time: a handler that is still running (a dialog) holds back the next
                if (!Monitor.TryEnter(polling))
                    return;
                try
                {
                    string now = Snapshot();
                    if (now == last)
                        return;
                    last = now;
                    RegChanged?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    Monitor.Exit(polling);
                }
            }, null, 1000, 1000);
        }

        public void Stop()
        {
            timer?.Dispose();
        }
    }
}
