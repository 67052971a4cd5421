/*
 * Builds a Markdown diagnostic report and writes it to a time-stamped file in the diagnostics
 * folder. The report combines the system-check snapshot, DeepSeek connection and Codex test
 * status, and the logger's recent errors. Each item of that data has a fallback, so the report can
 * be written even when a source is empty. The service also opens the logs folder in Explorer.
 */
using ZenbeTra.Models;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZenbeTra.Services;

public sealed class DiagnosticService : IDiagnosticService
{
    private readonly ISystemCheck _systemCheck;
    private readonly IAppLogger _logger;
    /// <summary>
    /// This dependency is optional; when it is null, both status lines fall back to fixed
    /// placeholder text.
    /// </summary>
    private readonly IDeepSeekConfigurationService? _deepSeek;

    public DiagnosticService(ISystemCheck systemCheck, IAppLogger logger, IDeepSeekConfigurationService? deepSeek = null)
    {
        _systemCheck = systemCheck;
        _logger = logger;
        _deepSeek = deepSeek;
    }

    public async Task<string> GenerateReportAsync(CancellationToken cancellationToken = default)
    {
        // The cached snapshot is reused when present, so a fresh system check runs only if none
        // has been taken yet.
        SystemCheckSnapshot snapshot = _systemCheck.LastSnapshot ?? await _systemCheck.RunAsync(cancellationToken);
        Directory.CreateDirectory(AppPaths.DiagnosticsDirectory);
        // The name has a resolution of one second, so two reports made in the same second share a
        // path, and the later write replaces the earlier file.
        string reportPath = Path.Combine(AppPaths.DiagnosticsDirectory, $"诊断报告-{DateTime.Now:yyyyMMdd-HHmmss}.md");
        StringBuilder builder = new();
        builder.AppendLine("# 麻球AI · Codex安装助手 - 诊断报告");
        builder.AppendLine();
        builder.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine("软件版本：2.3");
        builder.AppendLine();
        builder.AppendLine("## 基础信息");
        foreach (SettingDetail item in snapshot.TechnicalDetails)
        {
            builder.AppendLine($"- {item.Name}：{item.Value}");
        }

        // The placeholder also covers a configured service whose status is null, because `??`
        // applies to the whole chained expression.
        builder.AppendLine($"- DeepSeek连接状态：{_deepSeek?.ConnectionStatus ?? "未配置"}");
        builder.AppendLine($"- Codex测试状态：{_deepSeek?.CodexTestStatus ?? "未测试"}");

        builder.AppendLine();
        builder.AppendLine("## 最近错误摘要");
        var errors = _logger.GetRecentErrors();
        // An empty error list still writes a single placeholder entry, so the section never
        // appears blank.
        if (errors.Count == 0)
        {
            builder.AppendLine("- 无");
        }
        else
        {
            foreach (string error in errors)
            {
                builder.AppendLine($"- {error}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("本报告不包含密码、AI密钥、Cookie、Token、用户代码或私人文件内容。");
        // The report is written as UTF-8 without a byte-order mark; a cancelled token stops before
        // the log entry and the return.
        await File.WriteAllTextAsync(reportPath, builder.ToString(), new UTF8Encoding(false), cancellationToken);
        _logger.Info("已生成诊断报告：" + reportPath);
        return reportPath;
    }

    public void OpenLogsDirectory()
    {
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        // The path is quoted so Explorer receives it as one argument even when it contains spaces.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppPaths.LogsDirectory + "\"") { UseShellExecute = true });
    }
}
