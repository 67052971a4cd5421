using System.Diagnostics;
using ZenbeTra.Services;

namespace ZenbeTra.Tests;

public class ProcessRunnerTests
{
    private readonly ProcessRunner _runner = new(new MemoryLogger());

    [Fact]
    public async Task ExitCodeAndOutputComeBack()
    {
        var result = await _runner.RunAsync("/bin/sh", new[] { "-c", "printf '你好'; printf oops >&2; exit 3" }, TimeSpan.FromSeconds(10),
            new Dictionary<string, string> { ["GREETING"] = "x" });
        Assert.Equal(ProcessStatus.Exited, result.Status);
        Assert.Equal(3, result.ExitCode);
        Assert.Equal("你好", result.StandardOutput);
        Assert.Equal("oops", result.StandardError);
        Assert.False(result.Succeeded);
    }

    [Fact]
    public async Task EnvironmentAndWorkingDirectoryAreApplied()
    {
        using var folder = new TempDirectory();
        var result = await _runner.RunAsync("/bin/sh", new[] { "-c", "printf \"$GREETING:$(pwd)\"" }, TimeSpan.FromSeconds(10),
            new Dictionary<string, string> { ["GREETING"] = "hi" }, workingDirectory: folder.Path);
        Assert.True(result.Succeeded);
        Assert.Equal("hi:" + folder.Path, result.StandardOutput);
    }

    [Fact]
    public async Task TimeoutKillsTheProcessTree()
    {
        using var folder = new TempDirectory();
        var pidFile = folder.File("child.pid");
        var result = await _runner.RunAsync("/bin/sh", new[] { "-c", $"sleep 30 & echo $! > {pidFile}; wait" }, TimeSpan.FromMilliseconds(700));
        Assert.True(result.TimedOut);
        Assert.Null(result.ExitCode);
        Assert.True(result.Duration < TimeSpan.FromSeconds(10));
        AssertGone(int.Parse(File.ReadAllText(pidFile).Trim()));
    }

    [Fact]
    public async Task TimeoutHoldsWhenAChildKeepsTheOutputOpenAfterExit()
    {
        var result = await _runner.RunAsync("/bin/sh", new[] { "-c", "echo started; sleep 20 &" }, TimeSpan.FromSeconds(1))
            .WaitAsync(TimeSpan.FromSeconds(15));
        Assert.True(result.TimedOut);
        Assert.True(result.Duration < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task CancellationKillsTheProcessAndSaysSo()
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        var result = await _runner.RunAsync("/bin/sh", "-c \"sleep 30\"", TimeSpan.FromSeconds(30), cancellationToken: cancellation.Token);
        Assert.True(result.Cancelled);
        Assert.True(result.Started);
        AssertGone(result.ProcessId!.Value);
    }

    [Fact]
    public async Task MissingProgramIsReportedNotStarted()
    {
        var result = await _runner.RunAsync("/no/such/program", "--version", TimeSpan.FromSeconds(5));
        Assert.Equal(ProcessStatus.NotStarted, result.Status);
        Assert.False(result.Started);
        Assert.False(result.Succeeded);
    }

    [Fact]
    public void CmdGetsTheQuotedCommandAsWritten()
    {
        var start = CodexLaunchService.CreateAppServerStart(@"C:\Users\小明\AppData\Roaming\npm\codex.cmd", "/tmp");
        Assert.Equal("cmd.exe", start.FileName);
        Assert.Equal(@"/d /s /c """"C:\Users\小明\AppData\Roaming\npm\codex.cmd"" app-server""", start.Arguments);
        Assert.Empty(start.ArgumentList);
    }

    private static void AssertGone(int processId)
    {
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                if (process.HasExited) return;
            }
            catch (ArgumentException) { return; }
            Thread.Sleep(100);
        }
        Assert.Fail($"process {processId} is still running");
    }
}
