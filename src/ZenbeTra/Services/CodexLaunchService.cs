/*
 * Starts the local Codex app-server and shows the workspace window connected to it. It probes for
 * a usable Codex, ensures the managed startup configuration and a default workspace folder, builds
 * the process start info, and initializes the session. Only after that does it open
 * AiWorkspaceWindow, owned by the main window. If initialization fails, the session is disposed
 * before the error is rethrown.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;

namespace ZenbeTra.Services;

/// <summary>启动 codex app-server 并打开麻球AI工作窗口。</summary>
public sealed class CodexLaunchService
{
    private readonly ISystemCheck _systemCheck;
    private readonly IAppLogger _logger;

    public CodexLaunchService(ISystemCheck systemCheck, IAppLogger logger)
    {
        _systemCheck = systemCheck;
        _logger = logger;
    }

    public async Task StartAsync()
    {
        var codex = await _systemCheck.ProbeCodexAsync();
        // A probe that reports usable but gives no executable path is treated like no Codex at
        // all.
        if (!codex.IsUsable || string.IsNullOrWhiteSpace(codex.ExecutablePath))
        {
            throw new InvalidOperationException("找不到可用的Codex。");
        }

        await new CodexConfigManager().EnsureManagedStartupAsync();
        var workspace = CydevikWorkspace.EnsureDefault();
        var session = new CodexAppServerSession(CreateAppServerStart(codex.ExecutablePath, workspace), workspace);
        try
        {
            await session.InitializeAsync();
        }
        catch (Exception exception)
        {
            _logger.Error("AI工作窗口连接失败。", exception);
            await session.DisposeAsync();
            throw;
        }

        _logger.Info($"AI工作窗口已连接：ProcessId={session.ProcessId}");
        new AiWorkspaceWindow(session) { Owner = Application.Current.MainWindow }.Show();
    }

    internal static ProcessStartInfo CreateAppServerStart(string path, string workspace)
    {
        // .cmd and .bat paths go through cmd.exe with /d, which skips AutoRun commands. The quoted
        // path plus " app-server" becomes the last argument, and CreateStartInfo wraps it in outer
        // quotes for /s to strip.
        var start = path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
            ? ProcessRunner.CreateStartInfo("cmd.exe", new[] { "/d", "/s", "/c", DeepSeekConfigurationService.QuoteForCmd(path) + " app-server" })
            : ProcessRunner.CreateStartInfo(path, new[] { "app-server" });
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        // Unlike ProcessRunner, standard input is redirected and left open here, and the start
        // info is handed to CodexAppServerSession.
        start.RedirectStandardInput = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        // The false argument turns off the byte-order mark, so none is written ahead of the first
        // input or expected on the output streams.
        start.StandardInputEncoding = new UTF8Encoding(false);
        start.StandardOutputEncoding = new UTF8Encoding(false);
        start.StandardErrorEncoding = new UTF8Encoding(false);
        // The workspace is the server's working directory and is also passed to the session.
        start.WorkingDirectory = workspace;
        return start;
    }
}
