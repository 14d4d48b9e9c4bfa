/*
 * Finds, reads, parses and writes Assetto Corsa setup .ini files under a root/car/track folder
 * tree. Listing methods build NativeSetupFileInfo records. Reads turn the file text into a
 * SetupSnapshot with case-insensitive sections, then fill summary fields such as brake bias,
 * wings, differential and cold tyre pressures. Writes store either caller-supplied raw text or
 * sections re-serialised from a snapshot, going through a temporary file first. The class is
 * stateless, so any call can be made in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

public static class AssettoCorsaSetupIO
{
    public static string GetDefaultRoot()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Assetto Corsa",
            "setups");

    /// <summary>
    /// Directorio de setups: {car}/{track}, o {car} si no existe el de la pista.
    /// </summary>
    public static string ResolveSetupDirectory(string rootPath, string carId, string? trackId)
    {
        // A null trackId yields root/car, because combining with an empty string adds no segment.
        var direct = Path.Combine(rootPath, carId, trackId ?? string.Empty);
        if (Directory.Exists(direct)) return direct;
        var shared = Path.Combine(rootPath, carId);
        // Example: if root/ks_car/monza is missing but root/ks_car exists, the car folder is used.
        // If neither exists, the track path is still returned, so callers must check that it
        // exists.
        if (Directory.Exists(shared)) return shared;
        return direct;
    }

    public static IReadOnlyList<NativeSetupFileInfo> ListSetups(string rootPath, string carId, string? trackId)
    {
        var result = new List<NativeSetupFileInfo>();
        if (string.IsNullOrWhiteSpace(carId) || string.IsNullOrWhiteSpace(rootPath)) return result;

        var dir = ResolveSetupDirectory(rootPath, carId, trackId);
        if (!Directory.Exists(dir)) return result;

        // The returned TrackId is the requested one, even when the files actually came from the
        // car-level fallback folder.
        foreach (var file in Directory.GetFiles(dir, "*.ini"))
        {
            result.Add(new NativeSetupFileInfo
            {
                NativeName = Path.GetFileNameWithoutExtension(file),
                FullPath = file,
                CarId = carId,
                TrackId = trackId ?? string.Empty,
                LastWriteUtc = SafeWriteUtc(file),
                LengthBytes = SafeLength(file)
            });
        }

        // Results are sorted by name, ignoring case, so the order does not depend on the order in
        // which the file system returns files.
        return result.OrderBy(f => f.NativeName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Volcado del disco bajo Documents/Assetto Corsa/setups (todos por coche/pista).
    /// </summary>
    public static IReadOnlyList<NativeSetupFileInfo> ListAllDiskFiles(string rootPath)
    {
        var result = new List<NativeSetupFileInfo>();
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath)) return result;

        try
        {
            // Only two levels are scanned. Files directly in a car folder get an empty TrackId,
            // and each of its subfolders is treated as a track. Deeper folders are not visited.
            foreach (var carDir in Directory.GetDirectories(rootPath))
            {
                var car = Path.GetFileName(carDir);
                AddIniFiles(result, carDir, car, string.Empty);

                foreach (var trackDir in Directory.GetDirectories(carDir))
                    AddIniFiles(result, trackDir, car, Path.GetFileName(trackDir));
            }
        }
        catch { }

        return result.OrderBy(f => f.CarId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.TrackId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.NativeName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void AddIniFiles(List<NativeSetupFileInfo> result, string dir, string carId, string trackId)
    {
        string[] files;
        // A folder that cannot be listed contributes nothing instead of aborting the whole scan.
        try { files = Directory.GetFiles(dir, "*.ini"); }
        catch { return; }

        foreach (var file in files)
        {
            result.Add(new NativeSetupFileInfo
            {
                NativeName = Path.GetFileNameWithoutExtension(file),
                FullPath = file,
                CarId = carId,
                TrackId = trackId,
                LastWriteUtc = SafeWriteUtc(file),
                LengthBytes = SafeLength(file)
            });
        }
    }

    private static DateTime SafeWriteUtc(string path)
    {
        // DateTime.MinValue marks a timestamp that could not be read.
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return DateTime.MinValue; }
    }

    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    public static SetupSnapshot? ReadSetupFile(string filePath, out string? rawText)
    {
        rawText = null;
        try
        {
            // A blank or missing path, or any read or parse error, gives null instead of an
            // exception.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) return null;
            rawText = File.ReadAllText(filePath);
            return ParseIni(rawText, Path.GetFileNameWithoutExtension(filePath));
        }
        catch
        {
            return null;
        }
    }

    public static SetupSnapshot? ReadSetup(string rootPath, string carId, string trackId, string setupName, out string? rawText, out string? resolvedPath)
    {
        rawText = null;
        resolvedPath = null;
        try
        {
            if (string.IsNullOrWhiteSpace(carId)) return null;
            var dir = ResolveSetupDirectory(rootPath, carId, trackId);
            if (!Directory.Exists(dir)) return null;

            // The fallback order is: the requested name, then generic.ini, then whichever .ini
            // file Directory.GetFiles returns first. The file system decides that order.
            // resolvedPath reports the file that was actually chosen.
            var file = Path.Combine(dir, setupName + ".ini");
            if (!File.Exists(file))
            {
                file = Path.Combine(dir, "generic.ini");
                if (!File.Exists(file))
                {
                    var anyIni = Directory.GetFiles(dir, "*.ini");
                    if (anyIni.Length == 0) return null;
                    file = anyIni[0];
                }
            }

            resolvedPath = file;
            rawText = File.ReadAllText(file);
            // SetupName comes from the resolved file, not from the requested name. Example: asking
            // for "race" when only generic.ini exists yields SetupName "generic".
            return ParseIni(rawText, Path.GetFileNameWithoutExtension(file));
        }
        catch
        {
            return null;
        }
    }

    public static SetupSnapshot ParseIni(string content, string setupName)
    {
        var snapshot = new SetupSnapshot
        {
            SetupName = setupName,
            RecordedAt = DateTime.UtcNow,
            Sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        };

        var current = string.Empty;
        foreach (var raw in content.Split(["\r\n", "\n"], StringSplitOptions.None))
        {
            var line = raw.Trim();
            // Lines starting with ';' or '#' are comments. Comments placed after a value on the
            // same line are not stripped and stay part of the value.
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1].Trim();
                // A repeated section header merges its keys into the existing section instead of
                // replacing it.
                if (!snapshot.Sections.ContainsKey(current))
                    snapshot.Sections[current] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }

            var eq = line.IndexOf('=');
            // Lines with no '=' or an empty key are skipped. So are lines that come before the
            // first section header, because there is no section to hold them.
            if (eq <= 0 || string.IsNullOrEmpty(current)) continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            // For a duplicate key, the last value wins. Example: "[WING_1]" followed by "VALUE=5"
            // stores "5", and ApplySummary then sets RearWing to 5.
            snapshot.Sections[current][key] = value;
        }

        ApplySummary(snapshot);
        return snapshot;
    }

    public static void WriteSetup(string rootPath, string carId, string trackId, string libraryName, SetupSnapshot payload, string? rawText = null)
    {
        if (string.IsNullOrWhiteSpace(libraryName))
            throw new ArgumentException("El nombre del setup es obligatorio.", nameof(libraryName));

        if (!IsSafeFileName(libraryName))
            throw new ArgumentException("El nombre contiene caracteres no válidos para archivo.", nameof(libraryName));

        // The file is always written to root/car/track, with no car-folder fallback. A setup read
        // through the fallback in ResolveSetupDirectory is therefore saved to a different folder.
        var dir = Path.Combine(rootPath, carId, trackId ?? string.Empty);
        Directory.CreateDirectory(dir);

        var target = Path.Combine(dir, libraryName + ".ini");
        var tempPath = target + ".tmp";
        // Non-empty raw text is written exactly as given. This keeps the original ordering and
        // comments, which SerializeSections does not reproduce.
        var content = !string.IsNullOrEmpty(rawText) ? rawText! : SerializeSections(payload);

        // Content is written to "<name>.ini.tmp" as UTF-8 without a BOM, and only then copied over
        // the target. The target is therefore replaced only once the full content exists on disk.
        // If the copy throws, the .tmp file is left behind.
        File.WriteAllText(tempPath, content, new UTF8Encoding(false));
        File.Copy(tempPath, target, overwrite: true);
        File.Delete(tempPath);
    }

    public static string SerializeSections(SetupSnapshot snapshot)
    {
        var sb = new StringBuilder();
        // Sections and keys are emitted in case-insensitive alphabetical order, with a blank line
        // after each section. The original order and comments are lost.
        foreach (var section in snapshot.Sections.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append('[').Append(section.Key).AppendLine("]");
            foreach (var kv in section.Value.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public static bool IsSafeFileName(string name)
        => !string.IsNullOrWhiteSpace(name)
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
           && !name.Contains('\\') && !name.Contains('/');

    private static void ApplySummary(SetupSnapshot snapshot)
    {
        // Brake bias is parsed with the invariant culture, so "0.62" is read the same on every
        // machine. If a section is missing or its value fails to parse, the corresponding snapshot
        // property keeps its existing value.
        if (TryGet(snapshot, "BIAS", "VALUE", out var bias) && float.TryParse(bias, NumberStyles.Float, CultureInfo.InvariantCulture, out var biasVal))
            snapshot.FrontBrakeBias = biasVal;

        // Wing and differential values use int.TryParse with the current culture. A decimal such
        // as "5.5" fails to parse and is ignored.
        if (TryGet(snapshot, "WING_0", "VALUE", out var f) && int.TryParse(f, out var fw))
            snapshot.FrontWing = fw;

        if (TryGet(snapshot, "WING_1", "VALUE", out var r) && int.TryParse(r, out var rw))
            snapshot.RearWing = rw;

        if (TryGet(snapshot, "DIFF_POWER", "VALUE", out var dp) && int.TryParse(dp, out var diffP))
            snapshot.DifferentialPower = diffP;

        if (TryGet(snapshot, "DIFF_COAST", "VALUE", out var dc) && int.TryParse(dc, out var diffC))
            snapshot.DifferentialCoast = diffC;

        // Pressure indexes are 0 for left front, 1 for right front, 2 for left rear and 3 for
        // right rear, all in TyrePressuresCold.
        TryCornerFloat(snapshot, "PRESSURE_LF", "VALUE", 0, snapshot.TyrePressuresCold);
        TryCornerFloat(snapshot, "PRESSURE_RF", "VALUE", 1, snapshot.TyrePressuresCold);
        TryCornerFloat(snapshot, "PRESSURE_LR", "VALUE", 2, snapshot.TyrePressuresCold);
        TryCornerFloat(snapshot, "PRESSURE_RR", "VALUE", 3, snapshot.TyrePressuresCold);
    }

    private static bool TryGet(SetupSnapshot s, string section, string key, out string value)
    {
        value = string.Empty;
        // The tuple expression assigns value and yields true in a single expression. On a miss,
        // value stays an empty string.
        return s.Sections.TryGetValue(section, out var sec) && sec.TryGetValue(key, out var v) && v is not null
            ? (value = v, true).Item2
            : false;
    }

    private static void TryCornerFloat(SetupSnapshot s, string section, string key, int index, float[] target)
    {
        if (!TryGet(s, section, key, out var raw)) return;
        if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var val)) return;
        // Indexes outside the array are ignored, so a shorter pressure array skips the missing
        // corners instead of throwing.
        if (index >= 0 && index < target.Length) target[index] = val;
    }
}
