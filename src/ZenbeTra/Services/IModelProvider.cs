/*
 * Names a model provider and its official, balance and API-key pages.
 */
namespace ZenbeTra.Services;

public interface IModelProvider
{
    string DisplayName { get; }
    string OfficialWebsite { get; }
    string BalanceWebsite { get; }
    string ApiKeyWebsite { get; }
}
