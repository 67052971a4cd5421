/*
 * Reads TOML text into a model that keeps every line, so anything not edited is written back
 * exactly as it was: top-level lines, then an ordered list of tables, each with its original
 * header text and its raw statement lines. Parse cuts the text into logical statements and sorts
 * each one into a table header, a key assignment, or a blank or comment line, and it throws
 * InvalidDataException on duplicates or unrecognised text. Lookups and edits match table names and
 * keys case-insensitively by rescanning the stored lines. Render joins everything using the
 * newline style and byte-order mark seen at parse time.
 */
using System.IO;

namespace ZenbeTra.Services;

internal sealed class TomlDocument
{
    /// <summary>
    /// Raw statements that come before the first table header, including blank and comment lines.
    /// </summary>
    private readonly List<string> _topLevel;
    private readonly List<TomlTable> _tables;
    /// <summary>
    /// Holds "\r\n" if the input contained any CRLF, otherwise "\n", and Render uses it between
    /// every line.
    /// </summary>
    private readonly string _newline;
    private readonly bool _hasUtf8Bom;

    /// <summary>
    /// Each access builds a new instance with its own lists, so edits to one empty document never
    /// reach another.
    /// </summary>
    public static TomlDocument Empty => new(new List<string>(), new List<TomlTable>(), "\n", false);

    private TomlDocument(
        List<string> topLevel,
        List<TomlTable> tables,
        string newline,
        bool hasUtf8Bom)
    {
        _topLevel = topLevel;
        _tables = tables;
        _newline = newline;
        _hasUtf8Bom = hasUtf8Bom;
    }

    public static TomlDocument Parse(string content)
    {
        // The byte-order mark is removed so it does not become part of the first statement, and
        // the flag lets Render put it back.
        var hasUtf8Bom = content.StartsWith('\uFEFF');
        if (hasUtf8Bom)
        {
            content = content[1..];
        }

        // A single CRLF anywhere in the input makes the whole rendered output use CRLF.
        var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var topLevel = new List<string>();
        var tables = new List<TomlTable>();
        TomlTable? current = null;
        // Scope key for the duplicate-key check. Each array-of-tables element gets the table count
        // appended, so the same key can appear once in every element: "[]srv" as the third table
        // becomes "[]srv\03".
        var currentOrdinal = "";
        // Names are compared ordinally here, but lookups ignore case, so [A] and [a] both parse
        // yet lookups treat them as one name.
        var tableNames = new HashSet<string>(StringComparer.Ordinal);
        var assignments = new HashSet<string>(StringComparer.Ordinal);

        // Line endings become "\n" before splitting, and a lone '\r' also counts as a line break.
        foreach (var logicalLine in LogicalStatements(content.Replace("\r\n", "\n").Replace('\r', '\n')))
        {
            if (TryGetTableName(logicalLine, out var name, out var header))
            {
                // Array-of-tables names (prefixed "[]") may repeat, but a plain table name seen
                // twice throws.
                if (!name.StartsWith("[]", StringComparison.Ordinal) && !tableNames.Add(name))
                {
                    throw new InvalidDataException($"重复 TOML table：[{name}]。");
                }

                current = new TomlTable(name, header, new List<string>());
                tables.Add(current);
                currentOrdinal = name.StartsWith("[]", StringComparison.Ordinal) ? $"{name}\0{tables.Count}" : name;
            }
            else
            {
                if (TryGetAssignment(logicalLine, out var key, out _))
                {
                    // Top-level keys use an empty scope, so "k" at the top and "k" under [x]
                    // produce different entries ("\0k" and "x\0k").
                    var scope = current is null ? "" : currentOrdinal;
                    if (!assignments.Add($"{scope}\0{key}"))
                    {
                        throw new InvalidDataException($"TOML 存在重复键：{key}。");
                    }
                }
                else if (!string.IsNullOrWhiteSpace(StripComment(logicalLine)))
                {
                    throw new InvalidDataException("配置中有无法识别的内容，原配置未修改。");
                }

                (current is null ? topLevel : current.Lines).Add(logicalLine);
            }
        }

        return new TomlDocument(topLevel, tables, newline, hasUtf8Bom);
    }

