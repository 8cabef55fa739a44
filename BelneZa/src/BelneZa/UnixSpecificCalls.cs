using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using SimpleLog;
using static StateController.WsPrintSrvComm;

namespace BelneZa;

/// <summary>
/// The calls of the client off Windows (Linux, macOS). The Windows-only members are not
/// supported here; their callers check the OS first.
/// </summary>
public class UnixSpecificCalls : IPlatformSpecificCalls
{
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern ulong CGEventSourceFlagsState(int stateID);

    private const int kCGEventSourceStateCombinedSessionState = 0;
    private const ulong kCGEventFlagMaskAlternate = 0x80000;

    public void alwaysUnregisterInRegistry() => throw new PlatformNotSupportedException();

    public bool RestartIfNeededBySessionOrUserName() => throw new PlatformNotSupportedException();

    public bool EnsureOnlyOneInstanceIsRunning() => throw new PlatformNotSupportedException();

    public void CheckIfDorbeDexIsRunning() => throw new PlatformNotSupportedException();

    public void StartInAllSessions() => throw new PlatformNotSupportedException();

    public void DisableMinimizeMaximizeOfWindow(IntPtr hwnd) => throw new PlatformNotSupportedException();

    public void DisableCloseOfWindow(IntPtr hwnd) => throw new PlatformNotSupportedException();

    public string GetClientVersion()
    {
        return System.Reflection.Assembly.GetEntryAssembly().GetName().Version?.ToString();
    }

    /// <summary>
    /// The machine's DNS domain stands for its Windows domain; when it has one, the domain's
    /// directory is asked for its RootDSE over LDAP. The service gets a JSON array of one AdsInfo,
    /// as from Windows.
    /// </summary>
    public void GetAndSendAdsInfo()
    {
        AdsInformation.AdsInfo adsInfo = new AdsInformation.AdsInfo();
        adsInfo.domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
        Log.Debug("Domain: {0} ", adsInfo.domainName);
        if (!String.IsNullOrEmpty(adsInfo.domainName))
        {
            try
            {
                using (LdapConnection ldap = new LdapConnection(adsInfo.domainName))
                {
                    var rsp = (SearchResponse)ldap.SendRequest(new SearchRequest("", "(objectClass=*)", SearchScope.Base, "defaultNamingContext", "serverName", "dnsHostName", "ldapServiceName"));
                    SearchResultAttributeCollection attrs = rsp.Entries[0].Attributes;
                    string get(string name) => attrs.Contains(name) ? (string)attrs[name].GetValues(typeof(string))[0] : null;
                    adsInfo.context = get("defaultNamingContext");
                    adsInfo.serverName = get("serverName");
                    adsInfo.DNSName = get("dnsHostName");
                    adsInfo.LDAPService = get("ldapServiceName");
                }
            }
            catch (Exception ex)
            {
                Log.Error("GetAdInfo: AD lookup exception", ex);
            }
        }
        string sendResult = JsonConvert.SerializeObject(new List<AdsInformation.AdsInfo> { adsInfo });
        Program.SendMessageToService(MessagesToService.AdsDataResult, Encoding.UTF8.GetBytes(sendResult));
    }

    /// <summary>
    /// A desktop notification through notify-send (libnotify), with the standard icon of its
    /// kind.
    /// </summary>
    public void ShowUserNotification(string title, string message, IPlatformSpecificCalls.IconTypeEnum iconType)
    {
        string icon = iconType == IPlatformSpecificCalls.IconTypeEnum.Warning ? "dialog-warning"
                    : iconType == IPlatformSpecificCalls.IconTypeEnum.Error ? "dialog-error" : "dialog-information";
        var psi = new ProcessStartInfo("notify-send") { UseShellExecute = false };
        foreach (string arg in new[] { "-a", Program.CommonWindowTitle, "-i", icon, title, message })
            psi.ArgumentList.Add(arg);
        try
        {
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Error("ShowUserNotification: notify-send failed: {0}; {1}: {2}", ex.Message, title, message);
        }
    }

    /// <summary>
    /// Sleep and wake come from systemd-logind's PrepareForSleep signal (true before the machine
    /// sleeps, false after it wakes), read by gdbus on the system bus.
    /// </summary>
    public void SubscribeToSleepModeChanges(Action onEnterSleepMode, Action onLeaveSleepMode)
    {
        var psi = new ProcessStartInfo("gdbus", "monitor --system --dest org.freedesktop.login1 --object-path /org/freedesktop/login1") { UseShellExecute = false, RedirectStandardOutput = true };
        var thread = new Thread(() =>
        {
            try
            {
                using (Process p = Process.Start(psi))
                {
                    string line;
                    while ((line = p.StandardOutput.ReadLine()) != null)
                    {
                        if (line.Contains("PrepareForSleep (true"))
                            onEnterSleepMode();
                        else if (line.Contains("PrepareForSleep (false"))
                            onLeaveSleepMode();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("SubscribeToSleepModeChanges: no sleep events: {0}", ex.Message);
            }
        }) { IsBackground = true, Name = "Sleep Events Thread" };
        thread.Start();
    }

    [SupportedOSPlatform("macos")]
    public bool IsAltMenuKeyPressed()
    {
        return (CGEventSourceFlagsState(kCGEventSourceStateCombinedSessionState) & kCGEventFlagMaskAlternate) != 0;
    }
}
