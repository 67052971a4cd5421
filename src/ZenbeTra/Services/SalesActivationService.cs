/*
 * Decides whether the app is licensed by combining a stored grant, this machine's fingerprint hash
 * and the activation server. Activation normalizes the code and asks the server; only on success
 * does it store a version-1 grant under "sales-activation" holding the code's hash and the
 * fingerprint. Verification reads that grant back, checks its shape and the current fingerprint
 * locally, then asks the server again using the stored hash. Both paths pass server answers
 * through ToResult to get user-facing Chinese messages.
 */
using System.Text.Json;
using ZenbeTra.ActivationCore;

namespace ZenbeTra.Services;

public sealed class SalesActivationService : IActivationService
{
    private readonly ISecureStorage secureStorage;
    private readonly IDeviceFingerprintProvider deviceFingerprintProvider;
    private readonly IActivationApiClient activationApiClient;
    private readonly IAppLogger logger;

    public SalesActivationService(
        ISecureStorage secureStorage,
        IDeviceFingerprintProvider deviceFingerprintProvider,
        IActivationApiClient activationApiClient,
        IAppLogger logger)
    {
        this.secureStorage = secureStorage;
        this.deviceFingerprintProvider = deviceFingerprintProvider;
        this.activationApiClient = activationApiClient;
        this.logger = logger;
    }

    public async Task<ActivationResult> VerifyLocalAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        LocalActivationGrant? grant;
        try
        {
            var json = await secureStorage.GetAsync("sales-activation", cancellationToken);
            // Missing or blank storage means the app was never activated, which is not treated as
            // an error.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new ActivationResult(ActivationState.NeedsActivation, string.Empty);
            }
            grant = JsonSerializer.Deserialize<LocalActivationGrant>(json);
        }
        catch
        {
            logger.Error("本机授权信息无法读取。请重新输入激活码。 ");
            return new ActivationResult(ActivationState.InvalidLocalAuthorization, "本机授权信息无效，请重新输入激活码。");
        }

        // Deserializing the JSON literal null yields a null grant. Grants with a null value,
        // another version or malformed hashes are rejected here, before any network call.
        if (grant is null ||
            grant.Version != 1 ||
            !ActivationCode.IsDigest(grant.ActivationCodeHash) ||
            !DeviceFingerprint.IsDigest(grant.DeviceFingerprintHash))
        {
            return new ActivationResult(ActivationState.InvalidLocalAuthorization, "本机授权信息无效，请重新输入激活码。");
        }

        string currentFingerprint;
        try
        {
            currentFingerprint = deviceFingerprintProvider.GetFingerprintHash();
        }
        catch
        {
            return new ActivationResult(ActivationState.InvalidLocalAuthorization, "无法读取这台电脑的授权信息，请重新输入激活码。");
        }
        // The comparison is exact and ordinal, so a grant copied from another computer fails here
        // without reaching the server.
        if (!string.Equals(grant.DeviceFingerprintHash, currentFingerprint, StringComparison.Ordinal))
        {
            return new ActivationResult(ActivationState.InvalidLocalAuthorization, "本机授权与当前电脑不匹配，请重新输入激活码。");
        }

        // The server receives the stored code hash rather than the plain code, because only the
        // hash is kept locally.
        var result = await activationApiClient.VerifyAsync(
            grant.ActivationCodeHash,
            currentFingerprint,
            cancellationToken);
        return ToResult(result);
    }

    public async Task<ActivationResult> ActivateAsync(
        string activationCode,
        CancellationToken cancellationToken = default)
    {
        if (!ActivationCode.TryNormalize(activationCode, out var normalizedCode))
        {
            return new ActivationResult(ActivationState.InvalidCode, "请输入正确的激活码。");
        }

        string fingerprint;
        try
        {
            fingerprint = deviceFingerprintProvider.GetFingerprintHash();
        }
        catch
        {
            return new ActivationResult(ActivationState.InvalidLocalAuthorization, "无法读取这台电脑的授权信息，请稍后重试。");
        }
        var result = await activationApiClient.ActivateAsync(normalizedCode, fingerprint, cancellationToken);
        var mapped = ToResult(result);
        // Nothing is saved unless the server reports Success; every other mapped state is returned
        // unchanged.
        if (!mapped.IsAuthorized)
        {
            return mapped;
        }

        // The grant stores the hash of the normalized code, so it holds no plain activation code.
        var grant = new LocalActivationGrant(
            1,
            ActivationCode.Hash(normalizedCode),
            fingerprint);
        try
        {
            await secureStorage.SaveAsync(
                "sales-activation",
                JsonSerializer.Serialize(grant),
                cancellationToken);
            logger.Info("本机销售授权已验证。");
            return mapped;
        }
        catch
        {
            logger.Error("本机授权保存失败。 ");
            return new ActivationResult(
                ActivationState.InvalidLocalAuthorization,
                "授权已验证，但本机保存失败，请重试。");
        }
    }

    private static ActivationResult ToResult(ActivationApiResult result)
    {
        // Any API state not listed, including values outside the enum, maps to InvalidCode.
        return result.State switch
        {
            ActivationApiState.Success =>
                new ActivationResult(ActivationState.Authorized, "激活成功。"),
            ActivationApiState.BoundToOtherDevice =>
                new ActivationResult(ActivationState.BoundToOtherDevice, "这个激活码已经绑定其他电脑。如需换电脑，请联系卖家处理。"),
            ActivationApiState.Disabled =>
                new ActivationResult(ActivationState.Disabled, "这个激活码当前不可用，请联系卖家处理。"),
            ActivationApiState.NetworkError =>
                new ActivationResult(ActivationState.NetworkError, "暂时无法连接激活服务器，请检查网络后重试。"),
            _ =>
                new ActivationResult(ActivationState.InvalidCode, "激活码无效，请检查后重试。"),
        };
    }

    /// <summary>
    /// Reads accept only Version 1, so a format change needs a new number and a matching check in
    /// VerifyLocalAuthorizationAsync.
    /// </summary>
    private sealed record LocalActivationGrant(
        int Version,
        string ActivationCodeHash,
        string DeviceFingerprintHash);
}
