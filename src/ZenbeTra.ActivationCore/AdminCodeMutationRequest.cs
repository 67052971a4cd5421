/*
 * Carries a single activation code string as input for a mutation.
 */
namespace ZenbeTra.ActivationCore;

public sealed record AdminCodeMutationRequest(
    string ActivationCode);
