/*
 * Captures the working setup from a running simulator and parses LMU garage JSON and .svm text
 * into SetupSnapshot objects. For SimulatorId.AssettoCorsa, TryCapture hands off to
 * TryLatestAcIni. That method first lists setups in the exact car/track folder, falls back to name
 * matching across all folders, then picks the most recently written file, judged against the
 * session start. The JSON path uses FormatJsonNumber and TryJsonNumber to render numbers as
 * invariant-culture text.
 */
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.Simulators;
using SeldeVel.Shared.Telemetry;
using System.Globalization;
using System.Text.Json;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Per-simulator helpers that capture setup snapshots from shared-memory frames
/// and simulator-specific files.
/// </summary>
public static class SessionSetupCapture
{
    /// <summary>
    /// Tries to capture the currently loaded working setup from the running simulator.
    /// Returns null when nothing captureable is exposed.
    /// </summary>
    public static SetupSnapshot? TryCapture(TelemetryFrame frame, DateTime sessionStartedAt)
    {
        // Only SimulatorId.AMS2, read from the frame, and SimulatorId.AssettoCorsa, read from
        // disk, are handled; every other simulator returns null.
        switch (frame.SimulatorId)
        {
            case SimulatorId.AMS2:
                return Ams2LiveSetupCapture.FromFrame(frame);
            case SimulatorId.AssettoCorsa:
                return TryLatestAcIni(frame, sessionStartedAt);
            default:
                return null;
        }
    }

