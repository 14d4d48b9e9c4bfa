/*
 * Finds Steam game folders on Windows. It reads the Steam install folder from the registry, adds
 * the extra library folders listed in libraryfolders.vdf, and then lists each library's
 * steamapps\common subfolders. Registry, file and directory errors are swallowed, so callers get
 * null or fewer results rather than exceptions.
 */
using System.IO;
using Microsoft.Win32;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Best-effort Steam library enumeration (HKCU registry + libraryfolders.vdf). Finds a
/// game folder under any configured Steam library. Returns null when nothing is detected —
/// Steam or the game may legitimately be absent.
/// </summary>
public static class SteamLibraryScanner
{
    public static string? GetSteamPath()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            // The per-user SteamPath is tried first; the machine-wide InstallPath under
            // Wow6432Node is used only when it is missing or empty.
            var hkcu = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
            if (!string.IsNullOrEmpty(hkcu)) return WindowsPathFormat.Normalize(hkcu);
            var hklm = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Valve\Steam",
                "InstallPath", null) as string;
            if (!string.IsNullOrEmpty(hklm)) return WindowsPathFormat.Normalize(hklm);
        }
        catch { /* ignore */ }
        return null;
    }

    public static IReadOnlyList<string> GetLibraryRoots()
    {
        var steam = GetSteamPath();
        if (string.IsNullOrEmpty(steam)) return Array.Empty<string>();

        // The Steam folder itself always comes first, so its games are found before those in other
        // libraries.
        var roots = new List<string> { steam };
        var vdfPath = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdfPath)) return roots;

        try
        {
            foreach (var raw in File.ReadAllLines(vdfPath))
            {
                // Only lines with a "path" key carry library folders. Tab separation is tried
                // first, then spaces. For example, the tab-separated line "path" "D:\\Games" gives
                // the second token, which loses its quotes and becomes D:\Games once the doubled
                // backslashes are undone.
                if (!raw.Contains("\"path\"", StringComparison.OrdinalIgnoreCase)) continue;
                var parts = raw.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    parts = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2) continue;
                var value = WindowsPathFormat.Normalize(parts[1].Trim('"', ' ', '\t').Replace("\\\\", "\\"));
                // Listed folders that no longer exist are left out.
                if (Directory.Exists(value)) roots.Add(value);
            }
        }
        catch { /* ignore */ }

        // Removes duplicates case-insensitively, for example when the vdf also lists the Steam
        // folder.
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static IEnumerable<string> EnumerateCommonFolders()
    {
        // Lazy, so FindCommonFolder stops scanning at its first match.
        foreach (var root in GetLibraryRoots())
        {
            var common = Path.Combine(root, "steamapps", "common");
            if (!Directory.Exists(common)) continue;
            IEnumerable<string> dirs;
            // A library whose common folder can't be listed is skipped rather than ending the
            // scan.
            try { dirs = Directory.EnumerateDirectories(common); }
            catch { continue; }
            foreach (var dir in dirs) yield return dir;
        }
    }

    public static string? FindCommonFolder(string folderName)
    {
        foreach (var dir in EnumerateCommonFolders())
        {
            // Compares only the last path segment, ignoring case, against the game's folder name.
            if (string.Equals(Path.GetFileName(dir), folderName, StringComparison.OrdinalIgnoreCase))
                return dir;
        }
        return null;
    }
}
