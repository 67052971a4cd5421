/*
 * Checks the stored local authorization, or activates this device with a typed code.
 */
namespace ZenbeTra.Services;

public interface IActivationService
{
    Task<ActivationResult> VerifyLocalAuthorizationAsync(CancellationToken cancellationToken = default);
    Task<ActivationResult> ActivateAsync(string activationCode, CancellationToken cancellationToken = default);
}