    /// <summary>
    /// Parses an LMU JSON garage setup snapshot. Each top-level key is a category and the value is an object
    /// with `value`/`stringValue`/`available`/`minValue`/`maxValue`. Keys without an `available` flag are assumed
    /// available; minimum and maximum are only kept for available entries.
    /// </summary>
    public static SetupSnapshot? FromLmuPlayerGarage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Section names compare case-insensitively, so keys that differ only in case leave
            // just the later key's row.
            var snapshot = new SetupSnapshot { RecordedAt = DateTime.UtcNow, Sections = new(StringComparer.OrdinalIgnoreCase) };
            foreach (var prop in root.EnumerateObject())
            {
                // Non-object entries and objects lacking "value" are skipped silently.
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;
                if (!prop.Value.TryGetProperty("value", out var valueElement)) continue;
                // Only a literal false marks an entry unavailable; true, null or any other type
                // counts as available.
                var available = !prop.Value.TryGetProperty("available", out var availableElement) || availableElement.ValueKind != JsonValueKind.False;
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["value"] = FormatJsonNumber(valueElement),
                };
                if (prop.Value.TryGetProperty("stringValue", out var strEl) && strEl.ValueKind == JsonValueKind.String)
                {
                    var s = strEl.GetString();
                    // Blank string values are dropped rather than stored.
                    if (!string.IsNullOrWhiteSpace(s)) row["stringValue"] = s;
                }
                if (available)
                {
                    // A bound is kept only if its text parses as a double, so a string "1.5" is
                    // kept but a non-numeric string or an object is not.
                    if (prop.Value.TryGetProperty("minValue", out var minEl) && TryJsonNumber(minEl, out var minVal)) row["minValue"] = minVal;
                    if (prop.Value.TryGetProperty("maxValue", out var maxEl) && TryJsonNumber(maxEl, out var maxVal)) row["maxValue"] = maxVal;
                }
                snapshot.Sections[prop.Name] = row;
            }
            // Input with no usable entries yields null rather than an empty snapshot.
            return snapshot.Sections.Count == 0 ? null : snapshot;
        }
        catch (JsonException)
        {
            // Malformed JSON yields null; other exception types propagate to the caller.
            return null;
        }
    }

    /// <summary>
    /// Parses an LMU .svm file (text). Returns null when the text is empty or cannot be parsed.
    /// </summary>
    public static SetupSnapshot? FromLmuWorkingFile(string svmText, string setupName)
    {
        if (string.IsNullOrWhiteSpace(svmText)) return null;
        var name = string.IsNullOrWhiteSpace(setupName) ? "setup" : setupName.Trim();
        var snapshot = LmuSetupIO.Parse(svmText, name);
        if (snapshot is null) return null;
        // The snapshot carries the unparsed file text and the trimmed name, or "setup" when none
        // was given.
        snapshot.RawText = svmText;
        snapshot.SetupName = name;
        return snapshot;
    }

    /// <summary>
    /// Strings come back verbatim, integers via Int64 and other numbers via double, both in
    /// invariant culture, so 12 gives "12" and 0.5 gives "0.5" whatever the locale. Other kinds
    /// return their raw JSON text.
    /// </summary>
    private static string FormatJsonNumber(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String) return element.GetString() ?? string.Empty;
        if (element.ValueKind != JsonValueKind.Number) return element.ToString();
        if (element.TryGetInt64(out var i)) return i.ToString(CultureInfo.InvariantCulture);
        if (element.TryGetDouble(out var d)) return d.ToString(CultureInfo.InvariantCulture);
        return element.ToString();
    }

    private static bool TryJsonNumber(JsonElement element, out string text)
    {
        text = FormatJsonNumber(element);
        return !string.IsNullOrWhiteSpace(text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
    }

    private static SetupSnapshot? TryLatestAcIni(TelemetryFrame frame, DateTime sessionStartedAt)
    {
        var root = AssettoCorsaSetupIO.GetDefaultRoot();
        // Without an existing setup root there is nothing to search.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;

        var listed = ListExactAcSetups(root, frame.CarId, frame.TrackId);
        // The fuzzy match runs only when the exact car/track folder yields no setups.
        if (listed.Count == 0)
            listed = MatchAcSetupsByName(root, frame.CarModel, frame.TrackName, frame.CarId, frame.TrackId);
        if (listed.Count == 0) return null;

        // A default start time leaves the cutoff at MinValue, which turns off the session-relative
        // fallback in PickBestAcIni.
        var cutOff = sessionStartedAt == default ? DateTime.MinValue : sessionStartedAt.ToUniversalTime();
        var bestPath = PickBestAcIni(listed, cutOff);
        if (bestPath is null) return null;
        var snapshot = AssettoCorsaSetupIO.ReadSetupFile(bestPath, out _);
        if (snapshot is null) return null;
        // The setup name is the chosen file's name without its extension.
        snapshot.SetupName = Path.GetFileNameWithoutExtension(bestPath);
        snapshot.RecordedAt = DateTime.UtcNow;
        return snapshot;
    }

    private static IReadOnlyList<NativeSetupFileInfo> ListExactAcSetups(string root, string? carId, string? trackId)
    {
        // A car id is required; without one the exact lookup yields nothing.
        if (string.IsNullOrWhiteSpace(carId)) return Array.Empty<NativeSetupFileInfo>();
        var car = carId.Trim();
        var track = (trackId ?? string.Empty).Trim();
        // With no track id only the car folder is checked, because Path.Combine adds nothing for
        // an empty part.
        if (!Directory.Exists(Path.Combine(root, car, track))) return Array.Empty<NativeSetupFileInfo>();
        return AssettoCorsaSetupIO.ListSetups(root, car, track);
    }

    private static IReadOnlyList<NativeSetupFileInfo> MatchAcSetupsByName(string root, string? carModel, string? trackName, string? carId, string? trackId)
    {
        var disk = AssettoCorsaSetupIO.ListAllDiskFiles(root);
        if (disk.Count == 0) return Array.Empty<NativeSetupFileInfo>();
        var ranked = new List<(NativeSetupFileInfo Info, int CarScore, int TrackScore)>();
        foreach (var d in disk)
        {
            // Each folder's car and track scores are the better of its match against the display
            // name and against the id, and folders without a strong car score are discarded.
            var cs = Math.Max(SetupNameMatch.Score(d.CarId, carModel), SetupNameMatch.Score(d.CarId, carId));
            var ts = Math.Max(SetupNameMatch.Score(d.TrackId, trackName), SetupNameMatch.Score(d.TrackId, trackId));
            if (!SetupNameMatch.IsStrong(cs)) continue;
            ranked.Add((d, cs, ts));
        }
        // Prefer folders whose track slot is also a strong match; otherwise use car matches in generic or track-less folders.
        var trackStrong = ranked.Where(x => SetupNameMatch.IsStrong(x.TrackScore)).ToList();
        return (trackStrong.Count > 0 ? trackStrong : ranked.Where(x => string.IsNullOrWhiteSpace(x.Info.TrackId) || x.Info.TrackId.Equals("generic", StringComparison.OrdinalIgnoreCase)))
            .Select(x => x.Info).ToList();
    }

    private static string? PickBestAcIni(IReadOnlyList<NativeSetupFileInfo> listed, DateTime startedUtc)
    {
        string? best = null;
        DateTime bestTime = DateTime.MinValue;
        foreach (var info in listed)
        {
            // Entries with no path, or whose file no longer exists, are skipped.
            if (string.IsNullOrWhiteSpace(info.FullPath) || !File.Exists(info.FullPath)) continue;
            // The listed timestamp is used unless it is MinValue, in which case it is read from
            // disk.
            var ts = info.LastWriteUtc > DateTime.MinValue ? info.LastWriteUtc : File.GetLastWriteTimeUtc(info.FullPath);
            // Equal times replace the current best, so on a tie the later entry wins; bestTime
            // starts at MinValue, so the first existing file is always taken.
            if (ts < bestTime) continue;
            bestTime = ts;
            best = info.FullPath;
        }
        if (best is null) return null;
        // With start T, a best time earlier than T−30 minutes starts a search using disk
        // timestamps for the newest file written at T−5 minutes or later.
        if (startedUtc != DateTime.MinValue && bestTime < startedUtc.AddMinutes(-30))
        {
            var globalRecent = listed.Select(i => i.FullPath)
                .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Select(p => (Path: p, Time: File.GetLastWriteTimeUtc(p)))
                .Where(x => x.Time >= startedUtc.AddMinutes(-5))
                .OrderByDescending(x => x.Time)
                .FirstOrDefault();
            // If no file qualifies, the newest listed file stays the choice.
            if (globalRecent.Path is not null) best = globalRecent.Path;
        }
        return best;
    }
}
