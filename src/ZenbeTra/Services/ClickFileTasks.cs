/*
 * Sorts the loose top-level files of a chosen folder into category subfolders by extension, and
 * creates starter CSV tables in a workspace. PlanOrganization only reads the disk and returns
 * proposed moves, each recording the file's size and last write time. ExecuteOrganization takes
 * that plan later, re-checks every proposal against the disk before moving anything, then moves
 * files one by one and tries to move them back in reverse order if a move fails. TableTemplate,
 * PlanTablePath and CreateTable are used in that order to pick a header row, find a free name and
 * write the file without overwriting.
 */
using System.IO;

namespace ZenbeTra.Services;

public static class ClickFileTasks
{
    public static FolderOrganizationPlan PlanOrganization(string folder)
    {
        // The full path without a trailing separator is stored in the plan, and every source and
        // destination is built from it.
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        RequirePlainDirectory(folder);
        var moves = new List<FileMoveProposal>();
        foreach (var source in Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly))
        {
            var info = new FileInfo(source);
            // Hidden, system and link files are skipped, so they are never proposed for moving.
            if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
            // Extensions are lowercased first, so "PHOTO.JPG" maps like "photo.jpg"; an unlisted
            // or missing extension yields null and the file stays put.
            var category = Path.GetExtension(source).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" => "图片",
                ".doc" or ".docx" or ".txt" or ".md" or ".ppt" or ".pptx" or ".pdf" => "文档",
                ".xls" or ".xlsx" or ".csv" => "表格",
                ".mp4" or ".mov" or ".avi" or ".mkv" => "视频",
                ".mp3" or ".wav" or ".m4a" or ".flac" => "音频",
                ".zip" or ".rar" or ".7z" => "压缩包",
                _ => null
            };
            if (category is null) continue;
            var targetFolder = Path.Combine(folder, category);
            // A file bearing the category's name blocks that category. An existing folder of that
            // name is reused, but it must be a plain directory, or the whole planning throws.
            if (File.Exists(targetFolder)) continue;
            if (Directory.Exists(targetFolder)) RequirePlainDirectory(targetFolder);
            var destination = Path.Combine(targetFolder, info.Name);
            // An existing item at the destination drops the file from the plan rather than being
            // overwritten. Size and UTC write time are captured so ExecuteOrganization can detect
            // later edits.
            if (!File.Exists(destination) && !Directory.Exists(destination)) moves.Add(new(source, destination, info.Length, info.LastWriteTimeUtc));
        }
        return new(folder, moves);
    }

    public static void ExecuteOrganization(FolderOrganizationPlan plan)
    {
        // The first pass only validates, so one stale or relocated entry aborts before any file is
        // touched.
        RequirePlainDirectory(plan.Folder);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(plan.Folder));
        foreach (var item in plan.Moves)
        {
            RequirePlainDirectory(Path.GetDirectoryName(item.Source)!);
            var source = Path.GetFullPath(item.Source);
            var destination = Path.GetFullPath(item.Destination);
            // The source must sit directly in the root and the destination exactly one folder
            // below it, with the same name, ignoring case. For example, root C:\A with C:\A\x.png
            // to C:\A\图片\x.png passes, while C:\A\B\C\x.png fails.
            if (!string.Equals(Path.GetDirectoryName(source), root, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetDirectoryName(Path.GetDirectoryName(destination)!), root, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(source), Path.GetFileName(destination), StringComparison.OrdinalIgnoreCase))
                throw new ClickFileTaskException("文件位置发生变化，请重新选择文件夹。");
            var current = new FileInfo(item.Source);
            // A change in existence, link status, length or write time, or anything now at the
            // destination, marks the plan stale.
            if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0
                || current.Length != item.Length || current.LastWriteTimeUtc != item.ModifiedUtc
                || File.Exists(item.Destination) || Directory.Exists(item.Destination))
                throw new ClickFileTaskException("文件刚刚发生变化，请重新查看整理清单。");
            var directory = Path.GetDirectoryName(item.Destination)!;
            if (Directory.Exists(directory))
                RequirePlainDirectory(directory);
        }

        // Only successful moves are recorded, so the rollback undoes exactly what was done.
        var completed = new List<FileMoveProposal>();
        try
        {
            foreach (var item in plan.Moves)
            {
                var directory = Path.GetDirectoryName(item.Destination)!;
                // CreateDirectory also succeeds on an existing folder, so the result is re-checked
                // for links before moving into it.
                Directory.CreateDirectory(directory);
                RequirePlainDirectory(directory);
                // Passing overwrite false makes the move fail instead of replacing a file that
                // appeared after validation.
                File.Move(item.Source, item.Destination, false);
                completed.Add(item);
            }
        }
        catch
        {
            var rolledBack = true;
            // Moves are undone newest first. A failed move-back is noted but does not stop the
            // rest, and it selects the partial-completion message; created category folders are
            // left in place.
            foreach (var item in completed.AsEnumerable().Reverse())
            {
                try { File.Move(item.Destination, item.Source, false); }
                catch { rolledBack = false; }
            }
            throw new ClickFileTaskException(rolledBack
                ? "这次整理没有完成，已经移动的文件已放回原处。请关闭正在使用这些文件的软件后重试。"
                : "这次整理没有全部完成，部分文件已移到分类文件夹。请查看原文件夹和分类文件夹；没有执行删除。");
        }
    }

    /// <summary>
    /// Maps a fixed kind key to a suggested file name and a CRLF-terminated CSV header row; any
    /// other key throws ArgumentException.
    /// </summary>
    public static (string FileName, string Content) TableTemplate(string kind) => kind switch
    {
        "expenses" => ("日常记账表.csv", "日期,类别,用途,金额,备注\r\n"),
        "schedule" => ("工作计划表.csv", "任务,计划日期,完成状态,备注\r\n"),
        "inventory" => ("物品清单.csv", "物品,分类,数量,存放位置,备注\r\n"),
        _ => throw new ArgumentException("请选择一种表格。")
    };

    /// <summary>
    /// Tries the plain name, then numbered variants before the extension: "a.csv", then "a（1）.csv",
    /// "a（2）.csv". Once indices 0 through 999 are all taken it throws IOException.
    /// </summary>
    public static string PlanTablePath(string workspace, string name)
    {
        RequirePlainDirectory(workspace);
        for (var index = 0; index < 1000; index++)
        {
            var candidate = Path.Combine(workspace, index == 0 ? name : Path.GetFileNameWithoutExtension(name) + "（" + index + "）" + Path.GetExtension(name));
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        throw new IOException("相同表格太多，请先整理工作文件夹。");
    }

    public static void CreateTable(string path, string content)
    {
        RequirePlainDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws if the path exists, so a file that appeared after PlanTablePath is
        // never overwritten.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // UTF8Encoding(true) writes a byte order mark before the content.
        using var writer = new StreamWriter(output, new System.Text.UTF8Encoding(true)); writer.Write(content);
    }

    /// <summary>
    /// Walks from the folder up through every ancestor to the volume root, rejecting any existing
    /// level that is a reparse point. Missing levels are skipped, and only afterwards must the
    /// folder itself exist.
    /// </summary>
    private static void RequirePlainDirectory(string folder)
    {
        for (var path = Path.GetFullPath(folder); path is not null; path = Path.GetDirectoryName(path))
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new ClickFileTaskException("这个文件夹指向其他位置，请选择普通文件夹。");
        if (!Directory.Exists(folder)) throw new ClickFileTaskException("文件夹不存在，请重新选择。");
    }
}
