/*
 * Update check that always reports no update is available.
 */
namespace ZenbeTra.Services;

public sealed class MockUpdateService : IUpdateService
{
    public Task<bool> IsUpdateAvailableAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
}
