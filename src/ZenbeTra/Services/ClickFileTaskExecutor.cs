/*
 * Holds the data for a folder-organization plan: single file moves carrying size and modification
 * time, the plan that lists them, and an IOException subtype that carries a message only.
 */
using System.IO;
using System.Security.Cryptography;

namespace ZenbeTra.Services;

public sealed record FileMoveProposal(
    string Source,
    string Destination,
    long Length,
    DateTime ModifiedUtc);

public sealed class ClickFileTaskException : IOException
{
    public ClickFileTaskException(string message) : base(message) { }
}

public sealed record FolderOrganizationPlan(
    string Folder,
    IReadOnlyList<FileMoveProposal> Moves)
{
    /// <summary>
    /// Shows each move as the source file name and its destination relative to Folder. For example,
    /// Folder C:\d with destination C:\d\Images\a.png prints "a.png → Images\a.png".
    /// </summary>
    public string Describe()
    {
        return $"准备整理这个文件夹：\n{Folder}\n\n将按文件类型移动 {Moves.Count} 个文件：\n" +
               string.Join("\n", Moves.Select(move => Path.GetFileName(move.Source) + " → " +
                   Path.GetRelativePath(Folder, move.Destination))) +
               "\n\n不会删除文件，也不会覆盖同名文件。";
    }
}
