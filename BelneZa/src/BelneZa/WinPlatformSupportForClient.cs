using System.Runtime.Versioning;

namespace WinPlatformSupportForClient;

/// <summary>
/// Windows support the client needs before anything else runs.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WinPlatformSupportForClient
{
    /// <summary>
    /// Makes the WinRT projection's COM wrappers the process's global ones, so the WinRT objects
    /// of the toast notifications can be created and passed to Windows.
    /// </summary>
    public static void Initialize()
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
    }
}
