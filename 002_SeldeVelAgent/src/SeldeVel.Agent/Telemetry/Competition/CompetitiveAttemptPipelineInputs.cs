/*
 * Turns a session's Assetto Corsa condition evidence into per-signal observations, validity flags
 * and gap codes, and defines the records that carry a closed lap and the competitive attempt
 * pipeline's settings. FromSession walks each signal once, emitting up to four observations
 * through a local helper that captures the shared list and the session epoch. Validity and gaps
 * are derived from the same session flags.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record ClosedLapCapture(
    int LapNumber,
    int LapTimeMs,
    IReadOnlyList<int> SectorTimesMs,
    IReadOnlyList<Shared.Telemetry.TelemetryFrameSlim> Frames,
    long ChannelMask,
    Shared.Telemetry.Coverage.LapCoverageSummary Coverage,
    Shared.Telemetry.AcConditionSessionEvidence Conditions);

public static class AcConditionEvidenceMapper
{
    public static AcConditionEvidence FromSession(
        Shared.Telemetry.AcConditionSessionEvidence session)
    {
        // A null session yields no observations and no validity entries, and reports a single gap
        // code so the absence stays visible.
        if (session is null)
        {
            return new AcConditionEvidence(
                Array.Empty<AcConditionObservation>(),
                new Dictionary<string, bool>(),
                new[] { "ac_condition_session_missing" });
        }

        // Every observation shares one epoch: the first source epoch id in hyphenated "D" form, or
        // an empty string when the session lists none.
        string epoch = session.SourceEpochIds.Count == 0
            ? string.Empty
            : session.SourceEpochIds[0].ToString("D");
        var observations = new List<AcConditionObservation>();
        var validity = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Null values are skipped, so a signal missing, say, its minimum number simply has no
        // During entry for it. Each value is stored as a serialized JSON element.
        void Add(
            object? value,
            AcConditionPhase phase,
            Shared.Telemetry.AcConditionSignalAggregate signal,
            long qpc,
            long sequence)
        {
            if (value is null)
            {
                return;
            }

            observations.Add(new AcConditionObservation(
                signal.ConditionId,
                signal.Source,
                signal.Unit,
                System.Text.Json.JsonSerializer.SerializeToElement(value),
                phase,
                epoch,
                sequence,
                qpc));
        }

        foreach (var signal in session.Signals)
        {
            // A signal counts as valid only when every check holds: both the session and the
            // signal history are exhaustive, there are no signal or session gaps, no source
            // conflict, no replay, physics was always available, and at most one source epoch was
            // seen. A repeated ConditionId overwrites the earlier flag.
            validity[signal.ConditionId] = session.HistoryExhaustive &&
                signal.HistoryExhaustive && signal.UnclassifiedGapCount == 0 &&
                signal.GapCount == 0 && !signal.SourceConflict &&
                session.Gaps.Count == 0 && !session.ReplayObserved &&
                !session.PhysicsUnavailableObserved &&
                session.SourceEpochIds.Count <= 1;
            // Sequences 1 to 3 mark open and during entries, and close uses Math.Max(4,
            // SampleCount). For example, 10 samples give 10 and 2 samples give 4, so the close
            // entry always sorts after the others.
            if (signal.ValueKind == Shared.Telemetry.AcSignalValueKind.Number)
            {
                Add(
                    signal.InitialNumber,
                    AcConditionPhase.Open,
                    signal,
                    signal.FirstQpc,
                    1);
                Add(
                    signal.MinimumNumber,
                    AcConditionPhase.During,
                    signal,
                    signal.FirstQpc,
                    2);
                Add(
                    signal.MaximumNumber,
                    AcConditionPhase.During,
                    signal,
                    signal.LastQpc,
                    3);
                Add(
                    signal.FinalNumber,
                    AcConditionPhase.Close,
                    signal,
                    signal.LastQpc,
                    Math.Max(4, signal.SampleCount));
            }
            else
            {
                Add(
                    signal.InitialBoolean,
                    AcConditionPhase.Open,
                    signal,
                    signal.FirstQpc,
                    1);
                // For boolean signals a During entry appears only for values actually observed, so
                // zero, one or two During entries are possible.
                if (signal.ObservedTrue)
                {
                    Add(true, AcConditionPhase.During, signal, signal.FirstQpc, 2);
                }

                if (signal.ObservedFalse)
                {
                    Add(false, AcConditionPhase.During, signal, signal.LastQpc, 3);
                }

                Add(
                    signal.FinalBoolean,
                    AcConditionPhase.Close,
                    signal,
                    signal.LastQpc,
                    Math.Max(4, signal.SampleCount));
            }
        }

        // Replay and physics flags become extra gap codes, and an ordinal Distinct then drops any
        // duplicates already present in the session's own gaps.
        var gaps = session.Gaps.ToList();
        if (session.PhysicsUnavailableObserved)
        {
            gaps.Add("ac_physics_page_unavailable");
        }

        if (session.ReplayObserved)
        {
            gaps.Add("ac_replay_observed");
        }

        return new AcConditionEvidence(
            observations,
            validity,
            gaps.Distinct(StringComparer.Ordinal).ToArray());
    }
}

/// <summary>
/// MaxQueuedItems defaults to 256, and both callbacks are optional and default to null.
/// </summary>
public sealed record CompetitiveAttemptPipelineOptions(
    Guid AccountId,
    string ServiceOrigin,
    string CaptureProfileVersion,
    string AcBuild,
    string CspVersion,
    string CspBuild,
    Shared.Challenges.AttemptClockModel ClockModel,
    Guid CrossingEpochId,
    string SegmentLocalEpochId,
    string SegmentProcessIdentity,
    System.Text.Json.JsonElement SegmentOpenedAtEvidence,
    Shared.Artifacts.CompetitiveExportContext ExportContext,
    int MaxQueuedItems = 256,
    Func<long, Guid>? CrossingEpochAt = null,
    Action? BeforeCommit = null);
