/*
 * Talks to the activation server over HTTPS. Activation sends the raw code and verification sends
 * the code's hash, each with the device fingerprint hash. Both go through one POST helper that
 * turns each reply into an ActivationApiState. HTTP errors, JSON errors and timeouts come back as
 * states rather than exceptions, while cancellation the caller requested still propagates.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTra.ActivationCore;

namespace ZenbeTra.Services;

public sealed class HttpsActivationApiClient : IActivationApiClient
{
    private readonly HttpClient _httpClient;

    public HttpsActivationApiClient(Uri baseAddress)
    {
        // Rejects a non-HTTPS base address up front, so an http override fails here before any
        // request is built.
        if (baseAddress.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("激活服务器必须使用 HTTPS。", nameof(baseAddress));
        }

        _httpClient = new HttpClient
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public Task<ActivationApiResult> ActivateAsync(
        string activationCode,
        string deviceFingerprintHash,
        CancellationToken cancellationToken = default)
    {
        return SendAsync(
            "activate",
            new ActivateRequest(activationCode, deviceFingerprintHash),
            cancellationToken);
    }

    public Task<ActivationApiResult> VerifyAsync(
        string activationCodeHash,
        string deviceFingerprintHash,
        CancellationToken cancellationToken = default)
    {
        return SendAsync(
            "verify",
            new VerifyRequest(activationCodeHash, deviceFingerprintHash),
            cancellationToken);
    }

    private async Task<ActivationApiResult> SendAsync<TRequest>(
        string path,
        TRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(path, request, cancellationToken);
            // The body is read whatever the status code, so a reason field in an error reply is
            // still mapped.
            var body = await response.Content.ReadFromJsonAsync<ActivationApiResponse>(cancellationToken);
            // Only an explicit Success of true counts; a null body or a missing flag falls through
            // to the reason mapping.
            if (body?.Success == true)
            {
                return new ActivationApiResult(ActivationApiState.Success);
            }

            // Known reason strings map to their states, so a 403 reply with reason "disabled"
            // gives Disabled. An unknown or null reason, or a null body, gives InvalidResponse
            // whatever the status code.
            return body?.Reason switch
            {
                "invalid_activation_code" => new ActivationApiResult(ActivationApiState.InvalidCode),
                "bound_to_other_device" => new ActivationApiResult(ActivationApiState.BoundToOtherDevice),
                "disabled" => new ActivationApiResult(ActivationApiState.Disabled),
                _ when !response.IsSuccessStatusCode => new ActivationApiResult(ActivationApiState.InvalidResponse),
                _ => new ActivationApiResult(ActivationApiState.InvalidResponse)
            };
        }
        catch (HttpRequestException)
        {
            return new ActivationApiResult(ActivationApiState.NetworkError);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new ActivationApiResult(ActivationApiState.NetworkError);
        }
        catch (JsonException)
        {
            return new ActivationApiResult(ActivationApiState.InvalidResponse);
        }
    }
}
