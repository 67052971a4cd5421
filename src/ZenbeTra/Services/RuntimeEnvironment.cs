/*
 * Helpers for locating executables through PATH, rebuilt from machine, user and process values so
 * that tools installed after startup are found.
 */
using System.IO;
namespace ZenbeTra.Services;
public static class RuntimeEnvironment
{
    public static string RefreshPath()
    {
        var values = new[] { Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine), Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User), Environment.GetEnvironmentVariable("Path") };
        // Entries are trimmed, %VAR% references expanded, and duplicates dropped ignoring case,
        // keeping the first so machine entries precede user ones; the result replaces this
        // process's Path.
        var path = string.Join(';', values.Where(p => p is not null).SelectMany(p => p!.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Select(Environment.ExpandEnvironmentVariables).Distinct(StringComparer.OrdinalIgnoreCase));
        Environment.SetEnvironmentVariable("Path", path); return path;
    }
    public static IEnumerable<string> FindExecutables(string name)
    {
        var extensions = Path.HasExtension(name) ? new[] { "" } : new[] { ".exe", ".cmd", ".bat" };
        // Runs only when enumeration starts, because the method is an iterator; each enumeration
        // refreshes the process Path again.
        var directories = RefreshPath().Split(';', StringSplitOptions.RemoveEmptyEntries);
        foreach (var directory in directories)
        foreach (var extension in extensions)
        {
            string candidate;
            try { candidate = Path.Combine(directory.Trim('"'), name + extension); } catch (ArgumentException) { continue; }
            if (Path.IsPathFullyQualified(candidate) && File.Exists(candidate)) yield return candidate;
        }
    }

    public static string WindowsPowerShell => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
}
