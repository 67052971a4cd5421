/*
 * Immutable record flattening one order's payment, activation, device, refund and buyer fields;
 * money is whole fen, and net amount and some times may be null.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminOrderItem(
    string OrderNumber,
    string TradeNo,
    string ProductName,
    int AmountFen,
    int? NetAmountFen,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? PaidAtUtc,
    string PaymentStatus,
    string ActivationCode,
    string ActivationStatus,
    DateTimeOffset? FirstActivatedAtUtc,
    string DeviceSummary,
    string Source,
    string RefundStatus,
    string BuyerIdentity);
