namespace SeldeVel.Shared.Telemetry;

public enum AcSignalValueKind
{
    Number,
    Boolean
}

/// <summary>
/// Coverage of the accepted AC reset-anchor capture. Only live frame fields
/// are admitted; setup-only controls are absent by design.
/// </summary>
public enum AcSignalCoverageKind
{
    /// <summary>
    /// ObservedFrameSample is the only member and also the zero default.
    /// </summary>
    ObservedFrameSample
}
