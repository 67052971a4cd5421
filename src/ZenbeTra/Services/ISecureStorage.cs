/*
 * Saves, reads and deletes string values by key; a read can return null.
 */
namespace ZenbeTra.Services;

public interface ISecureStorage
{
    Task SaveAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
