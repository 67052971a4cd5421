/*
 * Screens an outgoing message and swaps it for a fixed Chinese fallback when it looks technical or
 * contains a secret.
 */
using System.Text.RegularExpressions;

namespace ZenbeTra.Services;

public static class ChineseAiPresentation
{
    public static string AgentMessage(string text)
    {
        // Matching ignores case, so "node" or "get-item" also trigger. Any hit, such as a code
        // fence, a cmdlet-shaped word or "sk-" followed by eight or more key characters, replaces
        // the whole message.
        var forbidden = Regex.IsMatch(
            text,
            @"```|Would you like|Yes, proceed|Trust this folder|Update available|\b(PowerShell|cmd\.exe|npm|Node|Git|PATH|CLI|Exception|StackTrace)\b|\b(Get|Set|Remove|Move|Copy|Invoke|Start)-[A-Za-z]+|sk-[A-Za-z0-9_-]{8,}",
            RegexOptions.IgnoreCase);
        return forbidden
            ? "这一步暂时无法用清楚的说明完成。请告诉我你希望得到的结果，我会尝试更简单的做法。"
            : text;
    }
}
