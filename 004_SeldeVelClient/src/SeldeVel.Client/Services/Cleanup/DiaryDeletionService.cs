/*
 * Deletes diary sessions in two stages. First, a deletion operation is recorded in the
 * SessionLifecycleStore and sent to the shared cleanup service through ISessionCleanupApi. Local
 * data is purged by SessionLocalPurger only after the service confirms. Manual deletions enter
 * through ManualAsync and service-chosen batch entries through AutomaticAsync; both converge on
 * AdvanceAsync, which moves an operation from its intent or in-flight phase to the purge.
 * ReconcileAsync pulls the service's deletion feed into the store, then finishes confirmed,
 * interrupted or manual work. The in-use callback is checked before remote work and again before
 * purging, so a session in use keeps its deletion pending.
 */
using SeldeVel.Shared.DTOs;
using SeldeVel.Shared.LocalApp;
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Client.Services.Cleanup;

/// <summary>
/// Orchestrates a diary session's deletion: an optional shared-service request, then the local
/// purge once the service acknowledges it.
/// </summary>
public sealed class DiaryDeletionService
{
    private readonly ISessionCleanupApi _api;
    /// <summary>
    /// Maps a CleanupScope to the store's owner key by account id and service origin; PurgeAsync
    /// builds the reverse mapping when raising Deleted.
    /// </summary>
    internal static SessionOwnerScope Owner(CleanupScope scope) =>
        SessionOwnerScope.Create(scope.AccountId, scope.ServiceOrigin);
    private readonly SessionLifecycleStore _store;
    /// <summary>
    /// Asked before remote work starts and again before purging, since the answer can change across
    /// awaits; true always leaves the work pending.
    /// </summary>
    private readonly Func<Guid, bool> _isSessionInUse;
    private readonly SessionLocalPurger _purger;

    public DiaryDeletionService(ISessionCleanupApi api, SessionLifecycleStore store, Func<Guid, bool> inUse)
    {
        _api = api;
        _store = store;
        _isSessionInUse = inUse;
        _purger = new(_store, null);
    }

    /// <summary>
    /// Registers the local sources of a manual deletion before the service request is sent.
    /// Returns false while they cannot yet be registered.
    /// </summary>
    public Func<CleanupScope, Guid, CancellationToken, Task<bool>>? RegisterLocalSources { get; init; }
    /// <summary>
    /// Raised only after a local purge completes, with the scope rebuilt from the operation's
    /// owner.
    /// </summary>
    public event Action<CleanupScope, Guid>? Deleted;

    public async Task ResumePriorBatchesAsync(CleanupScope scope, Guid? activeBatch, CancellationToken ct)
    {
        // Takes at most 50 due operations and advances only automatic-cleanup ones from batches
        // other than the active one. Outcomes are not returned to the caller.
        foreach (var op in await _store.ListDueRemoteWorkAsync(Owner(scope), DateTimeOffset.UtcNow, 50, ct))
        {
            if (op.Reason == DeletionReason.AutoCleanup && op.BatchId != activeBatch)
                await AdvanceAsync(scope, op, ct);
        }
    }

    public async Task<IReadOnlyList<SessionCleanupCandidateDto>> LocalCandidatesAsync(
        CleanupScope scope, DateTime utcNow, CancellationToken ct)
    {
        // A session qualifies only if it closed strictly before utcNow minus 30 days, is not in
        // use, and was captured or imported locally; sessions known only from remote evidence are
        // never offered.
        var cutoff = utcNow.AddDays(-30);
        var set = await _store.EvaluateLocalCandidatesAsync(Owner(scope), cutoff, ct);
        var list = new List<SessionCleanupCandidateDto>();
        foreach (var c in set.Candidates)
        {
            if (c.ClosedAtUtc >= cutoff || _isSessionInUse(c.SessionId)) continue;
            if (c.Provenance != SessionProvenance.Capture && c.Provenance != SessionProvenance.LocalImport) continue;
            // UtcDateTime yields a DateTime of kind Utc, which AutomaticAsync requires of
            // entry.EndedAtUtc.
            list.Add(new() { SessionId = c.SessionId, EndedAtUtc = c.ClosedAtUtc.UtcDateTime });
        }
        return list;
    }

