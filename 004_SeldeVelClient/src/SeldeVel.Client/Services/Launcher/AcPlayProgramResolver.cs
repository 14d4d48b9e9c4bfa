using System.IO;

namespace SeldeVel.Client.Services.Launcher;

/// <summary>
/// Resolves the game executable (<c>acs.exe</c>) for launches. Never trust the launcher's
/// <c>"path"</c> alone — it can be stale.
/// </summary>
public static class AcPlayProgramResolver
{
    /// <summary>Launch binary under the install root (never <c>AssettoCorsa.exe</c>).</summary>
    public const string GameExecutableFileName = "acs.exe";

    /// <summary>
    /// Resolved executable under the given install root, or null when missing.
    /// </summary>
    public static string? ResolveChallengeExecutable(
        string? installRoot,
        Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        // Relative roots are rejected so that Path.Combine cannot resolve against the current
        // working directory.
        if (string.IsNullOrWhiteSpace(installRoot) || !Path.IsPathFullyQualified(installRoot))
        {
            return null;
        }

        var candidate = Path.Combine(installRoot, GameExecutableFileName);
        return fileExists(candidate) ? candidate : null;
    }

    /// <summary>
    /// Launcher path first (when it names acs.exe or AssettoCorsa.exe),
    /// then the detected install root.
    /// </summary>
    public static string? ResolveFromLauncher(
        string? playPath,
        string? detectedRoot = null,
        Func<string, bool>? fileExists = null)
    {
        fileExists ??= File.Exists;
        if (!string.IsNullOrWhiteSpace(playPath) && Path.IsPathFullyQualified(playPath))
        {
            var fileName = Path.GetFileName(playPath);
            if (string.Equals(fileName, GameExecutableFileName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fileName, "AssettoCorsa.exe", StringComparison.OrdinalIgnoreCase))
            {
                // Only the launcher path's folder is reused. acs.exe is always probed there, even
                // when the path named AssettoCorsa.exe.
                var trusted = ResolveChallengeExecutable(Path.GetDirectoryName(playPath), fileExists);
                if (trusted is not null)
                {
                    return trusted;
                }
            }
        }

        // Reached when playPath is blank, relative or names another file, or when its folder lacks
        // acs.exe. A null detectedRoot then yields null.
        return ResolveChallengeExecutable(detectedRoot, fileExists);
    }
}
