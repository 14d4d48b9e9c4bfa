using System.IO;
using System.Text;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Normalizes Windows paths for compare/store and helps long/space paths render without
/// truncation in list boxes and the details pane (WPF often collapses dense separators).
/// </summary>
public static class WindowsPathFormat
{
    /// <summary>
    /// Trim, unify separators, and upper-case the drive letter so <c>c:\foo</c> and <c>C:\foo</c>
    /// dedupe to one key.
    /// </summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;

        var p = path.Trim().Replace('/', Path.DirectorySeparatorChar);

        try
        {
            // Only paths that exist are expanded by GetFullPath; relative or not-yet-created paths
            // keep their trimmed form.
            if (File.Exists(p) || Directory.Exists(p))
                p = Path.GetFullPath(p);
        }
        catch
        {
            /* keep trimmed input for virtual / odd paths */
        }

        // Only the drive letter changes case, e.g. "c:\Games" becomes "C:\Games".
        if (p.Length >= 2 && p[1] == ':')
            p = char.ToUpperInvariant(p[0]) + p.Substring(1);

        return p;
    }

    /// <summary>
    /// Inserts zero-width spaces after common separators so WPF can wrap long Windows paths
    /// (e.g. <c>Program Files (x86)\Steam\steamapps\common\F1 25\F1_2025.exe</c>).
    /// </summary>
    public static string ForDisplay(string? path)
    {
        var normalized = Normalize(path);
        if (normalized.Length == 0) return string.Empty;

        // At most one extra character is added per input character, so double the length always
        // suffices.
        var sb = new StringBuilder(normalized.Length * 2);
        foreach (var ch in normalized)
        {
            sb.Append(ch);
            // U+200B after each separator gives WPF a wrap point without changing what is shown.
            if (ch == Path.DirectorySeparatorChar)
                sb.Append('\u200B');
        }

        return sb.ToString();
    }
}
