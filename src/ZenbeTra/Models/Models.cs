/*
 * Plain data types passed between the services and the WPF views: system check results, Codex
 * install state, setup progress, and outcomes of the API-key configuration flow. The system check
 * service fills a SystemCheckSnapshot with user-facing CheckResult rows and technical name/value
 * pairs. Views read the display text and brush that each row derives from its flag. The enums name
 * the stages and failure categories that progress and result objects report.
 */
using System.Security.Principal;
using System.Windows;
using System.Windows.Media;

namespace ZenbeTra.Models;

public sealed class CheckResult
{
    public required string Name { get; init; }
    public required bool IsReady { get; init; }
    public string Detail { get; init; } = "";
    /// <summary>
    /// Both display properties derive only from IsReady, so a row never shows a status that
    /// disagrees with its flag; they are computed on each read, not stored.
    /// </summary>
    public string DisplayStatus => IsReady ? "✅ 可以使用" : "❌ 需要处理";
    public Brush StatusBrush => IsReady ? Brushes.ForestGreen : Brushes.IndianRed;
}

public sealed record SettingDetail(string Name, string Value);

public sealed class CodexInstallationInfo
{
    public bool IsInstalled { get; init; }
    public bool IsUsable { get; init; }
    public string Version { get; init; } = "";
    public string ExecutablePath { get; init; } = "";
    public string StatusMessage { get; init; } = "";
}

public sealed class SystemCheckSnapshot
{
    public bool IsSupportedWindows { get; init; }
    public bool HasBasicInternet { get; init; }
    public bool CanReachCodexSource { get; init; }
    public string NetworkMessage { get; init; } = "";
    /// <summary>
    /// Defaults to an empty, not-installed info rather than null, so readers can dereference Codex
    /// on a snapshot built without it.
    /// </summary>
    public CodexInstallationInfo Codex { get; init; } = new();
    public bool RequiredComponentsReady { get; init; }
    public IReadOnlyList<CheckResult> UserFacingResults { get; init; } = [];
    public IReadOnlyList<SettingDetail> TechnicalDetails { get; init; } = [];
}

public enum StepState
{
    Pending,
    Active,
    Running,
    Completed,
    Done,
    Failed,
    TimedOut,
    Cancelled
}

public sealed class ProcessStep(string title) : ViewModels.ObservableObject
{
    private StepState _state;
    public string Title { get; } = title;
    /// <summary>
    /// The field is handed by reference to SetProperty from the base view-model class; assign
    /// through State rather than the field so the change goes through it.
    /// </summary>
    public StepState State { get => _state; set => SetProperty(ref _state, value); }
}

public enum InstallStep
{
    CheckingComputer,
    PreparingCodex,
    DownloadingCodex,
    Installing,
    Verifying
}

public sealed record InstallerProgress(InstallStep Step, bool IsComplete, double? DownloadPercent = null);

public enum DeepSeekStep
{
    CheckingKey,
    Connecting,
    ConfiguringCodex,
    TestingCodex
}

public enum DeepSeekFailureKind
{
    None,
    MissingKey,
    InvalidKey,
    InsufficientBalance,
    Network,
    Timeout,
    Cancelled,
    Configuration,
    TokenCommand,
    CodexTest
}

public sealed record DeepSeekConfigurationResult(
    bool Success,
    DeepSeekFailureKind FailureKind,
    string Message,
    string Reason,
    string SuggestedAction,
    string DiagnosticSummary,
    DeepSeekStep? FailedStep = null,
    string TechnicalDetails = "")
{
    /// <summary>
    /// Success results always carry FailureKind None, an empty reason and action, and no failed
    /// step; callers supply only the diagnostic text.
    /// </summary>
    public static DeepSeekConfigurationResult Ok(string diagnostic) =>
        new(true, DeepSeekFailureKind.None, "完成。", "", "", diagnostic);

    public static DeepSeekConfigurationResult Fail(DeepSeekFailureKind kind, string message, string reason, string action, string diagnostic = "", DeepSeekStep? step = null, string technicalDetails = "") =>
        new(false, kind, message, reason, action, diagnostic, step, technicalDetails);
}

public enum CodexMode
{
    Missing,
    OpenAi,
    DeepSeek,
    Custom,
    Invalid
}

public enum OriginalTrustStatus
{
    Unverified,
    Verified,
    DoNotRestore
}

public enum OriginalSource
{
    Unknown,
    PreFirstManagedWrite,
    LegacyMigrated
}
