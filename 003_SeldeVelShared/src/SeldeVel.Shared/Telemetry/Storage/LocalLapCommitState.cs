namespace SeldeVel.Shared.Telemetry.Storage;

/// <summary>
/// Intent is 0, so a defaulted state never claims a proven .lap.
/// </summary>
public enum LocalLapCommitState
{
    /// <summary>The durable intent exists, but the matching `.lap` is not proven.</summary>
    Intent = 0,

    /// <summary>The exact length and SHA-256 matched an unsealed durable `.lap` object.</summary>
    Durable = 1
}
