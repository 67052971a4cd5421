namespace ZenbeTra.Services;

public sealed record ActivationApiResult(ActivationApiState State);
