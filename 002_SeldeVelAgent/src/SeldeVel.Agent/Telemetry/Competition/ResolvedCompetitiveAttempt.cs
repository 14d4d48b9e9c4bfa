/*
 * Defines two immutable records: a policy of durations and flags, and a bundle gathering it with
 * setup, eligibility, limits, coverage, clock and export settings.
 */
using SeldeVel.Shared.Artifacts;
using SeldeVel.Shared.Challenges;
using SeldeVel.Shared.Telemetry.Coverage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Four durations in milliseconds, by their names, then five independent flags; the record applies
/// no range checks.
/// </summary>
public sealed record TimeAnchorPolicy(
    long IntervalMs,
    long RetryMinimumMs,
    long RetryMaximumMs,
    long RequestTimeoutMs,
    bool AnchorOnAttemptStart,
    bool AnchorOnSourceEpochChange,
    bool AnchorOnResume,
    bool AnchorOnReconnect,
    bool AnchorBeforeCandidateCommitWhenStale);

/// <summary>
/// Positional record whose equality compares each component through that component's own Equals.
/// </summary>
public sealed record ResolvedCompetitiveAttempt(
    AcSetupCapturePolicy SetupPolicy,
    AcEligibilityProfile Eligibility,
    AcSetupReproductionProfile Reproduction,
    BootstrapProtocolLimitsV1 Limits,
    LapCoverageConfig Coverage,
    AttemptClockModel ClockModel,
    TimeAnchorPolicy TimeAnchors,
    CompetitiveExportContext ExportContext,
    string CaptureProfileVersion);
