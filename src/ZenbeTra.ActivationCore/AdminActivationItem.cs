/*
 * Immutable row for one activation: code hash, status, optional timestamps and device fingerprint
 * prefix.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminActivationItem(
    string ActivationCodeHash,
    string Status,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? FirstActivatedAtUtc,
    string? DeviceFingerprintPrefix,
    DateTimeOffset? LastVerifiedAtUtc);
