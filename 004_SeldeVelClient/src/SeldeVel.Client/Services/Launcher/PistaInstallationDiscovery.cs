/*
 * Locates a game installation and confirms it by inspecting files on disk, starting from Steam's
 * library metadata, from a path the user picked, or from a setups folder. FindSteam reads Steam's
 * library list and each library's app manifest through SteamKeyValues, then passes the candidate
 * folder to Inspect. The manual and setup-root entry points normalise their input and reach the
 * same Inspect. Inspect requires four files with no reparse point on their paths and checks a
 * marker file's exact content. Every failure, including I/O and access errors, ends as null rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SeldeVel.Client.Services.Launcher
{
    public static class PistaInstallationDiscovery
    {
        public const string SteamAppId = "2434120";
        private const string DataFolder = "PISTAMotorsport_Data";
        private const string ExecutableName = "PISTAMotorsport.exe";

        public static PistaInstallation? FindSteam() => FindSteam(SteamLibraryScanner.GetSteamPath());

        public static PistaInstallation? FindSteam(string? steamRoot)
        {
            // Only absolute roots are accepted, so a relative path is never resolved against the
            // process's current directory.
            if (string.IsNullOrWhiteSpace(steamRoot) || !Path.IsPathFullyQualified(steamRoot)) return null;
            foreach (var library in LibraryRoots(steamRoot))
            {
                // A missing or unparsable manifest makes Read return null, which the
                // null-conditional chain turns into a skipped library.
                var manifest = SteamKeyValues.Read(Path.Combine(library, "steamapps", $"appmanifest_{SteamAppId}.acf"))?.Child("AppState");
                string? folder = manifest?.Value("installdir");
                // The appid inside the manifest must match as well as the file name, and
                // installdir must be a single plain folder name, so the combined path stays inside
                // steamapps/common.
                if (manifest?.Value("appid") != SteamAppId || !SafeFolder(folder)) continue;
                var installation = Inspect(Path.Combine(library, "steamapps", "common", folder!), InstallSource.SteamLibrary, manifest.Value("buildid"));
                // The first library whose folder passes Inspect is returned, and the remaining
                // libraries are not scanned.
                if (installation is not null) return installation;
            }
            return null;
        }

        /// <summary>
        /// Accepts either the game folder or the executable itself. Any other existing file is
        /// rejected; for example, selecting UnityPlayer.dll returns null.
        /// </summary>
        public static PistaInstallation? FromManualPath(string? selectedPath)
        {
            if (string.IsNullOrWhiteSpace(selectedPath) || !Path.IsPathFullyQualified(selectedPath)) return null;
            try
            {
                string path = Path.GetFullPath(selectedPath);
                if (File.Exists(path))
                {
                    if (!Path.GetFileName(path).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase)) return null;
                    path = Path.GetDirectoryName(path)!;
                }
                return Inspect(path, InstallSource.KnownPath, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Walks back from a setups folder to the installation root. The folder must be named
        /// Setups and sit directly inside the data folder, so
        /// C:\Games\Pista\PISTAMotorsport_Data\Setups resolves to C:\Games\Pista, which
        /// FromManualPath then validates.
        /// </summary>
        public static PistaInstallation? FromSetupRoot(string? setupRoot)
        {
            if (string.IsNullOrWhiteSpace(setupRoot) || !Path.IsPathFullyQualified(setupRoot)) return null;
            try
            {
                // Trimming the trailing separator lets a path ending in Setups\ still yield the
                // name Setups for the check below.
                string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(setupRoot));
                var parent = Directory.GetParent(root);
                if (!Path.GetFileName(root).Equals("Setups", StringComparison.OrdinalIgnoreCase)
                    || parent?.Name.Equals(DataFolder, StringComparison.OrdinalIgnoreCase) != true) return null;
                return FromManualPath(parent.Parent?.FullName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// The Steam root is listed first, followed by every libraryfolders entry whose key is all
        /// digits. Each path comes from a nested path value or from the entry's own text. Relative
        /// paths are dropped, and duplicates are removed case-insensitively.
        /// </summary>
        private static IEnumerable<string> LibraryRoots(string steamRoot)
        {
            var roots = new List<string> { steamRoot };
            var levels = SteamKeyValues.Read(Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf"))?.Child("libraryfolders");
            if (levels?.Children is not null)
            {
                foreach (var pair in levels.Children.Where(pair => pair.Key.Length > 0 && pair.Key.All(char.IsAsciiDigit)))
                {
                    string? path = pair.Value.Value("path") ?? pair.Value.Text;
                    if (!string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path)) roots.Add(path);
                }
            }
            return roots.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static PistaInstallation? Inspect(string root, InstallSource source, string? buildId)
        {
            try
            {
                root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
                string data = Path.Combine(root, DataFolder);
                string exe = Path.Combine(root, ExecutableName);
                string markerPath = Path.Combine(data, "app.info");
                // All four files must exist, and LinkedPath checks each of them and every ancestor
                // folder, so a junction or symlink anywhere above a required file rejects the
                // install.
                string[] required = [exe, Path.Combine(root, "UnityPlayer.dll"), Path.Combine(data, "Managed", "Assembly-CSharp.dll"), markerPath];
                if (!Directory.Exists(root) || required.Any(path => !File.Exists(path) || LinkedPath(path))) return null;

                using var marker = new FileStream(markerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The marker must be 1 to 4096 bytes long, and this is checked before the buffer
                // is allocated.
                if (marker.Length is <= 0 or > 4096) return null;
                var bytes = new byte[marker.Length];
                marker.ReadExactly(bytes);
                // An extra byte after Length bytes means the file grew while it was open, so the
                // read is refused.
                if (marker.ReadByte() != -1) return null;
                // The decoder throws on invalid UTF-8, and the exception is caught below as an
                // ArgumentException. A leading BOM is removed and blank lines are ignored.
                var lines = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF')
                    .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
                // Exactly these two lines must be present, in this order, compared
                // case-sensitively after trimming.
                if (!lines.SequenceEqual(["REG Simulations", "PISTAMotorsport"], StringComparer.Ordinal)) return null;
                // A build id is kept only when it is a non-empty run of ASCII digits. Manual and
                // setup-root paths pass null, so those installs carry no build id.
                return new PistaInstallation(root, exe, Path.Combine(data, "Setups"), source, string.IsNullOrEmpty(buildId) || !buildId.All(char.IsAsciiDigit) ? null : buildId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
        }

        /// <summary>
        /// Rejects blank names, dot segments, names ending in a dot or space, control characters
        /// and characters reserved in Windows file names.
        /// </summary>
        private static bool SafeFolder(string? folder) => !string.IsNullOrWhiteSpace(folder)
            && folder != "." && folder != ".." && !folder.EndsWith('.') && !folder.EndsWith(' ')
            && !folder.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c));

        /// <summary>
        /// Climbs from the path to its root through GetDirectoryName, which returns null past the
        /// root and ends the loop. Any existing component with the ReparsePoint attribute makes the
        /// method return true.
        /// </summary>
        private static bool LinkedPath(string path)
        {
            for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            {
                if ((File.Exists(current) || Directory.Exists(current)) && ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)) return true;
            }
            return false;
        }
    }
}
