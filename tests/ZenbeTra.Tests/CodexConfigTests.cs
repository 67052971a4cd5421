using System.Text;
using System.Text.RegularExpressions;
using ZenbeTra.Models;
using ZenbeTra.Services;
using ZenbeTra.ViewModels;

namespace ZenbeTra.Tests;

public class CodexConfigTests : IDisposable
{
    private const string Catalog = "{\"models\":[{\"slug\":\"deepseek-flash\"},{\"slug\":\"deepseek-v4-pro\"}]}\n";
    private static readonly string[] OpenAiConfig =
    [
        "# 我的 Codex 设置",
        "model = \"gpt-5-codex\"",
        "model_reasoning_effort = \"medium\"",
        "approval_policy = \"on-request\"",
        "",
        "[mcp_servers.docs]",
        "command = \"npx\"",
        "args = [\"-y\", \"docs-server\"] # 文档",
        "",
        "[projects.demo]",
        "trust_level = \"trusted\""
    ];

    private readonly TempDirectory _home = new();
    private readonly CodexConfigManager _manager;
    private readonly byte[] _original;

    public CodexConfigTests()
    {
        _manager = new CodexConfigManager(_home.Path);
        _original = Encoding.UTF8.GetBytes(string.Join("\r\n", OpenAiConfig) + "\r\n");
        File.WriteAllBytes(_manager.ConfigPath, _original);
    }

    public void Dispose() => _home.Dispose();

    private string Config => File.ReadAllText(_manager.ConfigPath);

    private Task<CodexConfigOperationResult> SwitchToDeepSeekAsync() =>
        _manager.SwitchToDeepSeekAsync(Catalog, "/opt/helper/Codex安装助手", ["--print-deepseek-token"]);

    private static IEnumerable<string> UnmanagedLines(string text) =>
        text.Split("\r\n").Where(line => line.Length > 0 && !Regex.IsMatch(line, "^model(_provider|_reasoning_effort|_catalog_json)? ="));

    [Fact]
    public async Task SwitchToDeepSeekWritesProviderAndKeepsEverythingElse()
    {
        var result = await SwitchToDeepSeekAsync();

        Assert.True(result.Success, result.Detail);
        var config = Config;
        Assert.DoesNotMatch("(?<!\r)\n", config);
        Assert.Contains("model = \"deepseek-flash\"", config);
        Assert.Contains("model_provider = \"deepseek\"", config);
        Assert.Contains("model_reasoning_effort = \"high\"", config);
        Assert.Contains($"model_catalog_json = \"{_manager.ModelsPath.Replace('\\', '/')}\"", config);
        Assert.Contains("[model_providers.deepseek]", config);
        Assert.Contains("[model_providers.deepseek.auth]\r\ncommand = \"/opt/helper/Codex安装助手\"\r\nargs = [\"--print-deepseek-token\"]", config);
        Assert.All(UnmanagedLines(string.Join("\r\n", OpenAiConfig)), line => Assert.Contains(line, config.Split("\r\n")));
        Assert.Equal(Catalog, File.ReadAllText(_manager.ModelsPath));
        Assert.Equal(CodexMode.DeepSeek, (await _manager.DetectModeAsync()).Mode);
        Assert.True((await _manager.GetOriginalBackupStatusAsync()).CanRestore);
        Assert.True((await _manager.GetLatestOperationBackupAsync("before-deepseek")).Found);
    }

    [Fact]
    public async Task SwitchBackToOpenAiRestoresModelKeysOnly()
    {
        await SwitchToDeepSeekAsync();

        var result = await _manager.SwitchToOpenAiAsync();

        Assert.True(result.Success, result.Detail);
        var config = Config;
        Assert.Contains("model = \"gpt-5-codex\"", config);
        Assert.Contains("model_reasoning_effort = \"medium\"", config);
        Assert.DoesNotContain("deepseek", config);
        Assert.Equal(UnmanagedLines(string.Join("\r\n", OpenAiConfig)), UnmanagedLines(config));
        Assert.Equal(CodexMode.OpenAi, (await _manager.DetectModeAsync()).Mode);
        Assert.False(File.Exists(_manager.ModelsPath));
    }

