/*
 * Fixes the activation server address once: a non-empty environment override wins, otherwise the
 * built-in default is used.
 */
using System;

namespace ZenbeTra.Services;

public static class ActivationServerEndpoint
{
    public static readonly Uri BaseAddress = new(Environment.GetEnvironmentVariable("CYDEVIK_ACTIVATION_SERVER") is { Length: > 0 } server ? server : "https://activate.cydevik.example/");
}
