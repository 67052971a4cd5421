namespace ZenbeTra.Models;

/// <summary>DeepSeek 流程的输入快照。</summary>
/// <param name="ModelCatalogJson">模型目录 JSON。</param>
/// <param name="TokenCommand">Token 命令。</param>
/// <param name="TokenArguments">Token 命令参数。</param>
public sealed record DeepSeekConfigurationInputs(
    string ModelCatalogJson,
    string TokenCommand,
    IReadOnlyList<string> TokenArguments);

/// <summary>单层进度事件。</summary>
/// <param name="Step">流程层级。</param>
/// <param name="State">层级状态。</param>
/// <param name="Message">已脱敏的日志说明。</param>
public sealed record DeepSeekProgress(DeepSeekStep Step, StepState State, string Message);

/// <summary>剪贴板密钥读取结果。</summary>
/// <param name="IsValid">密钥是否满足格式要求。</param>
/// <param name="Key">校验通过后的规范化密钥；失败时为空。</param>
/// <param name="Message">已脱敏的结果说明。</param>
public sealed record ClipboardKeyResult(bool IsValid, string? Key, string Message);