    [Fact]
    public async Task DeepSeekInputsAreReadFromAMultiLineArgsListWithComments()
    {
        await SwitchToDeepSeekAsync();
        File.WriteAllText(_manager.ConfigPath, Config.Replace("args = [\"--print-deepseek-token\"]", "args = [\r\n  \"--print-deepseek-token\", # 令牌\r\n  \"--quiet\",\r\n]"));

        Assert.Equal(["--print-deepseek-token", "--quiet"], (await _manager.GetCurrentDeepSeekInputsAsync())!.TokenArguments);
    }

    [Fact]
    public async Task RestoreInstallationStateBringsBackTheOriginalBytes()
    {
        await SwitchToDeepSeekAsync();

        var result = await _manager.RestoreInstallationStateAsync();

        Assert.True(result.Success, result.Detail);
        Assert.Equal(_original, File.ReadAllBytes(_manager.ConfigPath));
        Assert.False(File.Exists(_manager.ModelsPath));
    }

    [Fact]
    public async Task SwitchBackAfterReconfiguringWithoutManagedRecordRestoresOpenAi()
    {
        await SwitchToDeepSeekAsync();
        File.Delete(Path.Combine(_home.Path, "cydevik-backup", "managed", "managed-state.json"));
        Assert.True((await SwitchToDeepSeekAsync()).Success);

        var result = await _manager.SwitchToOpenAiAsync();

        Assert.True(result.Success, result.Detail);
        Assert.Equal(CodexMode.OpenAi, (await _manager.DetectModeAsync()).Mode);
        Assert.Contains("model = \"gpt-5-codex\"", Config);
    }

    [Fact]
    public async Task ModePageShowsTheSwitchResultAndRefusals()
    {
        var page = new ModePageViewModel(_manager, () => { });
        await page.LoadAsync();
        await Commands.RunAsync(page.UseOpenAiCommand);
        Assert.Equal("没有找到麻球AI的 DeepSeek 管理记录，未修改配置。", page.StatusMessage);

        await SwitchToDeepSeekAsync();
        await Commands.RunAsync(page.UseOpenAiCommand);
        Assert.Equal("已切换到 OpenAI Codex。重新启动Codex后生效。", page.StatusMessage);
        Assert.Equal((await _manager.DetectModeAsync()).DisplayName, page.CurrentMode);
    }

    [Theory]
    [InlineData("model_provider = \"azure\"\n", CodexMode.Custom)]
    [InlineData("model = \"a\"\nmodel = \"b\"\n", CodexMode.Invalid)]
    [InlineData("[tools]\nx = 1\n[tools]\ny = 2\n", CodexMode.Invalid)]
    [InlineData("model = \"gpt-5\n", CodexMode.Invalid)]
    public async Task CustomOrBrokenConfigIsRefusedAndLeftAlone(string content, CodexMode mode)
    {
        File.WriteAllText(_manager.ConfigPath, content);

        Assert.Equal(mode, (await _manager.DetectModeAsync()).Mode);
        Assert.False((await SwitchToDeepSeekAsync()).Success);
        Assert.Equal(content, File.ReadAllText(_manager.ConfigPath));
        Assert.False(File.Exists(_manager.ModelsPath));
    }

    [Fact]
    public async Task ManagedStartupTurnsOffUpdateCheckOnce()
    {
        await _manager.EnsureManagedStartupAsync();
        var first = File.ReadAllBytes(_manager.ConfigPath);
        Assert.Contains("check_for_update_on_startup = false\r\n", Encoding.UTF8.GetString(first));
        Assert.Equal(UnmanagedLines(string.Join("\r\n", OpenAiConfig)), UnmanagedLines(Config).Where(line => !line.StartsWith("check_for_update")));

        await _manager.EnsureManagedStartupAsync();
        Assert.Equal(first, File.ReadAllBytes(_manager.ConfigPath));
        Assert.True((await _manager.GetLatestOperationBackupAsync("before-managed-startup")).Found);
    }

    [Fact]
    public async Task ManagedStartupLeavesAConfiguredFileUntouched()
    {
        File.WriteAllText(_manager.ConfigPath, "check_for_update_on_startup = false\n");
        await _manager.EnsureManagedStartupAsync();
        Assert.Equal("check_for_update_on_startup = false\n", Config);
        Assert.False(Directory.Exists(Path.Combine(_home.Path, "cydevik-backup")));
    }
}

