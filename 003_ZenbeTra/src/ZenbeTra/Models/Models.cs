using System.Security.Principal;
using System.Windows;
using System.Windows.Media;

namespace ZenbeTra.Models;

public sealed class CheckResult
{
    public required string Name { get; init; }
    public required bool IsReady { get; init; }
    public string Detail { get; init; } = "";
    public string DisplayStatus => IsReady ? "✅ 可以使用" : "❌ 需要处理";
    public Brush StatusBrush => IsReady ? Brushes.ForestGreen : Brushes.IndianRed;
}
