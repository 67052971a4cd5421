/*
 * Manages a Codex home directory's config.toml and its model catalog files. It switches between a
 * deepseek provider setup and a setup with no model_provider, touching only four model keys, the
 * model_providers.deepseek tables and the catalog files. The switch and restore methods first run
 * CheckSwitchSafetyAsync, snapshot the current files into a timestamped operation directory, and
 * send new contents through CommitAsync, which parses everything before writing and puts back
 * already-replaced files on failure. Before the first managed write a permanent hash-checked
 * original backup is taken, and managed state records the prior model values that
 * SwitchToOpenAiAsync later replays and deletes. Dry-run and status methods read these backups
 * without writing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenbeTra.Models;

namespace ZenbeTra.Services;

public sealed class CodexConfigManager
{
    /// <summary>
    /// The four top-level keys a DeepSeek switch overwrites. They are recorded before the switch,
    /// matched case-insensitively when written back on switching away, and stripped before the
    /// unrelated-configuration fingerprint is hashed.
    /// </summary>
    private static readonly string[] DeepSeekModelTopLevelKeys = ["model", "model_provider", "model_reasoning_effort", "model_catalog_json"];
    /// <summary>
    /// Top-level authentication keys recorded in managed state. Switching back removes them only
    /// when an entry carries the legacy-managed flag, which only TryMigrateLegacyManagedStateAsync
    /// sets.
    /// </summary>
    private static readonly string[] LegacyAuthenticationTopLevelKeys = ["forced_login_method", "preferred_auth_method"];
    private const string OriginalManifestName = "original-manifest.json";
    /// <summary>
    /// Manifest name looked up inside the backup-deepseek directory when migrating legacy original
    /// backups and legacy managed state.
    /// </summary>
    private const string LegacyManifestName = "deepseek-backup.json";
    private const string ManagedStateName = "managed-state.json";
    private readonly string _codexHome;
    private readonly string _configPath;
    private readonly string _modelsPath;
    private readonly string _legacyCatalogPath;
    private readonly string _backupRoot;
    private readonly string _originalDirectory;
    private readonly string _operationsDirectory;
    private readonly string _managedDirectory;
    private readonly string _managedStatePath;
    private readonly string _legacyBackupDirectory;
    /// <summary>
    /// Test hook that CommitAsync calls with the 1-based index of each file just before replacing
    /// it. Throwing from it simulates a failure partway through a commit and exercises the rollback
    /// path.
    /// </summary>
    private readonly Action<int>? _beforeReplaceForTests;
    private readonly ICodexActivityDetector _activityDetector;
    private readonly IConfigurationStabilityChecker _stabilityChecker;
    /// <summary>
    /// Static, so it serializes EnsureManagedStartupAsync across every instance in the process, not
    /// just per home directory.
    /// </summary>
    private static readonly SemaphoreSlim LaunchConfigurationGate = new(1, 1);

    public CodexConfigManager(string? codexHome = null, Action<int>? beforeReplaceForTests = null, ICodexActivityDetector? activityDetector = null, IConfigurationStabilityChecker? stabilityChecker = null)
    {
        // Normalizing to a full path matters because RestoreOperationBackupAsync builds its
        // containment check from full paths derived from _operationsDirectory.
        _codexHome = Path.GetFullPath(codexHome ?? AppPaths.CodexHomeDirectory);
        _configPath = Path.Combine(_codexHome, "config.toml");
        _modelsPath = Path.Combine(_codexHome, "models.json");
        _legacyCatalogPath = Path.Combine(_codexHome, "cydevik-deepseek-models.json");
        // All backup data lives under this directory. original holds the one-time pre-first-write
        // copies, operations holds one snapshot per write, and managed holds the state and catalog
        // copies needed to switch back.
        _backupRoot = Path.Combine(_codexHome, "cydevik-backup");
        _originalDirectory = Path.Combine(_backupRoot, "original");
        _operationsDirectory = Path.Combine(_backupRoot, "operations");
        _managedDirectory = Path.Combine(_backupRoot, "managed");
        _managedStatePath = Path.Combine(_managedDirectory, ManagedStateName);
        _legacyBackupDirectory = Path.Combine(_codexHome, "backup-deepseek");
        _beforeReplaceForTests = beforeReplaceForTests;
        // When an explicit codexHome is given and nothing is injected, the No/AlwaysStable
        // implementations replace the system detector and stability checker. Only the default home
        // gets the system checks.
        _activityDetector = activityDetector ?? (codexHome is null ? new SystemCodexActivityDetector() : new NoCodexActivityDetector());
        _stabilityChecker = stabilityChecker ?? (codexHome is null ? new ConfigurationStabilityChecker() : new AlwaysStableConfigurationChecker());
    }

    public string CodexHomeDirectory { get => _codexHome; }
    public string ConfigPath { get => _configPath; }
    public string ModelsPath { get => _modelsPath; }
    /// <summary>
    /// Recomputed on each access. Both ReadOriginalManifestAsync and WriteOriginalManifestAsync go
    /// through this property.
    /// </summary>
    public string OriginalManifestPath { get => Path.Combine(_originalDirectory, OriginalManifestName); }

    /// <summary>
    /// Writes check_for_update_on_startup = false into config.toml under the process-wide gate. It
    /// returns early when the key already reads false, so that path skips the activity and
    /// stability checks and creates no backups. Unlike the switch methods, a failure here is
    /// thrown, not returned as a result.
    /// </summary>
    public async Task EnsureManagedStartupAsync(CancellationToken cancellationToken = default)
    {
        await LaunchConfigurationGate.WaitAsync(cancellationToken);
        try
        {
            // The first read's bytes are kept for comparison after the backups. A missing file is
            // represented by null and starts from an empty document.
            byte[]? before = File.Exists(_configPath) ? await File.ReadAllBytesAsync(_configPath, cancellationToken) : null;
            var document = before is null
                ? TomlDocument.Empty
                : TomlDocument.Parse(new UTF8Encoding(false).GetString(before));
            // Compares the raw TOML text, so only the exact raw value false short-circuits. Any
            // other spelling falls through and the key is rewritten.
            if (document.TryGetTopLevelRawValue("check_for_update_on_startup", out var checkForUpdate) &&
                checkForUpdate == "false")
            {
                return;
            }

            // Throws rather than returning the failed result, so callers must handle an exception
            // when another Codex instance is open or the config is still changing.
            if (!(await CheckSwitchSafetyAsync(cancellationToken)).Success)
            {
                throw new InvalidOperationException("请先关闭已经打开的 AI 窗口，再重新打开。");
            }

            document.SetTopLevel("check_for_update_on_startup", "false");
            string next = document.Render();
            // Re-parsing the rendered text and running Validate on it checks what will actually be
            // written, before any backup or write happens.
            TomlDocument.Parse(next).Validate();

            // The permanent original is captured before this tweak writes anything. On a fresh
            // install it therefore holds config.toml without the added key.
            await EnsureOriginalBackupAsync(cancellationToken);
            await CreateOperationBackupAsync("before-managed-startup", cancellationToken);
            byte[]? current = File.Exists(_configPath) ? await File.ReadAllBytesAsync(_configPath, cancellationToken) : null;
            // Aborts if the file appeared, vanished or changed bytes while the backups were taken.
            // This keeps the precomputed text from overwriting edits it was not based on.
            if ((before is null) != (current is null) || (before is not null && !before.SequenceEqual(current!)))
            {
                throw new IOException("设置刚刚发生变化，请重新打开。");
            }

            // A single-file write through ReplaceOneAsync. The models and catalog files are not
            // touched, so CommitAsync's multi-file rollback is not needed here.
            await ReplaceOneAsync(new PendingFile(_configPath, next), cancellationToken);
        }
        finally
        {
            LaunchConfigurationGate.Release();
        }
    }

    /// <summary>
    /// Removes the managed model keys and deepseek tables before hashing, so edits confined to them
    /// do not change the result. The value is uppercase hex SHA-256 of the rendered text encoded as
    /// UTF-8 without BOM. A missing config.toml hashes the rendered empty document.
    /// </summary>
    public async Task<string> GetUnrelatedConfigurationFingerprintAsync(CancellationToken cancellationToken = default)
    {
        TomlDocument document = await ReadDocumentAsync(cancellationToken);
        document.RemoveTopLevel(DeepSeekModelTopLevelKeys);
        document.RemoveTables("model_providers.deepseek");
        return Convert.ToHexString(SHA256.HashData(new UTF8Encoding(false).GetBytes(document.Render())));
    }

    public async Task<CodexConfigOperationResult> CheckSwitchSafetyAsync(CancellationToken cancellationToken = default)
    {
        // The process check runs first because it is quick. The stability checker is then given a
        // three-second window on config.toml. Both failures return a result rather than throwing,
        // so switch methods can hand it straight back.
        if (_activityDetector.Inspect().IsRunning)
            return CodexConfigOperationResult.Fail(
                "请先关闭 Codex，再切换模型。",
                "检测到活动 Codex 实例；为避免共享配置被同时修改，本次没有写入任何配置。");
        if (!(await _stabilityChecker.CheckAsync(_configPath, TimeSpan.FromSeconds(3), cancellationToken)).IsStable)
            return CodexConfigOperationResult.Fail(
                "Codex配置仍在被其他程序修改，请关闭相关程序后重试。",
                "3秒稳定窗口内检测到 config.toml 的哈希、修改时间或长度发生变化；本次没有写入任何配置。");
        return CodexConfigOperationResult.Ok("Codex配置稳定。", "");
    }

    /// <summary>
    /// Reports whether the permanent original may be used for a full restore. Returns a not-found
    /// status when no manifest exists.
    /// </summary>
    public async Task<OriginalBackupStatus> GetOriginalBackupStatusAsync(CancellationToken cancellationToken = default)
    {
        OriginalManifest? manifest = await ReadOriginalManifestAsync(cancellationToken);
        if (manifest is null)
            return new OriginalBackupStatus(false, OriginalTrustStatus.Unverified, OriginalSource.Unknown, false, "还没有永久安装前备份。");

        // Throws InvalidDataException if any recorded original copy is missing or its hash no
        // longer matches. A damaged backup is never reported as usable.
        await ValidateOriginalManifestAsync(manifest, cancellationToken);
        // An Unknown source is relabeled LegacyMigrated only when the original config copy has the
        // same SHA-256 as the legacy backup's config file. This affects only the message, because
        // neither source can be restored.
        OriginalSource source = manifest.Source == OriginalSource.Unknown
                                && await HasLegacyMigrationEvidenceAsync(manifest, cancellationToken)
            ? OriginalSource.LegacyMigrated
            : manifest.Source;
        // Restoring needs both Verified trust and a PreFirstManagedWrite source. A migrated
        // manifest is written as Unverified, so it can never qualify.
        bool canRestore = manifest.TrustStatus == OriginalTrustStatus.Verified &&
                          source == OriginalSource.PreFirstManagedWrite;
        string message = canRestore
            ? "已验证：这是麻球AI首次修改前创建的安装前备份。"
            : source == OriginalSource.LegacyMigrated
                ? "历史原始备份来源无法验证，不能作为可靠的安装前状态恢复。"
                : "原始备份来源无法验证，不能作为可靠的安装前状态恢复。";
        // Any non-restorable case is reported as DoNotRestore regardless of the trust value stored
        // in the manifest.
        return new OriginalBackupStatus(true, canRestore ? OriginalTrustStatus.Verified : OriginalTrustStatus.DoNotRestore, source, canRestore, message);
    }

    /// <summary>
    /// Finds the newest operation snapshot that can serve as a known-good provider-less config
    /// taken just before a DeepSeek switch.
    /// </summary>
    public async Task<OpenAiCheckpointStatus> GetKnownGoodOpenAiCheckpointAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_operationsDirectory))
            return new OpenAiCheckpointStatus(false, null, null, null, "没有找到操作备份。");

        // Directory names start with a UTC timestamp in yyyyMMdd-HHmmssfff form, so descending
        // name order visits the newest snapshots first.
        foreach (string directory in Directory.GetDirectories(_operationsDirectory).OrderByDescending(Path.GetFileName))
        {
            string metadataPath = Path.Combine(directory, "operation.json");
            string configPath = Path.Combine(directory, "config.toml");
            if (!File.Exists(metadataPath) || !File.Exists(configPath))
                continue;

            try
            {
                string json = await File.ReadAllTextAsync(metadataPath, cancellationToken);
                var metadata = JsonSerializer.Deserialize<OperationMetadata>(json);
                // The reason must be exactly before-deepseek and the metadata must say config.toml
                // existed when the snapshot was taken. A snapshot without a config has nothing to
                // restore.
                if (metadata is null || !string.Equals(metadata.Reason, "before-deepseek", StringComparison.Ordinal) || !metadata.ConfigExisted)
                    continue;

                var encoding = new UTF8Encoding(false);
                TomlDocument document = TomlDocument.Parse(encoding.GetString(await File.ReadAllBytesAsync(configPath, cancellationToken)));
                // A snapshot whose config already names any model_provider is skipped, so only
                // provider-less configs are offered as checkpoints.
                if (!IsOpenAiDocument(document))
                    continue;

                return new OpenAiCheckpointStatus(
                    true,
                    configPath,
                    metadata.CreatedUtc,
                    await ComputeHashAsync(configPath, cancellationToken),
                    "已找到切换前的 OpenAI checkpoint；它不是 permanent original。");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
            {
                // 继续查找更早的已验证 checkpoint；坏掉的快照不能用于恢复。
            }
        }

        return new OpenAiCheckpointStatus(false, null, null, null, "没有找到可验证的 before-deepseek OpenAI checkpoint。");
    }

    /// <summary>
    /// Classifies the live config. A provider equal to deepseek (case-insensitive) together with a
    /// [model_providers.deepseek] table is DeepSeek. The same provider without the table, or any
    /// other non-blank provider, is Custom. A blank or absent provider is OpenAi.
    /// </summary>
    public async Task<CodexModeStatus> DetectModeAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_configPath))
            return new CodexModeStatus(CodexMode.Missing, "没有配置", "还没有 config.toml。");

        try
        {
            string content = await File.ReadAllTextAsync(_configPath, cancellationToken);
            TomlDocument document = TomlDocument.Parse(content);
            string? provider = document.GetTopLevelString("model_provider");
            if (string.Equals(provider, "deepseek", StringComparison.OrdinalIgnoreCase) &&
                document.HasTable("model_providers.deepseek"))
            {
                return new CodexModeStatus(CodexMode.DeepSeek, "DeepSeek", "麻球AI的 DeepSeek 配置已生效。");
            }

            if (!string.IsNullOrWhiteSpace(provider))
                return new CodexModeStatus(CodexMode.Custom, "自定义配置", $"检测到自定义 Provider：{provider}。");

            return new CodexModeStatus(CodexMode.OpenAi, "OpenAI Codex", "使用 Codex 默认的 OpenAI / ChatGPT 登录方式。");
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException)
        {
            // Only the two caught parse exception kinds map to Invalid. Nothing is written in any
            // branch.
            return new CodexModeStatus(CodexMode.Invalid, "未识别", "config.toml 无法安全解析，未做任何修改。");
        }
    }

    /// <summary>
    /// Builds the proposed DeepSeek config in memory and returns it with backup and checkpoint
    /// status. Nothing is written. Custom and Invalid modes throw here, whereas
    /// SwitchToDeepSeekAsync returns a failed result for them. ReadDocumentAsync runs before
    /// DetectModeAsync, so an unparsable config surfaces as the parser's exception.
    /// </summary>
    public async Task<CodexConfigDryRun> CreateDeepSeekDryRunAsync(string tokenCommand, IReadOnlyList<string> tokenArguments, string? modelCatalogPath = null, CancellationToken cancellationToken = default)
    {
        TomlDocument current = await ReadDocumentAsync(cancellationToken);
        CodexModeStatus mode = await DetectModeAsync(cancellationToken);
        if (mode.Mode is CodexMode.Custom or CodexMode.Invalid)
            throw new InvalidDataException("检测到自定义或无法识别的 Codex 配置；为保护用户设置，不能直接覆盖。");

        // Without an explicit catalog path, the preview points model_catalog_json at models.json
        // in the Codex home, which is where SwitchToDeepSeekAsync writes the catalog.
        TomlDocument proposed = BuildDeepSeekDocument(current, modelCatalogPath ?? _modelsPath, tokenCommand, tokenArguments);
        OriginalBackupStatus originalStatus = await GetOriginalBackupStatusAsync(cancellationToken);
        OpenAiCheckpointStatus checkpoint = await GetKnownGoodOpenAiCheckpointAsync(cancellationToken);
        return new CodexConfigDryRun(
            mode.Mode,
            mode.DisplayName,
            ["顶层 DeepSeek 模型字段", "[model_providers.deepseek]", "[model_providers.deepseek.auth]", "models.json（官方 DeepSeek 模型目录）"],
            ["model", "model_provider", "model_reasoning_effort", "model_catalog_json"],
            ["旧的麻球AI DeepSeek Provider 区段", "旧的麻球AI模型目录引用"],
            ["MCP、plugins、marketplaces、projects、trust_level、desktop、memories、windows、sandbox、notify 及其他未知合法字段"],
            originalStatus.Message,
            proposed.Render(),
            originalStatus,
            checkpoint,
            DescribeAuthenticationDryRun(current));
    }

    /// <summary>
    /// Previews a switch back without writing. With persisted managed state it previews replaying
    /// that state. Otherwise it needs a config matching the DeepSeek signature and a
    /// before-deepseek checkpoint, from which it derives a state that is never saved. Without
    /// either it reports false with source kind none.
    /// </summary>
    public async Task<OpenAiSwitchDryRun> CreateOpenAiDryRunAsync(CancellationToken cancellationToken = default)
    {
        TomlDocument current = await ReadDocumentAsync(cancellationToken);
        ManagedState? existingState = await ReadManagedStateAsync(cancellationToken);
        string sourceKind = "existing managed configuration";
        if (existingState is null)
        {
            OpenAiCheckpointStatus legacy = await GetKnownGoodOpenAiCheckpointAsync(cancellationToken);
            if (!IsCydevikDeepSeekDocument(current) || !legacy.Found || string.IsNullOrWhiteSpace(legacy.Path))
            {
                return new OpenAiSwitchDryRun(false, "none",
                    [], [], [], [],
                    ["当前配置保持不动。"],
                    DescribeAuthenticationDryRun(current));
            }

            var encoding = new UTF8Encoding(false);
            byte[] legacyBytes = await File.ReadAllBytesAsync(legacy.Path, cancellationToken);
            // BuildCheckpointDryRunState mirrors TryMigrateCheckpointManagedStateAsync but copies
            // no catalog files and marks both as absent.
            existingState = BuildCheckpointDryRunState(TomlDocument.Parse(encoding.GetString(legacyBytes)));
            sourceKind = "verified before-deepseek OpenAI checkpoint";
        }

        ManagedState state = existingState;
        // The result is discarded. The call exists so BuildOpenAiDocument's Validate runs, and a
        // reconstruction that fails there throws instead of being previewed as fine.
        BuildOpenAiDocument(current, state);
        // Model keys with a recorded prior value, which will be written back after the DeepSeek
        // values are removed. Keys recorded as absent are removed and not restored.
        List<string> removedTopLevel = (state.TopLevelBefore ?? [])
            .Where(item => item.Existed && DeepSeekModelTopLevelKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
            .Select(item => item.Key)
            .ToList();
        // Only entries flagged legacy-managed are reported as removed. State from
        // EnsureManagedStateAsync or a checkpoint never sets that flag.
        List<string> removedLegacyAuth = (state.AuthenticationBefore ?? [])
            .Where(item => item.LegacyCydevikManaged)
            .Select(item => item.Key)
            .ToList();
        // Lists which legacy authentication keys are present now at top level, independent of
        // whether they will be removed.
        List<string> existingAuth = LegacyAuthenticationTopLevelKeys.Where(key => current.TryGetTopLevelRawValue(key, out _)).ToList();
        IReadOnlyList<string> preservedAuth = removedLegacyAuth.Count != 0
            ? ["只删除可证明为旧麻球AI写入的顶层认证字段；table 内同名字段保持不动。"]
            : ["当前没有可证明为旧麻球AI写入的顶层认证字段，因此不会删除 forced_login_method 或 preferred_auth_method。"];
        return new OpenAiSwitchDryRun(
            true,
            sourceKind,
            removedTopLevel,
            DeepSeekModelTopLevelKeys,
            ["[model_providers.deepseek]", "[model_providers.deepseek.auth]"],
            removedTopLevel,
            ["MCP、plugins、projects、desktop、memories、profiles、未知 sections；不整份覆盖 config.toml。"],
            new AuthenticationDryRun(existingAuth, removedLegacyAuth, preservedAuth));
    }

    /// <summary>
    /// Switches to DeepSeek in a fixed order: safety and mode checks, the permanent original,
    /// managed state, an operation snapshot, then the commit. The first failing step stops the
    /// rest. Only the four caught exception kinds become a failed result, and a commit failure
    /// restores files already replaced.
    /// </summary>
    public async Task<CodexConfigOperationResult> SwitchToDeepSeekAsync(string modelCatalogJson, string tokenCommand, IReadOnlyList<string> tokenArguments, CancellationToken cancellationToken = default)
    {
        try
        {
            CodexConfigOperationResult safety = await CheckSwitchSafetyAsync(cancellationToken);
            if (!safety.Success) return safety;
            CodexModeStatus mode = await DetectModeAsync(cancellationToken);
            if (mode.Mode is CodexMode.Custom or CodexMode.Invalid)
                return CodexConfigOperationResult.Fail("检测到自定义或无法识别的 Codex 配置，未修改配置。", "为保护用户设置，不能直接覆盖。" + mode.Detail);

            // The current config is read before any backup is taken, and this same document is
            // both recorded as the before state and used as the base for the DeepSeek document.
            TomlDocument current = await ReadDocumentAsync(cancellationToken);
            await EnsureOriginalBackupAsync(cancellationToken);
            // The result is discarded because the calls matter for what they write. If no state
            // exists but the config is already a DeepSeek setup, a migration persists state
            // holding the earlier values. The next line then finds that state instead of recording
            // the current DeepSeek values as the before state.
            _ = await ReadManagedStateAsync(cancellationToken)
                ?? await TryMigrateLegacyManagedStateAsync(cancellationToken)
                ?? await TryMigrateCheckpointManagedStateAsync(cancellationToken);
            // An existing state is only hash-validated, never replaced. Repeated DeepSeek switches
            // therefore keep the first recorded values until a switch back deletes the state.
            await EnsureManagedStateAsync(current, cancellationToken);
            // The before-deepseek reason is what GetKnownGoodOpenAiCheckpointAsync searches for
            // later.
            await CreateOperationBackupAsync("before-deepseek", cancellationToken);
            // The catalog text goes to models.json, and the config points there. Passing null for
            // the legacy catalog deletes that file if present.
            await CommitAsync(BuildDeepSeekDocument(current, _modelsPath, tokenCommand, tokenArguments).Render(), modelCatalogJson, null, cancellationToken);
            return CodexConfigOperationResult.Ok("已切换到 DeepSeek。", "只修改了麻球AI涉及的模型和 Provider 字段；其他配置保持不动。重新启动Codex后生效。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return CodexConfigOperationResult.Fail("切换到 DeepSeek 没有完成。", "原配置已保留。原因：" + ex.Message);
        }
    }

    /// <summary>
    /// Switching back needs managed state, read from disk or migrated from the legacy manifest or a
    /// checkpoint. Without it a failure is returned rather than guessing values. The config is
    /// rebuilt from the current one, so unrelated edits made meanwhile survive.
    /// </summary>
    public async Task<CodexConfigOperationResult> SwitchToOpenAiAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            CodexConfigOperationResult safety = await CheckSwitchSafetyAsync(cancellationToken);
            if (!safety.Success) return safety;
            ManagedState? managed = await ReadManagedStateAsync(cancellationToken)
                ?? await TryMigrateLegacyManagedStateAsync(cancellationToken)
                ?? await TryMigrateCheckpointManagedStateAsync(cancellationToken);
            if (managed is null)
                return CodexConfigOperationResult.Fail("没有找到麻球AI的 DeepSeek 管理记录，未修改配置。", "为保护现有设置，不能猜测应恢复哪些模型字段。");

            TomlDocument current = await ReadDocumentAsync(cancellationToken);
            // Built before the snapshot and commit, so a Validate failure stops the switch before
            // anything is written.
            TomlDocument next = BuildOpenAiDocument(current, managed);
            await CreateOperationBackupAsync("before-openai", cancellationToken);
            // A catalog recorded as absent yields null, which CommitAsync turns into deleting that
            // file. Switching back can therefore remove a models.json that did not exist before.
            string? modelsSnapshot = await ReadManagedContentAsync(managed.Models, cancellationToken);
            string? legacySnapshot = await ReadManagedContentAsync(managed.LegacyCatalog, cancellationToken);
            await CommitAsync(next.Render(), modelsSnapshot, legacySnapshot, cancellationToken);
            // Deleted only after a successful commit, so the next DeepSeek switch records fresh
            // before values from the restored config.
            TryDeleteManagedState();
            return CodexConfigOperationResult.Ok("已切换到 OpenAI Codex。", "已恢复麻球AI涉及的模型和 Provider 字段；其他配置保持不动。重新启动Codex后生效。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return CodexConfigOperationResult.Fail("切换到 OpenAI Codex 没有完成。", "原配置已保留。原因：" + ex.Message);
        }
    }

    /// <summary>
    /// Full restore from the permanent original, allowed only when GetOriginalBackupStatusAsync
    /// reports CanRestore. That check also re-validates every copy's hash. All three files are
    /// written back, and any that were absent originally are deleted.
    /// </summary>
    public async Task<CodexConfigOperationResult> RestoreInstallationStateAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            CodexConfigOperationResult safety = await CheckSwitchSafetyAsync(cancellationToken);
            if (!safety.Success) return safety;
            OriginalManifest? original = await ReadOriginalManifestAsync(cancellationToken);
            if (original is null)
                return CodexConfigOperationResult.Fail("还没有安装前原始备份，未修改配置。", "");
            OriginalBackupStatus status = await GetOriginalBackupStatusAsync(cancellationToken);
            if (!status.CanRestore)
                return CodexConfigOperationResult.Fail("历史原始备份来源无法验证，未执行完整恢复。", "请使用普通“OpenAI Codex”切换，或先查看已知良好的切换前 checkpoint。");

            // This snapshot lets RestoreOperationBackupAsync undo the full restore afterwards.
            await CreateOperationBackupAsync("before-restore-original", cancellationToken);
            string? config = await ReadOriginalContentAsync(original.Config, cancellationToken);
            string? models = await ReadOriginalContentAsync(original.Models, cancellationToken);
            string? legacyCatalog = await ReadOriginalContentAsync(original.LegacyCatalog, cancellationToken);
            await CommitAsync(config, models, legacyCatalog, cancellationToken);
            TryDeleteManagedState();
            return CodexConfigOperationResult.Ok("已恢复安装麻球AI之前的 Codex 状态。", "只恢复 config.toml 与模型目录；不会删除会话、插件、缓存或其他用户数据。重新启动Codex后生效。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return CodexConfigOperationResult.Fail("恢复安装前状态没有完成。", "当前配置已保留。原因：" + ex.Message);
        }
    }

    /// <summary>
    /// Builds a one-line summary of the original backup. GetOriginalBackupStatusAsync can throw
    /// when a copy fails hash validation. The creation time is stored as UTC and shown in local
    /// time.
    /// </summary>
    public async Task<string> DescribeOriginalBackupAsync(CancellationToken cancellationToken = default)
    {
        OriginalManifest? manifest = await ReadOriginalManifestAsync(cancellationToken);
        if (manifest is null)
            return "首次切换前会创建永久 original 备份；当前尚未创建。";

        OriginalBackupStatus trust = await GetOriginalBackupStatusAsync(cancellationToken);
        return $"original 已于 {manifest.CreatedUtc.LocalDateTime:yyyy-MM-dd HH:mm:ss} 创建；信任状态：{trust.TrustStatus}；来源：{trust.Source}；config.toml 原始状态：{(manifest.Config.Existed ? "存在" : "不存在")}；SHA-256：{manifest.Config.Sha256 ?? "无文件"}。";
    }

    /// <summary>
    /// Returns the newest snapshot whose reason matches exactly, case included. Only JsonException
    /// is skipped per entry; other read errors propagate to the caller.
    /// </summary>
    public async Task<OperationBackupStatus> GetLatestOperationBackupAsync(string reason, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_operationsDirectory))
            return new OperationBackupStatus(false, null, null, reason, "没有找到操作备份目录。 ");

        foreach (string directory in Directory.GetDirectories(_operationsDirectory).OrderByDescending(Path.GetFileName))
        {
            string metadataPath = Path.Combine(directory, "operation.json");
            if (!File.Exists(metadataPath))
                continue;
            try
            {
                string json = await File.ReadAllTextAsync(metadataPath, cancellationToken);
                var metadata = JsonSerializer.Deserialize<OperationMetadata>(json);
                if (metadata is null || metadata.Reason != reason)
                    continue;
                return new OperationBackupStatus(true, directory, metadata.CreatedUtc, metadata.Reason, "已找到本次操作备份。 ");
            }
            catch (JsonException)
            {
                // 跳过不完整的旧记录。
            }
        }

        return new OperationBackupStatus(false, null, null, reason, "没有找到匹配的操作备份。 ");
    }

    /// <summary>
    /// Reads the DeepSeek inputs from the live config. Returns null unless the config matches the
    /// signature, has a non-blank auth command, at least one arg and a catalog path that exists. On
    /// success the catalog file's text is returned with the command and args.
    /// </summary>
    public async Task<DeepSeekConfigurationInputs?> GetCurrentDeepSeekInputsAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_configPath))
            return null;

        TomlDocument document = TomlDocument.Parse(await File.ReadAllTextAsync(_configPath, cancellationToken));
        if (!IsCydevikDeepSeekDocument(document))
            return null;

        string? command = document.GetTableString("model_providers.deepseek.auth", "command");
        IReadOnlyList<string> arguments = document.GetTableStringArray("model_providers.deepseek.auth", "args");
        string? catalogPath = document.GetTopLevelString("model_catalog_json");
        if (string.IsNullOrWhiteSpace(command) || arguments.Count == 0 || string.IsNullOrWhiteSpace(catalogPath) || !File.Exists(catalogPath))
            return null;

        return new DeepSeekConfigurationInputs(await File.ReadAllTextAsync(catalogPath, cancellationToken), command, arguments);
    }

    /// <summary>
    /// Recovers DeepSeek inputs from the newest before-openai snapshot, which holds the DeepSeek
    /// config as it was just before switching back. A candidate is rejected unless its config
    /// matches the signature with command and args and its models.json parses with a top-level
    /// models property. Damaged entries fall through to older ones.
    /// </summary>
    public async Task<DeepSeekConfigurationInputs?> GetReusableDeepSeekInputsAsync(CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(_operationsDirectory))
            return null;

        foreach (string directory in Directory.GetDirectories(_operationsDirectory).OrderByDescending(Path.GetFileName))
        {
            string metadataPath = Path.Combine(directory, "operation.json");
            string configPath = Path.Combine(directory, "config.toml");
            string modelsPath = Path.Combine(directory, "models.json");
            if (!File.Exists(metadataPath) || !File.Exists(configPath) || !File.Exists(modelsPath))
                continue;
            try
            {
                string metadataJson = await File.ReadAllTextAsync(metadataPath, cancellationToken);
                OperationMetadata? metadata = JsonSerializer.Deserialize<OperationMetadata>(metadataJson);
                if (metadata is null || !string.Equals(metadata.Reason, "before-openai", StringComparison.Ordinal))
                    continue;

                string configText = await File.ReadAllTextAsync(configPath, cancellationToken);
                TomlDocument document = TomlDocument.Parse(configText);
                if (!IsCydevikDeepSeekDocument(document))
                    continue;

                string? command = document.GetTableString("model_providers.deepseek.auth", "command");
                IReadOnlyList<string> arguments = document.GetTableStringArray("model_providers.deepseek.auth", "args");
                if (string.IsNullOrWhiteSpace(command) || arguments.Count == 0)
                    continue;

                string modelsJson = await File.ReadAllTextAsync(modelsPath, cancellationToken);
                // The using block disposes the parsed document on every path, including the
                // continue taken when the models property is missing.
                using (var modelDocument = JsonDocument.Parse(modelsJson))
                {
                    if (!modelDocument.RootElement.TryGetProperty("models", out _))
                        continue;
                }
                return new DeepSeekConfigurationInputs(modelsJson, command, arguments);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or FormatException)
            {
                // 尝试更早的 operation；不把损坏记录当作仍可复用的配置。
            }
        }

        return null;
    }

    /// <summary>
    /// Rolls back to one operation snapshot chosen by the caller. The directory must lie under the
    /// operations directory. Only the three managed files are written, and the permanent original
    /// is not consulted.
    /// </summary>
    public async Task<CodexConfigOperationResult> RestoreOperationBackupAsync(string operationDirectory, CancellationToken cancellationToken = default)
    {
        try
        {
            CodexConfigOperationResult safety = await CheckSwitchSafetyAsync(cancellationToken);
            if (!safety.Success) return safety;
            // Both paths are made full and given exactly one trailing separator before the prefix
            // test, compared case-insensitively. For example, ...\operations\x\ passes while
            // ...\operations2\ fails, because it does not start with ...\operations\.
            string operationsRoot = Path.GetFullPath(_operationsDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string candidate = Path.GetFullPath(operationDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!candidate.StartsWith(operationsRoot, StringComparison.OrdinalIgnoreCase))
                return CodexConfigOperationResult.Fail("操作备份路径不安全，未执行恢复。", "");

            string metadataPath = Path.Combine(candidate, "operation.json");
            if (!File.Exists(metadataPath))
                return CodexConfigOperationResult.Fail("操作备份不完整，未执行恢复。", "");

            string json = await File.ReadAllTextAsync(metadataPath, cancellationToken);
            OperationMetadata? metadata = JsonSerializer.Deserialize<OperationMetadata>(json);
            if (metadata is null)
                return CodexConfigOperationResult.Fail("操作备份清单无效，未执行恢复。", "");

            // Files flagged absent in the metadata become null and are deleted by CommitAsync. A
            // file flagged present but missing aborts before any write.
            string? config = await ReadOperationContentAsync(candidate, "config.toml", metadata.ConfigExisted, cancellationToken);
            string? models = await ReadOperationContentAsync(candidate, "models.json", metadata.ModelsExisted, cancellationToken);
            string? legacyCatalog = await ReadOperationContentAsync(candidate, "cydevik-deepseek-models.json", metadata.LegacyCatalogExisted, cancellationToken);
            await CommitAsync(config, models, legacyCatalog, cancellationToken);
            // Managed state is discarded after the rollback, so a later DeepSeek switch records
            // its before values from the restored config.
            TryDeleteManagedState();
            return CodexConfigOperationResult.Ok("已恢复本轮操作前配置。", "仅使用本轮 operation backup；permanent original 未参与恢复。");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return CodexConfigOperationResult.Fail("回滚没有完成。", ex.Message);
        }
    }

    /// <summary>
    /// Reads raw bytes and decodes them as UTF-8. A missing config.toml is treated as an empty
    /// document rather than an error, so a first switch can start from nothing.
    /// </summary>
    private async Task<TomlDocument> ReadDocumentAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_configPath))
            return TomlDocument.Empty;

        var encoding = new UTF8Encoding(false);
        byte[] bytes = await File.ReadAllBytesAsync(_configPath, cancellationToken);
        return TomlDocument.Parse(encoding.GetString(bytes));
    }

    /// <summary>
    /// Returns null for a file the metadata marks absent. Throws InvalidDataException when a file
    /// marked present is gone, so a partial snapshot is never committed.
    /// </summary>
    private static async Task<string?> ReadOperationContentAsync(string directory, string fileName, bool existed, CancellationToken cancellationToken)
    {
        if (!existed)
            return null;

        string path = Path.Combine(directory, fileName);
        if (!File.Exists(path))
            throw new InvalidDataException("操作备份文件缺失，不能安全回滚。 ");
        return await File.ReadAllTextAsync(path, cancellationToken);
    }

    /// <summary>
    /// Removes the four model keys and the deepseek tables from a clone of current, then writes
    /// fixed values and runs Validate on the result. Backslashes in the catalog path and token
    /// command become forward slashes before quoting. For example, C:\data\models.json is written
    /// as "C:/data/models.json".
    /// </summary>
    private static TomlDocument BuildDeepSeekDocument(TomlDocument current, string modelCatalogPath, string tokenCommand, IReadOnlyList<string> tokenArguments)
    {
        TomlDocument document = current.Clone();
        document.RemoveTopLevel(DeepSeekModelTopLevelKeys);
        document.RemoveTables("model_providers.deepseek");

        document.SetTopLevel("model", "\"deepseek-flash\"");
        document.SetTopLevel("model_provider", "\"deepseek\"");
        document.SetTopLevel("model_reasoning_effort", "\"high\"");
        document.SetTopLevel("model_catalog_json", ToTomlString(modelCatalogPath.Replace("\\", "/")));

        document.AddTable("model_providers.deepseek",
        [
            "name = \"deepseek\"",
            "base_url = \"https://api.deepseek.com/\"",
            "wire_api = \"responses\""
        ]);
        // Arguments keep their backslashes, which ToTomlString doubles. For example, ["-a", "b"]
        // renders as args = ["-a", "b"]. An empty list renders args = [], which both
        // input-recovery methods later reject.
        document.AddTable("model_providers.deepseek.auth",
        [
            "command = " + ToTomlString(tokenCommand.Replace("\\", "/")),
            "args = [" + string.Join(", ", tokenArguments.Select(ToTomlString)) + "]",
            "timeout_ms = 5000",
            "refresh_interval_ms = 300000"
        ]);

        // Only on Windows, and only when no windows.sandbox value is found, so an existing setting
        // is kept.
        if (OperatingSystem.IsWindows() && !document.TryGetTopLevelRawValue("windows.sandbox", out _))
            document.SetTableValueIfMissing("windows", "sandbox", "\"unelevated\"");

        document.Validate();
        return document;
    }

    /// <summary>
    /// Replays managed state onto a clone of the current config. Model keys that existed before are
    /// written back with their recorded raw TOML text, quotes included, for example "\"m\"". Keys
    /// recorded as absent stay removed. Top-level auth keys flagged legacy-managed are deleted, and
    /// recorded deepseek tables are appended in their saved order.
    /// </summary>
    private static TomlDocument BuildOpenAiDocument(TomlDocument current, ManagedState managed)
    {
        TomlDocument document = current.Clone();
        document.RemoveTopLevel(DeepSeekModelTopLevelKeys);
        document.RemoveTables("model_providers.deepseek");
        foreach (ManagedTopLevelValue item in managed.TopLevelBefore ?? [])
        {
            if (DeepSeekModelTopLevelKeys.Contains(item.Key, StringComparer.OrdinalIgnoreCase) && item.Existed)
                document.SetTopLevel(item.Key, item.Value!);
        }
        foreach (ManagedAuthenticationValue item in managed.AuthenticationBefore ?? [])
        {
            if (item.LegacyCydevikManaged)
                document.RemoveTopLevel([item.Key]);
        }
        foreach (ManagedTableValue table in managed.DeepSeekTablesBefore ?? [])
            document.AddTable(table.Name, table.Lines);
        document.Validate();
        return document;
    }

    /// <summary>
    /// Creates the permanent original once. An existing manifest is only re-validated. Otherwise a
    /// legacy manifest is migrated if one exists and marked Unverified, so it can never be
    /// restored. Failing that, the three files are copied as they are and marked Verified with
    /// source PreFirstManagedWrite.
    /// </summary>
    private async Task EnsureOriginalBackupAsync(CancellationToken cancellationToken)
    {
        OriginalManifest? manifest = await ReadOriginalManifestAsync(cancellationToken);
        if (manifest is not null)
        {
            await ValidateOriginalManifestAsync(manifest, cancellationToken);
            return;
        }

        Directory.CreateDirectory(_originalDirectory);
        if (await TryMigrateLegacyOriginalAsync(cancellationToken))
            return;

        DateTimeOffset createdUtc = DateTimeOffset.UtcNow;
        OriginalFile config = await CaptureOriginalFileAsync(_configPath, "config.toml.original", cancellationToken);
        OriginalFile models = await CaptureOriginalFileAsync(_modelsPath, "models.json.original", cancellationToken);
        OriginalFile legacyCatalog = await CaptureOriginalFileAsync(_legacyCatalogPath, "cydevik-deepseek-models.json.original", cancellationToken);
        var newManifest = new OriginalManifest(createdUtc, config, models, legacyCatalog,
            OriginalTrustStatus.Verified, OriginalSource.PreFirstManagedWrite);
        // The manifest is written after all copies, so its presence means every copy it names was
        // already stored. Validation then rehashes those copies.
        await WriteOriginalManifestAsync(newManifest, cancellationToken);
        await ValidateOriginalManifestAsync(newManifest, cancellationToken);
    }

    /// <summary>
    /// Returns false when no legacy manifest exists, so the caller captures fresh copies instead.
    /// Migration is strict: a file flagged as existing with a missing path or missing source throws
    /// InvalidDataException.
    /// </summary>
    private async Task<bool> TryMigrateLegacyOriginalAsync(CancellationToken cancellationToken)
    {
        string legacyPath = Path.Combine(_legacyBackupDirectory, LegacyManifestName);
        if (!File.Exists(legacyPath))
            return false;

        string json = await File.ReadAllTextAsync(legacyPath, cancellationToken);
        using JsonDocument json_root = JsonDocument.Parse(json);
        JsonElement root = json_root.RootElement;
        OriginalFile config = await CaptureLegacyFileAsync(root, "ConfigExisted", "ConfigBackupPath", "config.toml.original", cancellationToken);
        OriginalFile models = await CaptureLegacyFileAsync(root, "ModelsExisted", "ModelsBackupPath", "models.json.original", cancellationToken);
        OriginalFile legacyCatalog = await CaptureLegacyFileAsync(root, "LegacyCatalogExisted", "LegacyCatalogBackupPath", "cydevik-deepseek-models.json.original", cancellationToken);
        var manifest = new OriginalManifest(DateTimeOffset.UtcNow, config, models, legacyCatalog,
            OriginalTrustStatus.Unverified, OriginalSource.LegacyMigrated);
        await WriteOriginalManifestAsync(manifest, cancellationToken);
        await ValidateOriginalManifestAsync(manifest, cancellationToken);
        return true;
    }

    /// <summary>
    /// Applies only when the live config matches the legacy signature, including
    /// forced_login_method = api and preferred_auth_method = apikey. Prior model values come from
    /// the legacy manifest's config backup, not from the live file.
    /// </summary>
    private async Task<ManagedState?> TryMigrateLegacyManagedStateAsync(CancellationToken cancellationToken)
    {
        TomlDocument current = await ReadDocumentAsync(cancellationToken);
        if (!IsLegacyCydevikDeepSeekDocument(current))
            return null;

        JsonElement? legacy = await ReadLegacyManifestRootAsync(cancellationToken);
        if (legacy is null)
            return null;
        string? legacyConfigPath = GetLegacySourcePath(legacy.Value, "ConfigExisted", "ConfigBackupPath");
        if (legacyConfigPath is null || !File.Exists(legacyConfigPath))
            return null;

        var encoding = new UTF8Encoding(false);
        byte[] legacyBytes = await File.ReadAllBytesAsync(legacyConfigPath, cancellationToken);
        TomlDocument legacyBaseline = TomlDocument.Parse(encoding.GetString(legacyBytes));
        // A random id in the copied snapshot names keeps each migration's files distinct, because
        // CopyNewFileAsync refuses to overwrite an existing file.
        string stateId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(_managedDirectory);
        List<ManagedTopLevelValue> topLevel = DeepSeekModelTopLevelKeys.Select(key =>
            legacyBaseline.TryGetTopLevelRawValue(key, out string? value)
                ? new ManagedTopLevelValue(key, true, value)
                : new ManagedTopLevelValue(key, false, null)).ToList();
        // Left empty, so switching back from a legacy-migrated state removes the deepseek tables
        // without restoring any.
        List<ManagedTableValue> tables = new();
        OriginalFile models = await CaptureLegacyManagedFileAsync(legacy.Value, "ModelsExisted", "ModelsBackupPath", $"models-before-legacy-openai-{stateId}.json", cancellationToken);
        OriginalFile legacyCatalog = await CaptureLegacyManagedFileAsync(legacy.Value, "LegacyCatalogExisted", "LegacyCatalogBackupPath", $"cydevik-deepseek-models-before-legacy-openai-{stateId}.json", cancellationToken);
        // Authentication keys present in the current config are flagged legacy-managed.
        // BuildOpenAiDocument deletes exactly these on the way back.
        var state = new ManagedState(DateTimeOffset.UtcNow, topLevel, tables, models, legacyCatalog,
            LegacyAuthenticationTopLevelKeys.Select(key =>
                current.TryGetTopLevelRawValue(key, out string? value)
                    ? new ManagedAuthenticationValue(key, true, value, true)
                    : new ManagedAuthenticationValue(key, false, null, false)).ToList(), LegacyMigration: true);
        await WriteManagedStateAsync(state, cancellationToken);
        await ValidateManagedStateAsync(state, cancellationToken);
        return state;
    }

    /// <summary>
    /// Derives managed state from the newest before-deepseek checkpoint when the live config
    /// matches the DeepSeek signature. Unlike the legacy path, it records the checkpoint's deepseek
    /// tables and never flags authentication keys for removal.
    /// </summary>
    private async Task<ManagedState?> TryMigrateCheckpointManagedStateAsync(CancellationToken cancellationToken)
    {
        TomlDocument current = await ReadDocumentAsync(cancellationToken);
        if (!IsCydevikDeepSeekDocument(current))
            return null;

        OpenAiCheckpointStatus checkpoint = await GetKnownGoodOpenAiCheckpointAsync(cancellationToken);
        if (!checkpoint.Found || string.IsNullOrWhiteSpace(checkpoint.Path))
            return null;

        var encoding = new UTF8Encoding(false);
        byte[] legacyBytes = await File.ReadAllBytesAsync(checkpoint.Path, cancellationToken);
        TomlDocument legacyBaseline = TomlDocument.Parse(encoding.GetString(legacyBytes));
        if (!IsOpenAiDocument(legacyBaseline))
            return null;

        // checkpoint.Path points at config.toml inside the snapshot, so the same directory holds
        // the catalog copies taken with it.
        string snapshotDirectory = Path.GetDirectoryName(checkpoint.Path)!;
        string stateId = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(_managedDirectory);
        List<ManagedTopLevelValue> topLevel = DeepSeekModelTopLevelKeys.Select(key =>
            legacyBaseline.TryGetTopLevelRawValue(key, out string? value)
                ? new ManagedTopLevelValue(key, true, value)
                : new ManagedTopLevelValue(key, false, null)).ToList();
        List<ManagedTableValue> tables = legacyBaseline.GetTables("model_providers.deepseek")
            .Select(table => new ManagedTableValue(table.Name, table.Lines))
            .ToList();
        OriginalFile models = await CaptureCheckpointManagedFileAsync(Path.Combine(snapshotDirectory, "models.json"), $"models-before-checkpoint-openai-{stateId}.json", cancellationToken);
        OriginalFile legacyCatalog = await CaptureCheckpointManagedFileAsync(Path.Combine(snapshotDirectory, "cydevik-deepseek-models.json"), $"cydevik-deepseek-models-before-checkpoint-openai-{stateId}.json", cancellationToken);
        var state = new ManagedState(DateTimeOffset.UtcNow, topLevel, tables, models, legacyCatalog,
            LegacyAuthenticationTopLevelKeys.Select(key =>
                legacyBaseline.TryGetTopLevelRawValue(key, out string? value)
                    ? new ManagedAuthenticationValue(key, true, value, false)
                    : new ManagedAuthenticationValue(key, false, null, false)).ToList(), LegacyMigration: false);
        await WriteManagedStateAsync(state, cancellationToken);
        await ValidateManagedStateAsync(state, cancellationToken);
        return state;
    }

    /// <summary>
    /// Builds the same state shape as a checkpoint migration but only in memory. Both catalogs are
    /// marked absent and nothing is copied, which suits a preview that must not write.
    /// </summary>
    private static ManagedState BuildCheckpointDryRunState(TomlDocument legacyBaseline)
    {
        return new ManagedState(
            DateTimeOffset.UtcNow,
            DeepSeekModelTopLevelKeys.Select(key =>
                legacyBaseline.TryGetTopLevelRawValue(key, out string? value)
                    ? new ManagedTopLevelValue(key, true, value)
                    : new ManagedTopLevelValue(key, false, null)).ToList(),
            legacyBaseline.GetTables("model_providers.deepseek")
                .Select(table => new ManagedTableValue(table.Name, table.Lines))
                .ToList(),
            new OriginalFile(false, "models.json", null),
            new OriginalFile(false, "cydevik-deepseek-models.json", null),
            LegacyAuthenticationTopLevelKeys.Select(key =>
                legacyBaseline.TryGetTopLevelRawValue(key, out string? value)
                    ? new ManagedAuthenticationValue(key, true, value, false)
                    : new ManagedAuthenticationValue(key, false, null, false)).ToList(),
            LegacyMigration: false);
    }

    /// <summary>
    /// Adds the two legacy authentication values, compared case-insensitively, on top of the
    /// general DeepSeek signature.
    /// </summary>
    private static bool IsLegacyCydevikDeepSeekDocument(TomlDocument document)
    {
        return IsCydevikDeepSeekDocument(document) &&
               string.Equals(document.GetTopLevelString("forced_login_method"), "api", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(document.GetTopLevelString("preferred_auth_method"), "apikey", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The model must be exactly deepseek-flash or deepseek-v4-flash, compared case-sensitively.
    /// The provider must be deepseek, compared case-insensitively, and both provider tables must be
    /// present. Any other model value fails the match.
    /// </summary>
    private static bool IsCydevikDeepSeekDocument(TomlDocument document)
    {
        string? model = document.GetTopLevelString("model");
        return model is "deepseek-flash" or "deepseek-v4-flash" &&
               string.Equals(document.GetTopLevelString("model_provider"), "deepseek", StringComparison.OrdinalIgnoreCase) &&
               document.HasTable("model_providers.deepseek") &&
               document.HasTable("model_providers.deepseek.auth");
    }

    /// <summary>
    /// Returns null when the legacy manifest is absent. Clone lets the returned root outlive the
    /// JsonDocument disposed in finally.
    /// </summary>
    private async Task<JsonElement?> ReadLegacyManifestRootAsync(CancellationToken cancellationToken)
    {
        string legacyPath = Path.Combine(_legacyBackupDirectory, LegacyManifestName);
        if (!File.Exists(legacyPath))
            return null;
        JsonDocument json_document = JsonDocument.Parse(await File.ReadAllTextAsync(legacyPath, cancellationToken));
        try { return json_document.RootElement.Clone(); }
        finally { json_document.Dispose(); }
    }

    /// <summary>
    /// Returns null when the existed flag is missing or false, or when the path is missing or
    /// blank. GetBoolean throws if the flag is not a JSON boolean.
    /// </summary>
    private static string? GetLegacySourcePath(JsonElement root, string existedName, string pathName)
    {
        if (!root.TryGetProperty(existedName, out JsonElement existed) || !existed.GetBoolean())
            return null;
        if (!root.TryGetProperty(pathName, out JsonElement path) || string.IsNullOrWhiteSpace(path.GetString()))
            return null;
        return path.GetString();
    }

    /// <summary>
    /// Lenient about the manifest, where a missing flag or path counts as absent, but strict about
    /// a named backup file that no longer exists.
    /// </summary>
    private async Task<OriginalFile> CaptureLegacyManagedFileAsync(JsonElement root, string existedName, string pathName, string destinationName, CancellationToken cancellationToken)
    {
        string? source = GetLegacySourcePath(root, existedName, pathName);
        if (source is null)
            return new OriginalFile(false, destinationName, null);
        if (!File.Exists(source))
            throw new InvalidDataException("旧版模型备份文件缺失。");
        string destination = Path.Combine(_managedDirectory, destinationName);
        await CopyNewFileAsync(source, destination, cancellationToken);
        return new OriginalFile(true, destinationName, await ComputeHashAsync(destination, cancellationToken));
    }

    private async Task<OriginalFile> CaptureCheckpointManagedFileAsync(string source, string destinationName, CancellationToken cancellationToken)
    {
        if (!File.Exists(source))
            return new OriginalFile(false, destinationName, null);

        string destination = Path.Combine(_managedDirectory, destinationName);
        await CopyNewFileAsync(source, destination, cancellationToken);
        return new OriginalFile(true, destinationName, await ComputeHashAsync(destination, cancellationToken));
    }

    /// <summary>
    /// Evidence means the legacy manifest names a config backup whose SHA-256 equals that of the
    /// original config copy. Any missing piece yields false.
    /// </summary>
    private async Task<bool> HasLegacyMigrationEvidenceAsync(OriginalManifest manifest, CancellationToken cancellationToken)
    {
        if (!manifest.Config.Existed)
            return false;
        JsonElement? root = await ReadLegacyManifestRootAsync(cancellationToken);
        string? legacyPath = root is null ? null : GetLegacySourcePath(root.Value, "ConfigExisted", "ConfigBackupPath");
        if (legacyPath is null || !File.Exists(legacyPath))
            return false;
        string originalPath = GetOriginalPath(manifest.Config);
        if (!File.Exists(originalPath))
            return false;
        string legacyHash = await ComputeHashAsync(legacyPath, cancellationToken);
        string originalHash = await ComputeHashAsync(originalPath, cancellationToken);
        return string.Equals(legacyHash, originalHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any config with a blank or absent model_provider counts, including an empty document.
    /// </summary>
    private static bool IsOpenAiDocument(TomlDocument document)
        => string.IsNullOrWhiteSpace(document.GetTopLevelString("model_provider"));

    /// <summary>
    /// The removed list is always empty here. A DeepSeek switch records authentication keys with
    /// the legacy flag off, so it never deletes them.
    /// </summary>
    private static AuthenticationDryRun DescribeAuthenticationDryRun(TomlDocument current)
    {
        List<string> existing = LegacyAuthenticationTopLevelKeys.Where(key => current.TryGetTopLevelRawValue(key, out _)).ToList();
        var removed = new List<string>();
        IReadOnlyList<string> preserved = existing.Count == 0
            ? ["没有顶层历史认证字段需要处理。"]
            : [
                "顶层认证字段会被记录；除非未来切换时有完整 0.0.4 注入证据，否则保持不动。",
                "任何 table（包括 [memories]）中的同名字段保持不动。"];
        return new AuthenticationDryRun(existing, removed, preserved);
    }

    /// <summary>
    /// Copies one file named by the legacy manifest into the original directory. The hash is taken
    /// from the copy, not the source.
    /// </summary>
    private async Task<OriginalFile> CaptureLegacyFileAsync(JsonElement root, string existedName, string pathName, string destinationName, CancellationToken cancellationToken)
    {
        if (!(root.TryGetProperty(existedName, out JsonElement existed) && existed.GetBoolean()))
            return new OriginalFile(false, destinationName, null);

        if (!root.TryGetProperty(pathName, out JsonElement path) || string.IsNullOrWhiteSpace(path.GetString()))
            throw new InvalidDataException("旧版原始备份清单不完整。");

        string source = path.GetString()!;
        if (!File.Exists(source))
            throw new InvalidDataException("旧版原始备份文件缺失。");

        string destination = Path.Combine(_originalDirectory, destinationName);
        await CopyNewFileAsync(source, destination, cancellationToken);
        return new OriginalFile(true, destinationName, await ComputeHashAsync(destination, cancellationToken));
    }

    /// <summary>
    /// Hashes the stored copy rather than the live file, so later validation checks exactly what
    /// was kept.
    /// </summary>
    private async Task<OriginalFile> CaptureOriginalFileAsync(string source, string destinationName, CancellationToken cancellationToken)
    {
        if (!File.Exists(source))
            return new OriginalFile(false, destinationName, null);

        string destination = Path.Combine(_originalDirectory, destinationName);
        await CopyNewFileAsync(source, destination, cancellationToken);
        return new OriginalFile(true, destinationName, await ComputeHashAsync(destination, cancellationToken));
    }

    /// <summary>
    /// Snapshots the three managed files into a new directory named by a UTC timestamp and the
    /// reason. operation.json is written last, and every scanner skips directories without it, so
    /// an interrupted snapshot is ignored.
    /// </summary>
    private async Task CreateOperationBackupAsync(string reason, CancellationToken cancellationToken)
    {
        string directory = Path.Combine(_operationsDirectory, $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{reason}");
        Directory.CreateDirectory(directory);
        await CopyIfExistsAsync(_configPath, Path.Combine(directory, "config.toml"), cancellationToken);
        await CopyIfExistsAsync(_modelsPath, Path.Combine(directory, "models.json"), cancellationToken);
        await CopyIfExistsAsync(_legacyCatalogPath, Path.Combine(directory, "cydevik-deepseek-models.json"), cancellationToken);
        // The existence flags decide later whether a rollback restores or deletes each file.
        string metadata = JsonSerializer.Serialize(new OperationMetadata(
            DateTimeOffset.UtcNow,
            reason,
            File.Exists(_configPath),
            File.Exists(_modelsPath),
            File.Exists(_legacyCatalogPath)));
        await File.WriteAllTextAsync(Path.Combine(directory, "operation.json"), metadata, new UTF8Encoding(false), cancellationToken);
    }

    /// <summary>
    /// Records the DeepSeek-managed values of the given config before the first DeepSeek write.
    /// Catalog copies get a random id so that names never collide.
    /// </summary>
    private async Task EnsureManagedStateAsync(TomlDocument current, CancellationToken cancellationToken)
    {
        ManagedState? existing = await ReadManagedStateAsync(cancellationToken);
        if (existing is not null)
        {
            await ValidateManagedStateAsync(existing, cancellationToken);
            return;
        }

        Directory.CreateDirectory(_managedDirectory);
        string stateId = Guid.NewGuid().ToString("N");
        DateTimeOffset createdUtc = DateTimeOffset.UtcNow;
        List<ManagedTopLevelValue> topLevel = DeepSeekModelTopLevelKeys.Select(key =>
            current.TryGetTopLevelRawValue(key, out string? value)
                ? new ManagedTopLevelValue(key, true, value)
                : new ManagedTopLevelValue(key, false, null)).ToList();
        List<ManagedTableValue> tables = current.GetTables("model_providers.deepseek")
            .Select(table => new ManagedTableValue(table.Name, table.Lines))
            .ToList();
        OriginalFile models = await CaptureManagedFileAsync(_modelsPath, $"models-before-deepseek-{stateId}.json", cancellationToken);
        OriginalFile legacyCatalog = await CaptureManagedFileAsync(_legacyCatalogPath, $"cydevik-deepseek-models-before-deepseek-{stateId}.json", cancellationToken);
        var state = new ManagedState(createdUtc, topLevel, tables, models, legacyCatalog,
            LegacyAuthenticationTopLevelKeys.Select(key =>
                current.TryGetTopLevelRawValue(key, out string? value)
                    ? new ManagedAuthenticationValue(key, true, value, false)
                    : new ManagedAuthenticationValue(key, false, null, false)).ToList());
        await WriteManagedStateAsync(state, cancellationToken);
        await ValidateManagedStateAsync(state, cancellationToken);
    }

    /// <summary>
    /// The state is written to a temporary file and then moved without overwrite. An existing state
    /// file makes the move throw IOException rather than be replaced.
    /// </summary>
    private async Task WriteManagedStateAsync(ManagedState state, CancellationToken cancellationToken)
    {
        string temporary = _managedStatePath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state), new UTF8Encoding(false), cancellationToken);
        File.Move(temporary, _managedStatePath, false);
    }

    private async Task<OriginalFile> CaptureManagedFileAsync(string source, string destinationName, CancellationToken cancellationToken)
    {
        if (!File.Exists(source))
            return new OriginalFile(false, destinationName, null);

        string destination = Path.Combine(_managedDirectory, destinationName);
        await CopyNewFileAsync(source, destination, cancellationToken);
        return new OriginalFile(true, destinationName, await ComputeHashAsync(destination, cancellationToken));
    }

    /// <summary>
    /// A file containing the JSON literal null throws InvalidDataException, so only a missing file
    /// means no state.
    /// </summary>
    private async Task<ManagedState?> ReadManagedStateAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_managedStatePath))
            return null;
        return JsonSerializer.Deserialize<ManagedState>(await File.ReadAllTextAsync(_managedStatePath, cancellationToken))
               ?? throw new InvalidDataException("麻球AI模型管理记录无效。");
    }

    private async Task ValidateManagedStateAsync(ManagedState state, CancellationToken cancellationToken)
    {
        await ValidateManagedFileAsync(state.Models, cancellationToken);
        await ValidateManagedFileAsync(state.LegacyCatalog, cancellationToken);
    }

    /// <summary>
    /// Throws InvalidDataException when a copy recorded as existing is missing or its hash differs.
    /// The switch methods turn this into a failed result.
    /// </summary>
    private async Task ValidateManagedFileAsync(OriginalFile file, CancellationToken cancellationToken)
    {
        if (!file.Existed)
            return;
        string path = GetManagedPath(file);
        if (!File.Exists(path) || !string.Equals(file.Sha256, await ComputeHashAsync(path, cancellationToken), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("麻球AI模型管理快照已损坏；为保护用户配置，操作已停止。");
    }

    private string GetManagedPath(OriginalFile file)
        => Path.Combine(_managedDirectory, file.FileName!);

    /// <summary>
    /// A catalog recorded as absent yields null rather than a read, which later means delete.
    /// </summary>
    private async Task<string?> ReadManagedContentAsync(OriginalFile file, CancellationToken cancellationToken)
        => file.Existed ? await File.ReadAllTextAsync(GetManagedPath(file), cancellationToken) : null;

    private void TryDeleteManagedState()
    {
        if (File.Exists(_managedStatePath))
            File.Delete(_managedStatePath);
    }

    /// <summary>
    /// Writes up to three files as one unit. All contents are parsed first, and config text also
    /// goes through Validate, so malformed TOML or JSON aborts with nothing changed. Null content
    /// means delete that file.
    /// </summary>
    private async Task CommitAsync(string? config, string? models, string? legacyCatalog, CancellationToken cancellationToken)
    {
        if (config is not null)
            TomlDocument.Parse(config).Validate();
        if (models is not null)
            JsonDocument.Parse(models).Dispose();
        if (legacyCatalog is not null)
            JsonDocument.Parse(legacyCatalog).Dispose();

        Directory.CreateDirectory(_codexHome);
        var pending = new[]
        {
            new PendingFile(_configPath, config),
            new PendingFile(_modelsPath, models),
            new PendingFile(_legacyCatalogPath, legacyCatalog)
        };
        // Current bytes of all three targets are captured before the first replacement, so any
        // completed replacement can be undone.
        var originals = pending.Select(item => new OriginalBytes(item.Path, File.Exists(item.Path), File.Exists(item.Path) ? File.ReadAllBytes(item.Path) : null)).ToArray();
        var written = new List<string>();
        try
        {
            int index = 0;
            foreach (PendingFile file in pending)
            {
                // The index passed to the test hook is 1 for config.toml, 2 for models.json and 3
                // for the legacy catalog.
                index++;
                _beforeReplaceForTests?.Invoke(index);
                await ReplaceOneAsync(file, cancellationToken);
                written.Add(file.Path);
            }
        }
        catch
        {
            // Only completed replacements are undone. If step 3 fails, config.toml and models.json
            // get their captured bytes back, and the third file is left as the failed step left
            // it. The exception is then rethrown for the caller.
            foreach (OriginalBytes original in originals.Where(item => written.Contains(item.Path, StringComparer.OrdinalIgnoreCase)))
                await RestoreBytesAsync(original, cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Null content deletes the target. Otherwise text goes as UTF-8 without BOM to a uniquely
    /// named temporary file, then a single move replaces the target rather than writing it in
    /// place.
    /// </summary>
    private static async Task ReplaceOneAsync(PendingFile file, CancellationToken cancellationToken)
    {
        if (file.Content is null)
        {
            if (File.Exists(file.Path))
                File.Delete(file.Path);
            return;
        }

        string temporary = file.Path + ".cydevik-tmp-" + Guid.NewGuid().ToString("N");
        await File.WriteAllTextAsync(temporary, file.Content, new UTF8Encoding(false), cancellationToken);
        File.Move(temporary, file.Path, overwrite: true);
    }

    /// <summary>
    /// Writes the captured raw bytes, not text, so the file's original encoding is reproduced
    /// exactly. A file that did not exist before is deleted.
    /// </summary>
    private static async Task RestoreBytesAsync(OriginalBytes original, CancellationToken cancellationToken)
    {
        if (!original.Existed)
        {
            if (File.Exists(original.Path))
                File.Delete(original.Path);
            return;
        }

        string temporary = original.Path + ".cydevik-rollback-" + Guid.NewGuid().ToString("N");
        await File.WriteAllBytesAsync(temporary, original.Content!, cancellationToken);
        File.Move(temporary, original.Path, overwrite: true);
    }

    private async Task<OriginalManifest?> ReadOriginalManifestAsync(CancellationToken cancellationToken)
    {
        string manifestPath = OriginalManifestPath;
        if (!File.Exists(manifestPath))
            return null;
        // A manifest containing the JSON literal null throws instead of reading as no backup.
        return JsonSerializer.Deserialize<OriginalManifest>(await File.ReadAllTextAsync(manifestPath, cancellationToken))
               ?? throw new InvalidDataException("永久原始备份清单无效。");
    }

    private async Task WriteOriginalManifestAsync(OriginalManifest manifest, CancellationToken cancellationToken)
    {
        string temporary = OriginalManifestPath + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(manifest), new UTF8Encoding(false), cancellationToken);
        // Moving without overwrite means an existing manifest can never be replaced. A second
        // write throws IOException.
        File.Move(temporary, OriginalManifestPath, overwrite: false);
    }

    private async Task ValidateOriginalManifestAsync(OriginalManifest manifest, CancellationToken cancellationToken)
    {
        await ValidateOriginalFileAsync(manifest.Config, cancellationToken);
        await ValidateOriginalFileAsync(manifest.Models, cancellationToken);
        await ValidateOriginalFileAsync(manifest.LegacyCatalog, cancellationToken);
    }

    /// <summary>
    /// Throws when a copy recorded as existing is missing or its hash differs, stopping the caller
    /// before it relies on a damaged original.
    /// </summary>
    private async Task ValidateOriginalFileAsync(OriginalFile file, CancellationToken cancellationToken)
    {
        if (!file.Existed)
            return;
        string path = GetOriginalPath(file);
        if (!File.Exists(path) || !string.Equals(file.Sha256, await ComputeHashAsync(path, cancellationToken), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("永久 original 备份已损坏；为保护用户配置，操作已停止。");
    }

    private string GetOriginalPath(OriginalFile file)
        => Path.Combine(_originalDirectory, file.FileName!);

    private async Task<string?> ReadOriginalContentAsync(OriginalFile file, CancellationToken cancellationToken)
        => file.Existed ? await File.ReadAllTextAsync(GetOriginalPath(file), cancellationToken) : null;

    /// <summary>
    /// Returns uppercase hex. All comparisons use OrdinalIgnoreCase, so a lowercase hash still
    /// matches.
    /// </summary>
    private static async Task<string> ComputeHashAsync(string path, CancellationToken cancellationToken)
    {
        using FileStream stream = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// FileMode.CreateNew throws IOException when the destination exists, so a backup copy is never
    /// overwritten.
    /// </summary>
    private static async Task CopyNewFileAsync(string source, string destination, CancellationToken cancellationToken)
    {
        using FileStream input = File.OpenRead(source);
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output, cancellationToken);
    }

    /// <summary>
    /// Skips a missing source. An existing destination throws, just as in CopyNewFileAsync.
    /// </summary>
    private static async Task CopyIfExistsAsync(string source, string destination, CancellationToken cancellationToken)
    {
        if (!File.Exists(source))
            return;
        using FileStream input = File.OpenRead(source);
        using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await input.CopyToAsync(output, cancellationToken);
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled
    /// again. For example, a"b\c becomes "a\"b\\c".
    /// </summary>
    private static string ToTomlString(string value)
        => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private sealed record PendingFile(string Path, string? Content);
    private sealed record OriginalBytes(string Path, bool Existed, byte[]? Content);
    /// <summary>
    /// FileName is relative to the original or managed directory, depending on which record holds
    /// it. Sha256 is the hex hash of the stored copy, and both are null when the file did not
    /// exist.
    /// </summary>
    private sealed record OriginalFile(bool Existed, string? FileName, string? Sha256);
    /// <summary>
    /// The two defaults apply when the fields are absent from the stored JSON. Such a manifest
    /// reads as Unverified with an Unknown source, which GetOriginalBackupStatusAsync never allows
    /// to be restored.
    /// </summary>
    private sealed record OriginalManifest(DateTimeOffset CreatedUtc, OriginalFile Config, OriginalFile Models, OriginalFile LegacyCatalog, OriginalTrustStatus TrustStatus = OriginalTrustStatus.Unverified, OriginalSource Source = OriginalSource.Unknown);
    /// <summary>
    /// Value holds the raw TOML value text, quotes included, and is written back verbatim.
    /// </summary>
    private sealed record ManagedTopLevelValue(string Key, bool Existed, string? Value);
    private sealed record ManagedTableValue(string Name, List<string> Lines);
    /// <summary>
    /// The last flag marks a key for deletion on switching back. Only legacy state migration sets
    /// it to true.
    /// </summary>
    private sealed record ManagedAuthenticationValue(string Key, bool Existed, string? Value, bool LegacyCydevikManaged);
    /// <summary>
    /// A null AuthenticationBefore is treated as an empty list wherever it is read.
    /// </summary>
    private sealed record ManagedState(DateTimeOffset CreatedUtc, List<ManagedTopLevelValue> TopLevelBefore, List<ManagedTableValue> DeepSeekTablesBefore, OriginalFile Models, OriginalFile LegacyCatalog, List<ManagedAuthenticationValue>? AuthenticationBefore = null, bool LegacyMigration = false);
    /// <summary>
    /// The existence flags drive rollback: a false flag makes RestoreOperationBackupAsync delete
    /// that file instead of restoring it.
    /// </summary>
    private sealed record OperationMetadata(DateTimeOffset CreatedUtc, string Reason, bool ConfigExisted, bool ModelsExisted, bool LegacyCatalogExisted);
}
