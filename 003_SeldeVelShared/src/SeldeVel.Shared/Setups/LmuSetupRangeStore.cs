using System.Globalization;
using System.Text.Json;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// The garage limits of LMU controls, per vehicle class, as the product has seen them.
/// A .svm file holds only values; the game's garage data holds the limits too. When the two
/// describe the same setup, the limits are kept here, under the file's keys, in
/// <c>lmu-setup-ranges.json</c> in the data directory, so saved files of that class can be edited.
/// </summary>
public static class LmuSetupRangeStore
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(LocalAppSettings.DirectoryPath, "lmu-setup-ranges.json");

    public static IReadOnlyDictionary<string, LmuSettingRange> ForClass(string vehicleClass)
    {
        lock (Gate)
        {
            return Read().TryGetValue(vehicleClass ?? string.Empty, out var ranges)
                ? ranges
                : new Dictionary<string, LmuSettingRange>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Controls the car does not let the driver change; the game writes them with this comment.</summary>
    public static bool IsLockedComment(string? comment)
    {
        var text = comment?.Trim();
        return string.Equals(text, "N/A", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "Non-adjustable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when every control that the working file and the garage data both place on the
    /// setup page has the same value in each, and there is at least one such control. The
    /// garage limits of those controls are then kept for the file's vehicle class.
    /// </summary>
    public static bool DescribesSameSetup(string? workingText, string? garageJson)
    {
        var working = LmuSetupIO.Parse(workingText, "working");
        var vehicleClass = LmuSetupIO.ReadVehicleClass(workingText);
        var garage = ReadGarage(garageJson);
        if (working is null || vehicleClass is null || garage.Count == 0) return false;

        var matched = 0;
        var learned = new Dictionary<string, LmuSettingRange>(StringComparer.OrdinalIgnoreCase);
        foreach (var (section, values) in working.Sections)
        {
            foreach (var (key, text) in values)
            {
                var place = LmuSetupLayout.PlaceFile(section, key);
                if (place is null || !garage.TryGetValue(place.Value, out var control)) continue;
                if (!double.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) continue;
                if (value != control.Value) return false;
                matched++;
                if (control.Min is { } min && control.Max is { } max) learned[key] = new LmuSettingRange(min, max);
            }
        }

        if (matched == 0) return false;
        if (learned.Count > 0) Remember(vehicleClass, learned);
        return true;
    }

    private static Dictionary<LmuSetupLayout.Place, (double Value, double? Min, double? Max)> ReadGarage(string? json)
    {
        var controls = new Dictionary<LmuSetupLayout.Place, (double, double?, double?)>();
        if (string.IsNullOrWhiteSpace(json)) return controls;
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return controls;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Object
                    || !TryNumber(property.Value, "value", out var value)
                    || LmuSetupLayout.PlaceCapture(property.Name) is not { } place) continue;
                var available = !property.Value.TryGetProperty("available", out var flag) || flag.ValueKind != JsonValueKind.False;
                double? min = available && TryNumber(property.Value, "minValue", out var lo) ? lo : null;
                double? max = available && TryNumber(property.Value, "maxValue", out var hi) ? hi : null;
                controls.TryAdd(place, (value, min, max));
            }
        }
        catch (JsonException)
        {
        }

        return controls;
    }

    private static bool TryNumber(JsonElement control, string name, out double value)
    {
        value = 0;
        if (!control.TryGetProperty(name, out var element)) return false;
        return element.ValueKind == JsonValueKind.Number
            ? element.TryGetDouble(out value)
            : element.ValueKind == JsonValueKind.String
              && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static void Remember(string vehicleClass, Dictionary<string, LmuSettingRange> ranges)
    {
        lock (Gate)
        {
            var all = Read();
            if (!all.TryGetValue(vehicleClass, out var known))
            {
                known = new Dictionary<string, LmuSettingRange>(StringComparer.OrdinalIgnoreCase);
                all[vehicleClass] = known;
            }

            foreach (var (key, range) in ranges) known[key] = range;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all));
            File.Move(temp, FilePath, overwrite: true);
        }
    }

    private static Dictionary<string, Dictionary<string, LmuSettingRange>> Read()
    {
        var all = new Dictionary<string, Dictionary<string, LmuSettingRange>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(FilePath)) return all;
            var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, LmuSettingRange>>>(File.ReadAllText(FilePath));
            foreach (var (vehicleClass, ranges) in stored ?? [])
                all[vehicleClass] = new Dictionary<string, LmuSettingRange>(ranges, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return all;
    }
}
