/*
 * Translates between Assetto Corsa folder IDs and the display names shown in the game UI, and
 * pulls car and track IDs out of setup file paths. A path is first read relative to a setups root
 * as car/track/file, and otherwise from the file's two parent folders. Display names come from a
 * regex match on ui_car.json or ui_track.json under the install's content folders, and are kept in
 * process-wide static caches. Reverse lookups build a name-to-folder index for one install path
 * when first needed, and building it also fills the display-name caches.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using SeldeVel.Shared.DTOs;

namespace SeldeVel.Shared.Setups;

/// <summary>
/// Extrae IDs internos del juego desde rutas guardadas y traduce a nombres UI desde <c>ui_car.json</c> /
/// <c>ui_track.json</c>.
/// </summary>
public static class AssettoCorsaContentNames
{
  public const string SimulatorId = "assetto_corsa";

  /// <summary>
  /// Keyed only by folder ID, case-insensitive. A folder with no readable UI name is cached as its
  /// own ID, so later calls skip the disk.
  /// </summary>
  private static readonly ConcurrentDictionary<string, string> CarCache = new(StringComparer.OrdinalIgnoreCase);
  private static readonly ConcurrentDictionary<string, string> TrackCache = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Captures the first "name" string value anywhere in the text, even a nested one, up to the next
  /// double quote.
  /// </summary>
  private static readonly Regex UiNameRegex = new("\"name\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled);
  /// <summary>
  /// Reverse index from display name to folder ID. When two folders share a name, the folder
  /// enumerated last wins.
  /// </summary>
  private static readonly ConcurrentDictionary<string, string> CarNameToFolder = new(StringComparer.OrdinalIgnoreCase);
  private static readonly ConcurrentDictionary<string, string> TrackNameToFolder = new(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Install path each index was built for. A different path, compared case-insensitively, triggers
  /// a rebuild.
  /// </summary>
  private static string? _indexedCarsInstall;
  private static string? _indexedTracksInstall;

  /// <summary>
  /// Si <paramref name="filePath"/> cuelga de <c>{setupsRoot}/{carId}/{trackId}/...</c>, devuelve carId y trackId;
  /// si no, los toma de las dos carpetas que contienen el archivo (coche y circuito).
  /// </summary>
  public static bool TryParseSetupFilePath(string setupsRoot, string filePath, out string carId, out string trackId, out string nativeName)
  {
    carId = string.Empty;
    trackId = string.Empty;
    nativeName = string.Empty;

    if (string.IsNullOrWhiteSpace(filePath))
    {
      return false;
    }

    string full;
    try
    {
      // Normalising relative segments lets the root prefix check work. A path the platform rejects
      // throws here and yields false.
      full = Path.GetFullPath(filePath);
    }
    catch
    {
      return false;
    }

    if (!full.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
    {
      return false;
    }

    // For "race.ini" this gives "race". A file named only ".ini" gives an empty name and fails.
    nativeName = Path.GetFileNameWithoutExtension(full);
    if (string.IsNullOrWhiteSpace(nativeName))
    {
      return false;
    }

    // Root-relative parsing is tried first. Without a usable root, C:\x\car\track\race.ini still
    // yields car and track from its parents.
    if (TryParseRelativeToRoot(setupsRoot, full, out carId, out trackId))
    {
      return true;
    }

    return TryParseFromParents(full, out carId, out trackId);
  }

  public static string ResolveCarDisplayName(string? acInstallPath, string carFolderId)
  {
    if (string.IsNullOrWhiteSpace(carFolderId))
    {
      return string.Empty;
    }

    if (CarCache.TryGetValue(carFolderId, out var cached))
    {
      return cached;
    }

    // The folder ID is the label when there is no install path or the JSON has no name.
    var label = carFolderId;
    if (!string.IsNullOrWhiteSpace(acInstallPath))
    {
      var carUi = Path.Combine(acInstallPath, "content", "cars", carFolderId, "ui", "ui_car.json");
      var fromJson = ReadUiName(carUi);
      if (!string.IsNullOrWhiteSpace(fromJson))
      {
        label = fromJson;
      }
    }

    // Stored even when the label is just the folder ID.
    CarCache[carFolderId] = label;
    return label;
  }

  /// <summary>
  /// Intenta resolver el carid (ej: ferrari_458_gt2, tatuusfa1-ssc) a partir del nombre de display
  /// o del nombre de carpeta. Retorna el carid si lo encuentra, o el input si ya estaba correcto.
  /// </summary>
  public static string ResolveCarFolderId(string? acInstallPath, string? carIdOrDisplayName)
  {
    if (string.IsNullOrWhiteSpace(carIdOrDisplayName))
    {
      return string.Empty;
    }

    var input = carIdOrDisplayName.Trim();

    if (string.IsNullOrWhiteSpace(acInstallPath))
    {
      return input;
    }

    // An input that already names an existing car folder is returned without building the index.
    if (Directory.Exists(Path.Combine(acInstallPath, "content", "cars", input)))
    {
      return input;
    }

    // The index lookup ignores case. Unmatched input comes back trimmed and otherwise unchanged.
    EnsureCarNameIndex(acInstallPath);
    if (CarNameToFolder.TryGetValue(input, out var folderId))
    {
      return folderId;
    }

    return input;
  }

  public static string ResolveTrackDisplayName(string? acInstallPath, string trackFolderId)
  {
    if (string.IsNullOrWhiteSpace(trackFolderId))
    {
      return string.Empty;
    }

    // The special "generic" folder maps to a fixed Spanish label before any cache or disk access,
    // and is never cached.
    if (string.Equals(trackFolderId, "generic", StringComparison.OrdinalIgnoreCase))
    {
      return "Genérico";
    }

    if (TrackCache.TryGetValue(trackFolderId, out var cached))
    {
      return cached;
    }

    var label = trackFolderId;
    if (!string.IsNullOrWhiteSpace(acInstallPath))
    {
      var trackRoot = Path.Combine(acInstallPath, "content", "tracks", trackFolderId);
      var fromJson = ReadTrackUiName(trackRoot, trackFolderId);
      if (!string.IsNullOrWhiteSpace(fromJson))
      {
        label = fromJson;
      }
    }

    TrackCache[trackFolderId] = label;
    return label;
  }

  /// <summary>
  /// Intenta resolver el trackid (ej: monza, asphalt-sardegna_2023) a partir del nombre de display
  /// o del nombre de carpeta. Retorna el trackid si lo encuentra, o el input si ya estaba correcto.
  /// </summary>
  public static string ResolveTrackFolderId(string? acInstallPath, string? trackIdOrDisplayName)
  {
    if (string.IsNullOrWhiteSpace(trackIdOrDisplayName))
    {
      return string.Empty;
    }

    var input = trackIdOrDisplayName.Trim();

    // Accepts the accented and unaccented label and the ID itself, reversing the special case in
    // ResolveTrackDisplayName.
    if (string.Equals(input, "Genérico", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(input, "Generico", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(input, "generic", StringComparison.OrdinalIgnoreCase))
    {
      return "generic";
    }

    if (string.IsNullOrWhiteSpace(acInstallPath))
    {
      return input;
    }

    if (Directory.Exists(Path.Combine(acInstallPath, "content", "tracks", input)))
    {
      return input;
    }

    EnsureTrackNameIndex(acInstallPath);
    if (TrackNameToFolder.TryGetValue(input, out var folderId))
    {
      return folderId;
    }

    return input;
  }

  /// <summary>
  /// Lee <c>[CAR] MODEL=</c> como carid (ej: ferrari_458_gt2).
  /// </summary>
  public static string? TryGetCarFolderFromSnapshot(SetupSnapshot? snapshot)
  {
    // Returns null when the snapshot, its sections, the CAR section or a non-blank MODEL value is
    // absent.
    if (snapshot?.Sections is null)
    {
      return null;
    }

    if (!snapshot.Sections.TryGetValue("CAR", out var car))
    {
      return null;
    }

    if (!car.TryGetValue("MODEL", out var model) || string.IsNullOrWhiteSpace(model))
    {
      return null;
    }

    return model.Trim();
  }

  private static void EnsureCarNameIndex(string? acInstallPath)
  {
    // The index is reused only for the same install and only when it is non-empty. An install with
    // no named cars is rescanned on every call.
    if (string.Equals(_indexedCarsInstall, acInstallPath, StringComparison.OrdinalIgnoreCase) &&
        CarNameToFolder.Count is not 0)
    {
      return;
    }

    CarNameToFolder.Clear();
    _indexedCarsInstall = acInstallPath;

    // The only caller has already rejected a blank install path before reaching this point.
    var carsRoot = Path.Combine(acInstallPath!, "content", "cars");
    if (!Directory.Exists(carsRoot))
    {
      return;
    }

    // An enumeration error ends the scan quietly and keeps the entries added so far.
    try
    {
      foreach (var carDir in Directory.EnumerateDirectories(carsRoot))
      {
        var folderId = Path.GetFileName(carDir);
        if (string.IsNullOrWhiteSpace(folderId))
        {
          continue;
        }

        var uiName = ReadUiName(Path.Combine(carDir, "ui", "ui_car.json"));
        if (!string.IsNullOrWhiteSpace(uiName))
        {
          CarNameToFolder[uiName] = folderId;
          // Also seeds the display-name cache, so a later ResolveCarDisplayName needs no file
          // read.
          CarCache[folderId] = uiName;
        }
      }
    }
    catch
    {
    }
  }

  private static void EnsureTrackNameIndex(string? acInstallPath)
  {
    if (string.Equals(_indexedTracksInstall, acInstallPath, StringComparison.OrdinalIgnoreCase) &&
        TrackNameToFolder.Count is not 0)
    {
      return;
    }

    TrackNameToFolder.Clear();
    _indexedTracksInstall = acInstallPath;

    var tracksRoot = Path.Combine(acInstallPath!, "content", "tracks");
    if (!Directory.Exists(tracksRoot))
    {
      return;
    }

    try
    {
      foreach (var trackDir in Directory.EnumerateDirectories(tracksRoot))
      {
        var folderId = Path.GetFileName(trackDir);
        if (string.IsNullOrWhiteSpace(folderId))
        {
          continue;
        }

        // Track names come from ReadTrackUiName, so a track with layouts is indexed under a single
        // chosen layout name.
        var uiName = ReadTrackUiName(trackDir, folderId);
        if (!string.IsNullOrWhiteSpace(uiName))
        {
          TrackNameToFolder[uiName] = folderId;
          TrackCache[folderId] = uiName;
        }
      }
    }
    catch
    {
    }
  }

  private static bool TryParseRelativeToRoot(string? setupsRoot, string fullFilePath, out string carId, out string trackId)
  {
    carId = string.Empty;
    trackId = string.Empty;

    if (string.IsNullOrWhiteSpace(setupsRoot))
    {
      return false;
    }

    string root;
    try
    {
      root = Path.GetFullPath(setupsRoot);
    }
    catch
    {
      return false;
    }

    // Files outside the root are left to the parent-folder fallback.
    if (!IsUnderRoot(root, fullFilePath))
    {
      return false;
    }

    // For root C:\setups and file C:\setups\ks_ferrari\monza\race.ini, the parts are ks_ferrari,
    // monza and race.ini, giving car ks_ferrari and track monza. Deeper files still use the first
    // two parts.
    var relative = Path.GetRelativePath(root, fullFilePath);
    var parts = relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
      StringSplitOptions.RemoveEmptyEntries);

    if (parts.Length >= 3)
    {
      carId = parts[0];
      trackId = parts[1];
      return !string.IsNullOrWhiteSpace(carId);
    }

    // A file directly inside the car folder gives a car with an empty track.
    if (parts.Length is 2)
    {
      carId = parts[0];
      trackId = string.Empty;
      return !string.IsNullOrWhiteSpace(carId);
    }

    // A file directly in the root has one part and fails here.
    return false;
  }

  private static bool TryParseFromParents(string fullFilePath, out string carId, out string trackId)
  {
    carId = string.Empty;
    trackId = string.Empty;

    // The file's folder is taken as the track and its parent as the car. A drive root yields an
    // empty name, so no car is found.
    var trackDir = Path.GetDirectoryName(fullFilePath);
    if (string.IsNullOrEmpty(trackDir))
    {
      return false;
    }

    var carDir = Path.GetDirectoryName(trackDir);
    if (string.IsNullOrEmpty(carDir))
    {
      return false;
    }

    trackId = Path.GetFileName(trackDir) ?? string.Empty;
    carId = Path.GetFileName(carDir) ?? string.Empty;

    return !string.IsNullOrWhiteSpace(carId);
  }

  private static bool IsUnderRoot(string root, string fullFilePath)
  {
    // Appending a separator stops C:\setups from matching files under C:\setups2.
    var rootWithSep = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    return fullFilePath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
  }

  private static string? ReadTrackUiName(string trackRoot, string trackFolderId)
  {
    if (!Directory.Exists(trackRoot))
    {
      return null;
    }

    // A single-layout track keeps its JSON directly in ui. Tracks with layouts keep one per
    // subfolder, which are searched next.
    var direct = ReadUiName(Path.Combine(trackRoot, "ui", "ui_track.json"));
    if (!string.IsNullOrWhiteSpace(direct))
    {
      return direct;
    }

    var uiRoot = Path.Combine(trackRoot, "ui");
    if (!Directory.Exists(uiRoot))
    {
      return null;
    }

    try
    {
      string? fallback = null;

      // A layout folder named like the track wins. Otherwise the first named file in GetFiles
      // order is used, and the search also revisits the direct file already tried.
      foreach (var jsonPath in Directory.GetFiles(uiRoot, "ui_track.json", SearchOption.AllDirectories))
      {
        var name = ReadUiName(jsonPath);
        if (string.IsNullOrWhiteSpace(name))
        {
          continue;
        }

        var layoutFolder = Path.GetFileName(Path.GetDirectoryName(jsonPath));
        if (string.Equals(layoutFolder, trackFolderId, StringComparison.OrdinalIgnoreCase))
        {
          return name;
        }

        fallback ??= name;
      }

      return fallback;
    }
    catch
    {
      return null;
    }
  }

  private static string? ReadUiName(string jsonPath)
  {
    try
    {
      // A missing file, a read error or a missing name all yield null.
      if (!File.Exists(jsonPath))
      {
        return null;
      }

      var text = File.ReadAllText(jsonPath);
      var match = UiNameRegex.Match(text);
      return match.Success ? match.Groups[1].Value.Trim() : null;
    }
    catch
    {
      return null;
    }
  }
}
