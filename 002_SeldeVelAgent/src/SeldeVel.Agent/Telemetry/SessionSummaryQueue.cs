/*
 * Keeps session summaries waiting for upload as one JSON file per session id (GUID "N" format) in
 * the pending folder. A single lock serializes every operation in this process. New files are
 * written to a temporary name and then moved into place, so listing and reading only see complete
 * files. Pending lists ids by last write time; Read, Remove and MoveToFailed then act on one id.
 */
using System.Text.Json;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Session summaries waiting for upload, one JSON file per session in the data directory's
/// pending-sessions folder; summaries the service refused for good move to its failed folder.
/// </summary>
public sealed class SessionSummaryQueue
{
    private readonly string _directory;
    private readonly string _failedDirectory;
    private readonly object _gate = new();

    public SessionSummaryQueue()
        : this(LocalAppSettings.PendingSessionsDirectory, LocalAppSettings.PendingSessionsFailedDirectory)
    {
    }

    internal SessionSummaryQueue(string directory, string failedDirectory)
    {
        _directory = directory;
        _failedDirectory = failedDirectory;
    }

    /// <summary>Queues the summary unless one for the same session is already queued.</summary>
    public bool EnqueueIfAbsent(CreateSessionRequest request)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_directory);
            var path = PathOf(request.ClientSessionId);
            // A duplicate session id is refused and the queued file is kept unchanged.
            if (File.Exists(path)) return false;
            // The ".tmp" name does not match the "*.json" listing, so a half-written file is never
            // picked up.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(request));
            File.Move(temporary, path);
            return true;
        }
    }

    /// <summary>The queued session ids, oldest first.</summary>
    public IReadOnlyList<Guid> Pending()
    {
        lock (_gate)
        {
            if (!Directory.Exists(_directory)) return Array.Empty<Guid>();
            // Files whose names do not parse as a GUID are skipped rather than reported.
            return new DirectoryInfo(_directory).GetFiles("*.json")
                .OrderBy(file => file.LastWriteTimeUtc)
                .Select(file => Guid.TryParse(Path.GetFileNameWithoutExtension(file.Name), out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToList();
        }
    }

    public CreateSessionRequest? Read(Guid sessionId)
    {
        lock (_gate)
        {
            try
            {
                // A missing file raises FileNotFoundException, an IOException, and so yields null,
                // like corrupt JSON.
                return JsonSerializer.Deserialize<CreateSessionRequest>(File.ReadAllText(PathOf(sessionId)));
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                return null;
            }
        }
    }

    public void Remove(Guid sessionId)
    {
        lock (_gate) File.Delete(PathOf(sessionId));
    }

    public void MoveToFailed(Guid sessionId)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_failedDirectory);
            // Overwrite replaces an earlier failed copy of the same session.
            File.Move(PathOf(sessionId), Path.Combine(_failedDirectory, sessionId.ToString("N") + ".json"), overwrite: true);
        }
    }

    private string PathOf(Guid sessionId) => Path.Combine(_directory, sessionId.ToString("N") + ".json");
}
