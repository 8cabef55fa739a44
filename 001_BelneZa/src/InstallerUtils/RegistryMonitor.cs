using System;
using System.Linq;
using System.Threading;
using RegistryHive = Microsoft.Win32.RegistryHive;
using PixRegistryAccess;

namespace InstallerUtils
{
    /// <summary>
    /// Raises RegChanged when the values of a registry key change (a value added, removed or set).
    /// It compares the key's values once a second, so it works with every PixRegistryAccess store.
    /// </summary>
    public class RegistryMonitor
    {
        public event EventHandler RegChanged;

        private readonly RegistryKey root;
        private readonly string subKey;
        private Timer timer;
        private string last;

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
                string now = Snapshot();
                if (now == last)
                    return;
                last = now;
                RegChanged?.Invoke(this, EventArgs.Empty);
            }, null, 1000, 1000);
        }

        public void Stop()
        {
            timer?.Dispose();
        }
    }
}
