/*
 * Creates, normalizes and hashes activation codes, hashes device identifiers into SHA-256 hex
 * digests, and defines the request, response and stored-record shapes built on those digests. A
 * code should pass through TryNormalize before Hash so that differently typed copies of one code
 * give the same digest.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenbeTra.ActivationCore;

public static class ActivationCode
{
    /// <summary>
    /// Its 32 characters divide 256 evenly, so each byte modulo 32 picks every character equally
    /// often.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private static readonly Regex Format = new("^ZALTATRO-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}-[A-Z0-9]{4}$", RegexOptions.CultureInvariant);
    private static readonly Regex Digest = new("^[A-F0-9]{64}$", RegexOptions.CultureInvariant);

    public static bool TryNormalize(string? value, out string normalized)
    {
        // Null becomes empty, which fails the match; normalized is assigned even when false is
        // returned.
        normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
        return Format.IsMatch(normalized);
    }

    public static string Create()
    {
        // The 16 random bytes give 16 characters, which are split into four groups of four.
        var chars = RandomNumberGenerator.GetBytes(16).Select(value => Alphabet[value % Alphabet.Length]).ToArray();
        return $"ZALTATRO-{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}-{new string(chars, 12, 4)}";
    }

    /// <summary>
    /// Convert.ToHexString emits uppercase hex, which is the form IsDigest accepts.
    /// </summary>
    public static string Hash(string normalizedCode) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedCode)));
    public static bool IsDigest(string? value) => !string.IsNullOrWhiteSpace(value) && Digest.IsMatch(value);
}

public static class DeviceFingerprint
{
    private static readonly Regex Digest = new("^[A-F0-9]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The input is trimmed but not case-folded, so identifiers differing only in case hash
    /// differently.
    /// </summary>
    public static string Hash(string machineIdentifier) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("CydevikAI-Codex-Device-v1|" + machineIdentifier.Trim())));
    public static bool IsDigest(string? value) => !string.IsNullOrWhiteSpace(value) && Digest.IsMatch(value);
}

public sealed record ActivateRequest(string ActivationCode, string DeviceFingerprint);
public sealed record VerifyRequest(string ActivationCodeHash, string DeviceFingerprint);
public sealed record ActivationApiResponse(bool Success, string Reason);
public sealed record ActivationRecord(string ActivationCodeHash, string Status, DateTimeOffset? CreatedAtUtc, DateTimeOffset? FirstActivatedAtUtc, string? DeviceFingerprintHash = null, DateTimeOffset? LastVerifiedAtUtc = null);
public sealed record ActivationDatabase(List<ActivationRecord> Records)
{
    public static ActivationDatabase Empty() => new([]);
}
public sealed record AdminGenerateRequest(int Count);
public sealed record AdminGeneratedCode(string ActivationCode, DateTimeOffset CreatedAtUtc, string Status);
public sealed record AdminGenerateResponse(IReadOnlyList<AdminGeneratedCode> Codes);
