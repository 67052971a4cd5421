/*
 * Declares the data shapes returned by the purchase flow: a purchase-page status that carries its
 * payment options, an order-status summary, and the string constants for order states.
 */
namespace ZenbeTra.ActivationCore;

/// <summary>
/// Only Provider, DisplayName and Enabled are required, so callers must handle a missing QR code
/// image URL or reason.
/// </summary>
public sealed record PaymentOptionResponse(
    string Provider,
    string DisplayName,
    bool Enabled,
    string? QrCodeImageUrl,
    string? Reason);

public sealed record PurchasePageStatusResponse(
    string OrderNumber,
    string Status,
    int AmountFen,
    DateTimeOffset ExpiresAtUtc,
    DateTimeOffset? PaidAtUtc,
    string? ActivationCode,
    string? RecoveryCredential,
    IReadOnlyList<PaymentOptionResponse> PaymentOptions);

/// <summary>
/// The Status fields on both status records are plain strings, so nothing in the type system limits
/// them to these values.
/// </summary>
public static class PurchaseOrderStates
{
    public const string PendingPayment = "pending_payment";
    public const string Paid = "paid";
    public const string Issued = "issued";
    public const string Activated = "activated";
    public const string Closed = "closed";
    public const string Refunded = "refunded";
}

/// <summary>
/// PaidAtUtc, IssuedAtUtc and ActivationCode are nullable.
/// </summary>
public sealed record PurchaseOrderStatusResponse(
    string OrderNumber,
    string Status,
    string ProductName,
    int AmountFen,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? PaidAtUtc,
    DateTimeOffset? IssuedAtUtc,
    string? ActivationCode,
    bool TokenConsumed,
    string Message);
