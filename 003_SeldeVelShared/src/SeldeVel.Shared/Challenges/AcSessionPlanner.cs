/*
 * Builds race.ini text for one car on one track from an authorization bundle's JSON manifest and
 * capability profile, and reads a driver identity back from a player's own race.ini. BuildRaceIni
 * checks the car, track, layout and skin in that order and returns a failure code at the first
 * problem. Driver fields pass through SafeValue, which empties any value that is too long or could
 * break the INI grammar. The capability profile's launcherAdapterId picks one of two condition
 * sets, which changes the header, road temperature, weather name and sun angle. Every section is
 * appended through Section into one StringBuilder with CRLF line endings.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SeldeVel.Shared.Challenges;

public static class AcSessionPlanner
{
    /// <summary>Interim fixed conditions until calibration: 26 °C ambient / 36 °C road.</summary>
    public const int InterimAmbientCelsius = 26;
    public const int InterimRoadCelsius = 36;
    public const string InterimWeather = "3_clear";
    public const int InterimSunAngle = 16;

    /// <summary>
    /// The name must match SkinFolder and must not end in a space or period. For example, "red 01"
    /// passes, while "red ", "red." and " red" (leading space) fail.
    /// </summary>
    public static bool IsUsableSkinName(string? name) =>
        name is not null
        && SkinFolder.IsMatch(name)
        && !name.EndsWith(' ')
        && !name.EndsWith('.');

    /// <summary>
    /// Throws only for a null bundle; every other problem becomes a Fail code. A null driver yields
    /// "Player" with empty nationality and nation code.
    /// </summary>
    public static AcRaceIniResult BuildRaceIni(AgentAuthorizationBundle bundle, string skin, AcDriverIdentity? driver)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // This must run before the Text lookups, because JsonElement.TryGetProperty throws on
        // values that are not objects.
        if (bundle.Manifest.ValueKind != JsonValueKind.Object)
        {
            return AcRaceIniResult.Fail("session_manifest_missing");
        }

        if (!Text(bundle.Manifest, "carId", out var car) || !Identifier.IsMatch(car))
        {
            return AcRaceIniResult.Fail("session_car_invalid");
        }

        if (!Text(bundle.Manifest, "trackId", out var track) || !Identifier.IsMatch(track))
        {
            return AcRaceIniResult.Fail("session_track_invalid");
        }

        // layoutId must be a JSON string but may be empty, meaning no layout. Only a non-empty
        // value has to match Identifier.
        if (!Text(bundle.Manifest, "layoutId", out var layout) || (layout.Length > 0 && !Identifier.IsMatch(layout)))
        {
            return AcRaceIniResult.Fail("session_layout_invalid");
        }

        if (!IsUsableSkinName(skin))
        {
            return AcRaceIniResult.Fail("session_skin_invalid");
        }

        // Driver integration: pseudonym + optional country/flag only.
        var name = SafeValue(driver?.Name, 64);
        // Null, blank, overlong and unsafe names all come back empty from SafeValue, so any of
        // them becomes "Player".
        if (string.IsNullOrEmpty(name))
        {
            name = "Player";
        }

        var nationality = SafeValue(driver?.Nationality, 64);
        // A value over its cap is dropped entirely, not truncated. For example, a nine-character
        // code becomes empty.
        var nationCode = SafeValue(driver?.NationCode, 8);

        // The adapter opts into CM's 3_clear_2 + FEATURE_SET=2 condition model; anything else stays on
        // the conservative VERSION=2 + 3_clear contract.
        var cmV2Conditions =
            bundle.CapabilityProfile.TryGetProperty("launcherAdapterId", out var launcherAdapter)
            && launcherAdapter.ValueKind == JsonValueKind.String
            && launcherAdapter.GetString() == "ac-ideal-conditions-v2";

        // Sections are written in the fixed order below, and keys keep their array order within
        // each section.
        var ini = new StringBuilder();
        Section(
            "HEADER",
            cmV2Conditions
                ? [("VERSION", "2"), ("__CM_FEATURE_SET", "2")]
                : [("VERSION", "2")],
            ref ini);
        // The car id goes here as MODEL, while CAR_0 gets "-". An empty layout produces
        // "CONFIG_TRACK=" with no value.
        Section("RACE",
        [
            ("TRACK", track), ("CONFIG_TRACK", layout), ("MODEL", car), ("MODEL_CONFIG", ""),
            ("CARS", "1"),
            ("AI_LEVEL", "100"), ("FIXED_SETUP", "0"), ("PENALTIES", "1"), ("DRIFT_MODE", "0"),
            ("RACE_LAPS", "1"), ("JUMP_START_PENALTY", "0"), ("SKIN", skin),
        ], ref ini);
        Section("CAR_0",
        [
            ("SETUP", ""), ("SKIN", skin), ("MODEL", "-"), ("MODEL_CONFIG", ""),
            ("BALLAST", "0"), ("RESTRICTOR", "0"),
            ("DRIVER_NAME", name), ("NATIONALITY", nationality), ("NATION_CODE", nationCode),
        ], ref ini);
        Section("SESSION_0",
        [
            ("NAME", "Practice"), ("TYPE", "1"), ("DURATION_MINUTES", "0"), ("SPAWN_SET", "HOTLAP_START"),
        ], ref ini);
        // Ambient is always 26. Road is 37 in the v2 mode and 36 otherwise. Invariant culture
        // keeps the digits and sign independent of the current culture.
        Section("TEMPERATURE",
        [
            ("AMBIENT", InterimAmbientCelsius.ToString(CultureInfo.InvariantCulture)),
            ("ROAD", (cmV2Conditions ? 37 : InterimRoadCelsius).ToString(CultureInfo.InvariantCulture)),
        ], ref ini);
        Section("DYNAMIC_TRACK",
        [
            ("SESSION_START", "100"), ("RANDOMNESS", "0"), ("LAP_GAIN", "1"), ("SESSION_TRANSFER", "100"),
        ], ref ini);
        Section("WEATHER", [("NAME", cmV2Conditions ? "3_clear_2" : InterimWeather)], ref ini);
        // In the v2 mode the sun angle is written as -16, and as 16 otherwise.
        Section("LIGHTING",
        [
            ("SUN_ANGLE", (cmV2Conditions ? -16 : InterimSunAngle).ToString(CultureInfo.InvariantCulture)),
            ("TIME_MULT", "1"), ("CLOUD_SPEED", "0.200"),
        ], ref ini);
        Section("WIND", [("SPEED_KMH_MIN", "0"), ("SPEED_KMH_MAX", "0"), ("DIRECTION_DEG", "0")], ref ini);
        Section("GROOVE", [("VIRTUAL_LAPS", "10"), ("MAX_LAPS", "30"), ("STARTING_LAPS", "0")], ref ini);
        Section("LAP_INVALIDATOR", [("ALLOWED_TYRES_OUT", "-1")], ref ini);
        Section("GHOST_CAR",
        [
            ("RECORDING", "0"), ("PLAYING", "0"), ("SECONDS_ADVANTAGE", "0"), ("LOAD", "0"),
            ("FILE", ""), ("ENABLED", "0"),
        ], ref ini);
        Section("REPLAY", [("FILENAME", ""), ("ACTIVE", "0")], ref ini);
        Section("REMOTE", [("ACTIVE", "0")], ref ini);
        Section("BENCHMARK", [("ACTIVE", "0")], ref ini);
        Section("RESTART", [("ACTIVE", "0")], ref ini);

        // Success always carries code "ok" and the complete INI text.
        return new AcRaceIniResult(true, "ok", ini.ToString());
    }

    // Reads the CAR_0 driver identity from the player's own race.ini. Empty = no override.
    public static AcDriverIdentity ReadDriver(string? playerRaceIni)
    {
        // A null input parses as empty text, so all three fields come back empty, which means no
        // override.
        var values = AcIni.Parse(playerRaceIni ?? string.Empty);
        // Only keys under the CAR_0 section are read, and a missing key gives an empty string.
        string Get(string key) => values.TryGetValue(("CAR_0", key), out var value) ? value : string.Empty;
        return new AcDriverIdentity(
            Get("DRIVER_NAME"),
            Get("NATIONALITY"),
            Get("NATION_CODE"));
    }

    /// <summary>
    /// Returns the trimmed value or empty. For example, "  Ana  " gives "Ana" and "A=B" gives "".
    /// </summary>
    private static string SafeValue(string? value, int maximum)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // The length limit applies after trimming, so surrounding whitespace does not count
        // against it.
        var trimmed = value.Trim();
        // Anything that could break the INI grammar (or is a control character) removes the whole
        // field rather than risking a corrupted session plan. Empty => "absent" at the call site.
        if (trimmed.Length > maximum || trimmed.Any(c => char.IsControl(c) || c is '#' or ';' or '=' or '[' or ']'))
        {
            return string.Empty;
        }

        return trimmed;
    }

    /// <summary>
    /// Matches 1 to 128 letters, digits, underscores, periods or hyphens, with no spaces.
    /// </summary>
    private static readonly Regex Identifier = new("^[A-Za-z0-9_.-]{1,128}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first character cannot be a space, and later ones can. The total length is 1 to 128, and
    /// \A and \z bind the match to the whole string.
    /// </summary>
    private static readonly Regex SkinFolder = new(
        @"\A[A-Za-z0-9_.-][A-Za-z0-9_. -]{0,127}\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns false when the property is absent or not a JSON string. In that case value stays
    /// empty.
    /// </summary>
    private static bool Text(JsonElement parent, string name, out string value)
    {
        value = string.Empty;
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return true;
    }

    /// <summary>
    /// Values are written verbatim with no escaping, so every value must already be validated or
    /// sanitized by the caller.
    /// </summary>
    private static void Section(string title, (string Key, string Value)[] values, ref StringBuilder ini)
    {
        ini.Append('[').Append(title).Append("]\r\n");
        foreach (var (key, value) in values)
        {
            ini.Append(key).Append('=').Append(value).Append("\r\n");
        }

        // A blank line separates this section from the next one.
        ini.Append("\r\n");
    }
}
