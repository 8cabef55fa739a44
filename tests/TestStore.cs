using System;
using System.IO;
using System.Runtime.CompilerServices;

static class TestStore
{
    // Every test run gets its own registry store, before any code opens a registry root.
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("TORRARIO_REGISTRY", Path.Combine(Path.GetTempPath(), "pc-registry-" + Guid.NewGuid().ToString("N")));
    }
}
