/*
 * Reads a chosen .docx, .txt, .md or .csv file into plain text, rejecting links, missing files,
 * other extensions, oversized input and text that is empty or whitespace. For .docx it opens the
 * zip archive and joins the paragraphs of word/document.xml with newlines. For the text formats it
 * honours a UTF-16 byte order mark, otherwise it decodes strict UTF-8 and falls back to code page
 * 936.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ZenbeTra.Services;

public static class ClickMaterialReader
{
    public static async Task<string> ReadAsync(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new ClickFileTaskException("资料文件没有找到，请重新选择。");
        string content;
        if (info.Extension.Equals(".docx", StringComparison.OrdinalIgnoreCase))
        {
            // Caps apply at three levels: 20,000,000 bytes for the archive, 2,000,000 for the
            // uncompressed entry and the XML character count, and 50,000 characters for the final
            // text.
            if (info.Length > 20000000) throw new ClickFileTaskException("这份资料比较大，请选择一份较短的资料。");
            using (var archive = ZipFile.OpenRead(path))
            {
                var entry = archive.GetEntry("word/document.xml"); if (entry is null || entry.Length > 2000000) throw new ClickFileTaskException("暂时无法读取这份资料，请选择另一份资料。");
                // DTDs are prohibited and no resolver is set, so the XML cannot pull in external
                // entities.
                using var raw = entry.Open(); using var reader = XmlReader.Create(raw, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2000000 });
                var document = XDocument.Load(reader); XNamespace word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                // Each w:p element becomes one line of its w:t texts concatenated; tabs, breaks
                // and other markup contribute nothing.
                content = string.Join("\n", document.Descendants(word + "p").Select(paragraph => string.Concat(paragraph.Descendants(word + "t").Select(text => text.Value))));
            }
        }
        else if (info.Extension.ToLowerInvariant() is ".txt" or ".md" or ".csv")
        {
            if (info.Length > 200000) throw new ClickFileTaskException("这份资料比较长，请选择一份较短的资料。");
            var bytes = await File.ReadAllBytesAsync(path);
            // With a UTF-16 BOM, ReadAllTextAsync detects the encoding itself. Otherwise the
            // throwing UTF-8 decoder sends any invalid sequence to the code page 936 fallback, and
            // a leading UTF-8 BOM is trimmed.
            if (bytes.Length >= 2 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF))) content = await File.ReadAllTextAsync(path);
            else try { content = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
                catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); content = Encoding.GetEncoding(936).GetString(bytes); }
        }
        else throw new ClickFileTaskException("暂时不支持这份资料，请选择普通文档或文字资料。");
        if (string.IsNullOrWhiteSpace(content)) throw new ClickFileTaskException("这份资料里没有读到文字，请选择另一份资料。");
        if (content.Length > 50000) throw new ClickFileTaskException("这份资料比较长，请选择一份较短的资料。");
        return content;
    }
}
