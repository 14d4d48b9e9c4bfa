using System.Text.Json;

namespace SeldeVel.Client.Services.Setups;

/// <summary>
/// The LMU track titles learned from the game's logs (folder → title), kept in the local app data so
/// a title stays known after the log that named it rolls over.
/// </summary>
public static class LmuTrackNameStore
{
    private static string FilePath =>
        Path.Combine(SeldeVel.Shared.LocalApp.LocalAppSettings.DirectoryPath, "setups", "lmu-track-names.json");

    public static Dictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new(StringComparer.OrdinalIgnoreCase);
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
            return new Dictionary<string, string>(saved ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void Save(IReadOnlyDictionary<string, string> titles)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(titles, new JsonSerializerOptions { WriteIndented = true }));
    }
}
