/*
 * Runs a program to completion and returns a ProcessResult with status, exit code, both output
 * texts, elapsed time and process ID. Both public RunAsync overloads build a ProcessStartInfo and
 * pass it to the private RunAsync. That method forces its stream and window settings, applies the
 * working directory and environment overrides, and waits under one token that links the caller's
 * cancellation with the timeout. A start failure comes back as a NotStarted result, with the
 * exception message as StandardError, instead of being thrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace ZenbeTra.Services;

public enum ProcessStatus
{
    Exited,
    TimedOut,
    Cancelled,
    NotStarted
}

/// <summary>
/// ExitCode is set only for Exited. ProcessId is null only when the process never started.
/// Succeeded needs both Exited and exit code 0.
/// </summary>
public sealed record ProcessResult(
    ProcessStatus Status,
    int? ExitCode,
    string StandardOutput,
    string StandardError,
    TimeSpan Duration,
    int? ProcessId)
{
    public bool Started => Status != ProcessStatus.NotStarted;
    public bool Succeeded => Status == ProcessStatus.Exited && ExitCode == 0;
    public bool TimedOut => Status == ProcessStatus.TimedOut;
    public bool Cancelled => Status == ProcessStatus.Cancelled;
}

/// <summary>无窗口运行外部程序，完整读取 UTF-8 输出；超时或取消时结束整个进程树。</summary>
public sealed class ProcessRunner
{
    private readonly IAppLogger _logger;

    public ProcessRunner(IAppLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// This overload passes arguments as one raw command line; the enumerable overload goes through
    /// CreateStartInfo instead.
    /// </summary>
    public Task<ProcessResult> RunAsync(string fileName, string arguments, TimeSpan timeout, IReadOnlyDictionary<string, string>? environment = null, CancellationToken cancellationToken = default, string? workingDirectory = null)
        => RunAsync(new ProcessStartInfo(fileName, arguments), timeout, environment, cancellationToken, workingDirectory);

    public Task<ProcessResult> RunAsync(string fileName, IEnumerable<string> arguments, TimeSpan timeout, IReadOnlyDictionary<string, string>? environment = null, CancellationToken cancellationToken = default, string? workingDirectory = null)
        => RunAsync(CreateStartInfo(fileName, arguments), timeout, environment, cancellationToken, workingDirectory);

    /// <summary>cmd.exe 收到的 /c 之后的命令已按 cmd 规则加好引号，原样交给它（/d /s /c "命令"）；其他程序逐项传参。</summary>
    internal static ProcessStartInfo CreateStartInfo(string fileName, IEnumerable<string> arguments)
    {
        // Example: cmd.exe with ["/d", "/s", "/c", "\"C:\x y\a.cmd\" app-server"] becomes /d /s /c
        // ""C:\x y\a.cmd" app-server"; /s strips only the outer quotes, so the inner quoting
        // survives. A full path to cmd.exe matches as well, because only the file name is
        // compared. An empty list, or any other program, takes the per-item branch.
        var list = arguments.ToList();
        return string.Equals(Path.GetFileName(fileName), "cmd.exe", StringComparison.OrdinalIgnoreCase) && list.Count > 0
            ? new ProcessStartInfo(fileName, string.Join(" ", list.SkipLast(1)) + " \"" + list[^1] + "\"")
            : new ProcessStartInfo(fileName, list);
    }

    private async Task<ProcessResult> RunAsync(ProcessStartInfo start, TimeSpan timeout, IReadOnlyDictionary<string, string>? environment, CancellationToken cancellationToken, string? workingDirectory)
    {
        // These settings overwrite whatever the caller or the overloads put on the start info.
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.StandardOutputEncoding = new UTF8Encoding(false);
        start.StandardErrorEncoding = new UTF8Encoding(false);
        if (!string.IsNullOrWhiteSpace(workingDirectory)) start.WorkingDirectory = workingDirectory;
        // Each entry replaces an inherited variable of the same name; a null environment changes
        // nothing.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;

        // The stopwatch starts before Start, so Duration includes start-up and is also filled in
        // for NotStarted results.
        var stopwatch = Stopwatch.StartNew();
        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or IOException)
        {
            _logger.Error("程序无法启动：" + Path.GetFileName(start.FileName), exception);
            return new ProcessResult(ProcessStatus.NotStarted, null, "", exception.Message, stopwatch.Elapsed, null);
        }

        var processId = process.Id;
        // Standard input is redirected and then closed at once, so a program that reads input sees
        // end of input instead of waiting until the timeout.
        process.StandardInput.Close();
        // Both streams are drained from the start, so a full pipe cannot block the program.
        // CancellationToken.None is passed because the WaitAsync below bounds these reads.
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
        using var timeoutSource = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        var status = ProcessStatus.Exited;
        var exited = false;
        try
        {
            await process.WaitForExitAsync(linked.Token);
            // exited is set before waiting on the reads, so the code below can tell "program ended
            // but pipes still open" apart from "program killed".
            exited = true;
            // 程序留下的子进程可能仍占着输出管道；读取同样受超时和取消限制。
            await Task.WhenAll(output, error).WaitAsync(linked.Token);
        }
        catch (OperationCanceledException)
        {
            status = cancellationToken.IsCancellationRequested ? ProcessStatus.Cancelled : ProcessStatus.TimedOut;
            try { process.Kill(entireProcessTree: true); }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
            // After the kill, it waits with no token for the process to exit before logging and
            // building the result.
            await process.WaitForExitAsync(CancellationToken.None);
            _logger.Error($"程序已被结束：{Path.GetFileName(start.FileName)}；Status={status}；Duration={stopwatch.Elapsed.TotalSeconds:0.0}s");
        }

        // Example: the program exits, but a child it left behind holds standard output open until
        // the timeout. Then exited is true and output is incomplete, so that stream becomes "", a
        // finished stream keeps its text, and the status is TimedOut with a null ExitCode. When
        // the program was killed before exiting, exited is false and both reads are awaited.
        var standardOutput = exited && !output.IsCompleted ? "" : await output;
        var standardError = exited && !error.IsCompleted ? "" : await error;
        // ExitCode is read only for Exited, where WaitForExitAsync has already completed.
        return new ProcessResult(status, status == ProcessStatus.Exited ? process.ExitCode : null, standardOutput, standardError, stopwatch.Elapsed, processId);
    }
}
