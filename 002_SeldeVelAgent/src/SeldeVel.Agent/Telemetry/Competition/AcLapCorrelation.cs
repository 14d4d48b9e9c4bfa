/*
 * Immutable records for lap correlation: a raw lap-completed callback, a lap that pairs it with a
 * shared-memory transition under attempt, segment and lap ids, a diagnostic keyed by a code, and a
 * result that wraps them.
 */
using System.Text.Json;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Validity, cuts and observed controls stay unparsed JsonElement values, kept beside the original
/// UTF-8 envelope bytes.
/// </summary>
public sealed record AcCspLapCompletedRaw(
    string AppEpochId,
    long Sequence,
    long ReceivedQpc,
    int CarIndex,
    int LapTimeMs,
    int LapCountRaw,
    JsonElement ValidRaw,
    JsonElement CutsRaw,
    JsonElement ObservedControls,
    byte[] Utf8Envelope);

/// <summary>
/// CloseKind falls back to the corroborated-crossing label when callers pass none.
/// </summary>
public sealed record AcCorrelatedLap(
    Guid AttemptId,
    Guid SegmentId,
    Guid LapId,
    long CaptureSequence,
    int ProviderLapCount,
    int OfficialLapTimeMs,
    AcShmLapTransition ShmTransition,
    AcCspLapCompletedRaw CspCallback,
    string CloseKind = "OBSERVED_CORROBORATED_CROSSING");

public sealed record AcLapCorrelationDiagnostic(
    string Code,
    Guid SegmentId,
    int? ProviderLapCount = null,
    int? OfficialLapTimeMs = null,
    long? CspSequence = null,
    long? ShmSequence = null);

/// <summary>
/// Lap and Diagnostic default to null, so a result may carry either, both or neither with its
/// outcome.
/// </summary>
public sealed record AcLapCorrelationResult(
    AcLapCorrelationOutcome Outcome,
    AcCorrelatedLap? Lap = null,
    AcLapCorrelationDiagnostic? Diagnostic = null);
