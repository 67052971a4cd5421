/*
 * Decides whether a configuration file changed during a time window by fingerprinting it before
 * and after a delay. Each fingerprint holds existence, SHA-256, length and last write time.
 * CheckAsync captures, waits, captures again and compares, then returns both fingerprints with the
 * verdict. A missing file gives a fingerprint with Exists false, so a file that stays absent
 * counts as stable. AlwaysStableConfigurationChecker returns a fixed stable result without
 * touching the disk.
 */
using System.IO;
using System.Security.Cryptography;

namespace ZenbeTra.Services;

public sealed record ConfigurationFingerprint(
    bool Exists,
    string? Sha256,
    long Length,
    DateTime LastWriteTimeUtc);

public sealed record ConfigurationStabilityStatus(
    bool IsStable,
    ConfigurationFingerprint Before,
    ConfigurationFingerprint After)
{
    /// <summary>
    /// This is the shared result for a file absent on both sides, with zero length and
    /// DateTime.MinValue in each fingerprint.
    /// </summary>
    public static ConfigurationStabilityStatus StableMissing { get; } = new(
        true,
        new(false, null, 0, DateTime.MinValue),
        new(false, null, 0, DateTime.MinValue));
}

/// <summary>通过在时间窗口前后哈希 config.toml，识别未知外部进程的并发写入。</summary>
public sealed class ConfigurationStabilityChecker : IConfigurationStabilityChecker
{
    public async Task<ConfigurationStabilityStatus> CheckAsync(
        string configPath,
        TimeSpan window,
        CancellationToken cancellationToken = default)
    {
        var before = await CaptureAsync(configPath, cancellationToken);
        // Task.Delay throws when cancelled, so a cancelled check ends in an exception rather than
        // a status.
        await Task.Delay(window, cancellationToken);
        var after = await CaptureAsync(configPath, cancellationToken);
        return new(ConfigurationFingerprintEquals(before, after), before, after);
    }

    private static async Task<ConfigurationFingerprint> CaptureAsync(
        string path,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return new(false, null, 0, DateTime.MinValue);
        var info = new FileInfo(path);
        // Sharing ReadWrite and Delete lets the file be opened even while another process holds it
        // open for writing or deletion.
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 4096,
            useAsync: true);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return new(true, hash, info.Length, info.LastWriteTimeUtc);
    }

    /// <summary>
    /// A difference in any one field makes the result unstable. For example, a rewrite with
    /// identical bytes but a newer write time still counts as a change.
    /// </summary>
    private static bool ConfigurationFingerprintEquals(
        ConfigurationFingerprint first,
        ConfigurationFingerprint second)
        => first.Exists == second.Exists &&
           string.Equals(first.Sha256, second.Sha256, StringComparison.OrdinalIgnoreCase) &&
           first.Length == second.Length &&
           first.LastWriteTimeUtc == second.LastWriteTimeUtc;
}

public sealed class AlwaysStableConfigurationChecker : IConfigurationStabilityChecker
{
    public Task<ConfigurationStabilityStatus> CheckAsync(
        string configPath,
        TimeSpan window,
        CancellationToken cancellationToken = default)
        => Task.FromResult(ConfigurationStabilityStatus.StableMissing);
}
