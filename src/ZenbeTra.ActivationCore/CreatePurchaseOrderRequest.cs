/*
 * Purchase request holding the caller's device fingerprint and client version strings.
 */
namespace ZenbeTra.ActivationCore;

public sealed record CreatePurchaseOrderRequest(string DeviceFingerprint, string ClientVersion);
