/*
 * Reads and edits INI text. Parse maps each upper-cased (section, key) pair to its trimmed value,
 * so a later duplicate overwrites an earlier one, and keys before any header fall under an empty
 * section. Apply edits the raw lines to set each value. It then re-parses the original and the
 * result, and returns null unless every intended value is present, every other prior value is
 * unchanged and nothing else was added.
 */
namespace SeldeVel.Shared.Challenges;

public static class AcIni
{
    public static Dictionary<(string Section, string Key), string> Parse(string text)
    {
        var result = new Dictionary<(string, string), string>();
        var section = "";
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r').Trim();
            // A comment is recognised only by its first non-blank character, so a ';' later in a
            // line stays part of the value.
            if (line.Length == 0 || line[0] is '#' or ';') continue;
            // A header must both start with '[' and end with ']'. Any other line is read as a key
            // line, and is skipped if it has no '=' or has '=' at position 0.
            if (line[0] == '[' && line[^1] == ']') section = line[1..^1].Trim().ToUpperInvariant();
            else if (line.IndexOf('=') is var index and > 0) result[(section, line[..index].Trim().ToUpperInvariant())] = line[(index + 1)..].Trim();
        }
        return result;
    }
    public static string? Apply(string original, IReadOnlyList<LaunchConfigurationEdit> edits)
    {
        // One CRLF anywhere makes every line of the output end with CRLF.
        var newline = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = original.Length == 0 ? new List<string>() : original.Split('\n').Select(line => line.TrimEnd('\r')).ToList();
        // Drops the empty piece after a final newline; the closing join adds that newline back, so
        // "x=1\n" round-trips unchanged.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        foreach (var edit in edits)
        {
            // Only the first header that matches, ignoring case, is edited. A missing section is
            // appended at the end, after a blank separator line.
            var section = lines.FindIndex(line => IsSection(line, edit.Section));
            if (section < 0)
            {
                if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
                lines.Add("[" + edit.Section + "]"); lines.Add(edit.Key + "=" + edit.Value); continue;
            }
            var nextSection = lines.FindIndex(section + 1, line => line.TrimStart().StartsWith('['));
            var end = nextSection < 0 ? lines.Count : nextSection; var targetLine = -1;
            for (var i = section + 1; i < end; i++)
            {
                var line = lines[i].Trim();
                // The last assignment in the section is chosen, which is the one Parse reports.
                if (line.IndexOf('=') is var index and > 0 && line[0] is not ('#' or ';') && string.Equals(line[..index].Trim(), edit.Key, StringComparison.OrdinalIgnoreCase)) targetLine = i;
            }
            // Keeps the line's indentation and key spelling and replaces everything after the
            // first '='.
            if (targetLine >= 0) lines[targetLine] = lines[targetLine][..lines[targetLine].IndexOf('=')].TrimEnd() + "=" + edit.Value;
            else
            {
                // New keys go before the section's trailing blank lines, so "[A]\nx=1\n\n[B]" with
                // y=2 becomes "[A]\nx=1\ny=2\n\n[B]".
                var insert = end; while (insert > section + 1 && lines[insert - 1].Trim().Length == 0) insert--;
                lines.Insert(insert, edit.Key + "=" + edit.Value);
            }
        }
        var updated = string.Join(newline, lines) + newline;
        var before = Parse(original); var after = Parse(updated);
        // Two edits with the same section and key, ignoring case, make ToDictionary throw.
        var intended = edits.ToDictionary(edit => (edit.Section.ToUpperInvariant(), edit.Key.ToUpperInvariant()), edit => edit.Value);
        foreach (var (key, value) in intended) if (!after.TryGetValue(key, out var observed) || observed != value) return null;
        foreach (var (key, value) in before) if (!intended.ContainsKey(key) && (!after.TryGetValue(key, out var observed) || observed != value)) return null;
        return after.Keys.Any(key => !before.ContainsKey(key) && !intended.ContainsKey(key)) ? null : updated;
    }
    private static bool IsSection(string line, string section)
    {
        var trimmed = line.Trim();
        return trimmed is ['[', _, .., ']'] && string.Equals(trimmed[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
    }
}
