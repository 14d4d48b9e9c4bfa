using System.Text.Json;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Client.Services.Social;

// The local record that a lap was shared. The memo records the minimum context (session label, car, track,
// capture profile) that allows showing the lap even without its telemetry. It is a plain JSON file under the
// local app settings directory, one per signed-in account.
public sealed record SharedLapMemo(
    Guid LapSourceId,
    Guid SessionId,
    int SequenceIndex,
    int LapNumber,
    int LapTimeMs,
    string Car,
    string Track,
    string SessionLabel,
    string CaptureProfile,
    bool SetupIncluded,
    DateTimeOffset SharedAtUtc);

/// <summary>
/// All reads and writes go through one gate. The account is resolved on every call, so switching
/// accounts switches the file.
/// </summary>
public sealed class SharedLapMemoStore : ISharedLapMemos
{
    private readonly string _directory;
    private readonly SemaphoreSlim _gate;
    private Func<Guid?> _account;

    public SharedLapMemoStore(Func<Guid?> account, string? directory = null)
    {
        _account = account;
        _directory = directory ?? Path.Combine(LocalAppSettings.DirectoryPath, "shared-laps");
        _gate = new SemaphoreSlim(1, 1);
    }

    private string? FileFor()
    {
        var id = _account();
        // With no account or an empty Guid there is no file: ListAsync returns an empty map and
        // NoteAsync writes nothing.
        return id is { } owner && owner != Guid.Empty ? Path.Combine(_directory, $"{owner:N}.json") : null;
    }

    public async Task<IReadOnlyDictionary<Guid, SharedLapMemo>> ListAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return Read(FileFor()); }
        finally { _gate.Release(); }
    }

    public async Task NoteAsync(SharedLapMemo memo, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var file = FileFor();
            if (file is null) return;

            // This is a read-modify-write under the gate. A new memo replaces any entry with the
            // same LapSourceId.
            var entries = new Dictionary<Guid, SharedLapMemo>(Read(file)) { [memo.LapSourceId] = memo };
            Directory.CreateDirectory(_directory);
            // The complete content is written to a temporary file and then moved over the target,
            // so the existing file is only ever replaced by a whole one.
            var temp = file + ".tmp";
            await File.WriteAllTextAsync(
                temp, JsonSerializer.Serialize(entries.Values.OrderBy(item => item.SharedAtUtc).ToList()), cancellationToken).ConfigureAwait(false);
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The memo is a convenience: a failure must not block the export itself.
        }
        finally { _gate.Release(); }
    }

    private static IReadOnlyDictionary<Guid, SharedLapMemo> Read(string? file)
    {
        // A missing, unreadable or malformed file reads as empty, so the next NoteAsync rewrites
        // it holding only the new memo.
        if (file is null || !File.Exists(file)) return new Dictionary<Guid, SharedLapMemo>();
        try
        {
            var items = JsonSerializer.Deserialize<List<SharedLapMemo>>(File.ReadAllText(file)) ?? new List<SharedLapMemo>();
            // A lap may appear more than once: the latest entry prevails.
            return items.GroupBy(item => item.LapSourceId).ToDictionary(group => group.Key, group => group.Last());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Dictionary<Guid, SharedLapMemo>();
        }
    }
}
