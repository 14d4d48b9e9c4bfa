/*
 * Builds a folder to title map from the LMU trace log: each .svm path that SetupPath finds yields
 * its parent folder, and the first quoted text on that line that is not a .svm name becomes the
 * folder's title.
 */
using System.Text.RegularExpressions;

namespace SeldeVel.Shared.Setups;

public static partial class LmuSetupLog
{
    /// <summary>
    /// Captures the text inside one pair of double quotes on a single line; empty quotes never
    /// match.
    /// </summary>
    [GeneratedRegex(@"""([^""\r\n]+)""")]
    private static partial Regex Quoted();

    /// <summary>
    /// The track titles the log ties to setup folders: a line that loads a setup from a track folder
    /// (<c>&lt;root&gt;\&lt;folder&gt;\&lt;name&gt;.svm</c>) and names the track in quotes gives that
    /// folder its title. Later lines win.
    /// </summary>
    public static IReadOnlyDictionary<string, string> TrackTitles(string? trace, string? root)
    {
        var titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(trace)) return titles;
        // Trailing slashes are dropped before comparing; a null root accepts any folder.
        var settings = string.IsNullOrWhiteSpace(root) ? null : root.Trim().TrimEnd('\\', '/');
        foreach (var line in trace.Split('\n'))
        {
            foreach (Match match in SetupPath().Matches(line))
            {
                // Slashes become backslashes so one split works. For
                // "C:\LMU\settings\Spa\race.svm" the directory is "C:\LMU\settings\Spa" and the
                // folder "Spa".
                var path = match.Value.Trim().Replace('/', '\\');
                if (LmuSetupIO.IsTempModFile(match.Groups[1].Value + ".svm")) continue;
                var separator = path.LastIndexOf('\\');
                if (separator <= 0) continue;
                var directory = path[..separator];
                var folderStart = directory.LastIndexOf('\\');
                var folder = directory[(folderStart + 1)..];
                if (folder.Length == 0) continue;
                // With a root, the path before the folder must end with it, so "Spa\race.svm" is
                // dropped.
                if (settings is not null &&
                    (folderStart <= 0 || !directory[..folderStart]
                        .EndsWith(settings.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase)))
                    continue;

                // A line quoting only the file name gives no title and keeps any earlier one.
                var title = Quoted().Matches(line)
                    .Select(quoted => quoted.Groups[1].Value.Trim())
                    .FirstOrDefault(text => text.Length > 0 && !text.EndsWith(".svm", StringComparison.OrdinalIgnoreCase));
                if (title is not null) titles[folder] = title;
            }
        }

        return titles;
    }
}
