/*
 * Parses Steam's quoted key-value text into a tree in which each node holds either Text or
 * Children. Read loads the whole file within size and consistency limits, decodes it as strict
 * UTF-8 and passes it to Parser, which reads top-level pairs until the end of the text. Malformed
 * input, oversized content or an I/O error makes Read return null instead of a partial tree.
 */
using System.IO;
using System.Text;

namespace SeldeVel.Client.Services.Launcher;

internal sealed class SteamKeyValues
{
    private sealed class Parser(string text)
    {
        /// <summary>
        /// Caps how many quoted strings a single parse reads, which bounds the work done for one
        /// file.
        /// </summary>
        private const int MaximumTokens = 20000;
        private int _position;
        private int _tokens;

        /// <summary>
        /// Skips whitespace and // comments that run to the end of the line. A lone slash stops the
        /// skipping and then fails in Quoted.
        /// </summary>
        private void Skip()
        {
            while (_position < text.Length)
            {
                if (char.IsWhiteSpace(text[_position])) { _position++; continue; }
                if (text[_position] != '/' || _position + 1 >= text.Length || text[_position + 1] != '/') break;
                while (_position < text.Length && text[_position] != '\n') _position++;
            }
        }

        private string Quoted()
        {
            Skip();
            // Every key and value must be a double-quoted string, and bare tokens throw
            // FormatException.
            if (++_tokens > MaximumTokens || _position >= text.Length || text[_position++] != '"') throw new FormatException();
            var builder = new StringBuilder();
            while (_position < text.Length)
            {
                char value = text[_position++];
                if (value == '"') return builder.ToString();
                // Only \" and \\ are unescaped. Any other escape keeps its backslash, so \n stays
                // as a backslash followed by n.
                if (value == '\\')
                {
                    if (_position >= text.Length) throw new FormatException();
                    value = text[_position++];
                    if (value is not '"' and not '\\') builder.Append('\\');
                }
                // Raw control characters, including newlines inside a string, and strings that
                // reach 4096 characters are rejected.
                if (char.IsControl(value) || builder.Length >= 4096) throw new FormatException();
                builder.Append(value);
            }
            throw new FormatException();
        }

        /// <summary>
        /// Inside braces (block true), a closing brace ends the node and end of text is an error,
        /// while at top level the reverse holds. Nesting deeper than 16 levels is rejected.
        /// </summary>
        internal SteamKeyValues ReadNode(int depth, bool block)
        {
            if (depth > 16) throw new FormatException();
            var children = new Dictionary<string, SteamKeyValues>(StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                Skip();
                if (_position == text.Length)
                    return block ? throw new FormatException() : new SteamKeyValues { Children = children };
                if (text[_position] == '}')
                    return block ? (_position++, new SteamKeyValues { Children = children }).Item2 : throw new FormatException();
                string key = Quoted();
                Skip();
                // A key followed by { opens a nested node, and otherwise the next quoted string
                // becomes its text.
                var value = _position < text.Length && text[_position] == '{'
                    ? (_position++, ReadNode(depth + 1, true)).Item2
                    : new SteamKeyValues { Text = Quoted() };
                // Keys are case-insensitive, and a duplicate key within one node fails the whole
                // parse.
                if (!children.TryAdd(key, value)) throw new FormatException();
            }
        }
    }

    internal string? Text { get; private init; }
    internal Dictionary<string, SteamKeyValues>? Children { get; private init; }
    /// <summary>
    /// Child and Value return null when the key is absent or the node holds text instead of
    /// children.
    /// </summary>
    internal SteamKeyValues? Child(string key) => Children?.GetValueOrDefault(key);
    internal string? Value(string key) => Child(key)?.Text;

    internal static SteamKeyValues? Read(string file)
    {
        try
        {
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            byte[] bytes;
            // Files that are empty or larger than 512 KiB are skipped. The sharing flags let other
            // processes keep writing to or deleting the file during the read.
            if (stream.Length is <= 0 or > 512 * 1024) return null;
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            // A byte beyond the reported length means the file changed mid-read, so the contents
            // are discarded.
            if (stream.ReadByte() != -1) return null;
            var parser = new Parser(new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'));
            return parser.ReadNode(0, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException) { return null; }
    }
}
