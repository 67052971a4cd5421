/*
 * Installs the application per user under LocalApplicationData. It extracts an embedded zip into a
 * uniquely named staging folder and checks it, then swaps it into place with directory moves,
 * keeping any earlier install as a backup until the new one is committed. After the swap it adds
 * desktop and Start Menu shortcuts through the WScript.Shell COM object and writes a per-user
 * uninstall registry entry that runs a copy of the setup executable. A failure after the swap
 * restores the backup before rethrowing. Uninstall removes shortcuts for the current and legacy
 * names and the registry entry, then deletes the install folder from a delayed cmd.exe process.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using Microsoft.Win32;

namespace ZenbeTra.Setup;

public sealed class InstallationService
{
    private const string ProductName = "Codex安装助手";
    private const string ProductVersion = "2.3";
    private const string LegacyProductName = "示例工作室 Codex 小白助手";
    private const string RegistryKeyName = "CydevikAICodexHelper";
    /// <summary>
    /// Both directories sit directly under LocalApplicationData, and the install lock file is
    /// created in that same parent folder.
    /// </summary>
    private readonly string _installDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
    private readonly string _legacyInstallDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LegacyProductName);
    private readonly string _applicationPath;

    public InstallationService()
    {
        // Shortcuts, the uninstall entry's icon and StartInstalledApplication all point at this
        // executable path.
        _applicationPath = Path.Combine(_installDirectory, $"{ProductName}.exe");
    }

    /// <summary>
    /// The callback receives percentage and message pairs (10, 30, 60, 75, 88, 100) between steps.
    /// Conditions with a message meant for the user throw InstallationMessageException; other
    /// exceptions propagate after the rollback.
    /// </summary>
    public async Task InstallAsync(Action<int, string> progress)
    {
        progress(10, "正在准备安装…");
        // FileShare.None makes a second concurrent installer fail here with an IOException instead
        // of racing on the same directories; the outer finally releases the lock.
        var installationLock = new FileStream(
            Path.Combine(Path.GetDirectoryName(_installDirectory)!, "ZenbeTra-install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string staging;
        string backup;
        try
        {
            // Random suffixes keep these names from colliding with folders left by earlier runs,
            // and TryDeleteOwnStaging recognises staging folders by the .new- part.
            staging = _installDirectory + ".new-" + Guid.NewGuid().ToString("N");
            backup = _installDirectory + ".previous-" + Guid.NewGuid().ToString("N");
            // replaced means the old install was moved to backup, and committed means staging now
            // occupies the install path; the catch block uses both flags to decide which moves to
            // undo.
            var replaced = false;
            var committed = false;
            Directory.CreateDirectory(staging);
            try
            {
                progress(30, "正在复制程序文件…");
                await ExtractPayloadAsync(staging);
                // Both the exe and the dll are checked before the existing install is touched, so
                // an incomplete archive leaves the old install in place.
                if (!File.Exists(Path.Combine(staging, $"{ProductName}.exe")) ||
                    !File.Exists(Path.Combine(staging, $"{ProductName}.dll")))
                {
                    throw new InstallationMessageException(
                        "安装文件不完整，原程序已保留。请重新下载安装包。");
                }
                // This runs after extraction but before the old folder is moved, because moving a
                // folder whose executable is running would fail partway through the swap.
                RequireApplicationClosed();
                // The running setup executable is copied into the payload as uninstall.exe, which
                // the registry uninstall entry later starts with --uninstall.
                File.Copy(Environment.ProcessPath ??
                    throw new InstallationMessageException("无法找到安装程序。"),
                    Path.Combine(staging, "uninstall.exe"));

                progress(60, "正在完成安装…");
                // On a first install there is nothing to back up, so replaced stays false.
                if (Directory.Exists(_installDirectory))
                {
                    Directory.Move(_installDirectory, backup);
                    replaced = true;
                }
                Directory.Move(staging, _installDirectory);
                committed = true;

                progress(75, "正在创建桌面入口…");
                CreateShortcut(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    $"{ProductName}.lnk"), _applicationPath);
                CreateShortcut(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    "Programs", ProductName, $"{ProductName}.lnk"), _applicationPath);

                progress(88, "正在创建卸载入口…");
                var uninstaller = Path.Combine(_installDirectory, "uninstall.exe");
                CreateUninstallEntry(uninstaller);
                // The backup is removed only after the shortcuts and the registry entry succeed. A
                // failed delete is ignored and leaves the .previous- folder on disk.
                if (replaced)
                {
                    try
                    {
                        Directory.Delete(backup, true);
                    }
                    catch
                    {
                    }
                }
                progress(100, "安装完成。 ");
            }
            catch
            {
                // Example: if CreateShortcut throws during an upgrade, replaced and committed are
                // both true. The new folder goes back to the staging name, where the finally block
                // deletes it, and the backup returns to the install path.
                if (replaced)
                {
                    if (committed && Directory.Exists(_installDirectory))
                    {
                        Directory.Move(_installDirectory, staging);
                    }
                    Directory.Move(backup, _installDirectory);
                }
                else if (committed && Directory.Exists(_installDirectory))
                {
                    Directory.Move(_installDirectory, staging);
                }
                throw;
            }
            finally
            {
                // This also runs after success, but by then staging has been moved to the install
                // path, so nothing is found to delete.
                TryDeleteOwnStaging(staging);
            }
        }
        finally
        {
            installationLock?.Dispose();
        }
    }

    /// <summary>
    /// Matching is by process name, which is the installed exe's file name without extension, and
    /// only within the current Windows session, so copies running for other logged-on users do not
    /// block the install.
    /// </summary>
    private void RequireApplicationClosed()
    {
        var currentSessionId = Process.GetCurrentProcess().SessionId;
        foreach (var process in Process.GetProcessesByName(ProductName))
        {
            using var runningProcess = process;
            if (runningProcess.SessionId == currentSessionId)
            {
                throw new InstallationMessageException("请先关闭示例工作室，再点击安装。原程序和配置已保留。");
            }
        }
    }

    /// <summary>
    /// The path is deleted only when its full path starts with the install directory plus .new-, so
    /// this method removes nothing else. Errors such as locked files are swallowed.
    /// </summary>
    private void TryDeleteOwnStaging(string path)
    {
        var ownPrefix = Path.GetFullPath(_installDirectory) + ".new-";
        if (!Path.GetFullPath(path).StartsWith(ownPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// An exception from either call propagates to the caller; MainWindow catches it and only
    /// changes its success message.
    /// </summary>
    public void StartInstalledApplication()
    {
        InteractiveUserSession.RequireNormalDesktopUser();
        Process.Start(new ProcessStartInfo(_applicationPath) { UseShellExecute = true });
    }

    /// <summary>
    /// When quiet is true, no confirmation is asked and no completion message is shown.
    /// </summary>
    public void Uninstall(bool quiet = false)
    {
        if (!quiet && System.Windows.MessageBox.Show("确定要卸载 Codex安装助手吗？",
                "示例工作室", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }

        DeleteShortcuts();
        // The key is opened writable. Passing false to DeleteSubKeyTree means an absent product
        // key does not throw.
        using (var uninstall = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall", true))
        {
            uninstall?.DeleteSubKeyTree(RegistryKeyName, false);
        }
        // A separate cmd.exe waits one second and then removes the folder, giving a process
        // running from inside it, such as uninstall.exe, time to exit. Using the temp folder as
        // the working directory keeps cmd from holding the install folder open.
        var arguments = $"/c timeout /t 1 /nobreak > nul & rmdir /s /q \"{_installDirectory}\"";
        Process.Start(new ProcessStartInfo("cmd.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()
        });
        if (!quiet)
        {
            System.Windows.MessageBox.Show("卸载完成。", "示例工作室", System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// This takes the only manifest resource whose name ends in payload.zip. SingleOrDefault throws
    /// if several match, and no match produces the message for the user. Existing files in the
    /// destination are overwritten.
    /// </summary>
    private static async Task ExtractPayloadAsync(string destination)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase)) ??
            throw new InstallationMessageException("安装文件不完整，请重新下载安装包。 ");
        await using var payload = assembly.GetManifestResourceStream(resourceName) ??
            throw new InstallationMessageException("无法读取安装文件。 ");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);
        archive.ExtractToDirectory(destination, overwriteFiles: true);
    }

    /// <summary>
    /// The COM object is driven by reflection late binding. The shortcut's folder is created first,
    /// the icon is the first icon in the target exe (index 0), and Save writes the .lnk file.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ??
            throw new InstallationMessageException("无法创建快捷方式。 ");
        var shell = Activator.CreateInstance(shellType)!;
        var shortcut = shellType.InvokeMember("CreateShortcut",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, [shortcutPath])!;
        var shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, shortcut, [targetPath]);
        shortcutType.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, shortcut, [Path.GetDirectoryName(targetPath)]);
        shortcutType.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, shortcut, [$"{targetPath},0"]);
        shortcutType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, shortcut, null);
    }

    /// <summary>
    /// The key is written under HKCU, so no elevation is needed. Windows lists the program from
    /// these values, NoModify set to 1 hides the Modify option, and UninstallString runs the copied
    /// setup with --uninstall.
    /// </summary>
    private void CreateUninstallEntry(string uninstallerPath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + RegistryKeyName);
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", ProductVersion);
        key.SetValue("Publisher", "示例工作室");
        key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
        key.SetValue("DisplayIcon", _applicationPath);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Shortcuts under both the current and the legacy product names are removed, and the Start
    /// Menu folders are deleted recursively.
    /// </summary>
    private void DeleteShortcuts()
    {
        DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory), $"{ProductName}.lnk"));
        DeleteFileIfExists(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.DesktopDirectory), $"{LegacyProductName}.lnk"));
        var start = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.StartMenu), "Programs", ProductName);
        if (Directory.Exists(start))
        {
            Directory.Delete(start, true);
        }
        var legacyStart = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.StartMenu), "Programs", LegacyProductName);
        if (Directory.Exists(legacyStart))
        {
            Directory.Delete(legacyStart, true);
        }
    }

    private static void DeleteFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }
}

public sealed class InstallationMessageException : Exception
{
    public InstallationMessageException(string message)
        : base(message)
    {
    }
}
