/*
 * Runs the uninstaller and shuts down when any argument equals --uninstall, ignoring case;
 * otherwise it opens the setup window, which gets the same InstallationService.
 */
using System.Windows;

namespace ZenbeTra.Setup;

/// <summary>安装程序入口；带 --uninstall 时作为卸载程序运行。</summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        var installationService = new InstallationService();
        if (e.Args.Any(argument => string.Equals(argument, "--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            installationService.Uninstall();
            Shutdown();
            return;
        }

        MainWindow = new MainWindow(installationService);
        MainWindow.Show();
    }
}