    /// <summary>
    /// Yields statements split at newlines, except inside strings or open brackets, so "a =
    /// [\n1,\n2\n]" comes out as one statement with its newlines kept. Throws on mismatched
    /// brackets, on a newline inside a single-line string, and on a string or bracket still open at
    /// the end.
    /// </summary>
    private static IEnumerable<string> LogicalStatements(string content)
    {
        var start = 0;
        var brackets = new Stack<char>();
        var quote = '\0';
        var multiline = false;
        var escaped = false;
        var comment = false;

        for (var index = 0; index < content.Length; index++)
        {
            var ch = content[index];
            // Inside a comment every character up to the newline is skipped, so quotes and
            // brackets there are not counted.
            if (comment && ch != '\n')
            {
                continue;
            }
            // The comment flag is cleared before the newline reaches the split check below, so a
            // comment line still ends its statement.
            if (ch == '\n')
            {
                comment = false;
            }

            if (quote != '\0')
            {
                if (ch == '\n' && !multiline)
                {
                    throw new InvalidDataException("配置中有未结束的字符串，原配置未修改。");
                }
                // Backslash escapes exist only in double-quoted strings. The flag stops the next
                // character from closing the string.
                if (quote == '"' && ch == '\\' && !escaped)
                {
                    escaped = true;
                    continue;
                }
                if (ch == quote && !escaped)
                {
                    if (!multiline)
                    {
                        quote = '\0';
                    }
                    else if (index + 2 < content.Length && content[index + 1] == quote && content[index + 2] == quote)
                    {
                        index += 2;
                        quote = '\0';
                        multiline = false;
                    }
                }
                escaped = false;
                continue;
            }

            if (ch is '"' or '\'')
            {
                quote = ch;
                // Three quote characters in a row open a multiline string, and the index skips the
                // other two so they are not read as a close.
                multiline = index + 2 < content.Length && content[index + 1] == quote && content[index + 2] == quote;
                if (multiline)
                {
                    index += 2;
                }
                continue;
            }
            if (ch == '#')
            {
                comment = true;
                continue;
            }
            // Header lines such as "[x]" open and close their bracket on the same line, so they
            // still split normally at depth zero.
            if (ch is '[' or '{')
            {
                brackets.Push(ch);
                continue;
            }
            if (ch is ']' or '}')
            {
                // A closing bracket must match the most recent opening one; "[}" or a stray "]"
                // throws.
                if (brackets.Count == 0 || brackets.Pop() != (ch == ']' ? '[' : '{'))
                {
                    throw new InvalidDataException("配置中的括号不完整，原配置未修改。");
                }
                continue;
            }
            if (ch == '\n' && brackets.Count == 0)
            {
                yield return content[start..index];
                start = index + 1;
            }
        }

        // The final segment is always yielded, so input ending in a newline adds an empty
        // statement; Parse keeps it as a blank line and Render trims it.
        if (quote != '\0' || brackets.Count > 0)
        {
            throw new InvalidDataException("配置内容不完整，原配置未修改。");
        }
        yield return content[start..];
    }

    /// <summary>
    /// Copies the list of top-level lines and each table's list of lines, so edits to the clone do
    /// not change this document.
    /// </summary>
    public TomlDocument Clone() => new(
        [.. _topLevel],
        _tables.Select(table => new TomlTable(table.Name, table.Header, [.. table.Lines])).ToList(),
        _newline,
        _hasUtf8Bom);

    public bool HasTable(string name) => _tables.Any(table => table.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches the table itself and its dotted subtables: prefix "a" matches "a" and "a.b" but not
    /// "ab". It returns copies, so editing the returned lines does not change the document.
    /// </summary>
    public IEnumerable<TomlTable> GetTables(string prefix) =>
        _tables
            .Where(table => table.Name.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                            table.Name.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase))
            .Select(table => new TomlTable(table.Name, table.Header, [.. table.Lines]));

