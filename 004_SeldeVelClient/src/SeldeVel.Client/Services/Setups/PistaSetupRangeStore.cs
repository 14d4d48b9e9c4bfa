/*
 * Hands out a known car range profile only when the setup root is
 * <game>/PISTAMotorsport_Data/Setups and the game install passes the profile's own verification.
 * The check is cached per root, along with the length and UTC write time of every source file the
 * profile hashes. Any change to those files withdraws the profile. IO, access and path errors
 * return null.
 */
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Setups;

public sealed class PistaSetupRangeStore
{
    private readonly Func<string> _setupRoot;
    private readonly IReadOnlyDictionary<string, PistaSetupRangeProfile> _profiles;
    private string? _checkedRoot;
    private PistaSetupRangeProfile? _profile;
    private (string Path, long Length, DateTime WriteTime)[] _files;

    public PistaSetupRangeStore(Func<string> setupRoot)
    {
        _setupRoot = setupRoot;
        _profiles = PistaSetupRangeProfile.LoadKnownProfiles();
        _files = Array.Empty<(string, long, DateTime)>();
    }

    public PistaSetupRangeProfile? Get(string carId)
    {
        if (!_profiles.TryGetValue(carId, out var profile)) return null;
        try
        {
            var root = Path.GetFullPath(_setupRoot());
            // The root delegate is called on every Get. Verification reruns only when the full
            // path changes (ignoring case), and it caches the profile of the first car asked for
            // under that root.
            if (!string.Equals(root, _checkedRoot, StringComparison.OrdinalIgnoreCase))
            {
                _checkedRoot = root;
                _profile = null;
                _files = Array.Empty<(string, long, DateTime)>();
                var data = Directory.GetParent(root);
                if (data?.Name != "PISTAMotorsport_Data" || Path.GetFileName(root) != "Setups") return null;
                var files = profile.SourceHashes.Keys
                    .Select(key => new FileInfo(Path.Combine(data.FullName, key))).ToArray()
                    .Select(f => (f.FullName, f.Length, f.LastWriteTimeUtc)).ToArray();
                if (!profile.VerifyGameRoot(data.Parent!.FullName)) return null;
                _files = files;
                _profile = profile;
            }
            // Returns null when the requested profile's source hashes differ from the cached
            // profile's, or when any recorded file is gone or its length or write time differs.
            return _profile is null || profile.SourceHashes.Count != _profile.SourceHashes.Count
                || !profile.SourceHashes.All(h => _profile.SourceHashes.TryGetValue(h.Key, out var hash) && hash == h.Value)
                || !_files.All(s =>
                {
                    var info = new FileInfo(s.Path);
                    return info.Exists && info.Length == s.Length && info.LastWriteTimeUtc == s.WriteTime;
                })
                ? null
                : profile;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
