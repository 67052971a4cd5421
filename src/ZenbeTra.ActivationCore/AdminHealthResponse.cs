/*
 * Health reply pairing a success flag and service name with server time.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminHealthResponse(
    bool Success,
    string Service,
    DateTimeOffset ServerTimeUtc);