    public void RemoveTables(string prefix) =>
        _tables.RemoveAll(table =>
            table.Name.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
            table.Name.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase));

    public string? GetTopLevelString(string key)
    {
        if (!TryGetTopLevelRawValue(key, out var raw))
        {
            return null;
        }
        return Unquote(raw);
    }

    /// <summary>
    /// The first matching top-level assignment wins. The value is the raw text after '=', with the
    /// comment removed and whitespace trimmed, so it may still carry quotes or brackets.
    /// </summary>
    public bool TryGetTopLevelRawValue(string key, out string value)
    {
        foreach (var line in _topLevel)
        {
            if (TryGetAssignment(line, out var current, out value) &&
                current.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        value = "";
        return false;
    }

    /// <summary>
    /// Only the first table whose name matches is searched.
    /// </summary>
    public string? GetTableString(string tableName, string key)
    {
        var table = _tables.FirstOrDefault(item => item.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        if (table is null) return null;
        foreach (var line in table.Lines)
        {
            if (TryGetAssignment(line, out var current, out var value) &&
                current.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return Unquote(value);
            }
        }
        return null;
    }

    /// <summary>
    /// Returns an empty list when the table or key is missing, and throws through ParseStringArray
    /// when the value is not a bracketed array.
    /// </summary>
    public IReadOnlyList<string> GetTableStringArray(string tableName, string key)
    {
        var table = _tables.FirstOrDefault(item => item.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        if (table is null) return Array.Empty<string>();
        foreach (var line in table.Lines)
        {
            if (TryGetAssignment(line, out var current, out var value) &&
                current.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return ParseStringArray(value);
            }
        }
        return Array.Empty<string>();
    }

    public void RemoveTopLevel(IEnumerable<string> keys)
    {
        var targets = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walks backwards so that RemoveAt does not shift indices that have not been visited yet.
        for (var index = _topLevel.Count - 1; index >= 0; index--)
        {
            if (TryGetAssignment(_topLevel[index], out var key, out _) &&
                targets.Contains(key))
            {
                _topLevel.RemoveAt(index);
            }
        }
    }

    public void RemoveAssignmentsFromTables(string tableName, IEnumerable<string> keys)
    {
        var targets = keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Every table with this name is edited, which covers each element when an array-of-tables
        // name such as "[]x" is passed.
        foreach (var table in _tables.Where(item => item.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
        {
            table.Lines.RemoveAll(line =>
                TryGetAssignment(line, out var key, out _) &&
                targets.Contains(key));
        }
    }

    /// <summary>
    /// The value is raw TOML text written as given, so string values must already be quoted. The
    /// line moves to the end of the top-level section, and any comment on the old line is lost.
    /// </summary>
    public void SetTopLevel(string key, string value)
    {
        RemoveTopLevel(new[] { key });
        _topLevel.Add($"{key} = {value}");
    }

    /// <summary>
    /// The header is built as "[name]" with the name written verbatim, and a name that already
    /// exists, ignoring case, throws.
    /// </summary>
    public void AddTable(string name, IEnumerable<string> lines)
    {
        if (HasTable(name))
        {
            throw new InvalidDataException($"准备写入的 TOML table 重复：[{name}]。");
        }
        _tables.Add(new TomlTable(name, $"[{name}]", lines.ToList()));
    }

    public void SetTableValueIfMissing(string tableName, string key, string value)
    {
        var table = _tables.FirstOrDefault(item => item.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            AddTable(tableName, new[] { $"{key} = {value}" });
            return;
        }

        var exists = table.Lines.Any(line =>
            TryGetAssignment(line, out var current, out _) &&
            current.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (!exists)
        {
            table.Lines.Add($"{key} = {value}");
        }
    }

    /// <summary>
    /// Renders and reparses the document, throwing the same InvalidDataException as Parse if the
    /// edits produced invalid text; the parsed result is discarded.
    /// </summary>
    public void Validate() => Parse(Render());

    /// <summary>
    /// Removes trailing blank lines from each section and puts exactly one blank line before each
    /// header except a leading one. The output always ends with a newline, so an empty document
    /// renders as a single newline.
    /// </summary>
    public string Render()
    {
        var lines = new List<string>(_topLevel);
        TrimTrailingEmpty(lines);
        foreach (var table in _tables)
        {
            if (lines.Count > 0)
            {
                lines.Add("");
            }
            lines.Add(table.Header);
            lines.AddRange(table.Lines);
            TrimTrailingEmpty(lines);
        }

        return (_hasUtf8Bom ? "\uFEFF" : "") + string.Join(_newline, lines) + _newline;
    }

    /// <summary>
    /// Detects headers only after the comment is removed. Quote characters are dropped from the
    /// name, so [ "srv" ] and [srv] get the same name, while Header keeps the original text.
    /// </summary>
    private static bool TryGetTableName(string line, out string name, out string header)
    {
        name = header = "";
        var value = StripComment(line).Trim();
        if (!value.StartsWith('[') || !value.EndsWith(']'))
        {
            return false;
        }

        var isArray = value.StartsWith("[[", StringComparison.Ordinal) && value.EndsWith("]]", StringComparison.Ordinal);
        var inner = isArray
            ? value[2..^2]
            : value[1..^1];
        if (string.IsNullOrWhiteSpace(inner))
        {
            throw new InvalidDataException("空 TOML table 名称。");
        }

        name = (isArray ? "[]" : "") + inner.Trim().Replace("\"", "").Replace("'", "");
        header = value;
        return true;
    }

    /// <summary>
    /// Uses the first '=' outside quotes; an index below 1 means no '=' or one at the start, and
    /// such a line is not an assignment. Surrounding quotes are trimmed from the key, and a dotted
    /// key stays one string. An empty key or an empty value throws.
    /// </summary>
    private static bool TryGetAssignment(string line, out string key, out string value)
    {
        value = key = "";
        var content = StripComment(line);
        var index = FindOutsideString(content, '=');
        if (index < 1)
        {
            return false;
        }

        key = content[..index].Trim().Trim('"', '\'');
        if (key.Length == 0)
        {
            throw new InvalidDataException("TOML 键为空。");
        }
        value = content[(index + 1)..].Trim();
        if (value.Length == 0)
        {
            throw new InvalidDataException($"TOML 键 {key} 没有值。");
        }
        return true;
    }

    private static string StripComment(string line)
    {
        var comment = FindOutsideString(line, '#');
        if (comment < 0)
        {
            return line;
        }
        // 注释只到行尾；多行数组或内联表中注释之后的行仍属于这条语句。
        var end = line.IndexOf('\n', comment);
        return end < 0 ? line[..comment] : line[..comment] + StripComment(line[end..]);
    }

    /// <summary>
    /// Returns the index of the first wanted character outside single or double quotes, or -1. Only
    /// double-quoted text treats a backslash as an escape.
    /// </summary>
    private static int FindOutsideString(string value, char wanted)
    {
        var doubleQuoted = false;
        var singleQuoted = false;
        var escaped = false;
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (doubleQuoted && current == '\\' && !escaped)
            {
                escaped = true;
                continue;
            }
            if (current == '"' && !singleQuoted && !escaped)
            {
                doubleQuoted = !doubleQuoted;
            }
            else if (current == '\'' && !doubleQuoted)
            {
                singleQuoted = !singleQuoted;
            }
            else if (current == wanted && !doubleQuoted && !singleQuoted)
            {
                return index;
            }
            escaped = false;
        }
        return -1;
    }

    /// <summary>
    /// Removes a matching pair of outer quotes and unescapes only \" and \\; other escapes such as
    /// \n stay as typed. Unquoted values such as 42 come back trimmed and unchanged.
    /// </summary>
    private static string Unquote(string value)
    {
        value = value.Trim();
        if (value.Length >= 2 &&
            ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
        {
            return value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
        return value;
    }

    /// <summary>
    /// Splits on commas outside double-quoted strings and unquotes each item: ["a", "b,c"] gives
    /// "a" and "b,c". Text without outer brackets throws.
    /// </summary>
    private static IReadOnlyList<string> ParseStringArray(string raw)
    {
        var text = raw.Trim();
        if (text.Length < 2 || text[0] != '[' || text[^1] != ']')
        {
            throw new InvalidDataException("TOML 字符串数组无效。 ");
        }

        var result = new List<string>();
        var start = 1;
        var inString = false;
        var escaped = false;
        for (var index = 1; index < text.Length - 1; index++)
        {
            var current = text[index];
            // The character after a backslash is skipped, so \" does not end the string.
            if (inString && escaped)
            {
                escaped = false;
                continue;
            }
            if (inString && current == '\\')
            {
                escaped = true;
                continue;
            }
            if (current == '"')
            {
                inString = !inString;
                continue;
            }
            if (!inString && current == ',')
            {
                result.Add(Unquote(text[start..index]));
                start = index + 1;
            }
        }

        if (inString)
        {
            throw new InvalidDataException("TOML 字符串数组未闭合。 ");
        }
        // Adds the item after the last comma. A blank tail, as in "[]" or a trailing comma, adds
        // nothing.
        var tail = text[start..^1].Trim();
        if (!string.IsNullOrWhiteSpace(tail))
        {
            result.Add(Unquote(tail));
        }
        return result;
    }

    private static void TrimTrailingEmpty(List<string> lines)
    {
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
        {
            lines.RemoveAt(lines.Count - 1);
        }
    }
}

/// <summary>
/// Name is normalised (quotes removed, "[]" prefix for arrays) and used for matching. Header is the
/// original text that Render writes out. Lines is the mutable list that the document edits in
/// place.
/// </summary>
internal sealed record TomlTable(string Name, string Header, List<string> Lines);
