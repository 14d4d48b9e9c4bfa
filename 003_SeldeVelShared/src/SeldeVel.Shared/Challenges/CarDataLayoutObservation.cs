namespace SeldeVel.Shared.Challenges;

/// <summary>Observed state of the planned AC <c>preset.ini</c>/<c>data.acd</c> layout.</summary>
public enum CarDataLayoutObservation
{
    /// <summary>The accepted AAB capture created the complete expected layout.</summary>
    ExpectedOnly,
    /// <summary>One or more required files are missing.</summary>
    MissingExpected,
    /// <summary>A foreign or mirrored preset/data location was observed.</summary>
    Ambiguous,
    /// <summary>The variant does not have the audited preset/data contract.</summary>
    UnsupportedMode,
}
