/*
 * Resolves the file and folder locations the app uses, mostly from two roots: its own data root
 * and the Codex home directory. Each root can be overridden by an environment variable, which is
 * made absolute with Path.GetFullPath. Logs, diagnostics, tools and secure storage sit under Root,
 * while config, models, the legacy catalog and the backup folder sit under CodexHomeDirectory.
 * Every property is recomputed on each read, so a changed variable or a newly unpacked Node folder
 * is seen at once.
 */
namespace ZenbeTra.Services;

public static class AppPaths
{
    public static string Root
    {
        get
        {
            // A variable that is unset, empty or whitespace counts as absent. For example, "  "
            // falls back to LocalApplicationData\CydevikAICodexHelper.
            var testRoot = Environment.GetEnvironmentVariable("CYDEVIK_APP_DATA_ROOT");
            return !string.IsNullOrWhiteSpace(testRoot)
                ? Path.GetFullPath(testRoot)
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CydevikAICodexHelper");
        }
    }

    public static string LogsDirectory => Path.Combine(Root, "logs");

    public static string DiagnosticsDirectory => Path.Combine(Root, "diagnostics");

    public static string ToolsDirectory => Path.Combine(Root, "tools");

    public static string NodeDirectory => Path.Combine(ToolsDirectory, "node");

    public static string CodexDirectory => Path.Combine(ToolsDirectory, "codex");

    public static string LocalCodexCommand => Path.Combine(CodexDirectory, "codex.cmd");

    public static string LocalCodexExecutable => Path.Combine(CodexDirectory, "codex-x86_64-pc-windows-msvc.exe");

    public static string LocalCodexJavaScript =>
        Path.Combine(CodexDirectory, "node_modules", "@openai", "codex", "bin", "codex.js");

    /// <summary>
    /// Returns null when the node folder is missing or when none of its direct subfolders holds
    /// node.exe.
    /// </summary>
    public static string? LocalNodeExecutable
    {
        get
        {
            if (!Directory.Exists(NodeDirectory))
            {
                return null;
            }
            // Picks the node.exe whose full path sorts last, ignoring case. For example, node\v18
            // and node\v20 give v20, but with plain string order v9 would beat v10.
            return Directory.GetDirectories(NodeDirectory)
                .Select(folder => Path.Combine(folder, "node.exe"))
                .Where(File.Exists)
                .OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }
    }

    public static string SecureStorageDirectory => Path.Combine(Root, "secure");

    public static string CodexHomeDirectory
    {
        get
        {
            // Follows the same whitespace rule as Root; otherwise it uses .codex under the user
            // profile.
            var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            return !string.IsNullOrWhiteSpace(codexHome)
                ? Path.GetFullPath(codexHome)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        }
    }

    public static string CodexConfigPath => Path.Combine(CodexHomeDirectory, "config.toml");

    public static string CodexModelsPath => Path.Combine(CodexHomeDirectory, "models.json");

    public static string LegacyDeepSeekModelCatalogPath =>
        Path.Combine(CodexHomeDirectory, "cydevik-deepseek-models.json");

    public static string CodexBackupDirectory => Path.Combine(CodexHomeDirectory, "backup-deepseek");

    /// <summary>
    /// Lies under the system temp path, not under either root.
    /// </summary>
    public static string CodexTestDirectory =>
        Path.Combine(Path.GetTempPath(), "CydevikCodexTest");
}
