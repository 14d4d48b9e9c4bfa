/*
 * Looks up a game's install folder from string values under two Codemasters registry roots, trying
 * each root and then each of three value names. FindInstallFolder returns the first normalized
 * folder where ContainsExecutable finds the named executable, either in the folder itself or one
 * level down. EnumerateCandidateFolders yields every existing folder that the values name, without
 * checking for the executable. Both give nothing off Windows, and a read that throws skips only
 * that one value. EpicManifestScanner reuses ContainsExecutable.
 */
using System.IO;
using Microsoft.Win32;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Reads EA App / Codemasters registry install folders.
/// </summary>
public static class EaAppInstallScanner
{
    /// <summary>
    /// The WOW6432Node root is tried before the native root, so a match under it wins.
    /// </summary>
    private static readonly string[] RegistryRoots =
    [
        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Codemasters",
        @"HKEY_LOCAL_MACHINE\SOFTWARE\Codemasters",
    ];

    /// <summary>
    /// Within each root these value names are tried in this order.
    /// </summary>
    private static readonly string[] InstallDirValueNames = ["Install Dir", "InstallDir", "InstallLocation"];

    public static string? FindInstallFolder(string registryKeyName, string executableName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        foreach (var root in RegistryRoots)
        {
            foreach (var valueName in InstallDirValueNames)
            {
                try
                {
                    // The key path is the root plus the caller's key name. A non-string value
                    // becomes null through the as cast and is skipped.
                    var path = Registry.GetValue($@"{root}\{registryKeyName}", valueName, null) as string;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    // Normalizing before the check means the returned path is the same string that
                    // was probed.
                    var normalized = WindowsPathFormat.Normalize(path);
                    if (ContainsExecutable(normalized, executableName))
                    {
                        return normalized;
                    }
                }
                catch
                {
                    // Registry read denied or key missing on this machine.
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Checks the folder and each immediate subfolder, with no deeper recursion. A null, blank or
    /// missing folder gives false.
    /// </summary>
    internal static bool ContainsExecutable(string? folder, string executableName)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return false;
        }

        if (File.Exists(Path.Combine(folder, executableName)))
        {
            return true;
        }

        // Enumerating can throw on an unreadable directory; the catch turns that into false
        // instead of an exception.
        try
        {
            foreach (var sub in Directory.EnumerateDirectories(folder))
            {
                if (File.Exists(Path.Combine(sub, executableName)))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Permission probing only.
        }

        return false;
    }

    /// <summary>
    /// This is a lazy iterator, so no registry read happens until enumeration starts. If several
    /// values name the same folder, that folder is yielded more than once.
    /// </summary>
    internal static IEnumerable<string> EnumerateCandidateFolders(string registryKeyName)
    {
        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        foreach (var root in RegistryRoots)
        {
            foreach (var valueName in InstallDirValueNames)
            {
                // A yield cannot sit inside a try that has a catch, so the value is captured here
                // and yielded after the try.
                string? folder = null;
                try
                {
                    var raw = Registry.GetValue($@"{root}\{registryKeyName}", valueName, null) as string;
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        folder = WindowsPathFormat.Normalize(raw);
                    }
                }
                catch
                {
                    // Registry read denied or key missing; skip this value.
                }

                if (folder is not null && Directory.Exists(folder))
                {
                    yield return folder;
                }
            }
        }
    }
}