    public async Task<SessionDeletionOutcome> ManualAsync(CleanupScope scope, Guid sessionId, CancellationToken ct = default)
    {
        var owner = Owner(scope);
        // Each call gets a fresh random operation id and asks to reserve unuploaded data; when the
        // store returns no operation, its reason comes back as Failed.
        var r = await _store.RequestDeletionAsync(new(
                owner, sessionId, Guid.NewGuid(), DeletionReason.Manual, true, null, null, null, null, null), cancellationToken: ct);
        var op = r.Operation;
        if (op is null) return new(SessionDeletionOutcomeKind.Failed, r.Reason);
        return await AdvanceAsync(scope, op, ct);
    }

    public async Task<SessionDeletionOutcome> AutomaticAsync(
        CleanupScope scope, Guid batchId, SessionCleanupBatchEntryDto entry, DateTime serviceNow,
        CancellationToken ct)
    {
        // Any non-UTC time, a session in use, or one that ended fewer than 30 days before the
        // service's clock yields Pending rather than a rejection. For example, an entry ended 29
        // days before serviceNow waits, while one ended 31 days before continues.
        if (serviceNow.Kind != DateTimeKind.Utc || entry.EndedAtUtc.Kind != DateTimeKind.Utc ||
            entry.EndedAtUtc >= serviceNow.AddDays(-30) || _isSessionInUse(entry.SessionId))
            return new(SessionDeletionOutcomeKind.Pending);
        var owner = Owner(scope);
        if (!entry.LocalOnly)
            await _store.RecordRemoteEvidenceAsync(owner, entry.SessionId, entry.EndedAtUtc, null, ct);
        var ownership = await _store.GetOwnershipAsync(owner, entry.SessionId, ct);
        if (entry.LocalOnly && ownership?.Provenance is not (SessionProvenance.Capture or SessionProvenance.LocalImport))
            return new(SessionDeletionOutcomeKind.Pending);
        // Unsettled local states wait: a corrupt close date, a capture still open or interrupted,
        // or remote evidence with no known close time.
        if (ownership?.ClosedDateCorrupt == true ||
            ownership?.State is SessionCaptureState.Open or SessionCaptureState.Interrupted ||
            (ownership?.Provenance == SessionProvenance.RemoteEvidence && ownership.ClosedAtUtc is null))
            return new(SessionDeletionOutcomeKind.Pending);
        // The comparison is at millisecond precision, so sub-millisecond differences between the
        // stored DateTimeOffset and the entry's DateTime do not count; any other mismatch skips
        // the entry.
        if (ownership?.ClosedAtUtc is { } closedAt &&
            closedAt.ToUnixTimeMilliseconds() != new DateTimeOffset(entry.EndedAtUtc).ToUnixTimeMilliseconds())
            return new(SessionDeletionOutcomeKind.Skipped, "closed-at-changed");
        // Derives a deterministic operation id from the first 16 bytes of SHA-256 over the batch
        // and session ids, so retrying the same entry of the same batch asks the store with the
        // same id.
        var key = new Guid(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes($"{batchId:D}/{entry.SessionId:D}"))[..16]);
        // An operation already stored for this session is advanced as it is, whatever batch or
        // reason created it, and no new request is made.
        var existing = await _store.GetOperationAsync(owner, entry.SessionId, ct);
        if (existing is not null) return await AdvanceAsync(scope, existing, ct);
        var request = new SessionDeletionRequest(
            owner, entry.SessionId, key, DeletionReason.AutoCleanup, true,
            serviceNow.AddDays(-30), batchId, entry.SessionId, entry.EndedAtUtc, null);
        var r = await _store.RequestDeletionAsync(request, cancellationToken: ct);
        return r.Operation is { } op ? await AdvanceAsync(scope, op, ct)
                                     : new(SessionDeletionOutcomeKind.Skipped, r.Reason);
    }

    /// <summary>
    /// Complete returns Completed at once. Intent and RemoteInFlight go through the remote exchange
    /// and reach the purge only when the service confirms. Any other phase goes straight to the
    /// purge. Every early exit reports Pending, except an automatic request abandoned after the
    /// service rejects it, which reports Skipped.
    /// </summary>
    private async Task<SessionDeletionOutcome> AdvanceAsync(
        CleanupScope scope, SessionDeletionOperation op, CancellationToken ct)
    {
        if (op.Phase == DeletionPhase.Complete) return new(SessionDeletionOutcomeKind.Completed);
        if (_isSessionInUse(op.SessionId)) return new(SessionDeletionOutcomeKind.Pending);
        if (op.Phase is DeletionPhase.Intent or DeletionPhase.RemoteInFlight)
        {
            // The using declaration releases the lease at the end of this block, so it covers only
            // the remote exchange and not PurgeAsync. Without the lease, the operation stays
            // pending.
            using var callLease = _store.TryAcquireMaintenance(op.SessionId);
            if (callLease is null) return new(SessionDeletionOutcomeKind.Pending);
            var begin = await _store.TryBeginRemoteAsync(
                op.Scope, op.SessionId, op.OperationId, DateTimeOffset.UtcNow, ct);
            if (!begin.Started) return new(SessionDeletionOutcomeKind.Pending, begin.Reason);
            var capabilities = await _api.CapabilitiesAsync(scope, ct);
            if (!capabilities.Succeeded || capabilities.Data?.Supported != true ||
                (op.Reason == DeletionReason.AutoCleanup && !capabilities.Data.AutomaticCleanup))
            {
                // A reachable service that lacks support, a NotFound status or code HTTP_501
                // counts as Unavailable; other failures are classified by FailureKind.
                var incompatible = capabilities.Status == CleanupApiStatus.NotFound ||
                                   capabilities.Succeeded || capabilities.Code == "HTTP_501"
                    ? RemoteOutcomeKind.Unavailable : FailureKind(capabilities.Status);
                await _store.RecordRemoteOutcomeAsync(
                    op.Scope, op.SessionId, op.OperationId,
                    new(incompatible, Error: capabilities.Code, RetryAfter: capabilities.RetryAfter),
                    DateTimeOffset.UtcNow, ct);
                return new(SessionDeletionOutcomeKind.Pending,
                    incompatible == RemoteOutcomeKind.Unavailable
                        ? "coordinated-cleanup-unavailable" : capabilities.Code);
            }
            var ownership = await _store.GetOwnershipAsync(op.Scope, op.SessionId, ct);
            // A manual deletion of a locally captured or imported session needs its local sources
            // registered before the service is asked; a false answer records a transient outcome
            // and stops before the request.
            if (op.Reason == DeletionReason.Manual &&
                ownership?.Provenance is SessionProvenance.Capture or SessionProvenance.LocalImport &&
                RegisterLocalSources is not null &&
                !await RegisterLocalSources(scope, op.SessionId, ct))
            {
                await _store.RecordRemoteOutcomeAsync(
                    op.Scope, op.SessionId, op.OperationId,
                    new(RemoteOutcomeKind.Transient, Error: "sources-pending"), DateTimeOffset.UtcNow, ct);
                return new(SessionDeletionOutcomeKind.Pending, "sources-pending");
            }
            var result = await _api.RequestDeletionAsync(scope, new()
            {
                OperationId = op.OperationId,
                SessionId = op.SessionId,
                Reason = op.Reason == DeletionReason.AutoCleanup ? "automatic" : "manual",
                BatchId = op.BatchId?.ToString("D"),
                ReserveUnuploaded = op.ReserveUnuploaded ? true : null
            }, ct);
            if (result.Status == CleanupApiStatus.Conflict &&
                result.Code == "AUTOMATIC_NOT_ELIGIBLE" &&
                op.Reason == DeletionReason.AutoCleanup)
            {
                // The service found the unclaimed automatic request no longer eligible; abandon it
                // locally, otherwise keep it pending.
                return await _store.AbandonUnclaimedAutomaticAsync(
                        op.Scope, op.SessionId, op.OperationId, ct)
                    ? new(SessionDeletionOutcomeKind.Skipped, result.Code)
                    : new(SessionDeletionOutcomeKind.Pending);
            }
            var ack = result.Data;
            // The response counts as an acknowledgement only if it echoes both this operation id
            // and this session id.
            bool acknowledged = result.Succeeded && ack?.OperationId == op.OperationId &&
                ack.SessionId == op.SessionId;
            // Completed needs an acknowledgement, status Accepted, state "complete" and a positive
            // sequence. An acknowledged "pending" maps to Pending, and SOURCE_IDENTITY_UNKNOWN is
            // transient. Everything else goes through FailureKind, so an acknowledged "complete"
            // with sequence 0 and status Accepted ends as Transient.
            var kind = acknowledged && result.Status == CleanupApiStatus.Accepted &&
                ack.State == "complete" && ack.Sequence > 0
                ? RemoteOutcomeKind.Completed
                : acknowledged && ack.State == "pending" ? RemoteOutcomeKind.Pending
                : result.Code == "SOURCE_IDENTITY_UNKNOWN" ? RemoteOutcomeKind.Transient
                : FailureKind(result.Status);
            // The sequence is stored only for Completed; ack cannot be null there because that
            // outcome required an acknowledgement.
            await _store.RecordRemoteOutcomeAsync(
                op.Scope, op.SessionId, op.OperationId,
                new(kind, kind == RemoteOutcomeKind.Completed ? ack!.Sequence : null,
                    Error: result.Code, RetryAfter: result.RetryAfter), DateTimeOffset.UtcNow, ct);
            if (kind != RemoteOutcomeKind.Completed)
                return new(SessionDeletionOutcomeKind.Pending, result.Code);
        }
        return await PurgeAsync(op.Scope, op.SessionId, ct);
    }

    /// <summary>
    /// Maps an API status to the stored outcome; unlisted statuses, success codes included, fall to
    /// Transient.
    /// </summary>
    private static RemoteOutcomeKind FailureKind(CleanupApiStatus status) => status switch
    {
        CleanupApiStatus.Unauthorized or CleanupApiStatus.ScopeChanged => RemoteOutcomeKind.Unauthorized,
        CleanupApiStatus.NotFound => RemoteOutcomeKind.NotAcknowledged,
        CleanupApiStatus.Conflict => RemoteOutcomeKind.Conflict,
        CleanupApiStatus.RateLimited => RemoteOutcomeKind.RateLimited,
        _ => RemoteOutcomeKind.Transient,
    };

    private async Task<SessionDeletionOutcome> PurgeAsync(SessionOwnerScope owner, Guid id, CancellationToken ct)
    {
        // Checked again because callers such as ReconcileAsync reach this without going through
        // AdvanceAsync.
        if (_isSessionInUse(id)) return new(SessionDeletionOutcomeKind.Pending);
        var result = await _purger.PurgeAsync(owner, id, cancellationToken: ct);
        if (result.Status != PurgeStatus.Complete)
            return new(SessionDeletionOutcomeKind.Pending, result.Reason);
        Deleted?.Invoke(new CleanupScope(owner.AccountId, owner.ServiceOrigin), id);
        return new(SessionDeletionOutcomeKind.Completed);
    }

    /// <summary>
    /// Pages the service's deletion feed from the stored cursor, at most 10 pages per call, then
    /// resumes local work.
    /// </summary>
    public async Task ReconcileAsync(CleanupScope scope, CancellationToken ct)
    {
        var owner = Owner(scope);
        long cursor = (await _store.GetSyncCursorAsync(owner, ct)).LastSequence;
        bool authenticated = false;
        for (int page = 0; page < 10; page++)
        {
            var response = await _api.ListDeletionsAsync(scope, cursor, ct);
            // A failed response or one without a body ends paging without error; authenticated
            // records that at least one response carried data.
            if (!response.Succeeded) break;
            var feed = response.Data;
            if (feed is null) break;
            authenticated = true;
            if (feed.Items.Count == 0) break;
            long previous = cursor;
            foreach (var item in feed.Items)
            {
                // Each item needs a non-empty session id and a sequence strictly above the one
                // before it. From cursor 40, items 41, 43, 47 pass, while 41, 41 or 39 do not. A
                // bad page returns from the whole method, so nothing from it is applied and
                // neither the resume nor the operation pass below runs.
                if (item.SessionId == Guid.Empty || item.Sequence <= previous) return;
                previous = item.Sequence;
            }
            // NextCursor must equal the last item's sequence, 47 in the example above, or the
            // method returns without applying the page.
            if (feed.NextCursor != previous) return;
            // The marks and the new cursor, written as an invariant-culture string, go to the
            // store in one call.
            await _store.ApplyRemoteDeletionPageAsync(
                owner, null,
                feed.Items.Select(x => new RemoteDeletionMark(x.SessionId, x.Sequence)).ToList(),
                previous.ToString(System.Globalization.CultureInfo.InvariantCulture),
                DateTimeOffset.UtcNow, ct);
            cursor = previous;
            if (!feed.HasMore) break;
        }
        // Resuming happens only if the service returned data at least once in this call.
        if (authenticated)
            await _store.ResumeAfterReauthenticationAsync(owner, DateTimeOffset.UtcNow, ct);
        // Purge confirmed or interrupted work and resume manual requests.
        foreach (var op in await _store.ListOperationsAsync(owner, limit: 500, cancellationToken: ct))
        {
            // At most 500 operations are examined; automatic-cleanup operations in phases other
            // than RemoteConfirmed and Purging are not touched here.
            if (op.Phase is DeletionPhase.RemoteConfirmed or DeletionPhase.Purging)
                { await PurgeAsync(owner, op.SessionId, ct); continue; }
            if (op.Reason == DeletionReason.Manual)
                await AdvanceAsync(scope, op, ct);
        }
    }
}
