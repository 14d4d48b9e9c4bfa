/*
 * Checks whether a stored session file path resolves to a location inside a session's own
 * directory and crosses no symbolic link or other reparse point under a storage root.
 * TryResolveExclusive is the entry point: it rejects malformed input, resolves the path to a full
 * path, tests containment with IsInside, then walks the path with HasReparsePointBelow. Path
 * comparisons ignore case on Windows and are exact elsewhere.
 */
using System;
using System.IO;

namespace SeldeVel.Shared.Telemetry.Storage;

internal static class SessionLocalPathGuard
{
    private static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Appending the separator stops a prefix test from matching a sibling, so "/d/s1" does not
    /// contain "/d/s10/x".
    /// </summary>
    public static string WithTrailingSeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The directory itself is not inside: "/d/s1" fails against "/d/s1/".
    /// </summary>
    public static bool IsInside(string directory, string candidate)
    {
        var normalizedDirectory = WithTrailingSeparator(Path.GetFullPath(directory));
        return Path.GetFullPath(candidate).StartsWith(normalizedDirectory, Comparison);
    }

    public static bool SamePath(string a, string b)
    {
        return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), Comparison);
    }

    /// <summary>
    /// Returns true for anything it cannot vouch for, including a target outside root, a target
    /// equal to root, or a root that is itself a reparse point.
    /// </summary>
    public static bool HasReparsePointBelow(string root, string target)
    {
        var full = Path.GetFullPath(target);
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootInfo = new DirectoryInfo(normalizedRoot);
        if (rootInfo.Exists && (rootInfo.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return true;
        }

        if (!full.StartsWith(WithTrailingSeparator(normalizedRoot), Comparison))
        {
            return true;
        }

        var parts = full[(normalizedRoot.Length + 1)..]
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        var current = normalizedRoot;
        foreach (var part in parts)
        {
            current = Path.Combine(current, part);
            System.IO.FileSystemInfo info = Directory.Exists(current)
                ? new DirectoryInfo(current)
                : new FileInfo(current);
            // LinkTarget is read before Exists, so a link whose target is missing is still
            // reported.
            if (info.LinkTarget != null)
            {
                return true;
            }

            // The first missing component ends the walk, since nothing deeper can exist yet.
            if (!info.Exists)
            {
                return false;
            }

            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
        }

        return false;
    }

    public static bool TryResolveExclusive(
        string root,
        string baseDirectory,
        string exclusiveDirectory,
        string stored,
        out string full,
        out string reason)
    {
        full = "";
        reason = "";
        if (string.IsNullOrWhiteSpace(stored) || stored.IndexOf('\0') >= 0)
        {
            reason = "empty-or-invalid-path";
            return false;
        }

        try
        {
            // With root "/d", base and exclusive "/d/s1" and stored "../s2/x", the full path
            // "/d/s2/x" fails IsInside.
            var candidate = Path.IsPathRooted(stored)
                ? stored
                : Path.Combine(baseDirectory, stored.Replace('/', Path.DirectorySeparatorChar));
            // On Windows, forms such as "\x" or "C:x" are rooted but depend on the current drive
            // or directory, so they are refused.
            if (Path.IsPathRooted(stored) && !Path.IsPathFullyQualified(stored))
            {
                reason = "path-not-fully-qualified";
                return false;
            }

            candidate = Path.GetFullPath(candidate);
            if (!IsInside(exclusiveDirectory, candidate))
            {
                reason = "outside-exclusive-session-space";
                return false;
            }

            if (HasReparsePointBelow(root, candidate))
            {
                reason = "reparse-point";
                return false;
            }

            full = candidate;
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            reason = "invalid-path";
            return false;
        }
    }
}
