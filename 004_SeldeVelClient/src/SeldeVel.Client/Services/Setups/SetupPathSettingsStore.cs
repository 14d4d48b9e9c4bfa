/*
 * Remembers a setup root folder for each simulator id in a "paths.json" file under a settings
 * directory. The constructor requires an absolute directory, creates it and loads the file into an
 * in-memory map. GetRoot prefers a stored non-blank path and otherwise falls back to a
 * per-simulator default. SetRoot updates the map and rewrites the whole file at once.
 */
using System.IO;
using System.Text.Json;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// Remembers a user-selected setup root per simulator in the local app settings.
/// </summary>
public sealed class SetupPathSettingsStore
{
    /// <summary>Initializes a new instance.</summary>
    public SetupPathSettingsStore() : this(Path.Combine(SeldeVel.Shared.LocalApp.LocalAppSettings.DirectoryPath, "setups")) { }

    /// <summary>Initializes a new instance.</summary>
    public SetupPathSettingsStore(string dir) {
        // Relative paths are rejected, so the file location never depends on the current working
        // directory.
        if (!Path.IsPathFullyQualified(dir)) {
            throw new ArgumentException("An absolute settings root is required.", nameof(dir));
        }

        // The directory is created up front so a later Save can write the file without checking.
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "paths.json");
        // Load must run after _filePath is set, because it reads from that path.
        Load();
    }

    private readonly string _filePath;
    /// <summary>
    /// Keys start out case-insensitive, so "AMS2" and "ams2" refer to the same entry.
    /// </summary>
    private Dictionary<string, string> _roots = new(StringComparer.OrdinalIgnoreCase); // simId → absolute path

    /// <summary>
    /// Gets the root used for the active selection.
    /// </summary>
    public string GetRoot(string simulatorId) {
        // A stored blank value counts as unset. Four ids have fallbacks, and any other id without
        // a stored path yields an empty string, as does Pista when no Steam installation is found.
        return _roots.TryGetValue(simulatorId, out string? root) && !string.IsNullOrWhiteSpace(root)
            ? root
            : simulatorId.Equals("assetto_corsa", StringComparison.OrdinalIgnoreCase)
                ? AssettoCorsaSetupIO.GetDefaultRoot()
                : simulatorId.Equals("ams2", StringComparison.OrdinalIgnoreCase)
                    ? Ams2SetupIO.GetDefaultRoot()
                    : simulatorId.Equals("lmu", StringComparison.OrdinalIgnoreCase)
                        ? LmuDefaultRoot()
                        : simulatorId.Equals("pista_motorsport", StringComparison.OrdinalIgnoreCase)
                            ? Launcher.PistaInstallationDiscovery.FindSteam()?.SetupRoot ?? string.Empty
                        : string.Empty;
    }

    /// <summary>LMU's setup root inside the installation's UserData folder.</summary>
    private static string LmuDefaultRoot() {
        var evidence = Launcher.InstallDetectionService.Detect("lmu");
        // If the install is not detected or its path is blank, the result is empty. Otherwise it
        // is DetectedPath\UserData\player\Settings.
        return evidence.IsInstalled && !string.IsNullOrWhiteSpace(evidence.DetectedPath)
            ? Path.Combine(evidence.DetectedPath!, "UserData", "player", "Settings")
            : string.Empty;
    }

    /// <summary>
    /// Sets the root for the operation.
    /// </summary>
    public void SetRoot(string simulatorId, string rootPath) {
        // This overwrites any earlier entry, and the full map is written to disk immediately.
        _roots[simulatorId] = rootPath;
        Save();
    }

    private void Load() {
        try {
            // Without a file, the map stays empty and every lookup uses the defaults.
            if (!File.Exists(_filePath)) return;
            string json = File.ReadAllText(_filePath);
            _roots = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                     ?? new(StringComparer.OrdinalIgnoreCase);
        } catch {
            _roots = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    private void Save() {
        string json = JsonSerializer.Serialize(_roots, new JsonSerializerOptions { WriteIndented = true });
        // The file is replaced whole, and write errors propagate to the SetRoot caller.
        File.WriteAllText(_filePath, json);
    }
}
