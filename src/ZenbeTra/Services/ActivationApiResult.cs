/*
 * Immutable result of one activation-server call, naming which outcome occurred.
 */
namespace ZenbeTra.Services;

public sealed record ActivationApiResult(ActivationApiState State);

public enum ActivationApiState
{
    Success,
    InvalidCode,
    BoundToOtherDevice,
    Disabled,
    NetworkError,
    InvalidResponse
}
