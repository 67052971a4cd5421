/*
 * Scans local processes and reports those judged to be Codex CLI sessions, leaving out the current
 * process. Inspect reads each process's executable path where permitted and builds a snapshot. It
 * keeps the snapshots that IsClearlyCodexProcess accepts and disposes each Process object
 * afterwards. Matches are sorted by process ID, and an empty scan returns the shared None status.
 * NoCodexActivityDetector always reports none.
 */
using System.Diagnostics;
using System.IO;

namespace ZenbeTra.Services;

public sealed record CodexProcessSnapshot(
    string ProcessName,
    string? ExecutablePath,
    int ProcessId = 0);

public sealed record CodexDetectedProcess(
    int ProcessId,
    string ProcessName,
    string? ExecutablePath);

public sealed record CodexActivityStatus(
    bool IsRunning,
    IReadOnlyList<CodexDetectedProcess> Instances)
{
    public static CodexActivityStatus None { get; } = new(false, []);
}

/// <summary>只把可从进程名直接识别为 Codex CLI 的本机进程视为活动会话。</summary>
public sealed class SystemCodexActivityDetector : ICodexActivityDetector
{
    public CodexActivityStatus Inspect()
    {
        var running = new List<CodexDetectedProcess>();
        var currentPid = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (ShouldSkipProcess(process.Id, currentPid)) continue;
                string? path = null;
                // Reading MainModule can throw for protected or exited processes. The path then
                // stays null, so for such processes only the name can produce a match.
                try { path = process.MainModule?.FileName; }
                catch (System.ComponentModel.Win32Exception)
                {
                    // PID 复用或系统进程；无法取得路径无需作为错误处理。
                }
                catch (InvalidOperationException) { }
                var snapshot = new CodexProcessSnapshot(process.ProcessName, path, process.Id);
                if (IsClearlyCodexProcess(snapshot))
                {
                    running.Add(new(process.Id, process.ProcessName, path));
                }
            }
            finally
            {
                // Disposing in finally releases each process handle even when inspecting that
                // process throws.
                process.Dispose();
            }
        }

        return running.Count == 0
            ? CodexActivityStatus.None
            : new(true, running.OrderBy(item => item.ProcessId).ToArray());
    }

    public static bool IsClearlyCodexProcess(CodexProcessSnapshot process)
    {
        // Stripping the extension lets both codex and codex.exe match.
        var name = Path.GetFileNameWithoutExtension(process.ProcessName ?? "");
        if (string.Equals(name, "codex", StringComparison.OrdinalIgnoreCase)) return true;

        // 名为 node 的进程只有在路径作为独立组件体现 Codex 时才可能是活动会话。
        if (!string.Equals(name, "node", StringComparison.OrdinalIgnoreCase)) return false;
        // Forward slashes are normalised so the segment checks work with either separator. For
        // example, a node path containing \codex-cli\ matches via \codex-, while \mycodex\ does
        // not, because each pattern starts with a separator. A null path becomes empty and never
        // matches.
        var path = (process.ExecutablePath ?? "").Replace('/', '\\');
        return path.Contains(@"\codex\", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\codex-", StringComparison.OrdinalIgnoreCase) ||
               path.Contains(@"\@openai\codex\", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldSkipProcess(int candidateProcessId, int currentProcessId)
        => candidateProcessId == currentProcessId;
}

public sealed class NoCodexActivityDetector : ICodexActivityDetector
{
    public CodexActivityStatus Inspect() => CodexActivityStatus.None;
}
