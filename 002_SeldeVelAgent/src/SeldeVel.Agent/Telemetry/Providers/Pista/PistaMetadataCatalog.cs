using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Providers.Pista;

/// <summary>A packet's car and track as one verified game build knows them.</summary>
internal sealed record PistaResolvedIdentity(PistaTrackReference Track, string VehicleName, string CarPrefabId);

/// <summary>Where one game build keeps its driving mode: a pointer chain from a module into three flag bytes.</summary>
internal sealed record PistaNativeModeLayout(
    string Module,
    long ModuleOffset,
    IReadOnlyList<long> PointerOffsets,
    int PlayerActiveOffset,
    int ReplayOffset,
    int TrackwalkOffset);

/// <summary>
/// The metadata of one supported PISTA build: the hashes of the game files it was generated from, the tracks and
/// vehicles those files define, and where the build keeps its driving mode. Profiles are the <c>*.json</c> files of
/// the <c>PistaProfiles</c> folder beside the Agent.
/// </summary>
internal sealed class PistaMetadataCatalog
{
    internal const string ProfilesFolder = "PistaProfiles";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IReadOnlyList<PistaTrackReference> _tracks;
    private readonly IReadOnlyDictionary<string, string> _vehicles;

    internal PistaMetadataCatalog(
        string profileId,
        string gameVersion,
        int steamBuildId,
        IReadOnlyDictionary<string, string> sourceHashes,
        IReadOnlyList<PistaTrackReference> tracks,
        IReadOnlyDictionary<string, string> vehicles,
        PistaNativeModeLayout? nativeMode = null)
    {
        ProfileId = profileId;
        GameVersion = gameVersion;
        SteamBuildId = steamBuildId;
        SourceHashes = sourceHashes;
        _tracks = tracks;
        _vehicles = vehicles;
        NativeMode = nativeMode;
    }

    internal string ProfileId { get; }
    internal string GameVersion { get; }
    internal int SteamBuildId { get; }

    /// <summary>SHA-256 (hex) of each source file, by its path relative to <c>PISTAMotorsport_Data</c>.</summary>
    internal IReadOnlyDictionary<string, string> SourceHashes { get; }
    internal PistaNativeModeLayout? NativeMode { get; }

    internal static IReadOnlyList<PistaMetadataCatalog> LoadKnownProfiles() =>
        LoadProfiles(Path.Combine(AppContext.BaseDirectory, ProfilesFolder));

    internal static IReadOnlyList<PistaMetadataCatalog> LoadProfiles(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        var profiles = new List<PistaMetadataCatalog>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json").Order(StringComparer.Ordinal))
        {
            var file = JsonSerializer.Deserialize<ProfileFile>(File.ReadAllBytes(path), Json)
                ?? throw new InvalidDataException($"Empty PISTA profile: {path}");
            profiles.Add(new PistaMetadataCatalog(file.ProfileId, file.GameVersion, file.SteamBuildId,
                file.SourceHashes, file.Tracks, file.Vehicles, file.NativeMode));
        }
        return profiles;
    }

    /// <summary>Matches the packet's track (name, layout and length exactly) and vehicle to this build's metadata.</summary>
    internal bool TryResolve(PistaPacket packet, out PistaResolvedIdentity identity, out PistaIdentityFailure failure)
    {
        identity = null!;
        var track = _tracks.FirstOrDefault(t => t.DisplayName == packet.TrackName
            && t.Layout == packet.TrackConfiguration && t.NominalLengthMeters == packet.TrackLengthMeters);
        if (track is null)
        {
            failure = PistaIdentityFailure.UnknownTrack;
            return false;
        }
        if (!_vehicles.TryGetValue(packet.VehicleName, out var prefab))
        {
            failure = PistaIdentityFailure.UnknownVehicle;
            return false;
        }
        identity = new PistaResolvedIdentity(track, packet.VehicleName, prefab);
        failure = PistaIdentityFailure.None;
        return true;
    }

    private sealed record ProfileFile(
        string ProfileId,
        string GameVersion,
        int SteamBuildId,
        Dictionary<string, string> SourceHashes,
        List<PistaTrackReference> Tracks,
        Dictionary<string, string> Vehicles,
        PistaNativeModeLayout? NativeMode);
}
