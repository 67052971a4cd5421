/*
 * Checks a configuration file path over a given time window, asynchronously.
 */
namespace ZenbeTra.Services;

public interface IConfigurationStabilityChecker
{
    Task<ConfigurationStabilityStatus> CheckAsync(string configPath, TimeSpan window, CancellationToken cancellationToken = default);
}
