/*
 * Declares the records that describe an acceptance run's outcome: marker-file checks (size,
 * SHA-256, BOM, line endings), test-folder cleanup, CLI-argument checks and an aggregate result.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace ZenbeTra.Services;

public enum MarkerLineEnding
{
    None,
    Lf,
    CrLf,
    Mixed
}

/// <summary>
/// Exists and IsValid are kept separate, so a missing marker and a present but rejected one can be
/// told apart.
/// </summary>
public sealed record MarkerValidationResult(
    bool Exists,
    bool IsValid,
    int ByteLength,
    string Sha256,
    bool HasUtf8Bom,
    MarkerLineEnding LineEnding,
    string FailureReason);

public sealed record TestDirectoryCleanupResult(bool Success, string Warning);

public sealed record CliArgumentValidationResult(bool IsValid, string FailureReason);

public sealed record OpenAiCodexAcceptanceResult(
    bool Passed,
    ProcessResult Process,
    string Provider,
    string Model,
    string ReasoningEffort,
    MarkerValidationResult Marker,
    string TestDirectoryPath,
    bool OutputLastMessageExists,
    TestDirectoryCleanupResult Cleanup,
    string SafeOutputSummary);
