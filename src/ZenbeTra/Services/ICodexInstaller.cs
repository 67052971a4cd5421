/*
 * Installs Codex asynchronously, reporting InstallerProgress, and can be cancelled.
 */
using ZenbeTra.Models;

namespace ZenbeTra.Services;

public interface ICodexInstaller
{
    Task InstallAsync(IProgress<InstallerProgress> progress, CancellationToken cancellationToken = default);
}
