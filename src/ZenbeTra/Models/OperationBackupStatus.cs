namespace ZenbeTra.Models;

/// <summary>流程备份引用状态。</summary>
/// <param name="Found">引用文件或备份目录存在。</param>
/// <param name="Directory">规范化备份目录；未记录时为空。</param>
/// <param name="CreatedUtc">备份创建时间。</param>
/// <param name="Reason">流程标识。</param>
/// <param name="Message">展示状态。</param>
public sealed record OperationBackupStatus(bool Found, string? Directory, DateTimeOffset? CreatedUtc, string Reason, string Message);
