using System.Linq;
using SeldeVel.Shared.Artifacts;

namespace SeldeVel.Client.Services.Social;

// The session-level withdrawal. An action on the session card must reach, in the same movement, every lap of that
// session already shared, so none is left visible while the rest disappear. The association of a lap to its session
// is deterministic (SocialLapExporter.LapSourceId), so the withdrawal does not depend on any in-memory list of shared laps.

public sealed class SessionLapWithdrawal
{
    private readonly SourceRemovalCoordinator _coordinator;

    public SessionLapWithdrawal(SourceRemovalCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    // Withdraws every lap of the specified session that has a removal still open or has ever been shared.
    public async Task<SessionWithdrawalResult> WithdrawAsync(
        Guid sessionId, IEnumerable<(int SequenceIndex, int LapNumber)> laps, CancellationToken cancellationToken = default)
    {
        // Open removals are read once, before the loop. A lap already pending is requested again
        // without checking its epoch, so a retried withdrawal never skips it.
        var open = (await _coordinator.PendingAsync(cancellationToken).ConfigureAwait(false))
            .Select(removal => removal.SourceLocalId)
            .ToHashSet();

        int withdrawn = 0, pending = 0;
        // Distinct drops repeated (sequence, lap) pairs, so each lap is requested and counted
        // once.
        foreach (var (sequenceIndex, lapNumber) in laps.Distinct())
        {
            var lapId = SocialLapExporter.LapSourceId(sessionId, sequenceIndex, lapNumber);
            // A lap whose removal is still open is requested again; otherwise only a lap that was ever shared is.
            if (!open.Contains(lapId))
            {
                var epoch = await _coordinator.SourceEpochAsync(lapId, kind: "lap", cancellationToken).ConfigureAwait(false);
                // A lap with no open removal that was never shared is skipped and counted neither
                // as withdrawn nor as pending.
                if (!epoch.EverShared) continue;
            }

            var outcome = await _coordinator
                .RequestAsync(lapId, SourceRemovalAction.Delete, kind: "lap", cancellationToken).ConfigureAwait(false);
            // Confirmed, or already gone from the network: the withdrawal is complete. Anything else is counted as pending.
            if (outcome.Kind is RemovalOutcomeKind.Completed or RemovalOutcomeKind.NoSession) withdrawn++;
            else pending++;
        }

        return new SessionWithdrawalResult(withdrawn, pending);
    }

    // Completes the withdrawals still pending and returns how many were completed.
    public async Task<int> ResumeAsync(CancellationToken cancellationToken = default)
    {
        var outcomes = await _coordinator.ResumeAsync(cancellationToken).ConfigureAwait(false);
        // Only Completed counts here. NoSession, which WithdrawAsync counts as withdrawn, is not
        // counted.
        return outcomes.Count(outcome => outcome.Kind == RemovalOutcomeKind.Completed);
    }
}
