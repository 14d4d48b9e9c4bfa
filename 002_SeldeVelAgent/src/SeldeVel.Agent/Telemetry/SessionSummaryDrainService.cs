using System.Globalization;
using Microsoft.Extensions.Logging;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry;

/// <summary>
/// Uploads the queued session summaries to the service as the signed-in account and applies the
/// service's deletion feed. Queueing, the deletion feed and the upload run one at a time.
/// </summary>
public sealed class SessionSummaryDrainService
{
    private readonly ILogger<SessionSummaryDrainService> _logger;
    private readonly SessionSummaryQueue _queue;
    private readonly AgentApiClient _api;
    private readonly LocalFrameStore _store;
    private readonly SemaphoreSlim _exclusive = new(1, 1);

    public SessionSummaryDrainService(
        ILogger<SessionSummaryDrainService> logger,
        SessionSummaryQueue queue,
        AgentApiClient api,
        LocalFrameStore store)
    {
        _logger = logger;
        _queue = queue;
        _api = api;
        _store = store;
    }

    /// <summary>Raised with the session id once the service holds its summary.</summary>
    public event Action<Guid>? SessionAvailable;

    public async Task RunExclusiveAsync(Func<Task> action)
    {
        await _exclusive.WaitAsync().ConfigureAwait(false);
        try
        {
            await action().ConfigureAwait(false);
        }
        finally
        {
            _exclusive.Release();
        }
    }

    /// <summary>Uploads the queued summaries until one has to wait: without a signed-in account, while the
    /// service defers this origin, or after an unauthorized or retryable answer.</summary>
    public Task DrainOnceAsync() => RunExclusiveAsync(async () =>
    {
        if (_api.Current is not { } snapshot || !_api.CanSend(snapshot)) return;
        foreach (var sessionId in _queue.Pending())
        {
            if (_queue.Read(sessionId) is not { } request)
            {
                _logger.LogWarning("[SessionDrain] Queued summary {SessionId} is unreadable; moved aside.", sessionId);
                _queue.MoveToFailed(sessionId);
                continue;
            }

            var outcome = await _api.PostSessionAsync(request, snapshot, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("[SessionDrain] Summary {SessionId} upload: {Outcome}.", sessionId, outcome);
            switch (outcome)
            {
                case SessionPostOutcome.Success or SessionPostOutcome.Duplicate:
                    _queue.Remove(sessionId);
                    await _store.Lifecycle.RecordRemoteEvidenceAsync(snapshot.Verified.Scope, sessionId,
                        new DateTimeOffset(DateTime.SpecifyKind(request.EndedAt, DateTimeKind.Utc)),
                        snapshot.Verified.TokenFingerprint).ConfigureAwait(false);
                    SessionAvailable?.Invoke(sessionId);
                    break;
                case SessionPostOutcome.Suppressed:
                    _queue.Remove(sessionId);
                    await _store.Lifecycle.RecordUploadSuppressedAsync(snapshot.Verified.Scope,
                        snapshot.Verified.TokenFingerprint, sessionId).ConfigureAwait(false);
                    break;
                case SessionPostOutcome.PermanentFailure:
                    _queue.MoveToFailed(sessionId);
                    break;
                default:
                    return;
            }
        }
    });

    /// <summary>Reads the signed-in account's deletion feed from its last cursor and records each
    /// deletion, so the local copies of sessions deleted elsewhere are never uploaded again.</summary>
    public Task SyncDeletionsAsync() => RunExclusiveAsync(async () =>
    {
        if (_api.Current is not { } snapshot || !_api.CanSend(snapshot)) return;
        var scope = snapshot.Verified.Scope;
        var cursor = (await _store.Lifecycle.GetSyncCursorAsync(scope).ConfigureAwait(false)).LastSequence;
        while (true)
        {
            var read = await _api.ReadFeedAsync(snapshot, cursor, CancellationToken.None).ConfigureAwait(false);
            if (read.Feed is not { } feed)
            {
                if (read.Unsupported) _logger.LogInformation("[SessionDrain] The service offers no deletion feed.");
                return;
            }

            if (feed.Items.Count > 0)
            {
                var applied = await _store.Lifecycle.ApplyRemoteDeletionPageAsync(scope, snapshot.Verified.TokenFingerprint,
                    feed.Items.Select(item => new RemoteDeletionMark(item.SessionId, item.Sequence)).ToList(),
                    feed.NextCursor.ToString(CultureInfo.InvariantCulture), DateTimeOffset.UtcNow).ConfigureAwait(false);
                _logger.LogInformation("[SessionDrain] Deletion feed: {Count} session(s) deleted on the service.",
                    applied.ReceiptsRecorded);
            }

            cursor = feed.NextCursor;
            if (!feed.HasMore) return;
        }
    });
}
