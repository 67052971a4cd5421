/*
 * Builds a diagnostic report text asynchronously and opens the logs directory.
 */
namespace ZenbeTra.Services;

public interface IDiagnosticService
{
    Task<string> GenerateReportAsync(CancellationToken cancellationToken = default);
    void OpenLogsDirectory();
}
