/*
 * Finds a game's install folder from Epic Games Launcher .item manifests, which are JSON files
 * under the common application data directory. FindInstallFolder returns the first manifest whose
 * InstallLocation, once normalized, holds the named executable according to
 * EaAppInstallScanner.ContainsExecutable. HasInstalledAddOn uses the same install check to pick
 * the game's manifests. It then looks in their ExpectingDLCInstalled object for a key that
 * contains the catalog item id and has the value true. An unreadable folder or manifest yields
 * null or false instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Finds the install folder from Epic Games Launcher <c>.item</c> manifests (instant, local).
/// </summary>
public static class EpicManifestScanner
{
    /// <summary>
    /// The path is recomputed on each access rather than cached.
    /// </summary>
    private static string ManifestsFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");

    public static string? FindInstallFolder(string executableName)
    {
        if (!Directory.Exists(ManifestsFolder))
        {
            return null;
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(ManifestsFolder, "*.item");
        }
        catch
        {
            return null;
        }

        // The first match in GetFiles order wins, and that order is not sorted here.
        foreach (var file in files)
        {
            var folder = TryReadInstallLocation(file, executableName);
            if (folder is not null)
            {
                return folder;
            }
        }

        return null;
    }

    public static bool HasInstalledAddOn(string executableName, string catalogItemId)
    {
        if (!Directory.Exists(ManifestsFolder) || string.IsNullOrWhiteSpace(catalogItemId))
        {
            return false;
        }

        string[] files;
        try
        {
            files = Directory.GetFiles(ManifestsFolder, "*.item");
        }
        catch
        {
            return false;
        }

        foreach (var file in files)
        {
            // Only manifests that resolve to this game's install are checked for the add-on. A
            // matching flag in another game's manifest is ignored.
            if (TryReadInstallLocation(file, executableName) is null)
            {
                continue;
            }

            if (ManifestReportsAddOn(file, catalogItemId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The key match is a case-insensitive substring test. For example, the id "X1" matches the key
    /// "pre_X1", which counts when its value is true. Only a JSON true counts: false, strings and
    /// numbers do not. A read or parse error gives false.
    /// </summary>
    private static bool ManifestReportsAddOn(string manifestPath, string catalogItemId)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("ExpectingDLCInstalled", out var dlc) || dlc.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var prop in dlc.EnumerateObject())
            {
                if (!prop.Name.Contains(catalogItemId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (prop.Value.ValueKind == JsonValueKind.True)
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static string? TryReadInstallLocation(string manifestPath, string executableName)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(manifestPath));
            var root = doc.RootElement;
            if (!root.TryGetProperty("InstallLocation", out var installEl))
            {
                return null;
            }

            // GetString throws when InstallLocation is not a string, and the outer catch turns
            // that into null.
            var install = installEl.GetString();
            if (string.IsNullOrEmpty(install))
            {
                return null;
            }

            // The manifest is rejected only when LaunchExecutable is non-empty, does not end with
            // the executable name, and the raw install folder lacks the executable. For example,
            // "bin/other.exe" with no executable in the folder gives null. Otherwise the
            // normalized check below still decides the result.
            if (root.TryGetProperty("LaunchExecutable", out var launchEl))
            {
                var launch = launchEl.GetString();
                if (!string.IsNullOrEmpty(launch)
                    && !launch.EndsWith(executableName, StringComparison.OrdinalIgnoreCase)
                    && !EaAppInstallScanner.ContainsExecutable(install, executableName))
                {
                    return null;
                }
            }

            var normalized = WindowsPathFormat.Normalize(install);
            return EaAppInstallScanner.ContainsExecutable(normalized, executableName) ? normalized : null;
        }
        catch
        {
            return null;
        }
    }
}
