/*
 * Logs info and errors, and exposes the log path and recent errors.
 */
namespace ZenbeTra.Services;

public interface IAppLogger
{
    void Info(string message);
    void Error(string message, Exception? exception = null);
    string GetCurrentLogPath();
    IReadOnlyList<string> GetRecentErrors();
}
