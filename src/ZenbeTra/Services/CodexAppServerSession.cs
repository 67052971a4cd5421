/*
 * Runs a child process that exchanges line-delimited JSON-RPC over standard input and output, and
 * holds one conversation thread with it. InitializeAsync must complete before SendAsync, which
 * starts one turn at a time. A background reader routes each line as a reply to a pending request,
 * a notification, or a server request handled off the loop. File tool calls go to
 * ConfirmedFileOperations with the ConfirmFileChanges callback, file-change approvals are accepted
 * only after the user confirms a summary, and command approvals are always declined. EndTurn
 * resets the per-turn state when a turn completes, a send fails or the connection closes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ZenbeTra.Services;

public sealed class CodexAppServerSession : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Serializes writes so two JSON messages never interleave on standard input.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Maps outgoing request ids to the completion the reader fulfils when the matching reply
    /// arrives.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Items started in the current turn, keyed by item id, so a later file-change approval can
    /// find the changes it refers to.
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonElement> _items = new();
    /// <summary>
    /// Keyed by the raw JSON text of the request id. An entry is removed when the request is
    /// resolved, answered or the turn ends, and file handlers skip answering once theirs is gone.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _liveRequests = new();
    /// <summary>
    /// Never cleared, so a repeated server request id is ignored for the session's whole lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _seenRequests = new();
    private readonly CancellationTokenSource _lifetime = new();
    private readonly ConfirmedFileOperations _files;
    private long _nextId;
    private string? _threadId;
    private string? _turnId;
    /// <summary>
    /// 1 while a turn runs, 0 otherwise; swapped with Interlocked so only one SendAsync starts a
    /// turn.
    /// </summary>
    private int _busy;

    /// <summary>
    /// Starts the process and its stdout reader at once; stderr is read to the end and discarded.
    /// </summary>
    public CodexAppServerSession(ProcessStartInfo start, string workspace)
    {
        Workspace = workspace;
        _files = new(workspace);
        _process = Process.Start(start) ?? throw new IOException("暂时无法打开，请重试。");
        _ = ReadAsync();
        _ = _process.StandardError.ReadToEndAsync();
    }

    public string Workspace { get; }
    public int ProcessId => _process.Id;
    public event Action<string>? Message;
    public event Action<bool>? BusyChanged;
    public event Action? Failed;
    /// <summary>
    /// Receives a summary text and returns whether the user agreed; while it is null, every file
    /// tool call and file-change approval is refused.
    /// </summary>
    public Func<string, Task<bool>>? ConfirmFileChanges { get; set; }

    /// <summary>
    /// Sends initialize, the initialized notification, then thread/start with a read-only sandbox,
    /// user-reviewed approvals and one dynamic file tool. The returned thread id is what SendAsync
    /// requires.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await RequestAsync("initialize", new { clientInfo = new { name = "cydevik_ai", title = "麻球AI", version = "2.3" }, capabilities = new { experimentalApi = true } }, cancellationToken);
        await WriteAsync(new { method = "initialized", @params = new { } });
        var response = await RequestAsync("thread/start", new
        {
            cwd = Workspace,
            approvalPolicy = "untrusted",
            approvalsReviewer = "user",
            sandbox = "read-only",
            @dynamicTools = new object[] { ConfirmedFileOperations.ToolDefinition },
            developerInstructions = "用户不懂技术。始终用简洁中文解释结果；不要展示命令、代码块、英文权限确认或错误堆栈。不要要求用户自行执行命令。三个按钮只是快捷入口，用户可以提出其他需求并继续追问。当前默认工作区是麻球AI工作区。需要查看或操作文件时，必须使用cydevik_files，由产品显示实际路径、变动和中文确认后执行。写文件的content是最终文件内容，可创建网页、文档、表格等文字文件；不要用PowerShell、终端、脚本、apply_patch或其他工具替代这些操作。操作成功与否只依据工具实际结果；失败或取消不得自行重试、绕过确认或声称成功。不支持的程序安装或执行应简短解释能力限制，不让用户自行操作。"
        }, cancellationToken);
        _threadId = response.GetProperty("thread").GetProperty("id").GetString();
    }

    public async Task SendAsync(string message, CancellationToken cancellationToken = default)
    {
        if (_threadId is null) throw new InvalidOperationException("还没有准备好，请稍后重试。");
        // A message sent while a turn is running is silently dropped, not queued.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        BusyChanged?.Invoke(true);
        try
        {
            var response = await RequestAsync("turn/start", new { threadId = _threadId, input = new[] { new { type = "text", text = message, text_elements = Array.Empty<object>() } } }, cancellationToken);
            // The id is kept only if the turn is still busy, since EndTurn may have run while the
            // reply was awaited.
            if (Volatile.Read(ref _busy) == 1) _turnId = response.GetProperty("turn").GetProperty("id").GetString();
        }
        catch
        {
            // A failed start clears the busy state so the next message can be sent.
            EndTurn();
            throw;
        }
    }

    private async Task<JsonElement> RequestAsync(string method, object parameters, CancellationToken cancellationToken)
    {
        // The completion is registered under a fresh id before writing, so a fast reply is not
        // missed. It waits up to 90 seconds or until cancelled, and the id is always removed
        // afterwards.
        var id = Interlocked.Increment(ref _nextId);
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = completion;
        try
        {
            await WriteAsync(new { id, method, @params = parameters });
            return await completion.Task.WaitAsync(TimeSpan.FromSeconds(90), cancellationToken);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    private async Task WriteAsync(object value)
    {
        await _writeGate.WaitAsync(_lifetime.Token);
        try
        {
            await _process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(value));
            await _process.StandardInput.FlushAsync();
        }
        finally { _writeGate.Release(); }
    }

    private async Task ReadAsync()
    {
        try
        {
            while (await _process.StandardOutput.ReadLineAsync(_lifetime.Token) is { } line)
            {
                using var document = JsonDocument.Parse(line);
                // Cloned because the JsonDocument is disposed at the end of each iteration while
                // handlers keep using its elements.
                var root = document.RootElement.Clone();
                if (root.TryGetProperty("method", out var m))
                {
                    var method = m.GetString() ?? "";
                    if (root.TryGetProperty("id", out var rid))
                    {
                        // A message with both method and id is a server request: a duplicate id is
                        // skipped, otherwise it is marked live and handled without blocking the
                        // reader.
                        if (!_seenRequests.TryAdd(rid.GetRawText(), 0)) continue;
                        _liveRequests[rid.GetRawText()] = 0;
                        _ = HandleServerRequestSafelyAsync(rid.Clone(), method, root.GetProperty("params"));
                    }
                    else Notify(method, root.TryGetProperty("params", out var p) ? p : default);
                }
                else if (root.TryGetProperty("id", out var rid) && rid.TryGetInt64(out var id) && _pending.TryGetValue(id, out var completion))
                {
                    // Replies with an unknown, non-numeric or expired id are dropped; any error
                    // reply becomes a generic IOException.
                    if (root.TryGetProperty("error", out _)) completion.TrySetException(new IOException("暂时无法完成，请稍后重试。"));
                    else completion.TrySetResult(root.GetProperty("result").Clone());
                }
            }
        }
        catch (Exception) when (_lifetime.IsCancellationRequested) { }
        catch { }
        finally
        {
            // Once reading stops, whether by end of stream, disposal or a malformed line, no reply
            // can come. Every waiting request fails, the turn ends, and Failed is raised unless
            // disposing.
            foreach (var completion in _pending.Values) completion.TrySetException(new IOException("连接已关闭，请重新打开。"));
            EndTurn();
            if (!_lifetime.IsCancellationRequested) Failed?.Invoke();
        }
    }

    /// <summary>
    /// True only when the parameters name both the active thread and the active turn; before a turn
    /// id is known, or after EndTurn, everything counts as stale.
    /// </summary>
    private bool IsCurrent(JsonElement parameters) =>
        _threadId is not null && parameters.TryGetProperty("threadId", out var t) && t.GetString() == _threadId &&
        _turnId is not null && parameters.TryGetProperty("turnId", out var u) && u.GetString() == _turnId;

    private void Notify(string method, JsonElement parameters)
    {
        // Resolution, turn start and completion of the active turn are handled before the
        // current-turn check; everything later must belong to the current turn.
        if (method == "serverRequest/resolved" && parameters.TryGetProperty("requestId", out var rid))
        {
            _liveRequests.TryRemove(rid.GetRawText(), out _);
            return;
        }
        // The turn id may arrive here before SendAsync stores it from the turn/start reply.
        if (method == "turn/started" && parameters.TryGetProperty("threadId", out var t) && t.GetString() == _threadId)
            _turnId = parameters.GetProperty("turn").GetProperty("id").GetString();
        // Completion of the active turn reports an error if one is present, then clears all
        // per-turn state.
        if (method == "turn/completed" && parameters.TryGetProperty("threadId", out var done) && done.GetString() == _threadId &&
            parameters.GetProperty("turn").GetProperty("id").GetString() == _turnId)
        {
            var turn = parameters.GetProperty("turn");
            if (turn.TryGetProperty("error", out var turnError) && turnError.ValueKind != JsonValueKind.Null)
                Message?.Invoke("这次没有完成，请检查网络后再试一次。");
            EndTurn();
            return;
        }
        if (!IsCurrent(parameters)) return;
        if (method == "item/started")
        {
            var item = parameters.GetProperty("item");
            // Kept so a later file-change approval for this item can build its summary.
            _items[item.GetProperty("id").GetString()!] = item.Clone();
            return;
        }
        if (method == "item/completed")
        {
            var item = parameters.GetProperty("item");
            // Only finished agent messages reach the user, converted by
            // ChineseAiPresentation.AgentMessage; the item is then forgotten.
            if (item.GetProperty("type").GetString() == "agentMessage")
                Message?.Invoke(ChineseAiPresentation.AgentMessage(item.GetProperty("text").GetString() ?? ""));
            _items.TryRemove(item.GetProperty("id").GetString()!, out _);
            return;
        }
        if (method == "turn/completed")
        {
            var turn = parameters.GetProperty("turn");
            if (turn.TryGetProperty("error", out var turnError) && turnError.ValueKind != JsonValueKind.Null)
                Message?.Invoke("这次没有完成，请检查网络后再试一次。");
            EndTurn();
        }
        else if (method == "error")
            Message?.Invoke("这次没有完成，请稍后重试。");
    }

    /// <summary>
    /// Any exception raises Failed unless disposing, and the request always leaves the live set.
    /// </summary>
    private async Task HandleServerRequestSafelyAsync(JsonElement id, string method, JsonElement parameters)
    {
        try { await HandleServerRequestAsync(id, method, parameters); }
        catch
        {
            if (!_lifetime.IsCancellationRequested) Failed?.Invoke();
        }
        finally
        {
            _liveRequests.TryRemove(id.GetRawText(), out _);
        }
    }

    private async Task HandleServerRequestAsync(JsonElement id, string method, JsonElement parameters)
    {
        if (method == "item/tool/call")
        {
            // This default answer is used when the call is stale, names another tool or no confirm
            // callback is set.
            var result = new ConfirmedFileResult(false, "这次操作已结束，没有执行。");
            // The callback passed to ExecuteAsync reports whether the turn, session and request
            // are all still live.
            if (IsCurrent(parameters) && parameters.TryGetProperty("tool", out var tool) && tool.GetString() == "cydevik_files" && ConfirmFileChanges is not null)
                result = await _files.ExecuteAsync(parameters.GetProperty("arguments"), ConfirmFileChanges,
                    () => IsCurrent(parameters) && !_lifetime.IsCancellationRequested && _liveRequests.ContainsKey(id.GetRawText()), _lifetime.Token);
            // If the request was resolved or the turn ended meanwhile, no answer is written.
            if (!_liveRequests.ContainsKey(id.GetRawText())) return;
            await WriteAsync(new { id, result = new { success = result.Success, contentItems = new object[] { new { type = "inputText", text = result.Message } } } });
        }
        else if (method == "item/commandExecution/requestApproval")
        {
            if (IsCurrent(parameters)) Message?.Invoke("这一步暂时无法确认会影响哪些文件，已经停止。请换一种做法。");
            // Commands are always declined; the user is told only if the request is for the
            // current turn.
            await WriteAsync(new { id, result = new { decision = "decline" } });
        }
        else if (method == "item/fileChange/requestApproval")
        {
            var ok = false;
            // Acceptance needs the started item, a summary that passed every check in
            // BuildFileChangeSummary, no grantRoot, and user consent. The request must also still
            // be live after the dialog closes.
            if (IsCurrent(parameters) && parameters.TryGetProperty("itemId", out var itemId) && _items.TryGetValue(itemId.GetString()!, out var item))
            {
                var summary = BuildFileChangeSummary(item, Workspace);
                if (summary is not null && (!parameters.TryGetProperty("grantRoot", out var root) || root.ValueKind == JsonValueKind.Null) && ConfirmFileChanges is not null)
                    ok = await ConfirmFileChanges(summary) && IsCurrent(parameters) && !_lifetime.IsCancellationRequested && _liveRequests.ContainsKey(id.GetRawText());
            }
            if (!_liveRequests.ContainsKey(id.GetRawText())) return;
            if (!ok && IsCurrent(parameters)) Message?.Invoke("这次文件修改没有执行。");
            await WriteAsync(new { id, result = new { decision = ok ? "accept" : "decline" } });
        }
        else if (method == "item/permissions/requestApproval")
        {
            // Permission requests get an empty permission set scoped to the turn.
            await WriteAsync(new { id, result = new { permissions = new { }, scope = "turn" } });
        }
        else
        {
            if (IsCurrent(parameters)) Message?.Invoke("这一步暂时无法安全完成，已经停止。");
            // -32601 is the JSON-RPC method-not-found code.
            await WriteAsync(new { id, error = new { code = -32601, message = "Unsupported request" } });
        }
    }

    /// <summary>
    /// Returns confirmation text listing each change as an action and workspace-relative path, or
    /// null if any single change is unacceptable, so one bad entry refuses the whole request. A
    /// change is refused if it is a move, has an unknown type, or its path is not absolute, lies
    /// outside the workspace, passes through a link or contains control characters.
    /// </summary>
    public static string? BuildFileChangeSummary(JsonElement item, string workspace)
    {
        if (!item.TryGetProperty("type", out var type) || type.GetString() != "fileChange" ||
            !item.TryGetProperty("changes", out var changes) || changes.ValueKind != JsonValueKind.Array || changes.GetArrayLength() == 0)
            return null;
        var lines = new List<string>();
        // The trailing separator makes the prefix test match whole folder names. For example,
        // workspace C:\W accepts C:\W\a.txt but not C:\Work\a.txt or C:\W itself.
        var root = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var change in changes.EnumerateArray())
        {
            if (!change.TryGetProperty("path", out var pathValue)) return null;
            var raw = pathValue.GetString();
            if (raw is null || !Path.IsPathFullyQualified(raw)) return null;
            var path = Path.GetFullPath(raw);
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            // Checks the target and each parent inside the workspace. For C:\W\a\b.txt it checks
            // C:\W\a\b.txt and C:\W\a, stopping at C:\W, whose length is below the prefix.
            for (var next = path; next.Length >= root.Length; next = Path.GetDirectoryName(next) ?? "")
                if ((File.Exists(next) || Directory.Exists(next)) && (File.GetAttributes(next) & FileAttributes.ReparsePoint) != 0)
                    return null;
            var kind = change.GetProperty("kind");
            if (kind.TryGetProperty("move_path", out var move) && move.ValueKind != JsonValueKind.Null) return null;
            var action = kind.GetProperty("type").GetString() switch { "add" => "新建", "update" => "修改", "delete" => "永久删除", _ => null };
            if (action is null) return null;
            var relative = Path.GetRelativePath(workspace, path);
            // Control characters such as newlines are refused so a path cannot add extra lines to
            // the confirmation text.
            if (relative.Any(char.IsControl)) return null;
            lines.Add(action + "：" + relative);
        }
        return "AI准备调整工作区里的文件\n\n" + string.Join("\n", lines) + "\n\n只同意本次修改。永久删除不会放入回收站。";
    }

    /// <summary>
    /// Clearing the live requests makes in-flight file handlers skip their answers; busy is
    /// released last, then listeners are notified.
    /// </summary>
    private void EndTurn()
    {
        _turnId = null;
        _items.Clear();
        _liveRequests.Clear();
        Interlocked.Exchange(ref _busy, 0);
        BusyChanged?.Invoke(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first keeps the reader's shutdown from being reported as Failed.
        _lifetime.Cancel();
        try
        {
            _process.StandardInput.Close();
            // Kills the whole process tree if it is still running; InvalidOperationException from
            // a process that is already gone is ignored.
            if (!_process.HasExited) _process.Kill(true);
        }
        catch (InvalidOperationException) { }
        await Task.CompletedTask;
        _process.Dispose();
    }
}
