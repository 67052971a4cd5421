/*
 * Appends timestamped INFO and ERROR lines to a per-day log file under the logs folder and keeps
 * the latest five error texts in memory. One lock guards both the error list and the file appends,
 * so lines from concurrent threads do not interleave. The constructor creates the folder before
 * writing its startup line.
 */
namespace ZenbeTra.Services;

public sealed class FileAppLogger : IAppLogger
{
    private readonly object _sync = new();
    private readonly List<string> _recentErrors = new();

    public FileAppLogger()
    {
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        Info($"Codex安装助手 2.3 启动。{InteractiveUserSession.Describe()}; CODEX_HOME={AppPaths.CodexHomeDirectory}; AppData={AppPaths.Root}");
    }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception? exception = null)
    {
        // Only the exception's type name and message are kept, not its stack trace. For example,
        // the result reads "Save failed | IOException: disk full".
        var suffix = exception is null ? "" : " | " + exception.GetType().Name + ": " + exception.Message;
        var text = message + suffix;
        lock (_sync)
        {
            _recentErrors.Add(text);
            // Acts as a sliding window: adding a sixth error drops the oldest one.
            if (_recentErrors.Count > 5)
            {
                _recentErrors.RemoveAt(0);
            }
        }
        Write("ERROR", text);
    }

    public string GetCurrentLogPath()
    {
        // The date is read on every write, so lines written after local midnight go to a new
        // yyyyMMdd file.
        return Path.Combine(AppPaths.LogsDirectory, $"cydevik-{DateTime.Today:yyyyMMdd}.log");
    }

    public IReadOnlyList<string> GetRecentErrors()
    {
        lock (_sync)
        {
            // Returns a copy, so callers can enumerate it while other threads keep adding errors.
            return _recentErrors.ToList();
        }
    }

    private void Write(string level, string message)
    {
        lock (_sync)
        {
            // UTF8Encoding(false) writes no byte-order mark.
            File.AppendAllText(
                GetCurrentLogPath(),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}",
                new System.Text.UTF8Encoding(false));
        }
    }
}
