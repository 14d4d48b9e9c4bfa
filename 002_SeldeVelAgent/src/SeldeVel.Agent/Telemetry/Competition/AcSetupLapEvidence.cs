/*
 * Immutable records holding one lap's setup evidence: initial and final values keyed by string,
 * the changes seen between two QPC timestamps, and coverage measured against a capability profile.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AcSetupLapEvidence(
    Guid SegmentId,
    Guid LapId,
    long OpenedQpc,
    long ClosedQpc,
    IReadOnlyDictionary<string, AcSetupObservedValue> Initial,
    IReadOnlyDictionary<string, AcSetupObservedValue> Final,
    IReadOnlyList<AcSetupChangeOccurrence> Changes,
    AcSetupCoverageEvidence Coverage);

/// <summary>
/// Coverage is tied to one capability profile, named by its id and revision string.
/// </summary>
public sealed record AcSetupCoverageEvidence(
    Guid CapabilityProfileId,
    string CapabilityProfileRevision,
    bool ProfileQualified,
    AcSetupCoverageState State,
    IReadOnlyList<AcSetupPropertyCoverage> Properties,
    IReadOnlyList<string> SourceEpochIds,
    IReadOnlyList<string> Gaps);
