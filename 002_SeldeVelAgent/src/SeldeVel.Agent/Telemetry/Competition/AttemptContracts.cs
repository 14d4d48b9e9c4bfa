/*
 * Defines the enums and journal event-type strings that describe a competitive attempt: why it
 * closed, its phase, the lifecycle actions, how a competitive lap ended and how the deadline
 * appears.
 */
namespace SeldeVel.Agent.Telemetry.Competition;

public enum AttemptCloseReason
{
    UserExit,
    Deadline,
    Suspension,
    ChallengeCancelled,
    AccountDeleted,
    Abandoned,
    Invalidated,
    Revoked
}

/// <summary>
/// TimeAnchorService passes Gap to AttemptJournal.AppendAsync as the event type, so changing a
/// string changes what the journal records.
/// </summary>
public static class AttemptJournalEventTypes
{
    public const string Authorized = "AUTHORIZED";
    public const string LaunchIntent = "LAUNCH_INTENT";
    public const string ProcessBound = "PROCESS_BOUND";
    public const string SegmentOpen = "SEGMENT_OPEN";
    public const string LapOpen = "LAP_OPEN";
    public const string LapCrossing = "LAP_CROSSING";
    public const string Gap = "GAP";
    public const string SourceEpochChanged = "SOURCE_EPOCH_CHANGED";
    public const string SegmentClose = "SEGMENT_CLOSE";
    public const string LapCommitIntent = "LAP_COMMIT_INTENT";
    public const string LapDurable = "LAP_DURABLE";
    public const string CompetitionClosed = "COMPETITION_CLOSED";
    public const string AttemptFinished = "ATTEMPT_FINISHED";
    public const string RecoveryObservation = "RECOVERY_OBSERVATION";
}

public enum AttemptLifecycleAction
{
    EvaluateAndPublishCandidate,
    StopCompetitiveCapture,
    RestoreLaunchPreferences,
    ActivateTransferHelper,
    RecordInterruption
}

public enum AttemptPhase
{
    Authorized,
    Prepared,
    Running,
    CompetitionClosed,
    Finished,
    Abandoned,
    Invalidated,
    Revoked
}

public enum CompetitiveLapOutcome
{
    Committed,
    NotCompetitive,
    NotEligible,
    AttemptInvalidated,
    EvidenceMissing,
    CommitFailed
}

/// <summary>
/// Unknown is the first member, so a default DeadlineView is Unknown rather than Open.
/// </summary>
public enum DeadlineView
{
    Unknown,
    Open,
    Ambiguous,
    Closed
}
