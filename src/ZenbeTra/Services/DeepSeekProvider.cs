/*
 * Supplies the display name and the three fixed web pages (console, top-up and API keys) for
 * DeepSeek that the model-provider interface exposes.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;

namespace ZenbeTra.Services;

public sealed class DeepSeekProvider : IModelProvider
{
    public string DisplayName => "DeepSeek";
    public string OfficialWebsite => "https://platform.deepseek.com/";
    public string BalanceWebsite => "https://platform.deepseek.com/top_up";
    public string ApiKeyWebsite => "https://platform.deepseek.com/api_keys";
}
