/*
 * Pairs an activation state with a user-facing message; IsAuthorized is true only for Authorized.
 */
namespace ZenbeTra.Services;

public sealed record ActivationResult(ActivationState State, string Message)
{
    public bool IsAuthorized => State == ActivationState.Authorized;
}

public enum ActivationState
{
    NeedsActivation,
    Authorized,
    InvalidCode,
    BoundToOtherDevice,
    Disabled,
    NetworkError,
    InvalidLocalAuthorization
}
