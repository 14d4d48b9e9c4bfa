using System.Text.Json.Serialization;

namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Canonical observer-owned attempt statuses. The durable ledger never emits
/// a completion or extraction command for these states.
/// </summary>
public static class CompetitiveAttemptPhases
{
    /// <summary>
    /// These are plain string constants, so a string outside these four can still be stored.
    /// </summary>
    public const string Active = "active";
    public const string Closed = "closed";
    public const string Finished = "finished";
    public const string Terminated = "terminated";
}
