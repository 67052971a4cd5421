/*
 * Order-creation records: the reply returns number, token, payment URL, recovery credential and
 * UTC expiry.
 */
namespace ZenbeTra.ActivationCore;

public sealed record CreatePurchaseOrderResponse(string OrderNumber, string OrderToken, string PaymentPageUrl, string RecoveryCredential, DateTimeOffset ExpiresAtUtc);

public sealed record AlipayCreateOrderRequest(string ProductId);
