using System;

namespace ZenbeTra.Services;

public static class ActivationServerEndpoint
{
    public static readonly Uri BaseAddress = new("https://activate.cydevik.example/");
}
