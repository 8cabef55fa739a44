using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace BelneZa;

/// <summary>
/// Starts programs in other users' sessions, for the client when it runs as SYSTEM (Windows
/// Terminal Services and the process token API).
/// </summary>
[SupportedOSPlatform("windows")]
public static class ApplicationLoader
{
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    /// <summary>
    /// What ExGetProcessInfoByPID tells of a process.
    /// </summary>
    public class ProcessInfo
    {
        public int ProcessID;
        public string ProcessName;
        public int SessionID;
        public string UserName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public int PrivilegeCount;
        public long Luid;
        public int Attributes;
    }

    private const int WTSUserName = 5, WTSDomainName = 7;
    private const int TOKEN_QUERY = 0x8, TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_ALL_ACCESS = 0xF01FF;
    private const int SE_PRIVILEGE_ENABLED = 2, SecurityImpersonation = 2, TokenPrimary = 1;
    private const int CREATE_UNICODE_ENVIRONMENT = 0x400, NORMAL_PRIORITY_CLASS = 0x20;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr sessions, out int count);
    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, int length, IntPtr previous, IntPtr returnLength);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, int access, IntPtr attributes, int level, int type, out IntPtr newToken);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, int creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private static string QuerySession(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out IntPtr buffer, out int bytes))
            return String.Empty;
        string value = Marshal.PtrToStringAnsi(buffer);
        WTSFreeMemory(buffer);
        return value;
    }

    /// <summary>
    /// The user logged in on a session, "DOMAIN\user" with withDomain; empty when there is none.
    /// </summary>
    public static string GetUsernameBySessionId(int sessionId, bool withDomain)
    {
        string user = QuerySession(sessionId, WTSUserName);
        return withDomain && user.Length > 0 ? QuerySession(sessionId, WTSDomainName) + "\\" + user : user;
    }

    /// <summary>
    /// The sessions that have a user logged in.
    /// </summary>
    public static List<int> GetSessionsWithLoggedInUser()
    {
        var sessions = new List<int>();
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr buffer, out int count))
            return sessions;
        int size = Marshal.SizeOf<WTS_SESSION_INFO>();
        for (int i = 0; i < count; i++)
        {
            var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
            if (GetUsernameBySessionId(info.SessionId, false).Length > 0)
                sessions.Add(info.SessionId);
        }
        WTSFreeMemory(buffer);
        return sessions;
    }

    /// <summary>
    /// Enables the privileges a SYSTEM process needs to start a program as a session's user.
    /// </summary>
    public static void EnablePrivelege()
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
            throw new Win32Exception();
        try
        {
            foreach (string name in new[] { "SeTcbPrivilege", "SeAssignPrimaryTokenPrivilege", "SeIncreaseQuotaPrivilege" })
            {
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (LookupPrivilegeValue(null, name, out tp.Luid))
                    AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    public static ProcessInfo ExGetProcessInfoByPID(int pid)
    {
        Process p = Process.GetProcessById(pid);
        var info = new ProcessInfo { ProcessID = pid, ProcessName = p.ProcessName, SessionID = p.SessionId };
        if (OpenProcessToken(p.Handle, TOKEN_QUERY, out IntPtr token))
        {
            using (var id = new WindowsIdentity(token))
                info.UserName = id.Name;
            CloseHandle(token);
        }
        return info;
    }

    /// <summary>
    /// Starts a program as the user of a session, on that user's desktop, with the user's
    /// environment. Needs SYSTEM with the privileges of EnablePrivelege.
    /// </summary>
    public static bool StartProcessAndBypassUAC(uint sessionId, string application, out PROCESS_INFORMATION procInfo)
    {
        procInfo = new PROCESS_INFORMATION();
        if (!WTSQueryUserToken(sessionId, out IntPtr userToken))
            return false;
        IntPtr token = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!DuplicateTokenEx(userToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token))
                return false;
            CreateEnvironmentBlock(out environment, token, false);
            var si = new STARTUPINFO { lpDesktop = "winsta0\\default" };
            si.cb = Marshal.SizeOf(si);
            bool started = CreateProcessAsUser(token, null, "\"" + application + "\"", IntPtr.Zero, IntPtr.Zero, false,
                CREATE_UNICODE_ENVIRONMENT | NORMAL_PRIORITY_CLASS, environment, null, ref si, out procInfo);
            if (started)
            {
                CloseHandle(procInfo.hThread);
                CloseHandle(procInfo.hProcess);
            }
            return started;
        }
        finally
        {
            if (environment != IntPtr.Zero)
                DestroyEnvironmentBlock(environment);
            if (token != IntPtr.Zero)
                CloseHandle(token);
            CloseHandle(userToken);
        }
    }
}