public class DeepSeekConfigurationTests
{
    [Fact]
    public async Task TextThatIsNoKeyFailsAtCheckingKeyAndWritesNothing()
    {
        using var home = new TempDirectory();
        using var codexHome = new EnvironmentScope("CODEX_HOME", home.Path);
        var logger = new MemoryLogger();
        var runner = new ProcessRunner(logger);
        var storage = new MemorySecureStorage();
        var service = new DeepSeekConfigurationService(storage, new SystemCheckService(runner, logger), runner, logger, new NoCodexActivityDetector());
        var reports = new List<DeepSeekProgress>();

        var result = await service.ConfigureAsync("请复制这段文字", new SyncProgress<DeepSeekProgress>(reports.Add));

        Assert.False(result.Success);
        Assert.Equal(DeepSeekFailureKind.MissingKey, result.FailureKind);
        Assert.Equal(DeepSeekStep.CheckingKey, result.FailedStep);
        Assert.Equal(new DeepSeekProgress(DeepSeekStep.CheckingKey, StepState.Failed, "AI密钥格式不正确。"), reports[^1]);
        Assert.Empty(storage.Values);
        Assert.Empty(Directory.EnumerateFileSystemEntries(home.Path));
    }

    [Fact]
    public async Task ConfigurationPageMarksTheStepThatWasRunningWhenTheServiceThrows()
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new InlineContext());
        var page = new ConfigurationPageViewModel(new ThrowingDeepSeek(), "sk-test", () => { }, () => { }, _ => { });
        var run = page.StartAsync();
        SynchronizationContext.SetSynchronizationContext(previous);
        await run;

        Assert.True(page.IsFailed);
        Assert.Equal([StepState.Done, StepState.Failed, StepState.Pending, StepState.Pending], page.Steps.Select(step => step.State));
    }

    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => callback(state);
    }

    private sealed class ThrowingDeepSeek : IDeepSeekConfigurationService
    {
        public bool HasSavedKey => false;
        public bool IsOperationRunning => false;
        public string ConnectionStatus => "";
        public string CodexTestStatus => "";
        public ClipboardKeyResult ReadKeyFromClipboard() => throw new NotSupportedException();
        public Task<DeepSeekConfigurationResult> RestoreOriginalConfigurationAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public void CancelCurrentOperation() { }

        public Task<DeepSeekConfigurationResult> ConfigureAsync(string key, IProgress<DeepSeekProgress> progress, CancellationToken cancellationToken = default)
        {
            progress.Report(new DeepSeekProgress(DeepSeekStep.CheckingKey, StepState.Done, "AI密钥格式正确。"));
            progress.Report(new DeepSeekProgress(DeepSeekStep.Connecting, StepState.Running, "正在连接DeepSeek…"));
            throw new HttpRequestException("连接中断");
        }
    }

    private const string Models = "{\n  \"models\": [ { \"slug\": \"deepseek-flash\" }, { \"slug\": \"deepseek-v4-pro\" } ]\n}";

    [Fact]
    public void OfficialCatalogIsTakenFromBetweenItsMarkers()
    {
        var script = "Write-Host setup\r\n$ModelsJson = @'\r\n" + Models.Replace("\n", "\r\n") + "\r\n'@\r\nSet-Content $path $ModelsJson\r\n";
        var catalog = DeepSeekConfigurationService.ParseOfficialModelCatalog(script);
        Assert.Equal(Models.Replace("\n", "\r\n") + "\n", catalog);
    }

    [Theory]
    [InlineData("Write-Host no catalog here")]
    [InlineData("$ModelsJson = @'\n{\"models\":[{\"slug\":\"deepseek-flash\"}]}\n'@\n")]
    [InlineData("$ModelsJson = @'\n" + Models + "\n")]
    public void ScriptWithoutMarkersOrModelsIsRefused(string script)
    {
        Assert.Throws<InvalidDataException>(() => DeepSeekConfigurationService.ParseOfficialModelCatalog(script));
    }
}
