/*
 * Picks a startup path from the command-line arguments. A token-print mode writes the saved,
 * DPAPI-protected key to standard output and exits. Otherwise the process may hand over to a
 * relaunched copy, and then either runs a console smoke test of the configuration service, whose
 * exit code reports the result, or opens the main window. Both console modes switch to explicit
 * shutdown, so only the Shutdown calls end the process, each with its exit code.
 */
using ZenbeTra.Services;
using System.Windows;
using System.IO;
using System.Text;

namespace ZenbeTra;

/// <summary>安装、诊断和 DeepSeek 界面的唯一 UTF-8 STA 入口。</summary>
public partial class App : System.Windows.Application
{
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        // This check comes before the relaunch step, so this mode never relaunches; if the user
        // check throws, it exits with code 1 and prints nothing.
        if (e.Args.Any(argument => string.Equals(argument, "--print-deepseek-token", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try { InteractiveUserSession.RequireNormalDesktopUser(); }
            catch { Shutdown(1); return; }
            var protectedStorage = new DpapiSecureStorage();
            var deepSeekKey = await protectedStorage.GetAsync("deepseek-api-key");
            // A missing or blank key prints nothing and still exits with code 0.
            if (!string.IsNullOrWhiteSpace(deepSeekKey))
            {
                // UTF8Encoding(false) omits the byte-order mark, so standard output carries only
                // the key text.
                await using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)){AutoFlush=true};
                await output.WriteAsync(deepSeekKey);
            }
            Shutdown(0);
            return;
        }
        // A true result means another instance took over, so this one exits with the default code
        // 0; any exception shows the message and exits with code 1.
        try { if (InteractiveUserSession.RelaunchIfNeeded(e.Args)) { Shutdown(); return; } }
        catch
        {
            System.Windows.MessageBox.Show("无法以当前登录用户打开助手。请关闭后，从桌面双击重新打开，不要选择“以管理员身份运行”。", "麻球AI");
            Shutdown(1); return;
        }
        if (e.Args.Any(argument => string.Equals(argument, "--run-deepseek-smoke", StringComparison.OrdinalIgnoreCase)))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await RunDeepSeekSmokeAsync());
            return;
        }
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>
    /// Returns 2 when no key is saved, 0 when configuration succeeds and 1 when it fails.
    /// </summary>
    private static async Task<int> RunDeepSeekSmokeAsync()
    {
        StreamWriter? output = null;
        // If standard output cannot be opened, output stays null, every line write is skipped and
        // the test still runs.
        try { output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)){AutoFlush=true}; }
        catch { }
        var secureStorage = new DpapiSecureStorage();
        var key = await secureStorage.GetAsync("deepseek-api-key");
        if (string.IsNullOrWhiteSpace(key))
        {
            await WriteSmokeLineAsync(output,"MISSING_SAVED_KEY");
            if (output is not null) await output.DisposeAsync();
            return 2;
        }
        var logger = new FileAppLogger();
        var processRunner = new ProcessRunner(logger);
        var systemCheck = new SystemCheckService(processRunner, logger);
        var configurator = new DeepSeekConfigurationService(secureStorage, systemCheck, processRunner, logger, null);
        // Write errors in the progress callback are swallowed, so progress output can never fail
        // the run.
        var progress = new Progress<ZenbeTra.Models.DeepSeekProgress>(item => { try { output?.WriteLine($"STEP={item.Step}; STATE={item.State}"); } catch { } });
        var result = await configurator.ConfigureAsync(key, progress);
        await WriteSmokeLineAsync(output, $"SUCCESS={result.Success}");
        await WriteSmokeLineAsync(output, $"KIND={result.FailureKind}");
        await WriteSmokeLineAsync(output, $"MESSAGE={result.Message}");
        await WriteSmokeLineAsync(output, $"REASON={result.Reason}");
        await WriteSmokeLineAsync(output, $"DIAGNOSTICS={result.DiagnosticSummary}");
        logger.Info($"ReleaseSmoke Success={result.Success}; Kind={result.FailureKind}; Reason={result.Reason}; {result.DiagnosticSummary}");
        if (output is not null) await output.DisposeAsync();
        return result.Success ? 0 : 1;
    }

    private static async Task WriteSmokeLineAsync(StreamWriter? output, string message)
    {
        if (output is null) return;
        try { await output.WriteLineAsync(message); } catch { }
    }
}
