/*
 * Probes the computer for what the helper needs (Windows edition, network reachability,
 * PowerShell, Codex, and optional Git and Node.js) and assembles the findings into a
 * SystemCheckSnapshot. RunAsync starts every probe, waits for all of them, then builds both the
 * user-facing rows and the technical details and caches the result in LastSnapshot. Executables
 * are found through RuntimeEnvironment plus known install folders and judged by running a version
 * query through ProcessRunner, with each attempt logged. Only PowerShell decides whether required
 * components are ready; Git and Node are reported but optional.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using Microsoft.Win32;
using ZenbeTra.Models;

namespace ZenbeTra.Services;

public sealed class SystemCheckService : ISystemCheck
{
    public SystemCheckSnapshot? LastSnapshot { get; private set; }
    private ProcessRunner _runner;
    private IAppLogger _logger;
    private readonly HttpClient _httpClient;
    public SystemCheckService(ProcessRunner processRunner, IAppLogger logger)
    {
        _runner = processRunner;
        _logger = logger;
        // An 8-second timeout bounds each reachability request, so one unreachable host cannot
        // stall the whole check for long.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
    }

    public async Task<SystemCheckSnapshot> RunAsync(CancellationToken cancellationToken = default)
    {
        _logger.Info("开始真实系统检测。");
        // Refreshing first lets the probes below see PATH changes made since the process started,
        // such as a freshly installed tool.
        RuntimeEnvironment.RefreshPath();
        var windows = GetWindowsInfo();
        var basicNetworkTask = CanReachAsync("https://helper-downloads.example/downloads/codex/manifest.json", cancellationToken);
        var codexNetworkTask = CanReachAsync("https://github.com/openai/codex/releases", cancellationToken);
        var gitTask = ProbeCommandAsync("git", cancellationToken);
        var nodeTask = ProbeCommandAsync("node", cancellationToken);
        var powerShellTask = ProbePowerShellAsync(cancellationToken);
        var codexTask = ProbeCodexAsync(cancellationToken);
        // All six tasks are started before this wait so the network requests overlap with the
        // process probes; the awaits after it only unwrap results that are already complete.
        await Task.WhenAll(basicNetworkTask, codexNetworkTask, gitTask, nodeTask, powerShellTask, codexTask);
        var basicNetwork = await basicNetworkTask;
        var codexNetwork = await codexNetworkTask;
        var git = await gitTask;
        var node = await nodeTask;
        var powerShell = await powerShellTask;
        var codex = await codexTask;
        // Network counts as working if either host answers, so one blocked host alone does not
        // mark the row as failed.
        var network = (basicNetwork || codexNetwork) ? "网络正常" : "Codex下载服务器暂时无法访问";
        // Only PowerShell gates readiness; Git and Node appear in the log and the technical
        // details but never in this flag.
        var requiredReady = powerShell.IsUsable;
        var missingComponents = new List<string>();
        if (!powerShell.IsUsable) missingComponents.Add("PowerShell");
        _logger.Info($"MissingComponents=[{string.Join(", ", missingComponents)}]; Optional Git={git.IsUsable}; Node={node.IsUsable}; npm=NotRequired");
        LastSnapshot = new SystemCheckSnapshot
        {
            IsSupportedWindows = windows.IsSupported, HasBasicInternet = basicNetwork,
            CanReachCodexSource = codexNetwork, NetworkMessage = network, Codex = codex,
            RequiredComponentsReady = requiredReady,
            UserFacingResults = new List<CheckResult>
            {
                new() { Name = windows.DisplayName, IsReady = windows.IsSupported, Detail = windows.IsSupported ? "可以使用" : "当前版本仅支持Windows 10和Windows 11 64位系统。" },
                new() { Name = "网络", IsReady = basicNetwork || codexNetwork, Detail = network },
                new() { Name = "Codex", IsReady = codex.IsUsable, Detail = codex.StatusMessage },
                new() { Name = "必要组件", IsReady = requiredReady, Detail = requiredReady ? "可以使用" : "电脑的运行组件无法启动，请重新打开助手；仍失败请发送诊断报告。" }
            },
            TechnicalDetails = new List<SettingDetail>
            {
                new("Windows版本", windows.DisplayName), new("系统架构", Environment.Is64BitOperatingSystem ? "x64" : "不支持"),
                new("Codex版本", codex.Version), new("Codex位置", codex.ExecutablePath), new("Git版本", git.VersionOrMessage),
                new("Git位置", git.Path), new("Node.js版本", node.VersionOrMessage), new("Node.js位置", node.Path),
                new("PowerShell版本", powerShell.VersionOrMessage), new("网络检测", network), new("日志目录", AppPaths.LogsDirectory)
            }
        };
        _logger.Info("系统检测完成：" + network + "；" + codex.StatusMessage);
        return LastSnapshot;
    }

    /// <summary>
    /// Candidates are tried in a fixed order: the helper's own executable, its command file, the
    /// npm shim under the roaming profile, then PATH matches; duplicates are dropped
    /// case-insensitively keeping the first, so the private copy wins over the same path found on
    /// PATH.
    /// </summary>
    public async Task<CodexInstallationInfo> ProbeCodexAsync(CancellationToken cancellationToken = default)
    {
        var candidates = new List<string>();
        if (File.Exists(AppPaths.LocalCodexExecutable)) candidates.Add(AppPaths.LocalCodexExecutable);
        if (File.Exists(AppPaths.LocalCodexCommand)) candidates.Add(AppPaths.LocalCodexCommand);
        var npmShims = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "codex.cmd");
        if (File.Exists(npmShims)) candidates.Add(npmShims);
        candidates.AddRange(await FindOnPathAsync("codex", cancellationToken));
        candidates = candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (candidates.Count == 0) { _logger.Info($"Component=Codex; Method=Private/LocalAppData/User+Machine+Process PATH; Path={AppPaths.LocalCodexExecutable}; Result=Missing; Reason=No executable found"); return new CodexInstallationInfo { StatusMessage = "尚未安装" }; }
        foreach (var candidate in candidates)
        {
            var result = await RunVersionAsync(candidate, cancellationToken);
            LogProbe("Codex", candidate, result);
            // The helper's own executable also needs its command runner and rg beside it; if
            // either is missing the probe stops here and reports an incomplete install even when
            // the version query succeeded, without trying later candidates.
            if (candidate.Equals(AppPaths.LocalCodexExecutable, StringComparison.OrdinalIgnoreCase) && (!File.Exists(Path.Combine(AppPaths.CodexDirectory, "codex-command-runner.exe")) || !File.Exists(Path.Combine(AppPaths.CodexDirectory, "codex-path", "rg.exe"))))
            {
                _logger.Info($"Component=Codex; Method=Bundle files; Path={AppPaths.CodexDirectory}; Result=Failed; Reason=Missing command runner or rg");
                return new CodexInstallationInfo { IsInstalled = true, ExecutablePath = candidate, StatusMessage = "安装文件不完整，需要修复" };
            }
            // The first candidate that starts, exits with 0 and prints something is accepted; its
            // first output line becomes the version.
            if (result.Started && result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.StandardOutput))
                return new CodexInstallationInfo { IsInstalled = true, IsUsable = true, Version = FirstLine(result.StandardOutput), ExecutablePath = candidate, StatusMessage = "已经安装" };
        }
        // Reached only when candidates existed but none passed; the first candidate in search
        // order is reported as installed but unusable.
        return new CodexInstallationInfo { IsInstalled = true, IsUsable = false, ExecutablePath = candidates[0], StatusMessage = "检测到安装，但无法正常启动" };
    }

    private async Task<CommandProbe> ProbeCommandAsync(string command, CancellationToken cancellationToken)
    {
        var paths = await FindOnPathAsync(command, cancellationToken);
        if (command.Equals("node", StringComparison.OrdinalIgnoreCase) && Directory.Exists(AppPaths.NodeDirectory))
        {
            // For node, node.exe inside each subfolder of the helper's Node directory goes ahead
            // of PATH matches, so a bundled runtime is tried first.
            paths.InsertRange(0, Directory.GetDirectories(AppPaths.NodeDirectory).Select(folder => Path.Combine(folder, "node.exe")).Where(File.Exists));
            paths = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        // Fallback locations are appended after PATH matches; they may not exist, which the
        // File.Exists filter below handles.
        if (command == "git") foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }) paths.Add(Path.Combine(root, "Git", "cmd", "git.exe"));
        if (command == "node") paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"));
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists))
        {
            var result = await RunVersionAsync(path, cancellationToken);
            LogProbe(command, path, result);
            // Unlike the Codex probe, success here uses result.Succeeded; the first path with
            // non-blank output wins.
            if (result.Succeeded && !string.IsNullOrWhiteSpace(result.StandardOutput)) return new CommandProbe(true, FirstLine(result.StandardOutput), path);
        }
        _logger.Info($"Component={command}; Method=Known folders/User+Machine+Process PATH; Path={string.Join('|', paths)}; Result=Unavailable; Reason=No usable executable (optional)");
        return new CommandProbe(false, "未安装或无法启动（不影响基本使用）", "未检测到");
    }

    private async Task<CommandProbe> ProbePowerShellAsync(CancellationToken cancellationToken)
    {
        // Search order is the system Windows PowerShell first, then PATH matches for powershell
        // and then pwsh.
        var paths = new[] { RuntimeEnvironment.WindowsPowerShell }.Concat(RuntimeEnvironment.FindExecutables("powershell")).Concat(RuntimeEnvironment.FindExecutables("pwsh")).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var path in paths)
        {
            if (!File.Exists(path)) { _logger.Info($"Component=PowerShell; Method=System folder/PATH; Path={path}; Result=Missing; Reason=File not found"); continue; }
            var result = await _runner.RunAsync(path, new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", "$PSVersionTable.PSVersion.ToString()" }, TimeSpan.FromSeconds(12), cancellationToken: cancellationToken);
            LogProbe("PowerShell", path, result);
            // The output must parse as a version such as 5.1.19041.1, so a host that runs but
            // prints other text is not accepted.
            if (result.Succeeded && Version.TryParse(result.StandardOutput.Trim(), out _)) return new CommandProbe(true, FirstLine(result.StandardOutput), path);
        }
        // On failure the path field holds every candidate joined with '|' for the technical
        // details.
        return new CommandProbe(false, "无法启动", string.Join('|', paths));
    }

    private static Task<List<string>> FindOnPathAsync(string command, CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); return Task.FromResult(RuntimeEnvironment.FindExecutables(command).ToList()); }
    /// <summary>
    /// For PowerShell, output counts only if it parses as a version; for other tools any non-blank
    /// output counts. The logged reason is OK, the invalid-output note, the first stderr line, or
    /// else the process status.
    /// </summary>
    private void LogProbe(string name, string path, ProcessResult result) { var output = name == "PowerShell" ? Version.TryParse(result.StandardOutput.Trim(), out _) : !string.IsNullOrWhiteSpace(result.StandardOutput); var reason = result.Succeeded ? (output ? "OK" : "Invalid or empty version output") : (!string.IsNullOrWhiteSpace(result.StandardError) ? FirstLine(result.StandardError) : result.Status.ToString()); _logger.Info($"Component={name}; Method=Absolute executable/{(name == "PowerShell" ? "PSVersionTable" : "--version")}; Path={path}; Result={(result.Succeeded && output ? "Usable" : "Failed")}; ProcessStatus={result.Status}; ExitCode={result.ExitCode}; Reason={reason}"); }
    /// <summary>
    /// Command and batch files run through cmd.exe with /d, which skips AutoRun commands, and the
    /// whole command gets an extra pair of quotes so cmd's quote stripping leaves the quoted path
    /// intact: C:\Tools\codex.cmd becomes /d /c ""C:\Tools\codex.cmd" --version". Subfolders of the
    /// helper's Node directory are put ahead of PATH so such shims can find a node runtime. Both
    /// forms get 12 seconds.
    /// </summary>
    private Task<ProcessResult> RunVersionAsync(string path, CancellationToken cancellationToken) { if (path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)) { var nodePath = Directory.Exists(AppPaths.NodeDirectory) ? Directory.GetDirectories(AppPaths.NodeDirectory) : Array.Empty<string>(); var env = string.Join(';', nodePath.Append(Environment.GetEnvironmentVariable("PATH") ?? "")); return _runner.RunAsync("cmd.exe", "/d /c \"\"" + path + "\" --version\"", TimeSpan.FromSeconds(12), new Dictionary<string, string> { ["PATH"] = env }, cancellationToken); } return _runner.RunAsync(path, "--version", TimeSpan.FromSeconds(12), cancellationToken: cancellationToken); }

    private async Task<bool> CanReachAsync(string uri, CancellationToken cancellationToken)
    {
        // Exceptions, including timeouts and cancellation, are logged with only the host name and
        // turn into false rather than propagating.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // Any status from 200 to 499 means the host answered, so a 404 or 403 still counts as
            // reachable; only 5xx or no response counts as down.
            return (int)response.StatusCode is >= 200 and < 500;
        }
        catch (Exception exception) { _logger.Error("网络检测失败：" + new Uri(uri).Host, exception); return false; }
    }
    private static WindowsInfo GetWindowsInfo()
    {
        // Registry.GetValue gives null when the key is missing and the supplied default when the
        // value is missing, so the product falls back to Windows.
        var product = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Windows")?.ToString() ?? "Windows";
        var version = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "")?.ToString();
        int.TryParse(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "0")?.ToString(), out var build);
        // Windows 11 systems can still report Windows 10 in ProductName, so build 22000 or later
        // rewrites it: Windows 10 Pro at build 22631 becomes Windows 11 Pro.
        if (build >= 22000 && product.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)) product = product.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
        // Supported means a Windows 10 or 11 name on a 64-bit OS; any other product name,
        // including the fallback, is unsupported.
        var supported = (product.Contains("Windows 10", StringComparison.OrdinalIgnoreCase) || product.Contains("Windows 11", StringComparison.OrdinalIgnoreCase)) && Environment.Is64BitOperatingSystem;
        return new((product + " " + version).Trim(), supported);
    }
    /// <summary>
    /// Returns the first non-empty line, trimmed; output with no lines yields the fixed installed
    /// text instead.
    /// </summary>
    private static string FirstLine(string value) => value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "已安装";
    private sealed record CommandProbe(bool IsUsable, string VersionOrMessage, string Path);
    private sealed record WindowsInfo(string DisplayName, bool IsSupported);
}
