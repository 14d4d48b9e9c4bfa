/*
 * Removes a shared setup or lap source through a persisted record that passes from Requested to
 * WaitingForRemoteWithdrawal, then to RemoteWithdrawn once a matching server acknowledgement
 * arrives, and is closed after the local action succeeds. The session delegate supplies the
 * account and origin for every store query; without a session, most calls return a default or
 * pending result. RequestAsync, AdvanceAsync and CancelAsync each hold a one-permit semaphore for
 * their whole run, and the private helpers they call assume it is held. ResumeAsync replays every
 * open record of the coordinator's kind through AdvanceAsync, one lock acquisition per record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SeldeVel.Client.Services.Social
{
    /// <summary>
    /// The per-source epoch that is sent with a withdrawal, plus whether the source was ever
    /// shared; with no session this is returned as (0, false).
    /// </summary>
    public sealed record SourceEpochRecord(long Epoch, bool EverShared);

    public sealed record RemovalOutcome(
        RemovalOutcomeKind Kind,
        SourceRemoval? Removal = null,
        string? Code = null);

    /// <summary>Drives setup and lap source removals as durable handshakes: the removal is
    /// recorded locally, withdrawn remotely, then applied locally.
    /// `WithdrawSourceAsync` accepts `lap` without a parallel API method, and the identity
    /// sent is the source local id.
    /// It serialises its own state transitions so concurrent callers cannot advance the
    /// same removal from separate snapshots.
    /// </summary>
    public sealed class SourceRemovalCoordinator
    {
        public const string SetupKind = "setup";
        public const string LapKind = "lap";

        private ISourceRemovalStore store;
        private ISourceRemovalApi api;
        private ISourceRemovalLocal local;
        /// <summary>
        /// Read afresh on every operation; null means there is no active session, which each method
        /// handles on its own terms.
        /// </summary>
        private Func<(Guid UserId, string Origin)?> session;
        private string kindScope;
        /// <summary>
        /// One permit, and SemaphoreSlim is not re-entrant, so the code that runs while it is held
        /// must never call RequestAsync, AdvanceAsync or CancelAsync.
        /// </summary>
        private readonly SemaphoreSlim _gate;

        public SourceRemovalCoordinator(
            ISourceRemovalStore store,
            ISourceRemovalApi api,
            ISourceRemovalLocal local,
            Func<(Guid UserId, string Origin)?> session,
            string kindScope = SetupKind)
        {
            this.store = store;
            this.api = api;
            this.local = local;
            this.session = session;
            this.kindScope = kindScope;
            _gate = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Returns (0, false) with no session, without touching the store; the kind argument is
        /// passed through and is not checked against the coordinator's scope.
        /// </summary>
        public async Task<SourceEpochRecord> SourceEpochAsync(
            Guid sourceLocalId,
            string kind = SetupKind,
            CancellationToken cancellationToken = default)
        {
            var scope = session();
            if (scope is null)
                return new SourceEpochRecord(0, false);

            return await store.EpochAsync(scope.Value.UserId, scope.Value.Origin, kind,
                sourceLocalId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks the source as shared at the given epoch; it does nothing without a session and
        /// does not take the gate.
        /// </summary>
        public async Task NoteSharedAsync(
            Guid sourceLocalId,
            long epoch,
            string kind = SetupKind,
            CancellationToken cancellationToken = default)
        {
            var scope = session();
            if (scope is null)
                return;

            await store.RecordEpochAsync(scope.Value.UserId, scope.Value.Origin, kind,
                sourceLocalId, epoch, everShared: true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Every open removal for the active session and this coordinator's kind
        /// (`setup` by default). A lap coordinator lists only lap removals.</summary>
        public async Task<IReadOnlyList<SourceRemoval>> PendingAsync(
            CancellationToken cancellationToken = default)
        {
            var scope = session();
            if (scope is null)
                return new List<SourceRemoval>();

            var open = await store.ListOpenAsync(scope.Value.UserId, scope.Value.Origin,
                cancellationToken).ConfigureAwait(false);
            // The store lists open removals of every kind, so the kind filter is applied here in
            // memory.
            return open.Where(removal => removal.Kind == kindScope).ToList();
        }

        public async Task<RemovalOutcome> RequestAsync(
            Guid sourceLocalId,
            SourceRemovalAction action,
            string kind = SetupKind,
            CancellationToken cancellationToken = default)
        {
            // Checked before the gate is taken: a lap coordinator given "setup", or an empty id,
            // gets Rejected with INVALID_REQUEST and nothing is stored.
            if (sourceLocalId == Guid.Empty || kind != kindScope)
                return new RemovalOutcome(RemovalOutcomeKind.Rejected, null, "INVALID_REQUEST");

            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var scope = session();
                if (scope is null)
                {
                    // With no session, no record is made and the action is applied locally at
                    // once; an exception from ApplyAsync is not caught here and reaches the caller
                    // after the gate is released.
                    await local.ApplyAsync(sourceLocalId, action, cancellationToken)
                        .ConfigureAwait(false);
                    return new RemovalOutcome(RemovalOutcomeKind.NoSession);
                }

                var open = await store.FindOpenAsync(scope.Value.UserId, scope.Value.Origin, kind,
                    sourceLocalId, cancellationToken).ConfigureAwait(false);
                // An open removal for the same source is resumed instead of duplicated, and it
                // keeps its stored action, so the action passed in this call is then ignored.
                if (open is not null)
                    return await AdvanceLockedAsync(open, cancellationToken).ConfigureAwait(false);

                // The epoch read now is stored in the removal and sent to the server, which can
                // answer SOURCE_EPOCH_CONFLICT if it no longer matches.
                var epoch = await store.EpochAsync(scope.Value.UserId, scope.Value.Origin, kind,
                    sourceLocalId, cancellationToken).ConfigureAwait(false);
                var removal = new SourceRemoval(scope.Value.UserId, scope.Value.Origin,
                    Guid.NewGuid(), kind, sourceLocalId, epoch.Epoch, action,
                    SourceRemovalState.Requested);
                // The record is stored in Requested before any remote call, so a stop after this
                // point leaves it for ResumeAsync or AdvanceAsync.
                await store.CreateAsync(removal, cancellationToken).ConfigureAwait(false);
                return await AdvanceLockedAsync(removal, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<RemovalOutcome> AdvanceAsync(
            Guid removalOperationId,
            CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var scope = session();
                // The record is left untouched, so a later call with a session can still advance
                // it.
                if (scope is null)
                    return new RemovalOutcome(RemovalOutcomeKind.PendingRemote, null, "UNAUTHENTICATED");

                var removal = await store.GetAsync(scope.Value.UserId, scope.Value.Origin,
                    removalOperationId, cancellationToken).ConfigureAwait(false);
                if (removal is not null && removal.Kind != kindScope)
                    return new RemovalOutcome(RemovalOutcomeKind.Rejected, removal, "WRONG_KIND");
                // A record that is no longer in the store, for example one already closed, is
                // reported as Completed.
                return removal is null
                    ? new RemovalOutcome(RemovalOutcomeKind.Completed)
                    : await AdvanceLockedAsync(removal, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }

        public async Task<IReadOnlyList<RemovalOutcome>> ResumeAsync(
            CancellationToken cancellationToken = default)
        {
            var outcomes = new List<RemovalOutcome>();
            // The pending list is read once; AdvanceAsync reloads each record from the store, so a
            // record another caller closed in between ends up as Completed.
            foreach (var removal in await PendingAsync(cancellationToken).ConfigureAwait(false))
                outcomes.Add(await AdvanceAsync(removal.RemovalOperationId, cancellationToken).ConfigureAwait(false));
            return outcomes;
        }

        private async Task<RemovalOutcome> AdvanceLockedAsync(
            SourceRemoval removal,
            CancellationToken cancellationToken)
        {
            // Rejected returns the stored failure code without retrying; any state not listed,
            // such as RemoteWithdrawn, goes straight to the local step.
            switch (removal.State)
            {
                case SourceRemovalState.Rejected:
                    return new RemovalOutcome(RemovalOutcomeKind.Rejected, removal, removal.FailureCode);
                case SourceRemovalState.Requested:
                    // Moving to WaitingForRemoteWithdrawal before the first send means that if the
                    // process stops after sending, the next attempt asks the server for the status
                    // instead of sending at once.
                    removal = await store.AdvanceAsync(removal, SourceRemovalState.WaitingForRemoteWithdrawal,
                        cancellationToken: cancellationToken).ConfigureAwait(false);
                    return await SendAsync(removal, askFirst: false, cancellationToken).ConfigureAwait(false);
                case SourceRemovalState.WaitingForRemoteWithdrawal:
                    // Ask the server for the status of the original request before sending it again.
                    return await SendAsync(removal, askFirst: true, cancellationToken).ConfigureAwait(false);
                default:
                    return await CompleteLocallyAsync(removal, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<RemovalOutcome> SendAsync(
            SourceRemoval removal,
            bool askFirst,
            CancellationToken cancellationToken)
        {
            if (askFirst)
            {
                var status = await api.SourceRemovalAsync(removal.RemovalOperationId,
                    cancellationToken).ConfigureAwait(false);
                // A null response has a null Code, which is not "NOT_FOUND", so it yields
                // PendingRemote without resending; only NOT_FOUND falls through to a new
                // withdrawal request.
                if (status?.Success == true && status.Data is { } ack)
                    return await AcknowledgedAsync(removal, ack, cancellationToken).ConfigureAwait(false);
                if (status?.Code != "NOT_FOUND")
                    return new RemovalOutcome(RemovalOutcomeKind.PendingRemote, removal, status?.Code);
            }

            var sent = await api.WithdrawSourceAsync(removal.Kind, removal.SourceLocalId,
                removal.RemovalOperationId, removal.SourceEpoch, cancellationToken)
                .ConfigureAwait(false);
            if (sent?.Success == true && sent.Data is { } sentAck)
                return await AcknowledgedAsync(removal, sentAck, cancellationToken).ConfigureAwait(false);

            // These three codes are final and are stored as Rejected with the code; any other
            // failure, including a null response, is PendingRemote and leaves the record waiting,
            // so the next attempt asks first.
            if (sent?.Code is "SOURCE_EPOCH_CONFLICT" or "IDEMPOTENCY_CONFLICT" or "INVALID_REQUEST")
            {
                removal = await store.AdvanceAsync(removal, SourceRemovalState.Rejected,
                    failureCode: sent.Code, cancellationToken: cancellationToken).ConfigureAwait(false);
                return new RemovalOutcome(RemovalOutcomeKind.Rejected, removal, sent.Code);
            }
            return new RemovalOutcome(RemovalOutcomeKind.PendingRemote, removal, sent?.Code);
        }

        private async Task<RemovalOutcome> AcknowledgedAsync(
            SourceRemoval removal,
            SourceRemovalAckDto ack,
            CancellationToken cancellationToken)
        {
            // The acknowledgement must match this operation and source and report "withdrawn";
            // otherwise the outcome is PendingRemote with INVALID_RESPONSE and the stored state is
            // unchanged.
            if (ack.RemovalOperationId != removal.RemovalOperationId
                || ack.SourceLocalId != removal.SourceLocalId
                || ack.State != "withdrawn")
                return new RemovalOutcome(RemovalOutcomeKind.PendingRemote, removal, "INVALID_RESPONSE");

            // Remote withdrawal is monotonic. This applies even when a later signed local
            // mutation advanced the device epoch before the acknowledgement was processed.
            await store.RecordEpochAsync(removal.AccountId, removal.ServiceOrigin, removal.Kind,
                removal.SourceLocalId, ack.SourceEpoch, everShared: true, cancellationToken)
                .ConfigureAwait(false);
            // RemoteWithdrawn is stored before the local step, so if that step fails, a later
            // advance reaches CompleteLocallyAsync through the default branch without contacting
            // the server.
            removal = await store.AdvanceAsync(removal, SourceRemovalState.RemoteWithdrawn,
                remoteAckEpoch: ack.SourceEpoch, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return await CompleteLocallyAsync(removal, cancellationToken).ConfigureAwait(false);
        }

        private async Task<RemovalOutcome> CompleteLocallyAsync(
            SourceRemoval removal,
            CancellationToken cancellationToken)
        {
            try
            {
                await local.ApplyAsync(removal.SourceLocalId, removal.Action, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return new RemovalOutcome(RemovalOutcomeKind.PendingLocal, removal, "LOCAL_FAILED");
            }
            // The record is closed only after the local action has succeeded.
            await store.CloseAsync(removal, cancellationToken).ConfigureAwait(false);
            return new RemovalOutcome(RemovalOutcomeKind.Completed, removal);
        }

        /// <summary>
        /// A Requested record has not been sent, because the state moves to waiting before the
        /// send, and a Rejected one was refused, so closing either is a full cancel;
        /// RemoteWithdrawn can only drop the local step, giving CancelledLocalOnly.
        /// </summary>
        public async Task<CancelOutcome> CancelAsync(
            Guid removalOperationId,
            CancellationToken cancellationToken = default)
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var scope = session();
            // Without a session no record can be looked up, so nothing is cancelled.
            if (scope is null) return CancelOutcome.NotCancellable;
            var removal = await store.GetAsync(scope.Value.UserId, scope.Value.Origin, removalOperationId,
                cancellationToken).ConfigureAwait(false);
            if (removal is null) return CancelOutcome.NotFound;
            switch (removal.State)
            {
                case SourceRemovalState.Requested:
                case SourceRemovalState.Rejected:
                        await store.CloseAsync(removal, cancellationToken).ConfigureAwait(false);
                    return CancelOutcome.Cancelled;
                case SourceRemovalState.RemoteWithdrawn:
                        await store.CloseAsync(removal, cancellationToken).ConfigureAwait(false);
                    return CancelOutcome.CancelledLocalOnly;
                default:
                    {
                        // A waiting record may already have been withdrawn on the server, so the
                        // server is asked first; only the operation id is matched here.
                        var ack = await api.SourceRemovalAsync(removal.RemovalOperationId,
                            cancellationToken).ConfigureAwait(false);
                        if (ack?.Success == true && ack.Data is { } value
                            && value.RemovalOperationId == removal.RemovalOperationId)
                        {
                            await store.RecordEpochAsync(removal.AccountId, removal.ServiceOrigin,
                                removal.Kind, removal.SourceLocalId, value.SourceEpoch,
                                everShared: true, cancellationToken).ConfigureAwait(false);
                            // The server's epoch is recorded before closing, so the device keeps
                            // the withdrawn epoch even though the local action is skipped.
                            await store.CloseAsync(removal, cancellationToken).ConfigureAwait(false);
                            return CancelOutcome.CancelledLocalOnly;
                        }
                        // With no confirmation, the record stays open, since the withdrawal may
                        // still be in progress on the server.
                        return CancelOutcome.NotCancellable;
                    }
            }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
