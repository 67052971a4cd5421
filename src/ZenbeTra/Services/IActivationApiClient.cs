/*
 * Server calls that activate with a plain code or verify with a code hash, each tied to a device
 * fingerprint hash.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTra.Services;

public interface IActivationApiClient
{
    Task<ActivationApiResult> ActivateAsync(string activationCode, string deviceFingerprintHash, CancellationToken cancellationToken = default);
    Task<ActivationApiResult> VerifyAsync(string activationCodeHash, string deviceFingerprintHash, CancellationToken cancellationToken = default);
}
