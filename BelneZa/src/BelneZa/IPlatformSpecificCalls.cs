using System;
using System.Runtime.Versioning;

namespace BelneZa;

/// <summary>
/// Callers must guard Windows-only and macOS-only members with an OperatingSystem check, since
/// SupportedOSPlatform only drives the platform-compatibility analyzer and does not stop a call at
/// runtime.
/// </summary>
public interface IPlatformSpecificCalls
{
    public enum IconTypeEnum
    {
        Information,
        Warning,
        Error
    }

    [SupportedOSPlatform("windows")]
    public void alwaysUnregisterInRegistry();
    [SupportedOSPlatform("windows")]
    public bool RestartIfNeededBySessionOrUserName();
    [SupportedOSPlatform("windows")]
    public bool EnsureOnlyOneInstanceIsRunning();

    [SupportedOSPlatform("windows")]
    public void CheckIfDorbeDexIsRunning();

    [SupportedOSPlatform("windows")]
    public void StartInAllSessions();

    public string GetClientVersion();

    public void GetAndSendAdsInfo();

    public void ShowUserNotification(string title, string message, IconTypeEnum iconType);

    /// <summary>
    /// Both callbacks are supplied together so one subscription reports entering and leaving sleep
    /// mode.
    /// </summary>
    [SupportedOSPlatform("macos")]
    [SupportedOSPlatform("linux")]
    public void SubscribeToSleepModeChanges(Action onEnterSleepMode, Action onLeaveSleepMode);

    [SupportedOSPlatform("macos")]
    public bool IsAltMenuKeyPressed();

    /// <summary>
    /// The handle must refer to a native window.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void DisableMinimizeMaximizeOfWindow(IntPtr hwnd);

    [SupportedOSPlatform("windows")]
    public void DisableCloseOfWindow(IntPtr hwnd);
}
