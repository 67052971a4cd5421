// 替身（stand-in）：代替 Codex 背后的模型服务器（OpenAI / DeepSeek 的 Responses API）。
// 回答由请求算出：用户最新一句是“写入 <路径>：<内容>”时调用 cydevik_files 写入工作区；
// 输入里带着工具结果时回一条引用该结果的消息；其他情况原样回显用户的话。
using System.Text.Json;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/responses", async (HttpContext http) =>
{
    using var request = await JsonDocument.ParseAsync(http.Request.Body);
    var input = request.RootElement.GetProperty("input").EnumerateArray().ToList();
    var responseId = "resp_" + Guid.NewGuid().ToString("N");
    object item;
    if (input.Count > 0 && Type(input[^1]) == "function_call_output")
    {
        var output = input[^1].GetProperty("output");
        item = Message("工具结果：" + (output.ValueKind == JsonValueKind.String ? output.GetString() : output.GetRawText()));
    }
    else
    {
        var text = input.Where(i => Type(i) == "message" && i.GetProperty("role").GetString() == "user")
            .SelectMany(i => i.GetProperty("content").EnumerateArray())
            .LastOrDefault(c => Type(c) == "input_text") is { ValueKind: JsonValueKind.Object } content
            ? content.GetProperty("text").GetString() ?? "" : "";
        var write = Regex.Match(text, @"^写入\s*(?<path>[^：]+)：(?<content>.*)$", RegexOptions.Singleline);
        item = write.Success
            ? new
            {
                type = "function_call",
                id = "fc_" + Guid.NewGuid().ToString("N"),
                call_id = "call_" + Guid.NewGuid().ToString("N"),
                name = "cydevik_files",
                arguments = JsonSerializer.Serialize(new
                {
                    area = "workspace",
                    operations = new[] { new { operation = "write", path = write.Groups["path"].Value.Trim(), content = write.Groups["content"].Value } }
                })
            }
            : Message(text);
    }

    // The reply is always an event stream, whatever stream flag the request sets, whereas the
    // Responses API returns one JSON body when streaming is off.
    http.Response.ContentType = "text/event-stream";
    // Only three events are sent and token usage is fixed at zero, while the real API also sends
    // added and delta events and reports actual counts.
    foreach (var (name, data) in new (string, object)[]
    {
        ("response.created", new { type = "response.created", response = new { id = responseId } }),
        ("response.output_item.done", new { type = "response.output_item.done", output_index = 0, item }),
        ("response.completed", new { type = "response.completed", response = new { id = responseId, usage = new { input_tokens = 0, output_tokens = 0, total_tokens = 0 } } })
    })
    {
        await http.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n");
    }
});

app.Run();

static string? Type(JsonElement element) => element.TryGetProperty("type", out var type) ? type.GetString() : null;

static object Message(string text) => new
{
    type = "message",
    role = "assistant",
    id = "msg_" + Guid.NewGuid().ToString("N"),
    content = new[] { new { type = "output_text", text } }
};
