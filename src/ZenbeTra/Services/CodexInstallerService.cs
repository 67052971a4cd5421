/*
 * Installs Codex from a release manifest that supplies version, size, SHA-256 and download URL.
 * The package is streamed to a uniquely named temporary file while its size is checked and its
 * hash computed. It is then unpacked into a staging folder and swapped into
 * AppPaths.CodexDirectory with two directory moves. A probe through ISystemCheck must report the
 * new install usable before the moved-aside folder is deleted. Each InstallStep is reported as a
 * start event and a done event, with a percentage during the download. The temporary file and the
 * staging folder are deleted on success and on failure.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using ZenbeTra.Models;

namespace ZenbeTra.Services;

/// <summary>下载、校验并安装私有 Codex；新版本验证通过前保留原安装，失败时放回。</summary>
public sealed class CodexInstallerService : ICodexInstaller
{
    private readonly ISystemCheck _systemCheck;
    private readonly IAppLogger _logger;
    private readonly HttpClient _httpClient;

    public CodexInstallerService(ISystemCheck systemCheck, ProcessRunner processRunner, IAppLogger logger, HttpClient? httpClient = null)
    {
        _systemCheck = systemCheck;
        _logger = logger;
        // An injected client is used as given, so its own timeout applies instead of the ten
        // minutes.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public async Task InstallAsync(IProgress<InstallerProgress> progress, CancellationToken cancellationToken = default)
    {
        progress.Report(new(InstallStep.CheckingComputer, false));
        // Only the operating system's bitness is checked here, not the process's.
        if (!Environment.Is64BitOperatingSystem)
        {
            throw new PlatformNotSupportedException("当前版本仅支持64位系统。");
        }
        progress.Report(new(InstallStep.CheckingComputer, true));

        progress.Report(new(InstallStep.PreparingCodex, false));
        var manifest = CodexReleaseManifest.Parse(await _httpClient.GetStringAsync(CodexReleaseManifest.ManifestUrl, cancellationToken));
        _logger.Info($"Codex版本清单：{manifest.Version}；Size={manifest.Size}");
        progress.Report(new(InstallStep.PreparingCodex, true));

        Directory.CreateDirectory(AppPaths.ToolsDirectory);
        // The GUID suffixes make each run's names new, so leftovers from an earlier failed run
        // cannot collide; FileMode.CreateNew in DownloadAsync would throw on an existing file.
        // Staging and backup sit beside the Codex folder, which keeps Directory.Move on one
        // volume, where it works.
        var download = Path.Combine(AppPaths.ToolsDirectory, "codex-" + Guid.NewGuid().ToString("N") + ".zip.download");
        var staging = AppPaths.CodexDirectory + ".new-" + Guid.NewGuid().ToString("N");
        var backup = AppPaths.CodexDirectory + ".previous-" + Guid.NewGuid().ToString("N");
        // These flags record how far the swap got, so the catch block undoes exactly those steps.
        // replaced means the old folder now sits at backup. committed means the new folder is at
        // the Codex path.
        var replaced = false;
        var committed = false;
        try
        {
            progress.Report(new(InstallStep.DownloadingCodex, false, 0));
            await DownloadAsync(manifest, download, progress, cancellationToken);
            progress.Report(new(InstallStep.DownloadingCodex, true, 100));

            progress.Report(new(InstallStep.Installing, false));
            // If extraction throws, nothing has been moved yet, and only the cleanup in finally
            // runs.
            ZipFile.ExtractToDirectory(download, staging);
            if (Directory.Exists(AppPaths.CodexDirectory))
            {
                // The old install is moved, not copied, so it can be put back in one step.
                Directory.Move(AppPaths.CodexDirectory, backup);
                replaced = true;
            }
            Directory.Move(staging, AppPaths.CodexDirectory);
            committed = true;
            progress.Report(new(InstallStep.Installing, true));

            progress.Report(new(InstallStep.Verifying, false));
            var codex = await _systemCheck.ProbeCodexAsync(cancellationToken);
            if (!codex.IsUsable)
            {
                throw new InvalidDataException("Codex安装后无法正常启动：" + codex.StatusMessage);
            }
            // A failed backup deletion is ignored and leaves a .previous- folder behind; the
            // install still counts as successful.
            if (replaced) TryDeleteDirectory(backup);
            _logger.Info("Codex安装完成：" + codex.Version);
            progress.Report(new(InstallStep.Verifying, true));
        }
        catch (Exception exception)
        {
            _logger.Error("Codex安装失败，已保留原安装。", exception);
            // The order matters: the new folder has to leave the Codex path before the backup can
            // move back to it. Example: if the failure comes between the two moves, replaced is
            // true and committed is false, so only the backup is moved back.
            if (committed) TryDeleteDirectory(AppPaths.CodexDirectory);
            if (replaced) Directory.Move(backup, AppPaths.CodexDirectory);
            throw;
        }
        finally
        {
            TryDeleteFile(download);
            // After a successful swap, staging no longer exists because it was moved. This delete
            // matters only when the swap did not happen.
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// The response is taken as soon as its headers arrive, so the declared ContentLength can be
    /// checked against the manifest before any body is read. When no length is declared, the lifted
    /// comparison with null is false and that check is skipped.
    /// </summary>
    private async Task DownloadAsync(CodexReleaseManifest manifest, string destination, IProgress<InstallerProgress> progress, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > manifest.Size)
        {
            throw new InvalidDataException("Codex安装包大小与版本清单不一致。");
        }

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        // Size is checked per chunk, so an oversized body stops as soon as it passes
        // manifest.Size, before that chunk is hashed or written. Example: with Size 100000 and
        // 81920-byte chunks, the second chunk brings total to 163840 and throws.
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += read;
            if (total > manifest.Size)
            {
                throw new InvalidDataException("Codex安装包大小与版本清单不一致。");
            }
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            // Example: Size 200000 with 81920 bytes read reports 81920 * 100.0 / 200000 = 40.96
            // percent.
            progress.Report(new(InstallStep.DownloadingCodex, false, total * 100.0 / manifest.Size));
        }

        // A short body gets through the loop; this equality check catches truncation.
        if (total != manifest.Size)
        {
            throw new InvalidDataException("Codex安装包下载不完整。");
        }
        // Convert.ToHexString produces uppercase hex, and != compares ordinally, so the manifest's
        // Sha256 only matches when it is written in uppercase.
        if (Convert.ToHexString(hash.GetHashAndReset()) != manifest.Sha256)
        {
            throw new InvalidDataException("Codex安装包校验失败。");
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed, so a failed cleanup cannot replace the install's
    /// own result or exception; other exceptions still propagate.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
