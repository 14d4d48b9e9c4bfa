using System.Text.RegularExpressions;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Reads LMU's trace log (<c>UserData/Log/trace.txt</c>) for the setups the game loaded: every line that
/// names a <c>.svm</c> file is a load of that setup.
/// </summary>
public static partial class LmuSetupLog
{
    [GeneratedRegex(@"[^""'<>|\r\n]*?([^\\/""'<>|\r\n]+)\.svm\b", RegexOptions.IgnoreCase)]
    private static partial Regex SetupPath();

    /// <summary>
    /// The name of the setup the player loaded last: the last <c>.svm</c> (not LMU's working
    /// <c>TempModFile.svm</c>) on a line naming the player's vehicle entry, preferring lines that name the track.
    /// </summary>
    public static string? LatestPlayerSetup(string? trace, string? vehicleEntry, string? trackName)
    {
        if (string.IsNullOrWhiteSpace(trace)) return null;
        string? latest = null;
        string? latestOnTrack = null;
        foreach (var line in trace.Split('\n'))
        {
            if (!string.IsNullOrWhiteSpace(vehicleEntry) && !line.Contains(vehicleEntry.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (Match match in SetupPath().Matches(line))
            {
                var name = match.Groups[1].Value.Trim();
                if (LmuSetupIO.IsTempModFile(name + ".svm")) continue;
                latest = name;
                if (!string.IsNullOrWhiteSpace(trackName) && line.Contains(trackName.Trim(), StringComparison.OrdinalIgnoreCase))
                    latestOnTrack = name;
            }
        }
        return latestOnTrack ?? latest;
    }
}
