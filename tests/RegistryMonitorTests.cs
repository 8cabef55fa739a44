using System.Threading;
using InstallerUtils;
using Microsoft.Win32;
using Xunit;
using ZalneRen;
using Registry = PixRegistryAccess.Registry;

// WindowsUI's launch request: a value written to the LaunchUI key is seen by the running UI's monitor.
// (the service start test deletes the Users key this one is under)
[Collection("service state")]
public class RegistryMonitorTests
{
    [Fact]
    public void ValueWrittenToLaunchKey_RaisesRegChanged()
    {
        Registry.LocalMachine.CreateSubKey(DefaultValues.RegUILaunch).Close();
        RegistryMonitor monitor = new RegistryMonitor(RegistryHive.LocalMachine, DefaultValues.RegUILaunch);
        using (ManualResetEventSlim changed = new ManualResetEventSlim())
        {
            monitor.RegChanged += (s, e) => changed.Set();
            monitor.Start();
            Assert.False(changed.Wait(1100));
            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegUILaunch, true))
                key.SetValue("alice", 1, RegistryValueKind.DWord);
            Assert.True(changed.Wait(5000));
            monitor.Stop();
        }
    }
}
