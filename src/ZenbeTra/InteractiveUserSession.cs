/*
 * Checks whether the process runs elevated. One method throws if it does, one asks explorer.exe to
 * reopen the same executable, and one formats user name, elevation and session ID as a single log
 * line.
 */
using System.Diagnostics;
using System.IO;

namespace ZenbeTra;

/// <summary>确保程序以普通桌面用户（非管理员）身份运行。</summary>
public static class InteractiveUserSession
{
    public static void RequireNormalDesktopUser()
    {
        if (Environment.IsPrivilegedProcess)
        {
            throw new InvalidOperationException("请不要以管理员身份运行。");
        }
    }

    /// <summary>
    /// Returns false when the process is not elevated, so the caller carries on. Returns true once
    /// a new copy has been started. Any command-line arguments make it throw, because only the bare
    /// executable path is handed to explorer.exe and they would be lost.
    /// </summary>
    public static bool RelaunchIfNeeded(string[] args)
    {
        if (!Environment.IsPrivilegedProcess)
        {
            return false;
        }

        var path = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(path) || args.Length > 0)
        {
            throw new InvalidOperationException("无法以当前登录用户重新打开。");
        }

        // explorer.exe 以桌面用户的普通权限打开程序。
        var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        // The handle is disposed at once; nothing waits for the reopened copy or checks how it
        // ends.
        using var process = Process.Start(new ProcessStartInfo(explorer, "\"" + path + "\"") { UseShellExecute = false })
            ?? throw new InvalidOperationException("无法以当前登录用户重新打开。");
        return true;
    }

    public static string Describe()
    {
        var sessionId = "unknown";
        // Reading SessionId can fail with the listed errors, and then the text keeps "unknown".
        try { sessionId = Process.GetCurrentProcess().SessionId.ToString(); }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException or System.ComponentModel.Win32Exception) { }
        return $"User={Environment.UserName}; Elevated={Environment.IsPrivilegedProcess}; SessionId={sessionId}";
    }
}
