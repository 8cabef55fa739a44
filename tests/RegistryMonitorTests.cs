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
    public void ValueWrittenToLaunchKey_RaisesRegChangedOnceWhileItsHandlerRuns()
    {
        Registry.LocalMachine.CreateSubKey(DefaultValues.RegUILaunch).Close();
        RegistryMonitor monitor = new RegistryMonitor(RegistryHive.LocalMachine, DefaultValues.RegUILaunch);
        int fired = 0;
        using (ManualResetEventSlim changed = new ManualResetEventSlim())
        {
            // as WindowsUI's handler: the values are taken out, then its dialog stays open
            monitor.RegChanged += (s, e) =>
            {
                if (Interlocked.Increment(ref fired) > 1)
                    return;
                changed.Set();
                using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegUILaunch, true))
                    foreach (string name in key.GetValueNames())
                        key.DeleteValue(name);
                Thread.Sleep(2500);
            };
            monitor.Start();
            Assert.False(changed.Wait(1100));
            using (var key = Registry.LocalMachine.OpenSubKey(DefaultValues.RegUILaunch, true))
                key.SetValue("alice", 1, RegistryValueKind.DWord);
            Assert.True(changed.Wait(5000));
            Thread.Sleep(2000);
            Assert.Equal(1, Volatile.Read(ref fired));
            // the deletion is raised once, after the handler returned (WindowsUI's flip-flop passes over it)
            Thread.Sleep(2500);
            Assert.Equal(2, Volatile.Read(ref fired));
            monitor.Stop();
        }
    }
}
