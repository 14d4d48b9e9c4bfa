using SeldeVel.Shared.Challenges;
using System.IO;

namespace SeldeVel.Client.Services.Challenges;

/// <summary>A prepared launch: the configuration root directory and the files to write into it.</summary>
public sealed record PreparedChallengeLaunch(string RootDirectory, IReadOnlyList<ChallengePreparedFile> Files);

/// <summary>
/// Launch is set only when Code is "ok"; otherwise Code names the reason.
/// </summary>
public sealed record ChallengeLaunchPreparation(PreparedChallengeLaunch? Launch, string Code);

/// <summary>Default closed service: no configuration capability, so the caller blocks with the closed code `no_preparer`.</summary>
public sealed class UnavailableChallengeLaunchPreparer : IChallengeLaunchPreparer
{
    public ChallengeLaunchPreparation Prepare(AgentAuthorizationBundle bundle) => new(null, "no_preparer");
}

/// <summary>
/// Preparation of the configuration files for a challenge launch. Plans the configuration edits from the bundle,
/// builds race.ini when an install root is known (with an installed skin for the car), and returns the prepared file
/// contents; it reads the files and never writes. A missing config directory, a missing skin, or a file that cannot be
/// read (IOException/UnauthorizedAccessException) → a closed code.
/// </summary>
public sealed class ProfileLaunchConfigurationPreparer : IChallengeLaunchPreparer
{
    private readonly string _configDirectory;
    private readonly string? _assettoCorsaRoot;

    public ProfileLaunchConfigurationPreparer(string configDirectory, string? assettoCorsaRoot = null)
    {
        _configDirectory = configDirectory;
        _assettoCorsaRoot = assettoCorsaRoot;
    }

    public ChallengeLaunchPreparation Prepare(AgentAuthorizationBundle bundle)
    {
        // A relative path is rejected as well as a missing one, so every file path built below is
        // absolute.
        if (!Path.IsPathFullyQualified(_configDirectory) || !Directory.Exists(_configDirectory))
        {
            return new ChallengeLaunchPreparation(null,"config_directory_missing");
        }

        LaunchConfigurationPlan plan = AcLaunchConfigurationPlanner.Plan(bundle);
        if (!plan.Ok)
            return new ChallengeLaunchPreparation(null,plan.Code);

        // race.ini is built from the authorized bundle with a skin that is verified as installed. Without an install
        // root, race.ini is not prepared.
        string? preparedRaceIni = null;
        if (_assettoCorsaRoot != null)
        {
            string raceIniPath = Path.Combine(_configDirectory, "race.ini");
            string currentRaceIni;
            try
            {
                // A missing race.ini counts as empty, so the skin falls back to the first
                // installed one and ReadDriver gets empty text.
                currentRaceIni = File.Exists(raceIniPath) ? File.ReadAllText(raceIniPath) : "";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new ChallengeLaunchPreparation(null,"config_unreadable");
            }

            string? carId = bundle.Manifest.ValueKind == System.Text.Json.JsonValueKind.Object &&
                bundle.Manifest.TryGetProperty("carId", out var carIdEl) &&
                carIdEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? carIdEl.GetString()
                : null;
            // A manifest without a string carId is reported as car_skin_unavailable, the same as a
            // car with no usable skin.
            string? skin = carId == null ? null : ResolveSkin(_assettoCorsaRoot, carId, currentRaceIni);
            if (skin == null)
            {
                return new ChallengeLaunchPreparation(null,"car_skin_unavailable");
            }

            AcRaceIniResult race = AcSessionPlanner.BuildRaceIni(bundle, skin, AcSessionPlanner.ReadDriver(currentRaceIni));
            if (!race.Ok)
            {
                return new ChallengeLaunchPreparation(null,race.Code);
            }

            preparedRaceIni = race.Text;
        }

        // A copy, because the weather_fx rule below may add edits.
        List<LaunchConfigurationEdit> edits = plan.Edits.ToList();

        // When race.ini is prepared and the plan disables weather_fx (0), a default postprocessing filter and
        // exposure pair is added.
        if (preparedRaceIni != null && edits.Any(edit =>
                edit.TargetFile == "extension/weather_fx.ini"
                && edit.Section.Equals("BASIC", StringComparison.OrdinalIgnoreCase)
                && edit.Key.Equals("ENABLED", StringComparison.OrdinalIgnoreCase)
                && edit.Value == "0"))
        {
            edits.Add(new LaunchConfigurationEdit("video.ini", "POST_PROCESS", "FILTER", "default"));
            edits.Add(new LaunchConfigurationEdit("exposure.ini", "EXPOSURE", "VALUE", "1"));
        }

        List<ChallengePreparedFile> files = new();
        // race.ini is always appended, so it is always among the returned files, even with no
        // edits for it. Distinct keeps one entry per file, so each file is read once and gets all
        // its edits in one pass.
        foreach (string target in edits.Select(edit => edit.TargetFile)
                                       .Append("race.ini")
                                       .Distinct(StringComparer.Ordinal))
        {
            string path = Path.Combine(_configDirectory, target);
            string text;
            // Without an install root, race.ini is read from disk like any other target and passes
            // through with only planned edits.
            if (target == "race.ini" && preparedRaceIni != null)
            {
                text = preparedRaceIni;
            }
            else
            {
                try
                {
                    text = File.Exists(path) ? File.ReadAllText(path) : "";
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return new ChallengeLaunchPreparation(null,"config_unreadable");
                }
            }

            LaunchConfigurationEdit[] fileEdits = edits.Where(edit => edit.TargetFile == target).ToArray();
            // Files without edits are returned unchanged; a null from AcIni.Apply blocks the whole
            // launch rather than dropping one file.
            string? prepared = fileEdits.Length == 0 ? text : AcIni.Apply(text, fileEdits);
            if (prepared == null)
            {
                return new ChallengeLaunchPreparation(null,"ini_reparse_mismatch");
            }

            // GetBytes writes no byte order mark.
            files.Add(new ChallengePreparedFile(path, System.Text.Encoding.UTF8.GetBytes(prepared)));
        }

        return new ChallengeLaunchPreparation(
            new PreparedChallengeLaunch(Path.GetFullPath(_configDirectory), files),
            "ok");
    }

    /// <summary>The SKIN of the current race.ini when it is installed for the same car, otherwise the alphabetically
    /// first usable one of content/cars/&lt;carId&gt;/skins.</summary>
    internal static string? ResolveSkin(string installRoot, string carId, string currentRaceIni)
    {
        try
        {
            string skinsDir = Path.Combine(installRoot, "content", "cars", carId, "skins");
            if (!Directory.Exists(skinsDir))
            {
                return null;
            }

            // The order is case-insensitive, so skins "b" and "A" give "A" first.
            string[] installed = Directory.EnumerateDirectories(skinsDir)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(AcSessionPlanner.IsUsableSkinName)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            Dictionary<(string Section, string Key), string> map = AcIni.Parse(currentRaceIni);
            if (map.TryGetValue(("RACE", "MODEL"), out string? carIdNow)
                && string.Equals(carIdNow, carId, StringComparison.OrdinalIgnoreCase)
                && map.TryGetValue(("RACE", "SKIN"), out string? current)
                && installed.Contains(current, StringComparer.OrdinalIgnoreCase))
            {
                // The installed folder's spelling is returned, not the spelling found in race.ini.
                return installed.First(name => string.Equals(name, current, StringComparison.OrdinalIgnoreCase));
            }

            return installed.Length == 0 ? null : installed[0];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
