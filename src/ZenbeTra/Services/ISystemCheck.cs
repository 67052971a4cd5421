/*
 * Runs system checks, keeps the last snapshot (which may be null), and probes Codex separately.
 */
using ZenbeTra.Models;

namespace ZenbeTra.Services;

public interface ISystemCheck
{
    SystemCheckSnapshot? LastSnapshot { get; }
    Task<SystemCheckSnapshot> RunAsync(CancellationToken cancellationToken = default);
    Task<CodexInstallationInfo> ProbeCodexAsync(CancellationToken cancellationToken = default);
}
