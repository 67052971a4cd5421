// 替身（stand-in）：代替 ActivationServerEndpoint 背后的授权与购买服务器。
// 激活和验证一律拒绝；订单只保存在内存里并始终停留在待付款，不收款，也从不发放激活码。
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ZenbeTra.ActivationCore;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var orders = new ConcurrentDictionary<string, PendingOrder>();

app.MapPost("/activate", (ActivateRequest _) => new ActivationApiResponse(false, "invalid_activation_code"));
app.MapPost("/verify", (VerifyRequest _) => new ActivationApiResponse(false, "invalid_activation_code"));

app.MapPost("/purchase/orders", (CreatePurchaseOrderRequest request, HttpRequest http) =>
{
    if (!DeviceFingerprint.IsDigest(request.DeviceFingerprint))
    {
        return Results.BadRequest();
    }
    var orderNumber = "STUB" + RandomNumberGenerator.GetHexString(12);
    var order = new PendingOrder(RandomNumberGenerator.GetHexString(32), DateTimeOffset.UtcNow);
    orders[orderNumber] = order;
    return Results.Ok(new CreatePurchaseOrderResponse(
        orderNumber,
        order.Token,
        $"{http.Scheme}://{http.Host}/purchase/pay/{orderNumber}",
        RandomNumberGenerator.GetHexString(16),
        order.CreatedAtUtc.AddMinutes(30)));
});

app.MapGet("/purchase/orders/{orderNumber}", (string orderNumber, HttpRequest http) =>
    orders.TryGetValue(orderNumber, out var order) && http.Headers.Authorization == "Bearer " + order.Token
        ? Results.Ok(new PurchaseOrderStatusResponse(
            orderNumber,
            PurchaseOrderStates.PendingPayment,
            SalesProduct.Name,
            SalesProduct.PriceFen,
            order.CreatedAtUtc,
            null,
            null,
            null,
            false,
            "订单尚未付款。"))
        : Results.NotFound());

app.MapGet("/purchase/pay/{orderNumber}", (string orderNumber) =>
    Results.Text($"订单 {orderNumber}：这是授权服务器的替身，不收取任何款项，订单不会变为已付款。", "text/plain; charset=utf-8"));

app.Run();

internal sealed record PendingOrder(string Token, DateTimeOffset CreatedAtUtc);
