/*
 * Returns a CodexActivityStatus from one synchronous inspection that takes no arguments.
 */
namespace ZenbeTra.Services;

public interface ICodexActivityDetector
{
    CodexActivityStatus Inspect();
}
