/*
 * Generic outcome: a success flag plus an optional, nullable reason string.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminOperationResponse(
    bool Success,
    string? Reason);
