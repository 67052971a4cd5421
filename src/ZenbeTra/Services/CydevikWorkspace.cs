/*
 * Finds the user's Documents folder, creates a fixed-name workspace folder inside it and returns
 * that path. It throws IOException if Documents cannot be resolved or the workspace is a reparse
 * point.
 */
using System.IO;

namespace ZenbeTra.Services;

public static class CydevikWorkspace
{
    public static string EnsureDefault()
    {
        string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documentsPath))
        {
            throw new IOException("无法找到你的文档文件夹，请稍后重试。");
        }

        string path = Path.Combine(documentsPath, "麻球AI工作区");
        Directory.CreateDirectory(path);
        FileAttributes attributes = File.GetAttributes(path);
        // CreateDirectory does nothing if the folder already exists, so an existing link or
        // junction would pass silently without this attribute check.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("工作文件夹指向了其他位置，请联系麻球AI处理。");
        }

        return path;
    }
}
