/*
 * Integration tests for activation and purchase against the ActivationServer program under stubs,
 * served over HTTPS on loopback. The class fixture builds a self-signed certificate, adds it to
 * the current user's root store, starts the server with it, and removes the certificate again on
 * dispose. xUnit builds a new test-class instance per test, so each test starts with empty
 * in-memory storage and the same fixed fingerprint. The tests cover server refusals, local checks
 * that reject before any request, network failures, and an order that never becomes paid, both
 * through the services and through the page view model.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZenbeTra.ActivationCore;
using ZenbeTra.Services;
using ZenbeTra.ViewModels;

namespace ZenbeTra.Tests;

/// <summary>Runs stubs/ActivationServer on 127.0.0.1 over TLS with a certificate trusted for this run only.</summary>
public sealed class ActivationServerFixture : IDisposable
{
    private readonly TempDirectory _folder = new();
    private readonly X509Certificate2 _certificate;

    public ActivationServerFixture()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = _folder.File("server.pfx");
        // The PFX, which includes the private key, is written for the server to load by path and
        // password. Only the public certificate is kept in _certificate and added to the store.
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "stub"));
        _certificate = X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
        // Windows may ask the user to confirm adding a certificate to the current user's root
        // store.
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(_certificate);
        }

        // Kestrel takes its default certificate from these configuration arguments.
        BaseAddress = StubServer.Start("ActivationServer", "https", "--Kestrel:Certificates:Default:Path=" + pfx, "--Kestrel:Certificates:Default:Password=stub");
    }

    public Uri BaseAddress { get; }

    public void Dispose()
    {
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // This removes the same certificate that the constructor added.
            store.Remove(_certificate);
        }
        _folder.Dispose();
    }
}

/// <summary>
/// A dictionary-backed storage, so tests can seed a grant and then check that nothing was saved.
/// </summary>
internal sealed class MemorySecureStorage : ISecureStorage
{
    public Dictionary<string, string> Values { get; } = [];
    public Task SaveAsync(string key, string value, CancellationToken cancellationToken = default) { Values[key] = value; return Task.CompletedTask; }
    public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) => Task.FromResult(Values.GetValueOrDefault(key));
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) { Values.Remove(key); return Task.CompletedTask; }
}

/// <summary>
/// Lets tests choose which machine the service thinks it runs on, so a seeded grant can match or
/// not.
/// </summary>
internal sealed class FixedFingerprint(string machineId) : IDeviceFingerprintProvider
{
    public string GetFingerprintHash() => DeviceFingerprint.Hash(machineId);
}

public class ActivationTests(ActivationServerFixture server) : IClassFixture<ActivationServerFixture>
{
    private const string WellFormedCode = "ZALTATRO-ABCD-EFGH-JK23-MN45";
    private readonly MemorySecureStorage _storage = new();
    private readonly FixedFingerprint _device = new("this-machine");

    /// <summary>
    /// Each call builds a new service over the same storage and fingerprint, so a grant written by
    /// SaveGrant is visible to it.
    /// </summary>
    private SalesActivationService Service(Uri? address = null) =>
        new(_storage, _device, new HttpsActivationApiClient(address ?? server.BaseAddress), new MemoryLogger());

    private static Uri ClosedPort() => new($"https://127.0.0.1:{StubServer.FreePort()}/");

    /// <summary>
    /// Writes a grant under the "sales-activation" key: version 1, the hash of the well-formed
    /// code, and the fingerprint hash of the given machine ID.
    /// </summary>
    private void SaveGrant(string machineId) => _storage.Values["sales-activation"] =
        $$"""{"Version":1,"ActivationCodeHash":"{{ActivationCode.Hash(WellFormedCode)}}","DeviceFingerprintHash":"{{DeviceFingerprint.Hash(machineId)}}"}""";

    [Fact]
    public async Task WellFormedCodeIsRefusedAndNothingSaved()
    {
        // The lowercase, padded code is normalized and sent, and the server refuses every
        // activation. InvalidCode plus empty storage shows that a refusal saves nothing.
        var result = await Service().ActivateAsync(" zaltatro-abcd-efgh-jk23-mn45 ");
        Assert.Equal(ActivationState.InvalidCode, result.State);
        Assert.False(result.IsAuthorized);
        Assert.Empty(_storage.Values);
    }

    [Fact]
    public async Task MalformedCodeIsRefusedWithoutRequest()
    {
        // A request to the closed port would come back as NetworkError.
        var result = await Service(ClosedPort()).ActivateAsync("ZALTATRO-1234");
        // Two groups are too few, so normalization fails locally.
        Assert.Equal(ActivationState.InvalidCode, result.State);
    }

    [Fact]
    public async Task NothingSavedNeedsActivation()
    {
        var result = await Service().VerifyLocalAuthorizationAsync();
        Assert.Equal(ActivationState.NeedsActivation, result.State);
    }

    [Fact]
    public async Task GrantForAnotherDeviceIsInvalid()
    {
        // The grant's fingerprint hash differs from this machine's, so the local check fails
        // without asking the server.
        SaveGrant("other-machine");
        var result = await Service().VerifyLocalAuthorizationAsync();
        Assert.Equal(ActivationState.InvalidLocalAuthorization, result.State);
    }

    [Fact]
    public async Task GrantForThisDeviceIsRefusedByTheServer()
    {
        // The matching grant passes the local check and reaches the server, whose refusal comes
        // back as InvalidCode.
        SaveGrant("this-machine");
        var result = await Service().VerifyLocalAuthorizationAsync();
        Assert.Equal(ActivationState.InvalidCode, result.State);
        Assert.False(result.IsAuthorized);
    }

    [Fact]
    public async Task UnreachableServerIsNetworkError()
    {
        // This is the same code as the refused case; only the unreachable address changes the
        // state to NetworkError.
        var result = await Service(ClosedPort()).ActivateAsync(WellFormedCode);
        Assert.Equal(ActivationState.NetworkError, result.State);
        Assert.Empty(_storage.Values);
    }

    [Fact]
    public async Task PurchaseOrderStaysUnpaidAndRefusesWrongToken()
    {
        var purchase = new HttpsPurchaseService(server.BaseAddress, _device);
        var order = await purchase.CreateOrderAsync();
        // The server builds the payment URL from the request's scheme and host, so it starts with
        // the fixture's base address.
        Assert.StartsWith(server.BaseAddress.ToString(), order.PaymentPageUrl);

        var status = await purchase.GetOrderStatusAsync(order.OrderNumber, order.OrderToken);
        Assert.Equal(PurchaseOrderStates.PendingPayment, status.Status);
        Assert.Null(status.ActivationCode);
        Assert.Null(status.PaidAtUtc);

        // EnsureSuccessStatusCode throws HttpRequestException carrying the status code. A wrong
        // token gets 404, the same as an unknown order.
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => purchase.GetOrderStatusAsync(order.OrderNumber, "wrong"));
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
    }

    [Fact]
    public async Task ActivationPageShowsRefusalsAndUnpaidOrder()
    {
        var authorized = false;
        // Steps: loading with empty storage shows the prompt, the typed code is refused, payment
        // checking is disabled before buying, buying shows an order number starting with STUB, and
        // the check finds no activation code. Because of that, ActivateAsync never runs and the
        // callback never fires.
        var page = new ActivationPageViewModel(Service(), new HttpsPurchaseService(server.BaseAddress, _device), () => authorized = true);

        await page.LoadAsync();
        Assert.Contains("尚未激活", page.StatusMessage);

        page.ActivationCode = WellFormedCode;
        await Commands.RunAsync(page.ActivateCommand);
        // This exact text is the refusal message from the activation service, shown unchanged by
        // the page.
        Assert.Equal("激活码无效，请检查后重试。", page.StatusMessage);

        Assert.False(page.CheckPaymentCommand.CanExecute(null));
        await Commands.RunAsync(page.BuyCommand);
        Assert.Contains("订单号：STUB", page.StatusMessage);
        await Commands.RunAsync(page.CheckPaymentCommand);
        Assert.Equal("订单尚未付款。", page.StatusMessage);
        Assert.False(authorized);
    }
}
