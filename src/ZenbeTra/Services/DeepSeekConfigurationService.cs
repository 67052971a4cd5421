/*
 * Runs and checks the switch of the local Codex setup to the DeepSeek provider, and reads back
 * whether an earlier switch still works. ConfigureAsync lets only one operation run at a time and
 * hands off to ConfigureCoreAsync, which works through four steps in a fixed order: check the key
 * format, call the DeepSeek responses API, then save the key and write the configuration, then
 * test it. The configuration step downloads the official model catalog and checks a dry-run config
 * in a throwaway CODEX_HOME before the real write. Every Codex process is started through
 * CreateCodexLaunchAsync and ProcessRunner, and its output passes through the redaction helpers
 * before it reaches a diagnostic.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using ZenbeTra.Models;

namespace ZenbeTra.Services;

/// <summary>
/// The two status strings and the single active-operation slot are held per instance, so all
/// callers that share one instance see the same state.
/// </summary>
public sealed class DeepSeekConfigurationService : IDeepSeekConfigurationService
{
    /// <summary>
    /// Used as the HttpClient timeout, so it applies both to the API check and to the catalog
    /// download.
    /// </summary>
    private static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Limits each run of the token command, both in IsExistingConfigurationReadyAsync and in
    /// ValidateTokenCommandAsync, whose failure message gives the same 5 seconds.
    /// </summary>
    private static readonly TimeSpan TokenCommandTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Limits each `debug models` run that makes Codex parse a configuration.
    /// </summary>
    private static readonly TimeSpan ConfigValidationTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Limits the full non-interactive Codex test, which has to finish a model round trip and a
    /// file write.
    /// </summary>
    private static readonly TimeSpan CodexTestTimeout = TimeSpan.FromSeconds(120);

    private ISecureStorage _secureStorage;
    private ISystemCheck _systemCheck;
    private ProcessRunner _processRunner;
    private IAppLogger _logger;
    private ICodexActivityDetector? _activityDetector;
    /// <summary>
    /// Sent as the model in the API check and required as a slug in the downloaded catalog.
    /// </summary>
    private const string Model = "deepseek-flash";
    private const string OfficialSetupScriptUrl = "https://cdn.deepseek.com/api-docs/codex-deepseek-setup-en.ps1";
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Guards every read and write of _activeOperation, so the check-and-set in ConfigureAsync and
    /// the Cancel call in CancelCurrentOperation never interleave.
    /// </summary>
    private readonly object _operationSync = new();
    /// <summary>
    /// Non-null only while ConfigureAsync is running, which also serves as the "one operation at a
    /// time" flag.
    /// </summary>
    private CancellationTokenSource? _activeOperation;
    /// <summary>
    /// Both status strings are set by the configure steps and reset by
    /// RestoreOriginalConfigurationAsync.
    /// </summary>
    private string _connectionStatus = "未配置";
    private string _codexTestStatus = "未测试";

    public DeepSeekConfigurationService(
        ISecureStorage secureStorage,
        ISystemCheck systemCheck,
        ProcessRunner processRunner,
        IAppLogger logger,
        ICodexActivityDetector? activityDetector = null)
    {
        _secureStorage = secureStorage;
        _systemCheck = systemCheck;
        _processRunner = processRunner;
        _logger = logger;
        _activityDetector = activityDetector;
        // One client is reused for both requests, and when the timeout expires it throws
        // TaskCanceledException even though no caller token was cancelled.
        _httpClient = new HttpClient { Timeout = ApiTimeout };
    }

    /// <summary>
    /// Only checks that the file exists at the path GetSecureKeyFilePath derives; it does not read
    /// or decrypt the file.
    /// </summary>
    public bool HasSavedKey => File.Exists(GetSecureKeyFilePath());
    public bool IsOperationRunning { get { lock (_operationSync) return _activeOperation is not null; } }
    public string ConnectionStatus => _connectionStatus;
    public string CodexTestStatus => _codexTestStatus;

    /// <summary>
    /// Returns true only when every check passes in turn: Codex is in DeepSeek mode, a saved key
    /// file exists, the configured token command exists and prints a plausible key, and `codex
    /// debug models` exits successfully. It reads but never rewrites any configuration, and any
    /// exception becomes false.
    /// </summary>
    public async Task<bool> IsExistingConfigurationReadyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var manager = new CodexConfigManager(null, null, _activityDetector);
            if ((await manager.DetectModeAsync(cancellationToken)).Mode != CodexMode.DeepSeek || !HasSavedKey)
            {
                return false;
            }
            var inputs = await manager.GetCurrentDeepSeekInputsAsync(cancellationToken);
            // The token command is treated as a file path, so a bare command name that is only
            // resolvable through PATH fails this check.
            if (inputs is null || !File.Exists(inputs.TokenCommand))
            {
                return false;
            }
            // The printed key is only checked with IsPlausibleKey and is never logged.
            var token = await _processRunner.RunAsync(inputs.TokenCommand, inputs.TokenArguments, TokenCommandTimeout, null, cancellationToken, AppPaths.Root);
            if (!token.Succeeded || !IsPlausibleKey(token.StandardOutput.Trim()))
            {
                return false;
            }
            // `debug models` makes Codex load and parse the current config, so a successful exit
            // means the saved DeepSeek configuration can be read.
            var codex = await CreateCodexLaunchAsync(new[] { "debug", "models" }, cancellationToken);
            var result = await _processRunner.RunAsync(
                codex.FileName,
                codex.Arguments,
                ConfigValidationTimeout,
                codex.Environment,
                cancellationToken,
                AppPaths.CodexHomeDirectory);
            _logger.Info($"ExistingConfiguration: Provider=DeepSeek; TokenCommand=OK; Parser={result.Status}; ExitCode={result.ExitCode}; No config rewrite");
            return result.Succeeded;
        }
        catch (Exception exception)
        {
            _logger.Error("已有配置验证未通过，保留文件并转入配置引导。", exception);
            return false;
        }
    }

    /// <summary>
    /// Reads the key from the clipboard as trimmed text and accepts it only when IsPlausibleKey
    /// does. Any exception from clipboard access becomes a failure result with a retry hint instead
    /// of reaching the caller.
    /// </summary>
    public ClipboardKeyResult ReadKeyFromClipboard()
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                return new ClipboardKeyResult(false, null, "没有找到AI密钥。请在DeepSeek网页点击“复制”后再试一次。");
            }
            var key = Clipboard.GetText().Trim();
            return IsPlausibleKey(key)
                ? new ClipboardKeyResult(true, key, "AI密钥已找到。")
                : new ClipboardKeyResult(false, null, "没有找到AI密钥。请确认已在DeepSeek网页点击“复制”。");
        }
        catch
        {
            return new ClipboardKeyResult(false, null, "暂时无法读取剪贴板。请重新复制AI密钥后再试一次。");
        }
    }

    /// <summary>
    /// Refuses to start while a Codex instance is running, so the shared configuration is never
    /// written under it. It also refuses while another operation is active. Otherwise it registers
    /// a linked cancellation source and runs ConfigureCoreAsync, turning cancellation and
    /// unexpected exceptions into failure results with the total elapsed time.
    /// </summary>
    public async Task<DeepSeekConfigurationResult> ConfigureAsync(string key, IProgress<DeepSeekProgress> progress, CancellationToken cancellationToken = default)
    {
        // Without an injected detector, a system detector is created for this call only.
        var detector = _activityDetector ?? new SystemCodexActivityDetector();
        if (detector.Inspect().IsRunning)
        {
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, "请先关闭 Codex，再切换模型。", "检测到活动 Codex 实例；为避免共享配置被同时修改，本次没有写入任何配置。", "关闭 Codex 后再重试。", step: DeepSeekStep.ConfiguringCodex);
        }
        CancellationTokenSource operation;
        lock (_operationSync)
        {
            if (_activeOperation is not null)
            {
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, "已有一项测试正在进行。", "本程序不会同时启动两个Codex测试。", "请等待当前测试结束或先取消。", step: DeepSeekStep.TestingCodex);
            }
            // Linking means that either the caller's token or CancelCurrentOperation cancels the
            // whole run.
            operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _activeOperation = operation;
        }

        var totalTimer = Stopwatch.StartNew();
        try
        {
            return await ConfigureCoreAsync(key, progress, operation.Token, totalTimer);
        }
        catch (OperationCanceledException)
        {
            _codexTestStatus = "已取消";
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Cancelled, "已取消测试。", "测试已由用户取消。", "可以重新测试，不会留下测试进程。", $"Total={FormatDuration(totalTimer.Elapsed)}", step: DeepSeekStep.TestingCodex);
        }
        catch (Exception exception)
        {
            _logger.Error("DeepSeek 配置失败。", exception);
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, "Codex配置没有成功。", "配置或校验过程中发生错误。", "请点击自动修复后重试一次。", $"Exception={exception.GetType().Name}; Total={FormatDuration(totalTimer.Elapsed)}");
        }
        finally
        {
            totalTimer.Stop();
            lock (_operationSync)
            {
                // Clears the slot only if it still holds this call's source, so one run never
                // releases another run's gate.
                if (ReferenceEquals(_activeOperation, operation))
                {
                    _activeOperation = null;
                }
            }
            // The source is disposed only after it has been removed from the slot under the lock,
            // so CancelCurrentOperation can no longer reach it.
            operation.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when no operation is running; otherwise it signals the linked token that
    /// ConfigureCoreAsync and its process runs observe.
    /// </summary>
    public void CancelCurrentOperation()
    {
        lock (_operationSync)
        {
            _activeOperation?.Cancel();
        }
    }

    /// <summary>
    /// Restores the Codex installation state first. Only when that succeeds does it delete the
    /// stored key and reset both statuses, so a failed restore leaves the key in place. Every
    /// exception is reported with the same fixed message about the backup.
    /// </summary>
    public async Task<DeepSeekConfigurationResult> RestoreOriginalConfigurationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var operation = await new CodexConfigManager(null, null).RestoreInstallationStateAsync(cancellationToken);
            if (!operation.Success)
            {
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, operation.Message, operation.Detail, "请查看诊断报告，不要手工删除.codex目录。");
            }

            await _secureStorage.DeleteAsync("deepseek-api-key", cancellationToken);
            _connectionStatus = "未配置";
            _codexTestStatus = "未测试";
            _logger.Info("已恢复 Codex 原配置并移除本机保存的 DeepSeek 密钥。 ");
            return DeepSeekConfigurationResult.Ok("ConfigurationRestore=OK");
        }
        catch (Exception exception)
        {
            _logger.Error("恢复 Codex 原配置失败。", exception);
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, "恢复原配置没有完成。", "备份文件不存在或无法读取。", "请查看诊断报告，不要手工删除.codex目录。");
        }
    }

    /// <summary>
    /// Runs the steps in order and returns at the first failure. Each step reports Running and then
    /// Done, or a state derived from the failure kind. stepTimer is restarted between steps, so
    /// each failure carries both its own step time and the total time.
    /// </summary>
    private async Task<DeepSeekConfigurationResult> ConfigureCoreAsync(string key, IProgress<DeepSeekProgress> progress, CancellationToken cancellationToken, Stopwatch totalTimer)
    {
        var stepTimer = Stopwatch.StartNew();
        progress.Report(new DeepSeekProgress(DeepSeekStep.CheckingKey, StepState.Running, "正在检查AI密钥…"));
        if (!IsPlausibleKey(key))
        {
            progress.Report(new DeepSeekProgress(DeepSeekStep.CheckingKey, StepState.Failed, "AI密钥格式不正确。"));
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.MissingKey, "没有找到可用的AI密钥。", "剪贴板内容不是DeepSeek AI密钥。", "请重新复制AI密钥。", step: DeepSeekStep.CheckingKey);
        }
        progress.Report(new DeepSeekProgress(DeepSeekStep.CheckingKey, StepState.Done, "AI密钥格式正确。"));
        _logger.Info("DeepSeek Key格式检测：" + FormatDuration(stepTimer.Elapsed));
        stepTimer.Restart();

        progress.Report(new DeepSeekProgress(DeepSeekStep.Connecting, StepState.Running, "正在连接DeepSeek…"));
        var api = await VerifyResponsesApiAsync(key, cancellationToken);
        if (!api.Success)
        {
            progress.Report(new DeepSeekProgress(DeepSeekStep.Connecting, ToStepState(api.FailureKind), api.Message));
            _connectionStatus = api.FailureKind == DeepSeekFailureKind.Cancelled ? "已取消" : "连接失败";
            // Adds timing to the returned result with a `with` copy, e.g. "HTTP=401" becomes
            // "HTTP=401; Api=1.2s; Total=1.3s".
            return api with { DiagnosticSummary = AppendDiagnostic(api.DiagnosticSummary, $"Api={FormatDuration(stepTimer.Elapsed)}; Total={FormatDuration(totalTimer.Elapsed)}") };
        }
        _connectionStatus = "连接正常";
        progress.Report(new DeepSeekProgress(DeepSeekStep.Connecting, StepState.Done, "DeepSeek连接正常。"));
        _logger.Info("DeepSeek Responses API：" + FormatDuration(stepTimer.Elapsed));
        stepTimer.Restart();

        progress.Report(new DeepSeekProgress(DeepSeekStep.ConfiguringCodex, StepState.Running, "正在备份并配置Codex…"));
        // The key is stored before the configuration is written and before the token command runs
        // in the next step. A later failure does not remove it.
        await _secureStorage.SaveAsync("deepseek-api-key", key, cancellationToken);
        var config = await BackupAndWriteConfigurationAsync(cancellationToken);
        if (!config.Success)
        {
            progress.Report(new DeepSeekProgress(DeepSeekStep.ConfiguringCodex, ToStepState(config.FailureKind), config.Message));
            return config with { DiagnosticSummary = AppendDiagnostic(config.DiagnosticSummary, $"Config={FormatDuration(stepTimer.Elapsed)}; Total={FormatDuration(totalTimer.Elapsed)}") };
        }
        progress.Report(new DeepSeekProgress(DeepSeekStep.ConfiguringCodex, StepState.Done, "Codex配置已校验。"));
        _logger.Info("Codex配置备份、写入与校验：" + FormatDuration(stepTimer.Elapsed));
        stepTimer.Restart();

        progress.Report(new DeepSeekProgress(DeepSeekStep.TestingCodex, StepState.Running, "正在测试AI程序员…"));
        // The token command runs before the Codex test, so a failure to read the key is reported
        // on its own and not as a general test failure.
        var token = await ValidateTokenCommandAsync(cancellationToken);
        if (!token.Success)
        {
            progress.Report(new DeepSeekProgress(DeepSeekStep.TestingCodex, ToStepState(token.FailureKind), token.Message));
            _codexTestStatus = "认证测试失败";
            return token with { DiagnosticSummary = AppendDiagnostic(token.DiagnosticSummary, $"CodexStage={FormatDuration(stepTimer.Elapsed)}; Total={FormatDuration(totalTimer.Elapsed)}") };
        }

        var codex = await RunCodexTestAsync(cancellationToken);
        if (!codex.Success)
        {
            progress.Report(new DeepSeekProgress(DeepSeekStep.TestingCodex, ToStepState(codex.FailureKind), codex.Message));
            // Timeout and cancellation get their own status text; every other failure kind maps to
            // the generic test-failed text.
            _codexTestStatus = codex.FailureKind == DeepSeekFailureKind.Timeout ? "测试超时" : codex.FailureKind == DeepSeekFailureKind.Cancelled ? "已取消" : "测试失败";
            return codex with { DiagnosticSummary = AppendDiagnostic(codex.DiagnosticSummary, $"CodexStage={FormatDuration(stepTimer.Elapsed)}; Total={FormatDuration(totalTimer.Elapsed)}") };
        }
        _codexTestStatus = "测试成功";
        progress.Report(new DeepSeekProgress(DeepSeekStep.TestingCodex, StepState.Done, "AI程序员测试完成。"));
        _logger.Info("Codex真实测试：" + FormatDuration(stepTimer.Elapsed) + "；总计：" + FormatDuration(totalTimer.Elapsed));
        return DeepSeekConfigurationResult.Ok("CodexTest=OK; Total=" + FormatDuration(totalTimer.Elapsed));
    }

    /// <summary>
    /// Posts a one-line prompt to the responses endpoint with the key as a Bearer token. It maps
    /// 401 to an invalid key, 402 to no balance and any other non-success code to a network
    /// failure. A success response must carry "status": "completed".
    /// </summary>
    private async Task<DeepSeekConfigurationResult> VerifyResponsesApiAsync(string key, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.deepseek.com/responses");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            request.Content = new StringContent(
                JsonSerializer.Serialize(new { model = Model, input = "Reply with exactly DEEPSEEK_OK.", max_output_tokens = 256 }),
                Encoding.UTF8,
                "application/json");
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // These status codes are checked before IsSuccessStatusCode, so each gets its own
            // failure kind and user message.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.InvalidKey, "AI密钥不正确。", "DeepSeek拒绝了这个AI密钥。", "请重新创建并复制AI密钥。", "HTTP=401", step: DeepSeekStep.Connecting);
            }
            if (response.StatusCode == System.Net.HttpStatusCode.PaymentRequired)
            {
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.InsufficientBalance, "DeepSeek账户余额不足。", "账户没有可用额度。", "请在DeepSeek官方页面补充额度后重试。", "HTTP=402", step: DeepSeekStep.Connecting);
            }
            if (!response.IsSuccessStatusCode)
            {
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Network, "暂时无法连接DeepSeek。", "DeepSeek返回了异常状态。", "请检查网络后重试。", $"HTTP={(int)response.StatusCode}", step: DeepSeekStep.Connecting);
            }
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            // A body that is not JSON throws here without being caught in this method, and
            // ConfigureAsync then reports it as a configuration failure.
            using var document = JsonDocument.Parse(text);
            var status = document.RootElement.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : null;
            return status == "completed"
                ? DeepSeekConfigurationResult.Ok("DeepSeekResponses=completed")
                : DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Network, "DeepSeek暂时没有正常响应。", "响应没有正常完成。", "请稍后重试。", "ResponseStatus=" + (status ?? "missing"), step: DeepSeekStep.Connecting);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Timeout, "DeepSeek连接超时，请稍后重试。", "30秒内没有收到完整响应。", "请检查网络和DeepSeek服务状态。", "DeepSeekApiTimeout=30s", step: DeepSeekStep.Connecting);
        }
        catch (OperationCanceledException)
        {
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Cancelled, "已取消测试。", "操作已由用户取消。", "可以随时重新测试。", step: DeepSeekStep.Connecting);
        }
        catch (HttpRequestException exception)
        {
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Network, "暂时无法连接DeepSeek。", "网络连接失败。", "请检查网络后重试。", $"HttpError={exception.GetType().Name}", step: DeepSeekStep.Connecting);
        }
    }

    /// <summary>
    /// Downloads the model catalog, builds a dry-run config, checks it in a temporary CODEX_HOME,
    /// and only then calls SwitchToDeepSeekAsync, so a config that fails the check never replaces
    /// the current one. stage, sourcePath and method are updated before each step so that failure
    /// details name the last step started.
    /// </summary>
    private async Task<DeepSeekConfigurationResult> BackupAndWriteConfigurationAsync(CancellationToken cancellationToken)
    {
        string stage = "读取 DeepSeek 官方模型目录";
        string sourcePath = OfficialSetupScriptUrl;
        string method = nameof(DownloadOfficialModelCatalogAsync);
        try
        {
            var catalog = await DownloadOfficialModelCatalogAsync(cancellationToken);
            var manager = new CodexConfigManager(null, null, _activityDetector);
            // A new GUID per call keeps parallel or leftover validation folders apart.
            var validationHome = Path.Combine(Path.GetTempPath(), "CydevikCodexConfigValidation-" + Guid.NewGuid().ToString("N"));
            stage = "读取现有配置和备份，生成新配置预览";
            sourcePath = AppPaths.CodexConfigPath;
            method = nameof(CodexConfigManager.CreateDeepSeekDryRunAsync);
            // The dry run receives the path of models.json inside the validation home, the same
            // file that ValidateGeneratedConfigurationAsync writes the catalog to.
            var dryRun = await manager.CreateDeepSeekDryRunAsync(GetTokenCommand(), GetTokenCommandArguments(), Path.Combine(validationHome, "models.json"), cancellationToken);
            stage = "校验新配置";
            sourcePath = Path.Combine(validationHome, "config.toml");
            method = nameof(ValidateGeneratedConfigurationAsync);
            var validation = await ValidateGeneratedConfigurationAsync(dryRun.ProposedConfig, catalog, validationHome, cancellationToken);
            if (!validation.Success)
            {
                return validation with { TechnicalDetails = BuildTechnicalDetails(validation.Reason, stage, sourcePath, method, _logger.GetCurrentLogPath()) };
            }

            stage = "备份现有配置并写入新配置";
            sourcePath = AppPaths.CodexConfigPath;
            method = nameof(CodexConfigManager.SwitchToDeepSeekAsync);
            var operation = await manager.SwitchToDeepSeekAsync(catalog, GetTokenCommand(), GetTokenCommandArguments(), cancellationToken);
            return operation.Success
                ? DeepSeekConfigurationResult.Ok("ConfigValidation=OK; ConfigManager=OK")
                : DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, operation.Message, operation.Detail, "原配置未被覆盖，请查看原因。", step: DeepSeekStep.ConfiguringCodex, technicalDetails: BuildTechnicalDetails(operation.Detail, stage, sourcePath, method, _logger.GetCurrentLogPath()));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            var details = BuildTechnicalDetails(exception, stage, sourcePath, method, _logger.GetCurrentLogPath());
            _logger.Error("Codex配置备份或写入失败。" + Environment.NewLine + details);
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Configuration, "Codex配置没有成功。", "备份、下载或写入配置失败。", "请点击自动修复后重试一次。", $"ConfigError={exception.GetType().Name}", step: DeepSeekStep.ConfiguringCodex, technicalDetails: details);
        }
    }

    /// <summary>
    /// Builds a multi-line failure report from a thrown exception, including inner exception and
    /// stack trace. The whole text passes through Safe, which masks "sk-" followed by at least 13
    /// key characters, i.e. any string of 16 or more characters, the minimum length IsPlausibleKey
    /// accepts.
    /// </summary>
    private static string BuildTechnicalDetails(
        Exception exception,
        string stage,
        string sourcePath,
        string method,
        string logPath)
    {
        static string Safe(string? value) => Regex.Replace(value ?? "", @"sk-[A-Za-z0-9_.-]{13,}", "[REDACTED_SECRET]");
        return Safe(
            $"失败步骤：{stage}{Environment.NewLine}" +
            $"异常类型：{exception.GetType().FullName}{Environment.NewLine}" +
            $"异常 Message：{exception.Message}{Environment.NewLine}" +
            $"InnerException：{exception.InnerException?.ToString() ?? "无"}{Environment.NewLine}" +
            $"出错文件：{sourcePath}{Environment.NewLine}" +
            $"出错方法：{method}{Environment.NewLine}" +
            $"日志文件：{logPath}{Environment.NewLine}" +
            $"完整堆栈：{Environment.NewLine}{exception}");
    }

    /// <summary>
    /// Same layout for failures that were returned rather than thrown, with the exception-type,
    /// inner-exception and stack fields filled with fixed "none" texts.
    /// </summary>
    private static string BuildTechnicalDetails(
        string reason,
        string stage,
        string sourcePath,
        string method,
        string logPath) =>
        $"失败步骤：{stage}{Environment.NewLine}" +
        $"异常类型：无（操作返回失败）{Environment.NewLine}" +
        $"异常 Message：{reason}{Environment.NewLine}" +
        $"InnerException：无{Environment.NewLine}" +
        $"出错文件：{sourcePath}{Environment.NewLine}" +
        $"出错方法：{method}{Environment.NewLine}" +
        $"日志文件：{logPath}{Environment.NewLine}" +
        $"完整堆栈：无（未抛出异常）";

    /// <summary>
    /// Writes the proposed config.toml and the catalog as UTF-8 without a BOM into validationHome.
    /// It runs `debug models` with CODEX_HOME pointed there and the folder as working directory,
    /// and deletes the folder in every case. The user's real Codex home is not touched by this
    /// check.
    /// </summary>
    private async Task<DeepSeekConfigurationResult> ValidateGeneratedConfigurationAsync(string config, string catalog, string validationHome, CancellationToken cancellationToken)
    {
        // Created outside the try, so if creation throws, the finally block does not run and there
        // is no half-made folder to clean up.
        Directory.CreateDirectory(validationHome);
        try
        {
            var validationModelsPath = Path.Combine(validationHome, "models.json");
            await File.WriteAllTextAsync(Path.Combine(validationHome, "config.toml"), config, new UTF8Encoding(false), cancellationToken);
            await File.WriteAllTextAsync(validationModelsPath, catalog, new UTF8Encoding(false), cancellationToken);
            var codex = await CreateCodexLaunchAsync(new[] { "debug", "models" }, cancellationToken);
            // Copies the launch environment case-insensitively and overrides CODEX_HOME, even if
            // the base environment already set it.
            var processEnvironment = new Dictionary<string, string>(codex.Environment, StringComparer.OrdinalIgnoreCase)
            {
                ["CODEX_HOME"] = validationHome
            };
            var result = await _processRunner.RunAsync(codex.FileName, codex.Arguments, ConfigValidationTimeout, processEnvironment, cancellationToken, validationHome);
            if (result.Succeeded)
            {
                return DeepSeekConfigurationResult.Ok("CodexConfigParser=OK");
            }
            // A timeout is reported with its own failure kind; any other non-success counts as
            // Codex being unable to read the generated config.
            string reason = result.TimedOut ? "Codex配置校验超时。" : "Codex无法读取生成的配置。";
            return DeepSeekConfigurationResult.Fail(result.TimedOut ? DeepSeekFailureKind.Timeout : DeepSeekFailureKind.Configuration, "Codex配置校验失败。", reason, "原配置尚未被覆盖，请点击查看原因。", BuildProcessDiagnostics(result), step: DeepSeekStep.ConfiguringCodex);
        }
        finally
        {
            TryDeleteTestDirectory(validationHome);
        }
    }

    /// <summary>
    /// Runs this program's token command exactly as Codex would. The checks run in this order:
    /// cancelled, timed out, then exit success together with a plausible key on stdout. A key that
    /// does not look valid is reported like a failed run.
    /// </summary>
    private async Task<DeepSeekConfigurationResult> ValidateTokenCommandAsync(CancellationToken cancellationToken)
    {
        var result = await _processRunner.RunAsync(GetTokenCommand(), GetTokenCommandArguments(), TokenCommandTimeout, null, cancellationToken, AppPaths.Root);
        if (result.Cancelled) return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Cancelled, "已取消测试。", "未能完成当前步骤。", "请稍后重试。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
        if (result.TimedOut) return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.TokenCommand, "AI密钥读取超时。", "Codex的安全密钥命令没有在5秒内退出。", "请点击自动修复后重试。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
        if (!result.Succeeded || !IsPlausibleKey(result.StandardOutput.Trim()))
        {
            return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.TokenCommand, "AI密钥安全读取失败。", "Codex无法从Windows安全存储取得密钥。", "请重新复制AI密钥。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
        }
        _logger.Info("Codex Token Command：" + FormatDuration(result.Duration) + "，退出码0。");
        return DeepSeekConfigurationResult.Ok("TokenCommand=" + FormatDuration(result.Duration) + "; ExitCode=0");
    }

    /// <summary>
    /// Runs a real non-interactive Codex task in a fresh temporary folder and passes only if the
    /// process exits successfully and the requested file holds exactly the expected text. The
    /// folder is deleted afterwards whatever the outcome.
    /// </summary>
    private async Task<DeepSeekConfigurationResult> RunCodexTestAsync(CancellationToken cancellationToken)
    {
        var testDirectory = Path.Combine(Path.GetTempPath(), "CydevikCodexTest", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(testDirectory);
        try
        {
            var prompt = "Create a file named cydevik-test.txt in the current directory. Its entire content must be exactly CYDEVIK_CODEX_OK, with no trailing newline and no BOM. Use a writing method that does not append a newline, verify the exact file content before finishing, and do not modify any other file.";
            // approval "never" keeps the run from waiting for input, the workspace-write sandbox
            // and --cd keep writes inside the test folder, and --ephemeral and --ignore-rules are
            // passed so the run does not depend on other local state.
            var codex = await CreateCodexLaunchAsync(new[]
            {
                "--ask-for-approval", "never",
                "exec",
                "--skip-git-repo-check",
                "--sandbox", "workspace-write",
                "--ephemeral",
                "--ignore-rules",
                "--color", "never",
                "--cd", testDirectory,
                prompt
            }, cancellationToken);
            _logger.Info("CodexTest 启动：非交互exec；sandbox=workspace-write；approval=never；timeout=120s。");
            var result = await _processRunner.RunAsync(
                codex.FileName,
                codex.Arguments,
                CodexTestTimeout,
                codex.Environment,
                cancellationToken,
                testDirectory);
            // Checks run from the most specific outcome down: timeout, cancellation, non-zero
            // exit, missing file, wrong content.
            if (result.TimedOut)
            {
                _logger.Error("CodexTest Timeout after 120s；已终止本次测试进程树。 ");
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Timeout, "Codex测试等待时间过长，已经自动停止。", "Codex在120秒内没有完成测试。", "请查看原因后重新测试一次。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
            }
            if (result.Cancelled)
            {
                _logger.Info("CodexTest 已由用户取消，并终止本次测试进程树。 ");
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.Cancelled, "已取消测试。", "用户取消了本次测试。", "可以随时重新测试。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
            }
            if (!result.Succeeded)
            {
                _logger.Error($"CodexTest 失败：ExitCode={result.ExitCode}；Duration={FormatDuration(result.Duration)}。 ");
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.CodexTest, "AI程序员测试失败。", "Codex没有正常完成非交互测试。", "请点击查看原因。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
            }

            var testFile = Path.Combine(testDirectory, "cydevik-test.txt");
            if (!File.Exists(testFile))
            {
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.CodexTest, "AI程序员测试失败。", "Codex已退出，但没有创建测试文件。", "请点击自动修复后再测试一次。", BuildProcessDiagnostics(result), step: DeepSeekStep.TestingCodex);
            }
            var content = await File.ReadAllTextAsync(testFile, cancellationToken);
            // The comparison is ordinal and exact, so "CYDEVIK_CODEX_OK\n" fails and is reported
            // as FileLength=17; HasBom=False; EndsNewline=True.
            if (!string.Equals(content, "CYDEVIK_CODEX_OK", StringComparison.Ordinal))
            {
                var contentStatus = $"FileLength={content.Length}; HasBom={content.StartsWith('\uFEFF')}; EndsNewline={content.EndsWith('\n') || content.EndsWith('\r')}";
                return DeepSeekConfigurationResult.Fail(DeepSeekFailureKind.CodexTest, "AI程序员测试失败。", "测试文件内容不正确。", "请重新测试一次。", AppendDiagnostic(BuildProcessDiagnostics(result), contentStatus), step: DeepSeekStep.TestingCodex);
            }
            return DeepSeekConfigurationResult.Ok("CodexExitCode=0; FileCreated=True; ContentMatched=True; Duration=" + FormatDuration(result.Duration));
        }
        finally
        {
            TryDeleteTestDirectory(testDirectory);
        }
    }

    /// <summary>
    /// Chooses how to start Codex in this order: the bundled executable, then the bundled Node
    /// runtime with the bundled script as first argument, then whatever ProbeCodexAsync finds. It
    /// throws when none is usable. A probed .cmd or .bat is run through cmd.exe with /d (skip
    /// AutoRun commands), /s and /c, using a command line built from individually quoted parts.
    /// </summary>
    private async Task<CodexLaunch> CreateCodexLaunchAsync(
        IReadOnlyList<string> codexArguments,
        CancellationToken cancellationToken)
    {
        if (File.Exists(AppPaths.LocalCodexExecutable))
        {
            return new CodexLaunch(AppPaths.LocalCodexExecutable, codexArguments, BuildCodexEnvironment(null));
        }

        // The bundled script path comes first in the argument list, so the Codex arguments follow
        // it unchanged.
        if (AppPaths.LocalNodeExecutable is { } localNode && File.Exists(AppPaths.LocalCodexJavaScript))
        {
            var arguments = new List<string> { AppPaths.LocalCodexJavaScript };
            arguments.AddRange(codexArguments);
            return new CodexLaunch(localNode, arguments, BuildCodexEnvironment(localNode));
        }

        var probe = await _systemCheck.ProbeCodexAsync(cancellationToken);
        if (!probe.IsUsable || string.IsNullOrWhiteSpace(probe.ExecutablePath)) throw new InvalidOperationException("找不到可用的Codex。");
        if (probe.ExecutablePath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || probe.ExecutablePath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
        {
            var command = QuoteForCmd(probe.ExecutablePath) + " " + string.Join(" ", codexArguments.Select(QuoteForCmd));
            return new CodexLaunch("cmd.exe", new[] { "/d", "/s", "/c", command }, BuildCodexEnvironment(AppPaths.LocalNodeExecutable));
        }
        return new CodexLaunch(probe.ExecutablePath, codexArguments, BuildCodexEnvironment(AppPaths.LocalNodeExecutable));
    }

    /// <summary>
    /// A non-success status throws HttpRequestException here, which
    /// BackupAndWriteConfigurationAsync's general catch turns into a configuration failure.
    /// </summary>
    private async Task<string> DownloadOfficialModelCatalogAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(OfficialSetupScriptUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        return ParseOfficialModelCatalog(await response.Content.ReadAsStringAsync(cancellationToken));
    }

    /// <summary>
    /// Extracts the JSON between the line that holds the marker and the next line that starts with
    /// "'@", which is the body of a PowerShell here-string. It throws InvalidDataException if
    /// either bound is missing, if there is no "models" array, or if either required slug is
    /// absent.
    /// </summary>
    internal static string ParseOfficialModelCatalog(string script)
    {
        const string marker = "$ModelsJson = @'";
        var markerIndex = script.IndexOf(marker, StringComparison.Ordinal);
        if (markerIndex < 0) throw new InvalidDataException("DeepSeek官方模型信息格式发生变化。");
        // Content begins on the line after the marker, so any text after the marker on the same
        // line is skipped.
        var start = script.IndexOf('\n', markerIndex + marker.Length);
        if (start < 0) throw new InvalidDataException("DeepSeek官方模型信息格式不完整。");
        start++;
        var end = script.IndexOf("\n'@", start, StringComparison.Ordinal);
        if (end < 0) throw new InvalidDataException("DeepSeek官方模型信息格式不完整。");
        // Trailing CR and LF are trimmed and exactly one "\n" is added, so a body ending "}\r\n\r"
        // is returned ending "}\n".
        var catalog = script[start..end].TrimEnd('\r', '\n') + "\n";
        using var document = JsonDocument.Parse(catalog);
        if (!document.RootElement.TryGetProperty("models", out var models) || models.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("DeepSeek官方模型信息无效。");
        }
        // Items without a slug are skipped; a slug that is JSON null adds null to the set, which
        // can never match a required name.
        var slugs = models.EnumerateArray()
            .Where(item => item.TryGetProperty("slug", out _))
            .Select(item => item.GetProperty("slug").GetString())
            .ToHashSet(StringComparer.Ordinal);
        if (new[] { Model, "deepseek-v4-pro" }.Any(slug => !slugs.Contains(slug)))
        {
            throw new InvalidDataException("DeepSeek官方模型信息不完整。");
        }
        return catalog;
    }

    /// <summary>
    /// NO_COLOR and TERM=dumb keep ANSI styling out of captured output. With a Node path, its
    /// folder is put before the current PATH, so that Node copy is found first.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildCodexEnvironment(string? nodeExecutable)
    {
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["NO_COLOR"] = "1",
            ["TERM"] = "dumb"
        };
        if (!string.IsNullOrWhiteSpace(nodeExecutable))
        {
            var nodeDirectory = Path.GetDirectoryName(nodeExecutable);
            environment["PATH"] = nodeDirectory + ";" + Environment.GetEnvironmentVariable("PATH");
        }
        return environment;
    }

    private static StepState ToStepState(DeepSeekFailureKind kind) => kind switch
    {
        DeepSeekFailureKind.Timeout => StepState.TimedOut,
        DeepSeekFailureKind.Cancelled => StepState.Cancelled,
        _ => StepState.Failed
    };

    /// <summary>
    /// A key must start with "sk-", be 16 to 300 characters long and use only letters, digits, '-',
    /// '.' and '_'. For example, "sk-" plus 13 such characters passes, while any space or a
    /// 15-character key fails.
    /// </summary>
    private static bool IsPlausibleKey(string key) =>
        key.StartsWith("sk-", StringComparison.Ordinal) && key.Length is >= 16 and <= 300 &&
        key.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// The token command is this same program, started again with the argument built below.
    /// </summary>
    private static string GetTokenCommand() => Environment.ProcessPath ?? throw new InvalidOperationException("无法定位 Codex安装助手程序。 ");

    /// <summary>
    /// Under the dotnet host, ProcessPath is dotnet itself, so the entry assembly path must come
    /// before the flag; otherwise the executable takes the flag directly.
    /// </summary>
    private static IReadOnlyList<string> GetTokenCommandArguments()
    {
        var assembly = Assembly.GetEntryAssembly()?.Location;
        return Path.GetFileNameWithoutExtension(GetTokenCommand()).Equals("dotnet", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(assembly)
            ? new[] { assembly, "--print-deepseek-token" }
            : new[] { "--print-deepseek-token" };
    }

    /// <summary>
    /// The file name is the upper-case hex SHA-256 of the storage name plus ".bin", so it can be
    /// found without reading secure storage.
    /// </summary>
    private static string GetSecureKeyFilePath()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("deepseek-api-key"));
        return Path.Combine(AppPaths.SecureStorageDirectory, Convert.ToHexString(hash) + ".bin");
    }

    /// <summary>
    /// Uses stderr, or stdout when stderr is blank, after redaction, and cuts it to 600 characters
    /// plus "…", so an 800-character error is summarised as its first 600.
    /// </summary>
    private static string BuildProcessDiagnostics(ProcessResult result)
    {
        var error = Sanitize(result.StandardError);
        var output = Sanitize(result.StandardOutput);
        var source = string.IsNullOrWhiteSpace(error) ? output : error;
        if (source.Length > 600) source = source[..600] + "…";
        return $"Status={result.Status}; ExitCode={result.ExitCode}; Duration={FormatDuration(result.Duration)}; ProcessId={result.ProcessId?.ToString() ?? "none"}; Summary={source.Trim()}";
    }

    /// <summary>
    /// First masks any Authorization Bearer value, then any "sk-" plus at least 8 key characters
    /// not preceded by a letter or digit, so "desk-12345678" stays unchanged.
    /// </summary>
    private static string Sanitize(string value)
    {
        var noHeader = Regex.Replace(value ?? "", @"(?i)Authorization\s*:\s*Bearer\s+\S+", "Authorization: <redacted>");
        return Regex.Replace(noHeader, @"(?i)(?<![A-Za-z0-9])sk-[A-Za-z0-9_.-]{8,}", "<redacted>");
    }

    /// <summary>
    /// Formats with one decimal in the current culture, e.g. 12.34 seconds becomes "12.3s".
    /// </summary>
    private static string FormatDuration(TimeSpan duration) => duration.TotalSeconds.ToString("0.0") + "s";
    /// <summary>
    /// Joins with "; " and drops a blank first part, so ("", "Api=1.0s") gives just "Api=1.0s".
    /// </summary>
    private static string AppendDiagnostic(string first, string second) => string.IsNullOrWhiteSpace(first) ? second : first + "; " + second;

    /// <summary>
    /// Wraps the value in double quotes and escapes inner quotes as \", so a"b becomes "a\"b".
    /// </summary>
    internal static string QuoteForCmd(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Errors during deletion are swallowed so cleanup never replaces the result of the step it
    /// follows.
    /// </summary>
    private static void TryDeleteTestDirectory(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch { }
    }

    /// <summary>
    /// The file, argument list and extra environment that CreateCodexLaunchAsync resolves, passed
    /// on unchanged to ProcessRunner.RunAsync.
    /// </summary>
    private sealed record CodexLaunch(
        string FileName,
        IReadOnlyList<string> Arguments,
        IReadOnlyDictionary<string, string> Environment);
}
