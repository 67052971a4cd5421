/*
 * Client for the purchase endpoints of the activation server. Creating an order posts this
 * device's fingerprint hash and a fixed "2.3" value as JSON to purchase/orders. A status lookup
 * sends GET purchase/orders/{number} with the order token as a bearer credential. Both throw
 * HttpRequestException on a non-success status and InvalidDataException when the JSON body
 * deserializes to null.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using ZenbeTra.ActivationCore;

namespace ZenbeTra.Services;

public sealed class HttpsPurchaseService : IPurchaseService
{
    private readonly HttpClient _httpClient;
    private readonly IDeviceFingerprintProvider _deviceFingerprintProvider;

    public HttpsPurchaseService(Uri? baseAddress = null, IDeviceFingerprintProvider? deviceFingerprintProvider = null)
    {
        baseAddress ??= ActivationServerEndpoint.BaseAddress;
        if (baseAddress.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("购买服务器必须使用 HTTPS。", nameof(baseAddress));
        }

        // Each call is limited to 15 seconds by this client's timeout.
        _httpClient = new HttpClient
        {
            BaseAddress = baseAddress,
            Timeout = TimeSpan.FromSeconds(15)
        };
        _deviceFingerprintProvider = deviceFingerprintProvider ?? new WindowsDeviceFingerprintProvider();
    }

    public async Task<CreatePurchaseOrderResponse> CreateOrderAsync(CancellationToken cancellationToken = default)
    {
        var request = new CreatePurchaseOrderRequest(_deviceFingerprintProvider.GetFingerprintHash(), "2.3");
        using var response = await _httpClient.PostAsJsonAsync("purchase/orders", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CreatePurchaseOrderResponse>(cancellationToken)
               ?? throw new InvalidDataException("购买服务器返回了无效内容。");
    }

    public async Task<PurchaseOrderStatusResponse> GetOrderStatusAsync(string orderNumber, string orderToken, CancellationToken cancellationToken = default)
    {
        // EscapeDataString keeps an order number that contains "/" or "?" inside one path segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, "purchase/orders/" + Uri.EscapeDataString(orderNumber));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", orderToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<PurchaseOrderStatusResponse>(cancellationToken)
               ?? throw new InvalidDataException("购买服务器返回了无效内容。");
    }
}
