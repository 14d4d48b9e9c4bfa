/*
 * Data shapes and an interface for one attempt's service time anchors: requests, transport results
 * and producer ticks. Owners of an ITimeAnchorSource must dispose it asynchronously.
 */
using SeldeVel.Shared.Challenges;

namespace SeldeVel.Agent.Telemetry.Competition;

public sealed record AnchorWireRequest(Guid RequestId, string Nonce, string Q0);

/// <summary>
/// Only Status is required. The other fields default to null or an empty Guid when a result carries
/// no anchor.
/// </summary>
public sealed record AnchorTransportResult(
    AnchorTransportStatus Status,
    string? Code = null,
    Guid AnchorId = default,
    string? ServerReceivedAtUtc = null,
    string? ServerSentAtUtc = null);

public sealed record AnchorTickResult(AnchorOutcome Outcome, AnchorTrigger? Trigger = null);

/// <summary>The time anchors of one attempt, as its supervisor and pipeline use them.</summary>
public interface ITimeAnchorSource : IAsyncDisposable
{
    event Action<string?>? RevocationKnown;
    IReadOnlyList<ServiceTimeAnchor> Anchors { get; }
    Guid CrossingEpochAt(long qpc);
    void StartProducing();
    void NotifyResume();
    void RequestIfStale();
}
