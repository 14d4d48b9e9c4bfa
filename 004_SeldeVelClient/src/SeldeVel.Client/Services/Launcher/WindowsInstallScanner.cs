/*
 * Looks for iRacing, which is not installed through Steam. It first checks fixed Program Files
 * locations, then searches the Windows uninstall registry for an entry whose display name contains
 * a given text. It returns the first existing folder found, or null.
 */
using System.IO;
using Microsoft.Win32;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Best-effort scanners for known Windows titles that are NOT installed through Steam
/// (iRacing). Returns null when nothing is detected — these titles
/// may legitimately be absent.
/// </summary>
public static class WindowsInstallScanner
{
    public static string? FindIRacing()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "iRacing"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "iRacing")
        };
        // The Program Files folder is checked before the Program Files (x86) folder, and both are
        // checked before the registry.
        foreach (var c in candidates) if (Directory.Exists(c)) return c;
        return FindUninstallLocation("iracing");
    }

    private static string? FindUninstallLocation(string nameContains)
    {
        // The Registry API is Windows-only, so other systems report nothing.
        if (!OperatingSystem.IsWindows()) return null;
        var bases = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };
        // Search order is HKLM then HKCU, each with the native and then the WOW6432Node uninstall
        // key; the first hit wins.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var basePath in bases)
            {
                try
                {
                    using var key = hive.OpenSubKey(basePath);
                    if (key is null) continue;
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        // Each entry has its own try, so one unreadable subkey doesn't stop the
                        // scan of its siblings.
                        try
                        {
                            using var entry = key.OpenSubKey(sub);
                            if (entry is null) continue;
                            var display = entry.GetValue("DisplayName") as string;
                            if (string.IsNullOrWhiteSpace(display)) continue;
                            // A substring match ignoring case, so a name such as "iRacing
                            // Simulator" also matches "iracing".
                            if (!display.Contains(nameContains, StringComparison.OrdinalIgnoreCase)) continue;
                            var loc = entry.GetValue("InstallLocation") as string;
                            // Entries with a blank InstallLocation or a folder that no longer
                            // exists are skipped, and the search continues.
                            if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                                return loc;
                        }
                        catch { /* ignore */ }
                    }
                }
                catch { /* ignore */ }
            }
        }
        return null;
    }
}
