/*
 * Immutable records carry lap correlation data: a pending lap with flags for which sources were
 * seen, a fully correlated lap identity, and per-attempt state holding the completed identities.
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcPendingLapCorrelation(
    int ProviderLapCount,
    int OfficialLapTimeMs,
    bool CspObserved,
    bool ShmObserved);

public sealed record AcCorrelatedLapIdentity(
    Guid SegmentId,
    Guid LapId,
    long CaptureSequence,
    int ProviderLapCount,
    int OfficialLapTimeMs,
    string AppEpochId,
    long CspSequence,
    string CallbackEvidenceDigest,
    Guid ShmSourceEpochId,
    long ShmSequence);

/// <summary>
/// Record equality compares each field by value, but Completed is compared by list reference, not
/// by its elements.
/// </summary>
public sealed record AcLapCorrelatorState(
    Guid AttemptId,
    Guid SegmentId,
    long LastCaptureSequence,
    IReadOnlyList<AcCorrelatedLapIdentity> Completed);
