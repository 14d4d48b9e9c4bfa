/*
 * Wraps a LapTelemetryStore rooted at a fully resolved local directory and forwards session
 * registration, capture metadata, lap frames, competitive lap commits and maintenance to it. It
 * adds logging, per-session sequence numbering and a per-call policy of swallowing or rethrowing
 * failures. Per-session capture leases from the lifecycle store are added under a one-slot
 * semaphore and released by EndCapture, ReleaseOwnership or Dispose. A random owner id is passed
 * with confirmed PISTA laps, and an exclusive delete-on-close lock file named after it lets other
 * instances tell a live owner's checkpoints from abandoned ones.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry;
using SeldeVel.Shared.Telemetry.Storage;
namespace SeldeVel.Agent.Telemetry;

public class LocalFrameStore : IDisposable
{
    private readonly ILogger<LocalFrameStore> _logger;
    /// <summary>
    /// Holds the last sequence index handed out per session. Registration seeds 0, so the first
    /// queued lap gets 1.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _sequenceBySession = new();
    /// <summary>
    /// Holds at most one lease per session. A lease is disposed when its entry is removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IDisposable> _captureLeases = new();
    /// <summary>
    /// Serializes HoldCaptureAsync against ReleaseOwnership, so no lease can be added after the
    /// dispose flag is set or while leases are being released.
    /// </summary>
    private readonly SemaphoreSlim _captureGate = new(1);
    private readonly LapTelemetryStore _store;
    private readonly string _root;
    /// <summary>
    /// Formatted with "N" (32 hex digits, no hyphens), it is both the lock file name and the owner
    /// recorded with confirmed laps.
    /// </summary>
    private readonly Guid _ownerId = Guid.NewGuid();
    private readonly object _ownerGate = new();
    private bool _disposed;
    /// <summary>
    /// Non-null while this instance holds its lock file open.
    /// </summary>
    private FileStream? _ownerLock;

    public SessionLifecycleStore Lifecycle => _store.Lifecycle;
    /// <summary>
    /// Returns true if a lease is already held or newly acquired. Returns false after Dispose or
    /// when the lifecycle store refuses a lease.
    /// </summary>
    internal async Task<bool> HoldCaptureAsync(Guid sessionId)
    {
        await _captureGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return false;

            // A repeat call for the same session keeps the existing lease instead of acquiring a
            // second one.
            if (_captureLeases.ContainsKey(sessionId))
                return true;

            var lease = await Lifecycle.TryAcquireReadAsync(sessionId).ConfigureAwait(false);
            if (lease is null)
                return false;

            _captureLeases[sessionId] = lease;
            return true;
        }
        finally
        {
            _captureGate.Release();
        }
    }

    /// <summary>
    /// Takes no gate. TryRemove ensures that a lease is disposed at most once, even when this runs
    /// concurrently.
    /// </summary>
    internal void EndCapture(Guid sessionId)
    {
        if (_captureLeases.TryRemove(sessionId, out var lease))
            lease.Dispose();
    }
    public LocalFrameStore(ILogger<LocalFrameStore> logger)
        : this(logger, LocalAppSettings.DirectoryPath)
    {
    }

    public LocalFrameStore(ILogger<LocalFrameStore> logger, string root)
        : this(logger, new LapTelemetryStore(root), root)
    {
    }

    private LocalFrameStore(ILogger<LocalFrameStore> logger, LapTelemetryStore store, string root)
    {
        _logger = logger;
        _store = store;
        // Resolved once against the current directory at construction, so segment saves and lock
        // paths keep using the same absolute root.
        _root = Path.GetFullPath(root);
    }

    public Task<string> SaveIncompleteSegmentAsync(SessionCaptureSegment segment)
        => SaveIncompleteSegmentAsync(segment, Guid.NewGuid());

    /// <summary>
    /// Runs the segment save on the thread pool and yields the string that
    /// SessionCaptureSegment.SaveAsync produces.
    /// </summary>
    public virtual Task<string> SaveIncompleteSegmentAsync(SessionCaptureSegment segment, Guid segmentId)
        => Task.Run(() => SessionCaptureSegment.SaveAsync(_root, segment, segmentId));

    public Task<CompetitiveLapCommitReceipt> CommitCompetitiveLapAsync(
        CompetitiveLapCommitRequest request,
        CancellationToken cancellationToken = default)
        => _store.CommitCompetitiveLapAsync(request, cancellationToken);

    public Task<IReadOnlyList<CompetitiveLapCommitReceipt>> RecoverCompetitiveLapCommitsAsync(
        Guid attemptId,
        CancellationToken cancellationToken = default)
        => _store.RecoverCompetitiveLapCommitsAsync(attemptId, cancellationToken);

    public virtual async Task RegisterSessionAsync(
        Guid sessionId,
        string simulatorId,
        string trackName,
        string carModel,
        SessionCaptureDto? capture = null,
        SessionIdentity? identity = null)
    {
        try
        {
            await _store.RegisterSessionAsync(sessionId, simulatorId, trackName, carModel, capture, identity);
            // Seeded only after the store succeeds. TryAdd keeps an existing count if a session is
            // registered twice.
            _sequenceBySession.TryAdd(sessionId, 0);
            _logger.LogInformation("[LocalFrameStore] Session registered {SessionId} ({Sim})", sessionId, simulatorId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[LocalFrameStore] Failed to register session {SessionId}", sessionId);
            // Failures are logged and swallowed unless the capture carries the controlled-capture
            // signal, in which case they propagate. A null capture makes the comparison false, so
            // the failure is swallowed.
            if (capture?.PresentSignals.Contains("pista-controlled-capture:v1") == true) throw;
        }
    }

    public virtual async Task SaveSessionCaptureAsync(Guid sessionId, SessionCaptureDto capture)
    {
        try
        {
            await _store.SaveSessionCaptureAsync(sessionId, capture);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[LocalFrameStore] Failed to update capture metadata for {SessionId}", sessionId);
            if (capture.PresentSignals.Contains("pista-controlled-capture:v1")) throw;
        }
    }

    public virtual async Task SaveLapFramesAsync(
        Guid sessionId,
        int lapNumber,
        List<TelemetryFrameSlim> frames,
        List<float[]>? trackOutline = null,
        long? channelMask = null)
    {
        // An empty or null batch neither consumes a sequence number nor reaches the store.
        if (frames == null || frames.Count == 0)
        {
            return;
        }

        try
        {
            // A session that was never registered also starts from 0.
            if (!_sequenceBySession.TryGetValue(sessionId, out var sequenceIndex))
                sequenceIndex = 0;
            // For example, a stored value of 2 yields sequence 3 for this lap. The new value is
            // saved before the enqueue, so a failed enqueue still consumes it.
            sequenceIndex++;
            _sequenceBySession[sessionId] = sequenceIndex;

            await _store.EnqueueSaveAsync(sessionId, lapNumber, sequenceIndex, frames, trackOutline, channelMask);

            _logger.LogInformation(
                "[LocalFrameStore] Queued {Count} frames for lap {Lap} seq {Seq} (Session: {Session})",
                frames.Count,
                lapNumber,
                sequenceIndex,
                sessionId);
        }
        catch (Exception ex)
        {
            // Frame-save failures are only logged and never propagate to the caller.
            _logger.LogError(ex, "[LocalFrameStore] Failed to save frames for lap {Lap}", lapNumber);
        }
    }

    /// <summary>
    /// Here the caller supplies the sequence index, and unlike SaveLapFramesAsync, every failure is
    /// rethrown.
    /// </summary>
    public virtual async Task SavePistaLapFramesConfirmedAsync(
        Guid sessionId,
        int lapNumber,
        int sequenceIndex,
        List<TelemetryFrameSlim> frames,
        List<float[]>? trackOutline = null,
        long? channelMask = null,
        CreateSessionRequest? summary = null)
    {
        try
        {
            // The lock file is opened before the store records this owner id, so IsOwnerAlive can
            // already find it.
            if (summary is not null)
                AcquireOwnership();
            await _store.SaveLapFramesConfirmedAsync(
                sessionId,
                lapNumber,
                sequenceIndex,
                frames,
                trackOutline,
                channelMask,
                summary,
                _ownerId.ToString("N"));
            _logger.LogInformation(
                "[LocalFrameStore] Confirmed {Count} frames for lap {Lap} seq {Seq} (Session: {Session})",
                frames.Count,
                lapNumber,
                sequenceIndex,
                sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[LocalFrameStore] Lap {Lap} seq {Seq} not confirmed", lapNumber, sequenceIndex);
            throw;
        }
    }

    private string OwnerLockPath(string ownerId) => Path.Combine(_root, "pista-owners", ownerId + ".lock");

    private void AcquireOwnership()
    {
        lock (_ownerGate)
        {
            // A second call does nothing, so an instance holds at most one lock.
            if (_ownerLock is not null) return;
            Directory.CreateDirectory(Path.Combine(_root, "pista-owners"));
            // FileShare.None makes the handle exclusive, and DeleteOnClose removes the file when
            // the stream is disposed.
            _ownerLock = new FileStream(
                OwnerLockPath(_ownerId.ToString("N")),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose);
        }
    }

    /// <summary>
    /// Unlike Dispose, this leaves the instance usable: captures can be held again, and the next
    /// confirmed lap with a summary reopens the lock.
    /// </summary>
    public void ReleaseOwnership() => ReleaseOwnership(disposing: false);

    private void ReleaseOwnership(bool disposing)
    {
        // The synchronous wait blocks until any in-flight HoldCaptureAsync has finished.
        _captureGate.Wait();
        try
        {
            if (disposing)
                _disposed = true;

            // EndCapture removes entries during this loop, which ConcurrentDictionary enumeration
            // tolerates.
            foreach (var sessionId in _captureLeases.Keys)
                EndCapture(sessionId);

            lock (_ownerGate)
            {
                _ownerLock?.Dispose();
                _ownerLock = null;
            }
        }
        finally
        {
            _captureGate.Release();
        }
    }

    public void Dispose() => ReleaseOwnership(disposing: true);

    /// <summary>
    /// Yields checkpoints whose owner is neither this instance nor a live lock holder, and whose
    /// summary's ClientSessionId matches the checkpoint session. Mismatched or unreadable
    /// checkpoints are only logged.
    /// </summary>
    public virtual async Task<IReadOnlyList<(Guid SessionId, CreateSessionRequest Summary)>> LoadAbandonedPistaCheckpointsAsync()
    {
        var result = new List<(Guid, CreateSessionRequest)>();
        foreach (var checkpoint in await _store.LoadPistaCheckpointsAsync())
        {
            if (checkpoint.OwnerId == _ownerId.ToString("N") || IsOwnerAlive(checkpoint.OwnerId)) continue;
            try
            {
                if (checkpoint.Summary is { } summary && summary.ClientSessionId == checkpoint.SessionId)
                    result.Add((checkpoint.SessionId, summary));
                else _logger.LogWarning("[LocalFrameStore] PISTA checkpoint {Session} does not match its session; left untouched.", checkpoint.SessionId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[LocalFrameStore] PISTA checkpoint {Session} is unreadable; left untouched.", checkpoint.SessionId);
            }
        }
        return result;
    }

    private bool IsOwnerAlive(string ownerId)
    {
        // Allowing only hex characters keeps separators out of the lock path. An empty or non-hex
        // id counts as not alive, so its checkpoint is treated as abandoned.
        if (string.IsNullOrEmpty(ownerId) || ownerId.Any(c => !char.IsAsciiHexDigit(c))) return false;
        try
        {
            // The exclusive open succeeds only if no other handle holds the file. Success means
            // the file is stale, and disposing the stream deletes it.
            new FileStream(OwnerLockPath(ownerId), FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose).Dispose();
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    public virtual Task ClearPistaCheckpointAsync(Guid sessionId) => _store.DeletePistaCheckpointAsync(sessionId);

    public async Task MigrateLegacyAsync()
    {
        var result = await _store.MigrateLegacyJsonToParquetAsync();
        // Logs nothing when the maintenance pass backfilled, released and vacuumed nothing.
        if (result.ParquetBackfilled == 0 && result.JsonReleased == 0 && !result.Vacuumed) return;
        _logger.LogInformation(
            "[LocalFrameStore] Maintenance: backfilled {Backfilled} parquet, released {Released} duplicate JSON rows, vacuum {Vacuum}",
            result.ParquetBackfilled,
            result.JsonReleased,
            result.Vacuumed);
    }
}
