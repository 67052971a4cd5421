/*
 * Immutable records carrying Codex mode status, original-backup and checkpoint status, dry-run
 * previews of a switch, and config operation outcomes. They hold data only; OpenAiSwitchDryRun
 * nests an AuthenticationDryRun.
 */
using System;
using System.Collections.Generic;

namespace ZenbeTra.Models
{
    /// 当前 Codex 管理模式。
    public sealed record CodexModeStatus(
        CodexMode Mode,
        string DisplayName,
        string Detail);

    /// 原始备份状态。
    /// 存在与否、来源类型和能否回退是三件独立的事。
    public sealed record OriginalBackupStatus(
        bool Exists,
        OriginalTrustStatus TrustStatus,
        OriginalSource Source,
        bool CanRestore,
        string Message);

    /// <summary>
    /// CreatedUtc is nullable, so a status can carry no creation time.
    /// </summary>
    public sealed record OpenAiCheckpointStatus(
        bool Found,
        string Path,
        DateTimeOffset? CreatedUtc,
        string Sha256,
        string Message);

    /// <summary>
    /// Lists what a switch would record, remove or preserve for authentication.
    /// </summary>
    public sealed record AuthenticationDryRun(
        IReadOnlyList<string> Recorded,
        IReadOnlyList<string> WillRemove,
        IReadOnlyList<string> WillPreserve);

    /// 切换预演。
    public sealed record OpenAiSwitchDryRun(
        bool CanSwitch,
        string ManagementSource,
        IReadOnlyList<string> Added,
        IReadOnlyList<string> Changed,
        IReadOnlyList<string> Removed,
        IReadOnlyList<string> Restored,
        IReadOnlyList<string> Preserved,
        AuthenticationDryRun Authentication);

    public sealed record CodexConfigOperationResult(
        bool Success,
        string Message,
        string Detail)
    {
        /// <summary>
        /// Ok sets Success to true and Fail sets it to false; an omitted detail becomes an empty
        /// string.
        /// </summary>
        public static CodexConfigOperationResult Ok(string message, string detail = "") => new(true, message, detail);
        public static CodexConfigOperationResult Fail(string message, string detail = "") => new(false, message, detail);
    }
}
