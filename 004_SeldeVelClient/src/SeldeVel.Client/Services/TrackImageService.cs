/*
 * Finds image files for cards. For Assetto Corsa it looks for the track's preview.png under the
 * Steam install, in the folder the track name resolves to. For any simulator it looks for a
 * per-title jpg under the program's Assets/Images. Both lookups return null rather than a path
 * that does not exist.
 */
using SeldeVel.Client.Services.Launcher;
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services;

/// <summary>
/// Pictures for session and title cards: a track's own preview from the simulator's install where the
/// simulator ships one (Assetto Corsa: content/tracks/&lt;track&gt;/ui[/&lt;layout&gt;]/preview.png), else the
/// title's default image from Assets/Images beside the program.
/// </summary>
public static class TrackImageService
{
    public static string? GetAssettoCorsaInstallPath() => SteamLibraryScanner.FindCommonFolder("assettocorsa");

    public static string? ResolveTrackImagePath(string? simulatorId, string? trackName)
    {
        // Only a named Assetto Corsa track with a found install gets a preview path; every other
        // case returns null.
        if (string.IsNullOrWhiteSpace(trackName)
            || SimulatorIdMap.ToCatalogId(simulatorId) != CatalogId.Assetto
            || GetAssettoCorsaInstallPath() is not { } install)
            return null;

        var folder = AssettoCorsaContentNames.ResolveTrackFolderId(install, trackName);
        var ui = Path.Combine(install, "content", "tracks", folder, "ui");
        var preview = Path.Combine(ui, "preview.png");
        if (File.Exists(preview)) return preview;
        try
        {
            // Without a top-level preview, takes the first preview.png anywhere below ui (layout
            // subfolders), ordered case-insensitively so the pick is stable; an unreadable folder
            // yields null.
            return Directory.Exists(ui)
                ? Directory.EnumerateFiles(ui, "preview.png", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static string? GetDefaultSimulatorImagePath(string? simulatorId)
    {
        if (string.IsNullOrWhiteSpace(simulatorId)) return null;
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Images",
            SimulatorIdMap.ToTrackImageId(simulatorId) + ".jpg");
        return File.Exists(path) ? path : null;
    }
}
