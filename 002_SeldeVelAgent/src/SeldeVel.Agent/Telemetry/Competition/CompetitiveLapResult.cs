/*
 * Holds a competitive lap's outcome, an optional lap id, codes and an optional commit receipt.
 */
using SeldeVel.Shared.Telemetry.Storage;

namespace SeldeVel.Agent.Telemetry.Competition;

/// <summary>
/// Receipt defaults to null, so callers can leave it out.
/// </summary>
public sealed record CompetitiveLapResult(
    CompetitiveLapOutcome Outcome,
    Guid? LapId,
    IReadOnlyList<string> Codes,
    CompetitiveLapCommitReceipt? Receipt = null
);
