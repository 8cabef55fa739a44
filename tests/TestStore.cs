using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

static class TestStore
{
    // Every test run gets its own registry store, before any code opens a registry root.
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    [ModuleInitializer]
    internal static void Init()
    {
        string registry = Path.Combine(Path.GetTempPath(), "pc-registry-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("TORRARIO_REGISTRY", registry);
        // and its own spooler stand-in state; the stand-in is native code, so both are set in the process environment
        if (!OperatingSystem.IsWindows())
        {
            setenv("TORRARIO_REGISTRY", registry, 1);
            setenv("WINSPOOL_STATE", Path.Combine(Path.GetTempPath(), "pc-spool-" + Guid.NewGuid().ToString("N")), 1);
        }
    }
}
