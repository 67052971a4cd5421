/*
 * Asks asynchronously whether an update is available, as a yes-or-no answer.
 */
namespace ZenbeTra.Services;

public interface IUpdateService
{
    Task<bool> IsUpdateAvailableAsync(CancellationToken cancellationToken = default);
}
