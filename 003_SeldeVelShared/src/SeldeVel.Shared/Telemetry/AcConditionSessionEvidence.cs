/*
 * Groups per-signal aggregates, source epoch ids, gap notes and three observation flags into one
 * value.
 */
using System;
using System.Collections.Generic;

namespace SeldeVel.Shared.Telemetry;

/// <summary>
/// Record equality compares the lists with their own Equals, which for ordinary lists and arrays
/// means by reference.
/// </summary>
public sealed record AcConditionSessionEvidence(
    IReadOnlyList<AcConditionSignalAggregate> Signals,
    IReadOnlyList<Guid> SourceEpochIds,
    IReadOnlyList<string> Gaps,
    bool PhysicsUnavailableObserved,
    bool ReplayObserved,
    bool HistoryExhaustive);
