/*
 * Wraps a read-only list of activation items as one list payload.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminActivationListResponse(
    IReadOnlyList<AdminActivationItem> Items);
