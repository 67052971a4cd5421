namespace ZenbeTra.Models;

/// <summary>config.toml 内部预览结果，不触碰 auth.json。</summary>
/// <param name="CurrentMode">当前模式。</param>
/// <param name="CurrentDisplayName">当前配置显示名。</param>
/// <param name="Added">新增字段。</param>
/// <param name="Changed">变化字段。</param>
/// <param name="Removed">移除字段。</param>
/// <param name="Preserved">保留字段。</param>
/// <param name="OriginalBackupSummary">原始备份摘要。</param>
/// <param name="ProposedConfig">预生成 config.toml。</param>
/// <param name="OriginalStatus">原始备份状态。</param>
/// <param name="Checkpoint">OpenAI checkpoint 状态。</param>
/// <param name="Authentication">登录文件预览。</param>
public sealed record CodexConfigDryRun(
    CodexMode CurrentMode,
    string CurrentDisplayName,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Changed,
    IReadOnlyList<string> Removed,
    IReadOnlyList<string> Preserved,
    string OriginalBackupSummary,
    string ProposedConfig,
    OriginalBackupStatus OriginalStatus,
    OpenAiCheckpointStatus Checkpoint,
    AuthenticationDryRun Authentication);
