/*
 * Request body carrying only a replacement net amount, in whole fen.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminSetNetAmountRequest(int NetAmountFen);
