/*
 * Immutable records hold the supervisor's paths and poll interval, the caller-supplied functions
 * it uses for identity, time, process matching and build data, and the per-attempt context passed
 * to the time-anchor factory.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record CompetitionIdentity(Guid AccountId, string ServiceOrigin);

public sealed record CompetitiveSupervisorOptions(
    string LaunchRoot,
    string DataRoot,
    TimeSpan PollInterval);

/// <summary>
/// Identity and time arrive as functions rather than values, so each call reads them afresh;
/// Identity may return null.
/// </summary>
public sealed record CompetitiveSupervisorDependencies(
    Func<CompetitionIdentity?> Identity,
    Func<LaunchJournalView, bool> ProcessMatches,
    Func<DateTimeOffset> Now,
    Func<long> Qpc,
    long QpcFrequency,
    ITransferHelperLauncher Helper,
    Func<LaunchJournalView, ObservedBuilds> Builds,
    Func<TimeAnchorContext, ITimeAnchorSource> TimeAnchors,
    Func<Action, IDisposable> OnResume,
    string AgentVersion);

/// <summary>
/// This is the argument to the TimeAnchors function in CompetitiveSupervisorDependencies, which
/// turns it into an ITimeAnchorSource.
/// </summary>
public sealed record TimeAnchorContext(
    Guid AttemptId,
    Guid OwnerUserId,
    string Nonce,
    string ServiceOrigin,
    TimeAnchorPolicy Policy,
    AttemptClockModel Clock,
    Guid InitialEpoch,
    AttemptJournal Journal,
    IAnchorStore AnchorStore,
    Func<long> Qpc,
    long QpcFrequency);

public sealed record SupervisorRejection(string Launch, string Code);
